using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Jaldetra.Core.Tracing;

namespace Jaldetra.Core.Data
{
    /// <summary>
    /// Adapteur de DAO spécifiques SQL Server
    /// </summary>
    public static class SqlDaoAdapter
    {
        /// <summary>
        /// Tracing
        /// </summary>
        [ThreadStatic]
        private static TraceInfo traceInfo = null;
        /// <summary>
        /// Each thread lazily builds its own TraceInfo on first use, because a ThreadStatic field's
        /// initializer only runs on one thread and leaves the field null on every other thread.
        /// </summary>
        public static TraceInfo TraceInfo
        {
            get
            {
                if (traceInfo == null)
                {
                    traceInfo = new TraceInfo(typeof(SqlDaoAdapter), true);
                }
                return traceInfo;
            }
        }

        #region ExecuteNonQuery

        /// <summary>
        /// Méthode d'exécution de requete sans retour de jeu d'enregistrement (Insert, Update, Delete)
        /// </summary>
        /// <param name="connectionString">Chaîne de connexion à la BD</param>
        /// <param name="storedProcedureName">Nom de la procédure stockée à lancer</param>
        /// <param name="parameters">Tableau de paramètres de la requete</param>
        public static void ExecuteNonQuery(string connectionString, string storedProcedureName, List<SqlParameter> parameters = null)
        {
            TraceInfo.WriteVerbose("Entrée dans la méthode {0} de la classe statique {1} (NameSpace {2}", "ExecuteNonQuery", "SqlDaoAdapter", "AssIstSync.Data");
            TraceInfo.WriteVerbose("Assignation d'une chaine de connexion à la base de données");
            using (SqlConnection cnn = new SqlConnection())
            {
                TraceInfo.WriteVerbose("Définition de la chaine de connexion");
                cnn.ConnectionString = connectionString;

                TraceInfo.WriteVerbose("Assignation d'une Command SQL");
                using (SqlCommand cmd = new SqlCommand())
                {
                    TraceInfo.WriteVerbose("Définition des paramètres de la commande SQL : {0}", storedProcedureName);
                    cmd.Connection = cnn;
                    cmd.CommandText = storedProcedureName;
                    cmd.CommandType = CommandType.StoredProcedure;

                    // Définition des paramètres de la requête SQL
                    TraceInfo.WriteVerbose("Définition des paramètres de la requête SQL");
                    // A null list means the procedure is called with no parameters.
                    if (parameters != null)
                    {
                        // Appends the parameters to this command. An SqlParameter can belong to
                        // only one command's parameter collection at a time, so the same instances
                        // cannot be attached to another command while this one still holds them.
                        cmd.Parameters.AddRange(parameters.ToArray());
                    }

                    // Ouverture de la connexion
                    TraceInfo.WriteVerbose("Ouverture de la connexion à la base de données");
                    // Flushing before Open makes sure the preceding traces are written even if
                    // opening the connection throws or blocks.
                    TraceInfo.FlushListeners();
                    // The connection is opened only after the command and its parameters are fully
                    // defined.
                    cnn.Open();

                    // Execution de la commande
                    TraceInfo.WriteVerbose("Execution de la commande");
                    cmd.ExecuteNonQuery();

                    // Fermeture de la connexion à la base (en cas d'absence de close / dispose dans le bloc using)
                    TraceInfo.WriteVerbose("Fermeture de la connexion à la base de données");
                    TraceInfo.FlushListeners();
                    // Explicit close. If an exception is thrown above, this line is skipped, and
                    // the using block's Dispose closes the connection instead.
                    cnn.Close();
                }
            }
        }

        #endregion ExecuteNonQuery

        #region ExecuteScalar

        /// <summary>
        /// Méthode d'exécution de requete avec retour d'un type simple en résultat
        /// </summary>
        /// <param name="connectionString">Chaîne de connexion à la BD</param>
        /// <param name="storedProcedureName">Nom de la procédure stockée à lancer</param>
        /// <param name="parameters">Tableau de paramètres de la requete</param>
        /// <returns>Résultat unique renvoyé par la requete</returns>
        public static object ExecuteScalar(string connectionString, string storedProcedureName, List<SqlParameter> parameters = null)
        {
            TraceInfo.WriteVerbose("Entrée dans la méthode {0} de la classe statique {1} (NameSpace {2}", "ExecuteScalar", "SqlDaoAdapter", "AssIstSync.Data");
            // Stays null only if an exception stops execution before the assignment.
            object obj = null;

            TraceInfo.WriteVerbose("Assignation d'une chaine de connexion à la base de données");
            using (SqlConnection cnn = new SqlConnection())
            {
                TraceInfo.WriteVerbose("Définition de la chaine de connexion");
                cnn.ConnectionString = connectionString;

                TraceInfo.WriteVerbose("Assignation d'une Command SQL");
                using (SqlCommand cmd = new SqlCommand())
                {
                    TraceInfo.WriteVerbose("Définition des paramètres de la commande SQL : {0}", storedProcedureName);
                    cmd.Connection = cnn;
                    cmd.CommandText = storedProcedureName;
                    cmd.CommandType = CommandType.StoredProcedure;

                    // Définition des paramètres de la requête SQL
                    TraceInfo.WriteVerbose("Définition des paramètres de la requête SQL");
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters.ToArray());
                    }

                    // Ouverture de la connexion
                    TraceInfo.WriteVerbose("Ouverture de la connexion à la base de données");
                    TraceInfo.FlushListeners();
                    cnn.Open();

                    // Execution et récupération du resultset
                    TraceInfo.WriteVerbose("Execution de la commande");
                    // Returns the first column of the first row. Further columns and rows are
                    // ignored. The result is null when the procedure returns no rows, and
                    // DBNull.Value when that value is SQL NULL.
                    obj = cmd.ExecuteScalar();

                    // Fermeture de la connexion à la base (en cas d'absence de close / dispose dans le bloc using)
                    TraceInfo.WriteVerbose("Fermeture de la connexion à la base de données");
                    TraceInfo.FlushListeners();
                    // Same as in ExecuteNonQuery: on an exception the using block still closes the
                    // connection.
                    cnn.Close();
                }
            }

            // The caller has to cast the result and handle both null and DBNull.Value.
            return obj;
        }

        #endregion ExecuteScalar

        #region ExecuteReader

        /// <summary>
        /// Méthode d'exécution de requete avec retour d'un jeu d'enregistrement (Select)
        /// </summary>
        public static IEnumerable<SqlDataReader> ExecuteReader(string connectionString, string storedProcedureName, List<SqlParameter> parameters = null)
        {
            // Iterator body: nothing here runs, including this trace and opening the connection,
            // until the caller starts enumerating. If the caller leaves a foreach early, the
            // enumerator is disposed and the using blocks close the reader, command and
            // connection. Nothing after the loop runs in that case.
            TraceInfo.WriteVerbose("Entrée dans la méthode {0} de la classe statique {1} (NameSpace {2}", "ExecuteReader", "SqlDaoAdapter", "AssIstSync.Data");

            TraceInfo.WriteVerbose("Assignation d'une chaine de connexion à la base de données");
            using (SqlConnection cnn = new SqlConnection())
            {
                TraceInfo.WriteVerbose("Définition de la chaine de connexion");
                cnn.ConnectionString = connectionString;

                TraceInfo.WriteVerbose("Assignation d'une Command SQL");
                using (SqlCommand cmd = new SqlCommand())
                {
                    TraceInfo.WriteVerbose("Définition des paramètres de la commande SQL : {0}", storedProcedureName);
                    cmd.Connection = cnn;
                    cmd.CommandText = storedProcedureName;
                    cmd.CommandType = CommandType.StoredProcedure;

                    // Définition des paramètres de la requête SQL
                    TraceInfo.WriteVerbose("Définition des paramètres de la requête SQL");
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters.ToArray());
                    }

                    // Ouverture de la connexion
                    TraceInfo.WriteVerbose("Ouverture de la connexion à la base de données");
                    TraceInfo.FlushListeners();
                    cnn.Open();

                    // Execution et récupération du resultset
                    TraceInfo.WriteVerbose("Définition du DataReader de lecture");
                    // The reader is disposed when enumeration finishes or the enumerator is
                    // disposed. After that, any reader reference the caller kept is closed.
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Balayage du DataReader
                        TraceInfo.WriteVerbose("Balayage du DataReader");
                        // Read returns false right away for an empty result set, so nothing is
                        // yielded. Only the first result set is scanned.
                        while (reader.Read())
                        {
                            // Enregistrement (correspondant à une ligne du resultset)
                            TraceInfo.WriteVerbose("Retour d'un enregistrement");
                            // The same SqlDataReader instance is yielded for every row, positioned
                            // on the current row. The caller must read the values before moving to
                            // the next item, and must not keep the reader around. The connection
                            // stays open for as long as the caller keeps enumerating.
                            yield return reader;
                        }
                    }

                    // Fermeture de la connexion à la base (en cas d'absence de close / dispose dans le bloc using)
                    TraceInfo.WriteVerbose("Fermeture de la connexion à la base de données");
                    TraceInfo.FlushListeners();
                    // This is reached only when the caller enumerates to the end.
                    cnn.Close();
                }
            }
        }

        /// <summary>
        /// Méthode d'exécution de requete avec retour d'un jeu d'enregistrement (Select)
        /// </summary>
        public static IEnumerable<SqlDataReader> ExecuteReaders(string connectionString, string storedProcedureName, List<SqlParameter> parameters = null)
        {
            // Iterator body: execution is deferred until enumeration, as in ExecuteReader.
            TraceInfo.WriteVerbose("Entrée dans la méthode {0} de la classe statique {1} (NameSpace {2}", "ExecuteReaders", "SqlDaoAdapter", "AssIstSync.Data");

            TraceInfo.WriteVerbose("Assignation d'une chaine de connexion à la base de données");
            using (SqlConnection cnn = new SqlConnection())
            {
                TraceInfo.WriteVerbose("Définition de la chaine de connexion");
                cnn.ConnectionString = connectionString;

                TraceInfo.WriteVerbose("Assignation d'une Command SQL");
                using (SqlCommand cmd = new SqlCommand())
                {
                    TraceInfo.WriteVerbose("Définition des paramètres de la commande SQL : {0}", storedProcedureName);
                    cmd.Connection = cnn;
                    cmd.CommandText = storedProcedureName;
                    cmd.CommandType = CommandType.StoredProcedure;

                    // Définition des paramètres de la requête SQL
                    TraceInfo.WriteVerbose("Définition des paramètres de la requête SQL");
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters.ToArray());
                    }

                    // Ouverture de la connexion
                    TraceInfo.WriteVerbose("Ouverture de la connexion à la base de données");
                    TraceInfo.FlushListeners();
                    cnn.Open();

                    // Execution et récupération du resultset
                    TraceInfo.WriteVerbose("Définition du DataReader de lecture");
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Balayage du DataReader
                        TraceInfo.WriteVerbose("Balayage du DataReader");
                        // Rows that the caller leaves unread in a result set are skipped when
                        // NextResult moves to the next one.
                        do
                        {
                            // Résultat (correspondant à un resultset)
                            TraceInfo.WriteVerbose("Retour d'un résultat");
                            // One item is yielded per result set, always the same reader. It sits
                            // before the first row, so the caller must call Read itself. The
                            // do/while yields the first result even when it is empty. Each further
                            // result is yielded only while NextResult returns true.
                            yield return reader;
                        } while (reader.NextResult());
                    }

                    // Fermeture de la connexion à la base (en cas d'absence de close / dispose dans le bloc using)
                    TraceInfo.WriteVerbose("Fermeture de la connexion à la base de données");
                    TraceInfo.FlushListeners();
                    // This is reached only when every result set has been yielded and the caller
                    // has enumerated to the end.
                    cnn.Close();
                }
            }
        }

        #endregion ExecuteReader
    }
}
