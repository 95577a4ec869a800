// The TService environment: settings copied from Properties.Settings, folders, the DB and its logger,
// the resource manager of the log headings, key/value parameter strings ("Key=Value; ...") and the device list of a job.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using global::TService;
using RENBETIX.TService.PersistenceLayer.Service;
using RENBETIX.TService.TerminalLayer.Models;
using RENBETIX.TService.TerminalLayer.Interfaces;
using RENBETIX.TService.TerminalLayer.Services;
using RENBETIX.TService.BusinessLayer.Interface;

namespace RENBETIX.TService.BusinessLayer.Service
{
    /// <summary>
    /// Static members (resource manager, DB logger, folders, connection string, stop flags, check
    /// timestamps, id counter) are shared by every instance. The instance members hold per-run
    /// settings and services. The static folder paths are written by instance and static
    /// initializers alike, so the last initializer to run decides them.
    /// </summary>
    public class TSEnvironment
    {
        /// <summary>
        /// Both enums span 0 to 2. The ITXPingType and ACXPingType settings below are plain ints,
        /// so a number outside that range is stored as it is and not rejected.
        /// </summary>
        public enum ITXPingTypeEnum { Standard = 0, Blocking = 1, NonBlocking = 2 }
        public enum ACXPingTypeEnum { Standard = 0, Blocking = 1, NonBlocking = 2 }

        /// <summary>
        /// Element type that getDevices puts into its untyped ArrayList, so callers cast each
        /// element back to DeviceEntry.
        /// </summary>
        public class DeviceEntry
        {
            public int DeviceID { get; set; }
            /// <summary>
            /// Holds default(TSTerminalProtocols) when the Protocol column is null or matches no
            /// member name (see getDevices).
            /// </summary>
            public TSTerminalProtocols Protocol { get; set; }
        }

        // ---- static part ----
        public static readonly ResourceManager ResMgr = new ResourceManager("RENBETIX.TService.Resources.TSResources", typeof(TSEnvironment).Assembly);
        /// <summary>
        /// Null until some instance calls InitializeDbLogger, which copies that instance's DB here.
        /// </summary>
        public static TSDB DbLogger { get; private set; }
        /// <summary>
        /// Runs during type initialization, so an exception from ReadConnectionString surfaces as a
        /// TypeInitializationException on every later use of TSEnvironment.
        /// </summary>
        public static string DataStorageConnectionString { get; set; } = global::RENBETIX.TService.TService.ReadConnectionString();
        /// <summary>
        /// Seconds, assigned to SqlCommand.CommandTimeout in getDevices.
        /// </summary>
        public static int SqlCommandTimeout { get; set; } = 30;
        /// <summary>
        /// Null until InitializeBaseDirPath runs. InitAppDir falls back to the current directory
        /// while both base paths are null.
        /// </summary>
        public static string BaseDirPath { get; private set; }
        public static string BaseDatDirPath { get; private set; }
        public static string LogDirPath { get; private set; }
        /// <summary>
        /// These flags are static, so every instance sees the same values. GetTSState reports
        /// stopTService as "Stopping" or "Running".
        /// </summary>
        public static bool databaseLog { get; set; } = true;
        public static bool stopTService { get; set; }
        public static bool SubTaskHandlerStopped { get; set; }
        public static bool IsEnabledSignZEProfil { get; set; } = true;
        /// <summary>
        /// Initialized to the moment the type is first used, and written by GetTSState in the
        /// sortable "s" format.
        /// </summary>
        public static DateTime lastDBConn { get; set; } = DateTime.Now;
        public static DateTime lastCheckSchedulerJobs { get; set; } = DateTime.Now;
        public static DateTime lastCheckSubTasksToRun { get; set; } = DateTime.Now;
        public static DateTime lastCheckGetOpModeJob { get; set; } = DateTime.Now;

        /// <summary>
        /// Last id handed out by nextLongID, read and written only through Interlocked so
        /// concurrent callers never receive the same value.
        /// </summary>
        private static long lastLongID;
        /// <summary>
        /// MinValue lets the first CleanUpLogDirs call run at once. After that, runs are at least
        /// an hour apart.
        /// </summary>
        private static DateTime lastLogCleanUp = DateTime.MinValue;

        // ---- instance part ----
        public TSDB DB { get; set; }
        public TSLogger logger { get; set; }
        public ITerminalService TerminalService { get; set; }
        public ITerminalAdapterFactoryService TerminalAdapterFactoryService { get; set; }
        public TSDeviceDataFactoryService DeviceDataFactoryService { get; set; }
        public Version tserviceVersion { get; set; }
        public Version itxdllVersion { get; set; }
        public Version acxdllVersion { get; set; }
        public Version dfcomVersion { get; set; }
        public Version LibTerminalAdapterVersion { get; set; }
        public string exportDirPath { get; set; }
        public string importDirPath { get; set; }
        public string storageMDFDirPath { get; set; }
        public string storageParaDirPath { get; set; }
        public string licenceDirPath { get; set; }
        public int maxIDCardsPerTerminal { get; set; }
        /// <summary>
        /// Retention periods in days. CleanUpLogDirs uses logTEKeepDays and logFileKeepDays,
        /// treating values below 1 as 1.
        /// </summary>
        public int logDBKeepDays { get; set; } = 30;
        public int logFileKeepDays { get; set; } = 60;
        public int logTEKeepDays { get; set; } = 30;
        public int teKeepDays { get; set; } = 365;
        public int deviceLogMode { get; set; }
        public int maxDBConnectTries { get; set; } = 3;
        public int maxSubTaskTrials { get; set; } = 3;
        public int delSubTaskTimeOutMinutes { get; set; } = 1440;
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int ITXTimeOutMilliSeconds { get; set; } = 5000;
        public int ACXTimeOutMilliSeconds { get; set; } = 5000;
        public int TTSTimeOutMilliSeconds { get; set; } = 5000;
        public int ITXTeleblockSize { get; set; }
        public int ACXSendReceiveRepeats { get; set; } = 3;
        public int OPModeValidityHours { get; set; } = 24;
        public int ITXPingType { get; set; }
        public int ACXPingType { get; set; }
        public string ITXDisableSendPresenceState { get; set; }
        public bool EnableExportFileTE { get; set; }
        public string ExportFilenameTEDateFormat { get; set; }
        public int IdCardsSubTaskCount { get; set; } = 10;
        public string DataHubServiceUrl { get; set; }
        public string DataHubAuthSecret { get; set; }
        public string ZKAuthSecret { get; set; }
        public string ZKServiceUrl { get; set; }
        public string IdentityManagementServiceConnectionUrl { get; set; }
        public string MobileAppSetupUrl { get; set; }

        /// <summary>A unique, increasing id (ticks of now, at least one above the last one handed out).</summary>
        public long nextLongID
        {
            // The getter reads the last id, proposes max(now, last + 1) and publishes it with
            // CompareExchange, looping if another thread changed lastLongID in between. Example:
            // now = 1000 ticks and last = 1000 give 1001; now = 1005 and last = 1001 give 1005.
            get
            {
                // now is taken once before the loop, so a retry only moves next past the competing
                // thread's value and never rereads the clock.
                long now = DateTime.Now.Ticks, last, next;
                do
                {
                    last = Interlocked.Read(ref lastLongID);
                    next = Math.Max(now, last + 1);
                } while (Interlocked.CompareExchange(ref lastLongID, next, last) != last);
                return next;
            }
        }

        /// <summary>The service folder: the parent of the bin folder holding TService.exe (else the exe folder).</summary>
        public void InitializeBaseDirPath()
        {
            // Location is that of the assembly containing TSEnvironment, which is the exe folder
            // when this code lives in TService.exe.
            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            DirectoryInfo di = new DirectoryInfo(exeDir);
            // Example: an assembly in ...\Svc\bin gives ...\Svc, while one in ...\Svc\app keeps
            // ...\Svc\app. A bin folder at the drive root has no parent and stays the base.
            BaseDirPath = di.Name.Equals("bin", StringComparison.OrdinalIgnoreCase) && di.Parent != null ? di.Parent.FullName : exeDir;
            // Fills only unset paths, so values already set by InitalizeBaseDatDirPath or
            // InitalizeLogDirPath survive. Those calls resolve relative paths against whatever
            // base is set at that moment, which makes the call order matter.
            if (BaseDatDirPath == null) BaseDatDirPath = BaseDirPath;
            if (LogDirPath == null) LogDirPath = Path.Combine(BaseDirPath, "log");
        }

        /// <summary>
        /// A relative path resolves against the current BaseDatDirPath (else BaseDirPath, else the
        /// current directory). Example: with BaseDatDirPath ...\Svc, "dat" becomes ...\Svc\dat.
        /// </summary>
        public static void InitalizeBaseDatDirPath(string path) { BaseDatDirPath = InitAppDir(path, true); }

        /// <summary>
        /// Relative log paths resolve against BaseDatDirPath, not BaseDirPath, when both are set.
        /// </summary>
        public static void InitalizeLogDirPath(string path) { LogDirPath = InitAppDir(path, true); }

        /// <summary>Full path of a folder (relative ones below the base data folder), created if asked.</summary>
        public static string InitAppDir(string path, bool create)
        {
            // A null or blank path becomes the base folder itself.
            if (string.IsNullOrWhiteSpace(path)) path = ".";
            if (!Path.IsPathRooted(path)) path = Path.Combine(BaseDatDirPath ?? BaseDirPath ?? Environment.CurrentDirectory, path);
            // GetFullPath normalizes "." and ".." segments, so "..\x" leaves the base folder.
            path = Path.GetFullPath(path);
            // CreateDirectory also creates any missing parent folders.
            if (create && !Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// DB must be set before this call, otherwise DbLogger becomes null. With several
        /// instances, the last caller wins.
        /// </summary>
        public void InitializeDbLogger() { DbLogger = this.DB; }

        /// <summary>Value of "key" in a parameter string "k1=v1; k2=v2;", "" when the key is absent (keys match ignoring case
        /// unless ignoreCase is false).</summary>
        public static string GetKeyValue(string key, string paraString, bool ignoreCase = true)
        {
            // The first matching pair wins. Example: GetKeyValue("deviceid", "DeviceID=3;
            // DeviceId=4") returns "3".
            foreach (KeyValuePair<string, string> kv in ParsePara(paraString))
            {
                if (string.Equals(kv.Key, key, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    return kv.Value;
            }
            // Returning "" rather than null lets callers compare with "" and call Split without a
            // null check.
            return "";
        }

        private static List<KeyValuePair<string, string>> ParsePara(string paraString)
        {
            var list = new List<KeyValuePair<string, string>>();
            // Null or empty input yields an empty list.
            if (string.IsNullOrEmpty(paraString)) return list;
            foreach (string part in paraString.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Parts without '=' or starting with '=' are skipped. "a=b=c" gives key "a" and
                // value "b=c", but a value can never contain ';'.
                if (eq <= 0) continue;
                string k = part.Substring(0, eq).Trim();
                // A key that is only whitespace, as in " =x", trims to empty and is dropped.
                if (k.Length > 0) list.Add(new KeyValuePair<string, string>(k, part.Substring(eq + 1).Trim()));
            }
            return list;
        }

        /// <summary>Update: the pairs of newPara replace or extend those of paraString. Delete: the keys of newPara are removed.</summary>
        public static string UpdateParaString(string paraString, string newPara, TSUpdateParaStringProcessingMode mode)
        {
            // Pair order is kept. Any mode other than Delete behaves as an update.
            var result = ParsePara(paraString);
            foreach (KeyValuePair<string, string> kv in ParsePara(newPara))
            {
                // Keys match ignoring case here, whatever GetKeyValue's ignoreCase. With duplicate
                // keys in paraString, only the first occurrence is replaced or removed.
                int i = result.FindIndex(p => p.Key.Equals(kv.Key, StringComparison.OrdinalIgnoreCase));
                if (mode == TSUpdateParaStringProcessingMode.Delete)
                {
                    if (i >= 0) result.RemoveAt(i);
                }
                else if (i >= 0) result[i] = kv;
                else result.Add(kv);
            }
            StringBuilder sb = new StringBuilder();
            // The output is normalized. Example: "a=1;b=2" updated with "b=3;c=4" gives "a=1; b=3;
            // c=4;". TrimEnd drops only the final space, and an empty result gives "".
            foreach (KeyValuePair<string, string> kv in result) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("; ");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Keys are tried in order, and a key that is present but unparsable falls through to the
        /// next one. Enum.TryParse ignores case and also accepts numbers, even undefined ones, as
        /// well as comma-separated name lists, which it ORs together.
        /// </summary>
        private static bool TryParseEnum<T>(string jobPara, string[] keys, out T value) where T : struct
        {
            foreach (string key in keys)
            {
                string s = GetKeyValue(key, jobPara);
                if (s != "" && Enum.TryParse(s, true, out value)) return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// SetIDCardToDeviceMode is consulted before SetIDCardMode, so the first wins when a job
        /// gives both.
        /// </summary>
        public static bool TryParseSetIDCardToDeviceModes(string jobPara, out TSSetIDCardToDeviceModes modes)
            => TryParseEnum(jobPara, new[] { "SetIDCardToDeviceMode", "SetIDCardMode" }, out modes);

        /// <summary>
        /// SetHardwareDefToDeviceActions is consulted before ActionSet.
        /// </summary>
        public static bool TryParseDeviceActionToSetHardwareDefToDeviceActions(string jobPara, out TSSetHardwareDefToDeviceActions actions)
            => TryParseEnum(jobPara, new[] { "SetHardwareDefToDeviceActions", "ActionSet" }, out actions);

        public static bool TryParseGetOPModeFromDeviceAction(string jobPara, out TSGetOPModeFromDeviceActions action)
            => TryParseEnum(jobPara, new[] { "GetOPModeFromDeviceActions" }, out action);

        public static bool TryParseGetTEFromDeviceAction(string jobPara, out TSGetTEFromDeviceActions action)
            => TryParseEnum(jobPara, new[] { "GetTEFromDeviceActions" }, out action);

        /// <summary>
        /// Devices of a job: "DeviceID=n" (a list "n,m" too) names them; DeviceID=0 or none means every enabled terminal,
        /// narrowed by "TGroupList=" (bit mask of terminal groups) when given.
        /// </summary>
        public ArrayList getDevices(string jobPara)
        {
            ArrayList devices = new ArrayList();
            List<int> ids = new List<int>();
            // The value is split on commas and spaces. Example: "DeviceID=3, 7" gives [3, 7].
            // Zero, negative and non-numeric entries are dropped, so "DeviceID=0" leaves the list
            // empty and selects every enabled terminal.
            foreach (string s in GetKeyValue("DeviceID", jobPara).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(s, out int id) && id > 0) ids.Add(id);
            }
            // A missing or unparsable TGroupList leaves 0, which means no group filter.
            long.TryParse(GetKeyValue("TGroupList", jobPara), out long tGroupList);

            using (SqlConnection conn = new SqlConnection(DataStorageConnectionString))
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandTimeout = SqlCommandTimeout;
                // Disabled terminals never appear, even when DeviceID names them.
                cmd.CommandText = "SELECT DeviceID, Protocol, TGroup FROM Terminals WHERE ISNULL(Disabled,0)=0 ORDER BY DeviceID";
                conn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        int id = Convert.ToInt32(r["DeviceID"]);
                        int tGroup = r["TGroup"] == DBNull.Value ? 0 : Convert.ToInt32(r["TGroup"]);
                        // Once ids are given, TGroupList is ignored.
                        if (ids.Count > 0 && !ids.Contains(id)) continue;
                        // Group g maps to bit g-1. Example: TGroupList=5 (bits 0 and 2) keeps
                        // groups 1 and 3. A null TGroup (read as 0) or one outside 1..63 is
                        // excluded whenever a mask is set.
                        if (ids.Count == 0 && tGroupList != 0 && (tGroup < 1 || tGroup > 63 || (tGroupList & (1L << (tGroup - 1))) == 0)) continue;
                        // A null or unknown protocol leaves default(TSTerminalProtocols) instead
                        // of failing the whole list.
                        Enum.TryParse((r["Protocol"] as string ?? "").Trim(), true, out TSTerminalProtocols protocol);
                        devices.Add(new DeviceEntry { DeviceID = id, Protocol = protocol });
                    }
                }
            }
            // Requested ids with no enabled row are simply absent from the result.
            return devices;
        }

        /// <summary>State of the service as "key=value;" pairs.</summary>
        public string GetTSState()
        {
            StringBuilder sb = new StringBuilder();
            // A null value appends nothing, so an unset version is written as "TServiceVersion=;".
            Action<string, object> add = (k, v) => sb.Append(k).Append('=').Append(v).Append(';');
            add("State", stopTService ? "Stopping" : "Running");
            add("MachineName", Environment.MachineName);
            add("TServiceVersion", tserviceVersion);
            add("ITXDllVersion", itxdllVersion);
            add("ACXDllVersion", acxdllVersion);
            add("DFComVersion", dfcomVersion);
            add("TerminalAdapterVersion", LibTerminalAdapterVersion);
            add("BaseDirPath", BaseDirPath);
            add("BaseDatDirPath", BaseDatDirPath);
            add("LogDirPath", LogDirPath);
            add("ExportDirPath", exportDirPath);
            add("ImportDirPath", importDirPath);
            add("LicenceDirPath", licenceDirPath);
            add("DatabaseLog", databaseLog);
            // Local time without an offset.
            add("LastDBConn", lastDBConn.ToString("s"));
            add("LastCheckSchedulerJobs", lastCheckSchedulerJobs.ToString("s"));
            add("LastCheckSubTasksToRun", lastCheckSubTasksToRun.ToString("s"));
            add("LastCheckGetOpModeJob", lastCheckGetOpModeJob.ToString("s"));
            add("SubTaskHandlerStopped", SubTaskHandlerStopped);
            add("DataHubServiceUrl", DataHubServiceUrl);
            return sb.ToString();
        }

        /// <summary>Writes a text file into the TService log folder.</summary>
        public void WriteFile(string fileName, string content)
        {
            // With LogDirPath null, "." plus "LOGTS" is relative and InitAppDir places it under
            // the base data folder. An existing file of the same name is overwritten.
            string dir = InitAppDir(Path.Combine(LogDirPath ?? ".", "LOGTS"), true);
            File.WriteAllText(Path.Combine(dir, fileName), content, Encoding.UTF8);
        }

        /// <summary>Deletes old log files (at most once an hour): LOGTE after logTEKeepDays, the others after logFileKeepDays.</summary>
        public void CleanUpLogDirs()
        {
            // The timestamp is set before the loop, so a run that fails part way is not retried
            // within the hour.
            if (LogDirPath == null || !Directory.Exists(LogDirPath) || lastLogCleanUp > DateTime.Now.AddHours(-1)) return;
            lastLogCleanUp = DateTime.Now;
            // Listing happens outside the try, so an error while enumerating folders leaves the
            // method.
            foreach (string file in Directory.GetFiles(LogDirPath, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext != ".log" && ext != ".xml" && ext != ".txt" && ext != ".csv") continue;
                // "LOGTE" anywhere in the path, folder or file name, selects the TE retention.
                int keepDays = file.IndexOf("LOGTE", StringComparison.OrdinalIgnoreCase) >= 0 ? logTEKeepDays : logFileKeepDays;
                try
                {
                    // Math.Max makes 0 or negative keep days delete files older than one day.
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-Math.Max(1, keepDays))) File.Delete(file);
                }
                catch (Exception e)
                {
                    // A failed delete is logged only when DB is set, and the loop goes on with the
                    // next file.
                    DB?.LogEvent(TSLogCategories.Exception | TSLogCategories.System, ResMgr.GetString("sDeleteFile"), file + " " + e.Message, true);
                }
            }
        }
    }
}
