// The TService jobs through the started service: the SQL Server stand-in runs on a free loopback port with a fresh
// database, the service's own OnStart runs against it, and app requests go to its TCP listener (on a free servicePort).
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.Properties;
using Xunit;

/// <summary>
/// Starts the database process and the service once; tests reach them through Send and Scalar, and
/// Dispose stops both.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    private readonly Process _Sql;
    private readonly RENBETIX.TService.TService _Service = new RENBETIX.TService.TService();

    public ServiceFixture()
    {
        // Walks up from the test binaries until it reaches the folder holding TimeAttendance.slnx,
        // and builds the paths of the database program and the schema script from there.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "TimeAttendance.slnx"))) root = Path.GetDirectoryName(root);
        int sqlPort = FreePort();
        // The port is written into Settings before OnStart, so the service's listener and Send
        // both use the same free port.
        Settings.Default["servicePort"] = FreePort();
        Settings.Default["logDirPath"] = "testlog";
        // One database file per port, deleted first, so every run starts from the schema script.
        string db = Path.Combine(Path.GetTempPath(), "tservice-test-" + sqlPort + ".db");
        File.Delete(db);
        _Sql = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{root}/stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll\" --Port {sqlPort} --Database \"{db}\" --InitScript \"{root}/010_RENBETIXTService/sql/TServiceSchema.sql\"")
        { UseShellExecute = false });
        TSEnvironment.DataStorageConnectionString = $"Data Source=127.0.0.1,{sqlPort};Initial Catalog=TService;User ID=tservice;Password=tservice;Encrypt=False";
        // Polls up to 100 × 200 ms, which is 20 seconds, for the database port; OnStart runs
        // afterwards whether or not the port opened.
        for (int i = 0; i < 100 && !CanConnect(sqlPort); i++) Thread.Sleep(200);
        // OnStart is protected on ServiceBase, so it is invoked through reflection with an empty
        // argument array; if it throws, the database process is killed before the exception is
        // rethrown.
        try { typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_Service, new object[] { new string[0] }); }
        catch { _Sql.Kill(); throw; }
    }

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, which is read and then released for the
    /// caller.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        try { return ((System.Net.IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    private static bool CanConnect(int port)
    {
        try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
    }

    public string Send(string request)
    {
        using (var client = new TcpClient("127.0.0.1", Settings.Default.servicePort))
        {
            NetworkStream s = client.GetStream();
            byte[] b = Encoding.UTF8.GetBytes(request);
            s.Write(b, 0, b.Length);
            // The request has no terminator, and ReadToEnd returns only when the service closes
            // the connection, so the whole answer is read.
            return new StreamReader(s, Encoding.UTF8).ReadToEnd();
        }
    }

    /// <summary>
    /// Opens a new connection for each call and returns the first column of the first row; for
    /// statements without a result set it returns null.
    /// </summary>
    public object Scalar(string sql)
    {
        using (var c = new SqlConnection(TSEnvironment.DataStorageConnectionString))
        using (var cmd = new SqlCommand(sql, c)) { c.Open(); return cmd.ExecuteScalar(); }
    }

    public void Dispose()
    {
        // Stops the service through its protected OnStop before the database process is killed.
        typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_Service, null);
        _Sql.Kill();
    }
}

[Collection("TService")]
public class ServiceTests
{
    private readonly ServiceFixture _F;
    public ServiceTests(ServiceFixture f) { _F = f; }

    private static string Req(string cmd, string para = "") =>
        $"<tsAppReq><tsAppReqCmd>{cmd}</tsAppReqCmd><tsAppReqPara>{para}</tsAppReqPara></tsAppReq>";

    [Fact]
    public void StartLogsAndGetTSStateAnswersReady()
    {
        string r = _F.Send(Req("GetTSState"));
        Assert.Contains("<tsAppReqState>Ready</tsAppReqState>", r);
        Assert.Contains("State=Running;", r);
        // Polls up to 50 × 100 ms for the start message, then requires exactly one such row.
        for (int i = 0; i < 50 && Convert.ToInt32(_F.Scalar("SELECT COUNT(*) FROM Log WHERE Message = 'TService gestartet'")) == 0; i++) Thread.Sleep(100);
        Assert.Equal(1, Convert.ToInt32(_F.Scalar("SELECT COUNT(*) FROM Log WHERE Message = 'TService gestartet'")));
        // the base schema (1.2.3000) was brought to the latest version by the service's own UpdateDataBase
        Assert.Equal("1.6.2", _F.Scalar("SELECT DBVersion FROM MetaData").ToString().Trim());
    }

    [Fact]
    public void UnhandledCommandFails()
    {
        string r = _F.Send(Req("GetTE"));
        Assert.Contains("<tsAppReqState>Failed</tsAppReqState>", r);
        Assert.Contains("(noch) nicht implementiert GetTE", r);
    }

    [Fact]
    public void RequestThatIsNoXmlIsClosedUnanswered()
    {
        // Text that is not XML gets no answer: the connection is closed, so Send returns the empty
        // string.
        Assert.Equal("", _F.Send("GetTSState please"));
    }
}
