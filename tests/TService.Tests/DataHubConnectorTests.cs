// The TService's DataHub connector (IDataHubConnectorService and the services UnityConfig joins to it) against the
// DataHub service (008) and the authentication / identity-management stand-ins on their default ports 5100-5102
// (started here unless already running) and a fresh TService database in the SQL Server stand-in.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using DataHub.Client;
using DataHub.Service.NSwag;
using Microsoft.IdentityModel.Tokens;
using RENBETIX.Extensions.Authentication.Abstracts.Enums;
using RENBETIX.Extensions.ZW.Abstracts.Models;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using RENBETIX.TService.Configuration;
using RENBETIX.TService.PersistenceLayer.Service;
using RENBETIX.TService.Properties;
using TService;
using Unity;
using Xunit;

// ServiceTests and these tests set the static TSEnvironment (database, logger) each for their own stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Ensures a SQL Server-protocol host, the DataHub service and the authentication and
/// identity-management hosts answer on their ports. It starts each as a dotnet process only when
/// its port is closed. It also sets the static connection string, settings and TSEnvironment that
/// the connector reads. Dispose kills only the processes this fixture started.
/// </summary>
public sealed class DataHubHosts : IDisposable
{
    /// <summary>
    /// Port 5100 is where EnsureRunning starts the DataHub service. Events are read back from it
    /// with this secret and mandant.
    /// </summary>
    public const string DataHubUrl = "http://127.0.0.1:5100/", Secret = "DataHubAuthSecret", Mandant = "DefaultMandantToken";
    private readonly List<Process> _Started = new List<Process>();
    private readonly string _Root = AppDomain.CurrentDomain.BaseDirectory;

    public DataHubHosts()
    {
        while (!File.Exists(Path.Combine(_Root, "TimeAttendance.slnx"))) _Root = Path.GetDirectoryName(_Root);
        // Port 0 picks a free port for the SQL host. The probe is released just before that
        // process binds it.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start();
        int sqlPort = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        string db = Path.Combine(Path.GetTempPath(), "datahub-connector-test-" + sqlPort + ".db");
        // File named by port and deleted first, so the init script runs against an empty database.
        File.Delete(db);
        Start(_Root, sqlPort, "stubs/SqlServerStandIn", "SqlServerStandIn.dll", $"--Port {sqlPort} --Database \"{db}\" --InitScript \"{_Root}/010_RENBETIXTService/sql/TServiceSchema.sql\"");
        EnsureRunning();
        // Static, and read both by TSDB and by the Sql helper below.
        TSEnvironment.DataStorageConnectionString = $"Data Source=127.0.0.1,{sqlPort};Initial Catalog=TService;User ID=tservice;Password=tservice;Encrypt=False";
        Settings.Default["DataHubServiceUrl"] = DataHubUrl;   // 008's AuthSecret and URL (appsettings.json)
        Settings.Default["DataHubAuthSecret"] = Secret;

        string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testlog");
        Directory.CreateDirectory(logDir);
        // File logger under testlog. The connection is tried 3 times and the assert stops the
        // fixture if it fails. UpdateDataBase then runs on the connected database.
        var env = new TSEnvironment { logger = new TSLogger(Path.Combine(logDir, "TService.log"), TSLogCategories.DefaultAll) };
        env.InitializeBaseDirPath();
        env.DB = new TSDB(env.logger, TSEnvironment.DataStorageConnectionString, logDir, env);
        env.InitializeDbLogger();
        Assert.True(env.DB.TryTSDBConnect(3));
        env.DB.UpdateDataBase();
    }

    /// <summary>Starts 008 and the stand-ins unless running (another test assembly may have started and ended them).</summary>
    public void EnsureRunning()
    {
        // Started without arguments, so each host runs on its default port with its own
        // configuration.
        Start(_Root, 5100, "008_DataHubService", "DataHub.Service.dll");
        Start(_Root, 5101, "stubs/AuthenticationStandIn", "AuthenticationStandIn.dll");
        Start(_Root, 5102, "stubs/IdentityManagementStandIn", "IdentityManagementStandIn.dll");
    }

    /// <summary>The authentication stand-in's signing key (made at its first start).</summary>
    public string AuthKeyFile => Directory.GetFiles(Path.Combine(_Root, "stubs/AuthenticationStandIn/bin"), "signing-key.xml", SearchOption.AllDirectories).First();

    /// <summary>
    /// Returns at once if the port already answers. Otherwise it runs the first matching dll under
    /// the project's bin with its folder as working directory, then polls every 100 ms, up to 300
    /// times (about 30 s). It returns after that wait either way.
    /// </summary>
    private void Start(string root, int port, string project, string dll, string args = "")
    {
        if (PortOpen(port)) return;
        string path = Directory.GetFiles(Path.Combine(root, project, "bin"), dll, SearchOption.AllDirectories).First();
        _Started.Add(Process.Start(new ProcessStartInfo("dotnet", $"\"{path}\" {args}") { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = false }));
        for (int i = 0; i < 300 && !PortOpen(port); i++) Thread.Sleep(100);
    }

    private static bool PortOpen(int port)
    {
        // A successful connect counts as open; a SocketException counts as closed.
        try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        // Kill on a process that has already exited throws InvalidOperationException, which is
        // ignored.
        foreach (var p in _Started) { try { p.Kill(); } catch (InvalidOperationException) { } }
    }
}

public class DataHubConnectorTests : IClassFixture<DataHubHosts>
{
    /// <summary>
    /// Random start per run, incremented atomically per terminal. This makes serials, cards and so
    /// the DataHub identities and tags queried new each time.
    /// </summary>
    private static int _NextId = new Random().Next(100000, 1000000000); // DataHub events outlive the test database
    /// <summary>
    /// The TService's own container, so the tests resolve the same service wiring the TService
    /// uses.
    /// </summary>
    private readonly IUnityContainer _Unity = UnityConfig.GetConfiguredContainer();

    private readonly DataHubHosts _Hosts;

    public DataHubConnectorTests(DataHubHosts hosts) { _Hosts = hosts; hosts.EnsureRunning(); }

    private static object Sql(string sql, params object[] values)
    {
        using (var c = new SqlConnection(TSEnvironment.DataStorageConnectionString))
        using (var cmd = new SqlCommand(sql, c))
        {
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            c.Open();
            return cmd.ExecuteScalar();
        }
    }

    /// <summary>The only enabled terminal: a Timi with one parsed, unsent booking; a MAT gives it a TerminalAuthentication row.</summary>
    private static (int id, string serial, string card) AddTimiWithBooking(string mat = null, int connectionType = (int)TSTerminalConnectionTypes.IP)
    {
        int id = Interlocked.Increment(ref _NextId);
        // For id 123456: serial "T123456", card "C123456" and person token "P-C123456".
        string serial = "T" + id, card = "C" + id;
        // Disables every existing terminal, so the connector works only on the one added here.
        Sql("UPDATE Terminals SET Disabled = 1");
        Sql("INSERT INTO Hardware (DeviceID, DeviceType, Description, DeviceBaseType) VALUES (@p0, 'Timi2LAN', 'Timi', 4)", id);
        Sql("INSERT INTO Terminals (DeviceID, DeviceType, Description, Protocol, ConnectionType, IPAdress, SerialNumber, Disabled) VALUES (@p0, 'Timi2LAN', 'Timi', 'ITX', @p1, '127.0.0.1', @p2, 0)", id, connectionType, serial);
        Sql("INSERT INTO IDCards (CardCode, PersonToken) VALUES (@p0, @p1)", card, "P-" + card);
        // Inserted with SendDataHubUrl unset. The tests read that column to see whether the
        // connector sent the booking.
        Sql("INSERT INTO TE (CardCode, TEventTime, TEventType, DeviceID, TEStorageState) VALUES (@p0, @p1, 1, @p2, 3)", card, new DateTime(2026, 12, 18, 7, 45, 0), id);
        // Cloud-type terminals authenticate with this MAT row; without a MAT none is written.
        if (mat != null) Sql("INSERT INTO TerminalAuthentication (DeviceId, DeviceAuthSecret, MandantToken) VALUES (@p0, @p1, @p2)", id, mat, DataHubHosts.Mandant);
        return (id, serial, card);
    }

    /// <summary>Runs the connector as TService.StartDataHubAdapter does until done() holds (at most 30 s).</summary>
    private void RunConnector(int teSeconds, int presenceSeconds, Func<bool> done, int maxSeconds = 30)
    {
        // Start takes the booking and presence intervals in seconds. IntervalUnset shows that -1
        // for both sends nothing within 4 seconds.
        var connector = _Unity.Resolve<IDataHubConnectorService>();
        connector.Start(teSeconds, presenceSeconds);
        // Polls done() every 200 ms, maxSeconds times 5 times, so 30 s gives 150 polls. The
        // connector stops in finally even when the loop throws. A timeout is not a failure here;
        // the test's own asserts decide.
        try { for (int i = 0; i < maxSeconds * 5 && !done(); i++) Thread.Sleep(200); }
        finally { connector.Stop(); }
    }

    /// <summary>
    /// DBNull while the booking is unsent, the DataHub URL string once it has been sent.
    /// </summary>
    private static object SentTo(int id) => Sql("SELECT SendDataHubUrl FROM TE WHERE DeviceID = @p0", id);

    /// <summary>
    /// Reads straight from the DataHub with the shared secret, filtered by type, mandant, identity
    /// and optionally one tag.
    /// </summary>
    private static DataModel[] Events(string type, string identity, string tag = null) =>
        new DataHubV2Client(new Uri(DataHubHosts.DataHubUrl), new HttpClient(), DataHubHosts.Secret, false)
            .GetEvents(type, mandantToken: DataHubHosts.Mandant, identityToken: identity, tags: tag == null ? null : new List<string> { tag });

    [Fact]
    public void DirectConnection_SendsTimiBookingAndHeartbeat_AndStampsTheBooking()
    {
        var t = AddTimiWithBooking();
        RunConnector(30, -1, () => SentTo(t.id) is string && Events(nameof(HeartbeatModel), t.serial + "://TS").Length > 0);

        Assert.Equal(DataHubHosts.DataHubUrl, SentTo(t.id));
        // The tag is the person token, which is unique per card, so one event is expected.
        var e = Assert.Single(Events(nameof(BuchungModel), t.serial + "://TS", "P-" + t.card));
        var b = Newtonsoft.Json.JsonConvert.DeserializeObject<BuchungModel>(e.Data);
        // Five fields compared in one tuple.
        Assert.Equal((t.card, "P-" + t.card, "Kommen", "TSTerminalLegacy", 2), (b.IdentmediumToken, b.PersonToken, b.ZEBuchungAktionName, b.ZEStandort, b.Version));
        Assert.Equal(new DateTime(2026, 12, 18, 7, 45, 0), b.ZeitstempelDTO.DateTime);
        Assert.Contains("\"Type\":\"Timi2LAN\"", Assert.Single(Events(nameof(HeartbeatModel), t.serial + "://TS")).Data);
    }

    [Fact]
    public void IntervalUnset_SendsNothing()
    {
        var t = AddTimiWithBooking();
        // Waits for a stamp that should never appear. done() stays false, so the full 4 s pass
        // before the check.
        RunConnector(-1, -1, () => SentTo(t.id) is string, 4);
        Assert.IsType<DBNull>(SentTo(t.id));
    }

    [Fact]
    public void CloudConnection_AuthenticatesMatAndSendsWithJwtToTheDataHubOfTheMandant()
    {
        // Cloud-type terminal with a MAT secret the authentication host is expected to know.
        var t = AddTimiWithBooking("StandInMatSecret", (int)TSTerminalConnectionTypes.Cloudtime);
        var legacy = _Unity.Resolve<IDataHubConnectionLegacyService>();
        bool? jwt = null;
        // Each poll records IsJWT of this terminal's active connection. Null, when no connection
        // exists yet, keeps the loop waiting.
        RunConnector(30, -1, () => (jwt = legacy.ActiveConnections.FirstOrDefault(c => c.DeviceId == t.id)?.AuthPrincipalModel?.IsJWT) == true && SentTo(t.id) is string);

        Assert.True(jwt);
        Assert.Equal(DataHubHosts.DataHubUrl, SentTo(t.id)); // the URL of category DataHub.Default.Category in the IDM stand-in
        Assert.Single(Events(nameof(BuchungModel), t.serial + "://TS", "P-" + t.card));
    }

    [Fact]
    public void CloudConnection_ExpiredJwt_IsRefreshed()
    {
        var t = AddTimiWithBooking("StandInMatSecret", (int)TSTerminalConnectionTypes.Cloudtime);
        var auth = _Unity.Resolve<IDeviceAuthenticationV2Service>();
        // Builds a connection model from the terminal's authentication row. One TryAuthenticate
        // gives it a real JWT whose claims are reused below.
        var c = _Unity.Resolve<IDataHubConnectionModelFactoryService>().Create(_Unity.Resolve<ITerminalService>().GetActualTerminalAuthentication(t.id));
        Assert.True(auth.TryAuthenticate(c));

        // the same claims, expired a minute ago, signed with the stand-in's key
        var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(File.ReadAllText(_Hosts.AuthKeyFile));
        // Drops exp, nbf, iat and iss, so the new token carries only the issuer and times given to
        // its constructor.
        var claims = new JwtSecurityTokenHandler().ReadJwtToken(c.AuthPrincipalModel.AuthToken).Claims.Where(x => !new[] { "exp", "nbf", "iat", "iss" }.Contains(x.Type));
        // Valid from two hours ago until one minute ago and signed with the host's key, so the
        // signature is good but the token is expired.
        string expired = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("AuthenticationStandIn", null, claims, DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddMinutes(-1),
            new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256)));
        c.AuthPrincipalModel = new AuthPrincipalModel(expired, true, t.serial, DataHubHosts.Mandant);

        // TryAuthenticate must replace the expired token with a new one that the validator rates
        // Valid.
        Assert.True(auth.TryAuthenticate(c));
        Assert.NotEqual(expired, c.AuthPrincipalModel.AuthToken);
        Assert.Equal(JWTValidationResultEnum.Valid, c.AuthenticationClientService.ValidateJWT(c.AuthPrincipalModel.AuthToken).ValidationResult);
    }

    [Fact]
    public void UnknownMat_UnregistersTheTerminal_AndSendsNothing()
    {
        var t = AddTimiWithBooking("NoSuchMatSecret", (int)TSTerminalConnectionTypes.Cloudtime);
        // Waits until the terminal's TerminalAuthentication row has been removed.
        RunConnector(30, -1, () => Convert.ToInt32(Sql("SELECT COUNT(*) FROM TerminalAuthentication WHERE DeviceId = @p0", t.id)) == 0);

        Assert.Equal(0, Convert.ToInt32(Sql("SELECT COUNT(*) FROM TerminalAuthentication WHERE DeviceId = @p0", t.id)));
        Assert.IsType<DBNull>(SentTo(t.id));
    }

    [Fact]
    public void PresenceChanges_AreSentPerMandant_AndTheMarkerAdvances()
    {
        var t = AddTimiWithBooking(connectionType: (int)TSTerminalConnectionTypes.TService);
        Sql("DELETE FROM PresenceStateDataHub");
        // Marker row for the mandant with an old last-change value. Together with a presence
        // change one minute ago, this gives the connector something newer to send.
        Sql("INSERT INTO PresenceStateDataHub (ID, S_LastChange, MaxLastPresenceChange, MandantToken) VALUES (NEWID(), @p0, @p0, @p1)", new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero), DataHubHosts.Mandant);
        Sql("INSERT INTO Presence (CardCode, LastPresenceChange, PresenceState, PresenceSourceType) VALUES (@p0, @p1, 2, 2)", t.card, DateTime.Now.AddMinutes(-1));
        // as the adapter terminals do: a connection of the TService (direct) kind, authenticated
        var connection = _Unity.Resolve<IDataHubConnectionService>().GetOrCreateConnection(_Unity.Resolve<ITerminalService>().GetActual(t.id));
        // Authenticated before the run, so a connection exists for the presence send.
        Assert.True(_Unity.Resolve<IDeviceAuthenticationV2Service>().TryAuthenticate(connection));
        // Booking interval -1 and presence interval 30. The wait ends once the marker has moved
        // past the year it was seeded with.
        RunConnector(-1, 30, () => ((DateTimeOffset)Sql("SELECT MaxLastPresenceChange FROM PresenceStateDataHub")).Year > 2000);

        // Presence events go out under identity "TService_" plus this machine's host name, tagged
        // with the person token.
        var e = Assert.Single(Events(nameof(BuchungModel), "TService_" + System.Net.Dns.GetHostName(), "P-" + t.card));
        Assert.Contains("\"ZEBuchungAktionName\":\"Gehen\"", e.Data);
        // The marker must now be later than one minute before this check.
        Assert.True(((DateTimeOffset)Sql("SELECT MaxLastPresenceChange FROM PresenceStateDataHub")) > DateTimeOffset.Now.AddMinutes(-1));
    }

    [Fact]
    public void WrongSecret_Or_DataHubDown_SendsNothing_AndKeepsTheEventsForTheNextRound()
    {
        var t = AddTimiWithBooking();
        var dataHub = _Unity.Resolve<IDataHubService>();
        // Model built from a TService-kind authentication of the terminal. Its credential and
        // DataHub address are then set by hand for each case.
        var model = _Unity.Resolve<IDataHubConnectionModelFactoryService>().Create(_Unity.Resolve<ITerminalService>().CreateDataHubTSTerminalAuthentication(_Unity.Resolve<ITerminalService>().GetActual(t.id)));
        var events = new List<DataHubSendEventsDataModel> { new DataHubSendEventsDataModel { Data = "{}", Tag = t.card, TimeStamp = DateTimeOffset.UtcNow } };

        model.AuthPrincipalModel = new AuthPrincipalModel("wrong-secret", false, t.serial, DataHubHosts.Mandant);
        model.DataHubServices = new[] { new IdentityManagement.Service.NSwag.IdmServiceModel { ConnectionUrl = DataHubHosts.DataHubUrl } };
        // A null result means the send was rejected.
        Assert.Null(dataHub.SendEventsToDataHub(CancellationToken.None, events, typeof(BuchungModel), model, t.serial + "://TS")); // 401

        model.AuthPrincipalModel = new AuthPrincipalModel(DataHubHosts.Secret, false, t.serial, DataHubHosts.Mandant);
        // Nothing listens on loopback port 1, so the connection fails.
        model.DataHubServices = new[] { new IdentityManagement.Service.NSwag.IdmServiceModel { ConnectionUrl = "http://127.0.0.1:1/" } };
        Assert.Null(dataHub.SendEventsToDataHub(CancellationToken.None, events, typeof(BuchungModel), model, t.serial + "://TS"));
        // Neither attempt left a booking event under this identity.
        Assert.Empty(Events(nameof(BuchungModel), t.serial + "://TS"));
    }
}
