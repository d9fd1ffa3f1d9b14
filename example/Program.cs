/*
 * Runs the example against the database named by the connection string in the first argument: it
 * adds three customers, reads Lyon's balance, lists every customer and prints each result set of
 * Lyon's report. The console listener is added first so traces from every call are shown. The
 * inserts come before the reads so that the reads find rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using Jaldetra.Core.Data;

namespace Jaldetra.Core.Example
{
    /// <summary>
    /// Calls each method of SqlDaoAdapter and prints what came back, with the traces
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Argument: the connection string
        /// </summary>
        public static void Main(string[] args)
        {
            // With no argument, this throws IndexOutOfRangeException before any call.
            string connectionString = args[0];
            Trace.Listeners.Add(new ConsoleTraceListener());

            SqlDaoAdapter.ExecuteNonQuery(connectionString, "AddCustomer", Customer("Alice", "Lyon", 120.5));
            SqlDaoAdapter.ExecuteNonQuery(connectionString, "AddCustomer", Customer("Bruno", "Lyon", 80.25));
            SqlDaoAdapter.ExecuteNonQuery(connectionString, "AddCustomer", Customer("Chloé", "Nantes", 42));

            object balance = SqlDaoAdapter.ExecuteScalar(connectionString, "CityBalance", new List<SqlParameter> { new SqlParameter("@City", "Lyon") });
            Console.WriteLine("Balance of Lyon: {0}", balance);

            // Each yielded reader already stands on a row, and its columns are read by position:
            // bigint id, name, city, then float balance.
            foreach (SqlDataReader reader in SqlDaoAdapter.ExecuteReader(connectionString, "ListCustomers"))
            {
                Console.WriteLine("Customer {0}: {1}, {2}, {3}", reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetDouble(3));
            }

            int result = 0;
            // Each yielded reader is one result set with no row read yet, so Read is called here.
            foreach (SqlDataReader reader in SqlDaoAdapter.ExecuteReaders(connectionString, "CityReport", new List<SqlParameter> { new SqlParameter("@City", "Lyon") }))
            {
                Console.WriteLine("Result set {0}:", ++result);
                while (reader.Read())
                {
                    // The array is sized for each row, since result sets may have different column
                    // counts.
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    Console.WriteLine("  {0}", string.Join(", ", values));
                }
            }
        }

        /// <summary>
        /// A customer's parameters
        /// </summary>
        private static List<SqlParameter> Customer(string name, string city, double balance)
        {
            // The names must match the procedure's parameters.
            return new List<SqlParameter> { new SqlParameter("@Name", name), new SqlParameter("@City", city), new SqlParameter("@Balance", balance) };
        }
    }
}
