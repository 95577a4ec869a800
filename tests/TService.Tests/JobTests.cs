// The app-request and scheduler jobs through the started service (ServiceFixture): terminal, card and scheduler rows go in
// with SQL through the SQL Server stand-in, XML requests go to the service port, results come back from the answer and the job tables.
using System;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// Binds the name TService to one ServiceFixture that xUnit creates once and shares with every
/// class marked [Collection("TService")]; tests in one collection run one after another, so the
/// service, its port and its database stay in place across both test classes.
/// </summary>
[CollectionDefinition("TService")]
public class TServiceCollection : ICollectionFixture<ServiceFixture> { }

[Collection("TService")]
public class JobTests
{
    /// <summary>
    /// The shared fixture: rows inserted by one test stay for the later ones, which is why each
    /// test works on its own device id.
    /// </summary>
    private readonly ServiceFixture _F;
    public JobTests(ServiceFixture f) { _F = f; }

    /// <summary>
    /// Builds the app request XML; the optional files fragment goes after the parameter element,
    /// inside the root element.
    /// </summary>
    private static string Req(string cmd, string para, string files = "") =>
        $"<tsAppReq><tsAppReqCmd>{cmd}</tsAppReqCmd><tsAppReqPara>{para}</tsAppReqPara>{files}</tsAppReq>";
    /// <summary>
    /// Encodes the text as ASCII and then Base64, so only ASCII content arrives unchanged;
    /// ParentDir is always "x".
    /// </summary>
    private static string File(string name, string text) =>
        $"<tsAppReqFiles><FileName>{name}</FileName><FileContent>{Convert.ToBase64String(Encoding.ASCII.GetBytes(text))}</FileContent><ParentDir>x</ParentDir></tsAppReqFiles>";
    /// <summary>
    /// Returns the text between &lt;tag&gt; and the next '&lt;' in the first match; a missing tag
    /// gives the empty string, so the caller's equality check fails instead of throwing.
    /// </summary>
    private static string Get(string r, string tag) => Regex.Match(r, $"<{tag}>([^<]*)<").Groups[1].Value;
    /// <summary>
    /// Runs a scalar query and converts the result to int.
    /// </summary>
    private int N(string sql) => Convert.ToInt32(_F.Scalar(sql));
    /// <summary>
    /// Polls the count query until it is above zero: with the default of 20 seconds that is 100
    /// polls 200 ms apart, and it returns false once they are used up.
    /// </summary>
    private bool Wait(string countSql, int seconds = 20)
    {
        for (int i = 0; i < seconds * 5; i++) { if (N(countSql) > 0) return true; Thread.Sleep(200); }
        return false;
    }
    /// <summary>
    /// A job counts as finished when its CurrentJobs row, found by request id, has JobState 101 and
    /// ProgressPercent 100; the wait is 60 seconds by default.
    /// </summary>
    private bool JobReady(string reqId, int seconds = 60) =>
        Wait($"SELECT COUNT(*) FROM CurrentJobs WHERE ReqID={reqId} AND JobState=101 AND ProgressPercent=100", seconds);

    // a terminal (Hardware + Terminals, with the base-data columns a time terminal needs) and one card
    private void Terminal(int id, string type = "CTIKFS", string protocol = "TCX", string serial = null) =>
        _F.Scalar($"IF NOT EXISTS (SELECT 1 FROM Terminals WHERE DeviceID={id}) BEGIN " +
                  $"INSERT INTO Hardware (DeviceID, DeviceType, DeviceBaseType) VALUES ({id}, '{type}', 1); " +
                  "INSERT INTO Terminals (DeviceID, DeviceType, Protocol, TGroup, ConnectionType, SerialNumber, CardCodeLen, PinMode, PinLen, " +
                  "DialogTextMode, KeyAssignmentMode, EventLogMode, HandlingErrorMode, InfoDisplayMode, BookOkTimeOut, BookLogicalOrder, " +
                  $"BookLockTimeOut, ShowExternalInputTimeOut, BookSecondsEnabled) VALUES ({id}, '{type}', '{protocol}', 1, 0, '{serial ?? "S" + id}', " +
                  $"10, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0, 0); INSERT INTO IDCards (CardCode, Type, EnabledTGroups, Disabled) VALUES ('{id}01', 0, 1, 0) END");

    /// <summary>
    /// Inserts a scheduler row with priority 99, timeout 600 and a 60-second cycle; more and
    /// moreValues each begin with a comma and add matching columns, for example ", ExecTime" with
    /// ", '0'".
    /// </summary>
    private int SchedulerJob(string job, string para, int disabled, string more = "", string moreValues = "")
    {
        // A fresh GUID as the Description lets the row be found again, because the database
        // assigns the SchedulerJobID.
        string d = Guid.NewGuid().ToString("N");
        _F.Scalar($"INSERT INTO SchedulerJobs (Job, JobPara, Priority, TimeOut, CycleSeconds, Disabled, Description{more}) " +
                  $"VALUES ('{job}', '{para}', 99, 600, 60, {disabled}, '{d}'{moreValues})");
        return N($"SELECT SchedulerJobID FROM SchedulerJobs WHERE Description='{d}'");
    }

    /// <summary>
    /// Reads a private member through reflection in two steps: first the fixture's private
    /// _Service, then the named field on that object, whether instance or static.
    /// </summary>
    private object Field(string name)
    {
        object service = typeof(ServiceFixture).GetField("_Service", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_F);
        return typeof(RENBETIX.TService.TService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(service);
    }

    /// <summary>
    /// DeviceData 1 answers the terminal record, 2 to 6 go through the alias GetDeviceParaFromDB, 7
    /// is rejected as an unknown method, and the unknown device 6999 has no terminal object.
    /// </summary>
    [Fact]
    public void GetHardwareDefAndItsAliasAnswerTheTerminalDataSet()
    {
        Terminal(61, "TimiStick", "ITX", "61.00.01");
        string r = _F.Send(Req("GetHardwareDef", "DeviceID=61; DeviceData=1;"));
        Assert.Equal("Ready", Get(r, "tsAppReqState"));
        Assert.Contains("<CardCodeLen>10</CardCodeLen>", r);
        for (int d = 2; d <= 6; d++) Assert.Equal("Ready", Get(_F.Send(Req("GetDeviceParaFromDB", $"DeviceID=61; DeviceData={d};")), "tsAppReqState"));
        Assert.Contains("Unbekannte Methode 7", _F.Send(Req("GetHardwareDef", "DeviceID=61; DeviceData=7;")));
        Assert.Contains("Kein Terminalpobjekt", _F.Send(Req("GetHardwareDef", "DeviceID=6999; DeviceData=1;")));
    }

    [Fact]
    public void StickSyncDataStoresEventsAndAnswersBaseCardAndCommandFiles()
    {
        Terminal(62, "TimiStick", "ITX", "62.00.01");
        // Two CRLF-terminated records in the uploaded ITX file; the count below expects each to
        // become a parsed TE row of type 1 or 2 for device 62.
        string te = "6201                  2026121808001           \r\n6201                  2026121817002           \r\n";
        string r = _F.Send(Req("SyncData", "SerialNo=62.00.01; Cmds=97;", File("ITX00062.bxt", te)));
        Assert.Equal("Ready", Get(r, "tsAppReqState"));
        // A sync answer must carry all three files: base.txt, state.txt and cmd.txt.
        foreach (string f in new[] { "base.txt", "state.txt", "cmd.txt" }) Assert.Contains($"<FileName>{f}</FileName>", r);
        Assert.Equal(2, N("SELECT COUNT(*) FROM TE WHERE DeviceID=62 AND TEventType IN (1, 2) AND UnparsedTE IS NULL"));

        // The log file import is checked through the Log table, which Wait polls for up to 10
        // seconds instead of checking only once.
        r = _F.Send(Req("ImportFile", "DeviceID=62;", File("LOG0001.txt", "18.12.2026 08:00:00 Erfolg! Stick 62 gelesen\r\n")));
        Assert.Equal("Ready", Get(r, "tsAppReqState"));
        Assert.True(Wait("SELECT COUNT(*) FROM Log WHERE DeviceID=62 AND Details LIKE '%Stick 62 gelesen%'", 10));

        // A serial number that no terminal has yields the error text and no sync.
        Assert.Contains("kein Terminalobjekt", _F.Send(Req("SyncData", "SerialNo=00.99.99; Cmds=0;")));
    }

    [Fact]
    public void RunSchedulerJobQueuesTheRowAndAnswersARunningOneWithItsState()
    {
        Terminal(63);
        // The row is inserted disabled, yet the request below still queues it, and JobReady finds
        // its CurrentJobs row by the scheduler job id used as ReqID.
        int id = SchedulerJob("GetTEFromDevice", "DeviceID=63;", 1);
        string r = _F.Send(Req("RunSchedulerJob", $"JobId={id};"));
        Assert.Equal("InSubTaskQueue", Get(r, "tsAppReqState"));
        Assert.True(JobReady(id.ToString()));

        int running = SchedulerJob("ParseTE", "DeviceID=63;", 1);
        // The "000" appended after the id makes CurrentJobID the scheduler id times 1000, so 42
        // gives 42000; with ReqID set to the scheduler id and a sub-task in state 2, the job looks
        // as if it is already running, so the request answers InProgress with that id instead of
        // queuing it again.
        _F.Scalar("INSERT INTO CurrentJobs (CurrentJobID, ReqID, Job, JobPara, Priority, TimeOut, RequestTime, JobState, Trials) " +
                  $"VALUES ({running}000, {running}, 'ParseTE', 'DeviceID=63;', 99, 600, GETDATE(), 2, 1); " +
                  $"INSERT INTO SubTasksNowToDo (CurrentJobID, Job, JobPara, Priority, TimeOut, DeviceID, JobState, RequestTime, TrialNo) VALUES ({running}000, 'ParseTE', 'DeviceID=63;', 99, 600, 63, 2, GETDATE(), 1)");
        r = _F.Send(Req("RunSchedulerJob", $"JobId={running};"));
        Assert.Equal("InProgress", Get(r, "tsAppReqState"));
        Assert.Equal(running.ToString(), Get(r, "tsAppReqID"));

        Assert.Contains("Kein Schedulerjob in der Datenbank für ID=999999", _F.Send(Req("RunSchedulerJob", "JobId=999999;")));
    }

    [Theory] // one terminal each: a job queued by another (ParseTE after GetTEFromDevice) would answer as a duplicate
    [InlineData(70, "GetTEFromDevice", "")]
    [InlineData(71, "ParseTE", "")]
    [InlineData(72, "SetIDCardsToDevice", "IDCards=7201; SetIDCardToDeviceMode=1;")]
    [InlineData(73, "SetIDCardsToDevice", "IDCardsAll=1; SetIDCardToDeviceMode=AllCards;")]
    [InlineData(74, "SetIDCardsToDevice", "IDCardData=7401; SetIDCardToDeviceMode=1;")]
    [InlineData(75, "SetHardwareDefToDevice", "ActionSet=2; SetIDCardToDeviceMode=1;")]
    public void QueuedCtikfsJobRunsThroughItsSubTaskToReady(int id, string job, string para)
    {
        // Terminal inserts rows only when the DeviceID is new, so every data row starts from its
        // own untouched terminal.
        Terminal(id);
        string r = _F.Send(Req(job, $"DeviceID={id}; " + para));
        Assert.Equal("InSubTaskQueue", Get(r, "tsAppReqState"));
        // The answer text reports exactly one sub-task for the single device.
        Assert.Contains(") 1 Subtasks erzeugt.", r);
        // The request id from the answer is the ReqID whose CurrentJobs row must reach the
        // finished state.
        Assert.True(JobReady(Get(r, "tsAppReqID")));
    }

    [Fact]
    public void DuplicateDeviceJobAnswersTheRunningJobsState()
    {
        Terminal(65);
        // Plants a GetTEFromDevice job for device 65 with ReqID 6501 and an active sub-task, so
        // the new request for the same device answers with that job's id and state.
        _F.Scalar("INSERT INTO CurrentJobs (CurrentJobID, ReqID, Job, JobPara, Priority, TimeOut, RequestTime, JobState, Trials) " +
                  "VALUES (6500, 6501, 'GetTEFromDevice', 'DeviceID=65;', 99, 600, GETDATE(), 2, 1); " +
                  "INSERT INTO SubTasksNowToDo (CurrentJobID, Job, JobPara, Priority, TimeOut, DeviceID, JobState, RequestTime, TrialNo) VALUES (6500, 'GetTEFromDevice', 'DeviceID=65;', 99, 600, 65, 2, GETDATE(), 1)");
        string r = _F.Send(Req("GetTEFromDevice", "DeviceID=65;"));
        Assert.Equal("InProgress", Get(r, "tsAppReqState"));
        Assert.Equal("6501", Get(r, "tsAppReqID"));
        Assert.Contains("ist bereits in Bearbeitung", r);
    }

    [Fact]
    public void SchedulerQueuesRowsByCycleFixedTimeWeekdayAndDateRange()
    {
        Terminal(66);
        // Every row here has Disabled=0, so the scheduler decides on its own whether to queue it;
        // this row uses ExecTime '0' together with the 60-second cycle from SchedulerJob.
        int cyclic = SchedulerJob("GetOpModeFromDevice", "DeviceID=66;", 0, ", ExecTime", ", '0'");
        // A fixed time one minute in the past, so 14:30:05 gives '14:29:05'; that time has already
        // passed today.
        int fixedTime = SchedulerJob("GetTEFromDevice", "DeviceID=66;", 0, ", ExecTime", $", '{DateTime.Now.AddMinutes(-1):HH:mm:ss}'");
        // 127 sets seven day bits and the mask clears today's bit, with DayOfWeek counting Sunday
        // as 0: on a Wednesday 1 << 3 is 8 and 127 & ~8 is 119, so today is excluded.
        int notToday = SchedulerJob("ParseTE", "DeviceID=66;", 0, ", DayList", $", {127 & ~(1 << (int)DateTime.Now.DayOfWeek)}");
        // DateFrom two days ahead keeps this row outside its date range today.
        int later = SchedulerJob("GetOpModeFromDevice", "DeviceID=66;", 0, ", DateFrom", ", DATEADD(dd, 2, GETDATE())");
        Assert.True(JobReady(cyclic.ToString()));
        Assert.True(JobReady(fixedTime.ToString()));
        // Gives the scheduler three more seconds, so an empty result for the two excluded rows
        // does not come only from checking too early.
        Thread.Sleep(3000);
        Assert.Equal(0, N($"SELECT COUNT(*) FROM CurrentJobs WHERE ReqID IN ({notToday}, {later})"));
        // The cyclic job must have exactly one SchedulerJobStates row, with LastRunJobState 101.
        Assert.Equal(1, N($"SELECT COUNT(*) FROM SchedulerJobStates WHERE SchedulerJobID={cyclic} AND LastRunJobState=101"));
    }

    [Fact]
    public void FailedSubTaskIsRetriedUpToMaxSubTaskTrials()
    {
        Terminal(67);
        int id = SchedulerJob("ExecuteInterface", "DeviceID=67;", 1);   // a sub-task that always ends as Error
        _F.Send(Req("RunSchedulerJob", $"JobId={id};"));
        // Waits up to 40 seconds (200 polls) for the job to end with JobState -1 after three
        // trials, with three failed sub-tasks counted.
        Assert.True(Wait($"SELECT COUNT(*) FROM CurrentJobs WHERE ReqID={id} AND JobState=-1 AND Trials=3 AND SubTasksFailed=3", 40));
    }

    [Fact]
    public void OpModeTimerQueuesGetOpModeForAllDevicesWithLowPriority()
    {
        Terminal(68);
        ((System.Timers.Timer)Field("GetOPModeTimer")).Interval = 200;
        // With the timer interval cut to 200 ms, the test waits for a job over all devices
        // (DeviceID=0) with priority 10 and timeout 3600 that finished with at least one sub-task.
        Assert.True(Wait("SELECT COUNT(*) FROM CurrentJobs WHERE Job='GetOPModeFromDevice' AND JobPara LIKE 'DeviceID=0; Action=Automatic;%' " +
                         "AND Priority=10 AND TimeOut=3600 AND ProgressPercent=100 AND SubTasksTotal>0"));
    }

    [Fact]
    public void WatchdogRestartsAStoppedSubTaskHandler()
    {
        Terminal(69);
        ((RENBETIX.TService.BusinessLayer.Service.TSSubTaskHandler)Field("subTaskHandler")).stop = true;
        // The test requires the handler thread to end within 10 seconds once stop is set; Join
        // returns false if it is still alive then.
        Assert.True(((Thread)Field("ThreadSubTaskHandler")).Join(10000));
        var watchdog = (System.Timers.Timer)Field("WatchDogTimer");
        watchdog.Interval = 200;
        // Reads the field again on each pass, because a restarted handler can sit on a new Thread
        // object; it waits at most 50 × 200 ms, which is 10 seconds.
        for (int i = 0; i < 50 && !((Thread)Field("ThreadSubTaskHandler")).IsAlive; i++) Thread.Sleep(200);
        // Restores a long interval so the fast watchdog does not keep firing during the later
        // tests that share the service.
        watchdog.Interval = 120000;
        // A new job that reaches the finished state shows that the handler is taking sub-tasks
        // again.
        Assert.True(JobReady(Get(_F.Send(Req("GetOpModeFromDevice", "DeviceID=69;")), "tsAppReqID")));
    }

    [Fact]
    public void HousekeepingDeletesOldJobRows()
    {
        // A finished job and a failed sub-task, both three days old, with ids 7000 and 7001; the
        // test expects the running service to delete them without any further call.
        _F.Scalar("INSERT INTO CurrentJobs (CurrentJobID, ReqID, Job, JobPara, Priority, TimeOut, RequestTime, JobState, Trials) " +
                  "VALUES (7000, 7000, 'ParseTE', 'DeviceID=70;', 99, 60, DATEADD(dd, -3, GETDATE()), 101, 1); " +
                  "INSERT INTO SubTasksNowToDo (CurrentJobID, Job, JobPara, Priority, TimeOut, DeviceID, JobState, RequestTime, TrialNo) VALUES (7001, 'ParseTE', 'DeviceID=70;', 99, 60, 70, -1, DATEADD(dd, -3, GETDATE()), 1)");
        // The CASE yields 1 only once both rows are gone, because Wait succeeds only on a result
        // above 0.
        Assert.True(Wait("SELECT CASE WHEN (SELECT COUNT(*) FROM CurrentJobs WHERE CurrentJobID=7000) + (SELECT COUNT(*) FROM SubTasksNowToDo WHERE CurrentJobID=7001) = 0 THEN 1 ELSE 0 END"));
        // A TE row fetched 400 days ago with TEStorageState 3; the assertion below requires
        // teKeepDays to delete it.
        _F.Scalar("INSERT INTO TE (CardCode, TEventTime, TEventType, DeviceID, TEGetTime, TEStorageState) VALUES ('7001', GETDATE(), 1, 70, DATEADD(dd, -400, GETDATE()), 3)");
        var sysEnv = (RENBETIX.TService.BusinessLayer.Service.TSEnvironment)Field("sysEnv");
        sysEnv.DB.CleanUpDatabase("TE", sysEnv.teKeepDays);   // the start's TE housekeeping
        Assert.Equal(0, N("SELECT COUNT(*) FROM TE WHERE DeviceID=70"));
        // the start's Log housekeeping ran; it cleans up only a Log of more than 1000 rows
        Assert.Equal(1, N("SELECT COUNT(*) FROM Log WHERE Details LIKE 'In Tabelle Log % Sätze gelöscht.'"));
        // StringBuilder.Insert repeats the filler tuple 1000 times, so the second statement adds
        // 1001 rows including 'new row'; with the old row, Log goes past the 1000-row threshold.
        _F.Scalar("INSERT INTO Log (Time, Message, Method) VALUES (DATEADD(dd, -400, GETDATE()), 'old row', 'Test'); " +
                  "INSERT INTO Log (Message, Method) VALUES ('new row', 'Test')" + new StringBuilder().Insert(0, ", ('filler', 'Test')", 1000));
        sysEnv.DB.CleanUpDatabase("LOG", sysEnv.logDBKeepDays);
        // The cleanup removes the 400-day-old row and keeps the row just inserted.
        Assert.Equal(0, N("SELECT COUNT(*) FROM Log WHERE Message='old row'"));
        Assert.Equal(1, N("SELECT COUNT(*) FROM Log WHERE Message='new row'"));
    }

    [Fact]
    public void BerechtigungsProfilDokumentIsTheSignedProfileOfTheAccessTerminal()
    {
        Terminal(60);
        // Builds an access set around terminal 60: reader 601 and door 602 as its children,
        // entrance 600 with LockCode 5, area zone, profile and time zone 60 with an interval from
        // '0700' to '1800', and card '6001' (made by Terminal(60)) with PIN 1234 and profile 60.
        _F.Scalar("INSERT INTO Hardware (DeviceID, DeviceType, DeviceBaseType, Parent) VALUES (601, 'ReaderMifare', 2, 60); INSERT INTO CardReaders (DeviceID) VALUES (601); " +
                  "INSERT INTO Hardware (DeviceID, DeviceType, DeviceBaseType, Parent) VALUES (602, 'DoorIO', 3, 60); INSERT INTO Doors (DeviceID) VALUES (602); " +
                  "INSERT INTO Entrances (EntranceID, Door, CardReader, LockCode) VALUES (600, 602, 601, 5); INSERT INTO AreaZones (AreaZoneID) VALUES (60); " +
                  "INSERT INTO EnteredAreaZonesEntrances (EntranceID, AreaZoneID) VALUES (600, 60); INSERT INTO AccessProfiles (AccessProfileID) VALUES (60); " +
                  "INSERT INTO AreaTimes (AccessProfileID, AreaZoneID, TimeZoneID) VALUES (60, 60, 60); INSERT INTO TimeZones (TimeZoneID) VALUES (60); " +
                  "INSERT INTO TimeZoneIntervals (TimeIntervalID, TimeZoneID, TimeFrom, TimeTo, DayList) VALUES (60, 60, '0700', '1800', 62); " +
                  "UPDATE IDCards SET Type = NULL, PIN = '1234', AccessProfile = 60 WHERE CardCode = '6001'");
        string r = _F.Send(Req("GetTCZKBerechtigungsProfilDokument", "DeviceID=60;"));
        Assert.Equal("DataRaw", Get(r, "tsResponseType"));
        // The raw response is Base64 of a signed buffer; it is checked with the service's public
        // RSA key, and BufferSign holds the signed document.
        var signed = RENBETIX.Extensions.Signing.RSA.Services.RSASigningService.VerifyBuffer(TS.SecurityHelperLib.SecurityHelper.GetPublicTServiceRSAKey(), Convert.FromBase64String(Get(r, "tsResponseDataRaw")));
        Assert.True(signed.Status);
        string xml = Encoding.UTF8.GetString(signed.BufferSign);
        Assert.Contains("<Version>8.0</Version>", xml);
        // (?s) lets .* span lines; in order, the values come from LockCode 5, card 6001, PIN 1234,
        // entrance 600 and the start '0700', which is written as 07:00.
        Assert.Matches("(?s)<ServerZeitzone>.+</ServerZeitzone>.*<KfsId>5</KfsId>.*<Token>6001</Token>.*<Key>1234</Key>.*<RefToken>600</RefToken>.*<ZeitVon>07:00</ZeitVon>", xml);
        // DeviceID 0 is rejected with an error text instead of producing a document.
        Assert.Contains("Ungültiger Wert für DeviceId=0.", _F.Send(Req("GetTCZKBerechtigungsProfilDokument", "DeviceID=0;")));
    }
}
