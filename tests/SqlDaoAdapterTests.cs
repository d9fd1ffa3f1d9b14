using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaldetra.Core.Data;
using Jaldetra.Core.Tracing;
using Jaldetra.Stubs.SqlServer;
using Xunit;

namespace Jaldetra.Core.Tests
{
    /// <summary>
    /// SqlDaoAdapter's calls against the stand-in SQL Server, a new one on the example's database for each test
    /// </summary>
    public sealed class SqlDaoAdapterTests : IDisposable
    {
        /// <summary>
        /// Stand-in SQL Server on a free port
        /// </summary>
        private readonly TdsServer server = new TdsServer(0, Path.Combine(AppContext.BaseDirectory, "database"));

        /// <summary>
        /// Connection string to the server
        /// </summary>
        private string ConnectionString => "Data Source=127.0.0.1," + server.Port;

        /// <summary>
        /// Stops the server
        /// </summary>
        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// The row that the procedure inserts is there, with its values
        /// </summary>
        [Fact]
        public void ExecuteNonQueryAddsTheRow()
        {
            AddCustomer("Alice", "Lyon", 120.5);

            Assert.Equal(new[] { "1 Alice Lyon 120.5" }, SqlDaoAdapter.ExecuteReader(ConnectionString, "ListCustomers").Select(Row));
        }

        /// <summary>
        /// The balance of one city only, the one passed
        /// </summary>
        [Fact]
        public void ExecuteScalarReturnsTheValueComputedFromTheParameters()
        {
            AddCustomer("Alice", "Lyon", 120.5);
            AddCustomer("Bruno", "Lyon", 80.25);
            AddCustomer("Chloé", "Nantes", 42);

            Assert.Equal(200.75, SqlDaoAdapter.ExecuteScalar(ConnectionString, "CityBalance", new List<SqlParameter> { new SqlParameter("@City", "Lyon") }));
        }

        /// <summary>
        /// A null parameter list, and every row yielded in order
        /// </summary>
        [Fact]
        public void ExecuteReaderYieldsEachRowInOrderWithoutParameters()
        {
            AddCustomer("Bruno", "Lyon", 80.25);
            AddCustomer("Alice", "Nantes", 42);

            Assert.Equal(new[] { "1 Bruno Lyon 80.25", "2 Alice Nantes 42" }, SqlDaoAdapter.ExecuteReader(ConnectionString, "ListCustomers", null).Select(Row));
        }

        /// <summary>
        /// A city without customers leaves the first result set empty
        /// </summary>
        [Fact]
        public void ExecuteReadersYieldsEachResultSetTheFirstEvenWhenEmpty()
        {
            AddCustomer("Alice", "Lyon", 120.5);
            AddCustomer("Bruno", "Lyon", 80.25);

            List<string[]> results = new List<string[]>();
            foreach (SqlDataReader reader in SqlDaoAdapter.ExecuteReaders(ConnectionString, "CityReport", new List<SqlParameter> { new SqlParameter("@City", "Nantes") }))
            {
                List<string> rows = new List<string>();
                while (reader.Read())
                {
                    rows.Add(Row(reader));
                }
                results.Add(rows.ToArray());
            }

            Assert.Equal(new[] { new string[0], new[] { "Lyon 2" } }, results);
        }

        /// <summary>
        /// The error reaches the caller, and the pooled connection stays usable
        /// </summary>
        [Fact]
        public void AMissingProcedureThrowsSqlExceptionAndTheNextCallStillWorks()
        {
            SqlException exception = Assert.Throws<SqlException>(() => SqlDaoAdapter.ExecuteNonQuery(ConnectionString, "dbo.[DropCustomers]"));

            Assert.Equal(2812, exception.Number);
            Assert.Contains("DropCustomers", exception.Message);
            Assert.Equal(0.0, SqlDaoAdapter.ExecuteScalar(ConnectionString, "CityBalance", new List<SqlParameter> { new SqlParameter("@City", "Lyon") }));
        }

        /// <summary>
        /// Traces are flushed before Open throws, and a TraceInfo without verbose writes nothing
        /// </summary>
        [Fact]
        public void TracesUpToOpeningAreWrittenAndFlushedWhenTheConnectionFails()
        {
            // A loopback port where nothing listens
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            // The writer holds traces back until a flush: the stream gets only flushed ones.
            MemoryStream flushed = new MemoryStream();
            TextWriterTraceListener listener = new TextWriterTraceListener(new StreamWriter(flushed, null, 65536));
            Trace.Listeners.Add(listener);
            try
            {
                new TraceInfo(typeof(SqlDaoAdapterTests), false).WriteVerbose("Trace verbeuse désactivée");
                Assert.Throws<SqlException>(() => SqlDaoAdapter.ExecuteNonQuery("Data Source=127.0.0.1," + ((IPEndPoint)closed.LocalEndpoint).Port + ";Connect Timeout=2", "AddCustomer"));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            string[] lines = Encoding.UTF8.GetString(flushed.ToArray()).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.All(lines, line => Assert.StartsWith("Jaldetra.Core.Data.SqlDaoAdapter Verbose: 0 : ", line));
            Assert.Contains("ExecuteNonQuery", lines.First());
            Assert.Contains(lines, line => line.EndsWith("Définition des paramètres de la commande SQL : AddCustomer"));
            Assert.EndsWith("Ouverture de la connexion à la base de données", lines.Last());
        }

        /// <summary>
        /// Adds a customer through ExecuteNonQuery
        /// </summary>
        private void AddCustomer(string name, string city, double balance)
        {
            SqlDaoAdapter.ExecuteNonQuery(ConnectionString, "AddCustomer", new List<SqlParameter> { new SqlParameter("@Name", name), new SqlParameter("@City", city), new SqlParameter("@Balance", balance) });
        }

        /// <summary>
        /// The current row's values, separated by spaces
        /// </summary>
        private static string Row(SqlDataReader reader)
        {
            object[] values = new object[reader.FieldCount];
            reader.GetValues(values);
            return string.Join(" ", values);
        }
    }
}
