/*
 * Abstract base for one terminal connection: it holds a device's connection settings and persisted
 * health fields, and runs the shared flows that subclasses extend by overriding hooks such as
 * Get1TE, Send1IDCard, ConfirmTE and DeleteTEFromDevice. Card sending reads cards through the
 * device data layer, builds telegrams with the datagrammer and records each success in
 * IDCardSetStates. Event reading loops Get1TE, logs and parses each event, inserts it into TE,
 * confirms it and updates presence. State fields round-trip through a TerminalStateModel for
 * TerminalService and are written back by SaveTerminalState, which most flows call after changing
 * them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Security;
using System.Net.NetworkInformation;
using RENBETIX.TService.Licence;
using System.Globalization;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.BusinessLayer.Helper;
using Unity.Microsoft.DependencyInjection;
using RENBETIX.TService.BusinessLayer.Interface;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    /// <summary>
    /// One instance per configured device; concrete subclasses supply the protocol by overriding
    /// the virtual hooks, while this class keeps the database bookkeeping, log files and state
    /// persistence. Most public operations throw once Disposed is set.
    /// </summary>
    public abstract class TSTerminal : IDisposable
    {
        /// <summary>
        /// Key of this device's TerminalStates row and of every per-device query and log entry;
        /// TerminalStateModelToTerminalState refuses to copy a model whose DeviceId differs from
        /// it.
        /// </summary>
        public int DeviceID;
        public DateTime CreateTime = DateTime.Now;
        /// <summary>
        /// Set at the end of Dispose(bool) and checked at the start of the send, read and state
        /// methods, which throw an exception when it is true.
        /// </summary>
        public bool Disposed = false;

        protected string protocolType;
        protected string deviceType;
        protected string description;
        protected int tGroup;
        protected int connectionType;
        protected string dllPath = "";
        protected string ipAdress = "localhost";
        protected int ipPort = 10001;
        protected int comPort = 1;
        protected string serialPortPara = "9600,n,8,1";
        protected string connectionPara = "";
        protected string modemConnectString = "";
        protected int connectionHandle = -1;
        protected int deviceAdress = 0;
        protected bool parity = false;
        protected int baud = 9600;
        protected int dataBits = 8;
        protected int stopBits = 1;
        protected int deviceLogMode = -1;
        protected int globalTimeZoneOffSet;
        /// <summary>
        /// Only exposed through Connected here; the base Connect and DisConnect leave it unchanged.
        /// </summary>
        protected bool connected = false;
        /// <summary>
        /// Starts true; LogTerminalConnectionQuality clears it when the quality moves by two points
        /// or more and sets it again once that change has been logged.
        /// </summary>
        protected bool logged = true;
        protected TSSummerTimeChangeModes summerTimeChangeMode = TSSummerTimeChangeModes.MarchToOct;
        /// <summary>
        /// Text form of the last received telegram; GetTE2DB writes and parses it when InByteBuffer
        /// is null, and SetTerminalState passes it to TerminalService.ComputeTerminalState.
        /// </summary>
        protected string inBuffer = "";
        /// <summary>
        /// Byte form of the last received telegram; when not null GetTE2DB prefers it over inBuffer
        /// for the raw log file and for the text stored with unparsed events.
        /// </summary>
        protected byte[] inByteBuffer;
        protected string outBuffer = "";
        /// <summary>
        /// Stored as a decimal column in TerminalStates, hence the (Int64)(decimal) casts when it
        /// is read back; ConnectLevel tests its two lowest bits.
        /// </summary>
        protected Int64 connStates; // zuletzt gemeldeter Status der Verbindungsüberwachung
        protected Int64 connTests;  // Anzahl Verbindungstests
        /// <summary>
        /// Current connection quality, recomputed by TerminalService from the state model on every
        /// SetTerminalState and on GetTerminalState.
        /// </summary>
        protected Int64 connQoSPercent;
        /// <summary>
        /// Quality value that was last logged (or loaded from the database, defaulting to 100);
        /// LogTerminalConnectionQuality compares against it to decide whether to log.
        /// </summary>
        protected Int64 preConnQoSPercent;
        protected TSUpdateEffectModes updEffectMode;
        /// <summary>
        /// Protocol-specific telegram builder and parser; its TE property holds the event most
        /// recently parsed, which SaveTE2DB and GetTE2DBSavePresence fall back on.
        /// </summary>
        protected TSDatagrammer datagrammer;
        protected TSDeviceData _DeviceData;
        protected TSLogger _Logger;
        protected TSEnvironment _SysEnv;
        /// <summary>
        /// Set only by CheckLicence or by copying back a state model; while false, GetTE2DB stores
        /// events unparsed, reads at most one successful event and writes a NOLICENCE marker row.
        /// </summary>
        protected bool isLicensed = false;

        /// <summary>
        /// 01.01.2000 serves as the "never happened" value for all timestamp fields and is restored
        /// whenever the matching database column is null.
        /// </summary>
        protected DateTime connLastOk = System.DateTime.Parse("01.01.2000");
        protected DateTime connLastErr = System.DateTime.Parse("01.01.2000");
        protected string lastErrorMessage = "";
        protected DateTime teGetLastCompleteOk = System.DateTime.Parse("01.01.2000");
        protected string opMode = "";
        protected DateTime lastGetOpModeOk = System.DateTime.Parse("01.01.2000");
        protected string serialNumber = "00.000000";
        /// <summary>
        /// Serial number read from the device; CheckTerminalLicence compares licence serial numbers
        /// against it, and SaveTerminalState persists it.
        /// </summary>
        protected string serialNumberOpMode = "00.000000";
        protected string firmwareVersion = "";
        protected Version firmware = new Version();
        protected DateTime HWDefLastCompleteOk = System.DateTime.Parse("01.01.2000");
        protected DateTime SetTimeLastCompleteOk = System.DateTime.Parse("01.01.2000");
        protected DateTime ResetLastCompleteOk = System.DateTime.Parse("01.01.2000");
        protected DateTime syncLastOk = System.DateTime.Parse("01.01.2000");

        /// <summary>
        /// Only the default; GetTE2DB builds the hourly LOGTE file name with this extension before
        /// writing any raw telegram.
        /// </summary>
        protected string logTEExtension = ".TXT";  // Extension des TE-Logfiles. Bei den meisten Devices .TXT; bei DFC .BIN

        protected int cardCodeLen = 22;
        protected DateTime lastTermBoot = System.DateTime.Parse("01.01.2000");
        protected DateTime lastRamInit = System.DateTime.Parse("01.01.2000");

        /// <summary>
        /// Time zone of the machine running the service, captured once for all instances and used
        /// for daylight-saving checks in ComputeDeviceTime.
        /// </summary>
        private static TimeZone localZone = TimeZone.CurrentTimeZone;

        /// <summary>
        /// Bit flags whose names, lower-cased, become the prefix of the sent-data log file names in
        /// LogSentData, so one value can mark several files for truncation at once.
        /// </summary>
        [Flags]
        public enum EnumSendLogFilenameType
        {
            Base = 1, State = 2, Settime = 4, Reset = 8,
            IDCards = 16, AccountInfo = 32, Access = 64,
            Xml = 128,
        }

        /// <summary>
        /// Pending "truncate before next write" requests per log file; DelBaseLogFile and
        /// DelStateLogFile set bits and LogSentData clears each bit once it has recreated that
        /// file.
        /// </summary>
        protected EnumSendLogFilenameType logSentDataRequestDelete;
        protected TSRtsMode rtsMode;
        protected enum logwriteMode { Create, Append }
        protected int lockWriteMode;
        /// <summary>
        /// When greater than zero, SendIDCardsFromDB sends every card a second time as a PIN
        /// telegram.
        /// </summary>
        protected int pinLen = 0;
        protected TSPINModes pinMode;

        // ####################################### Public-Eigenschaften ################################
        public string ProtocolType
        {
            get { return (protocolType); }
        }

        public string DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }

        public bool Connected
        {
            get { return (connected); }
        }

        public string InBuffer
        {
            get { return (inBuffer); }
        }

        public byte[] InByteBuffer
        {
            get { return (inByteBuffer); }
        }

        public string OutBuffer
        {
            get { return (outBuffer); }
            set { outBuffer = value; }
        }

        public TSUpdateEffectModes UpdEffectMode
        {
            get { return updEffectMode; }
            set { updEffectMode = value; }
        }

        public Int64 ConnQoSPercent
        {
            get { return (connQoSPercent); }
        }

        public TSDeviceData DeviceData
        {
            get { return (_DeviceData); }
        }

        public TSLogger Logger
        {
            get { return (_Logger); }
        }

        public bool IsLicensed
        {
            get { return (isLicensed); }
        }

        public TSEnvironment SysEnv
        {
            get { return (_SysEnv); }
        }

        public DateTime LastGetOpModeOk
        {
            get { return lastGetOpModeOk; }
        }

        public string SerialNumber
        {
            get { return serialNumber; }
        }

        public string SerialNumberOpMode
        {
            get { return serialNumberOpMode; }
        }

        public DateTime SyncLastOk
        {
            get { return (syncLastOk); }
        }

        public TSRtsMode RtsMode { get { return rtsMode; } set { rtsMode = value; } }

        public int LockWriteMode { get { return lockWriteMode; } }

        // ################################# Ende Public-Eigenschaften ################################s

        public void Dispose()
        {
            // Runs the full clean-up and stops the finalizer from running it again.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnects and saves the terminal state even when called with disposing false; the data
        /// set and datagrammer are released only when disposing is true. A second call logs an
        /// error instead of repeating the clean-up.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                DisConnect();

                SaveTerminalState();

                // The check is on _Logger but the entry goes through _SysEnv.DB, so the debug
                // entry is skipped whenever no logger was assigned.
                if (_Logger != null) _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                    "Objekt disposed");

                if (disposing)
                {
                    if (DeviceData != null)
                    {
                        DeviceData.DeviceDataSet.Clear();
                        DeviceData.DeviceDataSet.Dispose();
                    }
                    if (datagrammer != null) datagrammer.Dispose();
                }
            }
            else
            {
                if (_Logger != null)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                        "TSTerminal.Dispose für das selbe Objekt mehrmals gerufen. DeviceID=" + DeviceID.ToString(), DeviceID, protocolType);
                }
            }

            // Set in both branches, so after the first call every later call takes the "already
            // disposed" path.
            Disposed = true;
        }

        public virtual void Connect() { }

        public virtual void DisConnect() { }

        /// <summary>
        /// Order matters: the licence file is read first, the result is stored in isLicensed, and
        /// SaveTerminalState then writes the new flag into TerminalStates.
        /// </summary>
        public void CheckLicence()
        {
            TSLicence terminalLicence = GetLicence();

            isLicensed = CheckTerminalLicence(terminalLicence);

            SaveTerminalState();
        }

        /// <summary>
        /// Hands clean-up for an unlicensed terminal to the device data layer; does nothing when no
        /// device data is attached.
        /// </summary>
        public virtual void DeleteNoLicence()
        {
            if (_DeviceData != null) 
                _DeviceData.DeleteNoLicenceTE();
        }

        /// <summary>
        /// Reorders the dot-separated firmware string into a Version; any parse failure (too few
        /// parts, non-numeric parts) is swallowed and the empty Version 0.0 is returned, as it is
        /// for null or empty input.
        /// </summary>
        public static Version ConvertFirmwareVersion(string sVersion)
        {
            Version fwVersion = new Version();

            try
            {
                if (!String.IsNullOrEmpty(sVersion))
                {
                    // Firmware V<Main>.<Sub2>.<Sub1>.<Build>
                    // notwendige Umstellung Version(Integer, Integer, Integer)
                    // siehe auch Lizenzprüfung in TSADC und TSACX

                    string[] fwPara = sVersion.Split('.');
                    fwVersion = new Version(Convert.ToInt32(fwPara[1]),
                                            Convert.ToInt32(fwPara[3]),
                                            Convert.ToInt32(fwPara[2])
                                           );
                }
            }
            catch { }

            return (fwVersion);
        }

        // SyncData: Datenabgleich mit dem Terminal durchführen
        public virtual bool SyncData(string cmds, List<global::TService.TSFile> files, ref List<global::TService.TSFile> retFiles, ref string mess, ref string retErrMess)
        {
            // Default for devices without a sync protocol: returns true with an empty file list
            // and a "not implemented" message.
            retFiles = new List<global::TService.TSFile>();
            mess = "TS: Funktion nicht implementiert.";
            retErrMess = String.Empty;

            return true;
        }

        [Obsolete("SetToDevice verwenden")]
        public virtual TSSetToDeviceResult SetHardwareDefToDevice(TSSetHardwareDefToDeviceActions action)
        { return (TSSetToDeviceResult.Ok); }

        //Konfiguration zum Terminal senden

        public virtual TSSetToDeviceResult SetToDevice(int action, string dataToSend)
        {
            // Base implementation reports Error so callers see that the device type offers no
            // configuration upload.
            return TSSetToDeviceResult.Error;
        }

        /// <summary>
        /// Logs that setting the time is not supported but still returns Ok, so scheduled
        /// time-setting does not count as a failure on such devices.
        /// </summary>
        public virtual TSSetToDeviceResult SetTimeToDevice()
        {
            TSSetToDeviceResult res = TSSetToDeviceResult.Ok;

            _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
                "Zeitstellen für diesen Terminaltyp nicht unterstützt.", DeviceID, ProtocolType);

            return res;
        }

        /// <summary>
        /// Sends every card selected by the where clause: each row becomes a card-code telegram
        /// and, when pinLen is positive, also a PIN telegram, each passed to sendAndUpdate1IDCard.
        /// Failures are counted, and any count above zero turns the result into Error even if the
        /// last card succeeded.
        /// </summary>
        public virtual TSSetToDeviceResult SendIDCardsFromDB(string whereIDCardsClausel)
        {
            if (Disposed)
            {
                throw (new Exception("TSTerminal-Objekt disposed. Methode nicht ausführbar."));
            }

            TSSetToDeviceResult res = TSSetToDeviceResult.Ok;
            int errors = 0;

            Stopwatch timerAll = new Stopwatch();
            timerAll.Start();

            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Beginn SQL-Where: " + whereIDCardsClausel, DeviceID, ProtocolType);


            // Device data must be built before BuildIDCards, which reads from it.
            _DeviceData.BuildDeviceData();

            DataSet dsIDCards = _DeviceData.BuildIDCards(whereIDCardsClausel);
            // A missing IDCards table is treated as one error, so the method returns Error without
            // sending anything.
            if (dsIDCards.Tables["IDCards"] != null)
            {
                if (dsIDCards.Tables["IDCards"].Rows.Count > 0)
                {

                    foreach (DataRow drIDCards in dsIDCards.Tables["IDCards"].Rows)
                    {
                        Stopwatch timerCode = new Stopwatch();
                        timerCode.Start();

                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Beginn Cardcode verarbeiten.");

                        string cardCode;
                        // cardCode is an out value; an empty code means the row could not be
                        // turned into a telegram and the card is counted as an error without being
                        // sent.
                        string cardTele = datagrammer.BuildCard(drIDCards, firmwareVersion, Teletype.CardWithCardcode, out cardCode);
                        if (String.IsNullOrEmpty(cardCode))
                        {
                            errors++;
                            res = TSSetToDeviceResult.Error;

                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                "Cardcode leer. Ausweis nicht gesendet.", DeviceID, ProtocolType, res.ToString(), 0);
                        }
                        else
                        {
                            DateTime lastTSUpdate = Convert.ToDateTime(drIDCards["LastTSUpdate"]);
                            // res holds only the latest card's outcome; the errors counter carries
                            // earlier failures to the final check.
                            res = sendAndUpdate1IDCard(cardCode, cardTele, lastTSUpdate, ref errors);

                            // The PIN pass overwrites res, so for PIN devices the abort check
                            // below looks at the PIN telegram's result.
                            if (pinLen > 0)
                            {
                                //  IDCardSetStates-Eintrag mit dem Pin anlegen 
                                //  (und das Senden kommt darauf gleich auch dran)

                                cardTele = datagrammer.BuildCard(drIDCards, firmwareVersion, Teletype.CardWithPin, out cardCode);
                                if (string.IsNullOrWhiteSpace(cardCode))
                                {
                                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                        "Ausweis als Pincode. Pin leer. Ausweis nicht gesendet.", DeviceID, ProtocolType, res.ToString(), 0);

                                    timerCode.Stop();
                                    _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Ende Cardcode verarbeiten.", 0, null, null, timerCode.ElapsedMilliseconds);
                                    // An empty PIN skips the card entirely, including the ACX/ITX
                                    // abort check below.
                                    continue;
                                }
                                else
                                {
                                    // The IDCardSetStates row for the PIN code must exist before
                                    // sending, because sendAndUpdate1IDCard updates that row by
                                    // card code and device.
                                    DeviceData.IdCardSetStatesInsert(cardCode, lastTSUpdate);

                                    res = sendAndUpdate1IDCard(cardCode, cardTele, lastTSUpdate, ref errors);
                                    if (res == TSSetToDeviceResult.Ok)
                                    {
                                        // merke dir welcher Ausweis hier mit 6-Stelliger-PIN
                                        // gesendet wurde. Im Terminal kann man ihn mit der
                                        // PIN wie in der IdentMedium-Map beschrieben adressieren
                                        // so funzt es auch MA Profile-"Anweisung können". 
                                        // Das ist aber nicht die Card-Anweisungszeitstempel-Pin-Kopplung.
                                        _DeviceData.SyncPinIdCardSetStates(cardCode);
                                    }
                                }
                            }

                            timerCode.Stop();
                            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Ende Cardcode verarbeiten.", 0, null, null, timerCode.ElapsedMilliseconds);

                            // For ACX and ITX one unanswered card ends the whole run, since the
                            // remaining cards would fail the same way.
                            if ((protocolType.Equals("ACX")) || (protocolType.Equals("ITX")))
                            {
                                if (res == TSSetToDeviceResult.Error)
                                {
                                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Karten senden vorzeitig abgebrochen. Terminal antwortet nicht.", DeviceID, ProtocolType, res.ToString(), 0);
                                    break;
                                }
                            }
                        }
                    }

                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Keine Karten zum Senden", DeviceID, ProtocolType);

                    // With nothing to send, the set states matching the clause are reset through
                    // the device data layer.
                    DeviceData.ResetIDCardSetStates(whereIDCardsClausel);
                }
            }
            else
            {
                errors = 1;
            }

            // Any counted error forces Error; for example two failed cards out of ten return Error
            // even if the last card was Ok.
            if (errors > 0)
            {
                res = TSSetToDeviceResult.Error;
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                    "Beim Kartensenden sind " + errors.ToString() + " Fehler aufgetreten. SQL-Where: " + whereIDCardsClausel, DeviceID, ProtocolType);
            }


            timerAll.Stop();
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                "Ende SQL-Where: " + whereIDCardsClausel, DeviceID, ProtocolType, null, timerAll.ElapsedMilliseconds);
            return (res);
        }

        /// <summary>
        /// Sends telegrams already formatted as text; the card code of each is derived from the
        /// telegram, and fileDate is recorded as its last-update time in IDCardSetStates.
        /// </summary>
        public virtual TSSetToDeviceResult SendIDCardsFromASCIIBuffer(string asciiTeleBuffer, DateTime fileDate)
        {
            if (Disposed)
            {
                throw (new Exception("TSTerminal-Objekt disposed. Methode nicht ausführbar."));
            }

            TSSetToDeviceResult res = TSSetToDeviceResult.Ok;
            int errors = 0;

            _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                       "SendIDCardsFromASCIIBuffer(" + asciiTeleBuffer + ")", DeviceID, ProtocolType);

            char[] cSplit = { '°' };
            // Telegrams are separated by '°' and empty pieces are dropped, so "A°B°" yields the
            // two telegrams "A" and "B".
            string[] buf = asciiTeleBuffer.Split(cSplit, StringSplitOptions.RemoveEmptyEntries);
            foreach (string bufElem in buf)
            {
                string cardCode = _DeviceData.GetCardCodeFromIDCardTele(bufElem);

                res = sendAndUpdate1IDCard(cardCode, bufElem, fileDate, ref errors);

                // Only ACX stops at the first failed card here; other protocols keep sending and
                // just count errors.
                if (protocolType.Equals("ACX"))
                {
                    if (res == TSSetToDeviceResult.Error)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                "Karten senden vorzeitig abgebrochen. Steuerung antwortet nicht. TelegrammBuffer: " + asciiTeleBuffer, DeviceID, ProtocolType);
                        break;
                    }
                }
            }

            // An input that splits into no telegrams counts as one error, so the method reports
            // Error.
            if (buf.Length == 0)
            {
                errors = 1;
            }


            if (errors > 0)
            {
                res = TSSetToDeviceResult.Error;
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                        "Beim Kartensenden sind " + errors.ToString() + " Fehler aufgetreten. TelegrammBuffer: " + asciiTeleBuffer, DeviceID, ProtocolType);
            }


            return (res);

        }

        // GetTE2DB: Terminalereignisse vom Terminal holen
        public TSGetTEResult GetTE2DB()
        {
            return GetTE2DB(false);
        }

        /// <summary>
        /// Reads events until Get1TE reports end of buffer, four errors have accumulated, or the
        /// deadline passes (the deadline is ignored when forceGet is true). Each event is written
        /// to the hourly raw log and optional export file, parsed, inserted into TE, confirmed to
        /// the device and applied to presence. Events are deleted from the device only if at least
        /// one was stored and none failed to store.
        /// </summary>
        public virtual TSGetTEResult GetTE2DB(bool forceGet)
        {
            if (Disposed)
            {
                throw (new Exception("TSTerminal-Objekt disposed. Methode nicht ausführbar."));
            }

            Int64 startTicks = DateTime.Now.Ticks;
            // Deadline in ticks; the loop below stops at it unless forceGet is set.
            Int64 killDeadLine = startTicks + 300000000L; // Minimum 30 Sekunden GetTE-Zeit; bei Bedarf länger

            int telParseGood = 0;
            int telParseError = 0;
            int totalErrors = 0;
            int parseErrors = 0;

            bool parse1Error = false;

            string rd = "";

            string TEToLog = string.Empty;

            TSGetTEResult res = TSGetTEResult.Error;
            TSSetToDeviceResult setResult;

            StreamWriter sw = null;
            FileStream fwb = null;
            StreamWriter swTeExport = null;

            // Loginformation anlegen
            DateTime FileDT = DateTime.Now;
            // One raw log file per protocol, device and hour, for example ACX00042-yyMMddHH.TXT
            // for device 42; later reads in the same hour append to it.
            string ReadLogFilePath = TSEnvironment.LogDirPath + @"\" + "LOGTE" + @"\" + protocolType + DeviceID.ToString().PadLeft(5, '0') + "-" + FileDT.ToString("yyMMddHH") + logTEExtension;

            string FilePathExport = string.Empty;
            if (!string.IsNullOrWhiteSpace(_SysEnv.exportDirPath))
            {
                // Export file name is TE_<protocol>.txt, with "_" plus the formatted timestamp
                // added when a date format is configured, so the format decides how often a new
                // export file starts.
                FilePathExport = _SysEnv.exportDirPath + @"\" + "TE_" + protocolType + (string.IsNullOrWhiteSpace(_SysEnv.ExportFilenameTEDateFormat) ? "" : "_" + FileDT.ToString(_SysEnv.ExportFilenameTEDateFormat)) + ".txt";
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sWriteTELog"),
                        "Exportverzeichnis nicht angegeben. ", DeviceID, ProtocolType);
            }
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                "Terminalereignisse lesen bis " + new DateTime(killDeadLine).ToString(), DeviceID, ProtocolType);

            // Vom vorhergehenden GetTE wurden ev. TEs im Terminal nicht gelöscht.
            // RecallTE stellt die gesicherten TEs im Terminal wieder her, wenn notwendig.
            setResult = RecallTE(forceGet, killDeadLine, ref totalErrors);
            // Restoring events left over from an earlier incomplete read must succeed first;
            // otherwise the method saves state and returns Error without reading.
            if (setResult == TSSetToDeviceResult.Error)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"),
                    "TE wiederherstellen endgültig fehlgeschlagen. Terminalereignisse auslesen abgebrochen.", DeviceID, ProtocolType, setResult.ToString());

                SaveTerminalState();

                return res;
            }

            // Always passed as null to ParseTE here.
            DataTable dtADB = null;

            try
            {
            // The error limit applies in both cases: the loop runs while totalErrors is at most 3,
            // so the fourth error ends it even with forceGet.
            while (((DateTime.Now.Ticks < killDeadLine) & (totalErrors <= 3)) ||
                   ((forceGet) & (totalErrors <= 3)))
            {

                parse1Error = false;

                res = TSGetTEResult.Error;

                try
                {
                    // BufferEnd bearbeiten bzw. TerminalEvent lesen
                    res = Get1TE();

                }
                catch (Exception ex)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                        "Get1TE - " + ex.ToString(), DeviceID, ProtocolType, res.ToString(), (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);
                }


                // A failed read updates the computed connection state and persists it right away,
                // so the quality figure reflects each failure.
                if (res == TSGetTEResult.Error)
                {
                    SetTerminalState(TSSetToDeviceResult.Error);

                    SaveTerminalState();

                    totalErrors++;

                }
                else if (res == TSGetTEResult.Eof)
                {
                    // End of buffer means the device was read empty; the completion time is set
                    // one second back and the loop ends.
                    SetTerminalState(TSSetToDeviceResult.Ok);

                    // TE-Get komplett OK.
                    setTEGetLastCompleteOk(System.DateTime.Now.AddSeconds(-1));

                    SaveTerminalState();

                    break;

                }
                else if (res == TSGetTEResult.Ok)
                {

                    rd = "";

                    SetTerminalState(TSSetToDeviceResult.Ok);

                    // TE in Datei schreiben
                    try
                    {
                        if (!String.IsNullOrEmpty(ReadLogFilePath))
                        {
                            // Verzeichnis ggf. anlegen
                            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(ReadLogFilePath)))
                            {
                                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ReadLogFilePath));
                            }


                            // Devices that deliver bytes get them appended unchanged to the log
                            // file; the text branch below writes InBuffer as a line instead.
                            if (InByteBuffer != null)
                            {
                                if (fwb == null)
                                {
                                    fwb = new FileStream(ReadLogFilePath, FileMode.Append, FileAccess.Write);
                                }
                                fwb.Write(InByteBuffer, 0, InByteBuffer.Length);
                                fwb.Flush();

                                // DFC devices also get a readable line per event in a .txt file
                                // next to the binary log, and that line is what goes to the export
                                // file.
                                if (this.GetType() == typeof(Dfc.DFCDevice))
                                {
                                    if (sw == null)
                                    {
                                        ReadLogFilePath = System.IO.Path.ChangeExtension(ReadLogFilePath, ".txt");
                                        sw = new StreamWriter(ReadLogFilePath, true);
                                    }
                                    string newTEBytesLogLine = ((Dfc.DFCDevice)this).LogTeAscii();
                                    TEToLog = newTEBytesLogLine;
                                    sw.WriteLine(newTEBytesLogLine);
                                    sw.Flush();
                                }
                            }
                            else
                            {
                                // TEToLog is set here and in the DFC branch only, so the export
                                // below writes whatever text was last logged.
                                if (sw == null)
                                {
                                    sw = new StreamWriter(ReadLogFilePath, true);
                                }

                                TEToLog = InBuffer;
                                sw.WriteLine(InBuffer);
                                sw.Flush();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sWriteTELog"),
                            "Fehler beim TE in Datei schreiben. " + ex.ToString(), DeviceID, ProtocolType);
                    }

                    // TE-Export-log in Datei schreiben
                    try
                    {
                        // Export writing is independent of the raw log: a missing path or empty
                        // text is logged as an error, and an exception only logs without stopping
                        // the read.
                        if (_SysEnv.EnableExportFileTE)
                        {
                            if (!String.IsNullOrWhiteSpace(TEToLog))
                            {

                                if (!String.IsNullOrWhiteSpace(FilePathExport))
                                {
                                    if (swTeExport == null)
                                    {
                                        swTeExport = new StreamWriter(FilePathExport, true);
                                    }

                                    swTeExport.WriteLine(TEToLog);
                                    swTeExport.Flush();
                                }
                                else
                                {
                                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sWriteTELog"),
                                            "Keine Exportdatei angegeben. ", DeviceID, ProtocolType);
                                }
                            }
                            else
                            {
                                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sWriteTELog"),
                                        "Export-Logbuffer leer. ", DeviceID, ProtocolType);
                            }
                        }
                        else
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sWriteTELog"),
                                    "Exportlog deaktiviert. ", DeviceID, ProtocolType);
                        }

                    }
                    catch (Exception ex)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sWriteTELog"),
                                "Fehler beim TE in Datei schreiben (erweitertes Log). " + ex.ToString(), DeviceID, ProtocolType);
                    }

                    try
                    {
                        if (InByteBuffer != null)
                        {
                            // Code page 28591 is a single-byte encoding, so each byte becomes
                            // exactly one character; this text is what SaveTE2DB stores when the
                            // event cannot be parsed.
                            rd = Encoding.GetEncoding(28591).GetString(InByteBuffer);
                        }
                        else
                        {
                            rd = InBuffer;
                        }
                    }
                    catch (Exception ex)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"),
                                               "Fehler beim Erstellen des LogTE-Strings" + ex.ToString(), DeviceID, ProtocolType);
                    }


                    // TE parsen

                    try
                    {
                        // Unlicensed terminals skip parsing and are marked as a parse error, which
                        // makes SaveTE2DB store the raw text with state TeNotParsed.
                        if (IsLicensed)
                        {
                            datagrammer.ParseTE(InBuffer, InByteBuffer, dtADB);
                            // Status events carry no card, so the PIN-to-card lookup is skipped
                            // for these three event types.
                            if ((datagrammer.TE.TEventType != (int)TSTEVENTTYPE.RTE_MDU_FA_STATUS) && (datagrammer.TE.TEventType != (int)TSTEVENTTYPE.RTE_RM_FA_STATUS) && (datagrammer.TE.TEventType != (int)TSTEVENTTYPE.RTE_RM_ANTIPASSBACK_STATUS))
                            {
                                string cardCode = _DeviceData.SelectCardCodeForPin(datagrammer.TE.TECardCode);

                                // When the read code is a known PIN, it moves to TEPIN (first six
                                // characters if longer) and the mapped card code replaces it; for
                                // example read code 123456789 with mapped card ABC gives TEPIN
                                // 123456 and TECardCode ABC.
                                if ((!cardCode.Equals("PinCode", StringComparison.OrdinalIgnoreCase)) && (!string.IsNullOrWhiteSpace(cardCode)))
                                {
                                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"),
                                        "PIN=" + datagrammer.TE.TECardCode + " gefunden. Zugehöriger Cardcode=" + datagrammer.TE.TECardCode, DeviceID, ProtocolType);

                                    if (datagrammer.TE.TECardCode.Length > 6)
                                        datagrammer.TE.TEPIN = datagrammer.TE.TECardCode.Substring(0, 6);
                                    else
                                        datagrammer.TE.TEPIN = datagrammer.TE.TECardCode;
                                    datagrammer.TE.TECardCode = cardCode;
                                }
                            }
                            parse1Error = false;
                        }
                        else
                        {
                            // Not counted in parseErrors; the event is still stored raw below.
                            parse1Error = true;

                            _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalLicence"),
                                "Terminalereignisse von nichtlizenzierten Terminals werden nicht verarbeitet.", DeviceID, ProtocolType, "Invalid");
                        }

                    }
                    catch (Exception ex)
                    {
                        parse1Error = true;
                        parseErrors++;

                        string buffer = "Buf=";
                        // A parser that stores the offending data under the "buf" key of the
                        // exception gets it appended to the log entry.
                        if (ex.Data != null)
                            if (ex.Data.Count > 0)
                                buffer = ex.Data["buf"].ToString();

                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"),
                            "ParseTE(); " + ex.ToString() + "; " + buffer, DeviceID, ProtocolType);
                    }

                    // TE in die Datenbank schreiben

                    int insertedRows = SaveTE2DB(parse1Error, rd, new TSDatagrammer.TEStruct(), IsLicensed);

                    // SaveTE2DB returns -1 or less only when the insert fails; zero (an empty
                    // unparsable telegram) counts as good, so such an event is still confirmed.
                    if (insertedRows <= -1)
                    {
                        telParseError++;
                        totalErrors++;
                    }
                    else
                    {
                        telParseGood++;

                        // Confirmation follows a successful insert only, so an event that could
                        // not be stored stays in the device for the next read.
                        setResult = ConfirmTE();
                        if (setResult != TSSetToDeviceResult.Ok)
                        {
                            totalErrors++;
                            res = TSGetTEResult.Error;
                            SetTerminalState(TSSetToDeviceResult.Error);
                            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                                   "Beim Terminalereigniss quittieren ist ein Fehler aufgetreten.", DeviceID, ProtocolType, setResult.ToString(),
                                                   (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);
                        }
                    }

                    // PostGet1Te runs only for parsed events; the presence update that follows
                    // uses the datagrammer's current event even when parsing failed.
                    if (!parse1Error)
                    {
                        PostGet1Te();
                    }

                    // anwesenheit speichern
                    GetTE2DBSavePresence(new TSDatagrammer.TEStruct());

                    SaveTerminalState();
                }

                // For unlicensed terminals a single non-error read ends the loop, so only one
                // event is fetched per call.
                if (!IsLicensed)
                {
                    if (res != TSGetTEResult.Error) break; // nichtlizenzierte Terminals: einmal TE lesen und raus!
                }

            }
            }
            finally
            {
            // Writers stay open across the whole loop and are closed only here, so each file is
            // opened at most once per call.
            if (sw != null) sw.Close();
            if (fwb != null) fwb.Close();
            if (swTeExport != null) swTeExport.Close();
            }

            // Deleting requires at least one stored event and no failed insert; one failed insert
            // leaves all events in the device to be read again.
            if ((telParseGood > 0) & (telParseError == 0))
            {
                //alle Daten ausgelesen und in die Datenbank geschrieben

                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    telParseGood.ToString() + " Terminalereignisse ausgelesen und in der Datenbank gespeichert.", DeviceID, ProtocolType, res.ToString(),
                    (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);

                // Preset to Error so an exception in DeleteTEFromDevice is recorded in the
                // terminal state as a failure.
                setResult = TSSetToDeviceResult.Error;
                try
                {
                    setResult = DeleteTEFromDevice();
                }
                catch (Exception ex)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                        "DeleteTEFromDevice - " + ex.ToString(), DeviceID, ProtocolType);
                }
                SetTerminalState(setResult);

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                    "Terminalereignisse im Terminal gelöscht.", DeviceID, ProtocolType, setResult.ToString(), (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);
            }

            // Abschluss
            res = GetTE2DBStatistics(totalErrors, parseErrors, res);
            // GetTE2DBStatistics has already marked remaining rows, refreshed presence and forced
            // Error when any error occurred; only the timing is logged here.
            Int64 timeRequired = (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond;
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                "Buchungen lesen beendet. Gesamtzeit=" + timeRequired + " ms.", DeviceID, ProtocolType, res.ToString(), timeRequired);

            return (res);
        }

        // nach GetTE vom abgeleiteten Objekt zu rufen. Zum wegarbeiten vom gleichen Objekt genutzter Ressourcen
        protected virtual void PostGet1Te()
        { }

        //TE lesen
        protected virtual TSGetTEResult Get1TE()
        { return (TSGetTEResult.Eof); }
        //TE vom Terminal holen

        public virtual TSSetToDeviceResult RecallTEFromDevice()
        { return (TSSetToDeviceResult.Ok); }

        //TE löschen
        public virtual TSSetToDeviceResult DeleteTEFromDevice()
        { return (TSSetToDeviceResult.Ok); }

        //Quitieren eines Terminalereignisses
        public virtual TSSetToDeviceResult ConfirmTE()
        { return (TSSetToDeviceResult.Ok); }

        //TE in TE-Felder zerlegen
        public virtual void ParseTE(bool force)
        {
            // Re-parses stored events that were saved unparsed: each row's raw text goes through
            // the datagrammer, receives the same PIN-to-card mapping as in GetTE2DB and is written
            // back through UpdateTE2ParsedTE, which also counts good and failed rows.
            int telParseGood = 0;
            int telParseError = 0;
            long teventID = 0;

            DataTable unparsedTE = new DataTable();

            long startTicks = DateTime.Now.Ticks;

            try
            {

                // force is passed on to the device data layer, which selects the rows.
                DataSet ds = _DeviceData.GetUnparsedTE(force);

                unparsedTE = ds.Tables["UnparsedTE"];

                if (unparsedTE.Rows.Count > 0)
                {
                    foreach (DataRow dr in unparsedTE.Rows)
                    {
                        string TEToParse = (string)dr["UnparsedTE"];
                        teventID = Convert.ToInt64(dr["TEventID"]);

                        try
                        {
                            datagrammer.ParseTE(TEToParse, null, null);

                            // An event without card code is not saved as parsed; only its parse
                            // time is updated and it counts as an error.
                            if (datagrammer.TE.TECardCode.Equals(""))
                            {
                                DeviceData.UpdateTEParseTime(teventID);

                                telParseError++;
                                continue;
                            }

                            // Same exclusion and PIN mapping as in GetTE2DB, so re-parsed and
                            // live-parsed events end up with the same card and PIN.
                            if ((datagrammer.TE.TEventType != (int)TSTEVENTTYPE.RTE_MDU_FA_STATUS) && (datagrammer.TE.TEventType != (int)TSTEVENTTYPE.RTE_RM_FA_STATUS) && (datagrammer.TE.TEventType != (int)TSTEVENTTYPE.RTE_RM_ANTIPASSBACK_STATUS))
                            {
                                string cardCode = _DeviceData.SelectCardCodeForPin(datagrammer.TE.TECardCode);

                                if ((!cardCode.Equals("PinCode", StringComparison.OrdinalIgnoreCase)) && (!string.IsNullOrWhiteSpace(cardCode)))
                                {
                                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"),
                                        "PIN=" + datagrammer.TE.TECardCode + " gefunden. Zugehöriger Cardcode=" + datagrammer.TE.TECardCode, DeviceID, ProtocolType);

                                    if (datagrammer.TE.TECardCode.Length > 6)
                                        datagrammer.TE.TEPIN = datagrammer.TE.TECardCode.Substring(0, 6);
                                    else
                                        datagrammer.TE.TEPIN = datagrammer.TE.TECardCode;
                                    datagrammer.TE.TECardCode = cardCode;
                                }
                            }

                            DeviceData.UpdateTE2ParsedTE(datagrammer.TE, teventID, ref telParseError, ref telParseGood);

                            PostGet1Te();
                        }
                        catch (Exception ex)
                        {
                            // The parse time is updated on every failure; the exception is logged
                            // only when the row's previous parse attempt is more than 60 minutes
                            // old, and not at all when it had none.
                            DeviceData.UpdateTEParseTime(teventID);

                            telParseError++;

                            if (!dr.IsNull("TEParseTime"))
                            {
                                if (System.Convert.ToDateTime(dr["TEParseTime"]) < DateTime.Now.AddMinutes(-60))
                                {
                                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sParseTE"),
                                        "TEventID=" + teventID.ToString() + " konnte nicht geparst werden. " + ex.ToString(), DeviceID, ProtocolType);
                                }
                            }

                        }

                    }
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sParseTE"),
                        "Es wurden keine ungeparsten TerminalEvents für dieses Terminal gefunden.",
                                DeviceID, ProtocolType, null, (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);

                }

            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sParseTE"),
                    ex.ToString(), DeviceID, ProtocolType, null, (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);
            }

            // unparsedTE stays an empty table if loading failed, so no summary is written then.
            if (unparsedTE.Rows.Count > 0)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sParseTE"),
                    unparsedTE.Rows.Count.ToString() + " ungeparste TerminalEvents gefunden, " + telParseGood.ToString() +
                                  " erfolgreich geparst, " + telParseError.ToString() + " Fehler beim Parsen oder Speichern.", DeviceID, ProtocolType,
                                 null, (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);

            }


        }

        /// <summary>
        /// Looks up the area zone a booking enters by door and reader; returns 0 when no row is
        /// found or the value cannot be read.
        /// </summary>
        public int GetEnteredAreaZone(TSDatagrammer.TEStruct te)
        {
            if (Disposed)
            {
                throw (new Exception("TSTerminal-Objekt disposed. Methode nicht ausführbar."));
            }

            string doorReaderClausel = string.Empty;

            int enteredAreaZone = 0;

            // Both numbers must be positive to restrict the lookup; otherwise an empty clause is
            // passed and the first row of the unrestricted result decides.
            if ((te.DoorNo > 0) && (te.ReaderNo > 0))
            {
                doorReaderClausel = " do.connectionno = " + te.DoorNo.ToString() + " AND cr.connectionno = " + te.ReaderNo.ToString();
            }

            _DeviceData.ExtractAreaZone(doorReaderClausel);

            DataTable dt = _DeviceData.DeviceDataSet.Tables["ExtractAreaZone"];
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    try
                    {
                        DataRow dr = dt.Rows[0];

                        // Only the first row is used when several door and reader combinations
                        // match.
                        enteredAreaZone = Convert.ToInt32(dr["EnteredAreaZone"]);
                    }
                    catch (Exception ex)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sAreaZoneNotDetected"),
                            "Raumzone konnte nicht ermittelt werden.; " + ex.ToString(), DeviceID, ProtocolType);
                    }

                }
            }

            return (enteredAreaZone);
        }

        // GetOpModeFromDevice: Hardwareinformationen vom Terminal holen

        public virtual TSSetToDeviceResult GetOpModeFromDevice()
        { return (TSSetToDeviceResult.Ok); }
        /// <summary>
        /// Base versions do nothing and return Ok; CheckTerminalLicence calls this with
        /// GetSerialNumber and then relies on serialNumberOpMode being current.
        /// </summary>
        public virtual TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        { return (TSSetToDeviceResult.Ok); }


        // GetTerminalState: Status vom Terminal holen

        public virtual void GetTerminalState()
        {

            // Reloads all persisted state fields from TerminalStates, replacing nulls with
            // defaults, then recomputes the connection quality from them; when no data set comes
            // back only an error is logged and the current fields are used.
            if (Disposed)
            {
                throw (new Exception("TSTerminal-Objekt disposed. Methode nicht ausführbar."));
            }

            DataSet ds = _DeviceData.GetTerminalStateFromDB();

            if (ds != null)
            {
                DataRow dr = ds.Tables["TerminalStates"].Rows[0];

                if (!dr.IsNull("ConnStates"))
                {
                    // The column is decimal, so it must be unboxed as decimal before converting to
                    // Int64.
                    connStates = (Int64)(decimal)dr["ConnStates"];
                }
                else
                {
                    connStates = 0;
                }

                if (!dr.IsNull("ConnTests"))
                {
                    connTests = (Int64)(decimal)dr["ConnTests"];
                }
                else
                {
                    connTests = 0;
                }

                if (!dr.IsNull("ConnLastOk"))
                {
                    connLastOk = (DateTime)dr["ConnLastOk"];
                }
                else
                {
                    connLastOk = System.DateTime.Parse("01.01.2000");
                }

                if (!dr.IsNull("ConnLastErr"))
                {
                    connLastErr = (DateTime)dr["ConnLastErr"];
                }
                else
                {
                    connLastErr = System.DateTime.Parse("01.01.2000");
                }

                if (!dr.IsNull("LastErrorMessage"))
                {
                    lastErrorMessage = (string)dr["LastErrorMessage"];
                }
                else
                {
                    lastErrorMessage = "";
                }

                if (!dr.IsNull("TEGetLastCompleteOk"))
                {
                    teGetLastCompleteOk = (DateTime)dr["TEGetLastCompleteOk"];
                }
                else
                {
                    teGetLastCompleteOk = System.DateTime.Parse("01.01.2000");
                }

                if (!dr.IsNull("OPMode"))
                {
                    opMode = (string)dr["OPMode"];
                    // The firmware version is kept inside the OPMode string and extracted by key,
                    // so it is empty whenever OPMode is null.
                    firmwareVersion = TSEnvironment.GetKeyValue("FirmwareVersion", opMode);
                }
                else
                {
                    opMode = string.Empty;
                    firmwareVersion = string.Empty;
                }

                if (!dr.IsNull("LastGetOpModeOk"))
                {
                    lastGetOpModeOk = (DateTime)dr["LastGetOpModeOk"];
                }
                else
                {
                    lastGetOpModeOk = System.DateTime.Parse("01.01.2000");
                }

                if (!dr.IsNull("SerialNumberOpMode"))
                {
                    serialNumberOpMode = ((string)dr["SerialNumberOpMode"]).Trim();
                }
                else
                {
                    serialNumberOpMode = "";
                }

                if (!dr.IsNull("ConnQoSPercent"))
                {
                    // The stored quality becomes the "last logged" baseline, so
                    // LogTerminalConnectionQuality only logs after a real change; a null value is
                    // taken as 100.
                    preConnQoSPercent = Convert.ToInt64(dr["ConnQoSPercent"]);

                }
                else
                {
                    preConnQoSPercent = 100;
                }

                if (!dr.IsNull("HWDefLastCompleteOk"))
                {
                    HWDefLastCompleteOk = (DateTime)dr["HWDefLastCompleteOk"];
                }
                else
                {
                    HWDefLastCompleteOk = System.DateTime.Parse("01.01.2000");
                }


                if (!dr.IsNull("SetTimeLastCompleteOk"))
                {
                    SetTimeLastCompleteOk = (DateTime)dr["SetTimeLastCompleteOk"];
                }
                else
                {
                    SetTimeLastCompleteOk = System.DateTime.Parse("01.01.2000");
                }

                if (!dr.IsNull("ResetLastCompleteOk"))
                {
                    ResetLastCompleteOk = (DateTime)dr["ResetLastCompleteOk"];
                }
                else
                {
                    ResetLastCompleteOk = System.DateTime.Parse("01.01.2000");
                }

                if (!dr.IsNull("SyncLastOk"))
                {
                    syncLastOk = (DateTime)dr["SyncLastOk"];
                }
                else
                {
                    syncLastOk = System.DateTime.Parse("01.01.2000");
                }

                if (!dr.IsNull("LastTermBoot"))
                {
                    lastTermBoot = (DateTime)dr["LastTermBoot"];
                }
                else
                {
                    lastTermBoot = System.DateTime.Parse("01.01.2000");
                }


                if (!dr.IsNull("LastRamInit"))
                {
                    lastRamInit = (DateTime)dr["LastRamInit"];
                }
                else
                {
                    lastRamInit = System.DateTime.Parse("01.01.2000");
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sError"), "Kein DataSet DeviceDataSet", DeviceID, ProtocolType);
            }

            // Runs even when loading failed, so the quality is always recomputed from the fields
            // as they stand.
            this.computeConnQoSPercent();

            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                "ComputeConnQoS=" + connQoSPercent.ToString() + "; IsLicensed=" + IsLicensed.ToString(), 
                DeviceID, ProtocolType);
        }

        public virtual TSSetToDeviceResult GetDeviceState()
        { return (TSSetToDeviceResult.Ok); }

        /// <summary>
        /// Reads only the stored state of a device, without an instance, and returns its quality
        /// with a time bonus when the link is poor: a value above 50 or either of the two low state
        /// bits gives at least 51; otherwise one point is added per 3 seconds since the later of
        /// last success and last error.
        /// </summary>
        public static Int64 ConnectLevel(int deviceID, TSEnvironment sysEnv, TSLogger logger)
        {
            string sqlSelect = "SELECT ConnQoSPercent, ConnLastOk, ConnLastErr, ConnStates FROM TerminalStates WHERE DeviceID=" + deviceID.ToString();

            DataSet dsTeStates = new DataSet();
            sysEnv.DB.Fill(dsTeStates, "TerminalStates", sqlSelect);
            // No state row yet means the device is treated as fully reachable.
            if (dsTeStates.Tables.Count == 0) return (100);
            if (dsTeStates.Tables[0].Rows.Count == 0) return (100);

            int connquos = 100;
            // 0x7fffffff has its two low bits set, so if reading the row throws before ConnStates
            // is read the result is at least 51.
            Int64 constates = 0x7fffffff;
            DateTime connlastok = DateTime.Now;
            DateTime connlasterr = DateTime.Now;

            try
            {
                DataRow dr = dsTeStates.Tables[0].Rows[0];

                // A null quality counts as 0, which lets the time bonus below raise it.
                if (!dr.IsNull("ConnQoSPercent")) connquos = (int)dr["ConnQoSPercent"]; else connquos = 0;
                if (!dr.IsNull("ConnStates")) constates = (Int64)(decimal)dr["ConnStates"]; else constates = 0;
                if (!dr.IsNull("ConnLastOk"))
                {
                    connlastok = (DateTime)dr["ConnLastOk"];
                }
                else
                {
                    connlastok = System.DateTime.Parse("01.01.2000");
                }

                if (!dr.IsNull("ConnLastErr"))
                {
                    connlasterr = (DateTime)dr["ConnLastErr"];
                }
                else
                {
                    connlasterr = System.DateTime.Parse("01.01.2000");
                }
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                            "connQoSPercent=" + connquos.ToString() + " connStates=0x" + constates.ToString("x8") +
                            " connLastOk=" + connlastok.ToString() + " connLastErr=" + connlasterr.ToString() + "; " + ex.ToString(), deviceID, null);
            }

            // 30000000 ticks are 3 seconds; quality 20, state 0 and last activity 60 s ago give 20
            // + 600000000 / 30000000 = 40.
            if ((connquos > 50) | (constates & 3) > 0)
                return Math.Max(connquos, 51);
            else
                return connquos + (DateTime.Now.Ticks - Math.Max(connlastok.Ticks, connlasterr.Ticks)) / 30000000;
        }

        public virtual TSGetTEResult GetAdditionalDataFromDevice(params object[] para)
        { return (TSGetTEResult.Ok); }

        public virtual object GetAdditional(params object[] para)
        { return (true); }

        /// <summary>
        /// Only marks the base log for truncation; LogSentData recreates the file on its next base
        /// write.
        /// </summary>
        public TSSetToDeviceResult DelBaseLogFile()
        {
            logSentDataRequestDelete |= EnumSendLogFilenameType.Base;
            return (TSSetToDeviceResult.Ok);
        }

        public TSSetToDeviceResult DelStateLogFile()
        {
            logSentDataRequestDelete |= EnumSendLogFilenameType.State;
            return (TSSetToDeviceResult.Ok);
        }

        public virtual void Init() { }

        /// <summary>
        /// No effect once disposed; Dispose calls DisConnect again, so subclasses see DisConnect
        /// twice.
        /// </summary>
        public virtual void DeInit()
        {
            if (Disposed) return;

            DisConnect();
            Dispose();
        }

        protected virtual TSSetToDeviceResult Send1IDCard(string buf)
        { return (TSSetToDeviceResult.Ok); }

        /// <summary>
        /// Sleep(0) only gives up the rest of the time slice to other ready threads.
        /// </summary>
        protected virtual void SleepMilliSeconds()
        {
            Thread.Sleep(0);
        }

        protected virtual void SleepMilliSeconds(int sleepSeconds)
        {
            Thread.Sleep(sleepSeconds);
        }

        /// <summary>
        /// The service-wide setting wins unless it is 0, in which case the device row's
        /// DeviceLogMode is used; any non-zero result collapses to 1, so service 0 with row value 3
        /// returns 1.
        /// </summary>
        protected int getDeviceLogMode(DataRow r)
        {
            int ENABLEDEVICELOG = _SysEnv.deviceLogMode;
            if ((ENABLEDEVICELOG == 0) && (!r.IsNull("DeviceLogMode")))
            {
                ENABLEDEVICELOG = Convert.ToInt32(r["DeviceLogMode"]);
            }

            if (ENABLEDEVICELOG == 0)
            {
                return (0);
            }
            else
            {
                return (1);
            }
        }

        /// <summary>
        /// Writes every state field of this instance into the device's TerminalStates row; an
        /// UPDATE only, so nothing is written if the row does not exist.
        /// </summary>
        public virtual void SaveTerminalState()
        {
            SqlCommand cmd = _SysEnv.DB.CreateSqlCommand();
            string connError = "";
            string opmode = "";

            cmd.CommandType = CommandType.Text;

            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
            cmd.Parameters.Add("@ConnStates", SqlDbType.Decimal).Value = connStates;
            cmd.Parameters.Add("@ConnTests", SqlDbType.Decimal).Value = connTests;
            cmd.Parameters.Add("@ConnQoSPercent", SqlDbType.Int).Value = connQoSPercent;
            cmd.Parameters.Add("@ConnLastOk", SqlDbType.DateTime).Value = connLastOk;
            cmd.Parameters.Add("@ConnLastErr", SqlDbType.DateTime).Value = connLastErr;

            // The error message is cut to 150 characters and written only when it is not blank, so
            // a cleared message leaves the previously stored one in place.
            if (!string.IsNullOrWhiteSpace(lastErrorMessage))
            {
                if (lastErrorMessage.Length > 150)
                {
                    connError = lastErrorMessage.Substring(0, 150);
                }
                else
                {
                    connError = lastErrorMessage;
                }

                cmd.Parameters.Add("@LastErrorMessage", SqlDbType.Char).Value = connError;
            }

            cmd.Parameters.Add("@TEGetLastCompleteOk", SqlDbType.DateTime).Value = teGetLastCompleteOk;

            // OpMode is cut to 200 characters before it is stored.
            if (opMode.Length > 200)
            {
                opmode = opMode.Substring(0, 200);
            }
            else
            {
                opmode = opMode;
            }

            cmd.Parameters.Add("@OpMode", SqlDbType.Char).Value = opmode;
            cmd.Parameters.Add("@LastGetOpModeOk", SqlDbType.DateTime).Value = lastGetOpModeOk;
            cmd.Parameters.Add("@SerialNumberOpMode", SqlDbType.Char).Value = serialNumberOpMode;
            cmd.Parameters.Add("@HWDefLastCompleteOk", SqlDbType.DateTime).Value = HWDefLastCompleteOk;
            cmd.Parameters.Add("@SetTimeLastCompleteOk", SqlDbType.DateTime).Value = SetTimeLastCompleteOk;
            cmd.Parameters.Add("@ResetLastCompleteOk", SqlDbType.DateTime).Value = ResetLastCompleteOk;
            cmd.Parameters.Add("@SyncLastOk", SqlDbType.DateTime).Value = syncLastOk;

            cmd.Parameters.Add("@LastTermBoot", SqlDbType.DateTime).Value = lastTermBoot;
            cmd.Parameters.Add("@LastRamInit", SqlDbType.DateTime).Value = lastRamInit;
            cmd.Parameters.Add("@IsLicensed", SqlDbType.Int).Value = IsLicensed;

            // DeviceID is set to itself and used in the WHERE clause, so only that one row
            // changes.
            cmd.CommandText = " UPDATE TerminalStates SET " +
                                "  DeviceID            = @DeviceID," +
                                "  ConnStates          = @ConnStates," +
                                "  ConnTests           = @ConnTests," +
                                "  ConnQoSPercent      = @ConnQoSPercent," +
                                "  ConnLastOk          = @ConnLastOk," +
                                "  ConnLastErr         = @ConnLastErr," +
                                 (!string.IsNullOrWhiteSpace(lastErrorMessage) ? "  LastErrorMessage    = @LastErrorMessage," : string.Empty) +
                                "  TEGetLastCompleteOk = @TEGetLastCompleteOk," +

                                "  OpMode              = @OpMode," +
                                "  LastGetOpModeOk     = @LastGetOpModeOk," +
                                "  SerialNumberOpMode  = @SerialNumberOpMode," +
                                "  HWDefLastCompleteOk = @HWDefLastCompleteOk," +
                                "  SetTimeLastCompleteOk = @SetTimeLastCompleteOk," +
                                "  ResetLastCompleteOk = @ResetLastCompleteOk," +
                                "  SyncLastOk          = @SyncLastOk," +

                                "  LastTermBoot        = @LastTermBoot," +
                                "  LastRamInit         = @LastRamInit," +

                                "  IsLicensed          = @IsLicensed" +

                                " WHERE DeviceID = @DeviceID";

            _SysEnv.DB.ExecuteNonQuery(cmd);

            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                "ConnLastErr=" + connLastErr.ToString() + " ConnStates=0x" + connStates.ToString("x8") + " ConnQoSPercent=" + connQoSPercent.ToString() +
                "; IsLicensed=" + IsLicensed.ToString() + " SyncLastok=" + SyncLastOk.ToString(), DeviceID, ProtocolType);
        }

        /// <summary>
        /// Maps read results onto send results: Ok and Eof count as a successful contact,
        /// everything else as a failure.
        /// </summary>
        protected void SetTerminalState(TSGetTEResult result)
        {
            if ((result == TSGetTEResult.Ok) | (result == TSGetTEResult.Eof))
            {
                SetTerminalState(TSSetToDeviceResult.Ok);
            }
            else
            {
                SetTerminalState(TSSetToDeviceResult.Error);
            }
        }

        /// <summary>
        /// Copies the fields into a model, lets TerminalService compute the new connection state
        /// from the result and inBuffer, copies it back and logs the quality. Nothing is persisted
        /// here; callers run SaveTerminalState afterwards.
        /// </summary>
        protected virtual void SetTerminalState(TSSetToDeviceResult result)
        {
            var terminaStateModel = TerminalStateToTerminalStateModel(this);
            terminaStateModel = TerminalService.ComputeTerminalState(terminaStateModel, result, inBuffer);
            TerminalStateModelToTerminalState(terminaStateModel);

            LogTerminalConnectionQuality();
        }

        /// <summary>
        /// Logs a quality message on a change of two points or more, or when quality reaches 100
        /// from below or 0 from above; for example 99 to 100 differs by one but is logged because
        /// it reached 100.
        /// </summary>
        protected void LogTerminalConnectionQuality()
        {
            if (Math.Abs(preConnQoSPercent - connQoSPercent) >= 2)
            {
                logged = false;
            }

            // After logging, the new value becomes the baseline, so 95 to 97 is logged once and a
            // following 98 is not.
            if ((!logged) || (((connQoSPercent == 100) & (preConnQoSPercent < 100)) || ((connQoSPercent == 0) & (preConnQoSPercent > 0))))
            {
                logged = true;
                preConnQoSPercent = connQoSPercent;

                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sCommunicationQuality"), connQoSPercent.ToString() + "%", DeviceID, ProtocolType);
            }

            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                "ComputeConnQoS=" + connQoSPercent.ToString(), DeviceID, ProtocolType);
        }

        protected virtual TSSetToDeviceResult SetOpModeToDevice(TSTerminalOperationModes operationMode, TSDoorActions doorMode)
        { return (TSSetToDeviceResult.Ok); }

        /// <summary>
        /// Base behaviour clears outBuffer, logs that resets are unsupported and returns Ok.
        /// </summary>
        protected virtual TSSetToDeviceResult ResetToDevice()
        { TSSetToDeviceResult res = TSSetToDeviceResult.Ok;

            outBuffer = "";

            _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"),
                "Terminalreset nicht unterstützt.", DeviceID, ProtocolType);


            return (res); 
        }

        protected virtual TSSetToDeviceResult SendBaseDataToDevice(string parameterGroups)
        {
            TSSetToDeviceResult res = TSSetToDeviceResult.Ok;
           
            _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                 "Basisdaten senden für diesen Terminaltyp nicht unterstützt.", DeviceID, ProtocolType);

            return (res);
        }

        /// <summary>
        /// Daylight-saving start and end of the service machine's zone for the given year.
        /// </summary>
        protected DaylightTime CreateDaylightTime(int year)
        {
            return (localZone.GetDaylightChanges(year));
        }

        /// <summary>
        /// Derives the time to set on the device from the local clock; on any exception the plain
        /// local time is returned.
        /// </summary>
        protected DateTime ComputeDeviceTime()
        {
            DateTime dt = DateTime.Now;
            DateTime dtLocal = dt;
            try
            {
                //andere Zeitzonen, wenn Sommerzeiterkennung nicht am Device
                if (localZone.IsDaylightSavingTime(dtLocal))
                {
                    // Only in DLSTLocal mode is one hour removed while the local zone observes
                    // daylight saving.
                    if (summerTimeChangeMode == TSSummerTimeChangeModes.DLSTLocal)//DLST Local, TS summer time compensation
                    {
                        dtLocal = dtLocal.AddHours(-1);
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
                             "Sommerzeit in lokaler Zeitzone gefunden. Eine Stunde abgezogen: " + dtLocal.ToString(), DeviceID, ProtocolType);
                    }
                }

                // The global offset in hours is applied last; 14:00 in summer with DLSTLocal and
                // offset +1 becomes 13:00 and then 14:00.
                dtLocal = dtLocal.AddHours(globalTimeZoneOffSet);

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
                    "Lokale Zeit=" + dt.ToString() + "; Errechnete Zeit für Terminal=" + dtLocal.ToString() + "; GlobalTimeZone=" + 
                    globalTimeZoneOffSet.ToString(), DeviceID, ProtocolType);
            }
            catch (Exception ex)
            {
                dtLocal = System.DateTime.Now;
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
                     "Ermitteln der Zeit für Terminalstandort fehlgeschlagen. Lokale Zeit wird verwendet: " + dtLocal.ToString() + "; " + ex.ToString(), DeviceID, ProtocolType, null);
            }


            return (dtLocal);
        }

        /// <summary>
        /// Inserts one event into TE and its non-empty extended fields into TEExtended in one
        /// batch. Returns the affected-row count from the database layer, where -1 or less means
        /// failure, or 0 without writing when an unparsed event has no raw text.
        /// </summary>
        protected int SaveTE2DB(bool parse1Error, string logInBuffer, TSDatagrammer.TEStruct te, bool deviceLicensed)
        {
            TSDatagrammer.TEStruct teToSave;
            // When te has no card code the datagrammer's current event is saved; passing a new
            // TEStruct lets GetTE2DB use this fallback.
            if (!String.IsNullOrEmpty(te.TECardCode)) teToSave = te;
            else teToSave = datagrammer.TE;

            SqlCommand cmdDb;

            cmdDb = _SysEnv.DB.CreateSqlCommand();

            cmdDb.CommandType = CommandType.Text;
            cmdDb.CommandText = "INSERT INTO TE ( " +
                                "CardCode,   TEventTime, TEventType,  TESubType,  TEParFG,  DeviceID, TEGetTime,  DoorNo,  ReaderNo, " +
                                "InputOutputNo, TEStorageState,   Extended1, Extended2, Extended3, Extended4, Extended5, Extended6, " +
                                "UnparsedTE, Pin, EventDeviceId, TEParseTime) " +

                                "VALUES (@CardCode, @TEventTime, @TEventType, @TESubType, @TEParFG, @DeviceID, @TEGetTime, @DoorNo, @ReaderNo, " +
                                "@InputOutputNo, @TEStorageState,  @Extended1, @Extended2, @Extended3, @Extended4, @Extended5, @Extended6, @UnparsedTE, " +
                                "@Pin, @EventDeviceId, @TEParseTime); ";

            
            if (String.IsNullOrEmpty(teToSave.TECardCode))
            {
                cmdDb.Parameters.Add("@CardCode", SqlDbType.Char).Value = String.Empty;
            }
            else
            {
                cmdDb.Parameters.Add("@CardCode", SqlDbType.Char).Value = teToSave.TECardCode;
            }

            cmdDb.Parameters.Add("@TEGetTime", SqlDbType.DateTime).Value = DateTime.Now;
            cmdDb.Parameters.Add("@TEventTime", SqlDbType.DateTime).Value = teToSave.TEventTime;
            cmdDb.Parameters.Add("@TEventType", SqlDbType.Int).Value = teToSave.TEventType;
            cmdDb.Parameters.Add("@TESubType", SqlDbType.Int).Value = teToSave.TESubType;

            if (string.IsNullOrEmpty(teToSave.TEParFG))
            {
                cmdDb.Parameters.Add("@TEParFG", SqlDbType.Char).Value = string.Empty;
            }
            else
            {
                cmdDb.Parameters.Add("@TEParFG", SqlDbType.Char).Value = teToSave.TEParFG;
            }

            cmdDb.Parameters.Add("@DeviceID", SqlDbType.Int).Value = this.DeviceID;
            cmdDb.Parameters.Add("@DoorNo", SqlDbType.Int).Value = teToSave.DoorNo;
            cmdDb.Parameters.Add("@ReaderNo", SqlDbType.Int).Value = teToSave.ReaderNo;

            if (!teToSave.InputOutputNo.HasValue)
            {
                cmdDb.Parameters.Add("@InputOutputNo", SqlDbType.Int).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@InputOutputNo", SqlDbType.Int).Value = teToSave.InputOutputNo;
            }

            if (string.IsNullOrEmpty(teToSave.Extended1))
            {
                cmdDb.Parameters.Add("@Extended1", SqlDbType.NVarChar).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@Extended1", SqlDbType.NVarChar).Value = teToSave.Extended1;
            }

            if (string.IsNullOrEmpty(teToSave.Extended2))
            {
                cmdDb.Parameters.Add("@Extended2", SqlDbType.NVarChar).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@Extended2", SqlDbType.NVarChar).Value = teToSave.Extended2;
            }

            if (string.IsNullOrEmpty(teToSave.Extended3))
            {
                cmdDb.Parameters.Add("@Extended3", SqlDbType.NVarChar).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@Extended3", SqlDbType.NVarChar).Value = teToSave.Extended3;
            }

            if (string.IsNullOrEmpty(teToSave.Extended4))
            {
                cmdDb.Parameters.Add("@Extended4", SqlDbType.NVarChar).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@Extended4", SqlDbType.NVarChar).Value = teToSave.Extended4;
            }

            if (string.IsNullOrEmpty(teToSave.Extended5))
            {
                cmdDb.Parameters.Add("@Extended5", SqlDbType.NVarChar).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@Extended5", SqlDbType.NVarChar).Value = teToSave.Extended5;
            }

            if (string.IsNullOrEmpty(teToSave.Extended6))
            {
                cmdDb.Parameters.Add("@Extended6", SqlDbType.NVarChar).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@Extended6", SqlDbType.NVarChar).Value = teToSave.Extended6;
            }

            // Unparsed events keep the raw telegram text and state TeNotParsed so ParseTE can
            // process them later; parsed ones get TeParsedAndConfirmed and no raw text.
            if (parse1Error)
            {
                if (string.IsNullOrWhiteSpace(logInBuffer))
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), 
                        "Leeres Terminalereignis-Telegramm.", DeviceID, ProtocolType);

                    // Returning 0 rather than -1 makes the caller treat the empty telegram as
                    // stored.
                    return (0);
                }

                cmdDb.Parameters.Add("@TEStorageState", SqlDbType.Int).Value = (int)TSTEStorageStates.TeNotParsed;
                cmdDb.Parameters.Add("@UnparsedTE", SqlDbType.NVarChar).Value = logInBuffer;

            }
            else
            {
                cmdDb.Parameters.Add("@TEStorageState", SqlDbType.Int).Value = (int)TSTEStorageStates.TeParsedAndConfirmed;
                cmdDb.Parameters.Add("@UnparsedTE", SqlDbType.NVarChar).Value = DBNull.Value;

            }

            if (string.IsNullOrEmpty(teToSave.TEPIN))
            {
                cmdDb.Parameters.Add("@Pin", SqlDbType.Char).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@Pin", SqlDbType.Char).Value = teToSave.TEPIN;
            }

            if (teToSave.TEDeviceId == 0)
            {
                cmdDb.Parameters.Add("@EventDeviceId", SqlDbType.Char).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@EventDeviceId", SqlDbType.Int).Value = teToSave.TEDeviceId;
            }

            // TEParseTime stays null for unlicensed terminals and is set to now otherwise.
            if (!deviceLicensed)
            {
                cmdDb.Parameters.Add("@TEParseTime", SqlDbType.DateTime).Value = DBNull.Value;
            }
            else
            {
                cmdDb.Parameters.Add("@TEParseTime", SqlDbType.DateTime).Value = DateTime.Now;
            }

            // The index grows only for values that are kept, so the parameter names stay
            // contiguous: A="x", B="", C="y" give @TEExtName0/@TEExtValue0 for A and
            // @TEExtName1/@TEExtValue1 for C.
            int extendedIndex = 0;
            foreach (string feldname in teToSave.TEExtended.Keys)
            {
                string fn = feldname.Trim();
                string par = "@TEExtName" + extendedIndex.ToString();
                string parval = "@TEExtValue" + extendedIndex.ToString();
                string fv = ((string)teToSave.TEExtended[feldname] ?? "").Trim();

                if (!fv.Equals(""))
                {
                    extendedIndex++;

                    cmdDb.Parameters.Add(par, SqlDbType.NVarChar).Value = fn;
                    cmdDb.Parameters.Add(parval, SqlDbType.NVarChar).Value = fv;

                    // IDENT_CURRENT('TE') links each extended row to the TE row inserted at the
                    // start of this batch.
                    cmdDb.CommandText += "INSERT INTO TEExtended (teventid, fieldname, fieldvalue) " +
                                        " VALUES (IDENT_CURRENT('TE'), " + par + " ," + parval + ");";
                }
            }

            int insertedRows = _SysEnv.DB.ExecuteNonQuery(cmdDb);

            // On failure the full command text is logged to help diagnose the batch.
            if (insertedRows <= -1)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), "Terminalereignis konnte nicht in Datenbank gespeichert werden. sqlcmd=" + cmdDb.CommandText, DeviceID, ProtocolType);
            }

            return (insertedRows);
        }

        /// <summary>
        /// Updates presence and area zone of the event's card in one batch: presence events insert
        /// or update the Presence row and flag the card's set states on other devices; events with
        /// the RTE_MDU_ERM bit set also record the entered area zone. Nothing runs when neither
        /// applies.
        /// </summary>
        protected void GetTE2DBSavePresence(TSDatagrammer.TEStruct te)
        {
            TSDatagrammer.TEStruct teToSave;
            if (!String.IsNullOrEmpty(te.TECardCode)) teToSave = te;
            else teToSave = datagrammer.TE;

            SqlCommand cmdDb;

            int eventType = teToSave.TEventType;

            cmdDb = _SysEnv.DB.CreateSqlCommand();

            cmdDb.CommandText = "";

            cmdDb.Parameters.Add("@CardCode", SqlDbType.Char).Value = teToSave.TECardCode;
            cmdDb.Parameters.Add("@DeviceID", SqlDbType.Int).Value = this.DeviceID;
            cmdDb.Parameters.Add("@TEStorageState", SqlDbType.Int).Value = (int)TSTEStorageStates.TeNotParsed;

            // The mask keeps only the presence bits of the event type, and that masked value is
            // stored as PresenceState.
            int presenceMask = PresenceHelper.GetPresences();

            if (PresenceHelper.IsPresence(eventType))
            {
                cmdDb.Parameters.Add("@TEventType", SqlDbType.Int).Value = teToSave.TEventType & presenceMask;
                cmdDb.Parameters.Add("@TEventTime", SqlDbType.DateTime).Value = teToSave.TEventTime;
                cmdDb.Parameters.Add("@PresenceSourceType", SqlDbType.Int).Value = (int)TsPresenceSourceStates.PresenceByTerminalFirmware;

                cmdDb.CommandText += "IF (SELECT COUNT(*) FROM Presence WHERE CardCode=@CardCode)=0 " +
                        " INSERT INTO Presence " +
                        " (CardCode,  LastPresenceChange,  PresenceState,  LastDeviceID, PresenceSourceType) " +
                        " VALUES (@CardCode, @TEventTime,         @TEventType,        @DeviceID, @PresenceSourceType)" +
                        "ELSE " +
                        " UPDATE Presence SET " +
                        " LastPresenceChange=@TEventTime " +
                        " ,PresenceState=@TEventType " +
                        " ,LastDeviceID=@DeviceID " +
                        " ,PresenceSourceType=@PresenceSourceType";
                // The update applies to the card's row only if its stored change is not newer than
                // this event, so a late older booking does not overwrite newer state; the OR also
                // matches rows whose stored change lies more than a year ahead of the server time.
                cmdDb.CommandText += " WHERE CardCode=@CardCode AND (isnull(LastPresenceChange, CONVERT(datetime,'01.01.2000',104))<= @TEventTime " +
                                     " OR dateadd(yy, -1, LastPresenceChange) > getdate());";




                // Adds the AnwesenheitAusTe bit to the card's set states with a bitwise OR,
                // keeping any bits already set; the added condition comes from
                // GetTE2DBPresencePin.
                cmdDb.CommandText += "UPDATE IDCardSetStates SET UpdateEffectMode = UpdateEffectMode | " +  // 2 = Anwesenheit aus TE gepflegt
                                      ((int)TSUpdateEffectModes.AnwesenheitAusTe).ToString() +
                                      " WHERE Cardcode=@CardCode" +
                                       GetTE2DBPresencePin(teToSave) + ";";
            }

            // This is a bit test, so any event type containing the RTE_MDU_ERM bit triggers the
            // area zone update, whether or not it was a presence event.
            if ((eventType & (int)TSTEVENTTYPE.RTE_MDU_ERM) > 0)
            {
                int areaZone = GetEnteredAreaZone(teToSave);

                cmdDb.Parameters.Add("@AreaZone", SqlDbType.Int).Value = areaZone;
                cmdDb.Parameters.Add("@LastAreaZoneChange", SqlDbType.DateTime).Value = teToSave.TEventTime;

                cmdDb.CommandText += "IF (SELECT COUNT(*) FROM Presence WHERE CardCode=@CardCode)=0 " +
                        " INSERT INTO Presence " +
                        " (CardCode, LastDeviceID, AreaZone, LastAreaZoneChange) " +
                        " VALUES (@CardCode, @DeviceID, @AreaZone, @LastAreaZoneChange)" +
                        "ELSE " +
                        " UPDATE Presence SET " +
                        " LastAreaZoneChange=@LastAreaZoneChange " +
                        " ,AreaZone=@AreaZone " +
                        " ,LastDeviceID=@DeviceID ";
                // Same ordering rule as for presence: an older event does not overwrite a newer
                // area zone change.
                cmdDb.CommandText += " WHERE CardCode=@CardCode AND isnull(LastAreaZoneChange, CONVERT(datetime, '01.01.2000', 104)) <= @LastAreaZoneChange";
            }

            // CommandText starts empty and is only appended to, so an empty text means there is
            // nothing to update.
            if ((cmdDb.CommandText != null) && (!cmdDb.CommandText.Equals("")))
            {
                int affectedRows = _SysEnv.DB.ExecuteNonQuery(cmdDb, TSLogCategories.Subtask, "Anwesenheit aktualisieren ");

                if (affectedRows == -1)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), "Fehler beim Speichern des Anwesenheitsstatus. sqlcmd=" + cmdDb.CommandText, DeviceID, ProtocolType);
                }
            }
        }

        /// <summary>
        /// Default limits the set-state update to the card's rows on other devices; subclasses can
        /// return a different condition.
        /// </summary>
        protected virtual string GetTE2DBPresencePin(TSDatagrammer.TEStruct te)
        {
            return (" AND DeviceID != @DeviceID");
        }

        /// <summary>
        /// Finishes a read run: rows of this device still in state TeNotParsed are set to state 2,
        /// presence is refreshed, errors turn the result into Error, the NOLICENCE marker is added
        /// when unlicensed and the state is saved.
        /// </summary>
        protected TSGetTEResult GetTE2DBStatistics(int totalErrors, int parseErrors, TSGetTEResult res)
        {
            if (res == TSGetTEResult.Eof)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalIsEof"), "Terminal enthält momentan keine Terminalereignisse.", DeviceID, ProtocolType);
            }

            SqlCommand cmdDb = _SysEnv.DB.CreateSqlCommand();

            cmdDb.CommandType = CommandType.Text;
            cmdDb.CommandText = "UPDATE TE SET " +
                                "TEStorageState=" + 2.ToString() +
                                "  WHERE " +
                                "DeviceID=" + DeviceID.ToString() +
                                "    AND " +
                                "TEStorageState=" + ((int)TSTEStorageStates.TeNotParsed).ToString();

            int teUpdAffectedRows = _SysEnv.DB.ExecuteNonQuery(cmdDb);

            // The base RefreshPresence does nothing and returns true.
            RefreshPresence();

            if (totalErrors > 0)
            {
                res = TSGetTEResult.Error;
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                        "Beim Terminalereignisse verarbeiten sind " + totalErrors.ToString() + " Fehler aufgetreten.", DeviceID, ProtocolType);
            }

            if (parseErrors > 0)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    "Beim Terminalereignisse parsen sind " + parseErrors.ToString() + " Fehler aufgetreten.", DeviceID, ProtocolType);
            }

            InsertNotLicensedTE();

            SaveTerminalState();


            return (res);
        }

        /// <summary>
        /// Adds one NOLICENCE marker event for this device; the IF COUNT check keeps it to a single
        /// row with that storage state, so repeated runs add no more.
        /// </summary>
        protected void InsertNotLicensedTE()
        {
            if (!IsLicensed)
            {
                SqlCommand cmdDb;

                cmdDb = _SysEnv.DB.CreateSqlCommand();

                cmdDb.CommandType = CommandType.Text;
                cmdDb.Parameters.Add("@TEventType", SqlDbType.Int).Value = (int)TSTEVENTTYPE.RTE_NO_LICENCE;
                cmdDb.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
                cmdDb.Parameters.Add("@TEStorageState", SqlDbType.Int).Value = (int)TSTEStorageStates.TeParsedAndConfirmed;

                cmdDb.CommandText = "IF (SELECT COUNT(*) FROM TE WHERE DeviceID=@DeviceID AND TEStorageState=@TEStorageState " +
                                        " AND CardCode='NOLICENCE')=0 " +
                                    "INSERT INTO TE ( " +
                                    "CardCode,   TEventTime, TEventType,  DeviceID, TEGetTime, TEStorageState) " +
                                    "VALUES ('NOLICENCE', getdate(), @TEventType, @DeviceID, getdate(), @TEStorageState);";

                int insertedRows = _SysEnv.DB.ExecuteNonQuery(cmdDb);

                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"),
                    "AffectedRows=" + insertedRows.ToString() + "; Terminal nicht lizensiert. ", DeviceID, ProtocolType);
            }
        }


        public virtual TSSetToDeviceResult SetSynchronisation()
        { return TSSetToDeviceResult.Ok; }

        /// <summary>
        /// Runs before reading with the same deadline and error counter as GetTE2DB; returning
        /// Error makes GetTE2DB stop before reading any event.
        /// </summary>
        protected virtual TSSetToDeviceResult RecallTE(bool forceGet, long EndTimeTicks, ref int totalErrors)
        { return TSSetToDeviceResult.Ok; }

        protected virtual bool RefreshPresence()
        { return true; }

        /// <summary>
        /// Moves the completion time forward only, so an earlier time never overwrites a later one.
        /// </summary>
        protected void setTEGetLastCompleteOk(DateTime lastOkTime)
        {
            if (teGetLastCompleteOk < lastOkTime) teGetLastCompleteOk = lastOkTime;
        }

        protected void LogSentData(string content, EnumSendLogFilenameType filename)
        {
            LogSentData(content, filename, logwriteMode.Append);
        }

        /// <summary>
        /// Appends content to the device's sent-data log for the given file type; the file is
        /// recreated first when mode is Create or a delete request is pending for that type.
        /// </summary>
        protected void LogSentData(string content, EnumSendLogFilenameType filename, logwriteMode mode)
        {
            string SENTLOGPATH = RENBETIX.TService.BusinessLayer.Service.TSEnvironment.LogDirPath + @"\" + "LOGDEVICE" + @"\" + this.ProtocolType.ToUpper() + @"\";

            if (!System.IO.Directory.Exists(SENTLOGPATH)) System.IO.Directory.CreateDirectory(SENTLOGPATH);

            // File name is the lower-cased flag name plus the device ID padded to five digits,
            // e.g. base00042.txt for Base on device 42.
            string logFile = SENTLOGPATH + filename.ToString().ToLower() + DeviceID.ToString().PadLeft(5, '0') + ".txt";

            // All bits of filename must be pending for the request to count; it is cleared after
            // the file is recreated so the next write appends again.
            if ((mode == logwriteMode.Create) || 
                ((this.logSentDataRequestDelete & filename) == filename))
            {
                StreamWriter writer = File.CreateText(logFile);
                writer.Close();
                this.logSentDataRequestDelete &= ~filename;
                // Only ACX logs get a header line with machine name, file path and creation time
                // at the top of a recreated file.
                if (this.ProtocolType.ToUpper() == TSTerminalProtocols.ACX.ToString())
                {
                    content = @"\\" + Environment.MachineName + " " + logFile + " Created:" + DateTime.Now.ToString() + "\r\n" + content;
                }
            }
            StreamWriter st = File.AppendText(logFile);

            st.Write(content);
            st.Flush();
            st.Close();
        }

        /// <summary>
        /// Long time string plus milliseconds padded to three digits, so 45 ms is written as
        /// ".045".
        /// </summary>
        protected string getLogTime()
        {
            DateTime dt = DateTime.Now;

            return (dt.ToLongTimeString() + "." + dt.Millisecond.ToString().PadLeft(3, '0'));
        }

        //Cardcode von der Sendeliste für dieses Terminal löschen

        protected void ResetSendCardCode(string cardCode)
        {
            // Removes a card from this device's send list by clearing ToSendNow and its update
            // effect mode, then logs an Error-category entry; exceptions are only logged.
            try
            {
                SqlCommand cmd = _SysEnv.DB.CreateSqlCommand();

                cmd.CommandType = CommandType.Text;

                cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
                cmd.Parameters.Add("@CardCode", SqlDbType.Char).Value = cardCode;
                cmd.Parameters.Add("@UpdEffectModeNone", SqlDbType.Int).Value = (int)TSUpdateEffectModes.None;

                cmd.CommandText = " UPDATE IDCardSetStates SET ToSendNow = 0, UpdateEffectMode = @UpdEffectModeNone " +
                    "    WHERE CardCode=@CardCode AND DeviceID=@DeviceID; ";

                _SysEnv.DB.ExecuteNonQuery(cmd);

                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                    "Cardcode=" + cardCode.Trim() + " nicht senden. Im Cardcode wurden ungültige Zeichen (nicht-HEX) gefunden.", DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                    "Cardcode=" + cardCode + ". " + ex.ToString(), DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
            }
        }

        /// <summary>
        /// Valid when a licence entry whose protocol name occurs in ProtocolType (case-insensitive)
        /// is unlimited or lists this device's serial number; e.g. an entry "ADC" matches
        /// ProtocolType "ADCZ". An exception defers to TerminalLicenceExceptionHandling, which
        /// returns false in this base class.
        /// </summary>
        protected virtual bool CheckTerminalLicence(TSLicence licence)
        {
            bool terminalValidLicence = false;
            //Lesen der aktuellen Seriennummer, wenn noch nicht durchgeführt
            try
            {
                if (licence != null)
                {
                    foreach (TSProtocolLicence protocolLicence in licence.ProtocolLicences)
                    {
                        //ACX800XS,ADCZ,ITX
                        if (ProtocolType.Trim().IndexOf(protocolLicence.Protocol.ToString().Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // An unlimited protocol licence ends the search at once.
                            if (protocolLicence.IsUnLimited)
                            {
                                terminalValidLicence = true;
                                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalLicence"),
                                    "Protokolllizenz für Terminal gültig.", DeviceID, ProtocolType, "Valid");
                                break;
                            }
                            else
                            {
                                // Fetches the serial number before comparing; trimmed licence
                                // serials are compared case-sensitively with serialNumberOpMode.
                                GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetSerialNumber);
                                foreach (string serialNo in protocolLicence.SerialNumbers)
                                {
                                    if (serialNo.Trim().Equals(serialNumberOpMode))
                                    {
                                        terminalValidLicence = true;
                                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalLicence"),
                                            "Seriennummerlizenz für Terminal gültig.", DeviceID, ProtocolType, "Valid");
                                    }
                                }
                            }
                        }

                    }

                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalLicence"),
                        "Lizenzobjekt nicht referenziert.", DeviceID, ProtocolType);

                }
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalLicence"),
                    "Fehler bei" + ex.ToString(), DeviceID, ProtocolType);

                terminalValidLicence = TerminalLicenceExceptionHandling();
            }
            if (!terminalValidLicence)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalLicence"),
                    "Für das Terminal wurde keine gültige Lizenzierung gefunden.", DeviceID, ProtocolType, "Invalid");
            }

            return terminalValidLicence;
        }

        protected virtual void PreSetToDevice(int action, string dataToSend)
        {
        }

        /// <summary>
        /// Reads and verifies the licence file, returning the default licence when the file is
        /// missing, unreadable, has a wrong authentication code or has expired.
        /// </summary>
        protected TSLicence GetLicence()
        {
            TSLicence TerminalLicence = new TSLicence();
            try
            {
                TerminalLicence.LicenceFilePath = _SysEnv.licenceDirPath;
                // The licence file is always looked up in a bin folder; the suffix is added unless
                // the configured path already contains \bin.
                if (!TerminalLicence.LicenceFilePath.Contains(@"\bin"))
                {
                    TerminalLicence.LicenceFilePath += @"\bin";
                }
                TerminalLicence.ReadFromXml();
                if (TerminalLicence.CheckAuthentCode())
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sCheckLicenceFile"), "AuthentCode der Lizenzdatei korrekt. Lizenz eingelesen.", DeviceID, ProtocolType, "Ok");
                    // Extends the expiry to 23:59:59 of its date, so a licence dated at midnight
                    // stays valid through that whole day.
                    TerminalLicence.ValidToDate = TerminalLicence.ValidToDate.AddHours(23);
                    TerminalLicence.ValidToDate = TerminalLicence.ValidToDate.AddMinutes(59);
                    TerminalLicence.ValidToDate = TerminalLicence.ValidToDate.AddSeconds(59);
                    if (DateTime.Now.Ticks <= TerminalLicence.ValidToDate.Ticks)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sCheckLicenceFile"), "Lizenzablaufdatum geprüft. Lizenzdatei akzeptiert.", DeviceID, ProtocolType, "Valid");
                    }
                    else
                    {
                        TerminalLicence.SetDefaultLicence();
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sCheckLicenceFile"), "Lizenzdatum ist abgelaufen. Bitte Lizenz erneuern. Verwende Standardlizenz.", DeviceID, ProtocolType, "Expired");
                    }
                }
                else
                {
                    TerminalLicence.SetDefaultLicence();
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sCheckLicenceFile"), "AuthentCode der Lizenzdatei falsch. Verwende Standardlizenz.", DeviceID, ProtocolType, "Invalid");
                }
            }
            catch (FileNotFoundException ex)
            {
                TerminalLicence.SetDefaultLicence();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sCheckLicenceFile"), "Lizenzdatei nicht gefunden. Verwende Standardlizenz. " + ex.ToString(), DeviceID, ProtocolType);
            }
            catch (Exception ex)
            {
                TerminalLicence.SetDefaultLicence();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sCheckLicenceFile"), "Verwende Standardlizenz. " + ex.ToString(), DeviceID, ProtocolType);
            }
            return TerminalLicence;
        }

        /// <summary>
        /// Recomputes the quality from the current fields without changing any other state.
        /// </summary>
        private void computeConnQoSPercent()
        {
            var terminaStateModel = TerminalStateToTerminalStateModel(this);
            this.connQoSPercent = TerminalService.ComputeConnQoSPercent(terminaStateModel);
        }

        /// <summary>
        /// Copies the instance state into a TerminalStateModel and fills the model's op-mode
        /// details from the opMode string; TerminalStateModelToTerminalState is the reverse step.
        /// </summary>
        protected static TerminalStateModel TerminalStateToTerminalStateModel(TSTerminal tsTerminal)
        {
            var terminaStateModel = new TerminalStateModel
            {
                DeviceId = tsTerminal.DeviceID,
                ConnLastOk = tsTerminal.connLastOk,
                ConnLastErr = tsTerminal.connLastErr,
                ConnQoSPercent = tsTerminal.connQoSPercent,
                ConnStates = tsTerminal.connStates,
                ConnTests = tsTerminal.connTests,
                LastErrorMessage = tsTerminal.lastErrorMessage,
                LastGetOpModeOk = tsTerminal.lastGetOpModeOk,
                SerialNumber = tsTerminal.serialNumberOpMode,
                HWDefLastCompleteOk = tsTerminal.HWDefLastCompleteOk,
                IsLicensed = tsTerminal.isLicensed,
                LastRamInit = tsTerminal.lastRamInit,
                LastTermBoot = tsTerminal.lastTermBoot,
                ResetLastCompleteOk = tsTerminal.ResetLastCompleteOk,
                SetTimeLastCompleteOk = tsTerminal.SetTimeLastCompleteOk,
                SyncLastOk = tsTerminal.syncLastOk,
                TEGetLastCompleteOk = tsTerminal.teGetLastCompleteOk,
            };
            TerminalService.UpdateTerminalStateModelFromOpModeString(tsTerminal.opMode, terminaStateModel);
            return terminaStateModel;
        }

        /// <summary>
        /// Copies a computed model back into the fields; a model for another device is rejected
        /// with an error log and no field changes.
        /// </summary>
        protected void TerminalStateModelToTerminalState(TerminalStateModel terminalStateModel)
        {
            if (this.DeviceID == terminalStateModel.DeviceId)
            {
                this.connLastOk = terminalStateModel.ConnLastOk;
                this.connLastErr = terminalStateModel.ConnLastErr;
                this.connQoSPercent = terminalStateModel.ConnQoSPercent;
                this.connStates = terminalStateModel.ConnStates;
                this.connTests = terminalStateModel.ConnTests;
                this.lastErrorMessage = terminalStateModel.LastErrorMessage;
                this.lastGetOpModeOk = terminalStateModel.LastGetOpModeOk;
                this.serialNumberOpMode = terminalStateModel.SerialNumber;
                this.HWDefLastCompleteOk = terminalStateModel.HWDefLastCompleteOk;
                this.isLicensed = terminalStateModel.IsLicensed;
                this.lastRamInit = terminalStateModel.LastRamInit;
                this.lastTermBoot = terminalStateModel.LastTermBoot;
                this.ResetLastCompleteOk = terminalStateModel.ResetLastCompleteOk;
                this.SetTimeLastCompleteOk = terminalStateModel.SetTimeLastCompleteOk;
                this.syncLastOk = terminalStateModel.SyncLastOk;
                this.teGetLastCompleteOk = terminalStateModel.TEGetLastCompleteOk;
                // opMode is rebuilt from the model on top of the current string rather than
                // replaced outright.
                this.opMode = TerminalService.UpdateOpModeStringFromTerminalStateModel(terminalStateModel, this.opMode);
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                   $"TerminalState ConnLastOk='{terminalStateModel.ConnLastOk}' ConnLastErr='{terminalStateModel.ConnLastErr}' ConnTests='{terminalStateModel.ConnTests}' ConnStates='{terminalStateModel.ConnStates}' ConnQosPercent='{terminalStateModel.ConnQoSPercent}",
                    this.DeviceID, this.ProtocolType);
            }
            else
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"),
                    "DeviceId stimmt nicht überein. TerminalState nicht aktualisiert.", DeviceID, ProtocolType);
            }
        }

        protected virtual bool TerminalLicenceExceptionHandling()
        { return (false); }

        /// <summary>
        /// Sends one card telegram when the card needs sending, retrying up to three attempts (one
        /// for ACX), and on success records the sent telegram and timestamps in IDCardSetStates. A
        /// card that does not need sending is removed from the send list and reported as Ok.
        /// </summary>
        private TSSetToDeviceResult sendAndUpdate1IDCard(string cardCode, string cardTele, DateTime lastTSUpdate, ref int errors)
        {
            bool timeout = false;
            long startTicks = DateTime.Now.Ticks;

            // Codes are trimmed before all lookups and updates so padded codes match their rows.
            cardCode = cardCode.Trim();

            TSSetToDeviceResult res = TSSetToDeviceResult.Error;
            int retryCounter = 1;
            long timeRequired = 0;
            long timeRequiredAll = 0;

            Stopwatch timer = new Stopwatch();
            // If we need to send the ID Card, then we will mark this ID Card in the database
            bool send = _DeviceData.CheckCardCode(cardCode) || (cardCode.Contains("?"));

            // Validity is updated for every card before the send decision takes effect; cards
            // containing "?" are always sent.
            DeviceData.SetIdCardsValidityNow(cardCode);

            timeRequired = timer.ElapsedMilliseconds;
            timeRequiredAll += timeRequired;

            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Ausweis senden",
                                DeviceID, ProtocolType, null, timeRequired);

            if (send)
            {
                timer.Restart();
                // Each failed attempt sets timeout so a later success is logged as a successful
                // retry.
                do
                {
                    res = Send1IDCard(cardTele);
                    if (res == TSSetToDeviceResult.Error)
                    {
                        timeout = true;
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                            "Versuch " + retryCounter.ToString() + " fehlgeschlagen. CardCode=" + cardCode, DeviceID, ProtocolType, res.ToString(), timer.ElapsedMilliseconds);
                    }

                    if ((res == TSSetToDeviceResult.Ok) && (timeout))
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                            "Wiederholung bei Versuch " + retryCounter.ToString() + " erfolgreich. CardCode=" + cardCode, DeviceID, ProtocolType, res.ToString(), timer.ElapsedMilliseconds);
                    }

                    // Two failures followed by a success leave retryCounter at 4, so the log
                    // reports three attempts.
                    retryCounter++;
                }
                while ((res == TSSetToDeviceResult.Error) && (retryCounter <= 3) && (!protocolType.Equals("ACX")));

                timeRequired = timer.ElapsedMilliseconds;
                timeRequiredAll += timeRequired;
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), 
                    "Senden Cardcode=" + cardCode, DeviceID, ProtocolType, res.ToString(), timeRequired);


                timer.Restart();
                if (res == TSSetToDeviceResult.Ok)
                {
                    SqlCommand cmdUpdateState = _SysEnv.DB.CreateSqlCommand();

                    cmdUpdateState.CommandType = CommandType.Text;

                    cmdUpdateState.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
                    cmdUpdateState.Parameters.Add("@CardCode", SqlDbType.Char).Value = cardCode;
                    cmdUpdateState.Parameters.Add("@CardTele", SqlDbType.Char).Value = cardTele;
                    cmdUpdateState.Parameters.Add("@LastTSUpdateInLastSetting", SqlDbType.DateTime).Value = lastTSUpdate;
                    cmdUpdateState.Parameters.Add("@UpdEffectModeNone", SqlDbType.Int).Value = (int)TSUpdateEffectModes.None;

                    // Records what was sent: ValidityNow is copied to ValidityInLastSetting, the
                    // telegram and send time are stored, and the send request and effect mode are
                    // cleared.
                    cmdUpdateState.CommandText = "  UPDATE IDCardSetStates SET " +
                        "   LastTSUpdateInLastSetting = @LastTSUpdateInLastSetting " +
                        "   ,ValidityInLastSetting     = (SELECT ValidityNow FROM IDCardSetStates " +
                        "       WHERE CardCode=@CardCode AND DeviceID=@DeviceID)" +
                        "   ,LastSendTime              = GETDATE()" +
                        "   ,LastSendData              = @CardTele " +
                        "   ,ToSendNow                 = null " +
                        "   ,UpdateEffectMode          = @UpdEffectModeNone" +
                        "  WHERE CardCode=@CardCode AND DeviceID=@DeviceID; ";

                    _SysEnv.DB.ExecuteNonQuery(cmdUpdateState);
                }
                // Only real send attempts affect the connection state.
                SetTerminalState(res);
            }


            timeRequired = timer.ElapsedMilliseconds;
            timeRequiredAll += timeRequired;
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), 
                                   "Update IdCardSetStates", DeviceID, ProtocolType, res.ToString(), timeRequired);

            timer.Restart();
            // res starts as Error and changes only when a send happens, so a card not sent lands
            // here and is cleared from the send list instead of counted as an error.
            if (res == TSSetToDeviceResult.Error)
            {
                if (send)
                {
                    errors++;

                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Cardcode=" + cardCode + " nicht gesendet. ; Versuche=" + (retryCounter - 1).ToString() + 
                        "; Terminalantwort=" + InBuffer, DeviceID, ProtocolType, res.ToString());
                }
                else
                {
                    ResetSendCardCode(cardCode);
                    res = TSSetToDeviceResult.Ok;
                }

            } else
            {
                // A code of ten question marks on a device type containing "AC", with a telegram
                // whose first "0" is after its first character, is logged as a message instead of
                // the usual debug line.
                if (cardCode.Equals("??????????") && cardTele.IndexOf("0") > 0 && deviceType.Contains("AC"))
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                       "Wildcard nie zutrittsberechtigt! Cardcode=" + cardCode, DeviceID, ProtocolType, res.ToString(), timer.ElapsedMilliseconds);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Cardcode=" + cardCode + "; CardTele=" + cardTele.ToString() + "); Versuche=" + (retryCounter - 1).ToString(), DeviceID, ProtocolType, res.ToString(), timer.ElapsedMilliseconds);
                }
            }

            // State is saved after every card, so the connection state stored in the database
            // follows each individual send.
            SaveTerminalState();

            timeRequired = timer.ElapsedMilliseconds;
            timeRequiredAll += timeRequired;
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), 
                                   "sendAndUpdate1IdCard beendet", DeviceID, ProtocolType, res.ToString(), timeRequired);


            timer.Stop();

            return (res);
        }

    }
}
