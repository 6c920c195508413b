/*
 * Tests database logging against TdsServer, which each test starts on a free loopback port over
 * its own temporary folder of SQLite files, and reads back what the logger stored through plain
 * SqlClient queries. The constructor builds the connection string from the port the server got.
 * Dispose removes every appender from log4net's root logger before stopping the server, so the
 * next test starts without an appender left over. The tests check filtering by level, the stored
 * columns, creation of the GartetixLogs table, logging into PMLog for the connection server, and
 * refusal of other assemblies.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Gartetix.GartetixX.Log;
using log4net;
using log4net.Repository.Hierarchy;
using SqlServer;
using Xunit;

namespace Gartetix.GartetixX.Log.Tests
{
    /// <summary>Database logging through the SQL Server stand-in on a free loopback port.</summary>
    public class DatabaseLoggingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so every test gets a new folder and each catalog
        /// starts as an empty SQLite file in it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sql-" + Guid.NewGuid().ToString("N"));
        private readonly TdsServer _server;
        private readonly string _connectionString;

        public DatabaseLoggingTests()
        {
            _server = new TdsServer(0, _folder);
            // The port is read back after port 0 let the server choose one; the catalog names the
            // file GartetixOnline.db in _folder, and TdsServer does not check the user or the
            // password.
            _connectionString = $"Data Source=127.0.0.1,{_server.Port};Initial Catalog=GartetixOnline;User ID=sa;Password=secret";
        }

        public void Dispose()
        {
            ((Hierarchy)LogManager.GetRepository()).Root.RemoveAllAppenders();
            _server.Dispose();
        }

        /// <summary>
        /// Opens a new connection on each call and returns the rows of the first result set only;
        /// the optional connection string sends the query to another server, which the
        /// connection-server test needs.
        /// </summary>
        private List<object[]> Query(string aSql, string aConnectionString = null)
        {
            var lRows = new List<object[]>();
            using (var lConnection = new SqlConnection(aConnectionString ?? _connectionString))
            using (var lCommand = new SqlCommand(aSql, lConnection))
            {
                lConnection.Open();
                using (SqlDataReader lReader = lCommand.ExecuteReader())
                {
                    while (lReader.Read())
                    {
                        var lRow = new object[lReader.FieldCount];
                        lReader.GetValues(lRow);
                        lRows.Add(lRow);
                    }
                }
            }
            return lRows;
        }

        [Fact]
        public void InitForGartetixXOnline_StoresInfoAndAboveInGartetixLogs()
        {
            var lLogger = new ErrorLogger();
            lLogger.InitForGartetixXOnline(ErrorLogLevel.Debug, _connectionString, "user-1", true);
            lLogger.Log(ErrorLogLevel.Debug, "Online", "not stored");
            lLogger.Log(ErrorLogLevel.Warn, "Online", "stored warning");
            lLogger.Log(ErrorLogLevel.Error, "Online", "stored error", new InvalidOperationException("db failure"));

            Assert.Equal("GartetixOnline", lLogger.LoggingTarget);
            // Rows are ordered by Id, so the last row is the error and the one before it is the
            // warning, the last two messages logged.
            var lRows = Query("SELECT [Date], [Thread], [LogLevel], [Logger], [Message], [Exception], [UserID] FROM GartetixLogs ORDER BY [Id]");
            // Debug was requested, yet the debug message must be missing, while startup lines such
            // as the application start and the IP address must be present.
            Assert.DoesNotContain(lRows, r => ((string)r[4]).Contains("not stored"));
            Assert.Contains(lRows, r => ((string)r[4]).StartsWith("Starting application: "));
            Assert.Contains(lRows, r => ((string)r[4]).StartsWith("IPAddress: "));
            object[] lError = lRows.Last();
            // Columns 2, 3, 4 and 6 are the level, the logger name, the message with its class
            // prefix, and the user id given to InitForGartetixXOnline.
            Assert.Equal(new object[] { "ERROR", "Gartetix.GartetixX.Log.ErrorLogger", "- Class: <Online> - stored error", "user-1" }, new[] { lError[2], lError[3], lError[4], lError[6] });
            Assert.Contains("System.InvalidOperationException: db failure", (string)lError[5]);
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)lError[0]);
            Assert.NotEqual("", lError[1]);
            Assert.Equal("WARN", lRows[lRows.Count - 2][2]);
        }

        [Fact]
        public void InitForGartetixXOnline_StoresTheAlternativeLoggerName()
        {
            var lLogger = new ErrorLogger();
            // Apostrophes in the user id and in the logger name must be stored unchanged, and the
            // name given last replaces the ErrorLogger type name in the Logger column.
            lLogger.InitForGartetixXOnline(ErrorLogLevel.Info, _connectionString, "O'Brien", false, "Node 'A'");
            lLogger.Log(ErrorLogLevel.Info, "Online", "from node A");

            Assert.Equal(new object[] { "Node 'A'", "- Class: <Online> - from node A", "O'Brien" }, Query("SELECT [Logger], [Message], [UserID] FROM GartetixLogs").Single());
        }

        [Fact]
        public void InitForGartetixXOnline_InvalidConnectionStringThrowsBeforeAppendersAreRemoved()
        {
            var lLogger = new ErrorLogger();
            lLogger.Init(ErrorLogLevel.Info, "", -1);

            // An ArgumentException or any subclass is accepted. Afterwards the one appender from
            // the preceding Init must still be attached, which shows the string is checked before
            // the configuration is touched.
            Assert.ThrowsAny<ArgumentException>(() => lLogger.InitForGartetixXOnline(ErrorLogLevel.Info, "no connection string", "user-1"));
            Assert.Single(((Hierarchy)LogManager.GetRepository()).Root.Appenders);
        }

        [Fact]
        public void LoggingTableCreate_CreatesTheTableOnceAndKeepsAnExistingOne()
        {
            ErrorLogger.Logging_Table_Create_if_not_Exists(_connectionString);
            // This row is inserted between the two calls. It must be the only row afterwards and
            // keep Id 1, so the second call neither recreates nor empties the table.
            Query("INSERT INTO GartetixLogs ([Date], [Thread], [LogLevel], [Logger], [Message]) VALUES ('2026-01-01', '1', 'INFO', 'Test', 'kept')");
            ErrorLogger.Logging_Table_Create_if_not_Exists(_connectionString);

            Assert.Equal(new object[] { 1, "kept" }, Query("SELECT [Id], [Message] FROM GartetixLogs").Single());
        }

        [Fact]
        public void Init_ForTheConnectionServer_LogsIntoPMLogAtTheConfiguredLevel()
        {
            string lConnect = ConfigurationManager.ConnectionStrings["GartetixXConnectionServer_Connectionstring"].ConnectionString;
            // Starts a second server on the port named in the configured connection string, whose
            // data source has the form host,port; it shares this test's folder and stops when the
            // block ends.
            using (new TdsServer(int.Parse(new SqlConnectionStringBuilder(lConnect).DataSource.Split(',')[1]), _folder))
            {
                // Runs the PMLog.sql script from the output folder first, to create the PMLog
                // table that the logger writes into.
                Query(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PMLog.sql")), lConnect);
                // An empty in-memory assembly that only carries the name
                // GartetixXConnectionServer; Init gets it in place of a real connection-server
                // assembly.
                Assembly lConnectionServer = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("GartetixXConnectionServer"), AssemblyBuilderAccess.Run);
                var lLogger = new ErrorLogger();
                lLogger.Init(lConnectionServer, "", "web-user");
                // The second call, with an extra argument, must change nothing visible, because
                // exactly one row is expected afterwards.
                lLogger.Init(lConnectionServer, "", "web-user", "ignored second call");
                // Init here takes no level, yet this Warn must be filtered out, which leaves the
                // error as the single PMLog row.
                lLogger.Log(ErrorLogLevel.Warn, "Server", "below the configured level");
                lLogger.Log(ErrorLogLevel.Error, "Server", "stored error", new TimeoutException("too slow"));

                object[] lRow = Query("SELECT [Thread], [LogLevel], [Logger], [Message], [method], [username], [HTTPuser], [Exception] FROM PMLog", lConnect).Single();
                // Column 0 is the thread; columns 1 to 4 are the level, the logger, the message
                // and the method column, which is expected to hold Log.
                Assert.NotEqual("", lRow[0]);
                Assert.Equal(new object[] { "ERROR", "Gartetix.GartetixX.Log.ErrorLogger", "- Class: <Server> - stored error", "Log" }, lRow.Skip(1).Take(4));
                Assert.Contains(Environment.UserName, (string)lRow[5]);
                // HTTPuser must be the text "(null)", the form log4net writes for a null value,
                // and username must contain the account name of the running user.
                Assert.Equal("(null)", lRow[6]);
                Assert.Contains("System.TimeoutException: too slow", (string)lRow[7]);
            }
        }

        [Fact]
        public void Init_RefusesAnyAssemblyButTheConnectionServer()
        {
            // A null assembly and the library's own assembly are refused alike.
            Assert.Throws<NotSupportedException>(() => new ErrorLogger().Init((Assembly)null));
            Assert.Throws<NotSupportedException>(() => new ErrorLogger().Init(typeof(ErrorLogger).Assembly));
        }
    }
}
