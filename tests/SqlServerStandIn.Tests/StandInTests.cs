// Tests of the SQL Server stand-in (stubs/SqlServerStandIn) through Mono's System.Data.SqlClient.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SqlServerStandIn.Tests
{
    public sealed class StandInFixture : IDisposable
    {
        readonly Process proc;
        readonly string dir = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));
        public readonly string ConnectionString;

        public StandInFixture()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            Directory.CreateDirectory(dir);
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            var dll = new[] { "Debug", "Release" }.Select(c => Path.Combine(root, "stubs", "SqlServerStandIn", "bin", c, "net10.0", "SqlServerStandIn.dll"))
                .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();
            proc = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --Port {port} --Database \"{Path.Combine(dir, "t.db")}\"") { UseShellExecute = false });
            ConnectionString = $"Data Source=127.0.0.1,{port};Initial Catalog=TService;User ID=sa;Password=x;Connect Timeout=30";
            for (var until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (DateTime.Now < until) { }
        }

        public SqlConnection Open() { var c = new SqlConnection(ConnectionString); c.Open(); return c; }

        public void Dispose()
        {
            try { proc.Kill(); proc.WaitForExit(5000); } catch { }
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    public class StandInTests : IClassFixture<StandInFixture>
    {
        readonly StandInFixture db;
        public StandInTests(StandInFixture db) { this.db = db; }

        static int Exec(SqlConnection c, string sql) { using (var cmd = new SqlCommand(sql, c)) return cmd.ExecuteNonQuery(); }

        [Fact]
        public void TypedParametersRoundTrip()
        {
            using (var c = db.Open())
            {
                Exec(c, "CREATE TABLE dbo.[RoundTrip] (ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, Name nvarchar(50), Code char(15), Proto varchar(10), Big bigint, " +
                        "Amount decimal(10,2), At datetime, AtOff datetimeoffset, G uniqueidentifier, Flag bit, Data varbinary(max), Note nvarchar(max))");
                var at = new DateTime(2024, 2, 29, 13, 45, 10, 500);
                var off = new DateTimeOffset(2024, 3, 1, 8, 0, 0, TimeSpan.FromHours(1));
                var g = Guid.NewGuid();
                var note = new string('x', 9000) + "äöü€";
                using (var cmd = new SqlCommand("INSERT INTO RoundTrip (Name, Code, Proto, Big, Amount, At, AtOff, G, Flag, Data, Note) " +
                                                "VALUES (@Name, @Code, @Proto, @Big, @Amount, @At, @AtOff, @G, @Flag, @Data, @Note)", c))
                {
                    cmd.Parameters.Add("@Name", SqlDbType.NVarChar, 50).Value = "Tür Ost";
                    cmd.Parameters.Add("@Code", SqlDbType.Char, 15).Value = "SN-4711";
                    cmd.Parameters.Add("@Proto", SqlDbType.VarChar, 10).Value = "Größe";
                    cmd.Parameters.Add("@Big", SqlDbType.BigInt).Value = 1L << 40;
                    var amount = cmd.Parameters.Add("@Amount", SqlDbType.Decimal); amount.Precision = 10; amount.Scale = 2; amount.Value = -1234.56m;
                    cmd.Parameters.Add("@At", SqlDbType.DateTime).Value = at;
                    cmd.Parameters.Add("@AtOff", SqlDbType.DateTimeOffset).Value = off;
                    cmd.Parameters.Add("@G", SqlDbType.UniqueIdentifier).Value = g;
                    cmd.Parameters.Add("@Flag", SqlDbType.Bit).Value = true;
                    cmd.Parameters.Add("@Data", SqlDbType.VarBinary, -1).Value = new byte[] { 1, 2, 0, 255 };
                    cmd.Parameters.Add("@Note", SqlDbType.NVarChar, -1).Value = note;
                    cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                    Assert.Equal(1, cmd.ExecuteNonQuery());
                    Assert.Equal(0, Convert.ToInt32(cmd.Parameters["@RETURN_VALUE"].Value));
                }
                using (var cmd = new SqlCommand("SELECT ID, Name, Code, Proto, Big, Amount, At, AtOff, G, Flag, Data, Note FROM RoundTrip WHERE Big = @Big AND Name IS NOT NULL", c))
                {
                    cmd.Parameters.Add("@Big", SqlDbType.BigInt).Value = 1L << 40;
                    using (var r = cmd.ExecuteReader())
                    {
                        Assert.True(r.Read());
                        Assert.Equal(1, r.GetInt32(0));
                        Assert.Equal("Tür Ost", r.GetString(1));
                        Assert.Equal("SN-4711", r.GetString(2).TrimEnd());
                        Assert.Equal("Größe", r.GetString(3));
                        Assert.Equal(1L << 40, r.GetInt64(4));
                        Assert.Equal(-1234.56m, r.GetDecimal(5));
                        Assert.Equal(at, r.GetDateTime(6));
                        Assert.Equal(off, r.GetDateTimeOffset(7));
                        Assert.Equal(g, r.GetGuid(8));
                        Assert.True(r.GetBoolean(9));
                        Assert.Equal(new byte[] { 1, 2, 0, 255 }, (byte[])r[10]);
                        Assert.Equal(note, r.GetString(11));
                        Assert.False(r.Read());
                    }
                }
            }
        }

        [Fact]
        public void SqlErrorSurfacesWithItsNumberAndTheSessionGoesOn()
        {
            using (var c = db.Open())
            {
                var ex = Assert.Throws<SqlException>(() => Exec(c, "SELECT * FROM NoSuchTable"));
                Assert.Equal(208, ex.Number);
                Assert.Equal(16, ex.Class);
                using (var cmd = new SqlCommand("SELECT @a + 1", c))
                {
                    cmd.Parameters.Add("@a", SqlDbType.Int).Value = 41;
                    cmd.Prepare();
                    Assert.Equal(42, Convert.ToInt32(cmd.ExecuteScalar()));
                    cmd.Parameters["@a"].Value = 1;
                    Assert.Equal(2, Convert.ToInt32(cmd.ExecuteScalar()));
                }
            }
        }

        [Fact]
        public void SeveralConnectionsAtOnceEachGetTheirOwnIdentity()
        {
            using (var c = db.Open()) Exec(c, "CREATE TABLE Par (ID int IDENTITY(1,1) NOT NULL, W int NOT NULL)");
            System.Threading.Tasks.Parallel.For(0, 6, w =>
            {
                using (var c = new SqlConnection(db.ConnectionString + ";Pooling=false"))
                {
                    c.Open();
                    for (int i = 0; i < 10; i++)
                        using (var cmd = new SqlCommand("INSERT INTO Par (W) VALUES (@w); SELECT W FROM Par WHERE ID = SCOPE_IDENTITY()", c))
                        {
                            cmd.Parameters.Add("@w", SqlDbType.Int).Value = w;
                            Assert.Equal(w, Convert.ToInt32(cmd.ExecuteScalar()));
                        }
                }
            });
            using (var c = db.Open())
            using (var cmd = new SqlCommand("SELECT COUNT(DISTINCT ID) FROM Par", c)) Assert.Equal(60, Convert.ToInt32(cmd.ExecuteScalar()));
        }

        [Fact]
        public void BulkCopyOfAFillSchemaTableAndTransactions()
        {
            using (var c = db.Open())
            {
                Exec(c, "CREATE TABLE SubTasks (SubTaskID int IDENTITY(1,1) NOT NULL, Job nvarchar(50) NOT NULL, JobPara nvarchar(350), DeviceID int, RequestTime datetime)");
                var ds = new DataSet();
                new SqlDataAdapter("SELECT * FROM SubTasks", c).FillSchema(ds, SchemaType.Source, "SubTasks");
                var t = ds.Tables["SubTasks"].Clone();
                Assert.True(t.Columns["SubTaskID"].AutoIncrement);
                for (int i = 1; i <= 3; i++)
                {
                    var row = t.NewRow();
                    row["Job"] = "SetIDCardsToDevice"; row["JobPara"] = "DeviceID=" + i + "; "; row["DeviceID"] = i; row["RequestTime"] = DateTime.Now;
                    t.Rows.Add(row);
                }
                var bulk = new SqlBulkCopy(c) { DestinationTableName = "SubTasks" };
                foreach (DataColumn dc in t.Columns) bulk.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);
                bulk.WriteToServer(t);
                using (var cmd = new SqlCommand("SELECT COUNT(*), MAX(SubTaskID), SUM(DeviceID) FROM SubTasks WHERE JobPara LIKE 'DeviceID=%'", c))
                using (var r = cmd.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(3, Convert.ToInt32(r[0]));
                    Assert.Equal(3, Convert.ToInt32(r[1]));
                    Assert.Equal(6, Convert.ToInt32(r[2]));
                }

                using (var tx = c.BeginTransaction())
                {
                    using (var cmd = new SqlCommand("DELETE FROM SubTasks", c, tx)) Assert.Equal(3, cmd.ExecuteNonQuery());
                    tx.Rollback();
                }
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM SubTasks", c)) Assert.Equal(3, Convert.ToInt32(cmd.ExecuteScalar()));
            }
        }
    }
}
