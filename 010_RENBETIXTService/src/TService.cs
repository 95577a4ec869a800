/*
 * Runs as a Windows service. On start it copies application settings into a shared environment
 * object and builds a file logger and a database-backed logger. It then connects to the database,
 * starts a loopback TCP listener thread and a sub-task worker thread, and arms three timers:
 * scheduler, watchdog and op-mode. Each timer handler uses a static interlocked flag against
 * overlapping runs and stops its own timer while it works. The watchdog revives stalled timers and
 * dead threads, and stops the service if the database stays unreachable. The global flag
 * TSEnvironment.stopTService, set on stop, ends the listener loop and turns every timer handler
 * into a no-op.
 */
namespace RENBETIX.TService
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using System.Web;
    using global::TService;
    using RENBETIX.Misc;
    using RENBETIX.TService.BusinessLayer.Interface;
    using RENBETIX.TService.BusinessLayer.Service;
    using RENBETIX.TService.Configuration;
    using RENBETIX.TService.ComponentDataHub.Interfaces;
    using RENBETIX.TService.Licence;
    using RENBETIX.TService.PersistenceLayer.Service;
    using RENBETIX.TService.TerminalLayer.Services;
    using RENBETIX.TService.TerminalLayer.Interfaces;
    using Unity;

      /// <summary>
      /// Owns the service lifecycle. The instance fields hold the threads and timers, and the
      /// static fields hold the objects and flags shared between the timer callbacks, which run on
      /// thread-pool threads, and the listener thread.
      /// </summary>
      public class TService : ServiceBase
  {

    /// <summary>
    /// Default settings instance, read in InitializeEnvironment, OnStart and StartDataHubAdapter.
    /// Optional entries are tested through its Properties collection before they are read.
    /// </summary>
    private readonly RENBETIX.TService.Properties.Settings appSettings = RENBETIX.TService.Properties.Settings.Default;
    private TSLogger logger;
    private TSEnvironment sysEnv;
    /// <summary>
    /// Created in OnStart and read by every scheduler tick. While it is null the tick falls back to
    /// a fixed 2-second delay.
    /// </summary>
    private static TScheduler scheduler;
    /// <summary>
    /// Shared by OnStart, which starts it, by the listener thread, which blocks in AcceptTcpClient
    /// on it, and by OnStop, which stops it.
    /// </summary>
    private static TcpListener appReqTcpListener;
    /// <summary>
    /// Replaced on every accepted connection, so OnStop can only close the most recently accepted
    /// client.
    /// </summary>
    private TcpClient appReqClientSocket;
    /// <summary>
    /// Created once and reused, so a restart by the watchdog runs the same handler object on a new
    /// thread.
    /// </summary>
    private static TSSubTaskHandler subTaskHandler;
    private Thread ThreadSubTaskHandler;
    private Thread ThreadHostListener;
    /// <summary>
    /// Written by the listener thread at the top of each loop pass and only reported by the
    /// watchdog.
    /// </summary>
    private DateTime lastListenRun;
    private System.Timers.Timer SchedulerTimer;
    private System.Timers.Timer WatchDogTimer;
    private System.Timers.Timer GetOPModeTimer;
    /// <summary>
    /// Each of these three flags is 0 when its handler is free and 1 while a handler runs.
    /// Interlocked.CompareExchange claims a flag, and it is released in a finally block. The
    /// watchdog also forces the scheduler and op-mode flags back to 0.
    /// </summary>
    private static int syncPointScheduler;
    private static int syncPointWatchdog;
    private static int syncPointGetOPMode;
    /// <summary>
    /// Resolved in StartDataHubAdapter. It stays null if resolution fails, which is why OnStop
    /// checks it before calling Stop.
    /// </summary>
    private static IDataHubConnectorService _DataHubAdapter;

    /// <summary>
    /// The environment must exist before InitializeComponent because the timer handlers wired there
    /// read it. The unhandled-exception hook routes crashes on any thread to ShutdownOnException.
    /// </summary>
    public TService()
    {
      sysEnv = new TSEnvironment();
      InitializeComponent();
      // Gives the authentication client this service's assembly rather than the process entry
      // assembly.
      Authentication.Client.AuthenticationClient.EntryAssembly = typeof(TService).Assembly;
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    /// <summary>
    /// ServiceBase.Run blocks until the service stops and dispatches OnStart and OnStop on the
    /// single TService instance passed here.
    /// </summary>
    private static void Main()
    {
      ServiceBase[] ServicesToRun = new ServiceBase[] { new TService() };
      ServiceBase.Run(ServicesToRun);
    }

    /// <summary>
    /// This Method can be used in order to create a System Event in case
    /// the TService stops unexpectedly.
    /// </summary>
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      // Passes the event args on unchanged, so all shutdown behaviour sits in ShutdownOnException.
      ShutdownOnException(e);
    }

    /// <summary>
    /// Writes the exception and a shutdown notice to the Windows event log, then calls Stop, which
    /// runs OnStop. It exits the process with code 1 only when the runtime is not already
    /// terminating; when IsTerminating is true the runtime ends the process itself. Every failure
    /// inside is swallowed, so this handler never throws back into the crash path.
    /// </summary>
    internal void ShutdownOnException(UnhandledExceptionEventArgs e)
    {
      try
      {
        // A null exception object is replaced by a fixed placeholder text, so the log entry is
        // still written.
        string logText = "Methode ShutdownOnException meldet: " + ((e.ExceptionObject != null) ? e.ExceptionObject.ToString() : "keine Message");
        EventLog.WriteEntry("TService", logText, EventLogEntryType.Error);
        EventLog.WriteEntry("TService", "Methode ShutdownOnException meldet: TService wird beendet ... ", EventLogEntryType.Error);
        this.Stop();
        if (!e.IsTerminating)
        {
          EventLog.WriteEntry("TService", ".NET Environment wird beendet.", EventLogEntryType.Error);
          Environment.Exit(1);
        }
      }
      catch
      {

      }
    }

    /// <summary>
    /// Designer-style timer setup. None of the timers is started here; OnStart starts all three.
    /// Scheduler 2 s is only the first delay and is later recomputed per run. Watchdog is a fixed
    /// 120 s. Op-mode 30 s is only the first delay; the op-mode handler then switches it to 30
    /// minutes.
    /// </summary>
    private void InitializeComponent()
    {
      SchedulerTimer = new System.Timers.Timer();
      WatchDogTimer = new System.Timers.Timer();
      GetOPModeTimer = new System.Timers.Timer();
      ((System.ComponentModel.ISupportInitialize)(SchedulerTimer)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(WatchDogTimer)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(GetOPModeTimer)).BeginInit();

      SchedulerTimer.Interval = 2000D;
      SchedulerTimer.Elapsed += new ElapsedEventHandler(SchedulerTimer_Elapsed);

      WatchDogTimer.Enabled = false;
      WatchDogTimer.Interval = 120000D; //120 Sekunden
      WatchDogTimer.Elapsed += new ElapsedEventHandler(WatchDogTimer_Tick);

      GetOPModeTimer.Enabled = false;
      GetOPModeTimer.Interval = 30000D; //30 Sekunden
      GetOPModeTimer.Elapsed += new ElapsedEventHandler(GetOPModeTimer_Elapsed);

      this.ServiceName = "TService";

      ((System.ComponentModel.ISupportInitialize)(SchedulerTimer)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(WatchDogTimer)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(GetOPModeTimer)).EndInit();
    }

    /// <summary>
    /// Copies settings into sysEnv and static TSEnvironment members and creates the directory tree.
    /// Optional settings apply only when their key exists in Properties; otherwise sysEnv keeps its
    /// own default. This runs before any logger exists, so nothing is logged here, and any
    /// exception propagates to OnStart and aborts the start.
    /// </summary>
    private void InitializeEnvironment()
    {
      try
      {

        // Must run first, because the licence and custom paths at the end of this method are
        // combined with TSEnvironment.BaseDirPath.
        this.sysEnv.InitializeBaseDirPath();
        TSEnvironment.InitalizeBaseDatDirPath(appSettings.baseDatDirPath);
        TSEnvironment.InitalizeLogDirPath(appSettings.logDirPath);
        // Device-specific log folders are created below the configured log directory, which the
        // preceding call has just set.
        TSEnvironment.InitAppDir(appSettings.logDirPath + @"\LOGTE", true);
        TSEnvironment.InitAppDir(appSettings.logDirPath + @"\LOGTS", true);
        TSEnvironment.InitAppDir(appSettings.logDirPath + @"\LOGDevice", true);
        TSEnvironment.InitAppDir(appSettings.logDirPath + @"\LOGDevice\ACX", true);
        TSEnvironment.InitAppDir(appSettings.logDirPath + @"\LOGDevice\ITX", true);
        TSEnvironment.InitAppDir(appSettings.logDirPath + @"\LOGDevice\DFC", true);
        TSEnvironment.InitAppDir(appSettings.logDirPath + @"\LOGDevice\TTS", true);
        // InitAppDir returns the path, which is stored so later code and the startup log use the
        // same value.
        sysEnv.exportDirPath = TSEnvironment.InitAppDir(appSettings.exportDirPath, true);
        sysEnv.importDirPath = TSEnvironment.InitAppDir(appSettings.importDirPath, true);
        sysEnv.storageMDFDirPath = TSEnvironment.InitAppDir(appSettings.storageMDFDirPath, true);
        sysEnv.storageParaDirPath = TSEnvironment.InitAppDir(appSettings.storageParaDirPath, true);
        TSEnvironment.InitAppDir(appSettings.storageParaDirPath + @"\ITX", true);
        TSEnvironment.InitAppDir(appSettings.storageParaDirPath + @"\ACX", true);
        TSEnvironment.SqlCommandTimeout = appSettings.sqlCommandTimeout;
        sysEnv.maxIDCardsPerTerminal = appSettings.maxIDCardsPerTerminal;
        sysEnv.logDBKeepDays = appSettings.logFileKeepDays;
        // The DB keep time comes from the logFileKeepDays setting, and file logs are kept twice as
        // long. Example: setting 14 gives logDBKeepDays 14 and logFileKeepDays 28.
        sysEnv.logFileKeepDays = sysEnv.logDBKeepDays * 2;
        sysEnv.logTEKeepDays = appSettings.logTEKeepDays;
        sysEnv.teKeepDays = appSettings.teKeepDays;
        sysEnv.deviceLogMode = appSettings.deviceLogMode;

        // Zero or negative values are ignored, leaving sysEnv's default retry count.
        if (appSettings.maxDBConnectTries > 0)
        { this.sysEnv.maxDBConnectTries = appSettings.maxDBConnectTries; }

        // A non-null property entry means the setting is defined; an absent setting leaves the
        // default in sysEnv.
        if (appSettings.Properties["maxSubTaskTrials"] != null)
        { this.sysEnv.maxSubTaskTrials = appSettings.maxSubTaskTrials; }

        if (appSettings.Properties["delSubTaskTimeOutMinutes"] != null)
        { this.sysEnv.delSubTaskTimeOutMinutes = appSettings.delSubTaskTimeOutMinutes; }

        if (appSettings.Properties["ITXTimeOutMilliSeconds"] != null)
        { this.sysEnv.ITXTimeOutMilliSeconds = appSettings.ITXTimeOutMilliSeconds; }

        // Clamped to at least 1000 ms: a setting of 500 becomes 1000, while 5000 stays 5000. The
        // ITX timeout above has no such floor.
        if (appSettings.Properties["ACXTimeOutMilliSeconds"] != null)
        { this.sysEnv.ACXTimeOutMilliSeconds = Math.Max(1000, appSettings.ACXTimeOutMilliSeconds); }

        if (appSettings.Properties["TTSTimeOutMilliSeconds"] != null)
        { this.sysEnv.TTSTimeOutMilliSeconds = Math.Max(1000, appSettings.TTSTimeOutMilliSeconds); }

        if (appSettings.Properties["ITXTeleblockSize"] != null)
        { this.sysEnv.ITXTeleblockSize = appSettings.ITXTeleblockSize; }

        if (appSettings.Properties["ACXSendReceiveRepeats"] != null)
        { this.sysEnv.ACXSendReceiveRepeats = appSettings.ACXSendReceiveRepeats; }

        // Set to 24 before the optional override, so the value is defined even when the setting is
        // absent.
        sysEnv.OPModeValidityHours = 24;
        if (appSettings.Properties["OPModeValidityHours"] != null)
        { this.sysEnv.OPModeValidityHours = appSettings.OPModeValidityHours; }

        // 1 maps to Blocking and 2 to NonBlocking. Any other number, including 0 or negatives,
        // maps to Standard. The enum is stored as an int.
        if (appSettings.Properties["ITXPingType"] != null)
        {
          switch (appSettings.ITXPingType)
          {
            case 1:
              this.sysEnv.ITXPingType = (int)TSEnvironment.ITXPingTypeEnum.Blocking;
              break;
            case 2:
              this.sysEnv.ITXPingType = (int)TSEnvironment.ITXPingTypeEnum.NonBlocking;
              break;
            default:
              this.sysEnv.ITXPingType = (int)TSEnvironment.ITXPingTypeEnum.Standard;
              break;
          }
        }

        // Same mapping as the ITX ping type: 1 Blocking, 2 NonBlocking, anything else Standard.
        if (appSettings.Properties["ACXPingType"] != null)
        {
          switch (appSettings.ACXPingType)
          {
            case 1:
              this.sysEnv.ACXPingType = (int)TSEnvironment.ACXPingTypeEnum.Blocking;
              break;
            case 2:
              this.sysEnv.ACXPingType = (int)TSEnvironment.ACXPingTypeEnum.NonBlocking;
              break;
            default:
              this.sysEnv.ACXPingType = (int)TSEnvironment.ACXPingTypeEnum.Standard;
              break;
          }
        }

        if (appSettings.Properties["ITXDisableSendPresenceState"] != null)
        { this.sysEnv.ITXDisableSendPresenceState = appSettings.ITXDisableSendPresenceState; }

        if (appSettings.Properties["EnableExportFileTE"] != null)
        { this.sysEnv.EnableExportFileTE = appSettings.EnableExportFileTE; }

        if (appSettings.Properties["ExportFilenameTEDateFormat"] != null)
        { this.sysEnv.ExportFilenameTEDateFormat = appSettings.ExportFilenameTEDateFormat; }
          
        // Accepted only in the range 1 to 20. Values such as 0 or 25 are ignored and the sysEnv
        // default remains.
        if (appSettings.Properties["IdCardsSubTaskCount"] != null
            && appSettings.IdCardsSubTaskCount > 0 && appSettings.IdCardsSubTaskCount <= 20)
        { this.sysEnv.IdCardsSubTaskCount = appSettings.IdCardsSubTaskCount; }

        // These two values must be read before the mobile setup block below, which embeds them in
        // its link.
        if (appSettings.Properties["DataHubServiceUrl"] != null)
        { this.sysEnv.DataHubServiceUrl = appSettings.DataHubServiceUrl; }

        if (appSettings.Properties["DataHubAuthSecret"] != null)
        { this.sysEnv.DataHubAuthSecret = appSettings.DataHubAuthSecret; }

        if (appSettings.Properties["ZKAuthSecret"] != null)
        { sysEnv.ZKAuthSecret = appSettings.ZKAuthSecret; }

        if (appSettings.Properties["ZKServiceUrl"] != null)
        { sysEnv.ZKServiceUrl = appSettings.ZKServiceUrl; }
          
        if (appSettings.Properties["IdentityManagementServiceConnectionUrl"] != null)
        { this.sysEnv.IdentityManagementServiceConnectionUrl = appSettings.IdentityManagementServiceConnectionUrl; }

        // AppSetting "EnabledSignZEProfil" kann verwendet werden, um prüfsummenerstellung des ZEProfil zu unterdrücken
        if (appSettings.Properties["EnabledSignZEProfil"] != null)
        { TSEnvironment.IsEnabledSignZEProfil = appSettings.EnabledSignZEProfil; }

        // Mobile app setup URL with connecter tservice parameters
        if (appSettings.Properties["MobileAppSetupUrl"] != null)
        {
          // Builds a custom-scheme registration link carrying the DataHub host and the Base64 form
          // of its auth value. The link is then URL-encoded and appended to the configured prefix.
          // A blank prefix does nothing, and any failure is swallowed, leaving MobileAppSetupUrl
          // unset.
          try
          {
            string mobileAppSetupUrl = appSettings.MobileAppSetupUrl;
            if (!string.IsNullOrWhiteSpace(mobileAppSetupUrl))
            {
              string dataHubServiceUrl = this.sysEnv.DataHubServiceUrl;
              string dataHubAuthSecret = this.sysEnv.DataHubAuthSecret;
              string url = "renbetix-mobile-ze://tservice-registration?host=" + dataHubServiceUrl + "&pw=" + TSHelper.Base64Encode(dataHubAuthSecret);
              // UrlEncode
              string urlEscaped = HttpUtility.UrlEncode(url, Encoding.UTF8);
              this.sysEnv.MobileAppSetupUrl = mobileAppSetupUrl + urlEscaped;
            }
          }
          catch
          {
          }
        }

        // bin\custom is created if needed. The licence directory is bin\custom when the licence
        // file exists there, and bin otherwise.
        TSEnvironment.InitAppDir(Path.Combine(TSEnvironment.BaseDirPath, "bin", "custom"), true);
        if (File.Exists(Path.Combine(TSEnvironment.BaseDirPath, "bin", "custom", TSLicence.FileName)))
        { this.sysEnv.licenceDirPath = Path.Combine(TSEnvironment.BaseDirPath, "bin", "custom"); }
        else
        { this.sysEnv.licenceDirPath = Path.Combine(TSEnvironment.BaseDirPath, "bin"); }
      }
      catch (Exception e)
      {
        // Rethrows to OnStart, so a settings or directory failure prevents the service from
        // starting.
        throw e;
      }
    }

    /// <summary>
    /// Returns the dataStorageConnectionString entry from the config file, or null when that entry
    /// is absent.
    /// </summary>
    public static string ReadConnectionString()
    {
      string connectionStringValue = null;
      ConnectionStringSettings TSConnectionString = ConfigurationManager.ConnectionStrings["dataStorageConnectionString"];

      if (TSConnectionString != null)
      {
        connectionStringValue = TSConnectionString.ConnectionString;
      }

      return connectionStringValue;
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }

    /// <summary>
    /// The startup order matters: settings and paths first, then the logger and DB, the database
    /// connection and schema update, the TCP listener, the scheduler, the sub-task thread, the
    /// watchdog and op-mode timers, the DataHub adapter, and finally table cleanup. Any exception
    /// that escapes fails the service start.
    /// </summary>
    protected override void OnStart(string[] args)
    {
      // DefaultAll is used whenever the configured filter cannot be used.
      TSLogCategories logFilterFlags = TSLogCategories.DefaultAll;

      // Must precede the logger construction, because the log file path comes from
      // TSEnvironment.LogDirPath set there.
      InitializeEnvironment();
      // logger needs latest logFile path from InitializeEnvironment();
      FileVersionInfo TServiceVersionInfo;

      try
      {
        // Konvertiere logFilter in Integer
        long num = Convert.ToInt64(appSettings.logFilter);
        if (num == 62431L
            || !Enum.TryParse(appSettings.logFilter.ToString(), out logFilterFlags))
        {
          logFilterFlags = TSLogCategories.DefaultAll;
          sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "Logfilter auf Default gesetzt", true);
        }
      }
      catch
      {
        logFilterFlags = TSLogCategories.DefaultAll;
      }

      // File logger under LOGTS. It is passed into TSDB, so DB logging and file logging share the
      // same filter.
      logger = new TSLogger(TSEnvironment.LogDirPath + "\\LOGTS\\TService.log", logFilterFlags);
      // From here on every LogEvent call goes through sysEnv.DB.
      sysEnv.DB = new TSDB(logger, TSEnvironment.DataStorageConnectionString, TSEnvironment.LogDirPath, this.sysEnv);
      sysEnv.DB.sqlCommandTimeout = TSEnvironment.SqlCommandTimeout;
      sysEnv.logger = logger;
      sysEnv.DB.LogFilterByCategory = logFilterFlags;

      // resolve Unity Container Services
      sysEnv.TerminalService = UnityConfig.GetConfiguredContainer().Resolve<ITerminalService>();
      sysEnv.TerminalAdapterFactoryService = UnityConfig.GetConfiguredContainer().Resolve<ITerminalAdapterFactoryService>();

      // init TSDeviceDataFactoryService
      sysEnv.DeviceDataFactoryService = new TSDeviceDataFactoryService(this.logger, this.sysEnv, sysEnv.TerminalAdapterFactoryService);

      // init DB logger factory
      sysEnv.InitializeDbLogger();

      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), TSEnvironment.ResMgr.GetString("sTServiceStarting"), true);

      // The version of the running executable, taken from the first command-line argument.
      TServiceVersionInfo = FileVersionInfo.GetVersionInfo(Environment.GetCommandLineArgs()[0]);
      sysEnv.tserviceVersion = new Version(TServiceVersionInfo.FileVersion);

      // Versions of the optional device libraries. One failure logs the exception and skips the
      // lookups after it, so a missing ITX library also leaves the ACX and later versions unset.
      try
      {
        TServiceVersionInfo = FileVersionInfo.GetVersionInfo(TSEnvironment.BaseDirPath + "\\bin\\itx_komm\\itx_komm.dll");
        sysEnv.itxdllVersion = new Version(TServiceVersionInfo.FileVersion);

        TServiceVersionInfo = FileVersionInfo.GetVersionInfo(TSEnvironment.BaseDirPath + "\\bin\\acx_komm\\acx_komm.dll");
        sysEnv.acxdllVersion = new Version(TServiceVersionInfo.FileVersion);

        TServiceVersionInfo = FileVersionInfo.GetVersionInfo(TSEnvironment.BaseDirPath + "\\bin\\dfcom\\DFComDLL.dll");

        try
        {
          string version = TServiceVersionInfo.FileVersion;
          if (version.IndexOf(",") >= 0) // Buggy vector solution uses commas!
          {
            version = version.Replace(", ", ".");
            version = version.Replace(",", ".");
            sysEnv.dfcomVersion = new Version(version);
          }
          else
          {
            sysEnv.dfcomVersion = new Version(TServiceVersionInfo.FileMajorPart, TServiceVersionInfo.FileMinorPart, TServiceVersionInfo.FileBuildPart);
          }
        }
        catch (Exception e)
        {
          sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), e.ToString(), true);
        }

        //dll beim TS.TerminalAdapter hinzugefügt damit Service seine Version anzeigt
        TServiceVersionInfo = FileVersionInfo.GetVersionInfo(TSEnvironment.BaseDirPath + "\\bin\\TS.TerminalAdapters.dll");        
        sysEnv.LibTerminalAdapterVersion = new Version(TServiceVersionInfo.FileVersion);
      }
      catch (Exception e)
      {
        sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), e.ToString(), true);
      }

      // Retries up to maxDBConnectTries. If the connection still fails, the exception makes the
      // service control manager report a failed start.
      if (!sysEnv.DB.TryTSDBConnect(sysEnv.maxDBConnectTries))
      {
        throw new Exception("Keine Verbindung zur TService-Datenbank. TService nicht gestartet.");
      }


      // check "databaselog"
      if (appSettings.Properties["databaseLog"] != null)
      {
        if (appSettings.databaseLog == 0)
        { TSEnvironment.databaseLog = false; }
        else
        { TSEnvironment.databaseLog = true; }
      }
      else
      {
        TSEnvironment.databaseLog = true;
      }

      // The schema update runs only after a successful connection.
      sysEnv.DB.UpdateDataBase();

      // Two test writes. If either throws, database logging is switched off for the rest of the
      // run.
      if (TSEnvironment.databaseLog == true)
      {
        try
        {
          sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "Datenbank-Logging aktiviert", true);
          sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sTServiceStarted"), "Gestartet auf " + Environment.MachineName);
        }
        catch (Exception e)
        {
          sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), "Kann nicht in DB loggen. Möglicherweise wurde die Ressourcendatei nicht gefunden. " + e.ToString(), true);
          TSEnvironment.databaseLog = false;
        }
      }
      else
      {
        sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "Datenbank-Logging deaktiviert.", true);
      }

      // DirLogs - delete somethings (log*.xml, log*.txt and log*.csv)
      sysEnv.CleanUpLogDirs();

      // write environment in log
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "baseDirPath=" + TSEnvironment.BaseDirPath);
      // Startup values are logged one per entry, so the effective configuration can be read from
      // the log.
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "baseDatDirPath=" + TSEnvironment.BaseDatDirPath);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), TSEnvironment.LogDirPath);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), sysEnv.exportDirPath);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), sysEnv.importDirPath);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), sysEnv.storageMDFDirPath);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), sysEnv.storageParaDirPath);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "Environment.MachineName=" + Environment.MachineName);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "Environment.CurrentDirectory=" + Environment.CurrentDirectory);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "appSettings.servicePort=" + appSettings.servicePort);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "LogFilter=" + sysEnv.DB.LogFilterByCategory.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "SqlCommandTimeout=" + sysEnv.DB.sqlCommandTimeout.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "logFileKeepDays=" + sysEnv.logFileKeepDays.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "logDBKeepDays=" + sysEnv.logDBKeepDays.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "logTEKeepDays=" + sysEnv.logTEKeepDays.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "teKeepDays=" + sysEnv.teKeepDays.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "deviceLogMode=" + sysEnv.deviceLogMode.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "maxDBConnectTries=" + sysEnv.maxDBConnectTries.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "maxSubTaskTrials=" + sysEnv.maxSubTaskTrials.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "DelSubTaskTimeOutMinutes=" + sysEnv.delSubTaskTimeOutMinutes.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "databaseLog=" + TSEnvironment.databaseLog.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "IdCardsSubTaskCount=" + sysEnv.IdCardsSubTaskCount.ToString());

      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "LicenceDirPath=" + sysEnv.licenceDirPath);
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "EnableExportFileTE=" + sysEnv.EnableExportFileTE.ToString());
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), "ExportFilenameTEDateFormat=" + sysEnv.ExportFilenameTEDateFormat);

      // in case a proxy is used a higher connection limit may be required or the proxy requests stall for 100 seconds - doubling the limit seems to solve the problem too
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), String.Format("ServicePointManager.DefaultConnectionLimit={0}", ServicePointManager.DefaultConnectionLimit));

      // The semicolons in the state string become line breaks plus tabs, so each item appears on
      // its own line. A failure here is only logged.
      try // get TService environment
      {
        sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sInitialize"), sysEnv.GetTSState().Replace(";", "; " + "\r\n\t\t\t\t\t"));
      }
      catch (Exception e)
      {
        sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), "GetTSState - " + e.ToString());
      }

      try
      {
        // Bound to the loopback address on the configured port, so only local processes can
        // connect. The listener must be started before startHostListener, because that thread
        // immediately calls AcceptTcpClient.
        appReqTcpListener = new TcpListener(IPAddress.Parse("127.0.0.1"), appSettings.servicePort);
        appReqClientSocket = null;
        appReqTcpListener.Start();
      }
      catch (SocketException e)
      {
        // A SocketException here is reported to both the event log and the DB log, then rethrown
        // so the service start fails.
        string msg = "TCP-Port " + appSettings.servicePort + " wird bereits von einem anderen Programm verwendet. " +
                     "Bitte ändern Sie den Port in den config-Dateien. TService wird beendet. " + e;
        EventLog.WriteEntry("TService", msg, EventLogEntryType.Error);
        sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sTCPPortInUse"), msg);
        throw;
      }

      startHostListener();

      // start Scheduler
      scheduler = new TScheduler(DateTime.Now, logger, sysEnv);
      // The scheduler exists before its timer starts, so the first tick does not fall back to the
      // 2-second default.
      SchedulerTimer.Start();


      //start SubTaskHandler
      startSubTaskHandler();

      // start WatchDogTimer
      WatchDogTimer.Start();

      // start GetOPMode
      GetOPModeTimer.Start();

      // Failures are logged inside the method, so the start continues without the adapter.
      this.StartDataHubAdapter();

      // Cleanup temporary databasetable for hosttransfer logs
      sysEnv.DB.CleanUpDatabase("TE", sysEnv.teKeepDays);
      // Expired TE rows (teKeepDays) and LOG rows (logDBKeepDays) are removed here, once per
      // start.
      sysEnv.DB.CleanUpDatabase("LOG", sysEnv.logDBKeepDays);

      sysEnv.DB.SetMachineName();
    }

    /// <summary>
    /// Starts a fresh listener thread on each call; both OnStart and the watchdog call it. The loop
    /// spins, logging on every pass, until the thread reports alive. The final check logs an error
    /// only if the thread has already ended by then.
    /// </summary>
    private void startHostListener()
    {
      ThreadStart startListenToHost = new ThreadStart(listenToHost);
      ThreadHostListener = new Thread(startListenToHost);
      ThreadHostListener.Name = "hostListener";
      ThreadHostListener.Start();
      while (!ThreadHostListener.IsAlive)
      { sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sIsStarting"), "HostListener"); }
      if (ThreadHostListener.IsAlive)
      { sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sStarted"), "HostListener"); }
      else
      {
        sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sStopped"), "HostListener läuft nicht.");
      }
    }

    /// <summary>
    /// Stops in a fixed order: timers first so no new handler starts, then the global stop flag,
    /// the sockets, the sub-task thread, the DataHub adapter, the SQL connection, and the logger
    /// last. Stopping the listener makes the blocked AcceptTcpClient fail, so the listener thread
    /// can leave its loop.
    /// </summary>
    protected override void OnStop()
    {
      // Disabling the timers before setting the stop flag keeps new ticks from starting work
      // during shutdown.
      this.WatchDogTimer.Enabled = false;
      this.GetOPModeTimer.Stop();
      this.SchedulerTimer.Enabled = false;

      // mark TService in Dienst
      TSEnvironment.stopTService = true;

      if (appReqClientSocket != null)
      { appReqClientSocket.Close(); }
      if (appReqTcpListener != null)
      { appReqTcpListener.Stop(); }

      // stop SubTaskHandler
      stopSubTaskHandler();

      // Logged while the SQL connection is still open.
      sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sTServiceStopping"), null);

      if (_DataHubAdapter != null)
      {
        _DataHubAdapter.Stop();
      }

      sysEnv.DB.SqlConnClose();
      TSEnvironment.databaseLog = false;      //Sonst hängt OnStop bei TService neu starten

      if (sysEnv.DB != null)
      {
        // The true flag is also passed to the startup and watchdog log calls. Here database
        // logging has just been switched off and the SQL connection closed.
        sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sTServiceStopped"), null, true);
      }

      // Disposed last, because every LogEvent above may still write through it.
      if (logger != null)
      {
        if (!logger.Disposed)
        { logger.Dispose(); }
      }

    }

    /// <summary>
    /// Accept loop that runs until stopTService is set. Each connection gets a TSAppReqHandler with
    /// a freshly resolved permission-profile service; the handler object is not kept here. A
    /// SocketException whose text contains WSACancelBlockingCall is ignored. Any other
    /// SocketException is rethrown to the outer catch, which logs it and ends the thread; the
    /// watchdog then restarts it. All other exceptions are logged and the loop continues.
    /// </summary>
    private void listenToHost()
    {
      try
      {
          while (TSEnvironment.stopTService == false)
          {
              // Lets the watchdog report when the loop last went round.
              lastListenRun = DateTime.Now;
              try
              {
                  sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sStarted"), "AppRequest bereit für neue Verbindung");

                  // on socket (connection) per client-request
                  appReqClientSocket = appReqTcpListener.AcceptTcpClient();

                  sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sDebug"), "neues AppRequest TCPClient erzeugt.");

                  IBerechtigungsprofilService berechtigungsprofilService = UnityConfig.GetConfiguredContainer().Resolve<IBerechtigungsprofilService>();
                  new TSAppReqHandler(appReqClientSocket, logger, sysEnv, berechtigungsprofilService);
              }
              // Windows Sockets v1.1 (WSACancelBlockingCall) causes: A blocking operation was interrupted by a call to WSACancelBlockingCall
              // in such a case do nothing - continue listening
              catch (SocketException e)
              {
                  // A rethrow from inside a catch skips the sibling catch below and reaches the
                  // outer catch, which ends the thread.
                  if (e.ToString().IndexOf("WSACancelBlockingCall") < 0)
                  { throw e; }
              }
              catch (Exception e)
              {
                  sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sException"), e.ToString());
              }
          }
      }
      catch (Exception e)
      {
          sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"), e.ToString(), true);
          EventLog.WriteEntry("TService", "ListenToHost: " + e.ToString(), EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// The handler object is created only on the first call, and later calls reset its stop flag
    /// and run it on a new thread. Called from OnStart and from the watchdog. Same
    /// spin-wait-until-alive pattern as startHostListener.
    /// </summary>
    private void startSubTaskHandler()
    {
      if (subTaskHandler == null) { subTaskHandler = new TSSubTaskHandler(logger, sysEnv); }
      subTaskHandler.stop = false;

      ThreadStart startthreadSubTaskHandler = new ThreadStart(subTaskHandler.Run);
      ThreadSubTaskHandler = new Thread(startthreadSubTaskHandler);
      ThreadSubTaskHandler.Name = "SubTaskHandler";
      ThreadSubTaskHandler.Start();

      while (!ThreadSubTaskHandler.IsAlive)
      { sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sIsStarting"), "SubTaskHandler"); }
      if (ThreadSubTaskHandler.IsAlive)
      { sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sStarted"), "SubTaskHandler"); }
      else
      {
        sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sStopped"), "SubTaskHandler läuft nicht.");
      }
    }

    /// <summary>
    /// The global stopped flag is set first, so the watchdog no longer tries to restart the thread.
    /// Join waits without a timeout until Run returns, so the still-active branch is normally not
    /// reached.
    /// </summary>
    private void stopSubTaskHandler()
    {
      TSEnvironment.SubTaskHandlerStopped = true;
      if (subTaskHandler != null)
      {
        subTaskHandler.stop = true;
        ThreadSubTaskHandler.Join();

        if (ThreadSubTaskHandler.IsAlive)
        { sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sIsStopping"), "SubTaskHandler noch aktiv"); }
        else
        { sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sStopped"), "SubTaskHandler wurde angehalten"); }
      }
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can overlap; the
    /// interlocked flag lets only one run. While it runs the timer is stopped, and the next
    /// interval is derived from scheduler.Run's next due time. The finally block releases the flag
    /// and restarts the timer even after an exception. Everything else is swallowed.
    /// </summary>
    private void SchedulerTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      try
      {
        if (!TSEnvironment.stopTService)
        {

          // A thread's Name can be set only once. A pool thread first named by another handler
          // keeps that name here.
          if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "Scheduler"; }
          sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "SchedulerTimer_Elapsed Beginn SignalTime=" + e.SignalTime.ToString() + "; ManagedID=" + Thread.CurrentThread.ManagedThreadId);
          // CompareExchange returns the previous value: 0 means this call acquired the flag, and 1
          // means another run is in progress. Any other value lands in the third branch and is
          // treated as locked.
          int shouldBeZero = Interlocked.CompareExchange(ref syncPointScheduler, 1, 0);
          if (shouldBeZero == 0)
          {
            try
            {
              // Stopping the timer keeps further ticks from piling up while Run is busy.
              if (SchedulerTimer != null) { this.SchedulerTimer.Stop(); }

              string logText = $"SchedulerTimer_Elapsed wird ausgeführt.SignalTime='{e?.SignalTime}' ManagedID='{Thread.CurrentThread?.ManagedThreadId}'";
              sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), logText);

              DateTime nextRun;

              if (scheduler != null)
              { nextRun = scheduler.Run(); }
              else
              { nextRun = DateTime.Now.AddMilliseconds(2000); }

              // Ticks are 100 ns, so dividing by 10000 gives milliseconds. Examples: 250 ms ahead
              // becomes 1000, 5 s stays 5000, 10 minutes becomes 60000, and a due time already
              // past gives a negative value that becomes 1000.
              long nextInterval = (nextRun.Ticks - DateTime.Now.Ticks) / 10000;
              if (nextInterval > 60000) { nextInterval = 60000; }
              if (nextInterval < 1000) { nextInterval = 1000; }
              this.SchedulerTimer.Interval = nextInterval;

              // DirLogs clean up somethings (log*.xml, log*.txt, log*.csv)
              sysEnv.CleanUpLogDirs();
            }
            catch (Exception ex)
            {
              sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sException"), "Scheduler - " + ex.ToString());
            }
            finally
            {
              // Released before Start, so the next tick can acquire the flag.
              syncPointScheduler = 0;
              // start Timer
              this.SchedulerTimer.Start();
              sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "SchedulerTimer_Elapsed ausgeführt. nächster Start in " + this.SchedulerTimer.Interval + "ms. SignalTime=" + e.SignalTime.ToString() + "; ManagedID=" + Thread.CurrentThread.ManagedThreadId);
            }
          }
          else if (shouldBeZero == 1)
          {
            sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sNotExecuted"), "SchedulerTimer_Elapsed Ausführung übersprungen. Anderer Timer wird noch ausgeführt. SignalTime=" + e.SignalTime.ToString() + "; ManagedID=" + Thread.CurrentThread.ManagedThreadId);
          }
          else
          {
            sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sNotExecuted"), "SchedulerTimer_Elapsed Ausführung übersprungen. Ausführung gesperrt. SignalTime=" + e.SignalTime.ToString() + "; ManagedID=" + Thread.CurrentThread.ManagedThreadId);
          }
        }
      }
      catch
      {
        // noop
      }
    }

    /// <summary>
    /// Runs every 120 s. After claiming its flag it checks database reachability, scheduler
    /// activity, the sub-task thread, the op-mode timer and the listener thread, restarting
    /// whichever has stalled. Once stopTService is set, later ticks skip the whole body. The timer
    /// is stopped right after the claim attempt, even when the claim fails, and is always restarted
    /// in finally.
    /// </summary>
    private void WatchDogTimer_Tick(object sender, EventArgs e)
    {
      if (!TSEnvironment.stopTService)
      {
        int shouldBeZero = -1;
        try
        {
          if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "Watchdog"; }
          shouldBeZero = Interlocked.CompareExchange(ref syncPointWatchdog, 1, 0);
          this.WatchDogTimer.Stop();
          if (shouldBeZero == 0)
          {
            // check last successful database access
            if (((TSEnvironment.lastDBConn <= DateTime.Now.AddMinutes(-5)) && (TSDB.NUM_TRIES > TSDB.MAX_TRIES)))
            {
              string logText = "Watchdog: Letzter erfolgreicher Zugriff auf TService-Datenbank um " + TSEnvironment.lastDBConn + ". Datenbank vermutlich nicht mehr verfügbar.";
              EventLog.WriteEntry("TService", logText, EventLogEntryType.Warning);
              sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sError"), logText, true);
            }

            if (((TSEnvironment.lastDBConn <= DateTime.Now.AddMinutes(-30)) && (TSDB.NUM_TRIES > TSDB.MAX_TRIES)))
            {
              // try again
              if (sysEnv.DB.TryTSDBConnect(1))
              {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDebug"), "Datenbank konnte erfolgreich geöffnet werden. TService wird nicht angehalten.");
                EventLog.WriteEntry("TService", "Watchdog: Zugriff auf TService-Datenbank erfolgreich.", EventLogEntryType.Information);
              }
              else
              {
                TSEnvironment.stopTService = true;
                TSEnvironment.databaseLog = false;
                string logText = "Meldung Watchdog: Letzter erfolgreicher Zugriff auf TService-Datenbank um " + TSEnvironment.lastDBConn + ". Seitdem " + TSDB.NUM_TRIES + " fehlgeschlagene Versuche. Datenbank vermutlich nicht mehr verfügbar. TService wird beendet.";
                EventLog.WriteEntry("TService", logText, EventLogEntryType.Error);
                sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sTServiceStopping"), logText, true);
                this.Stop();
              }
            }
            else
            {
              sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDebug"), "WatchDog meldet: Letzter erfolgreicher Datenbankzugriff:" + TSEnvironment.lastDBConn, true);
            }

            // Older than three minutes counts as stalled. Forcing the flag to 0 lets the next tick
            // run even if an earlier handler never released it, and the timer restarts with the
            // initial 2-second delay.
            if ((TSEnvironment.lastCheckSchedulerJobs < DateTime.Now.AddMinutes(-3)))
            {
              syncPointScheduler = 0;
              this.SchedulerTimer.Interval = 2000D;
              this.SchedulerTimer.Start();
              sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sError"), "Scheduler zu lange inaktiv. WatchDog meldet: SchedulerJobs zuletzt gecheckt:" + TSEnvironment.lastCheckSchedulerJobs, true);
            }
            else
            {
              sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "WatchDog meldet: SchedulerJobs zuletzt gecheckt:" + TSEnvironment.lastCheckSchedulerJobs, true);
            }

            // Skipped after stopSubTaskHandler, so a deliberate stop is never undone here.
            if (!TSEnvironment.SubTaskHandlerStopped)
            {
              if (TSEnvironment.stopTService == false)
              {
                if (ThreadSubTaskHandler == null || !ThreadSubTaskHandler.IsAlive)
                {
                  sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sStopped"), "WatchDog meldet: ThreadSubTaskHandler inaktiv!", true);
                  startSubTaskHandler();
                }
                else
                {
                  sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sStarted"), "WatchDog: ThreadSubTaskHandler läuft. Letzter Start eines SubTasks: " + TSEnvironment.lastCheckSubTasksToRun, true);
                }
              }
            }

            // After three hours without an op-mode run the timer is forced back on with a one-hour
            // interval. Because 3600000 exceeds 30000, the op-mode handler keeps that interval, so
            // the job then runs hourly instead of every 30 minutes.
            if (TSEnvironment.lastCheckGetOpModeJob < DateTime.Now.AddHours(-3) 
              && TSEnvironment.stopTService == false)
            {
              syncPointGetOPMode = 0;
              this.GetOPModeTimer.Interval = 3600000D; //1 Stunde
              this.GetOPModeTimer.Start();
              sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sError"), "GetOpMode-Timer zu lange inaktiv. WatchDog meldet: GetOpMode zuletzt gecheckt:" + TSEnvironment.lastCheckGetOpModeJob, true);
            }
            else
            {
              sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDebug"), "WatchDog meldet: GetOpMode zuletzt gecheckt:" + TSEnvironment.lastCheckGetOpModeJob, true);
            }

            if (TSEnvironment.stopTService == false)
            {
              // A listener thread that ended after an unexpected socket error is restarted on the
              // same TcpListener.
              if (ThreadHostListener == null || !ThreadHostListener.IsAlive)
              {
                sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sStopped"), "WatchDog meldet: ThreadHostListener inaktiv!", true);
                startHostListener();
              }
              else
              {
                sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sStarted"), "WatchDog: ThreadHostListener läuft. Letzter Lauf: " + this.lastListenRun, true);
              }
            }
          }
          else if (shouldBeZero == 1)
          { sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sNotExecuted"), "WatchdogTimer_Tick Ausführung übersprungen. Anderer Timer wird noch ausgeführt", true); }
          else
          { sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sNotExecuted"), "WatchdogTimer_Tick Ausführung übersprungen. Ausführung gesperrt.", true); }
        }
        catch (Exception ex)
        {
          // The finally block below repeats this reset and restart, so both paths leave the flag
          // free and the timer running.
          if (shouldBeZero == 0) { syncPointWatchdog = 0; }
          this.WatchDogTimer.Start();
          sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sException"), "Watchdog - " + ex.ToString(), true);
        }
        finally
        {
          if (shouldBeZero == 0) { syncPointWatchdog = 0; }
          this.WatchDogTimer.Start();
          sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "WatchdogTimer_Tick Ausführung beendet.", true);
        }
      } //if (!TSEnvironment.stopTService)
    }

    /// <summary>
    /// The first tick comes 30 s after start. Each run inserts one low-priority GetOPModeFromDevice
    /// job with the given arguments and due now, then switches the timer to 30 minutes. Overlapping
    /// ticks are skipped through the interlocked flag. Every exception is logged, and the job
    /// insert's return value is not checked.
    /// </summary>
    private void GetOPModeTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      try
      {
        if (!TSEnvironment.stopTService)
        {
          if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "GetOPMode"; }
          int shouldBeZero = Interlocked.CompareExchange(ref syncPointGetOPMode, 1, 0);
          if (shouldBeZero == 0)
          {
            // Timer muss zur Sicherheit gestoppt werden sonst legt Job ggf noch einmal an
            this.GetOPModeTimer.Stop();
            try
            {
              // Bestimme OPMode der Terminals
              TSEnvironment.lastCheckGetOpModeJob = DateTime.Now;

              sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "GetOPModeTimer_Elapsed Beginn Sender=" + sender.ToString() + " Args=" + e.ToString() + "; SignalTime=" + e.SignalTime.ToString() + "; ManagedID=" + Thread.CurrentThread.ManagedThreadId);

              //neuen Job anlegen
              TSCurrentJobMaker jm = new TSCurrentJobMaker(logger, sysEnv);
              int ret = jm.Insert(sysEnv.nextLongID, "GetOPModeFromDevice", "DeviceID=0; Action=Automatic;", (int)TSPriorities.Low, 3600, DateTime.Now);
            }
            catch (Exception ex)
            {
              sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sException"), "GetOPModeTimer - " + ex.ToString());
            }
            finally
            {
              // The timer is restarted before the interval change. Setting Interval on a running
              // System.Timers.Timer resets its countdown, so the next run comes 30 minutes after
              // this point.
              syncPointGetOPMode = 0;
              this.GetOPModeTimer.Start();
              sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "GetOPModeTimer_Elapsed Ausführung beendet.");
              // Starte Timer wieder mit normalem Intervall                
              if (this.GetOPModeTimer.Interval <= 30000D)
              {
                this.GetOPModeTimer.Interval = 1800000D; //30 Minuten
              }

            }
          }
          else if (shouldBeZero == 1)
          { sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sNotExecuted"), "GetOPModeTimer_Elapsed Ausführung übersprungen. Anderer Timer wird noch ausgeführt"); }
          else
          { sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sNotExecuted"), "GetOPModeTimer_Elapsed Ausführung übersprungen. Ausführung gesperrt."); }
        }
      }
      catch (Exception ex)
      {
        sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"), ex.ToString());
      }
    }

    /// <summary>
    /// Runs OnStop and then OnStart with a single empty argument on the same instance.
    /// </summary>
    private void restart()
    {
      this.OnStop();
      string[] args = { "" };
      this.OnStart(args);
    }

    /// <summary>
    /// Reads two optional interval settings. A missing setting is passed as -1 and reported in the
    /// log. The adapter is then resolved from Unity and started with both values. A failure is
    /// logged; the field may already hold the resolved adapter if only Start threw.
    /// </summary>
    private void StartDataHubAdapter()
    {
      try
      {
        int avTes = -1;
        if (appSettings.Properties["DataHubSendTerminaleventIntervallSeconds"] == null)
        {
          sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDataHubConnector"), "DataHubSendTerminaleventIntervallSeconds nicht in Config gefunden");
        }
        else
        {
          avTes = appSettings.DataHubSendTerminaleventIntervallSeconds;
        }
        int avLt = -1;
        if (appSettings.Properties["DataHubSendLastPresenceIntervallSeconds"] == null)
        {
          sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDataHubConnector"), "DataHubSendLastPresenceIntervallSeconds nicht in Config gefunden");
        }
        else
        {
          avLt = appSettings.DataHubSendLastPresenceIntervallSeconds;
        }

        _DataHubAdapter = UnityConfig.GetConfiguredContainer().Resolve<IDataHubConnectorService>();
        _DataHubAdapter.Start(avTes, avLt);
      }
      catch (Exception ex)
      {
        sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), ex.ToString());
      }
    }
  }

}
