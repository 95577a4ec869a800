// The application settings of the TService (values in TService.exe.config, section applicationSettings).
using System.Configuration;

namespace RENBETIX.TService.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one instance so that reads of its settings from several threads
        /// are serialized; every caller goes through this Default object.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Each property is application-scoped, so it is read-only at run time. Its value comes
        /// from applicationSettings in the config, or, where the key is absent, from the
        /// DefaultSettingValue string converted to the property type (e.g. "30" becomes the int
        /// 30).
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue(".")]
        public string baseDatDirPath => (string)this["baseDatDirPath"];
        [ApplicationScopedSetting, DefaultSettingValue("log")]
        public string logDirPath => (string)this["logDirPath"];
        [ApplicationScopedSetting, DefaultSettingValue("export")]
        public string exportDirPath => (string)this["exportDirPath"];
        [ApplicationScopedSetting, DefaultSettingValue("import")]
        public string importDirPath => (string)this["importDirPath"];
        [ApplicationScopedSetting, DefaultSettingValue("storage/mdf")]
        public string storageMDFDirPath => (string)this["storageMDFDirPath"];
        [ApplicationScopedSetting, DefaultSettingValue("storage/para")]
        public string storageParaDirPath => (string)this["storageParaDirPath"];
        [ApplicationScopedSetting, DefaultSettingValue("30")]
        public int sqlCommandTimeout => (int)this["sqlCommandTimeout"];
        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int maxIDCardsPerTerminal => (int)this["maxIDCardsPerTerminal"];
        [ApplicationScopedSetting, DefaultSettingValue("30")]
        public int logFileKeepDays => (int)this["logFileKeepDays"];
        [ApplicationScopedSetting, DefaultSettingValue("30")]
        public int logTEKeepDays => (int)this["logTEKeepDays"];
        [ApplicationScopedSetting, DefaultSettingValue("365")]
        public int teKeepDays => (int)this["teKeepDays"];
        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int deviceLogMode => (int)this["deviceLogMode"];
        [ApplicationScopedSetting, DefaultSettingValue("3")]
        public int maxDBConnectTries => (int)this["maxDBConnectTries"];
        [ApplicationScopedSetting, DefaultSettingValue("3")]
        public int maxSubTaskTrials => (int)this["maxSubTaskTrials"];
        /// <summary>
        /// The default of 1440 minutes amounts to 24 hours.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("1440")]
        public int delSubTaskTimeOutMinutes => (int)this["delSubTaskTimeOutMinutes"];
        /// <summary>
        /// The ITX, ACX and TTS timeouts each default to 5000 milliseconds, i.e. 5 seconds.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int ITXTimeOutMilliSeconds => (int)this["ITXTimeOutMilliSeconds"];
        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int ACXTimeOutMilliSeconds => (int)this["ACXTimeOutMilliSeconds"];
        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int TTSTimeOutMilliSeconds => (int)this["TTSTimeOutMilliSeconds"];
        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int ITXTeleblockSize => (int)this["ITXTeleblockSize"];
        [ApplicationScopedSetting, DefaultSettingValue("3")]
        public int ACXSendReceiveRepeats => (int)this["ACXSendReceiveRepeats"];
        /// <summary>
        /// Counted in hours; the default of 24 is one day.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("24")]
        public int OPModeValidityHours => (int)this["OPModeValidityHours"];
        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int ITXPingType => (int)this["ITXPingType"];
        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int ACXPingType => (int)this["ACXPingType"];
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string ITXDisableSendPresenceState => (string)this["ITXDisableSendPresenceState"];
        /// <summary>
        /// Boolean settings take their default as the text "False" or "True", which the settings
        /// base parses into a bool.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool EnableExportFileTE => (bool)this["EnableExportFileTE"];
        /// <summary>
        /// A .NET custom date format. With the default, a timestamp is written as 14 digits with no
        /// separators: four for the year and two each for month, day, hour, minute and second.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("yyyyMMddHHmmss")]
        public string ExportFilenameTEDateFormat => (string)this["ExportFilenameTEDateFormat"];
        [ApplicationScopedSetting, DefaultSettingValue("10")]
        public int IdCardsSubTaskCount => (int)this["IdCardsSubTaskCount"];
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string DataHubServiceUrl => (string)this["DataHubServiceUrl"];
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string DataHubAuthSecret => (string)this["DataHubAuthSecret"];
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string ZKAuthSecret => (string)this["ZKAuthSecret"];
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string ZKServiceUrl => (string)this["ZKServiceUrl"];
        /// <summary>
        /// Unlike the other service addresses, this one defaults to a concrete address on the local
        /// loopback interface, port 5102, so it applies even when the config leaves it out.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:5102/")]
        public string IdentityManagementServiceConnectionUrl => (string)this["IdentityManagementServiceConnectionUrl"];
        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool EnabledSignZEProfil => (bool)this["EnabledSignZEProfil"];
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string MobileAppSetupUrl => (string)this["MobileAppSetupUrl"];
        /// <summary>
        /// Typed as a string although the default consists of digits, so the value is read as text
        /// and never converted to a number.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("62431")]
        public string logFilter => (string)this["logFilter"];
        [ApplicationScopedSetting, DefaultSettingValue("1")]
        public int databaseLog => (int)this["databaseLog"];
        [ApplicationScopedSetting, DefaultSettingValue("14321")]
        public int servicePort => (int)this["servicePort"];
        /// <summary>
        /// Both DataHub send intervals default to -1 seconds unless the config sets them.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("-1")]
        public int DataHubSendTerminaleventIntervallSeconds => (int)this["DataHubSendTerminaleventIntervallSeconds"];
        [ApplicationScopedSetting, DefaultSettingValue("-1")]
        public int DataHubSendLastPresenceIntervallSeconds => (int)this["DataHubSendLastPresenceIntervallSeconds"];
        /// <summary>
        /// The two token settings default to fixed dotted names rather than to an empty string.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("Authentication.Service.v1")]
        public string AuthenticationServiceServiceToken => (string)this["AuthenticationServiceServiceToken"];
        [ApplicationScopedSetting, DefaultSettingValue("DataHub.Default.Category")]
        public string DataHubServiceCategoryToken => (string)this["DataHubServiceCategoryToken"];
    }
}
