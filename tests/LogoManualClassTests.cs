/*
 * Tests for LogoManualClass.Logomanualfisgerial. The first class checks argument splitting and a
 * failed connection with no server running. The second runs each call against a TdsServer seeded
 * with demo.sql and compares table contents before and after. Every call passes ten fields joined
 * by "<#>": the second field carries the server address and the tenth the table prefix.
 * ReceivedData holds GZip text, so Decompress reads the reason back for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using MilaTor;
using SqlServerStub;
using Xunit;

namespace Tests
{
    public class LogoManualClassTests
    {
        public static string Decompress(byte[] data)
        {
            return new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress)).ReadToEnd();
        }

        [Fact]
        public void FewerThanTenFieldsThrow()
        {
            // Only nine fields are given, and the test expects the call to throw rather than
            // return "error".
            Assert.Throws<IndexOutOfRangeException>(() => new LogoManualClass().Logomanualfisgerial("0<#>1<#>2<#>3<#>4<#>5<#>6<#>7<#>8", "1"));
        }

        [Fact]
        public void UnreachableServerIsReportedAndLogged()
        {
            LogoManualClass logo = new LogoManualClass();
            Assert.Equal("error", logo.Logomanualfisgerial("x<#>127.0.0.1,1<#>TRANSFERDB<#>sa<#>secret<#>x<#>x<#>FIRMDB<#>x<#>001", "1"));
            Assert.Equal("error", logo.ErrorString);
            // The same reason must appear in ReceivedData and in SqlControl.log, after the marker
            // "Logomanualfisgerial 100->".
            string message = Decompress(logo.ReceivedData);
            Assert.Contains("error occurred while establishing a connection", message);
            Assert.Contains("Logomanualfisgerial 100->" + message, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SqlControl.log")));
        }
    }

    /// <summary>
    /// Each test gets its own stub on a free port with a fresh data folder and demo.sql.
    /// </summary>
    public class LogoManualClassOnStubTests
    {
        /// <summary>
        /// Expected starting contents of the four tables, in DemoTablesNow's order and split by " |
        /// ". A NULL column comes back as an empty field, as in "2,,1".
        /// </summary>
        private const string DemoTables = "1,10,1;2,,1;3,30,1 | 10;30 | 11,10;12,10;31,30 | 101,10,11;102,10,12;301,30,31;401,40,31";
        /// <summary>
        /// xUnit builds a new instance for each test, so this initializer starts a new TdsServer on
        /// a free port (0) with a fresh temp folder every time.
        /// </summary>
        private readonly int port = TdsServer.Start(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), Path.Combine(AppContext.BaseDirectory, "demo.sql"));
        private string server => "127.0.0.1," + port;

        private string Reverse(string prefix, string id, out string message)
        {
            using (LogoManualClass logo = new LogoManualClass())
            {
                string result = logo.Logomanualfisgerial("x<#>" + server + "<#>TRANSFERDB<#>sa<#>secret<#>x<#>x<#>FIRMDB<#>x<#>" + prefix, id);
                message = logo.ReceivedData == null ? null : LogoManualClassTests.Decompress(logo.ReceivedData);
                return result;
            }
        }

        /// <summary>
        /// Rows joined by ";", columns by ",". It shares the connection pool with Logomanualfisgerial.
        /// </summary>
        private string Query(string sql, params string[] values)
        {
            // The connection string names no database, because every statement names its tables as
            // [db]..table.
            using (SqlConnection connection = new SqlConnection(new SqlConnectionStringBuilder { DataSource = server, UserID = "sa", Password = "secret" }.ConnectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // Values bind in order as @p0, @p1 and so on.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                List<string> rows = new List<string>();
                using (SqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
                return string.Join(";", rows);
            }
        }

        private string DemoTablesNow()
        {
            return string.Join(" | ", new[] { "[TRANSFERDB]..DEPOTRANSFIS", "[FIRMDB]..[001_STFICHE]", "[FIRMDB]..[001_STLINE]", "[FIRMDB]..[001_SLTRANS]" }.Select(table => Query("SELECT * FROM " + table)));
        }

        [Fact]
        public void PostedSlipIsReversed()
        {
            // After the reversal, row 1 of DEPOTRANSFIS reads 1,0,4 and every row tied to 10 is
            // gone, while rows for 30 and 40 stay. A second call for the same ID then reports "Fis
            // Referans Yok".
            Assert.Equal("ok", Reverse("001", "1", out _));
            Assert.Equal("1,0,4;2,,1;3,30,1 | 30 | 31,30 | 301,30,31;401,40,31", DemoTablesNow());
            Assert.Equal("error", Reverse("001", "1", out string message));
            Assert.Equal("Fis Referans Yok", message);
        }

        [Fact]
        public void ConnectionIsReleased()
        {
            Reverse("001", "2", out _);
            SqlConnection.ClearAllPools();
            // After the pools are cleared, an established TCP connection still open to this port
            // would mean a connection was kept after the call.
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established);
        }

        [Theory]
        [InlineData("2", "Fis Referans Yok")]
        [InlineData("3", "Fişte Seri/Lot'u Haraket Görmüş Satırlar Var. Fiş Çıkarılmayacaktır.")]
        public void BlockedSlipChangesNothing(string id, string reason)
        {
            // The tables are checked both before and after the call, so the test fails if a
            // blocked call changes any row.
            Assert.Equal(DemoTables, DemoTablesNow());
            Assert.Equal("error", Reverse("001", id, out string message));
            Assert.Equal(reason, message);
            Assert.Equal(DemoTables, DemoTablesNow());
        }

        [Fact]
        public void FailureInsideTheTransactionIsRolledBackWhole()
        {
            // Prefix 002 has no _STFICHE table, so the header delete fails after the line deletes.
            Query("CREATE TABLE [FIRMDB]..[002_STLINE] (LOGICALREF INTEGER, STFICHEREF INTEGER); CREATE TABLE [FIRMDB]..[002_SLTRANS] (LOGICALREF INTEGER, STFICHEREF INTEGER, INTRANSREF INTEGER);"
                + " INSERT INTO [FIRMDB]..[002_STLINE] VALUES (@p0, @p1); INSERT INTO [FIRMDB]..[002_SLTRANS] VALUES (@p2, @p1, @p0); INSERT INTO [TRANSFERDB]..DEPOTRANSFIS VALUES (@p3, @p1, @p4)", "51", "50", "501", "5", "1");
            Assert.Equal("error", Reverse("002", "5", out string message));
            Assert.Contains("002_STFICHE", message);
            // Traced from the bindings: STLINE holds (51,50), SLTRANS holds (501,50,51) and
            // DEPOTRANSFIS holds (5,50,1). All three rows must still be there after the error,
            // which shows the line deletes were rolled back too.
            Assert.Equal("51,50 | 501,50,51 | 5,50,1", Query("SELECT * FROM [FIRMDB]..[002_STLINE]") + " | " + Query("SELECT * FROM [FIRMDB]..[002_SLTRANS]") + " | " + Query("SELECT * FROM [TRANSFERDB]..DEPOTRANSFIS WHERE ID=@p0", "5"));
        }
    }
}
