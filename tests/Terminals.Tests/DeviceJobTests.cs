// Device jobs of ITX, ACX, DFC (MasterIV) and Teletime terminals as the TService runs them: a CurrentJob is
// queued (TSCurrentJobMaker), split into sub-tasks by the family's device data (TSSubTaskMaker) and run by
// TSSubTaskHandler on the terminal TSTerminalFactoryService builds, against the stand-ins of stubs/Terminals
// (terminal = folder <TERMINALS_STATE_DIR>/<port>, Teletime = exchange folder answered by ttsresponder) and the
// SQL Server stand-in. Results are read back from the database and the terminal's folder.
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.Configuration;
using RENBETIX.TService.PersistenceLayer.Service;
using RENBETIX.TService.TerminalLayer.Interfaces;
using RENBETIX.TService.TerminalLayer.Services;
using TService;
using Unity;
using Xunit;

namespace Terminals.Tests
{
    /// <summary>
    /// Shared xUnit class fixture for DeviceJobTests. The constructor starts the database process
    /// and the Teletime responder, points the TService environment at them, and seeds terminals 1-8
    /// with their hardware, entrances, structures, time zones, one card and one select list. Every
    /// test therefore works on the same database and folders, so assertions look rows up by device
    /// or job ID rather than expecting empty tables.
    /// </summary>
    public sealed class DeviceHosts : IDisposable
    {
        /// <summary>
        /// Temp folder named after the test process ID, so separate test runs keep separate
        /// databases and terminal folders. It is static so that Folder and the tests can build
        /// paths without the fixture instance.
        /// </summary>
        public static readonly string State = Path.Combine(Path.GetTempPath(), "terminals-tests-" + Process.GetCurrentProcess().Id);
        private readonly Process _Sql, _Tts;
        public TSEnvironment Env { get; }
        public TSLogger Logger { get; }

        public DeviceHosts()
        {
            // This is set before the child processes start. Processes launched with
            // UseShellExecute false inherit the current environment, so they see this state
            // folder.
            Environment.SetEnvironmentVariable("TERMINALS_STATE_DIR", State);
            // Walks up from the output folder to the folder holding the solution file. From there
            // the stub DLL and the schema script are found.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TimeAttendance.slnx"))) root = Path.GetDirectoryName(root);
            // Binding to port 0 lets the OS choose a free loopback port. The listener is stopped
            // at once, so the database process can bind that port.
            var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string db = Path.Combine(State, "tservice.db");
            // Creates the Teletime exchange folder together with the subfolder that Folder(4)
            // returns, before the responder is given the exchange folder.
            Directory.CreateDirectory(Path.Combine(State, "tts", "00001"));
            // Removes a database file left from an earlier run, so the init script builds the
            // schema again. File.Delete does nothing when the file is absent.
            File.Delete(db);
            _Sql = Process.Start(new ProcessStartInfo("dotnet", $"\"{root}/stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll\" --Port {port} --Database \"{db}\" --InitScript \"{root}/010_RENBETIXTService/sql/TServiceSchema.sql\"") { UseShellExecute = false });
            // ttsresponder is expected next to the test binaries. Its only argument is the
            // exchange folder.
            _Tts = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ttsresponder"), Path.Combine(State, "tts")) { UseShellExecute = false });
            // Static connection string shared by the Sql helper and TSDB. It must be set before
            // either one is used.
            TSEnvironment.DataStorageConnectionString = $"Data Source=127.0.0.1,{port};Initial Catalog=TService;User ID=tservice;Password=tservice;Encrypt=False";
            // Polls the port up to 150 times, sleeping 200 ms after each refusal, which is about
            // 30 seconds. The loop breaks on the first successful connect. If the port never
            // opens, the loop just ends and the TryTSDBConnect assertion below fails.
            for (int i = 0; i < 150; i++) { try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(200); } }

            // The log directory is initialised before the TSLogger that writes into it is created.
            TSEnvironment.InitalizeLogDirPath(Path.Combine(State, "log"));
            Logger = new TSLogger(Path.Combine(State, "log", "TService.log"), TSLogCategories.DefaultAll);
            // TTSTimeOutMilliSeconds is set to 1000 ms for Teletime exchanges.
            Env = new TSEnvironment { logger = Logger, licenceDirPath = State, exportDirPath = State, TTSTimeOutMilliSeconds = 1000 };
            Env.DB = new TSDB(Logger, TSEnvironment.DataStorageConnectionString, State, Env);
            Env.TerminalService = UnityConfig.GetConfiguredContainer().Resolve<ITerminalService>();
            // The adapter factory is resolved before the next line, because
            // TSDeviceDataFactoryService takes it as a constructor argument.
            Env.TerminalAdapterFactoryService = UnityConfig.GetConfiguredContainer().Resolve<ITerminalAdapterFactoryService>();
            Env.DeviceDataFactoryService = new TSDeviceDataFactoryService(Logger, Env, Env.TerminalAdapterFactoryService);
            Env.InitializeDbLogger();
            TSEnvironment.databaseLog = false;
            // Allows three connection attempts. The fixture, and with it every test, fails if the
            // database cannot be reached.
            Assert.True(Env.DB.TryTSDBConnect(3));
            Env.DB.UpdateDataBase();
            // ITX 1, ACX 2, DFC 3 on 127.0.0.1:<port>, Teletime 4 (address 01) on the exchange folder; 5-8 answer nothing.
            string[] types = { "", "TimiLAN", "AC20", "PZEMasterIVLAN", "TELETIME" }, protocols = { "", "ITX", "ACX", "DFC", "TTS" };
            // Seeds eight terminals. IDs 1-4 are ITX, ACX, DFC and Teletime, and 5-8 repeat the
            // same families.
            for (int id = 1; id <= 8; id++)
            {
                // Maps the ID onto the family index: id 5 gives (4 % 4) + 1 = 1, which is ITX, and
                // id 8 gives (7 % 4) + 1 = 4, which is Teletime.
                int f = (id - 1) % 4 + 1;
                // Each terminal gets port 21000 + id, TGroup 1 and select list 1. Only terminal 4
                // gets device address 01, so the Teletime terminal 8 has address 02. All of them
                // carry the exchange folder as ConnectionPara.
                Sql("INSERT INTO Terminals (DeviceID, DeviceType, Protocol, TGroup, ConnectionType, IPAdress, DeviceAdress, ConnectionPara, FGSelectList) VALUES (@id, @t, @p, 1, 1, @ip, @a, @c, 1)",
                    ("@id", id), ("@t", types[f]), ("@p", protocols[f]), ("@ip", "127.0.0.1:" + (21000 + id)), ("@a", id == 4 ? "01" : "02"), ("@c", Path.Combine(State, "tts")));
                Sql("INSERT INTO Hardware (DeviceID, DeviceType, DeviceBaseType) VALUES (@id, @t, 2)", ("@id", id), ("@t", types[f]));
                // Each terminal gets a door 10*id and a reader 10*id+1 as child hardware rows. For
                // id 3 these are door 30 and reader 31, the DFC reader that is moved to RS485
                // address 05 below.
                Sql("INSERT INTO Hardware (DeviceID, DeviceType, DeviceBaseType, Parent) VALUES (@id, 'DoorStandard', 16, @p)", ("@id", 10 * id), ("@p", id));
                Sql("INSERT INTO Hardware (DeviceID, DeviceType, DeviceBaseType, Parent) VALUES (@id, 'ReaderStandard', 8, @p)", ("@id", 10 * id + 1), ("@p", id));
                Sql("INSERT INTO Doors (DeviceID, Description, Connected, ConnectionNo) VALUES (@id, 'Tuer', 1, 1)", ("@id", 10 * id));
                Sql("INSERT INTO CardReaders (DeviceID, ReaderType, Connected, ConnectionNo) VALUES (@id, 'ReaderStandard', 1, 1)", ("@id", 10 * id + 1));
                // The entrance uses the terminal's ID and joins its door and reader. The next line
                // puts every entrance into area zone 1.
                Sql("INSERT INTO Entrances (EntranceID, Door, CardReader) VALUES (@id, @d, @r)", ("@id", id), ("@d", 10 * id), ("@r", 10 * id + 1));
                Sql("INSERT INTO EnteredAreaZonesEntrances (EntranceID, AreaZoneID) VALUES (@id, 1)", ("@id", id));
                // Only terminals 1-3 get a port folder. Teletime 4 uses the exchange subfolder,
                // and 5-7 have no folder at all.
                if (id <= 3) Directory.CreateDirectory(Path.Combine(State, (21000 + id).ToString()));
            }
            // the DFC reader on RS485 address 05; the DFC Reader, Action and Event structures (all fields Integra = 1)
            Sql("UPDATE CardReaders SET ConnectionType=4, SubDeviceAdress='05' WHERE DeviceID=31");
            // Each structure is a name plus a space-separated field list. Structures are numbered
            // from 2, so Reader, Action and Event get StructureIDs 2, 3 and 4.
            var structures = new[] { ("Reader", "Id Zm Tm RefLocation RefAction PinGeneral"), ("Action", "Id RefReader PortOut Elapse RefTime"), ("Event", "RefReader RefAction RefTime PortIn") };
            for (int s = 0; s < structures.Length; s++)
            {
                Sql("INSERT INTO Structures (StructureID, StructureName) VALUES (@s, @n)", ("@s", s + 2), ("@n", structures[s].Item1));
                string[] fields = structures[s].Item2.Split(' ');
                // Each field is stored at its list index as FieldPos, with FieldType 1 and
                // FieldLen 5. For example, Action's RefReader is at position 1.
                for (int f = 0; f < fields.Length; f++)
                    Sql("INSERT INTO StructureFields (StructureID, FieldPos, FieldType, FieldName, FieldLen) VALUES (@s, @p, 1, @n, 5)", ("@s", s + 2), ("@p", f), ("@n", fields[f]));
            }
            // Gives access profile 1 time zone 1 in area zone 1. Card 00A1B2 below has access
            // profile 1, and every entrance is in area zone 1.
            Sql("INSERT INTO AreaTimes (AccessProfileID, AreaZoneID, TimeZoneID) VALUES (1, 1, 1)");
            // the ITX come key's default time zone, its times stored without colon (Monday 8:00-16:30)
            Sql("INSERT INTO TimeZoneIntervals (TimeIntervalID, TimeZoneID, TimeFrom, TimeTo, DayList) VALUES (2, 2, '0800', '1630', 2)");
            Sql("UPDATE Terminals SET ComeKeyDefaultTimeZone = 2 WHERE DeviceID = 1");
            // The card enables TGroup 1, which is the group of every terminal. Its PIN is the
            // value the Teletime tests expect instead of the card code.
            Sql("INSERT INTO IDCards (CardCode, EnabledTGroups, PIN, AccessProfile) VALUES ('00A1B2', 1, '1234', 1)");
            // Select list 1 is the one each terminal names in FGSelectList. Its entry 05 with text
            // Arzt is what the ITX and DFC base-data tests look for.
            Sql("INSERT INTO SelectLists (SelectListID, ListType, Name) VALUES (1, 0, 'FGSelectList')");
            Sql("INSERT INTO SelectListEntries (SelectListEntryID, EntryKey, EntryText, OrderKey) VALUES (1, '05', 'Arzt', 1)");
            Sql("INSERT INTO SelectListsSelectListEntries (SelectListID, SelectListEntryID) VALUES (1, 1)");
            Sql("INSERT INTO SelectListsTerminals (DeviceID, SelectListID) VALUES (0, 1)");
        }

        /// <summary>
        /// Opens a new connection for each call and binds the parameters with AddWithValue. It
        /// returns ExecuteScalar, which is the first column of the first row, or null when the
        /// command returns no rows, as INSERT and UPDATE do. COUNT(*) comes back as a boxed int,
        /// which the tests compare with integer literals.
        /// </summary>
        public static object Sql(string sql, params (string name, object value)[] parameters)
        {
            using (var c = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            using (var cmd = new SqlCommand(sql, c))
            {
                foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
                c.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>The terminal's folder (Teletime: its folder in the exchange folder).</summary>
        public static string Folder(int deviceId) => deviceId == 4 ? Path.Combine(State, "tts", "00001") : Path.Combine(State, (21000 + deviceId).ToString());

        /// <summary>
        /// Each Kill is in its own try, so an exception from the first process does not keep the
        /// second one running. The state folder is left on disk.
        /// </summary>
        public void Dispose()
        {
            foreach (var p in new[] { _Sql, _Tts }) { try { p.Kill(); } catch (InvalidOperationException) { } }
        }
    }

    public class DeviceJobTests : IClassFixture<DeviceHosts>
    {
        /// <summary>
        /// These constants are the device IDs the fixture seeded for each family.
        /// </summary>
        private const int ITX = 1, ACX = 2, DFC = 3, TTS = 4;
        private readonly DeviceHosts _Hosts;

        public DeviceJobTests(DeviceHosts hosts) => _Hosts = hosts;

        /// <summary>Queues the job as the app request does, runs its sub-tasks; returns the CurrentJob's final state.</summary>
        private long RunJob(string job, string jobPara)
        {
            // Inserts the CurrentJob with priority Now. The new ID comes back through the out
            // parameter.
            new TSCurrentJobMaker(_Hosts.Logger, _Hosts.Env).InsertCurrentJob(_Hosts.Env.nextLongID, job, jobPara, (int)TSPriorities.Now, 600, DateTime.Now, 1, out long jobId);
            new TSSubTaskMaker(_Hosts.Logger, _Hosts.Env).MakeSubTasksNowToDo(jobId);
            var handler = new TSSubTaskHandler(_Hosts.Logger, _Hosts.Env);
            // Runs at most 20 sub-tasks. Before each run it counts again how many of this job's
            // sub-tasks are still at JobState 0, and it stops when none are left or the cap is
            // reached.
            for (int i = 0; i < 20 && Convert.ToInt32(DeviceHosts.Sql("SELECT COUNT(*) FROM SubTasksNowToDo WHERE CurrentJobID=@j AND JobState=0", ("@j", jobId))) > 0; i++)
                handler.RunNextSubTask();
            return jobId;
        }

        /// <summary>
        /// The tests read 101 as a finished job and -1 as a failed one.
        /// </summary>
        private static int State(long jobId) => Convert.ToInt32(DeviceHosts.Sql("SELECT JobState FROM CurrentJobs WHERE CurrentJobID=@j", ("@j", jobId)));

        private static string Terminal(int id, string file) => File.ReadAllText(Path.Combine(DeviceHosts.Folder(id), file));

        [Theory]
        [InlineData(ITX, "00A1B2 202612180745 1 05\n", "00A1B2", null)]
        [InlineData(ACX, "00A1B2 20261218074500 9\n", "00A1B2", null)]
        [InlineData(TTS, "1234 202612180745 1\n", "00A1B2", "1234")]   // the PIN of card 00A1B2
        public void GetTEFromDeviceStoresParsedBookings(int id, string bookings, string card, string pin)
        {
            // Puts the family's booking line into the terminal's folder before the job reads from
            // the terminal.
            File.WriteAllText(Path.Combine(DeviceHosts.Folder(id), "bookings.txt"), bookings);
            Assert.Equal(101, State(RunJob("GetTEFromDevice", $"DeviceID={id};")));
            var at = new DateTime(2026, 12, 18, 7, 45, 0);
            // Only a booking stored with TEStorageState 3 at 7:45 counts. The ?.Trim keeps a
            // missing row as null, and null fails against the expected card.
            Assert.Equal(card, ((string)DeviceHosts.Sql("SELECT CardCode FROM TE WHERE DeviceID=@d AND TEStorageState=3 AND TEventTime=@t", ("@d", id), ("@t", at)))?.Trim());
            // ITX and ACX expect null here. Teletime expects the PIN from its booking line.
            Assert.Equal(pin, DeviceHosts.Sql("SELECT Pin FROM TE WHERE DeviceID=@d AND TEventTime=@t", ("@d", id), ("@t", at)) as string);
        }

        [Fact]
        public void GetTEFromDeviceOfUnlicensedDfcKeepsBookingsRawAndQueuesTheNextRead()
        {
            // Two booking lines for the DFC terminal, one with a select-list key and one without.
            File.WriteAllText(Path.Combine(DeviceHosts.Folder(DFC), "bookings.txt"), "4711 202612181200 1 07\n4712 202612181201 2\n");
            long job = RunJob("GetTEFromDevice", $"DeviceID={DFC};");
            Assert.Equal(101, State(job));
            // The raw booking is kept in UnparsedTE with TEStorageState 2 instead of being parsed.
            Assert.Contains("4711", (string)DeviceHosts.Sql("SELECT UnparsedTE FROM TE WHERE DeviceID=@d AND TEStorageState=2", ("@d", DFC)));
            Assert.Equal(1, DeviceHosts.Sql("SELECT COUNT(*) FROM TE WHERE DeviceID=@d AND CardCode='NOLICENCE'", ("@d", DFC)));
            // A follow-up GetTEFromDevice job whose ReqID is this job must be queued and still at
            // JobState 0.
            Assert.Equal(0, DeviceHosts.Sql("SELECT JobState FROM CurrentJobs WHERE ReqID=@j AND Job='GetTEFromDevice'", ("@j", job)));
        }

        [Theory]
        [InlineData(ITX, "cards.txt", "00A1B2")]
        [InlineData(ACX, "cards.txt", "00A1B2")]
        [InlineData(DFC, "list-IDCards.txt", "00A1B2\t")]
        [InlineData(TTS, "cards.txt", "1234")]
        public void SetIDCardsToDeviceSendsTheValidCards(int id, string file, string sent)
        {
            // AllCards mode sends every card that is valid for the terminal. The only seeded card
            // is 00A1B2.
            Assert.Equal(101, State(RunJob("SetIDCardsToDevice", $"DeviceID={id}; SetIDCardToDeviceMode=AllCards;")));
            Assert.Contains(sent, Terminal(id, file));
            // IDCardSetStates must record that the card was valid at this setting.
            Assert.Equal(1, DeviceHosts.Sql("SELECT ValidityInLastSetting FROM IDCardSetStates WHERE DeviceID=@d", ("@d", id)));
        }

        [Theory]
        [InlineData(ITX, 9, "base.txt", "f-05 Arzt")]           // base data (delete log, 4 parameter groups) + read, time
        [InlineData(ACX, 21, "base.txt", "Tuer")]               // soft reset, all-card settings, presence
        [InlineData(DFC, 13, "list-FGSelectList.txt", "Arzt")]  // lists, reset, time
        [InlineData(TTS, 1, null, null)]                        // display text
        public void SetHardwareDefToDeviceRunsEachSubTaskOfTheActionSet(int id, int actions, string file, string sent)
        {
            long job = RunJob("SetHardwareDefToDevice", $"DeviceID={id}; SetHardwareDefToDeviceActions={actions};");
            Assert.Equal(101, State(job));
            // A finished job with zero failed sub-tasks shows that every sub-task of the action
            // set succeeded.
            Assert.Equal(0, DeviceHosts.Sql("SELECT SubTasksFailed FROM CurrentJobs WHERE CurrentJobID=@j", ("@j", job)));
            if (file != null) Assert.Contains(sent, Terminal(id, file));
            if (id == ITX) Assert.Contains("0000000008001630", Terminal(id, file));  // the come key's time profile: Sunday none, Monday 8:00-16:30
            if (id == DFC)  // the DFC terminal's reader list (itself and its RS485 reader) and its entrance's action, from the Structures rows
            {
                // Reads every TService.log* file with FileShare.ReadWrite, because the logger may
                // still hold the files open.
                string log = string.Concat(Directory.GetFiles(Path.Combine(DeviceHosts.State, "log"), "TService.log*").Select(f =>
                    new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd()));
                Assert.Contains("Readertabelle generiert. Datensätze=2", log);
                Assert.Contains("Actions erzeugt. Anzahl=1", log);
                Assert.DoesNotContain("Fehler beim bereitstellen notwendiger Daten.", log);
            }
        }

        [Theory]
        [InlineData(ITX, "FirmwareVersion=V.4.0.7.12", "10.21001")]
        [InlineData(ACX, "FirmwareVersion=ACX V", null)]
        [InlineData(DFC, "FirmwareVersion=DFC V", "21003")]
        [InlineData(TTS, "IDCardCount=", null)]
        public void GetOpModeFromDeviceRecordsTheTerminalState(int id, string opMode, string serial)
        {
            // The job must write an OpMode text containing the family's marker.
            Assert.Equal(101, State(RunJob("GetOpModeFromDevice", $"DeviceID={id};")));
            Assert.Contains(opMode, (string)DeviceHosts.Sql("SELECT OpMode FROM TerminalStates WHERE DeviceID=@d", ("@d", id)));
            // The expected serials contain the terminal's port, 21001 and 21003.
            if (serial != null) Assert.Equal(serial, ((string)DeviceHosts.Sql("SELECT SerialNumberOPMode FROM TerminalStates WHERE DeviceID=@d", ("@d", id))).Trim());
        }

        [Theory]
        [InlineData(ITX, 8)]
        [InlineData(ACX, 2)]
        [InlineData(DFC, 8)]
        public void SetToDeviceSetsTheTerminalTime(int id, int action)
        {
            // Clears the timestamp first, so a value left by an earlier test cannot satisfy the
            // check.
            DeviceHosts.Sql("UPDATE TerminalStates SET SetTimeLastCompleteOk=NULL WHERE DeviceID=@d", ("@d", id));
            Assert.Equal(101, State(RunJob("SetToDevice", $"DeviceID={id}; DeviceAction={action};")));
            // A DBNull or missing value becomes null through the as DateTime? cast, so this
            // assertion fails unless the job stored a time.
            Assert.NotNull(DeviceHosts.Sql("SELECT SetTimeLastCompleteOk FROM TerminalStates WHERE DeviceID=@d", ("@d", id)) as DateTime?);
        }

        [Fact]
        public void SubTaskOnlyJobsEndReady()
        {
            // the others are the base class's "return Ok" or only set a flag, the same for every family
            foreach (var (id, job) in new[] { (ITX, "RecallTEFromDevice"), (ITX, "DeleteTEFromDevice"), (TTS, "DeleteTEFromDevice"), (ITX, "DelBaseLogFile") })
                Assert.True(101 == State(RunJob(job, $"DeviceID={id};")), job + " " + id);
        }

        [Fact]
        public void TerminalThatDoesNotAnswerFailsTheJobAndRecordsTheConnectionError()
        {
            // Range(5, 4) yields 5 to 8, one terminal of each family. ITX, ACX and DFC have no
            // folder, and the Teletime terminal has address 02, to which the responder sends no
            // answer.
            foreach (int id in Enumerable.Range(5, 4))
            {
                Assert.Equal(-1, State(RunJob("GetTEFromDevice", $"DeviceID={id};")));
                // Only an error recorded in the last five minutes counts, so an older error row
                // cannot pass the check.
                Assert.False(string.IsNullOrEmpty(DeviceHosts.Sql("SELECT LastErrorMessage FROM TerminalStates WHERE DeviceID=@d AND ConnLastErr > DATEADD(mi, -5, GETDATE())", ("@d", id)) as string));
            }
        }
    }
}
