/*
 * Drives one Teletime terminal through a shared exchange directory. Each request is a command file
 * named from the device address, the command number and the current second; the reply is an answer
 * file with the same base name, which is polled for and then read line by line in code page 850.
 * Card data from the IDCards tables is sent as a counted list of telegrams, and the per-card send
 * states are updated only after the terminal echoes that count. Booking events are read first from
 * answer files left over from earlier runs and then from a fresh request; they are stored raw and
 * parsed, linked to card codes by PIN and used for attendance, and each fully stored file is
 * deleted. The exchange path set by GetDevicePara and the shared in- and out-buffers tie these
 * steps together, so Connect must succeed before anything is sent or read.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;

using TService;
using RENBETIX.TService.BusinessLayer;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Service;

using RENBETIX.TService.TerminalLayer.InterfaceAgent;
using RENBETIX.TService.TerminalLayer.Models;
using RENBETIX.TService.TerminalLayer.Datagrammer;
using RENBETIX.TService.TerminalLayer.Models.Teletime;
using RENBETIX.TService.TerminalLayer.Models.Time;

namespace RENBETIX.TService.TerminalLayer.Models.Teletime
{
    /// <summary> 
    /// Kommunikation mit Terminals vom Typ Teletime des Fremdanbieters TTS GmbH über das Datenaustauschverzeichnis.
    /// </summary> 
    public class TTSDevice : TSTerminal 
    {
        /// <summary>
        /// Maximum time in milliseconds to poll for an answer file; the constructor replaces the
        /// 3000 default with the environment's TTSTimeOutMilliSeconds whenever that is not zero.
        /// </summary>
        private int timeOut = 3000;
        /// <summary>
        /// Absolute exchange directory, ending in a backslash once GetDevicePara has run; every
        /// command, answer and leftover booking file name is built directly on it.
        /// </summary>
        private string ttsDataExchPath;
        /// <summary>
        /// Collects the telegram text of one send run, from a Start line to an Ende line, which
        /// LogSentData writes to the send log only after the terminal confirmed the send.
        /// </summary>
        private string logTele = "";
        /// <summary>
        /// Answer file that DeleteTEFromDevice removes; GetTEFromFile sets it just before calling
        /// that method, and it is reset to empty afterwards in every outcome.
        /// </summary>
        private string currentAtwFile = "";

        /// <summary>
        /// Trimmed lines of the last answer file; SendOrder replaces it before each command, and
        /// callers read the status or the card count from its first element.
        /// </summary>
        private ArrayList inArrBuffer;
        /// <summary>
        /// Lines written to the command file after the command line itself; WriteCommandFile clears
        /// it once written, so a later command never repeats them.
        /// </summary>
        private ArrayList outArrBuffer;

        // Position Pin im Tabellentelegramm - 1-basiert
        private int pinPos = 1;


        /// <summary>
        /// Erzeugt Instanz der TTSDevice
        /// </summary>
        /// <param name="deviceID">Eindeutige ID des Terminals</param>
        /// <param name="logger">Logger, der für die Dauer der Instanz genutzt werden soll.</param>
        /// <param name="sysenv">Systemenvironment, welches für die Dauer der Instanz genutzt werden soll.</param>
        public TTSDevice(int deviceID, TSLogger logger, TSEnvironment sysenv)
        {
            // The ID, logger and environment are set first because every later step, including the
            // database logging in GetDevicePara, uses them.
            DeviceID = deviceID;
            _Logger = logger;
            _SysEnv = sysenv;

            // Defaults until GetDevicePara reads the terminal row: address 999, connection type 16
            // and the TTS protocol name; an address column that is null keeps 999, so file names
            // then start with 00999.
            this.lastErrorMessage = "";
            this.ttsDataExchPath = "";
            this.deviceAdress = 999;
            this.inArrBuffer = new ArrayList();
            this.outArrBuffer = new ArrayList();
            this.protocolType = TSTerminalProtocols.TTS.ToString();
            this.connectionType = 16;
            this.isLicensed = true;

            // DeviceData must exist before GetDevicePara, which reads the terminal row through it,
            // and the datagrammer is built on the same device data for card telegrams and event
            // parsing.
            _DeviceData = new TTSDeviceData(this._Logger, _SysEnv, DeviceID);
            datagrammer = new TTSDatagrammer(_DeviceData);

            // GetDevicePara gibt bool zurück, beim constructor egal, TSFactory prüft später!
            this.GetDevicePara();

            // Logs the address and exchange path as resolved by GetDevicePara, so a wrong or
            // defaulted path is visible right after start.
            this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                "Constructor. " +
                "DeviceAdress=" + this.deviceAdress.ToString() +
                "; Datenaustauschpfad=" + this.ttsDataExchPath,
                DeviceID, ProtocolType);

            // The update effect mode is set to AccountInfo, the same kind of telegram that
            // SendIDCardsFromDB builds per card with BuildAccountInfo.
            this.UpdEffectMode = TSUpdateEffectModes.AccountInfo;

            // System-Register aktualisieren
            if (_SysEnv.TTSTimeOutMilliSeconds != 0)
            {
                // A zero setting means none was configured, so the 3000 ms default stays in force.
                this.timeOut = _SysEnv.TTSTimeOutMilliSeconds;
            }
            // The stored terminal state is loaded first; InitializeParameters then rebuilds the
            // device data and may override pinLen and pinPos from it.
            this.GetTerminalState();
            this.InitializeParameters();
        }

        /// <summary>
        /// Dtor
        /// </summary>
        ~TTSDevice()
        {
            // Virtuelle Methode
            // Aufräumen wenn Dispose nicht aufgerufen wurde.
            this.Dispose(false);
        }

        /// <summary>
        /// Initialize Pinlen, PinPos
        /// </summary>
        private void InitializeParameters()
        {
            // Default
            this.pinLen = 4;

            // pinLen falls back to 4 and pinPos keeps its field default of 1 when the Terminals
            // table is missing, empty or has null columns; any read error is only logged, so the
            // constructor never fails at this step.
            try
            {
                // GetDeviceData liest auch Systemregister neu. 
                this._DeviceData.BuildDeviceData();
                // Only the first row of the Terminals table is read.
                DataTable terminalsTbl = this._DeviceData.DeviceDataSet.Tables["Terminals"];

                if (terminalsTbl != null && terminalsTbl.Rows.Count > 0)
                {
                    if (terminalsTbl.Rows[0].IsNull("PinLen") == false)
                    {
                        // Both values are passed to every datagrammer.ParseTE call, both for
                        // stored raw events in ParseTE and for lines read from answer files in
                        // GetTEFromFile.
                        this.pinLen = Convert.ToInt32(terminalsTbl.Rows[0]["PinLen"]);
                    }

                    if (terminalsTbl.Rows[0].IsNull("PinPos") == false)
                    {
                        this.pinPos = Convert.ToInt32(terminalsTbl.Rows[0]["PinPos"]);
                    }
                }
            }
            catch (Exception exp)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sException"),
                    "Fehler beim Initialisierung PinLen, PinPos. " + exp.ToString(),
                    this.DeviceID, this.ProtocolType);
            }
        }


        /// <summary> 
        /// Gibt den absoluten Datenaustauschpfad des Terminals zurück bzw. setzt ihn.
        /// </summary> 
        public string TtsDataExchPath
        {
            // Returns the path as resolved by GetDevicePara, already with a trailing backslash; a
            // value set through this property is used unchanged by the file name builders.
            get {
                return this.ttsDataExchPath;
            }
            set {
                this.ttsDataExchPath = value;
            }
        }

        #region public overrides

        /// <summary> 
        /// Diese Methode stellt die Verbindung zum Terminal her.
        /// Die Verbindung gilt als hergestellt, wenn der Datenaustauschpfad existiert.
        /// </summary> 
        public override void Connect()
        {
            // Every public entry point checks Disposed first and throws, so a disposed instance
            // never touches the exchange directory.
            if (this.Disposed)
            {
                throw new Exception("TTSDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            // Durations in the log are elapsed ticks divided by 10000, which gives milliseconds
            // because one tick is 100 ns.
            long StartTime = System.DateTime.Now.Ticks;
            String LastError = String.Empty;
            string ConnectParams =
                        "DeviceAdress=" + deviceAdress.ToString() +
                        "; Datenaustauschpfad=" + ttsDataExchPath;

            // The open attempt is logged as Ok before it is made; the real outcome is logged in
            // the connected or error branch below.
            this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpenConnection"), ConnectParams,
                DeviceID, ProtocolType, TSSetToDeviceResult.Ok.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));

            try
            {
                // Only the existence of the exchange directory is checked; no command file is
                // written, so an existing directory does not show that the terminal server
                // answers.
                if (Directory.Exists(this.ttsDataExchPath))
                {
                    connected = true;
                }
                else
                {
                    connected = false;
                    // For a missing directory the error text is set before the creation time is
                    // read, so any exception raised by that read is appended to it in the catch
                    // block.
                    LastError = "Datenaustauschpfad " + this.ttsDataExchPath + " nicht gefunden.";
                    // Zugriff testen
                    DateTime Test = Directory.GetCreationTime(this.ttsDataExchPath);
                }
            }
            catch (Exception Exp)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                    Exp.ToString(), DeviceID, ProtocolType);

                LastError += Exp.ToString();
            }

            if (connected)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionOpened"), ConnectParams,
                    DeviceID, ProtocolType, TSSetToDeviceResult.Ok.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }
            else
            {
                // lastErrorMessage is filled only when empty, so it keeps the first recorded
                // error, for example a timeout text from WaitForAnswerFile, in front of the new
                // text in the log entry.
                if (String.IsNullOrEmpty(this.lastErrorMessage))
                {
                    this.lastErrorMessage = LastError + "; ";
                }

                if (String.IsNullOrEmpty(LastError) == false)
                {
                    LastError += ";";
                }

                // A failed connect records the time of the error, sets the terminal state to Error
                // and persists it at once; a successful connect leaves the stored state untouched.
                this.connLastErr = System.DateTime.Now;
                SetTerminalState(TSSetToDeviceResult.Error);

                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionNotOpened"),
                    this.lastErrorMessage.Trim() + LastError + ConnectParams,
                    DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));

                SaveTerminalState();
            }
        }

        /// <summary> 
        /// Diese Methode trennt die Verbindung 
        /// </summary> 
        public override void DisConnect()
        {
            // The previous value decides whether a close is logged, so calling DisConnect on a
            // closed instance is silent; nothing in the exchange directory is touched.
            bool lastConnected = connected;
            this.connected = false;
            string ConnectParams = "DeviceAdress=" + deviceAdress.ToString();

            if (lastConnected == true)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionClosed"), ConnectParams,
                    DeviceID, ProtocolType);
            }
        }

        /// <summary> 
        /// Aktion kann sein:
        /// Reset = ResetToDevice
        /// SetTime = SetTimeToDevice
        /// SendBase = SendBaseDataToDevice
        /// </summary> 
        public override TSSetToDeviceResult SetToDevice(int action, string dataToSend)
        {
            long StartTime = System.DateTime.Now.Ticks;
            // Error is returned when no known action bit is set. The actions are flags run in the
            // fixed order Reset, SetTime, SendBase, and each overwrites the result, so for Reset
            // plus SendBase the value returned is that of SendBase.
            TSSetToDeviceResult tslRet = TSSetToDeviceResult.Error;

            if ((action & (int)TSTerminalActions.Reset) > 0)
            {
                // ResetToDevice rethrows exceptions, which ends this whole call before the later
                // actions run.
                tslRet = this.ResetToDevice();
            }

            if ((action & (int)TSTerminalActions.SetTime) > 0)
            {
                tslRet = this.SetTimeToDevice();
            }

            if ((action & (int)TSTerminalActions.SendBase) > 0)
            {
                tslRet = this.SendBaseDataToDevice("");
            }

            return tslRet;
        }

        /// <summary> 
        /// Diese Methode überträgt die IDCards
        /// </summary> 
        public override TSSetToDeviceResult SendIDCardsFromDB(string whereIDCardsClausel)
        {
            if (this.Disposed)
            {
                throw new Exception("TTSDevice-Objekt disposed. Methode nicht ausführbar.");
            }

            long StartTime;
            TSSetToDeviceResult tslRet;
            int errorCount;
            int countIDCards;
            ArrayList cardCodeArrList;
            ArrayList cardTeleList;
            ArrayList lastTSUpdateList;
            SqlCommand cmd;
            DateTime ZeitStart;

            // ZeitStart and StartTime mark the same moment; StartTime is passed on so
            // SendIDCardsToDevice logs times measured from the start of the whole run.
            ZeitStart = System.DateTime.Now;
            StartTime = ZeitStart.Ticks;
            tslRet = TSSetToDeviceResult.Error;
            errorCount = 0;
            countIDCards = 0;
            cardCodeArrList = new ArrayList();
            cardTeleList = new ArrayList();
            lastTSUpdateList = new ArrayList();
            cmd = new SqlCommand();

            try
            {
                DataSet ds = new DataSet();
                // Finds PIN values used by more than one card; because ParseTE and GetTEFromFile
                // map a booking's PIN back to a single card code, such duplicates are logged as an
                // error but do not stop the send.
                int count = this._SysEnv.DB.Fill(ds, "select pin, COUNT(*) as anz from IDCards " +
                            " where PIN is not null " +
                            "  group by PIN " +
                            "  having count(*) > 1");

                // Groups whose PIN is blank or only whitespace are subtracted; with one group for
                // a blank PIN and one for PIN 1234 the count drops from 2 to 1 and the error is
                // still logged.
                if (count > 0)
                {
                    // Noch runterfiltern auf die leeren Pins
                    foreach (DataRow tRow in ds.Tables[0].Rows)
                    {
                        if (String.IsNullOrWhiteSpace(Convert.ToString(tRow["Pin"])))
                        {
                            count--;
                        }
                    }
                }

                if (count > 0)
                {
                    // This counted error only feeds the summary message below; the result still
                    // depends solely on the terminal's answer.
                    errorCount++;
                    this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "IdCards.Pin enthält nicht eindeutige Werte. Funktionalität kann beeinträchtigt werden.", DeviceID, ProtocolType);
                }
            }
            catch (Exception exp)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                    "PIN-Eindeutigkeit prüfen. " + exp.ToString(), DeviceID, ProtocolType);
            }

            // Without an open connection no file is written and the result stays Error, which is
            // still set and saved through SetTerminalState and SaveTerminalState at the end.
            if (this.Connected)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                    "SQL-Where: " + whereIDCardsClausel, DeviceID, ProtocolType);
                // The where clause is passed to BuildIDCards unchanged; ResetToDevice uses 1=0,
                // which selects no cards.
                DataSet idcardsDataSet = this._DeviceData.BuildIDCards(whereIDCardsClausel);

                // Nur für Sortierungsinformationen
                DeviceData.GetSelectListData("InfoSelectList"); DataSet ds = DeviceData.DeviceDataSet;
                if (idcardsDataSet.Tables["IDCards"] != null)
                {
                    countIDCards = idcardsDataSet.Tables["IDCards"].Rows.Count;
                    logTele = "Start(" + getLogTime() + ")\r\n";

                    // Wenn es keine Karten zu übertragen gibt, dann eine Dummy-Karte
                    // übertragen.
                    string teleString = "";
                    // When no cards are selected, one dummy card is sent instead, with card code
                    // 0, PIN 0, all terminal groups and the current time as LastTSUpdate. This way
                    // the card file always holds at least one telegram; ResetToDevice relies on
                    // this path with its 1=0 clause.
                    if (countIDCards == 0)
                    {
                        DataRow newIDCardRow = idcardsDataSet.Tables["IDCards"].NewRow();
                        newIDCardRow["Cardcode"] = "0";
                        newIDCardRow["Pin"] = "0";
                        newIDCardRow["EnabledTGroups"] = TSTGroupList.All;
                        newIDCardRow["LastTSUpdate"] = DateTime.Now;

                        idcardsDataSet.Tables["IDCards"].Rows.Add(newIDCardRow);
                    }


                    // Telegram, card code and LastTSUpdate are appended together only after a
                    // telegram was built. Entry i of cardCodeArrList and lastTSUpdateList
                    // therefore belongs to entry i+1 of cardTeleList once the header is inserted.
                    // A card whose telegram fails is only counted and logged and is left out of
                    // the file.
                    foreach (DataRow cardRow in idcardsDataSet.Tables["IDCards"].Rows)
                    {
                        try
                        {
                            int dummy;
                            // The card telegram is built from the card row and the InfoSelectList
                            // table of the device data set.
                            teleString = this.datagrammer.BuildAccountInfo(cardRow, DeviceData.DeviceDataSet.Tables["InfoSelectList"], out dummy);
                            cardTeleList.Add(teleString);
                            cardCodeArrList.Add((string)cardRow["CardCode"]);
                            lastTSUpdateList.Add(Convert.ToDateTime(cardRow["LastTSUpdate"]));
                            logTele += teleString + "\r\n";
                        }
                        catch (Exception exp)
                        {
                            errorCount += 1;
                            this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                "Fehler beim Erzeugen des Kartentelegramms für CardCode=" + cardRow["CardCode"].ToString().Trim() + ". " + exp.ToString(), DeviceID, ProtocolType);
                        }
                    }

                    logTele += "Ende\r\n";
                    // The header line Anzahl=N goes first and counts only the built telegrams:
                    // with three cards built the list holds four lines, and SendIDCardsToDevice
                    // expects the terminal to answer 3.
                    cardTeleList.Insert(0, ("Anzahl=" + cardTeleList.Count.ToString().Trim()));
                }
                else
                {
                    // A missing IDCards table counts as an error and leaves an empty list, which
                    // SendIDCardsToDevice rejects without writing a file.
                    errorCount++;
                }

                if (errorCount > 0)
                {
                    this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards") + " - " + TSEnvironment.ResMgr.GetString("sError"),
                        "Beim Erzeugen der Kartendatei sind " + errorCount.ToString().Trim() + " Fehler aufgetreten.", DeviceID, ProtocolType, tslRet.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
                }

                // Karten zu Terminal senden
                tslRet = SendIDCardsToDevice(StartTime, cardTeleList);
            }
            else
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionClosed"),
                    "Die Verbindung zum Terminal muss zuvor geöffnet werden.", DeviceID, ProtocolType, tslRet.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }

            if (tslRet == TSSetToDeviceResult.Ok)
            {
                // The collected telegram text goes to the send log only on success; the count in
                // the message subtracts one for the Anzahl header.
                this.LogSentData(logTele, EnumSendLogFilenameType.IDCards, logwriteMode.Create);

                this._SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                    "Datei mit " + (cardTeleList.Count - 1).ToString() + " von " + countIDCards.ToString() + " zu sendenden IDCards gesendet.",
                    DeviceID, ProtocolType, tslRet.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }
            else
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                    "Senden der Kartendatei fehlgeschlagen. LastError: " + lastErrorMessage, DeviceID, ProtocolType, tslRet.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }

            // The terminal state follows the send result before the database updates, so a failing
            // update below does not turn a confirmed send into an error.
            this.SetTerminalState(tslRet);

            if (tslRet == TSSetToDeviceResult.Ok)
            {
                // Erst updaten, wenn echt beim Teletime sicher angekommen
                try
                {
                    // Each card of the confirmed file gets its set state for this device updated:
                    // the sent LastTSUpdate and the current validity become the last setting, the
                    // send time and data are stored, ToSendNow is cleared and the update mode is
                    // set to None. The loop stops at the first database exception, and the
                    // remaining cards keep their previous state.
                    for (int i = 0; i < cardCodeArrList.Count; i++)
                    {
                        string cardCode = (string)cardCodeArrList[i];
                        // cardTeleList is read one position further on because element 0 is the
                        // Anzahl header.
                        string tele = (string)cardTeleList[i + 1];
                        // Only the stored copy is cut to its first 250 characters and has NUL
                        // characters turned into tabs before it goes into LastSendData; the file
                        // already sent is not affected.
                        if (tele.Length > 250) { tele = tele.Remove(250); }
                        tele = tele.Replace("\0", "\t");     // Sicherheitshalber soll NUL-Byte aus String entfernt werden.
                        // The previous command is disposed before a new one is created for each
                        // card; the last one stays assigned so its text can be logged if the
                        // update throws.
                        cmd.Dispose();

                        cmd = this._SysEnv.DB.CreateSqlCommand();
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
                        cmd.Parameters.Add("@CardCode", SqlDbType.Char).Value = cardCode.Trim();
                        cmd.Parameters.Add("@CardTele", SqlDbType.NVarChar).Value = tele.Trim();
                        cmd.Parameters.Add("@LastTSUpdateInLastSetting", SqlDbType.DateTime).Value = Convert.ToDateTime(lastTSUpdateList[i]);
                        cmd.Parameters.Add("@UpdEffectModeNone", SqlDbType.Int).Value = (int)TSUpdateEffectModes.None;

                        cmd.CommandText = "  UPDATE IDCardSetStates SET " +
                                            "   LastTSUpdateInLastSetting = @LastTSUpdateInLastSetting " +
                                            "  ,ValidityInLastSetting     = ValidityNow " +
                                            "  ,LastSendTime              = GETDATE()" +
                                            "  ,LastSendData              = @CardTele " +
                                            "  ,ToSendNow                 = null " +
                                            "  ,UpdateEffectMode          = @UpdEffectModeNone" +
                                            "  WHERE CardCode=@CardCode AND DeviceID=@DeviceID; ";

                        this._SysEnv.DB.ExecuteNonQuery(cmd);
                        this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Cardcode=" + cardCode.Trim() + "; CardTele=" + tele.ToString().Trim(),
                            DeviceID, ProtocolType, tslRet.ToString(), 0);
                    }
                }
                catch (Exception exp)
                {
                    this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "SQL=" + cmd.CommandText + "; " + exp.ToString(),
                        DeviceID, ProtocolType, null, ((System.DateTime.Now.Ticks - StartTime) / 10000));
                }
            }

            // The terminal state is saved in every outcome, including when the connection was
            // closed.
            SaveTerminalState();

            return tslRet;
        }

        /// <summary> 
        /// Diese Methode überträgt die TEs (Terminalereignisse anfordern)
        /// Das Terminal muss hierzu BEREITS mit 'Connect verbunden sein'.
        /// </summary> 
        public override TSGetTEResult GetTE2DB(bool forceGet)
        {
            if (this.Disposed)
            {
                throw new Exception("TSTerminal-Objekt disposed. Methode nicht ausführbar.");
            }

            long StartTime = System.DateTime.Now.Ticks;
            // 30000000 ticks are 3 seconds; once that budget is used, further leftover files and
            // the fresh request are skipped unless forceGet is set.
            long MaxTime = StartTime + 30000000L;   // Nach XX Sekunden nicht mehr weiterlesen
            int countRecords = 0;
            int countErrors = 0;
            int parseErrors = 0;
            int insertErrors = 0;       // Fehler beim Einspeichern in DB

            // The two log writers are opened lazily by GetTEFromFile on the first stored event,
            // shared by reference across all files of this call, and closed below.
            StreamWriter logte = null;
            StreamWriter logteParsed = null;
            // Stays Error unless the fresh request is answered and read; reading only leftover
            // files never changes it.
            TSGetTEResult tmpRC = TSGetTEResult.Error;


            this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), "Terminalereignisse lesen bis " + new DateTime(MaxTime).ToString(),
                DeviceID, ProtocolType);

            if (this.Connected)
            {
                // Hier werden die alten Termimalereignisse zuerst ausgelesen.
                List<string> atwFileList = this.GetTEFileList();
                // Leftover answer files come first, so bookings from an earlier aborted or
                // timed-out run are stored before newer ones. Each fully stored file is deleted
                // inside GetTEFromFile, and their results count here only through the ref
                // counters.
                foreach (string atwFile in atwFileList)
                {
                    // Abbrechen
                    if ((System.DateTime.Now.Ticks > MaxTime) && !forceGet)
                    {
                        break;
                    }
                    this.GetTEFromFile(atwFile, ref logte, ref logteParsed, ref countRecords, ref parseErrors, ref insertErrors);
                }

                // Hier werden die noch nicht übertragenen ausgelesen
                TTSCmd cmd = TTSCmd.GibBuchungen;
                // The time is checked again because the leftover files may have used up the
                // budget.
                if ((System.DateTime.Now.Ticks < MaxTime) | forceGet)
                {
                    string atwFile;
                    // The answer file name comes from the same base as the command file, so it is
                    // known before the terminal writes it.
                    string cmdFile = this.GenerateCheckFileName(cmd, out atwFile);

                    // GibBuchungen sends only the command line; this path reads the answer file
                    // directly through GetTEFromFile rather than through inArrBuffer.
                    this.outArrBuffer.Clear();      // Liste OutList bleibt leer bei diesem Kommando
                    this.inArrBuffer = new ArrayList();
                    bool cmdExec = this.WriteCommandFile(cmdFile, cmd, StartTime);
                    if (cmdExec)
                    {
                        // Auf Antwortdatei warten
                        bool answerFilesRead = this.WaitForAnswerFile(atwFile, cmdFile, cmd, StartTime);
                        if (answerFilesRead)
                        {
                            // Dateiinhalt extrahieren
                            tmpRC = this.GetTEFromFile(atwFile, ref logte, ref logteParsed, ref countRecords, ref parseErrors, ref insertErrors);
                            // Eof rather than Ok signals that all bookings were fetched and
                            // stored, and the last complete read is then set to one second before
                            // now. insertErrors includes the leftover files, so one failed
                            // leftover file keeps the result at Ok.
                            if ((tmpRC == TSGetTEResult.Ok) && (insertErrors == 0))
                            {
                                tmpRC = TSGetTEResult.Eof;
                                this.setTEGetLastCompleteOk(DateTime.Now.AddSeconds(-1));
                            }
                        }
                        else
                        {
                            countErrors++;
                            // Fehlermeldung wurde von WaitForAnswerFile geloggt
                        }
                    }
                    else
                    {
                        countErrors++;
                        // Fehlermeldung wurde von WriteCommandFile geloggt                    
                    }
                }
                
                // The writers are closed here, not in GetTEFromFile, because all answer files of
                // this call append to the same hourly log files.
                if (logte != null)
                {
                    logte.Close();
                }

                if (logteParsed != null)
                {
                    logteParsed.Close();
                }
            }
            else
            {
                countErrors++;
                // Log-Aufruf, dass keine Verbindung besteht
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Die Verbindung zum Terminal muss zuvor geöffnet werden.",
                    DeviceID, ProtocolType, tmpRC.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }

            // The success summary needs at least one stored event and no insert error; parse
            // errors alone do not prevent it.
            if ((countRecords > 0) && (insertErrors == 0))
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), "Es wurden " + countRecords.ToString() + " Terminalereignisse ausgelesen und in der Datenbank gespeichert.",
                    DeviceID, ProtocolType);
            }

            // Da auch leeren Dateien eine LastOk bringen, das Device-Status immer aktualisieren
            this.SetTerminalState(tmpRC);

            // GetTE2DBStatistics receives the error counts and the result, and its return value is
            // what the caller gets; the terminal state was already set from the value before this
            // step.
            tmpRC = this.GetTE2DBStatistics(countErrors, parseErrors, tmpRC);

            long ProcessTime = ((System.DateTime.Now.Ticks - StartTime) / 10000);
            this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Buchungen lesen beendet. " +
                "Gesamtzeit=" + ProcessTime.ToString() + " ms.",
                DeviceID, ProtocolType, tmpRC.ToString(), ProcessTime);

            return tmpRC;
        }

        /// <summary> 
        /// Löschen der gesendeten TE vom Terminal
        /// </summary> 
        public override TSSetToDeviceResult DeleteTEFromDevice()
        {
            long StartTime = System.DateTime.Now.Ticks;
            TSSetToDeviceResult tmpRC = TSSetToDeviceResult.Error;
            
            if (this.Connected)
            {
                try
                {
                    // Deletes the answer file last named by GetTEFromFile; DeleteFile also reports
                    // success when the file is already gone.
                    if (this.DeleteFile(this.currentAtwFile) == true)
                    {
                        tmpRC = TSSetToDeviceResult.Ok;
                    }
                }
                catch (Exception exp)
                {
                    this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDeleteTE"), "DeleteTEFromDevice - " + exp.ToString(),
                        DeviceID, ProtocolType);
                }                
                finally
                {
                    // The file name is cleared in every case, so a later call does not act on the
                    // same file again.
                    this.currentAtwFile = "";
                }
            }
            else
            {
                // Log-Aufruf, dass keine Verbindung besteht
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Die Verbindung zum Terminal muss zuvor geöffnet werden.",
                    DeviceID, ProtocolType, tmpRC.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }

            if (tmpRC == TSSetToDeviceResult.Ok)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDeleteTE"), "Terminalereignisse im Terminal gelöscht.",
                    DeviceID, ProtocolType, tmpRC.ToString(), 0);
            }
            else
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDeleteTE"), "Terminalereignisse im Terminal nicht gelöscht.",
                    DeviceID, ProtocolType, tmpRC.ToString(), 0);

            }

            // The state reflects the delete result; when called from GetTEFromFile, a failed
            // delete sets Error right after the successful read had set Ok.
            this.SetTerminalState(tmpRC);

            return tmpRC;
        }

        /// <summary>
        /// RAW-Daten der DB parsen und in die Parseed-Spalten übertragen.
        /// </summary>
        /// <param name="force">Wenn false, dann werden nur Datensätze geparsed, bei denen in den 'Parsed'-Spalten DSList-Feld NULL ist (noch nicht ge-startet).
        /// Wenn true, dann alle ungeparsten Datensätze parsen, unabhängig vom Status.</param>
        public override void ParseTE(bool force)
        {
            int countSuccess = 0;
            int countErrors = 0;
            long teEventID = 0;
            DataTable tblUnparsed = new DataTable();
            long StartTime = System.DateTime.Now.Ticks;

            try
            {
                // Rows come from GetUnparsedTE with force passed through, and each must supply
                // UnparsedTE and TEventID. teEventID is kept outside the loop so the catch can
                // name the failing event.
                DataSet ds = this._DeviceData.GetUnparsedTE(force);
                tblUnparsed = ds.Tables["UnparsedTE"];

                // Ergebnismenge durchgehen
                if (tblUnparsed.Rows.Count > 0)
                {
                    foreach (DataRow row in tblUnparsed.Rows)
                    {
                        string UnparsedTE = (String)row["UnparsedTE"];
                        teEventID = Convert.ToInt64(row["TEventID"]);
                        try
                        {
                            // Hier wird die TTS-Termimalereignismeldung im Feld UnparsedTE geparst.
                            // Das ist sehr geräteabhängig.
                            this.datagrammer.ParseTE(UnparsedTE, pinLen, this.pinPos);

                            // Karten-PIN erforderlich
                            if (String.IsNullOrWhiteSpace(this.datagrammer.TE.TEPIN))
                            {
                                // An event without a PIN is counted as an error and skipped,
                                // because the card code is looked up by PIN; nothing is written
                                // back for it here.
                                countErrors++;
                                continue;
                            }

                            // The card code found for the PIN is put into the parsed structure
                            // before UpdateTE2ParsedTE saves it and raises either countErrors or
                            // countSuccess through its ref arguments.
                            this.datagrammer.TE.TECardCode = DeviceData.SelectCardCodeForPin(this.datagrammer.TE.TEPIN);
                            DeviceData.UpdateTE2ParsedTE(this.datagrammer.TE, teEventID, ref countErrors, ref countSuccess);
                        }
                        catch (Exception exp)
                        {
                            countErrors++;
                            this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sParseTE"),
                                "TEventID=" + teEventID.ToString() + " konnte nicht geparst werden. " + exp.ToString(), DeviceID, ProtocolType);
                        }
                    }
                }
                else
                {
                    this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sParseTE"),
                        "Es wurden keine ungeparsten TerminalEvents für dieses Terminal gefunden.",
                        DeviceID, ProtocolType, null, ((System.DateTime.Now.Ticks - StartTime) / 10000));
                }
            }
            catch (Exception exp)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sParseTE"), exp.ToString(),
                    DeviceID, ProtocolType, null, ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }

            // The summary is logged only when rows were found; the empty case was already logged
            // above.
            if (tblUnparsed.Rows.Count > 0)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sParseTE"),
                    tblUnparsed.Rows.Count.ToString() + " ungeparste TerminalEvents gefunden, " + countSuccess.ToString() + " erfolgreich geparst und gespeichert, " +
                    countErrors.ToString() + " Fehler beim Parsen oder Speichern.",
                    DeviceID, ProtocolType, null, ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }
        }

        /// <summary> 
        /// Verbindungszustand und Kartenanzahl vom Terminal holen.
        /// </summary> 
        public override TSSetToDeviceResult GetOpModeFromDevice()
        {
            // Without arguments, both the connection state and the card count are queried.
            return GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetConnectState | TSGetOPModeFromDeviceActions.GetIDCardCount);
        }

        /// <summary> 
        /// Geräteparameter bzw. Zustände vom Terminal holen.
        /// Der Rückgabewert ist im Erfolgsfall immer 'TSSetToDeviceResult.Ok'. Im Fehlerfall 'TSSetToDeviceResult.Error'
        /// 
        /// Außerdem wird opMode (TSTerminal.OpMode) aktualisiert.
        /// </summary> 
        public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        {
            if (this.Disposed)
            {
                throw new Exception("TTSDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long StartTime = System.DateTime.Now.Ticks;
            String DeviceMode = "";
            int ErrCount = 0;
            TSSetToDeviceResult tslTmp = TSSetToDeviceResult.Error;
            Boolean ConOpen = true;

            // When not connected, the method opens the connection itself and closes it again at
            // the end, so the caller's connection state is the same afterwards.
            if (connected == false)
            {
                ConOpen = false;
                Connect();
            }

            if (this.Connected)
            {
                if ((actions & TSGetOPModeFromDeviceActions.GetConnectState) != 0)
                {
                    // GetDeviceState sends GibStatus and waits for its answer file, so each
                    // requested action can take up to one answer timeout.
                    tslTmp = GetDeviceState();
                    if (tslTmp == TSSetToDeviceResult.Error)
                    {
                        ErrCount++;
                    }
                }

                if ((actions & TSGetOPModeFromDeviceActions.GetIDCardCount) != 0)
                {
                    // GetCards leaves the answer lines in inArrBuffer, and the card count is taken
                    // from the Anzahl key of the first line. A first line without that key yields
                    // IDCardCount=unknown but still counts as Ok.
                    TSGetTEResult tslRC = GetCards();
                    if (tslRC == TSGetTEResult.Ok)
                    {
                        string anz = TSEnvironment.GetKeyValue("Anzahl", (string)inArrBuffer[0]);
                        if (!anz.Equals(""))
                        {
                            DeviceMode = DeviceMode + "IDCardCount=" + anz + "; ";
                        }
                        else
                        {
                            DeviceMode += "IDCardCount=unknown; ";
                        }

                        // The card-count result overwrites the status result, so a status failure
                        // is kept only in ErrCount, which turns the final result back to Error
                        // below. Example: status Error and count Ok give ErrCount 1 and the result
                        // Error.
                        tslTmp = TSSetToDeviceResult.Ok;
                    }
                    else
                    {
                        tslTmp = TSSetToDeviceResult.Error;
                        ErrCount++;
                    }
                }
            }
            else
            {
                // Log-Aufruf, dass keine Verbindung besteht
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Die Verbindung zum Terminal muss zuvor geöffnet werden.",
                    DeviceID, ProtocolType, tslTmp.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }

            if (tslTmp == TSSetToDeviceResult.Ok)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "GetOpModeFromDevice(" + actions.ToString() + ") -> DeviceMode=" + DeviceMode,
                    DeviceID, ProtocolType, tslTmp.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));

                // A pure connection-state query leaves opMode and lastGetOpModeOk unchanged; any
                // request that includes the card count merges DeviceMode into opMode in update
                // mode.
                if (actions != TSGetOPModeFromDeviceActions.GetConnectState)
                {
                    this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"),
                        "OPMode vorher=" + this.opMode + "; GetOpModeFromDevice(" + actions.ToString() + ") ->" + "DeviceMode=" + DeviceMode,
                        DeviceID, ProtocolType, tslTmp.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));

                    opMode = TSEnvironment.UpdateParaString(opMode, DeviceMode, TSUpdateParaStringProcessingMode.Update);
                    lastGetOpModeOk = System.DateTime.Now;

                    this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"),
                        "OPMode hinterher=" + this.opMode,
                        DeviceID, ProtocolType);
                }

                if (ErrCount > 0)
                {
                    tslTmp = TSSetToDeviceResult.Error;
                    this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "Es sind " + ErrCount.ToString() + " Fehler aufgetreten. GetOpModeFromDevice(" + actions.ToString() + ")",
                        DeviceID, ProtocolType, tslTmp.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
                }
            }
            else
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"),
                    "GetOpModeFromDevice(" + actions.ToString() + ") -> DeviceMode=" + DeviceMode,
                    DeviceID, ProtocolType, tslTmp.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
            }
            
            // The state is set and saved in every outcome, before a temporary connection is
            // closed.
            SetTerminalState(tslTmp);
            SaveTerminalState();

            if (ConOpen == false)
            {
                DisConnect();
            }
            return tslTmp;
        }

        /// <summary> 
        /// Die Methode prüft, ob das Terminal erreichbar ist 
        /// </summary> 
        public override TSSetToDeviceResult GetDeviceState()
        {
            if (this.Disposed)
            {
                throw new Exception("TTSDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long StartTime = System.DateTime.Now.Ticks;
            TSSetToDeviceResult tslRet = TSSetToDeviceResult.Error;

            // GibStatus sends only the command line; the answer's first line must be exactly 1 for
            // Ok, and any other value or no line at all gives Error.
            this.outArrBuffer.Clear();      // Liste OutList bleibt leer bei diesem Kommando
            bool cmdExec = this.SendOrder(TTSCmd.GibStatus);
            if (cmdExec)
            {
                // 1= lesebereit
                if ((this.inArrBuffer.Count > 0) && this.inArrBuffer[0].Equals("1"))
                {
                    tslRet = TSSetToDeviceResult.Ok;
                }
            }
            
            return tslRet;
        }

        #endregion public overrides

        #region protected overrides

        /// <summary>
        /// Gerätedaten des Terminals aus DB lesen.
        /// </summary>
        /// <returns>Wahr, wenn Daten gefunden worden sind.</returns>
        protected bool GetDevicePara()
        {
            if (this.Disposed)
            {
                throw new Exception("TTSDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            bool boolTmp = false;
            // Returns true only when the first Terminals row was read without exception. An empty
            // table returns false without logging, and a missing table logs that no data was
            // found.
            DataSet ds = DeviceData.GetDeviceParaFromDB();
            DataTable terminals = ds.Tables["Terminals"];

            if (terminals != null)
            {
                if (terminals.Rows.Count > 0)
                {
                    try
                    {
                        DataRow terminalRow = terminals.Rows[0];

                        // A null DeviceType becomes an empty string, but a null TGroup throws,
                        // which ends reading with false before the address and exchange path are
                        // read.
                        this.DeviceType = Convert.ToString(terminalRow["DeviceType"]).Trim();

                        if (terminalRow.IsNull("Protocol") == false)
                        {
                            this.protocolType = Convert.ToString(terminalRow["Protocol"]).Trim();
                        }

                        this.tGroup = Convert.ToInt32(terminalRow["TGroup"]);

                        if (terminalRow.IsNull("ConnectionType") == false)
                        {
                            this.connectionType = Convert.ToInt32(terminalRow["ConnectionType"]);
                        }

                        if (terminalRow.IsNull("DeviceAdress") == false)
                        {
                            try
                            {
                                string deviceAdress_hex = Convert.ToString(terminalRow["DeviceAdress"]).Trim();
                                // DeviceAdress is stored as hexadecimal text, so 3E7 becomes 999;
                                // a value that is not valid hex is only logged, and the previous
                                // address stays.
                                deviceAdress = Convert.ToInt32(deviceAdress_hex, 16);
                            }
                            catch (Exception exp)
                            {
                                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                                    "Fehler beim Umwandlung DeviceAdress von HEX nach DEZ. ;" + exp.ToString(), DeviceID, ProtocolType);
                            }
                        }

                        // 'Datenaustauschpfad'
                        if (terminalRow.IsNull("ConnectionPara") == false)
                        {
                            // ConnectionPara holds the exchange path; a null or blank value leads
                            // to the default below.
                            this.ttsDataExchPath = Convert.ToString(terminalRow["ConnectionPara"]).Trim();
                        }

                        // Default für Datenaustauschpfad
                        if (ttsDataExchPath.Equals(""))
                        {
                            // The default path is built from the service's base directory, cut at
                            // its last \TSERVICE segment (compared case-insensitively), with
                            // \Teletime\Command\ appended; X\TService\bin gives
                            // X\Teletime\Command\. If the segment is not found, or only at
                            // position 0, the base directory itself is the parent. The directory
                            // is created when missing.
                            String parentName = TSEnvironment.BaseDirPath;
                            if (parentName.ToUpper().LastIndexOf("\\TSERVICE") > 0)
                            {
                                parentName = parentName.Remove(parentName.ToUpper().LastIndexOf("\\TSERVICE"));
                            }
                            parentName += "\\Teletime\\Command\\";
                            if (Directory.Exists(parentName) == false)
                            {
                                Directory.CreateDirectory(parentName);
                            }
                            this.ttsDataExchPath = parentName;
                        }

                        // A trailing backslash is ensured because the file name builders append
                        // names directly to the path.
                        if (ttsDataExchPath.EndsWith("\\") == false)
                        {
                            ttsDataExchPath += "\\";
                        }

                        this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Datenaustauschpfad=" + TtsDataExchPath,
                            DeviceID, ProtocolType);

                        boolTmp = true;
                    }
                    catch (Exception exp)
                    {
                        this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                            exp.ToString(), DeviceID, ProtocolType);

                        boolTmp = false;
                    }
                }
            }
            else
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sNoData"),
                    "Geräteparameter. SQL-Abfrage lieferte keine Ergebnisse", DeviceID, ProtocolType);
            }

            return boolTmp;
        }

        /// <summary>
        /// Löschen der Kartendaten aus dem Terminal.
        /// </summary> 
        protected override TSSetToDeviceResult ResetToDevice()
        {
            TSSetToDeviceResult tslTmp = TSSetToDeviceResult.Error;
            long StartTime = System.DateTime.Now.Ticks;

            // The reset log written below uses logTele as SendIDCardsFromDB leaves it, since that
            // method rebuilds it for the dummy card.
            logTele = "Start(" + getLogTime() + ")\r\n";

            try
            {
                this.outBuffer = "";
                // 1=0 selects no cards, so SendIDCardsFromDB sends only the dummy card with card
                // code 0.
                tslTmp = this.SendIDCardsFromDB("1=0");
                if (tslTmp == TSSetToDeviceResult.Ok)
                {
                    // The stored card set states are cleared and the reset time is set only after
                    // a confirmed send, so a failed reset leaves the database view of the terminal
                    // unchanged.
                    this.DeviceData.IDCardSetStatesClearCards();
                    this.ResetLastCompleteOk = System.DateTime.Now;

                    this.LogSentData(logTele + "Ende\r\n", EnumSendLogFilenameType.Reset, logwriteMode.Create);
                    this._SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"), "PINs im Teletime gelöscht.",
                        DeviceID, ProtocolType, tslTmp.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
                }
                else
                {
                    this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"), "Fehler beim Reset. Karten konnten nicht gelöscht werden.",
                        DeviceID, ProtocolType, tslTmp.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
                }
            }
            catch (Exception exp)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"), exp.ToString(),
                    DeviceID, ProtocolType, tslTmp.ToString(), ((System.DateTime.Now.Ticks - StartTime) / 10000));
                // Exceptions are logged and rethrown, so callers of SetToDevice receive them
                // instead of a result.
                throw exp;
            }

            return tslTmp;
        }

        /// <summary>
        /// Prozedur Sleeps spezif. Anzahl Ms.
        /// </summary>
        protected override void SleepMilliSeconds()
        {
            // Fixed 250 ms polling interval that WaitForAnswerFile sleeps before each check for
            // the answer file.
            System.Threading.Thread.Sleep(250);
        }

        /// <summary>
        /// Behandlung von Exeptions, die bei Nichtlizenzierung auftreten.
        /// </summary>
        /// <returns>Der Rückgabewert gibt an, ob bei Lizenzfehlern Weiterbearbeitung erwünscht ist (true),
        /// oder gleich abgebrochen werden soll, um Verarbeitungszeit zu sparen (false).</returns>
        protected override bool TerminalLicenceExceptionHandling()
        {
            // Returning true asks for processing to continue after licence errors instead of
            // stopping early.
            return true;
        }
        #endregion protected overrides

        #region private

        /// <summary>
        /// Terminalereignisdateien ermitteln, die noch auf HDD liegen.
        /// </summary>
        /// <returns>Liste der gefundenen Dateien.</returns>
        private System.Collections.Generic.List<string> GetTEFileList()
        {
            System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();
                        
            // The filter matches every answer of the GibBuchungen command for this address,
            // whatever second is in the name; address 999 gives a pattern starting with 00999. The
            // trailing asterisk also matches answer files that GenerateCheckFileName renamed with
            // a tick suffix, so those are read as leftovers too.
            string filter = this.deviceAdress.ToString().Trim().PadLeft(5, '0') + ((int)TTSCmd.GibBuchungen).ToString() + "*.atw*";
            try
            {
                // A failing directory listing is logged and returns an empty list, so GetTE2DB
                // carries on with the fresh request.
                ret.AddRange(Directory.GetFiles(this.ttsDataExchPath, filter));
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    ret.Count.ToString() + " alte Buchungsdateien gefunden.", DeviceID, ProtocolType);
            }
            catch (Exception exp)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    exp.ToString(), DeviceID, ProtocolType);
            }

            return ret;
        }

        /// <summary>
        /// Einlesen der Terminalereignisdateien in die Datenbank.
        /// </summary> 
        private TSGetTEResult GetTEFromFile(string fileName, ref StreamWriter teLog, ref StreamWriter teParseLog, ref int totalTEs, ref int parseErrors, ref int insertErrors)
        {
            // The whole file is read before anything is stored, so a read error leaves the
            // database untouched for this file; storing then runs event by event and stops at the
            // first failed insert.
            TSGetTEResult tslRC = TSGetTEResult.Error;
            bool error = false;
            List<TTSTE> listTE = new List<TTSTE>();
            int countBooks = 0;

            int countRead = 0;
            int countParsed = 0;
            int parseFehler = 0;        // Anzahl nicht geparster Zeilen
            int insertFehler = 0;       // Anzahl nicht gespeicherter TE
            int countInserted = 0;
            int globalRecMax = 0;       // Anzahl Terminalereignisse, die vom Terminal gelesen werden sollten. Statistik

            FileStream stream = null;

            // ATW-Datei einlesen
            try
            {
                // FileShare.None makes the open fail while another process still holds the file.
                // The exception marks the whole file as failed, nothing is stored, and the file
                // stays for the next leftover scan.
                stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
                // Answer files are read in code page 850, the same encoding WriteCommandFile
                // writes.
                StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(850));

                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();

                    // Zeile bisherige Anzahl Buchungen vom Terminal
                    int pos = line.IndexOf("=");
                    // A line containing = carries the terminal's expected booking count, which is
                    // used only for the comparison logged at the end. A non-numeric value there
                    // throws and fails the whole file like a read error.
                    if (!string.IsNullOrEmpty(line) && pos != -1)
                    {
                        globalRecMax = int.Parse(line.Substring(pos + 1).Trim());
                        continue;
                    }

                    countRead++;
                    // Every other line, including an empty one, becomes one event and counts as
                    // read.
                    TTSTE oneTE = new TTSTE(line);

                    try
                    {
                        // Events from an unlicensed terminal skip parsing and are kept with their
                        // raw text only.
                        if (IsLicensed)
                        {
                            this.datagrammer.ParseTE(oneTE.TeUnparsed, this.pinLen, this.pinPos);
                            oneTE.TeParsed = this.datagrammer.TE;
                            countParsed++;
                            // The datagrammer's TE is cleared after being copied, so the next line
                            // starts from an empty structure.
                            this.datagrammer.TEClear();

                            this._SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), "TE erfolgreich geparst.",
                                DeviceID, ProtocolType);
                        }
                        else
                        {
                            this._SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalLicence"), "Terminalereignisse von nichtlizenzierten Terminals werden nicht geparst.",
                                DeviceID, ProtocolType, "Invalid", 0);
                        }
                    }
                    catch (Exception exp)
                    {
                        // When parsing throws on an empty line, the event is dropped and the
                        // expected count is lowered by one. A non-empty line that fails to parse
                        // is still kept and stored with its raw text only.
                        if (String.IsNullOrEmpty(oneTE.TeUnparsed))
                        {
                            // Leere Buchung
                            globalRecMax--;
                            this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), 
                                "Leere Buchung empfangen. Datensatz wird verworfen." + exp.ToString(), DeviceID, ProtocolType);
                            continue;
                        }

                        // Parse error
                        parseFehler++;
                        this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), "ParseTE(); " + exp.ToString(), DeviceID, ProtocolType);
                    }

                    // countBooks counts the events kept for storing, including unparsed ones.
                    countBooks++;
                    listTE.Add(oneTE);
                }
            }
            catch (Exception exp)
            {
                error = true;
                lastErrorMessage = "Fehler beim Lesen der Antwortdatei " + fileName + ". " + exp.ToString();
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), lastErrorMessage,
                    DeviceID, ProtocolType);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }

            // Gelesene Telegramme speichern
            if (error == false)
            {
                DateTime DateLog = System.DateTime.Now;
                // There are two log files per terminal and hour: raw lines go under LOGTE and
                // parsed ones under LOGTE\PARSE. Both are named from the protocol type, the device
                // ID padded to five digits and the yyMMddHH time stamp, and both are opened in
                // append mode.
                FileInfo logParse = new FileInfo(TSEnvironment.LogDirPath + @"\LOGTE\PARSE\" + this.protocolType + this.DeviceID.ToString().PadLeft(5, '0')
                                + "-" + DateLog.ToString("yyMMddHH") + "parse" + this.logTEExtension);
                String logTEName = TSEnvironment.LogDirPath + @"\LOGTE\" + this.protocolType + this.DeviceID.ToString().PadLeft(5, '0')
                                + "-" + DateLog.ToString("yyMMddHH") + this.logTEExtension;

                try
                {
                    foreach (TTSTE teOne in listTE)
                    {
                        Boolean insertPresence = false;
                        TSDatagrammer.TEStruct parsedTE = teOne.TeParsed;

                        // CardCode für Pin in Parsed-Datenstruktur ergänzen
                        if (teOne.HasParsedData() == true)
                        {
                            // The card code is looked up by PIN only for events with parsed data;
                            // no lookup is made for the others.
                            parsedTE.TECardCode = DeviceData.SelectCardCodeForPin(parsedTE.TEPIN);
                            teOne.TeParsed = parsedTE;
                        }

                        // Attendance is updated only when a card code was found and it is not
                        // Pincode, compared case-insensitively; otherwise the event is still
                        // stored, and the skipped attendance is logged.
                        if (String.IsNullOrEmpty(parsedTE.TECardCode) == false && parsedTE.TECardCode.Equals("Pincode", StringComparison.OrdinalIgnoreCase) == false)
                        {
                            insertPresence = true;
                        }

                        // TE in Datenbank speichern
                        int affectedRow = this.SaveTE2DB(teOne.HasParsedData() == false, teOne.TeUnparsed, parsedTE, (this.IsLicensed));
                        // SaveTE2DB receives whether parsed data is missing, the raw text, the
                        // parsed structure and the licence flag. Fewer than one affected row stops
                        // storing the rest of the file and marks it as failed, so it is not
                        // deleted and is read again in the next leftover scan.
                        if (affectedRow < 1)
                        {
                            // Wenn ein Fehler, dann Übernahme sofort abbrechen
                            error = true;
                            insertFehler++;
                            this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                                "Terminalereignis konnte nicht in Datenbank gespeichert werden. Übernahme wird abgebrochen.", DeviceID, ProtocolType);
                            break;
                        }

                        // An event is logged to file only after it was stored, and a logging
                        // failure never stops the import.
                        countInserted++;

                        // In Datei loggen
                        try
                        {
                            if (teLog == null)
                            {
                                teLog = new StreamWriter(logTEName, true);
                            }
                            teLog.WriteLine(teOne.TeUnparsed);
                            teLog.Flush();
                        }
                        catch (Exception exp)
                        {
                            this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), "Fehler beim TE in Datei schreiben. " + exp.ToString(),
                            DeviceID, ProtocolType);
                        }

                        try
                        {
                            if (teParseLog == null)
                            {
                                if (!logParse.Directory.Exists)
                                {
                                    logParse.Directory.Create();
                                }

                                teParseLog = new StreamWriter(logParse.FullName, true);
                            }
                            // The parsed event is logged in the datagram form produced by
                            // ITXDatagrammer.TtsTeStructToItxTeDatagram.
                            teParseLog.WriteLine(ITXDatagrammer.TtsTeStructToItxTeDatagram(teOne.TeParsed));
                            teParseLog.Flush();
                        }
                        catch (Exception exp)
                        {
                            this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), "Fehler beim TE in Datei schreiben. " + exp.ToString(),
                            DeviceID, ProtocolType);
                        }

                        // ----------------------------------------------------------------------
                        // Anwesenheiten
                        // ----------------------------------------------------------------------
                        if (insertPresence)
                        {
                            // Attendance is updated from the parsed event right after it was
                            // stored, so attendance follows the order of lines in the file.
                            GetTE2DBSavePresence(parsedTE);
                        }
                        else
                        {
                            this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), "Anwesenheit nicht aktualisiert. PIN=" + 
                                parsedTE.TEPIN + " konnte kein Cardcode zugeordnet werden.", DeviceID, ProtocolType);
                        }
                    }
                }
                catch (Exception exp)
                {
                    // Any exception while storing, logging setup or attendance update counts as
                    // one insert error and fails the file, so it is kept rather than deleted.
                    insertFehler++;
                    error = true;
                    this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), "Terminalereignis konnte nicht in Datenbank gespeichert werden.; " + exp.ToString(),
                        DeviceID, ProtocolType);
                }
            }
            else
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    "Abbruch Lesen der Terminalereignisse aus Datei " + fileName + ". Terminalereignisse NICHT ausgelesen", DeviceID, ProtocolType);
            }

            // Technischer Fehler beim Datenbankeintrag?
            if (!error)
            {
                tslRC = TSGetTEResult.Ok;
            }

            this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                countRead.ToString() + " Zeilen aus " + fileName + " gelesen. " + countBooks.ToString() + " Buchungen mit Daten gelesen. " +
                globalRecMax.ToString() + " erwartete Buchungen laut Teletime." + countParsed.ToString() + " Zeilen erfolgreich geparst. " +
                countInserted.ToString() + " TE in DB gespeichert. " + parseFehler.ToString() + " Zeilen nicht geparst. " +
                insertFehler.ToString() + " TE nicht in DB gespeichert.",
                DeviceID, ProtocolType);

            // The per-file counts are added to the caller's totals through the ref parameters, and
            // GetTE2DB decides its final result from them.
            totalTEs += countInserted;
            insertErrors += insertFehler;
            parseErrors += parseFehler;

            if ((countBooks > 0) && (insertFehler == 0) && (parseFehler == 0))
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    "Es wurden " + countInserted.ToString() + " Terminalereignisse ausgelesen und in der Datenbank gespeichert.",
                    DeviceID, ProtocolType);
            }

            // A mismatch between parsed lines and the expected count is only reported as a message
            // and changes neither the result nor the deletion. Example: a count line of 5 with one
            // unparsable line gives 4 parsed and this message.
            if (countParsed != globalRecMax)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    "Es wurden " + globalRecMax.ToString() + " Terminalereignisse erwartet, es konnten aber nur " + countParsed.ToString() + " geparst werden.",
                    DeviceID, ProtocolType);
            }

            if (tslRC == TSGetTEResult.Error)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"),
                    "Beim Terminalereignisse lesen aus Datei " + fileName + " ist ein Fehler aufgetreten.",
                    DeviceID, ProtocolType);

                // The terminal state follows each file's result, so with several files the last
                // one read decides the state until GetTE2DB sets it again.
                SetTerminalState(TSSetToDeviceResult.Error);
            }

            if (tslRC == TSGetTEResult.Ok)
            {
                SetTerminalState(TSSetToDeviceResult.Ok);
            }

            // A file is deleted only when it was read and every event was stored; parse errors do
            // not prevent deletion. Storing the name in currentAtwFile is what tells
            // DeleteTEFromDevice which file to remove.
            if (!error)
            {
                // Verarbeitete ATW-Datei löschen
                this.currentAtwFile = fileName;
                this.DeleteTEFromDevice();
            }


            return tslRC;
        }

        /// <summary>
        /// Kartendaten ins Terminal senden.
        /// </summary> 
        private TSSetToDeviceResult SendIDCardsToDevice(long startzeit, System.Collections.ArrayList cardTeleList)
        {               
            TSSetToDeviceResult tslRet = TSSetToDeviceResult.Error;

            // The card telegrams, header included, become the lines written after the command
            // line; a new list is used because WriteCommandFile clears outArrBuffer afterwards.
            this.outArrBuffer = new ArrayList(cardTeleList);
            if (cardTeleList.Count > 0)
            {
                bool cmdExec = this.SendOrder(TTSCmd.SendeKarten);
                if (cmdExec)
                {
                    // An answer without any lines counts as a failure as well.
                    if (inArrBuffer.Count > 0)
                    {
                        // The terminal must answer with the number of cards, which is the list
                        // length minus the header. Any other number counts as a failure and is
                        // logged with a hint to check the Teletime licence.
                        if (((string)inArrBuffer[0]).Equals((cardTeleList.Count - 1).ToString().Trim()))
                        {
                            tslRet = TSSetToDeviceResult.Ok;
                            this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                (string)inArrBuffer[0] + " IDCards gesendet.", DeviceID, ProtocolType, tslRet.ToString(), ((System.DateTime.Now.Ticks - startzeit) / 10000));
                        }
                        else
                        {
                            this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                "Bitte Teletime-Lizenz prüfen! Anzahl gesendeter Karten stimmt nicht mit Anzahl der Karten im Teletime überein. Inbuffer=" +
                                inArrBuffer[0].ToString(), DeviceID, ProtocolType, tslRet.ToString(), ((System.DateTime.Now.Ticks - startzeit) / 10000));
                        }
                    }
                    else
                    {
                        this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Kein Antworttelegramm gelesen.",
                            DeviceID, ProtocolType, tslRet.ToString(), ((System.DateTime.Now.Ticks - startzeit) / 10000));
                    }
                }
                else
                {
                    this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Fehler beim Senden der Karten.",
                        DeviceID, ProtocolType, tslRet.ToString(), ((System.DateTime.Now.Ticks - startzeit) / 10000));
                }
            }
            else
            {
                // Only an empty list reaches this branch, since SendIDCardsFromDB adds the header
                // line whenever the IDCards table exists.
                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Nichts zu senden. Es wurden keine Kartentelegramme erzeugt.",
                    DeviceID, ProtocolType, tslRet.ToString(), ((System.DateTime.Now.Ticks - startzeit) / 10000));
            }

            return tslRet;
        }

        /// <summary>
        /// Kommando zum Terminal senden.
        /// </summary>
        private bool SendOrder(TTSCmd cmd)
        {
            // One command round trip: name the files, write the command, poll for the answer, then
            // read it. The answer lines are trimmed into inArrBuffer and the answer file is
            // deleted, so true means the answer was read.
            long StartTime = System.DateTime.Now.Ticks;
            bool succ1 = false;
            bool succ2 = false;
            inArrBuffer = new ArrayList();
            string atwFile = "";

            string cmdFile = this.GenerateCheckFileName(cmd, out atwFile);
            bool cmdExec = this.WriteCommandFile(cmdFile, cmd, StartTime);
            if (cmdExec)
            {
                // The answer is looked for only when the command file was written; either failure
                // leaves succ1 false, so the method returns false with an empty inArrBuffer.
                succ1 = this.WaitForAnswerFile(atwFile, cmdFile, cmd, StartTime);
            }

            if (succ1)
            {
                // Reading is tried up to three times with one polling interval between attempts; a failed
                // attempt clears inArrBuffer so partial lines from it are not kept.
                int maxTries = 3;
                int tries = 1;
                FileStream stream = null;
                do
                {
                    try
                    {
                        stream = new FileStream(atwFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                        StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(850));

                        while (!reader.EndOfStream)
                        {
                            this.inArrBuffer.Add(reader.ReadLine().Trim());
                        }

                        stream.Close();
                        stream.Dispose();
                        // The answer file is deleted right after reading; a failed delete is only
                        // logged by DeleteFile and does not change the result.
                        this.DeleteFile(atwFile);

                        succ2 = true;
                    }
                    catch (Exception exp)
                    {
                        this.lastErrorMessage = "Fehler beim Zugriff auf Antwortdatei. Versuch= " + tries.ToString().Trim() + "; " + exp.ToString();
                        this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSend"), this.lastErrorMessage,
                            DeviceID, ProtocolType);

                        this.inArrBuffer.Clear();
                        if (stream != null)
                        {
                            stream.Close();
                        }
                        if (tries < maxTries)
                        {
                            this.SleepMilliSeconds();
                        }
                    }
                    finally
                    {
                        tries++;
                    }
                } while ((tries <= maxTries) && (!succ2));
            }

            long ProcessTime = ((System.DateTime.Now.Ticks - StartTime) / 10000);
            this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSend"), "Kommando=" + cmd.ToString() + " beendet. " +
                "Gesamtzeit des Kommandos=" + ProcessTime.ToString() + " ms.",
                DeviceID, ProtocolType, succ2.ToString(), ProcessTime);

            return succ2;
        }

        /// <summary>
        /// Kommandodatei schreiben.
        /// </summary>
        private bool WriteCommandFile(string cmdFile, TTSCmd cmd, long startzeit)
        {
            bool boolTmp = false;
            FileStream stream = null;

            try
            {
                // FileMode.CreateNew fails when the file already exists, which is why
                // GenerateCheckFileName removes a leftover command file of the same name
                // beforehand; the exception is logged here and false is returned.
                stream = new FileStream(cmdFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                StreamWriter writer = new StreamWriter(stream, Encoding.GetEncoding(850));
                // The first line is the command name followed by 0, and the lines of outArrBuffer
                // follow, all in code page 850.
                writer.WriteLine(cmd.ToString() + "0");

                if (outArrBuffer != null)
                {
                    foreach (string cmdLine in this.outArrBuffer)
                    {
                        writer.WriteLine(cmdLine);
                    }
                }

                writer.Flush();
                writer.Close();
                stream.Close();
                outArrBuffer.Clear();

                boolTmp = true;
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSend"),
                    cmd.ToString() + "; Kommandodatei " + cmdFile + " erfolgreich geschrieben.", DeviceID, ProtocolType, TSSetToDeviceResult.Ok.ToString(), ((System.DateTime.Now.Ticks - startzeit) / 10000));
            }
            catch (Exception exp)
            {
                if (stream != null)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch (IOException)
                    {
                    }
                }

                this.lastErrorMessage = "Fehler beim Schreiben der Kommandodatei " + cmdFile + ". " + exp.ToString();

                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSend"),
                    cmd.ToString() + "; LastErrorMessage=" + lastErrorMessage, DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString(),
                    ((System.DateTime.Now.Ticks - startzeit) / 10000));
            }

            return boolTmp;
        }

        /// <summary>
        /// Auf Antwortdatei warten.
        /// </summary>
        private bool WaitForAnswerFile(string atwFile, string cmdFile, TTSCmd cmd, long startzeit)
        {
            bool boolTmp = false;

            // Antwortdatei vom Teletime polling
            boolTmp = false;
            // The loop sleeps before every check, so even an answer that is already present is
            // found after 250 ms at the earliest; with the 3000 ms default this gives about twelve
            // checks before giving up.
            Stopwatch timer = new Stopwatch();
            // Stoppuhr für Gesamtzeit starten
            timer.Start();

            do
            {
                this.SleepMilliSeconds();

                // Antwortdatei prüfen
                boolTmp = File.Exists(atwFile.Trim());
            } while (!boolTmp && timer.ElapsedMilliseconds < this.timeOut);
            timer.Stop();

            if (!boolTmp)
            {
                // The timeout in the message is shown in whole seconds, for example 3 for 3000 ms,
                // next to the measured elapsed milliseconds.
                this.lastErrorMessage = "Keine Antwortdatei vom Teletimeserver nach " + (this.timeOut / 1000).ToString().Trim() + " Sekunden gefunden. Elapsed: " +
                    timer.ElapsedMilliseconds.ToString();

                this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSend"),
                    cmd.ToString() + "; Datenaustauschpfad= " + this.ttsDataExchPath + "; LastErrorMessage=" + lastErrorMessage, DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString(),
                    ((System.DateTime.Now.Ticks - startzeit) / 10000));

                // cmd löschen (Leichen vermeiden)
                this.DeleteFile(cmdFile);
            }
            else
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSend"),
                    cmd.ToString() + "; Antwortdatei " + atwFile + " gefunden.", DeviceID, ProtocolType, TSSetToDeviceResult.Ok.ToString(), ((System.DateTime.Now.Ticks - startzeit) / 10000));
            }

            return boolTmp;
        }

        /// <summary>
        /// Datei löschen.
        /// </summary>
        private bool DeleteFile(string file)
        {
            // A missing file counts as deleted; false is returned only when deleting throws, which
            // is logged here.
            bool boolTmp = false;

            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    boolTmp = true;
                }
                else
                {
                    boolTmp = true;
                }
            }
            catch (Exception exp)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), "Fehler beim Löschen der Datei " + file + "; " + exp.ToString(),
                    DeviceID, ProtocolType);
            }

            return boolTmp;
        }

        /// <summary>
        /// Datei umbenennen.
        /// </summary>
        private bool RenameFile(string file)
        {
            bool boolTmp = false;

            try
            {
                if (File.Exists(file))
                {
                    // The file is renamed by appending a dot and the first 11 digits of the
                    // current tick count. The new name no longer equals the exact answer name but
                    // still matches the leftover filter in GetTEFileList.
                    File.Move(file, file + "." + System.DateTime.Now.Ticks.ToString().Substring(0,11) );
                    boolTmp = true;
                }
                else
                {
                    boolTmp = true;
                }
            }
            catch (Exception exp)
            {
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), "Fehler beim Umbenennen der Datei " + file + "; " + exp.ToString(),
                    DeviceID, ProtocolType);
            }

            return boolTmp;
        }

        /// <summary>
        /// Dateinamen für Kommando- und Antwortdatei erzeugen.
        /// </summary>
        private string GenerateFileName(TTSCmd cmd, out string atwFile)
        {
            // A name is the address padded to five digits, the numeric command value and the
            // current second padded to two digits, with .cmd for the command and .atw for the
            // answer. Example: address 999, a command value of 3 and second 7 give 00999307.cmd
            // and 00999307.atw. Only the second changes, so the same command within one second
            // yields the same names.
            atwFile = "";
            string strCmd = ((int)cmd).ToString();
            string strTime = System.DateTime.Now.Second.ToString().Trim().PadLeft(2, '0');
            string fileBase = this.deviceAdress.ToString().Trim().PadLeft(5, '0') + strCmd + strTime;
            string cmdFile = ttsDataExchPath + fileBase + ".cmd";
            atwFile = ttsDataExchPath + fileBase + ".atw";
            return cmdFile;
        }

        /// <summary>
        /// Dateiname erzeugen und prüfen.
        /// </summary>
        private string GenerateCheckFileName(TTSCmd cmd, out string atwFile)
        {
            atwFile = "";
            string cmdFile = "";

            try
            {
                // An existing command file with the generated name is deleted; only if that fails
                // does the method wait one second and generate a new name, which is not checked
                // again.
                cmdFile = GenerateFileName(cmd, out atwFile);

                // Wenn Datei schon da ist
                if (File.Exists(cmdFile))
                {
                    this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "Teletime-Kommandodatei " + cmdFile + " bereits vorhanden. Versuche zu löschen ...",
                        DeviceID, ProtocolType);

                    // Kommandodatei löschen
                    bool deleted = DeleteFile(cmdFile);
                    if (!deleted)
                    {
                        System.Threading.Thread.Sleep(1000);
                        cmdFile = GenerateFileName(cmd, out atwFile);
                    }
                    else
                    {
                        this._SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDeleteFile"), "Verwaiste Teletime-Kommandodatei " + cmdFile + " wurde gelöscht.",
                            DeviceID, ProtocolType);
                    }
                }

                // Antwort-Datei prüfen - wird nicht gelöscht, sondern umbenannt, da die Datei vom Terminal kommt und ggf.
                // noch nicht verarbeitet worden ist.
                if (File.Exists(atwFile))
                {
                    this._SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"),
                        "Teletime-Antwortdatei " + atwFile + " bereits vorhanden. Versuche umzubenennen ...", DeviceID, ProtocolType);

                    //  File umbenennen
                    bool deleted = RenameFile(atwFile);
                    // If renaming fails, the one-second wait moves the seconds part, so the newly
                    // generated pair of names differs from the blocked one.
                    if (!deleted)
                    {
                        System.Threading.Thread.Sleep(1000);
                        cmdFile = GenerateFileName(cmd, out atwFile);
                    }
                    else
                    {
                        this._SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sRenameFile"), "Verwaiste Teletime-Antwortdatei " + atwFile + " wurde umbenannt.",
                            DeviceID, ProtocolType);
                    }
                }
            }
            catch (Exception exp)
            {
                // Exceptions are only logged, and whatever name was generated so far is returned.
                this.lastErrorMessage = "Fehler beim Erzeugen/Prüfen des Dateinames. " + exp.ToString();
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), lastErrorMessage,
                    DeviceID, ProtocolType);
            }

            return cmdFile;
        }

        /// <summary>
        /// Alle Karten im Terminal lesen.
        /// </summary>
        private TSGetTEResult GetCards()
        {
            if (this.Disposed)
            {
                throw new Exception("TTSDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long StartTime = System.DateTime.Now.Ticks;
            TSGetTEResult tslRet = TSGetTEResult.Error;

            // GibKarten is sent without extra lines; any answer line counts as success, and
            // GetOpModeFromDevice reads the card count from the first one.
            this.outArrBuffer.Clear();      // Liste OutList bleibt leer bei diesem Kommando
            bool cmdExec = this.SendOrder(TTSCmd.GibKarten);
            if (cmdExec)
            {
                if (inArrBuffer.Count > 0)
                {
                    tslRet = TSGetTEResult.Ok;
                }
            }
            
            return tslRet;
        }

        #endregion private
    }
}
