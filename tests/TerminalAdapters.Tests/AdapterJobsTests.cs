// Jobs of the adapter terminals as the TService runs them: a CurrentJob is queued (TSCurrentJobMaker),
// split into sub-tasks (TSSubTaskMaker, the device data asking the adapter) and run (TSSubTaskHandler,
// the terminal built by TSTerminalFactoryService with its adapter from TS.TerminalAdapters.dll loaded
// by TerminalAdapterFactoryService). The terminals authenticate with the stand-in MAT and talk to
// the DataHub service; the test plays the terminal by sending/reading DataHub events and messages.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.Configuration;
using RENBETIX.TService.PersistenceLayer.Service;
using RENBETIX.TService.TerminalLayer.Interfaces;
using RENBETIX.TService.TerminalLayer.Services;
using TService;
using Unity;
using Xunit;

namespace TerminalAdapters.Tests
{
    /// <summary>
    /// Starts the processes the adapter jobs need and builds a TSEnvironment by hand, without
    /// starting the service; xUnit creates it once for AdapterJobsTests.
    /// </summary>
    public sealed class TServiceHosts : IDisposable
    {
        /// <summary>
        /// Dispose kills only the processes started here; a program already listening on its port
        /// is reused and left running.
        /// </summary>
        private readonly List<Process> _Started = new List<Process>();
        public TSEnvironment Env { get; }
        public TSLogger Logger { get; }

        public TServiceHosts()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TimeAttendance.slnx"))) root = Path.GetDirectoryName(root);
            int sqlPort = FreePort();
            string db = Path.Combine(Path.GetTempPath(), "terminaladapters-test-" + sqlPort + ".db");
            // Deleting the file makes each run start its database from the schema script.
            File.Delete(db);
            Start(root, sqlPort, "stubs/SqlServerStandIn", "SqlServerStandIn.dll", $"--Port {sqlPort} --Database \"{db}\" --InitScript \"{root}/010_RENBETIXTService/sql/TServiceSchema.sql\"");
            TSEnvironment.DataStorageConnectionString = $"Data Source=127.0.0.1,{sqlPort};Initial Catalog=TService;User ID=tservice;Password=tservice;Encrypt=False";
            // DataHub and the two other services use fixed ports 5100 to 5102, while the database
            // and the TC reader process get free ports.
            Start(root, 5100, "008_DataHubService", "DataHub.Service.dll");
            Start(root, 5101, "stubs/AuthenticationStandIn", "AuthenticationStandIn.dll");
            Start(root, 5102, "stubs/IdentityManagementStandIn", "IdentityManagementStandIn.dll");
            CtitcPort = FreePort();
            CtitcDir = Path.Combine(Path.GetTempPath(), "ctitc-test-" + CtitcPort);
            Directory.CreateDirectory(CtitcDir);
            // The reader process serves this one booking for card T1000 from the folder; the TC1
            // test expects it as a Come row and reads acked.txt from the same folder.
            File.WriteAllText(Path.Combine(CtitcDir, "bookings.txt"), "T1000 2026-12-18T08:00:00+01:00 1\n");
            Start(root, CtitcPort, "stubs/CTITCStandIn", "CTITCStandIn.dll", $"--port {CtitcPort} --dir \"{CtitcDir}\" --serial TC1-TEST");

            string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testlog");
            Directory.CreateDirectory(logDir);
            // Order matters here: the logger first, then base paths, the database, the terminal
            // services from the Unity container, and the device data factory, which takes the
            // adapter factory.
            Logger = new TSLogger(Path.Combine(logDir, "TService.log"), TSLogCategories.DefaultAll);
            Env = new TSEnvironment { logger = Logger };
            Env.InitializeBaseDirPath();
            Env.licenceDirPath = Path.Combine(TSEnvironment.BaseDirPath, "bin");
            Env.DB = new TSDB(Logger, TSEnvironment.DataStorageConnectionString, logDir, Env);
            Env.TerminalService = UnityConfig.GetConfiguredContainer().Resolve<ITerminalService>();
            Env.TerminalAdapterFactoryService = UnityConfig.GetConfiguredContainer().Resolve<ITerminalAdapterFactoryService>();
            Env.DeviceDataFactoryService = new TSDeviceDataFactoryService(Logger, Env, Env.TerminalAdapterFactoryService);
            Env.InitializeDbLogger();
            // Switched off after InitializeDbLogger has run.
            TSEnvironment.databaseLog = false;
            Assert.True(Env.DB.TryTSDBConnect(3));
            // The connection must succeed before UpdateDataBase brings the schema from the init
            // script up to date.
            Env.DB.UpdateDataBase();
        }

        private void Start(string root, int port, string project, string dll, string args = "")
        {
            // When a program already answers on the port, no second copy is started.
            if (PortOpen(port)) return;
            // Takes the first matching dll anywhere under the project's bin folder, and throws
            // when the project has not been built.
            string path = Directory.GetFiles(Path.Combine(root, project, "bin"), dll, SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new FileNotFoundException($"build {project} first", dll);
            _Started.Add(Process.Start(new ProcessStartInfo("dotnet", $"\"{path}\" {args}") { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = false }));
            // Waits up to 300 × 100 ms, which is 30 seconds, for the port; a program that never
            // opens it shows up later as failed requests, not here.
            for (int i = 0; i < 300 && !PortOpen(port); i++) Thread.Sleep(100);
        }

        public int CtitcPort { get; }
        public string CtitcDir { get; }

        private static int FreePort()
        {
            var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        private static bool PortOpen(int port)
        {
            try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            // InvalidOperationException is swallowed because a process that has already exited
            // cannot be killed.
            foreach (var p in _Started) { try { p.Kill(); } catch (InvalidOperationException) { } }
        }
    }

    public class AdapterJobsTests : IClassFixture<TServiceHosts>
    {
        private const string DataHub = "http://127.0.0.1:5100/api/DataHubV2/";
        /// <summary>
        /// Sent with every event and message query, and stored for each terminal in
        /// TerminalAuthentication.
        /// </summary>
        private const string Mandant = "DefaultMandantToken";
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// A clock-based start gives each run new device ids, which matters because a DataHub
        /// reused from an earlier run is not restarted: ticks % 50000 of 1234 gives 9000 + 12340 =
        /// 21340, and the first id handed out is 21341.
        /// </summary>
        private static int _NextDeviceId = 9000 + (int)(DateTime.Now.Ticks % 50000) * 10;
        private readonly TServiceHosts _Hosts;

        public AdapterJobsTests(TServiceHosts hosts) => _Hosts = hosts;

        #region helpers

        /// <summary>A terminal row registered with the stand-in MAT; returns its id and DataHub identity.</summary>
        private (int id, string identity) AddTerminal(TSDeviceTypes type, string matSecret = "StandInMatSecret", string ipAddress = "", string protocol = "DCF")
        {
            // Interlocked.Increment returns the new value, so concurrent calls never get the same
            // id.
            int id = Interlocked.Increment(ref _NextDeviceId);
            string serial = "S" + id;
            Sql("INSERT INTO Hardware (DeviceID, DeviceType, Description, DeviceBaseType) VALUES (@id, @type, 'test', 4)", ("@id", id), ("@type", type.ToString()));
            // The terminal uses the Cloudtime connection type and gets the serial "S" plus its id.
            Sql("INSERT INTO Terminals (DeviceID, DeviceType, Description, Protocol, TGroup, ConnectionType, IPAdress, SerialNumber, Disabled) VALUES (@id, @type, 'test', @p, 1, @ct, @ip, @sn, 0)",
                ("@id", id), ("@type", type.ToString()), ("@p", protocol), ("@ct", (int)TSTerminalConnectionTypes.Cloudtime), ("@ip", ipAddress), ("@sn", serial));
            // The last test stores a different secret here and expects the job to fail.
            Sql("INSERT INTO TerminalAuthentication (DeviceId, DeviceAuthSecret, MandantToken) VALUES (@id, @mat, @m)", ("@id", id), ("@mat", matSecret), ("@m", Mandant));
            // The DataHub identity is the type name, a slash and the serial, so id 21341 gives
            // "<type>/S21341".
            return (id, type + "/" + serial);
        }

        private static object Sql(string sql, params (string name, object value)[] parameters)
        {
            using (var c = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            using (var cmd = new SqlCommand(sql, c))
            {
                // Parameters keep values out of the SQL text, and AddWithValue infers each
                // parameter's type from its value.
                foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
                c.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Queues the job as the app request would and runs its sub-tasks; returns the CurrentJob's final state.</summary>
        private int RunJob(string job, string jobPara)
        {
            // Queues the job as an app request would, with priority Now, timeout 600 and the
            // current time, and takes back its CurrentJobID.
            new TSCurrentJobMaker(_Hosts.Logger, _Hosts.Env).InsertCurrentJob(_Hosts.Env.nextLongID, job, jobPara, (int)TSPriorities.Now, 600, DateTime.Now, 1, out long jobId);
            new TSSubTaskMaker(_Hosts.Logger, _Hosts.Env).MakeSubTasksNowToDo(jobId);
            var handler = new TSSubTaskHandler(_Hosts.Logger, _Hosts.Env);
            // Runs one sub-task at a time while any of the job's sub-tasks still has JobState 0,
            // at most 20 times, so a sub-task that stays pending cannot loop forever.
            for (int i = 0; i < 20 && Convert.ToInt32(Sql("SELECT COUNT(*) FROM SubTasksNowToDo WHERE CurrentJobID=@j AND JobState=0", ("@j", jobId))) > 0; i++)
                handler.RunNextSubTask();
            // The tests compare this final JobState with TSAppReqStates values.
            return Convert.ToInt32(Sql("SELECT JobState FROM CurrentJobs WHERE CurrentJobID=@j", ("@j", jobId)));
        }

        private static JToken Post(string action, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, DataHub + action) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            request.Headers.Add("AuthToken", "DataHubAuthSecret");
            // Blocks on the async calls; the shared HttpClient sends the fixed AuthToken header
            // with each request.
            var response = Http.SendAsync(request).Result;
            Assert.True(response.IsSuccessStatusCode, action + " " + response.StatusCode);
            string text = response.Content.ReadAsStringAsync().Result;
            // An empty response body gives null instead of a parse error.
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// The payload is serialized twice: the model becomes a JSON string in Data, inside the
        /// JSON request body.
        /// </summary>
        private static void TerminalSends(string identity, string eventType, object data) =>
            Post("SendEvents", new { FromIdentityToken = identity, EventType = eventType, MandantToken = Mandant, EventData = new[] { new { Data = JsonConvert.SerializeObject(data) } } });

        /// <summary>
        /// Returns the messages queued for the identity; each element's Data is itself a JSON
        /// string, which the tests parse again.
        /// </summary>
        private static JToken[] MessagesTo(string identity, string messageType) =>
            Post("GetMessages", new { FromIdentityToken = identity, MessageType = messageType, MandantToken = Mandant }).ToArray();

        #endregion

        [Fact]
        public void GetOpModeFromDeviceTakesTheTerminalsSignOfLife()
        {
            var (id, identity) = AddTerminal(TSDeviceTypes.RENBETIXKaro);
            TerminalSends(identity, "HeartbeatModel", new { SerialNumber = "S" + id, SoftwareVersion = "3.4.1", Type = "Karo", Host = "10.1.2.3" });

            Assert.Equal((int)TSAppReqStates.Ready, RunJob("GetOpModeFromDevice", $"DeviceID={id};"));
            // The terminal state's FirmwareVersion must equal the SoftwareVersion sent in the
            // heartbeat.
            Assert.Equal("3.4.1", _Hosts.Env.TerminalService.GetTerminalState(id).FirmwareVersion);
        }

        [Fact]
        public void GetTEFromDeviceMakesABookingATERowOnce()
        {
            var (id, identity) = AddTerminal(TSDeviceTypes.RENBETIXKaroTouch);
            TerminalSends(identity, "BuchungModel", new { Version = 2, ZeitstempelDTO = new DateTimeOffset(2026, 12, 18, 7, 45, 0, TimeSpan.FromHours(1)), Typ = 1, IdentmediumToken = "C" + id });

            Assert.Equal((int)TSAppReqStates.Ready, RunJob("GetTEFromDevice", $"DeviceID={id};"));
            // A second run must not store the same booking again, so exactly one TE row remains.
            Assert.Equal((int)TSAppReqStates.Ready, RunJob("GetTEFromDevice", $"DeviceID={id};"));
            Assert.Equal(1, Convert.ToInt32(Sql("SELECT COUNT(*) FROM TE WHERE DeviceID=@id", ("@id", id))));
            // Typ 1 must come out as Come and be stored as Parsed.
            Assert.Equal((int)TEventTypes.Come, Convert.ToInt32(Sql("SELECT TEventType FROM TE WHERE DeviceID=@id AND CardCode=@c AND TEStorageState=@s", ("@id", id), ("@c", "C" + id), ("@s", (int)TEStorageStates.Parsed))));
        }

        [Fact]
        public void BookingsOfAnUnlicensedTerminalStayUnparsed()
        {
            // the default licence (no licence file) does not cover protocol ATG
            var (id, identity) = AddTerminal(TSDeviceTypes.RENBETIXDataHub, protocol: "ATG");
            TerminalSends(identity, "BuchungModel", new { Version = 2, Typ = 2, IdentmediumToken = "C" + id });

            Assert.Equal((int)TSAppReqStates.Ready, RunJob("GetTEFromDevice", $"DeviceID={id};"));
            // The booking itself stays stored as DeletedInTerminal, unparsed, and a separate row
            // with card code NOLICENCE is written for the device.
            Assert.Equal((int)TEStorageStates.DeletedInTerminal, Convert.ToInt32(Sql("SELECT TEStorageState FROM TE WHERE DeviceID=@id AND CardCode=@c", ("@id", id), ("@c", "C" + id))));
            Assert.Equal(1, Convert.ToInt32(Sql("SELECT COUNT(*) FROM TE WHERE DeviceID=@id AND CardCode='NOLICENCE'", ("@id", id))));
        }

        [Fact]
        public void ParseTEParsesAStoredBooking()
        {
            var (id, _) = AddTerminal(TSDeviceTypes.RENBETIXMobileApp);
            var service = UnityConfig.GetConfiguredContainer().Resolve<ITerminalEventService>();
            // Stores a raw booking as Other and DeletedInTerminal, with the JSON in UnparsedTE;
            // ParseTE must set BreakBegin and Parsed on that same TEventID.
            var te = service.Add(new TerminalEventModel
            {
                CardCode = "C" + id, RefDeviceId = id, TEventTime = DateTimeOffset.Now, TEGetTime = DateTime.Now, TEventType = TEventTypes.Other,
                TEStorageState = TEStorageStates.DeletedInTerminal, UnparsedTE = "{\"Version\":2,\"Typ\":5,\"IdentmediumToken\":\"C" + id + "\",\"ZeitstempelDTO\":\"2026-12-18T12:00:00+01:00\"}"
            });

            Assert.Equal((int)TSAppReqStates.Ready, RunJob("ParseTE", $"DeviceID={id};"));
            Assert.Equal((int)TEventTypes.BreakBegin, Convert.ToInt32(Sql("SELECT TEventType FROM TE WHERE TEventID=@t AND TEStorageState=@s", ("@t", te.TEventId), ("@s", (int)TEStorageStates.Parsed))));
        }

        [Fact]
        public void SetIDCardsToDeviceSendsTheValidCards()
        {
            var (id, identity) = AddTerminal(TSDeviceTypes.RENBETIXKaro);
            // A card valid over a wide date range, with EnabledTGroups -1 and not disabled.
            Sql("INSERT INTO IDCards (CardCode, EnabledTGroups, PersonToken, ValidFromDate, ValidToDate, Disabled) VALUES (@c, -1, @p, '2000-01-01', '2099-12-31', 0)", ("@c", "K" + id), ("@p", "P" + id));

            Assert.Equal((int)TSAppReqStates.Ready, RunJob("SetIDCardsToDevice", $"DeviceID={id}; SetIDCardToDeviceMode=AllCards;"));
            // Exactly one IdCardModel message is expected, whose Data string holds a JSON array of
            // cards; CardCode is trimmed before comparing.
            var cards = JArray.Parse((string)MessagesTo(identity, "IdCardModel").Single()["Data"]);
            Assert.Contains(cards, c => ((string)c["CardCode"]).Trim() == "K" + id);
        }

        [Fact]
        public void SetHardwareDefToDeviceSendsBaseDataAndTheSignedProfile()
        {
            var (karo, karoIdentity) = AddTerminal(TSDeviceTypes.RENBETIXKaro);
            var (reader, readerIdentity) = AddTerminal(TSDeviceTypes.CTITC2);
            // The time zone reuses the Karo's device id as its id, and the Karo's
            // GoKeyDefaultTimeZone points to it.
            Sql("INSERT INTO TimeZones (TimeZoneID) VALUES (@tz); INSERT INTO TimeZoneIntervals (TimeIntervalID, TimeZoneID, TimeFrom, TimeTo, DayList) VALUES (@tz, @tz, '16:00', '18:00', 62); " +
                "UPDATE Terminals SET GoKeyDefaultTimeZone = @tz WHERE DeviceID = @tz", ("@tz", karo));

            // Both devices go into one comma-separated DeviceID list, and each one receives its
            // own messages.
            Assert.Equal((int)TSAppReqStates.Ready, RunJob("SetHardwareDefToDevice", $"DeviceID={karo},{reader}; SetHardwareDefToDeviceActions=1;"));
            Assert.Single(MessagesTo(karoIdentity, "TerminalModel"));
            var zeProfil = JObject.Parse((string)MessagesTo(karoIdentity, "ZeiterfassungsprofilModel").Single()["Data"]);
            Assert.True((bool)zeProfil["IsSigned"]);
            // The Dokument field is Base64 of a signed buffer, verified with the service's public
            // key.
            var verified = RENBETIX.Extensions.Signing.RSA.Services.RSASigningService.VerifyBuffer(TS.SecurityHelperLib.SecurityHelper.GetPublicTServiceRSAKey(), Convert.FromBase64String((string)zeProfil["Dokument"]));
            Assert.True(verified.Status);
            // The Karo's default time zone appears with Automatikmodus Gehen and the interval
            // start 16:00.
            Assert.Matches("<Automatikmodus>Gehen</Automatikmodus>\\s*<ZeitVon>16:00", Encoding.UTF8.GetString(verified.BufferSign));
            Assert.Single(MessagesTo(readerIdentity, "BerechtigungsprofilModel"));
        }

        [Fact]
        public void GetTEFromDeviceReadsAndAcknowledgesTheTC1ReadersBookings()
        {
            // IPAdress holds the host and port of the local reader process.
            var (id, _) = AddTerminal(TSDeviceTypes.CTITC, ipAddress: "127.0.0.1:" + _Hosts.CtitcPort);

            Assert.Equal((int)TSAppReqStates.Ready, RunJob("GetTEFromDevice", $"DeviceID={id};"));
            Assert.Equal("T1000", ((string)Sql("SELECT CardCode FROM TE WHERE DeviceID=@id AND TEventType=@t", ("@id", id), ("@t", (int)TEventTypes.Come))).Trim());
            // After reading, the booking must be acknowledged, and the reader process records that
            // as "1" in acked.txt.
            Assert.Equal("1", File.ReadAllText(Path.Combine(_Hosts.CtitcDir, "acked.txt")));
        }

        [Fact]
        public void TerminalThatDoesNotAuthenticateFailsItsJob()
        {
            var (id, identity) = AddTerminal(TSDeviceTypes.RENBETIXKaro, "WrongMatSecret");
            TerminalSends(identity, "BuchungModel", new { Version = 2, Typ = 1, IdentmediumToken = "C" + id });

            // With the wrong MAT secret the job ends as Failed and no TE row is stored.
            Assert.Equal((int)TSAppReqStates.Failed, RunJob("GetTEFromDevice", $"DeviceID={id};"));
            Assert.Equal(0, Convert.ToInt32(Sql("SELECT COUNT(*) FROM TE WHERE DeviceID=@id", ("@id", id))));
        }
    }
}
