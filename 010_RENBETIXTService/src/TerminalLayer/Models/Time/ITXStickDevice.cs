/*
 * Models a time terminal that exchanges all its data through files. Base data, ID cards and
 * pending commands are held in three string dictionaries and mirrored to base.txt, state.txt and
 * cmd.txt in a storage folder named after the serial number or, failing that, the device ID.
 * Terminal events arrive either as .bxt/.txt files found under that folder or as byte buffers
 * handed to SyncData. Both paths fill the te list, check an optional CRC line and then call the
 * base class's GetTE2DB, while Get1TE serves the list one line per call. SyncData is the bit-mask
 * driven entry point: it imports the received files, queues commands in cmd (single-letter keys,
 * null while inactive, a string once queued) and returns the files to send back. PackDatagram and
 * UnpackDatagram pass data through unchanged here and are virtual hooks, and several methods test
 * for the exact type ITXStickDevice so that subclasses get other separators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RENBETIX.Misc;
using RENBETIX.TService;
using RENBETIX.TService.BusinessLayer.Service;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models.Time
{
    /// <summary>
    /// ITX-Stickterminal
    /// </summary>
    public class ITXStickDevice : ITXDevice
    {
        #region fields

        #region public

        /// <summary>
        /// Basis-Datei
        /// </summary>
        public FileInfo fileBase;

        /// <summary>
        /// State-Datei
        /// </summary>
        public FileInfo fileState;

        /// <summary>
        /// Cmd-Datei
        /// </summary>
        public FileInfo fileCmd;

        #endregion public

        #region protected

        /// <summary>
        /// Zähler der importierten TE
        /// </summary>
        protected int countImportTE;

        /// <summary>
        /// Aktuell gelesene Te-Datei
        /// </summary>
        protected FileInfo currentImportFile;

        /// <summary>
        /// Liste der zu importierenden Terminalereignisse
        /// </summary>
        protected List<string> te;

        /// <summary>
        /// Dictonary für die Karten. Kartencode als Key und Kartendaten als Value.
        /// </summary>
        protected Dictionary<string, string> idCards;

        /// <summary>
        /// Dictonary für die Basisdaten. Sektionskonstante als Key und Parameterdaten als Value.
        /// </summary>
        protected Dictionary<string, string> baseData;

        /// <summary>
        /// Dictonary für die Dateiverteenmechanismen. Entsprechend dem Schlüssel in der CMD-Datei.
        /// </summary>
        protected Dictionary<string, string> cmd;

        /// <summary>
        /// Datenverzeichnis des Terminals
        /// </summary>
        protected DirectoryInfo dataDir;

        #endregion protected

        #region private

        /// <summary>
        /// Checksum text taken from a "CRC:" line of the last event data read. It stays empty when
        /// the data had no such line, and in that case the CRC comparison is skipped.
        /// </summary>
        protected string teCrcRead = string.Empty;

        /// <summary>
        /// Running CRC-16 over every non-CRC line read. ReadTEDataFromStream restarts it at 0xFFFF
        /// before each file or buffer.
        /// </summary>
        protected ushort teCrcCompute = 0xFFFF;

        /// <summary>
        /// File names relative to dataDir. InitTerminalProperties builds fileBase, fileState and
        /// fileCmd from them, and the TSFile objects returned by BaseData, IdCards and Cmd carry
        /// the same names.
        /// </summary>
        protected string fileNameBase = "base.txt";

        protected string fileNameState = "state.txt";

        protected string fileNameCmd = "cmd.txt";

        /// <summary>
        /// Pattern for event files that GetTE2DB searches recursively. SyncData also strips the '*'
        /// and uses ".bxt" as a case-insensitive suffix to recognise event files among the received
        /// ones.
        /// </summary>
        protected string fileNamePattern1Te = "*.bxt";
        /// <summary>
        /// The constructor replaces this with a device-specific pattern. For DeviceID 42 it becomes
        /// protocolType followed by "00042*.txt", so only text files carrying this terminal's
        /// padded ID are imported.
        /// </summary>
        protected string fileNamePattern2Te = "*.txt";
        /// <summary>
        /// Prefix pattern for log files. SyncData removes the '*' and routes every received file
        /// whose name starts with "LOG", in any case, to GetLogEventsFromStream2DB.
        /// </summary>
        protected string fileNamePatternLog = "LOG*";

        /// <summary>
        /// Initial capacity for the cmd dictionary and its copies. The constructor lowers it to 8
        /// before InitTerminalProperties runs ClearCmd, which matches the eight command letters.
        /// </summary>
        protected int cmdCount = 10;

        /// <summary>
        /// Line separator used when the dictionaries are serialised to file content.
        /// </summary>
        protected string crlf = "\r\n";

        #endregion private
        #endregion fields

        #region constructors
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="deviceID">ID des Terminals</param>
        /// <param name="logger">Applikationslogger</param>
        /// <param name="sysenv">TService-Environment</param>
        public ITXStickDevice(int deviceID, TSLogger logger, TSEnvironment sysenv) : base(deviceID, logger, sysenv)
        {
            // InitTerminalProperties must run after cmdCount and cardCodeLen are assigned.
            // ClearCmd sizes the command dictionary with cmdCount, and reading state.txt cuts card
            // codes with cardCodeLen.
            connectionType = ConnectionTypes.HostStandardFileProg;
            //Instanzierung des Datagrammers dieser Klasse, protocolType und Filepattern wird gesetzt
            datagrammer = new ITXStickDatagrammer(DeviceData);
            // PadLeft gives five digits for IDs up to 99999. Longer IDs are used as they are, e.g.
            // 123456 stays "123456".
            fileNamePattern2Te = protocolType + (DeviceID).ToString().PadLeft(5, '0') + "*.txt";

            //cardCodeLen für Stickterminals
            this.cardCodeLen = 22;

            cmdCount = 8;
            try
            {
                // If initialisation throws, the catch logs it and points dataDir at the process's
                // current directory. Collections created before the failure stay, but fileBase,
                // fileState or fileCmd may remain null.
                InitTerminalProperties();
            }
            catch (Exception exc)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                        "Konstruktor ITXOfflineDevice. " + exc.ToString(),
                        this.DeviceID, this.ProtocolType);
                // Verzeichnis auf Exe setzen. keine dev-Verzeichnisse zulassen.
                this.dataDir = new DirectoryInfo(Environment.CurrentDirectory);
            }
            // Logs the data directory that was chosen. The null-conditional keeps this line from
            // throwing if dataDir was never assigned.
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Datenpfad=" + dataDir?.ToString(),
    this.DeviceID, this.ProtocolType);


        }
        #endregion constructors

        #region properties

        /// <summary>
        /// Datenverzeichnis
        /// </summary>
        public DirectoryInfo DataDir
        {
            get { return this.dataDir; }
        }

        /// <summary>
        /// Type to Device
        /// </summary>
        public virtual TSFile Cmd
        {
            // Builds a fresh TSFile on each read from a copy of cmd, so callers cannot change the
            // live command set through the result.
            get
            {
                Dictionary<string, string> tmpDic = new Dictionary<string, string>(cmdCount);
                // Values are cloned into the copy. Null values are carried over unchanged and
                // dropped by the next loop.
                foreach (KeyValuePair<string, string> pair in cmd)
                {
                    tmpDic.Add(pair.Key, (pair.Value != null ? (string)pair.Value.Clone() : null));
                }
                // Every key whose value in cmd is null is removed from the copy, so only commands
                // queued since the last ClearCmd or RemoveCommand reach the file. For example,
                // after AddCommand(8, null) the copy keeps "v" and "c" and loses the other six
                // letters.
                foreach (string key in cmd.Keys)
                {
                    if (cmd[key] == null)
                    {
                        // Terminalspezifische Varianten löschen, die im Mix zu falschen Werten führen (z.B Kommando s und d)
                        tmpDic.Remove(key);
                    }
                }
                // The content comes from TSHelper.DictionaryKeysToByteArray over the pruned copy,
                // joined with crlf. When nothing is queued the copy is empty, and SyncData checks
                // the resulting content to decide whether to send the file.
                TSFile retCmd = new TSFile(fileNameCmd, TSHelper.DictionaryKeysToByteArray(tmpDic, false, crlf));
                // parentDir is the serial number without dots, the same name GenDataDirPath uses
                // for the storage folder (which additionally trims it). For example, "12.345678"
                // gives "12345678".
                retCmd.parentDir = this.serialNumber.Replace(".", "");
                return retCmd;
            }
        }

        /// <summary>
        /// Type to Device
        /// </summary>
        public TSFile BaseData
        {
            get
            {
                // Serialises the values of baseData, joined with crlf, into base.txt content for
                // the terminal's folder. ReadBaseDataFromFile and SetDeviceData fill the
                // dictionary.
                TSFile retFile = new TSFile(fileNameBase, TSHelper.DictionaryValuesToByteArray(this.baseData, true, crlf));
                retFile.parentDir = this.serialNumber.Replace(".", "");
                return retFile;
            }
        }

        /// <summary>
        /// File to Device
        /// </summary>
        public TSFile IdCards
        {
            get
            {
                // Sends the card telegrams held in idCards under the name state.txt, the same file
                // ReadStateDataFromFile loads at start-up.
                TSFile retFile = new TSFile(fileNameState, TSHelper.DictionaryValuesToByteArray(this.idCards, true, crlf));
                retFile.parentDir = this.serialNumber.Replace(".", "");
                return retFile;
            }
        }

        #endregion properties

        #region methods


        #region public

        /// <summary>
        /// Verbindung herstellen. Nicht E-Reader.
        /// </summary>
        public override void Connect()
        {
            // No connection is opened for this file-based terminal. Connect only checks for
            // disposal and sets the flag.
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            this.connected = true;
        }

        /// <summary>
        /// Verbindung trennen
        /// </summary>
        public override void DisConnect()
        {
            // Only resets the handle and the flag. Unlike Connect, it has no disposal check.
            this.connectionHandle = 0;
            connected = false;
        }

        /// <summary>
        /// Kommandos und Daten zum Terminal senden.
        /// </summary>
        /// <param name="cmds"></param>
        /// <param name="files"></param>
        /// <param name="retFiles"></param>
        /// <param name="message"></param>
        /// <param name="retErrMess"></param>
        /// <returns></returns>
        public override bool SyncData(string cmds, List<TSFile> files, ref List<TSFile> retFiles, ref string message, ref string retErrMess)
        {
            // Received files are processed first, then the bits of cmds queue commands in a fixed
            // order, and last the outgoing files are collected. retVal turns false on any failure,
            // but the remaining files and bits are still processed, and the texts collect in
            // message and retErrMess.
            bool retVal = true;

            //Vorbelegungen
            retFiles = new List<TSFile>();
            message = string.Empty;
            retErrMess = string.Empty;

            // cmds is a decimal bit mask. An empty, null or non-numeric value leaves cmdInt at 0,
            // so only the received files are imported, and the cmd file goes out only if commands
            // were already queued. For example, "200" = 128 + 64 + 8 triggers reset, view-TE and
            // ID card generation.
            int cmdInt = 0;
            if (!string.IsNullOrEmpty(cmds))
            {
                try
                {
                    cmdInt = Convert.ToInt32(cmds);
                }
                catch { }
            }
            string tmpMess = string.Empty;

            // Null entries in files are skipped. The two name checks below are independent, so a
            // file named like "LOGx.bxt" would be imported both as events and as log.
            if (files != null)
            {
                TSGetTEResult getTEres = TSGetTEResult.Ok;
                foreach (TSFile file in files)
                {
                    tmpMess = string.Empty;
                    if (file != null)
                    {
                        try
                        {
                            if (file.fileName.EndsWith(this.fileNamePattern1Te.Replace("*", ""), StringComparison.OrdinalIgnoreCase))
                            {
                                // The event buffer goes through GetTEFromStream2DB. Eof and Ok
                                // both count as success; only Error marks the file as failed.
                                getTEres = this.GetTEFromStream2DB(file.fileContent);
                                if (getTEres != TSGetTEResult.Error)
                                {
                                    // Erfolgsmeldung
                                    tmpMess = "Terminalereignisse aus Datei " + file.fileName + " eingelesen.";
                                    // Each message is prefixed with "TS: " and ended with CRLF,
                                    // appended in processing order.
                                    message = message + "TS: " + tmpMess + "\r\n";

                                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    tmpMess, this.DeviceID, this.ProtocolType, getTEres.ToString(), 0);
                                }
                                else
                                {
                                    // Fehlermeldung
                                    retVal = false;
                                    tmpMess = "Fehler beim Importieren des Dateiinhalts aus " + file.fileName;
                                    retErrMess = retErrMess + "TS: " + tmpMess + "\r\n";
                                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    tmpMess, this.DeviceID, this.ProtocolType, getTEres.ToString(), 0);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            retVal = false;
                            tmpMess = "ImportTE " + exc.ToString();
                            retErrMess = retErrMess + "TS: " + tmpMess + "\r\n";
                            _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    "TEImport: " + tmpMess, this.DeviceID, this.ProtocolType, null, 0);
                        }



                        // Log einlesen und in Datenbank schreiben
                        try
                        {
                            tmpMess = string.Empty;
                            // Log files are recognised by name prefix, not suffix. They are parsed
                            // line by line into the application log rather than into terminal
                            // events.
                            if (file.fileName.StartsWith(fileNamePatternLog.Replace("*", ""), StringComparison.OrdinalIgnoreCase))
                            {
                                getTEres = this.GetLogEventsFromStream2DB(file.fileContent);
                                if (getTEres != TSGetTEResult.Error)
                                {
                                    // Erfolgsmeldung
                                    tmpMess = "Logereignisse aus Datei " + file.fileName + " eingelesen.";
                                    message = message + "TS: " + tmpMess + "\r\n";

                                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    tmpMess, this.DeviceID, this.ProtocolType, getTEres.ToString(), 0);
                                }
                                else
                                {
                                    // Fehlermeldung
                                    retVal = false;
                                    tmpMess = "Fehler beim Importieren des Dateiinhalts aus " + file.fileName;
                                    retErrMess = retErrMess + "TS: " + tmpMess + "\r\n";
                                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    tmpMess, this.DeviceID, this.ProtocolType, getTEres.ToString(), 0);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            retVal = false;
                            tmpMess = exc.ToString() + "\r\n";
                            retErrMess = retErrMess + "TS: " + tmpMess;
                            _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    "LogImport: " + tmpMess, this.DeviceID, this.ProtocolType, null, 0);
                        }
                    }
                }
            }

            tmpMess = string.Empty;
            // Reset is handled before the other command bits. ResetToDevice deletes base.txt,
            // state.txt and cmd.txt and queues 'r', and the commands set by the following bits are
            // queued on top of it.
            if ((cmdInt & 128) > 0)
            {
                this.ResetToDevice();
                tmpMess = "Reset gesetzt.";
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                tmpMess, this.DeviceID, this.ProtocolType);
                message = message + "TS: " + tmpMess + "\r\n";
            }
            // Each remaining command bit maps through AddCommand(int) to its letter: 8 to 'v', 4
            // to 'd', 256 to 'u', 2 to 'x' and 16 to 'c'. Every such call also sets 'c'.
            if ((cmdInt & 8) > 0)
            {
                this.AddCommand(8, null);
                tmpMess = "Kommando Terminalereignisse lesen gesetzt.";
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                tmpMess, this.DeviceID, this.ProtocolType);
                message = message + "TS: " + tmpMess + "\r\n";
            }
            if ((cmdInt & 4) > 0)
            {
                this.AddCommand(4, null);
                tmpMess = "Kommando Terminalereignisse löschen gesetzt.";
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                tmpMess, this.DeviceID, this.ProtocolType);
                message = message + "TS: " + tmpMess + "\r\n";
            }
            if ((cmdInt & 256) > 0)
            {
                this.AddCommand(256, null);
                tmpMess = "Kommando Terminalereignisse wiederherstellen gesetzt.";
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                tmpMess, this.DeviceID, this.ProtocolType);
                message = message + "TS: " + tmpMess + "\r\n";
            }
            if ((cmdInt & 2) > 0)
            {
                this.AddCommand(2, null);
                tmpMess = "Kommando Debug gesetzt.";
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                tmpMess, this.DeviceID, this.ProtocolType);
                message = message + "TS: " + tmpMess + "\r\n";
            }
            if ((cmdInt & 16) > 0)
            {
                this.AddCommand(16, null);
                tmpMess = "Kommando CMD umbenennen gesetzt.";
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                tmpMess, this.DeviceID, this.ProtocolType);
                message = message + "TS: " + tmpMess + "\r\n";
            }
            // Bit 32 regenerates base data through SetToDevice with the parameter groups i, s, f,
            // w and t. These are the same five sections that ReadBaseDataFromFile extracts.
            if ((cmdInt & 32) > 0)
            {
                // Basisdaten senden
                TSSetToDeviceResult result = TSSetToDeviceResult.Error;
                // PreSetToDeviceAction berechnen
                PreSetToDeviceActions preSetAction = PreSetToDeviceActions.None;
                if ((cmdInt & 128) == 0)
                {
                    // CMD-Datei löschen wenn kein Reset. Sonst wird die Datei mit dem Reset gelöscht.
                    preSetAction = PreSetToDeviceActions.DeleteFileCmd;
                }
                // Basisdaten erzeugen
                result = this.SetToDevice((int)TSLetters.Datenschnittstelle, "ParameterGroups=isfwt; PreSetToDeviceAction=" + ((int)preSetAction).ToString() + "; ");
                if (result == TSSetToDeviceResult.Error)
                {
                    // Fehlermeldung
                    retVal = false;
                    tmpMess = "Fehler beim Erzeugen der Basisdaten.";
                    retErrMess = retErrMess + "TS: " + tmpMess + "\r\n";
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    tmpMess, this.DeviceID, this.ProtocolType, result.ToString(), 0);
                }
                else
                {
                    // Erfolgsmeldung
                    tmpMess = "Basedaten.";
                    // BaseData is read after SetToDevice, so any change SetToDevice made to
                    // baseData is included. A failed generation adds no base file to retFiles.
                    retFiles.Add(this.BaseData);
                    message = message + "TS: " + tmpMess + "\r\n";
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    tmpMess, this.DeviceID, this.ProtocolType, result.ToString(), 0);
                }
            }
            if ((cmdInt & 64) > 0)
            {
                // Kartendaten senden
                TSSetToDeviceResult result = TSSetToDeviceResult.Error;
                // "1=1" is a WHERE condition that matches every row, so all ID cards from the
                // database are regenerated. SendIDCardsFromDB also writes state.txt and queues
                // 's'.
                result = this.SendIDCardsFromDB("1=1");
                if (result == TSSetToDeviceResult.Error)
                {
                    // Fehlermeldung
                    retVal = false;
                    tmpMess = "Fehler beim Erzeugen der Kartendaten.";
                    retErrMess = retErrMess + "TS: " + tmpMess + "\r\n";
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    tmpMess, this.DeviceID, this.ProtocolType, result.ToString(), 0);

                }
                else
                {
                    // Erfolgsmeldung
                    retFiles.Add(this.IdCards);
                    tmpMess = "Kartendaten erzeugt.";
                    message = message + "TS: " + tmpMess + "\r\n";
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                                    tmpMess, this.DeviceID, this.ProtocolType, result.ToString(), 0);
                }
            }
            // Bit 1 overrides everything queued above. ClearCmd resets every command to null, so
            // the returned cmd file carries no command. For example, cmds "9" (8 + 1) sends no
            // view-TE command at all.
            if ((cmdInt & 1) > 0)
            {
                this.ClearCmd();
                retFiles.Add(Cmd);
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                "Kommandos gelöscht. Leere Kommandodatei erzeugt.", this.DeviceID, this.ProtocolType);
            }
            else if (!string.IsNullOrEmpty(TSHelper.ByteArrayToString(Cmd.fileContent)))
            {
                // Without bit 1, the cmd file is added only when at least one command is queued,
                // that is, when its content is not empty.
                retFiles.Add(Cmd);
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                                "Kommandodatei erstellt.", this.DeviceID, this.ProtocolType);
            }
            return retVal;
        }

        /// <summary>
        /// Terminalereignisse mit Terminalereignis-ID=ParaInt löschen.
        /// </summary>
        /// <returns>Rückgabe der Operation</returns>
        public override TSSetToDeviceResult RecallTEFromDevice()
        {
            if (Disposed)
            {
                throw new Exception("ITXStickDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;
            // Queues 'u' together with 'c'. The result is Ok on every path after the disposal
            // check, since AddCommand(int) returns true in all cases.
            this.AddCommand(256, null);
            retVal = TSSetToDeviceResult.Ok;
            return retVal;
        }

        /// <summary>
        /// Hole Betriebsmodus-Informationen vom Terminal.
        /// </summary>
        /// <returns></returns>
        public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        {
            if (Disposed)
            {
                throw new Exception("ITXStickDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            // A file terminal has nothing to query, so the method returns Ok whatever actions
            // holds.
            return TSSetToDeviceResult.Ok;
        }
        #endregion public

        #region protected

        /// <summary>
        ///  Terminal in Grundzustand zurückversetzen.
        ///  Alle Datagrammer-spezifischen Daten sind gelöscht,
        ///  wie z.B. Bedienerkarten, Serverame, IP-Adresse etc.
        /// </summary>
        protected override TSSetToDeviceResult ResetToDevice()
        {
            if (Disposed)
            {
                throw new Exception("ITXFileDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            // Removes the three terminal files from dataDir. Each deletion error is logged and the
            // next file is still tried. The in-memory baseData, idCards and cmd entries are not
            // cleared here.
            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            Exception ex;
            TSHelper.DeleteFile(this.fileBase, out ex);
            if (ex != null)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"),
                    "Ausnahme beim Löschen von " + this.fileBase.FullName + ".", this.DeviceID, this.ProtocolType);
                ex = null;
            }
            TSHelper.DeleteFile(this.fileState, out ex);
            if (ex != null)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"),
                    "Ausnahme beim Löschen von " + this.fileState.FullName + ".", this.DeviceID, this.ProtocolType);
                ex = null;
            }
            TSHelper.DeleteFile(this.fileCmd, out ex);
            if (ex != null)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"),
                    "Ausnahme beim Löschen von " + this.fileCmd.FullName + ".", this.DeviceID, this.ProtocolType);
                ex = null;
            }

            // Terminalspezifischen Reset vorbereiten. Dazu die vom Terminal bekannte Höchstanzahl Kartendaten 
            // an das Terminal melden

            string outPara = null;
            string errMsg = null;
            // PackDatagram is the identity in this class, so outPara is just maxIDCardsPerTerminal
            // as text, e.g. "500". That text becomes the parameter of command 'r'.
            if (this.PackDatagram(_SysEnv.maxIDCardsPerTerminal.ToString(), (int)ITXFunctionCode.ResetTerminal, out outPara, out errMsg))
            {
                this.AddCommand(128, outPara);

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"),
                    "Reset=" + _SysEnv.maxIDCardsPerTerminal.ToString(),
                    this.DeviceID, this.ProtocolType);

                retVal = TSSetToDeviceResult.Ok;
                // The reset time is recorded only on this success path, together with a newly
                // created reset send log.
                this.ResetLastCompleteOk = DateTime.Now;
                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"),
                    "Terminalreset ausgeführt", this.DeviceID, this.ProtocolType, retVal.ToString());
                this.LogSentData("Reset erfolgreich (" + DateTime.Now.ToString() + ")\r\n", TSTerminal.EnumSendLogFilenameType.Reset, TSTerminal.logwriteMode.Create);

                // IDCard SetStates auf Clear setzen.
                this.DeviceData.IDCardSetStatesClearCards();


            }
            else
            {
                retVal = TSSetToDeviceResult.Error;
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                    "Fehler beim Konvertieren: " + errMsg + ". BaseData=" + outBuffer,
                    this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Error.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// Synchronisationsakt einleiten.
        /// </summary>
        /// <returns></returns>
        public override TSSetToDeviceResult SetSynchronisation()
        {
            if (Disposed)
            {
                throw new Exception("ITXFileDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            // The stick terminal needs no synchronisation step; only the disposal check can stop
            // the Ok result.
            return TSSetToDeviceResult.Ok;
        }

        /// <summary>
        /// Aktuelle Zeit laden.
        /// </summary>
        /// <returns></returns>
        public override TSSetToDeviceResult SetTimeToDevice()
        {
            if (Disposed)
            {
                throw new Exception("ITXFileDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            // No clock is set on a file terminal; after the disposal check the result is always
            // Ok.
            return TSSetToDeviceResult.Ok;
        }

        /// <summary>
        /// Terminalereignisse löschen
        /// </summary>
        /// <returns>Rückgabe der Operation</returns>
        public override TSSetToDeviceResult DeleteTEFromDevice()
        {
            if (Disposed)
            {
                throw new Exception("ITXFileDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;
            // While ReadTEFromFiles imports a file, it sets currentImportFile, and a delete
            // request then removes that file from disk instead of queuing a command. Outside an
            // import the request becomes 'd', plus 'c', in the cmd dictionary.
            if (this.currentImportFile == null)
            {
                this.AddCommand(4, null);
                retVal = TSSetToDeviceResult.Ok;
            }
            else
            {
                try
                {
                    // A failed file deletion is logged and leaves the result at Error.
                    this.currentImportFile.Delete();
                    retVal = TSSetToDeviceResult.Ok;
                }
                catch (Exception exc)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDeleteTE"),
                         "Löschen der Datei= " + currentImportFile.FullName + " fehlgeschlagen. " + exc.ToString(), this.DeviceID, this.ProtocolType);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Ein Terminalereignis lesen
        /// </summary>
        /// <returns>liefert 1 wenn neues Ereignis gelesen wurde, 0 wenn kein neues Ereignis vorhanden ist oder -1 wenn Fehler aufgetreten ist
        /// Im Fehlerfalle ist die Fehlermeldung im Parameter inBuffer enthalten</returns>
        protected override TSGetTEResult Get1TE()
        {
            if (Disposed)
            {
                throw new Exception("ITXOfflineDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            // Returns te[countImportTE] and advances the index. The result is Ok with the line in
            // inBuffer, Eof once the index reaches te.Count, or Error with the message in
            // inBuffer. ClearTE must have reset the list and index before a new file or buffer is
            // served.
            long startTicks = DateTime.Now.Ticks;
            TSGetTEResult Ret = TSGetTEResult.Error;
            inBuffer = string.Empty;

            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                "ITXHost. Anzahl Buchungen=" + te.Count.ToString() + " Aktueller Satz=" + countImportTE.ToString(), this.DeviceID, this.ProtocolType);

            if (te != null)
            {
                // Hole Datagramm
                if (this.countImportTE < te.Count)
                {
                    try
                    {
                        string errMsg;
                        string outPara;
                        // UnpackDatagram returns the line unchanged here. Subclasses can override
                        // it to decode datagrams and report failures through errMsg.
                        if (!UnpackDatagram(te[countImportTE], out outPara, out errMsg))
                        {
                            // Fehlermeldung beim Konvertieren aufgetreten
                            inBuffer = errMsg;
                        }
                        else
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                "Gelesenen Terminalereignis=" + outPara, this.DeviceID, this.ProtocolType, TSGetTEResult.Ok.ToString(), (DateTime.Now.Ticks - startTicks) / TSHelper.ticksOfMillisecond);

                            // '\0' im Buchungstelegramm entfernen, Fehler in Galileo Server mit Struktur TTelBuffer_t. 
                            // Der Server wollte nicht Durchlaufzähler in .Data[512] schreiben.
                            int pos = outPara.IndexOf("\0");
                            // Everything from the first NUL character on is dropped. For example,
                            // "ABC\0XYZ" becomes "ABC", and a line starting with NUL becomes
                            // empty.
                            if (pos != -1)
                            {
                                outPara = outPara.Substring(0, pos);
                            }

                            // An empty line is only logged. It is still returned as Ok with an
                            // empty inBuffer, not skipped.
                            if (string.IsNullOrEmpty(outPara))
                            {
                                // Z.B. Zell.-Terminal kann 2x27e0 erzeugen. Zweites ist leer. Ignorieren
                                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                        "Empfangspuffer leer.", this.DeviceID, this.ProtocolType, Ret.ToString(), (DateTime.Now.Ticks - startTicks) / TSHelper.ticksOfMillisecond);
                            }

                            inBuffer = outPara;
                            Ret = TSGetTEResult.Ok;
                        }
                    }
                    catch (Exception exc)
                    {
                        // The index is advanced in the finally block even when an exception
                        // occurs, so a line that throws is passed over and the next call moves on.
                        Ret = TSGetTEResult.Error;
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                "TE=" + inBuffer + "; " + exc.ToString(), this.DeviceID, this.ProtocolType, Ret.ToString(), (DateTime.Now.Ticks - startTicks) / TSHelper.ticksOfMillisecond);
                    }
                    finally
                    {
                        // Zeiger inkrementieren
                        countImportTE++;
                    }
                }
                else
                {
                    // Eof does not reset countImportTE, so further calls keep returning Eof until
                    // ClearTE runs.
                    Ret = TSGetTEResult.Eof;
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                        "Indexwert " + countImportTE.ToString() + " für Liste Terminalereignisse ITXHost (Anzahl TE=" + te.Count.ToString() + ".",
                    this.DeviceID, this.ProtocolType, Ret.ToString());
                }
            }
            else
            {
                // Ret stays Error here, so the message is logged below as an error.
                inBuffer = "List<String> für Terminalereignisse ITXHost nicht initialisiert (NULL-Reference).";
            }

            if (Ret == TSGetTEResult.Error)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    "Empfangsbuffer: " + inBuffer, this.DeviceID, this.ProtocolType, Ret.ToString(), (DateTime.Now.Ticks - startTicks) / TSHelper.ticksOfMillisecond);
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    "Buchung gelesen=" + inBuffer + "; IndexCount=" + countImportTE.ToString(), this.DeviceID, this.ProtocolType, Ret.ToString(), (DateTime.Now.Ticks - startTicks) / TSHelper.ticksOfMillisecond);
            }
            return Ret;
        }

        /// <summary>
        /// Terminalereignisse von ITX-File in Datenbank lesen. Methode benötigt für Instanzen vom Typ ITXHostDevice.
        /// Bei Instanzen vom Typ ITXOfflineDevice erfolgt Benutzersteuerung über AppRequestSetter und Endwert TSGetTEResult.Ok
        /// </summary>
        /// <param name="forceGet">true=nicht auwertungsberechtigte TE werden in die Datenbank gelesen, fals=nur geprüfte TE</param>
        /// <returns></returns>
        public override TSGetTEResult GetTE2DB(bool forceGet)
        {
            if (Disposed)
            {
                throw new Exception("ITXFile-Objekt disposed. Methode nicht ausführbar.");
            }
            // All files of both patterns share one three-second budget measured from this point.
            // EndTimeTicks is computed once and passed to both ReadTEFromFiles calls.
            long startZeit = DateTime.Now.Ticks;
            long EndTimeTicks = startZeit + (new TimeSpan(0, 0, 0, 3)).Ticks;
            TSGetTEResult retVal = TSGetTEResult.Error;
            TSGetTEResult retList1 = TSGetTEResult.Error;
            TSGetTEResult retList2 = TSGetTEResult.Error;
            bool processError = false;
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"), "Gestartet", this.DeviceID, this.ProtocolType);

            // If dataDir does not exist, it is created and both lists count as Eof. The result is
            // then Eof without an error, even though the missing directory is logged.
            if (this.dataDir.Exists)
            {
                FileInfo[] files1;
                FileInfo[] files2;
                try
                {
                    // A failed directory scan is logged and treated as an empty list, which
                    // ReadTEFromFiles reports as Eof.
                    files1 = this.dataDir.GetFiles(this.fileNamePattern1Te, System.IO.SearchOption.AllDirectories);
                }
                catch (Exception exc)
                {
                    files1 = new FileInfo[] { };
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"),
                                        this.fileNamePattern1Te + "-Dateien zum Importieren Ermitteln. " + exc.ToString(), this.DeviceID, this.ProtocolType);
                }

                try
                {
                    files2 = this.dataDir.GetFiles(this.fileNamePattern2Te, System.IO.SearchOption.AllDirectories);
                }
                catch (Exception exc)
                {
                    files2 = new FileInfo[] { };
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"),
                                        "Txt-Dateien zum Importieren ermitteln. " + exc.ToString(), this.DeviceID, this.ProtocolType);
                }

                // The .bxt files are read first. The .txt files are tried afterwards even if the
                // first call used up the time budget.
                retList1 = ReadTEFromFiles(startZeit, EndTimeTicks, files1);
                if (retList1 == TSGetTEResult.Error)
                {
                    processError = true;
                }
                retList2 = ReadTEFromFiles(startZeit, EndTimeTicks, files2);
                if (retList2 == TSGetTEResult.Error)
                {
                    processError = true;
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"),
                                                "Verzeichnis=" + dataDir?.ToString() + " nicht vorhanden.",
                                                this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Error.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
                CreateDataDir();
                retList1 = TSGetTEResult.Eof;
                retList2 = TSGetTEResult.Eof;
            }

            // Any Error from either list makes the whole call Error. Otherwise the result is Eof
            // only when both lists returned Eof, and Ok in every other case.
            if (processError)
            {
                retVal = TSGetTEResult.Error;
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"),
                                           "Beim Importieren der Terminalereignisse ist mindestens ein Fehler aufgetreten.",
                                           this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
            }
            else
            {
                if (retList1 == TSGetTEResult.Eof && retList2 == TSGetTEResult.Eof)
                {
                    retVal = TSGetTEResult.Eof;
                }
                else
                {
                    retVal = TSGetTEResult.Ok;
                }
            }

            return retVal;
        }


        /// <summary>
        /// Ausgabe der in einer TeleSourceDB gespeicherten IDCards an ein E-Reader-TSTerminal erzeugen
        /// als Buffer bereitstellen.
        /// </summary>
        /// <param name="whereIDCardsClausel"></param>
        /// <returns></returns>
        public override TSSetToDeviceResult SendIDCardsFromDB(string whereIDCardsClausel)
        {
            if (Disposed)
            {
                throw new Exception("ITXFilekDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                                        "ITXFile. SQL-Where: " + whereIDCardsClausel, this.DeviceID, this.ProtocolType);

            this.AddCommand(64, null);
            // Queues 's' and 'c' first, then lets the base class produce the cards. state.txt is
            // written afterwards whatever the base result, and a write failure turns the result
            // into Error even when the base call succeeded.
            TSSetToDeviceResult retVal = base.SendIDCardsFromDB(whereIDCardsClausel);
            if (!this.WriteStateDataToFile())
                retVal = TSSetToDeviceResult.Error;
            return retVal;
        }

        /// <summary>
        /// Versendet einen Buffer. Der Buffer kann auch ein Datagramm sein.
        /// </summary>
        /// <param name="asciiTeleBuffer"></param>
        /// <param name="fileDate"></param>
        /// <returns></returns>
        public override TSSetToDeviceResult SendIDCardsFromASCIIBuffer(string asciiTeleBuffer, DateTime fileDate)
        {
            if (Disposed)
            {
                throw new Exception("ITXFileDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                "ITXFile. SQL-Where: " + asciiTeleBuffer, this.DeviceID, this.ProtocolType);

            // Same sequence as SendIDCardsFromDB, but the source is a telegram buffer. The logged
            // "SQL-Where" text here holds the buffer itself.
            this.AddCommand(64, null);
            TSSetToDeviceResult retVal = base.SendIDCardsFromASCIIBuffer(asciiTeleBuffer, fileDate);
            if (!this.WriteStateDataToFile())
                retVal = TSSetToDeviceResult.Error;
            return retVal;
        }

        /// <summary>
        /// Senden eines Datenbuffers mit Dateninhalten an das Terminal des Grundsystems. 
        /// Der Parameter enthält eine Karte zur Übertragung an das Terminal
        /// </summary>
        /// <param name="buffer">Kartentelegramm</param>
        /// <returns>Ergebnis der Operation</returns>
        protected override TSSetToDeviceResult Send1IDCard(string buffer)
        {
            if (Disposed)
            {
                throw new Exception("ITXFileDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;
            long startTicks = DateTime.Now.Ticks;
            // Stores one card telegram in idCards, keyed by its first cardCodeLen characters,
            // trimmed and upper-cased. With cardCodeLen 22, a telegram whose first 22 characters
            // are "  ab12" padded with spaces is stored under "AB12". The Substring call comes
            // before the try, so a non-blank buffer shorter than cardCodeLen throws to the caller
            // instead of returning Error.
            if (string.IsNullOrWhiteSpace(buffer))
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                                        "Leeres Kartentelegramm.", this.DeviceID, this.ProtocolType,
                                                        retVal.ToString(), (DateTime.Now.Ticks - startTicks) / TSHelper.ticksOfMillisecond);
                return retVal;
            }
            // Kartencode von buffer ermitteln
            string cardCode = buffer.Substring(0, cardCodeLen).Trim().ToUpper();

            // A key made only of blanks cannot identify a card, so it is refused with Error.
            if (string.IsNullOrEmpty(cardCode))
            {
                // Abbruch, da kein Kartencode vorhanden
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                                        "Leerer CardCode. Kartentelegramm=" + buffer, this.DeviceID, this.ProtocolType,
                                                        retVal.ToString(), (DateTime.Now.Ticks - startTicks) / TSHelper.ticksOfMillisecond);
                return retVal;
            }

            try
            {
                // Die Ausgabe der Ausweisstamminformationen erfolgt Spalten- FIXED, lt. ID-CardInformations.pdf Felder 13/97
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                                        "IDCard=" + buffer, this.DeviceID, this.ProtocolType);
                string outPara;
                string errMsg;
                // With the identity PackDatagram the stored value is the original telegram;
                // subclasses may store a packed form instead. Nothing is written to state.txt
                // here. SendIDCardsFromDB and SendIDCardsFromASCIIBuffer write the file after
                // their base call.
                if (PackDatagram(buffer, (int)ITXFunctionCode.SendIDCard, out outPara, out errMsg))
                {
                    TSHelper.UpdateKeyValue(ref this.idCards, cardCode, outPara);
                    retVal = TSSetToDeviceResult.Ok;
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                                        "IDCard=" + buffer, this.DeviceID, this.ProtocolType);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                                        "Fehler beim Konvertieren: " + errMsg + ". Kartentelegramm=" + buffer,
                                                        this.DeviceID, this.ProtocolType, retVal.ToString(),
                                                        (DateTime.Now.Ticks - startTicks) / TSHelper.ticksOfMillisecond);
                }
            }
            catch (Exception exc)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                                        exc.ToString(), this.DeviceID, this.ProtocolType, retVal.ToString(),
                                                        (DateTime.Now.Ticks - startTicks) / TSHelper.ticksOfMillisecond);
            }
            return retVal;

        }



        #endregion protected

        #region private
        /// <summary>
        /// TE aus Stream holen und in list<string> speichern.
        /// </summary>
        /// <param name="stream">StreamReader</param>
        private void ReadTEDataFromStream(StreamReader stream)
        {
            // Resets the CRC state and the event list before reading, so each file or buffer is
            // checked and imported on its own.
            this.teCrcRead = string.Empty;
            this.teCrcCompute = 0xffff;
            this.ClearTE();

            while (!stream.EndOfStream)
            {
                string buffer = stream.ReadLine();
                // A line containing "CRC:" anywhere is taken as the checksum line and is not added
                // to te. Characters 5 to 8 are kept, e.g. "CRC: 1A2B" yields "1A2B". If several
                // such lines occur, the last one wins. A shorter line makes Substring throw, which
                // both callers catch.
                if (buffer.Contains("CRC:"))
                {
                    this.teCrcRead = buffer.Substring(5, 4);
                }
                else
                {
                    this.te.Add(buffer);
                    // Every other line feeds the running CRC in read order, including empty lines
                    // and lines after the CRC line.
                    TSHelper.Crc16std(buffer, ref this.teCrcCompute);
                }

            }

            // The reader is closed here by the callee, so callers must not reuse it. For files
            // opened in ReadTEFromFiles this also releases the file handle.
            stream.Close();
            stream.Dispose();
        }


        #endregion private
        #region public

        #region Verwaltung des Kommando-Dictionary
        /// <summary>
        /// Kommandomethode. Einfügen eines Kommandos.
        /// </summary>
        /// <param name="newCmd"></param>
        /// <param name="cmdPara"></param>
        protected virtual void AddCommand(char newCmd, string cmdPara)
        {
            // Only the eight letters created by ClearCmd can be set; any other letter is ignored
            // apart from the debug log. A null or empty parameter queues the command with an empty
            // string, which sets it apart from an inactive null entry.
            if (this.cmd.ContainsKey(newCmd.ToString()))
            {
                if (string.IsNullOrEmpty(cmdPara))
                {
                    this.cmd[newCmd.ToString()] = string.Empty;
                }
                else
                {
                    this.cmd[newCmd.ToString()] = cmdPara;
                }
            }
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                "Neues Kommando=" + newCmd.ToString() + "; Aktueller Kommandostring: " + TSHelper.DictionaryValuesToString(this.cmd, false), this.DeviceID, this.ProtocolType);
        }

        /// <summary>
        /// Kommandomethode. Einfügen eines Kommandos
        /// </summary>
        /// <param name="cmd"></param>
        protected virtual bool AddCommand(int cmd, string cmdPara)
        {
            // Translates the bit values that SyncData uses into command letters. Bit 1 means
            // clear: ClearCmd runs and every other bit in the same mask is ignored. Otherwise 'c'
            // is queued first with an empty value, then each set bit queues its letter with
            // cmdPara. For example, AddCommand(128, "500") sets 'c' to "" and 'r' to "500".
            bool retVal = true;
            if ((cmd & 1) > 0)
            {
                // Erst ClearCmd wegen Löschen von State=Reset
                ClearCmd();
            }
            else
            {
                // Cmd basierte auf String-Sync2 von 1999
                this.AddCommand('c', null);
                if ((cmd & 32) > 0)
                {
                    // Send-BaseData
                    this.AddCommand('i', cmdPara);
                }
                if ((cmd & 64) > 0)
                {
                    // Send-IDCards 
                    this.AddCommand('s', cmdPara);
                }
                if ((cmd & 4) > 0)
                {
                    // Delete-TE
                    this.AddCommand('d', cmdPara);
                }
                if ((cmd & 256) > 0)
                {
                    // Restore-TE
                    this.AddCommand('u', cmdPara);
                }
                if ((cmd & 8) > 0)
                {
                    // View-TE
                    this.AddCommand('v', cmdPara);
                }
                if ((cmd & 128) > 0)
                {
                    // Reset
                    this.AddCommand('r', cmdPara);
                }
                if ((cmd & 2) > 0)
                {
                    // Debug           
                    this.AddCommand('x', cmdPara);

                }
                // Bit 16 sets 'c' a second time, now with cmdPara, overriding the empty value set
                // at the start. For example, AddCommand(16, "x1") leaves 'c' holding "x1".
                if ((cmd & 16) > 0)
                {
                    // CMD umbenennen
                    this.AddCommand('c', cmdPara);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Kommandomethode. Entferne ein oder mehrere Kommandos, wenn abgearbeitet.
        /// </summary>
        /// <param name="cmd"></param>
        protected bool RemoveCommand(int cmd)
        {
            // Deactivates the letters for the given bits, using the same bit-to-letter table as
            // AddCommand(int). Unlike AddCommand, bit 1 has no meaning here, and 'c' is cleared
            // only by bit 16. The result is true in every case.
            bool retVal = true;
            if ((cmd & 32) > 0)
            {
                // Send-BaseData wurde ausgeführt.
                this.RemoveCommand('i');
            }
            if ((cmd & 64) > 0)
            {
                // Send-IDCards wurde ausgeführt.
                this.RemoveCommand('s');
            }
            if ((cmd & 4) > 0)
            {
                // Delete-TE wurde ausgeführt.
                this.RemoveCommand('d');
            }
            if ((cmd & 256) > 0)
            {
                // Restore-TE wurde ausgeführt.
                this.RemoveCommand('u');
            }
            if ((cmd & 8) > 0)
            {
                // View-TE wurde ausgeführt.
                this.RemoveCommand('v');
            }
            if ((cmd & 128) > 0)
            {
                // Reset wurde ausgeführt.
                this.RemoveCommand('r');
            }
            if ((cmd & 2) > 0)
            {
                // Debug-Kommando wurde ausgeführt.
                this.RemoveCommand('x');
            }
            if ((cmd & 16) > 0)
            {
                // CMD-Umbenennen wurde ausgeführt.
                this.RemoveCommand('c');

            }
            return retVal;
        }

        /// <summary>
        /// Kommandomethode - Entferne ein ausgeführtes Kommando. Frame-Values entfernen aus dictCmd (Setzen auf null)
        /// im  Kompatiblebetrieb ist nicht klar, wann Kommando wirklich im Kompatibelterminal angekommen und verarbeitet ist.
        /// </summary>
        /// <param name="delCmd">Zu entfernendes Kommando</param>
        protected virtual void RemoveCommand(char delCmd)
        {
            // Sets the value to null rather than removing the key, so all eight letters and their
            // order stay in cmd. Unknown letters are ignored.
            if (this.cmd.ContainsKey(delCmd.ToString()))
            {
                this.cmd[delCmd.ToString()] = null;
            }
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                "Entferntes Kommando=" + delCmd.ToString() + "; Aktueller Kommandostring: " + TSHelper.DictionaryValuesToString(this.cmd, false), this.DeviceID, this.ProtocolType);
        }


        #endregion Verwaltung des Kommando-Dictionary

        #region import aus Stream Daten
        /// <summary>
        /// Terminalereignisse von Stream in Datenbank lesen. Es werden alle Datensätze in Stream als Terminalereignisse erkannt.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected TSGetTEResult GetTEFromStream2DB(byte[] data)
        {
            if (Disposed)
            {
                throw new Exception("ITXFile-Objekt disposed. Methode nicht ausführbar.");
            }
            long startZeit = DateTime.Now.Ticks;
            TSGetTEResult retVal = TSGetTEResult.Error;
            if (data != null)
            {
                try
                {
                    // The buffer is decoded as ASCII, so bytes above 127 turn into '?' before the
                    // events and the CRC are processed.
                    Stream stream = new MemoryStream(data);
                    StreamReader reader = new StreamReader(stream, System.Text.Encoding.ASCII);
                    this.ReadTEDataFromStream(reader);
                    // Events are imported when the computed CRC matches the "CRC:" value, or when
                    // the data had no CRC line at all. On a mismatch nothing is stored and the
                    // result stays Error.
                    if (TSHelper.CompareCrc(this.teCrcCompute, this.teCrcRead) || string.IsNullOrEmpty(teCrcRead))
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                        "CRC=" + this.teCrcRead + " Terminalereignisse in Terminalobjekt eingelesen aus Stream per AppRequest.",
                                        this.DeviceID, this.ProtocolType);

                        // base, da die Calls GetTE2DB getetzt sind.
                        retVal = base.GetTE2DB(true);
                        if (retVal == TSGetTEResult.Error)
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                        "Fehler beim Übernehmen der Terminalereignisse.",
                                        this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
                        }
                        else
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                        "Terminalereignisse erfolgreich übernommen.",
                                        this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
                        }
                    }
                    else
                    {
                        // The log shows the computed CRC as four hex digits next to the text that
                        // was read, so the two values can be compared by eye.
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                        "CRC falsch! " + TSHelper.CrcToAsciiHex(this.teCrcCompute, 4) + "!=" + this.teCrcRead + " Keine Terminalereignisse gespeichert.",
                                        this.DeviceID, this.ProtocolType);

                    }

                }
                catch (Exception exc)
                {
                    // Exceptions, including a malformed CRC line, are logged and leave the result
                    // at Error.
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), exc.ToString(), this.DeviceID, this.ProtocolType,
                                                retVal.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                "Datenpuffer leer (null). Es sind keine Daten zum Einlesen vorhanden.",
                                this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
            }
            return retVal;
        }

        /// <summary>
        /// TSTE aus Stream holen und in Datenbank speichern.
        /// </summary>
        /// <param name="data">TE im standardFIXED 2.5 Format</param>
        /// <returns>Ergebnis</returns>
        protected TSGetTEResult GetLogEventsFromStream2DB(byte[] data)
        {
            if (Disposed)
            {
                throw new Exception("ITXFile-Objekt disposed. Methode nicht ausführbar.");
            }
            long startZeit = DateTime.Now.Ticks;
            TSGetTEResult retVal = TSGetTEResult.Error;
            if (data != null)
            {
                Stream stream = null;
                StreamReader reader = null;
                try
                {
                    // Parses the whole buffer line by line through the datagrammer. A line is
                    // logged only when the parsed Log has a non-empty message, and it is written
                    // with the category and time the parser determined.
                    stream = new MemoryStream(data);
                    reader = new StreamReader(stream, System.Text.Encoding.ASCII);
                    while (!reader.EndOfStream)
                    {
                        // datagrammer.Log is read right after each ParseLog call, so it holds the
                        // result for the current line.
                        this.datagrammer.ParseLog(reader.ReadLine());
                        if (!string.IsNullOrEmpty(this.datagrammer.Log.LogMessage))
                        {
                            _SysEnv.DB.LogEvent(this.datagrammer.Log.LogCategory | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sLogImport"),
                                this.datagrammer.Log.LogTime.ToString() + " " + this.datagrammer.Log.LogMessage, this.DeviceID, this.ProtocolType);
                        }
                    }
                    // Ok is reached only when every line was parsed without an exception. The
                    // first exception stops the loop and keeps Error, and lines before it are
                    // already logged.
                    retVal = TSGetTEResult.Ok;
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                        "Logereignis aus Stream eingelesen und gespeichert.",
                                        this.DeviceID, this.ProtocolType);
                }
                catch (Exception exc)
                {
                    // Prodokoll hat dafür keine Info
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                        exc.ToString(),
                                        this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
                }
                finally
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (retVal == TSGetTEResult.Error)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                        "Fehler beim Übernehmen der Logereignisse.",
                                        this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                        "Logereignisse erfolgreich übernommen.",
                                        this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDataSync"),
                                "Datenpuffer leer (null). Es sind keine Daten zum Einlesen vorhanden.",
                                this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startZeit) / TSHelper.ticksOfMillisecond);
            }
            return retVal;
        }

        /// <summary>
        /// Lesen der Terminalereignisse aus den übergebenen Dateien
        /// und übernehmen in Datenbank
        /// </summary>
        /// <param name="startzeit"></param>
        /// <param name="EndTimeTicks"></param>
        /// <param name="teFiles"></param>
        /// <returns></returns>
        protected virtual TSGetTEResult ReadTEFromFiles(long startzeit, long EndTimeTicks, FileInfo[] teFiles)
        {

            // retVal starts as Ok and otherwise holds the base import result of the last file that
            // passed the CRC check. ret marks a failed or missing file, and importError marks a
            // failed import or read.
            TSGetTEResult retVal = TSGetTEResult.Ok;
            bool ret = false;
            bool importError = false;
            foreach (FileInfo fi in teFiles)
            {
                // Aktuelle Zeit ermitteln und prüfen, ob Maximalzeit für Lesen der Terminalevents abgelaufen ist.
                if (DateTime.Now.Ticks > EndTimeTicks)
                {
                    // Once the shared deadline has passed, the loop returns retVal as it stands,
                    // skipping the Eof and Error adjustments at the end. Files not yet reached are
                    // not touched.
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"),
                                      "Zeit für Lesen abgelaufen.",
                                        this.DeviceID, this.ProtocolType);
                    return retVal;
                }
                if (fi.Exists)
                {
                    // Datei vorhanden, jetzt einlesen.

                    try
                    {
                        // currentImportFile is set only while this file is read and imported, so a
                        // DeleteTEFromDevice call during the import deletes exactly this file. The
                        // finally block clears it again.
                        this.currentImportFile = fi;

                        // Files are read as ASCII. ReadTEDataFromStream closes the reader after
                        // the last line.
                        StreamReader reader = new StreamReader(fi.FullName, System.Text.Encoding.ASCII);
                        this.ReadTEDataFromStream(reader);
                        // The acceptance rule is the same as for buffers: a matching CRC or no CRC
                        // line. A mismatching file is only logged and is not deleted here.
                        if (TSHelper.CompareCrc(this.teCrcCompute, this.teCrcRead) || string.IsNullOrEmpty(teCrcRead))
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"),
                                            te.Count.ToString() + " Terminalereignisse gelesen aus " + fi.FullName + ".",
                                            this.DeviceID, this.ProtocolType);
                            // base.GetTE2DB is called directly so the import works on the te list
                            // just filled, instead of starting another directory scan through this
                            // class's override.
                            retVal = base.GetTE2DB(true);
                            if (retVal == TSGetTEResult.Error)
                            {
                                ret = true;
                                importError = true;
                                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"),
                                                "Fehler beim Speichern der Terminalereignisse aus Datei " + fi.FullName + " in der Datenbank.",
                                                this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startzeit) / TSHelper.ticksOfMillisecond);
                            }
                            else
                            {
                                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sImportTE"),
                                                "Terminalereignisse aus Datei " + fi.FullName + " erfolgreich in Datenbank gespeichert.",
                                                this.DeviceID, this.ProtocolType, retVal.ToString(), (DateTime.Now.Ticks - startzeit) / TSHelper.ticksOfMillisecond);
                            }
                       
                        }
                        else
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                            "CRC falsch! Keine Terminalereignisse gespeichert.",
                                            this.DeviceID, this.ProtocolType);
                        }
                        // The continue statements only end the iteration; the finally block still
                        // resets currentImportFile.
                        continue;
                    }
                    catch (Exception exc)
                    {
                        ret = true;
                        importError = true;
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"),
                                                        "Lesen aus Datei= " + fi.FullName + " fehlgeschlagen. " + exc.ToString(), this.DeviceID, this.ProtocolType);
                        continue;
                    }
                    finally
                    {
                        this.currentImportFile = null;
                    }

                }
                else
                {
                    // A file that vanished between the scan and this point counts as missing. It
                    // sets ret but not importError, so on its own it prevents Eof without causing
                    // Error.
                    ret = true;
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImportTE"),
                                                        "Datei= " + fi.FullName + " nicht gefunden.", this.DeviceID, this.ProtocolType);
                    continue;
                }
            }
            // Eof is returned when no file set ret. That covers an empty list and also a run in
            // which every file was imported or skipped on a CRC mismatch. importError overrides
            // both with Error.
            if (!ret)
            {
                retVal = TSGetTEResult.Eof;
            }
            if (importError)
            {
                retVal = TSGetTEResult.Error;
            }
            return retVal;
        }
        #endregion import aus Stream Daten

        /// <summary>
        /// Übernimmt die Terminalparameterdaten in die Basisdaten, setzt das Kommando
        /// und schreibt die Base-Datei.
        /// </summary>
        /// <returns></returns>
        protected override TSSetToDeviceResult SetDeviceData()
        {
            if (Disposed)
            {
                throw new Exception("ITXFileDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                    "ITXFile. BaseData: " + outBuffer, this.DeviceID, this.ProtocolType);

            // Stores the inherited outBuffer in baseData, queues 'i' and 'c', rewrites base.txt
            // and reports the result to the terminal state. A conversion failure still writes the
            // file with the entries already in baseData.
            TSSetToDeviceResult result = TSSetToDeviceResult.Ok;
            string keyCode = null;

            // The exact type ITXStickDevice keeps line breaks: each '°' becomes CRLF and the
            // section letter is the second character. For subclasses '°' is removed and the letter
            // is the first character. For example, in this class "-i°A°B" becomes "-i\r\nA\r\nB"
            // with the key "I".
            if (this.GetType() == typeof(ITXStickDevice))
            {
                outBuffer = outBuffer.Replace("°", "\r\n");
                keyCode = outBuffer.Substring(1, 1).Trim().ToUpper();
            }
            else
            {
                outBuffer = outBuffer.Replace("°", "");
                keyCode = outBuffer.Substring(0, 1).Trim().ToUpper();
            }


            string outPara;
            string errMsg;
            if (this.PackDatagram(outBuffer, (int)ITXFunctionCode.SendBaseData, out outPara, out errMsg))
            {
                // The key is the upper-cased section letter, the same key ExtractBaseDataSection
                // uses when reading base.txt. A newly sent section therefore lands under the same
                // key as the one loaded from file.
                TSHelper.UpdateKeyValue(ref this.baseData, keyCode, outPara);
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                    "BaseData=" + outBuffer, this.DeviceID, this.ProtocolType);
            }
            else
            {
                result = TSSetToDeviceResult.Error;
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                    "Fehler beim Konvertieren: " + errMsg + ". BaseData=" + outBuffer,
                                                    this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Error.ToString());
            }

            // The command is queued even when conversion failed, and the result of the file write
            // can still turn the result into Error.
            this.AddCommand(32, null);
            if (!this.WriteBaseDataToFile())
                result = TSSetToDeviceResult.Error;

            // The terminal state is set and saved after the file write, so it reflects both the
            // conversion and the write.
            SetTerminalState(result);
            SaveTerminalState();

            return result;
        }

        /// <summary>
        /// Methode zum Einlesen der Basisdaten aus der Base-Datei in baseData
        /// </summary>
        protected virtual void ReadBaseDataFromFile()
        {
            // Runs at start-up and leaves baseData untouched when the directory or base.txt is
            // missing.
            if (this.dataDir.Exists)
            {
                if (this.fileBase.Exists)
                {
                    Exception exc;
                    // CRLF is turned back into '°' so the whole file becomes a single line for
                    // section searching. This reverses the replacement in SetDeviceData.
                    string filecontent = TSHelper.ReadFromFile(fileBase, out exc).Replace("\r\n", "°");
                    if (exc != null)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"),
                                            "Ausnahme beim Lesen der Basedatei " + fileBase.FullName + "." + exc.ToString(),
                                            this.DeviceID, this.ProtocolType);
                    }
                    // Each section is looked up as "-" plus its letter and stored under the
                    // upper-case letter. The numbers are passed on to getParameterGroup as the
                    // section length, and a section absent from the file is simply not added.
                    this.ExtractBaseDataSection(filecontent, "i", 16);
                    this.ExtractBaseDataSection(filecontent, "s", 8);
                    this.ExtractBaseDataSection(filecontent, "f", 16);
                    this.ExtractBaseDataSection(filecontent, "w", 72);
                    this.ExtractBaseDataSection(filecontent, "t", 7);

                    if (this.baseData != null && this.baseData.Count > 0)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"),
                                            "Basedatei gelesen aus " + fileBase.FullName + ".",
                                            this.DeviceID, this.ProtocolType);
                    }
                    else
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"),
                                            "Keine Basisdaten eingelesen aus " + fileBase.FullName + ".",
                                            this.DeviceID, this.ProtocolType);
                    }

                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"),
                                        "Datei=" + fileBase?.ToString() + " nicht vorhanden. Keine Terminaldaten eingelesen.",
                                        this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Error.ToString());
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"),
                                     "Verzeichnis=" + dataDir?.ToString() + " nicht vorhanden. Keine Terminaldaten eingelesen.",
                                        this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Error.ToString());
            }
        }

        /// <summary>
        /// Methode zum Einlesen der Statedaten aus der State-Datei in idCards. Die Methode 
        /// Send1IDCard() übernimmt das Parsen der Buffer.
        /// </summary>
        protected virtual void ReadStateDataFromFile()
        {
            // Replays every line of state.txt through Send1IDCard, so cards are keyed exactly as
            // when they were first sent; no command is queued and the file is not rewritten. An
            // exception, such as one from a line shorter than the card code length, ends reading
            // and leaves the cards read so far in idCards.
            if (this.dataDir.Exists)
            {
                try
                {
                    if (this.fileState.Exists)
                    {
                        // Datei vorhanden, jetzt einlesen.
                        string buffer = string.Empty;
                        StreamReader sr = new StreamReader(this.fileState.FullName, System.Text.Encoding.ASCII);

                        while (!sr.EndOfStream)
                        {
                            buffer = sr.ReadLine();
                            // Blank lines make Send1IDCard return Error, which is ignored here, so
                            // reading continues with the next line.
                            this.Send1IDCard(buffer);
                        }

                        sr.Close();
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"),
                                            this.idCards.Count.ToString() + " IDCards im Terminal.",
                                            this.DeviceID, this.ProtocolType);
                    }
                    else
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"),
                                            "Datei=" + fileState.FullName + " nicht gefunden. Keine Ausweise eingelesen.",
                                            this.DeviceID, this.ProtocolType);
                    }
                }
                catch (Exception exc)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sFileError"),
                                                        "Lesen aus Datei= " + fileState.FullName + " fehlgeschlagen. " + exc.ToString(), this.DeviceID, this.ProtocolType);
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"),
                                     "Verzeichnis=" + dataDir?.ToString() + " nicht vorhanden. Keine Terminaldaten eingelesen.",
                                        this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Error.ToString());
            }
        }

        /// <summary>
        /// Methode zum Schreiben der Basisdaten aus Terminalobjekt in die Base-Datei.
        /// </summary>
        /// <returns>True=erfolgreich, False = Op fehlgeschlagen</returns>
        protected virtual bool WriteBaseDataToFile()
        {
            bool ret = false;
            string buffer = string.Empty;
            // Creates the data directory if needed, which may also delete the DeviceID fallback
            // folder. It then writes all baseData values, joined by crlf, to base.txt and returns
            // false when TSHelper.WriteDataToFile fails.
            this.CreateDataDir();
            buffer = TSHelper.DictionaryValuesToString(this.baseData, true, crlf);
            Exception exc;
            if (TSHelper.WriteDataToFile(fileBase, buffer, out exc))
            {
                ret = true;
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                        "Base-Datei geschrieben nach " + fileBase.FullName, this.DeviceID,
                                                        this.ProtocolType, TSSetToDeviceResult.Ok.ToString());
            }
            else
            {
                ret = false;
                string eMsg = string.Empty;
                if (exc != null)
                {
                    eMsg = exc.ToString();
                }
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                        "Fehler beim Schreiben Base-Datei nach " + fileBase.FullName + ".\r\n " + eMsg,
                                                        this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Error.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Methode zum Schreiben der IDCards in State-Datei. Die Methode 
        /// Send1IDCard() übernimmt die Serialisierung.
        /// </summary>
        /// <returns>True=erfolgreich, False = Op fehlgeschlagen</returns>
        protected bool WriteStateDataToFile()
        {
            bool ret = false;
            // Follows the same pattern for state.txt from idCards. The two debug entries record
            // the card count and the character count before writing.
            this.CreateDataDir();

            string str = TSHelper.DictionaryValuesToString(this.idCards, true, crlf);

            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                   this.idCards.Count.ToString() + " Karten in State-Datei schreiben nach " + fileState.FullName, this.DeviceID, this.ProtocolType);
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                "Zu schreibende Byte= " + str.Length.ToString() + " in State-Datei nach " + fileState.FullName, this.DeviceID, this.ProtocolType);

            Exception exc;
            if (TSHelper.WriteDataToFile(fileState, str, out exc))
            {
                ret = true;
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                                        "State-Datei geschrieben nach " + fileState.FullName, this.DeviceID,
                                                        this.ProtocolType, TSSetToDeviceResult.Ok.ToString());
            }
            else
            {
                string eMsg = string.Empty;
                if (exc != null)
                {
                    eMsg = exc.ToString();
                }
                ret = false;
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                                        "Fehler beim Schreiben State-Datei nach " + fileState.FullName + ".\r\n " + eMsg,
                                                        this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Error.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Methode zum Schreiben der Cmd-Datei
        /// </summary>
        /// <returns></returns>
        protected virtual bool WriteCmdToFile()
        {
            bool ret = false;
            string content = string.Empty;
            string consBuffer = string.Empty;

            this.CreateDataDir();

            // Walks cmd in its stored order. The base GetBufferFromCmdKeyValuePair returns the
            // key, which is never null, so every letter is written whether it is queued or not.
            // Subclasses that return null for a pair leave that entry out.
            for (int i = 0; i < this.cmd.Count; i++)
            {
                KeyValuePair<string, string> kvPair = cmd.ElementAt(i);
                string inBuffer = this.GetBufferFromCmdKeyValuePair(kvPair);

                if (inBuffer != null)
                {
                    // Letters without an ITX function code, such as 'c' and 'x', get -1.
                    int itxCmd = this.GetItxCommandFromFileCommand(kvPair.Key);
                    string consValue;
                    string outBuffer;
                    // A conversion error is collected for logging, but outBuffer is still
                    // appended. The file is then written and the method returns false.
                    if (!this.PackDatagram(inBuffer, itxCmd, out outBuffer, out consValue))
                    {
                        consBuffer = consBuffer + consValue + Environment.NewLine;
                    }
                    // For the exact type ITXStickDevice the entries are written back to back, so
                    // the eight letters give "duvriscx". Subclasses end each entry with crlf.
                    if (this.GetType() == typeof(ITXStickDevice))
                    {
                        content = content + outBuffer;
                    }
                    else
                    {
                        content = content + outBuffer + crlf;
                    }
                }
            }

            if (!string.IsNullOrEmpty(consBuffer))
            {
                // Fehler beim Konvertieren von Kommandos aufgetreten. In Datenbank protokollieren.
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                        "Fehler Konvertierung Kommandos. " + consBuffer, this.DeviceID, this.ProtocolType,
                                                        TSSetToDeviceResult.Error.ToString());
            }

            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                "Zu schreibende Byte= " + content.Length.ToString() + " in Cmd-Datei nach " + fileCmd.FullName, this.DeviceID, this.ProtocolType);

            Exception exc;
            if (TSHelper.WriteDataToFile(this.fileCmd, content, out exc))
            {
                // A true result requires both a successful write and no conversion error.
                if (string.IsNullOrEmpty(consBuffer))
                {
                    // kein Konvertierungsfehler aufgetreten
                    ret = true;
                }
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                        "Cmd-Datei geschrieben nach " + this.fileCmd.FullName, this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Ok.ToString());
            }
            else
            {
                ret = false;
                string eMsg = string.Empty;
                if (exc != null)
                {
                    eMsg = exc.ToString();
                }
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"),
                                                        "Fehler beim Schreiben Cmd-Datei nach " + this.fileCmd.FullName + ".\r\n " + eMsg,
                                                        this.DeviceID, this.ProtocolType, TSSetToDeviceResult.Error.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Belegung des KeyValuePair-Items mit Inhaltsdaten und ggf. Umwandeln der Parameter
        /// </summary>
        /// <param name="cmdKeyValuePair">Gefüllte KeyValuePair key=FilePos; value=FileCmd</param>
        /// <returns>Parameter für Kommando oder NULL, wenn Kommando keinen Parameter benutzt</returns>
        protected virtual string GetBufferFromCmdKeyValuePair(KeyValuePair<string, string> cmdKeyValuePair)
        {
            // Returns only the letter and ignores the queued value. Subclasses can return a
            // parameterised buffer, or null to skip a command.
            return cmdKeyValuePair.Key;
        }

        /// <summary>
        /// Dekodierung und Speicherung des Basisdatenpuffers in Abhängigkeit von der Sektionsbezeichnung in baseData
        /// </summary>
        /// <param name="content">Gesamteinhalt der Basisdatei</param>
        /// <param name="section">Gesuchter Abschnitt</param>
        /// <param name="sectionLen">Länge des Abschnitts</param>
        protected void ExtractBaseDataSection(string content, string section, int sectionLen)
        {
            try
            {
                // content is the base file flattened with '°'. Nothing is stored unless "-" plus
                // the section letter occurs in it. The parts returned by getParameterGroup are
                // joined without a separator and stored under the upper-case letter. Errors are
                // logged, and only that section is lost.
                if (content.Contains("-" + section))
                {
                    string key = section.ToUpper();
                    string value = string.Empty;
                    string[] pg = (string[])getParameterGroup(section, content, sectionLen).ToArray(typeof(string));
                    foreach (string str in pg)
                    {
                        value = value + str;
                    }
                    TSHelper.UpdateKeyValue(ref this.baseData, key, value);
                }
            }
            catch (Exception exc)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"),
                    exc.ToString(),
                        this.DeviceID, this.ProtocolType);
            }
        }


        #endregion public
        /// <summary>
        /// Cleare Inhalt von te
        /// </summary>
        protected void ClearTE()
        {
            // Replaces te with a new list and restarts Get1TE at index 0. It is called before each
            // file or buffer is read.
            this.te = new List<string>();
            this.countImportTE = 0;
        }

        /// <summary>
        ///  Cleare Inhalt von dictCmd.
        /// Diese Art der Erstellung war notwendig, weil mit new List nicht die gewünschte Struktur erstellt werden
        /// konnte. In WriteCmdToFile konnte dann nicht über cmd.count iteriert werden.
        /// </summary>
        protected void ClearCmd()
        {
            // jeweils 8 Elemente anlegen für Kommando d,u,v,r,i,s,c,x
            this.cmd = new Dictionary<string, string>(cmdCount);

            // reihenfolge der Kommandos ist wichtig für TCLIO-Ausgabe.
            this.cmd.Add("d", null);
            // All eight letters start as null, meaning nothing is queued. Entries are later only
            // set to null, never removed, so the keys keep this insertion order, which Cmd and
            // WriteCmdToFile rely on when they enumerate the dictionary.
            this.cmd.Add("u", null);
            this.cmd.Add("v", null);
            this.cmd.Add("r", null);
            this.cmd.Add("i", null);
            this.cmd.Add("s", null);
            this.cmd.Add("c", null);
            this.cmd.Add("x", null);
        }

        /// <summary>
        /// Initialisierung der Terminaleigenschaften und Einlesen der vorhandenen Terminaldateien
        /// </summary>
        protected void InitTerminalProperties()
        {
            // Collections erstellen und initialisieren

            this.ClearTE();
            // Collections and the command set are created before the files are read, because
            // ReadStateDataFromFile goes through Send1IDCard, which writes into idCards.
            this.idCards = new Dictionary<string, string>();
            this.baseData = new Dictionary<string, string>();
            this.ClearCmd();

            // dataDir is derived from the serial number or device ID but is not created here. If
            // it is missing, both read methods only log.
            this.dataDir = GenDataDirPath(false);
            try
            {
                // The three FileInfo objects are fixed at construction, so later changes of
                // serialNumber do not move them. The TSFile parentDir in Cmd, BaseData and
                // IdCards, by contrast, is recomputed on each access.
                this.fileBase = new FileInfo(this.dataDir.FullName + Path.DirectorySeparatorChar + fileNameBase);
                this.fileState = new FileInfo(this.dataDir.FullName + Path.DirectorySeparatorChar + fileNameState);
                this.fileCmd = new FileInfo(this.dataDir.FullName + Path.DirectorySeparatorChar + fileNameCmd);

                // Lese Basis-Dictonary und Karten-Dictonary, wenn vorhanden
                if (this.dataDir != null)
                {
                    // Base data is read first, then cards. Neither step queues commands or writes
                    // files.
                    ReadBaseDataFromFile();
                    ReadStateDataFromFile();
                }
            }
            catch (Exception exc)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                                        "Terminaldaten einlesen. " + exc.ToString(),
                                        this.DeviceID, this.ProtocolType);
            }

        }

        /// <summary>
        /// Datenverzeichnis erzeugen
        /// </summary>
        /// <param name="forceDevicePath">Pfad mit DeviceID statt Seriennummer</param>
        /// <returns></returns>
        protected DirectoryInfo GenDataDirPath(bool forceDevicePath)
        {
            // Datenverzeichnis auf Grundlage der Seriennummer erstellen. 
            DirectoryInfo retVal = null;

            // With a usable serial number the folder is BaseDatDirPath/Storage/<serial without
            // dots>, e.g. "12.345678" gives Storage/12345678. forceDevicePath, an empty serial or
            // the serial "00.000000" select Storage/DeviceID plus the five-digit ID, e.g.
            // DeviceID00042.
            if (!forceDevicePath && !string.IsNullOrEmpty(serialNumber) && !serialNumber.Equals("00.000000", StringComparison.OrdinalIgnoreCase))
            {
                retVal = new DirectoryInfo(Path.Combine(TSEnvironment.BaseDatDirPath,
                                            Path.Combine("Storage", serialNumber.Replace(".", "").Trim())));
            }
            else
            {
                retVal = new DirectoryInfo(Path.Combine(TSEnvironment.BaseDatDirPath,
                                            Path.Combine("Storage", "DeviceID" + (DeviceID).ToString().PadLeft(5, '0'))));
            }
            // Only builds the path; CreateDataDir handles whether it exists.
            return retVal;
        }

        /// <summary>
        /// Erzeugung der Datenverzeichnisse und ggf. Löschen von DeviceID-Verzeichnissen im Verzeichnis DatDir
        /// </summary>
        protected bool CreateDataDir()
        {
            // Returns true once dataDir exists, even if the later removal of the DeviceID folder
            // throws, because ret is set before that step.
            bool ret = false;
            try
            {
                // A null dataDir is derived again here, but the FileInfo fields are not rebuilt.
                if (this.dataDir == null)
                {
                    this.dataDir = GenDataDirPath(false);
                }

                if (!this.dataDir.Exists)
                {
                    dataDir.Create();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                        "Verzeichnis erstellt. Dir=" + dataDir?.ToString(), this.DeviceID, this.ProtocolType);
                }

                // Wenn Verzeichnis DeviceID vorhanden, delete.
                ret = true;
                // When the serial-number folder is in use, a DeviceID folder for this device is
                // deleted recursively, together with any files in it.
                if (!dataDir.FullName.Contains("DeviceID"))
                {
                    DirectoryInfo deviceIDdir = GenDataDirPath(true);
                    if (deviceIDdir.Exists)
                    {
                        deviceIDdir.Delete(true);
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                            "Verzeichnis gelöscht. Dir=" + deviceIDdir?.ToString(), this.DeviceID, this.ProtocolType);
                    }
                }
            }
            catch (Exception exc)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                    "Verzeichnisfehler. DataDir=" + dataDir?.ToString() + "; " + exc.ToString(),
                    this.DeviceID, this.ProtocolType);
            }
            return ret;
        }

        /// <summary>
        /// Umwandeln des Buffers in das Datagrammformat des Koppelterminals.
        /// Nicht anwendbar für Stickterminals
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="cmd"></param>
        /// <param name="resultBuffer"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        protected virtual bool PackDatagram(string buffer, int cmd, out string resultBuffer, out string errMsg)
        {
            // Copies buffer to resultBuffer, clears errMsg and reports success, so for this class
            // every caller takes its success branch. Subclasses override it to build datagrams
            // with the given function code.
            errMsg = string.Empty;
            resultBuffer = buffer;
            return true;
        }

        /// <summary>
        /// Buffer aus Datagrammterminals in VZTelegramm wandeln.
        /// Nicht anwendbar für Stickterminals
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="resultBuffer"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        protected virtual bool UnpackDatagram(string buffer, out string resultBuffer, out string errMsg)
        {
            // Also passes incoming lines through unchanged, which is how Get1TE hands event lines
            // on as they were read.
            errMsg = string.Empty;
            resultBuffer = buffer;
            return true;
        }

        /// <summary>
        /// Gibt abhängig vom FileCommand den entsprechenden ITXCommand
        /// </summary>
        /// <param name="fileCmd"></param>
        /// <returns></returns>
        protected virtual int GetItxCommandFromFileCommand(string fileCmd)
        {
            // Maps a single-letter command key to its ITX function code. Longer or null keys, and
            // 'c', 'x' or unknown letters, give -1.
            int itxCommand = -1;
            if (fileCmd != null)
            {
                switch (fileCmd.Length)
                {
                    case 1:
                        switch (fileCmd[0])
                        {
                            case 'd':
                                itxCommand = (int)(ITXFunctionCode.DeleteTerminalEvent);
                                break;
                            case 'u':
                                itxCommand = (int)(ITXFunctionCode.UnDeleteTerminalEvent);
                                break;
                            case 'v':
                                itxCommand = (int)(ITXFunctionCode.PutNextTerminalEvent);
                                break;
                            case 'r':
                                itxCommand = (int)(ITXFunctionCode.ResetTerminal);
                                break;
                            case 'i':
                                itxCommand = (int)(ITXFunctionCode.SendBaseData);
                                break;
                            case 's':
                                itxCommand = (int)(ITXFunctionCode.SendIDCard);
                                break;
                            default:
                                break;
                        }
                        break;
                }
            }
            return itxCommand;
        }

        #region Testmethoden
        /// <summary>
        /// Testmethode. Byte-Array in String wandeln.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void TestByteArrayToString(byte[] content, ref string result)
        {
            // These test methods are marked Conditional("DEBUG"), so calls to them are dropped
            // unless DEBUG is defined where they are called. The ref argument then keeps its prior
            // value.
            result = TSHelper.ByteArrayToString(content);
        }

        /// <summary>
        /// Testmethode. Daten vom File Host einlesen
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void TestGetTEFromStream2DB(byte[] content, ref TSGetTEResult result)
        {
            // Gives tests access to the protected buffer import, including the CRC check and the
            // database import.
            result = this.GetTEFromStream2DB(content);
        }

        /// <summary>
        /// Testmethode. Import von Logdatei aus Terminal
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void TestGetLogEventsFromStream2DB(byte[] content, ref TSGetTEResult result)
        {
            // Runs the log parsing and logging for a whole buffer, as SyncData does for files
            // starting with "LOG".
            result = this.GetLogEventsFromStream2DB(content);
        }

        /// <summary>
        /// Testmethode. DictCMD im Terminalobjekt leeren
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void TestClearCmd()
        {
            // Rebuilds the command set with all eight letters inactive.
            this.ClearCmd();
        }

        /// <summary>
        /// Testmethode. DictCMD im Terminalobjekt füllen
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void TestAddCommand(char cmd, string cmdPara)
        {
            // Calls the char overload directly, so 'c' is not added implicitly.
            this.AddCommand(cmd, cmdPara);
        }

        /// <summary>
        /// Testmethode. DictCMD im Terminalobjekt füllen
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void TestAddCommand(int cmd, string cmdPara, ref bool ret)
        {
            // Goes through the bit-mask overload, so 'c' is queued as well unless bit 1 is set.
            ret = this.AddCommand(cmd, cmdPara);
        }
        #endregion Testmethoden

        #endregion methods
    }
}
