/*
 * Drives one terminal over the DFC protocol through the native DFCDLL wrapper. It reads connection
 * parameters from the database, opens serial or IP-socket links, and reads or writes time, serial
 * number, firmware, list descriptions, card lists and master-data lists. Nearly every device call
 * follows one pattern: note whether a link was open, call Connect() if not, retry the DLL call up
 * to maxAttempts times, report failures through OnComError (which always disconnects), close the
 * link in finally only if this method opened it, then call SetTerminalState and SaveTerminalState.
 * List and event layouts read from the terminal are cached by name in datagrammer.ListDefs, and
 * the card, list, log and parse routines depend on them, so a description load must come first.
 * Each call overwrites the shared inBuffer, inByteBuffer, lastErrorMessage and logTele, so a reply
 * is only valid until the next device call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Collections;
using TService;
using RENBETIX.TService.BusinessLayer.Service;

namespace RENBETIX.TService.TerminalLayer.Models.Dfc
{
    #region Class DFCDevice

    /// <summary>
    /// Terminal driver built on TSTerminal. Members such as connected, inBuffer, DeviceData, opMode
    /// and the terminal-state calls are not declared in this class and are inherited; every DLL
    /// call is addressed by the pair channelNo and deviceAdress.
    /// </summary>
    public class DFCDevice : TSTerminal
    {

        /// <summary>
        /// Transport chosen by ParseConnectionType. Connect branches on it, and its integer value
        /// is also copied into channelNo, so port type and channel always agree after parameters
        /// are loaded.
        /// </summary>
        private DFCPortType portType;
        /// <summary>
        /// Number of tries in every retry loop. The loops count attempts from 1 while attempt &lt;=
        /// maxAttempts, so the value 2 means one first try plus one retry.
        /// </summary>
        private int maxAttempts = 2;
        /// <summary>
        /// Passed unchanged as the last argument of DFCDLL.OpenKomm for both serial and IP links;
        /// Connect also writes it into its diagnostic text.
        /// </summary>
        private int timeOut = 1500;
        //Die DFC2000-Dll kann mit verschiedenen Datenports gleichzeitig arbeiten. 
        //Das spezielle Schnittstellenprotokoll ist zu den jeweiligen Treibern codiert
        //und ist für den Anwender nicht mit bekannt. Die Treiber sind 
        //intern indiziert (Index1 bis Index4).
        //ChanelNo repräsentiert diese Indizes: 1  V24/RS232
        //                                      2  Ethernet
        //                                      3  GSM-Moden SMS
        //                                      4  USB
        private int channelNo = (int)DFCPortType.Serial;
        /// <summary>
        /// Text copy of the telegrams built for one send. SendIDCardsFromDB and SendListsFromDB
        /// reset it with a ';Start(...)' header, append each telegram followed by CRLF, close it
        /// with ';Ende' and give it to LogSentData only after the terminal accepted the data.
        /// </summary>
        private string logTele = "";

        #region constructor, destructor, para import and init

        //Konstruktor
        public DFCDevice(int deviceID, TSLogger logger, TSEnvironment sysenv)
        {
            // The environment must be stored before anything else, because GetDevicePara,
            // GetTerminalState and every LogEvent call below go through _SysEnv.DB.
            DeviceID = deviceID;
            _Logger = logger;
            _SysEnv = sysenv;

            //Vorbelegung Geraetevariablen
            dllPath = "";
            // These defaults stay in force whenever GetDevicePara finds a null column or fails: IP
            // port 8000, 38400 baud and a serial string without a 'COMn:' prefix.
            lastErrorMessage = "";
            ipPort = 8000;
            baud = 38400;
            serialPortPara = "38400,n,8,1";

            // Default protocol name; the database column Protocol replaces it when it is not null.
            protocolType = TSTerminalProtocols.DFC.ToString();
            // IPSocket is the fallback when the database row has no ConnectionType;
            // ParseConnectionType turns this value into portType and channelNo.
            connectionType = (int)TSConnectionTypes.IPSocket;	//Default
            // Default device address. GetDevicePara puts this same value back whenever the
            // connection type lacks the RS485 bit, so an address stored in the database only takes
            // effect on RS485 links.
            deviceAdress = 0xfe;
            // The device data object must exist before the datagrammer, which is constructed over
            // it, and before GetDevicePara, which queries the database through it.
            _DeviceData = new DFCDeviceData(_Logger, _SysEnv, DeviceID);
            datagrammer = new DFCDatagrammer(_DeviceData);

            //GeraeteParameter holen
            GetDevicePara();

            // -1 marks that no link was ever opened; Connect sets 1 after a successful open and
            // DisConnect sets 0.
            connectionHandle = -1;

            modemConnectString = "";

            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask,
                                TSEnvironment.ResMgr.GetString("sDebug"),
                                "DFCDevice Constructor",
                                DeviceID, ProtocolType);

            UpdEffectMode = TSUpdateEffectModes.Validity;

            logTEExtension = ".BIN";

            // Reads the stored terminal state once at construction; most device methods later end
            // with SetTerminalState followed by SaveTerminalState.
            GetTerminalState();

            // GetAdditional returns true on failure and false on success, so this branch runs when
            // building the device data or the Reader list threw. The object is constructed either
            // way; only the log records the problem.
            if ((bool)GetAdditional())
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sError"),
                    "Fehler beim bereitstellen notwendiger Daten.",
                    DeviceID,
                    ProtocolType);
            }
        }

        //Destruktor
        ~DFCDevice()
        {
            // The finalizer only logs and clears the dataset; it never calls DFCDLL, so closing
            // the link is left to Dispose(true).
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                TSEnvironment.ResMgr.GetString("sDebug"),
                                "Destruktor - Dispose",
                                DeviceID, ProtocolType);

            DeviceData.DeviceDataSet.Clear();

        }
        /// <summary>
        /// Dispose pattern: the first call with disposing true closes the link, saves the state,
        /// then clears and disposes the dataset and the datagrammer. A repeated call only logs.
        /// Afterwards every method that checks Disposed throws instead of touching the DLL.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            //Check to see if Dispose has already been called.
            if (!this.Disposed)
            {
                //If disposing equals true, dispose all managed
                //and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    DisConnect();
                    // The state is saved after DisConnect and before the dataset is cleared, so
                    // the save still sees the device data and reflects the closed link.
                    SaveTerminalState();

                    // The _Logger check decides whether the message is written, although the
                    // message itself goes through _SysEnv.DB.
                    if (_Logger != null)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                            TSEnvironment.ResMgr.GetString("sDebug"),
                                            "Objekt disposed");
                    }

                    // The dataset is cleared before it is disposed, and the datagrammer, which was
                    // built over this device data, is disposed last.
                    DeviceData.DeviceDataSet.Clear();
                    DeviceData.DeviceDataSet.Dispose();
                    datagrammer.Dispose();
                }
            }
            else
            {
                if (_Logger != null)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sDebug"),
                        "TSTerminal.Dispose für das selbe Objekt mehrmals gerufen. DeviceID=" + DeviceID.ToString(),
                        DeviceID, protocolType);
                }
            }
            // Set outside both branches, so even Dispose(false) marks the object as disposed
            // without releasing the managed members.
            Disposed = true;
        }

        //Holt Geraeteparameter. Rueckgabe false bei einem Fehler.
        protected bool GetDevicePara()
        {
            // Guard shared by nearly all device methods: once Dispose has run they throw a plain
            // Exception instead of calling the DLL or the database.
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            bool retVal = false;

            // Only the first table of the returned DataSet is used, and below only its first row;
            // further rows are ignored.
            DataTable dt = _DeviceData.GetDeviceParaFromDB().Tables[0];

            if (dt != null)
            {
                // A table with no rows leaves retVal false without any log entry. The constructor
                // ignores the return value, so the defaults simply stay in effect.
                if (dt.Rows.Count > 0)
                {
                    try
                    {

                        // All settings come from this single row; each nullable column below only
                        // overrides its default when it holds a value.
                        DataRow newRow = dt.Rows[0];

                        // DeviceType is read without a null check; SendIDCardsFromDB later
                        // compares it with the ZKMasterIV model names.
                        DeviceType = Convert.ToString(newRow["DeviceType"]).Trim();

                        if (!newRow.IsNull("Protocol"))
                            this.protocolType = Convert.ToString(newRow["Protocol"]).Trim();
                        // ConnectionType is read before ParseConnectionType and before the RS485
                        // test below, both of which depend on it, so this order must be kept.
                        if (!newRow.IsNull("ConnectionType"))
                            this.connectionType = Convert.ToInt32(newRow["ConnectionType"]);
                        // Runs even when the column was null, so portType and channelNo are
                        // derived from the IPSocket default in that case.
                        ParseConnectionType();
                        // TGroup has no null check: a DBNull makes Convert.ToInt32 throw, the
                        // catch below logs it and returns false, and every field after this point
                        // keeps its default.
                        this.tGroup = Convert.ToInt32(newRow["TGroup"]);
                        if (!newRow.IsNull("DeviceAdress"))
                        {
                            string s = Convert.ToString(newRow["DeviceAdress"]).Trim();
                            // The address column holds hexadecimal text: '1A' becomes 26, and text
                            // that is not hexadecimal throws into the catch below.
                            this.deviceAdress = Convert.ToInt32(s, 16);
                        }
                        // Any connection type without the RS485 bit replaces the address just
                        // parsed with the default, so the stored address only survives on RS485
                        // links.
                        if ((this.connectionType & (int)TSConnectionTypes.RS485) <= 0)
                        {
                            this.deviceAdress = 0xfe;
                        }
                        if (!newRow.IsNull("IPAdress"))
                        {
                            this.ipAdress = Convert.ToString(newRow["IPAdress"]).Trim();
                            // A trailing ':port' is split off at the last colon. 'host:8001' gives
                            // ipAdress 'host' and ipPort 8001; 'host:' drops the colon but keeps
                            // ipPort at 8000; a colon at index 0 is left in place because pos must
                            // be greater than 0.
                            int pos = this.ipAdress.LastIndexOf(':');
                            if (pos > 0)
                            {
                                if (this.ipAdress.Length > pos + 1)
                                {
                                    // A port that is not a number makes Convert.ToInt32 throw; the
                                    // catch then returns false with ipAdress still holding the
                                    // unsplit text.
                                    this.ipPort = Convert.ToInt32(this.ipAdress.Substring(pos + 1));
                                }
                                // The address keeps everything before the last colon, so only the
                                // final ':port' suffix is removed.
                                this.ipAdress = this.ipAdress.Substring(0, pos);
                            }
                        }
                        if (!newRow.IsNull("SerialPortPara"))
                        {
                            this.serialPortPara = Convert.ToString(newRow["SerialPortPara"]).Trim();
                            // Fills comPort, baud, parity, dataBits and stopBits from the text
                            // just read. ParseSerialPortPara catches its own errors, so a
                            // malformed string never makes this method return false.
                            ParseSerialPortPara();
                        }
                        if (!newRow.IsNull("GlobalTimeZone"))
                        {
                            // Only set when the column has a value; otherwise the inherited value
                            // is kept.
                            globalTimeZoneOffSet = Convert.ToInt32(newRow["GlobalTimeZone"]);
                        }
                        if (!newRow.IsNull("SummerTimeChangeMode"))
                        {
                            // The integer is cast directly to TSSummerTimeChangeModes; a number
                            // without a named member yields an unnamed enum value instead of an
                            // error.
                            summerTimeChangeMode = (TSSummerTimeChangeModes)Convert.ToInt32(newRow["SummerTimeChangeMode"]);
                        }
                        retVal = true;
                    }
                    catch (Exception ex)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                                            TSEnvironment.ResMgr.GetString("Exception"),
                                            ex.ToString(),
                                            DeviceID, protocolType);
                        retVal = false;
                    }
                }
            }
            else
            {
                // Reached only when Tables[0] itself is null; a table with zero rows takes the
                // silent path above.
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sNoData"),
                                    "Geräteparameter. SQL-Abfrage lieferte keine Ergebnisse",
                                    DeviceID, protocolType);
            }

            // True only when every conversion in the row succeeded; partial assignments made
            // before an exception are not rolled back.
            return retVal;
        }

        #endregion

        #region Connection

        //stellt Verbindung zum Terminal her 
        public override void Connect()
        {
            // Starts as Error, so every log entry shows Error when no open was attempted, for
            // example for an unsupported port type or an exception before OpenKomm.
            DFCResult dfcResult = DFCResult.Error;
            // Start tick for the elapsed time that every LogEvent below carries, computed as (now
            // - start) / TimeSpan.TicksPerMillisecond: 25,000,000 ticks are logged as 2500 ms.
            long lastDebugTC = System.DateTime.Now.Ticks;
            // Becomes true only when the link already marked open answers the probe below; the
            // method then logs and returns early, skipping the serial-number refresh.
            bool alreadyConnected = false;

            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            string addInformation = "";

            try
            {
                // Diagnostic text extended step by step with port details and finally the
                // connected flag; it is attached to every log entry, including the exception
                // entry.
                addInformation = "ChannelNo=" + this.channelNo.ToString() +
                    "; DFCPortType=" + this.portType.ToString() +
                    "; TimeOut=" + this.timeOut.ToString();

                // A link marked open is probed with CheckDevice before it is trusted. If the
                // terminal does not answer, DisConnect clears connected so the branches below open
                // a fresh link.
                if (connected)
                {
                    int[] errorNo = { 0 };
                    // The same probe call is used by the public CheckDevice method; only the
                    // result Ok counts as a live terminal.
                    if (DFCDLL.CheckDevice(channelNo, deviceAdress, ref errorNo, 1) == DFCResult.Ok)
                    {
                        alreadyConnected = true;
                    }
                    else
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sError"),
                            "this.connected=" + connected.ToString() + " aber Terminal antwortet nicht. " + addInformation,
                            DeviceID, ProtocolType, dfcResult.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                        // After this call connected is false, so the port branch below calls
                        // OpenKomm again within the same Connect.
                        DisConnect();
                    }
                }

                // Both link kinds use one OpenKomm signature: for IP the fourth and fifth
                // arguments are host and port, for serial they are a 'ComN' name and the baud
                // rate.
                if (this.portType == DFCPortType.IPSocket)
                {
                    addInformation = "IPAdress=" + this.ipAdress + ":" + this.ipPort.ToString() +
                        "; DeviceAdress=" + this.deviceAdress.ToString() + addInformation + "; ";

                    if (!connected)
                    {
                        // portType is cast to int for the DLL; channelNo was derived from the same
                        // value, so channel and port type match.
                        dfcResult = DFCDLL.OpenKomm(channelNo, deviceAdress, (int)portType, ipAdress, ipPort, timeOut);
                        if (dfcResult == DFCResult.Ok)
                        {
                            // The handle is only a marker here, 1 after a successful open and 0
                            // after DisConnect; the DLL itself is always addressed by channelNo.
                            this.connectionHandle = 1;
                            this.connected = true;
                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                TSEnvironment.ResMgr.GetString("sConnectionOpened"),
                                "Verbindung wurde geöffnet.",
                                DeviceID, ProtocolType, dfcResult.ToString(),
                                (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                        }
                    }
                    else
                    {
                        // The existing link was just verified, so the result is Ok without
                        // reopening.
                        dfcResult = DFCResult.Ok;
                    }
                }
                else if (this.portType == DFCPortType.Serial || this.portType == DFCPortType.SerialAuto)
                {
                    // Both serial port types build the port name as 'Com' plus the port number, so
                    // comPort 3 opens 'Com3', with baud passed as the speed argument.
                    addInformation = "ComPort=" + this.comPort.ToString() +
                        "; Baud=" + this.baud.ToString() +
                        "; Datenbits=" + this.dataBits.ToString() +
                        "; Stopbits=" + this.stopBits.ToString() +
                        "; DeviceAdress=" + this.deviceAdress.ToString() + "; " + addInformation + "; ";

                    if (!connected)
                    {
                        // The serial open returns Ok or Error the same way as the IP open; on
                        // Error connected stays false and the failure path at the end of Connect
                        // runs.
                        dfcResult = DFCDLL.OpenKomm(channelNo, deviceAdress, (int)portType, "Com" + comPort.ToString().Trim(), baud, timeOut);
                        if (dfcResult == DFCResult.Ok)
                        {
                            this.connectionHandle = 1;
                            this.connected = true;
                            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device,
                                TSEnvironment.ResMgr.GetString("sConnectionOpened"),
                                "Verbindung wurde geöffnet.",
                                DeviceID, ProtocolType, dfcResult.ToString(),
                                (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                        }
                    }
                    else
                    {
                        dfcResult = DFCResult.Ok;
                    }
                }
                else
                {
                    // Any other port type, including None from a connection type with neither the
                    // IPSocket nor the Serial bit, lands here without calling the DLL, and the
                    // failure path below follows.
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sConnectionNotOpened"),
                        "Falscher Connectiontype. Typ wird nicht unterstützt. " + addInformation,
                        DeviceID, ProtocolType, dfcResult.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }

                // Appended after either branch so the final log entry states whether a link now
                // exists.
                addInformation = addInformation + "; Connected=" + this.connected.ToString();
            }
            catch (Exception ex)
            {
                // An exception while opening forces a disconnected state and an Error result
                // before the common evaluation below, so the failure path records the error and
                // saves the state.
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpenConnection"),
                    ex.ToString() + "; " + addInformation,
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                DisConnect();
                dfcResult = DFCResult.Error;
            }

            // The connected flag, not dfcResult, decides the outcome, so a verified existing link
            // counts as success just like a fresh open.
            if (this.connected)
            {
                // An already verified link only logs and returns; the terminal state is not
                // touched in this case.
                if (alreadyConnected)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sConnectionOpened"),
                        "Verbindung ist bereits geöffnet. " + addInformation,
                        DeviceID, ProtocolType, dfcResult.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                    return;
                }

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sConnectionOpened"),
                    addInformation,
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);

                // When the last complete operating-mode read is at least one hour old, the serial
                // number is read again. connected is already true here, so
                // GetSerialNumberFromDevice sees an open link and leaves it open.
                if (this.lastGetOpModeOk <= System.DateTime.Now.AddHours(-1))
                {
                    // GetOpModeFromDevice skips its opMode update when the action mask is exactly
                    // GetSerialNumber, so this call does not move lastGetOpModeOk; every new link
                    // repeats it until a fuller read succeeds.
                    GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetSerialNumber);
                }
            }
            else
            {
                // The error text is fetched from the DLL with a fixed second argument rather than
                // a returned error number; connLastErr records when the open failed.
                lastErrorMessage = DFCDLL.GetErrorText(channelNo, 2);
                connLastErr = System.DateTime.Now;
                // The failure is turned into TSSetToDeviceResult.Error and saved right away,
                // because callers such as the retry loops only see that Connected stays false.
                SetTerminalState(TSSetToDeviceResult.Error);
                SaveTerminalState();
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sConnectionNotOpened"),
                    "GetLastErrorMessage()=" + lastErrorMessage + "; " + addInformation,
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
        }

        //Verbindung zum Terminal schliessen
        public override void DisConnect()
        {
            // Snapshots taken before the link is torn down; laststate later decides whether a
            // close is logged.
            int lasthandle = this.connectionHandle;
            bool laststate = this.connected;
            // Built before closing so the log shows the port, address, channel and connected flag
            // as they were before the close.
            string addInformation = "DFCPortType." + this.portType.ToString() +
                    "; DeviceAdress=" + this.deviceAdress.ToString() +
                    "; ChannelNo=" + this.channelNo.ToString() +
                    "; Connected=" + this.connected.ToString();

            try
            {
                if (connected)
                {
                    // CloseKomm is only called for a link marked open, so the frequent repeated
                    // DisConnect calls from OnComError, catch handlers and finally blocks do not
                    // reach the DLL.
                    DFCDLL.CloseKomm(channelNo);
                }
                // Only an actual close is logged; calls on an already closed link stay silent.
                if (laststate)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sConnectionClosed"),
                        addInformation,
                        DeviceID, ProtocolType);
                }

            }
            catch
            {
                // Errors during the close are logged and never rethrown, so DisConnect can be
                // called from catch and finally blocks without raising a new exception.
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sConnectionNotClosed"),
                        addInformation,
                        DeviceID, ProtocolType);
            }
            finally
            {
                // Flag and handle are reset even when CloseKomm threw, so the next Connect always
                // attempts a fresh open.
                this.connectionHandle = 0;
                this.connected = false;                
            }
        }

        #endregion

        #region Get/Set-Methods

        //Holt HW-Daten aus dem Terminal 
        //(Werden im Buffer InBuffer abgelegt)
        //vor dem Aufruf muss mit Connect() Verbindungaufgebaut sein
        //Rückgabewert: true ok; false Fehler
        public TSGetTEResult GetSerialNumberFromDevice()
        {
            // Stays Error unless the DLL returns Ok on one of the attempts; the same value is
            // passed to SetTerminalState in finally.
            TSGetTEResult retVal = TSGetTEResult.Error;

            // DFCDLL returns values through one-element arrays; index 0 holds the error number and
            // the serial number after the call.
            int[] errorNo = { 0 };
            int[] serialNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;
            long lastDebugTC = System.DateTime.Now.Ticks;

            // Captured before any Connect so the finally block closes only a link this method
            // opened itself.
            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "GetSerialNumber",
                    DeviceID, ProtocolType);

                // Taken inside the try so the initial false still applies if the first LogEvent
                // throws.
                wasConnected = this.connected;

                if (!connected)
                {
                    // Connect logs and records its own failure. If it fails, Connected stays
                    // false, the loop below makes no DLL call and retVal stays Error.
                    Connect();
                }

                // Runs while the DLL reports Error and at most maxAttempts times; with 2 that is
                // attempt 1 and attempt 2. OnComError closes the link on failure, so the second
                // attempt only reaches the DLL if the Connected property reports true again.
                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        dfcResult = DFCDLL.GetSeriennummer(channelNo, deviceAdress, ref serialNo, ref errorNo);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSGetTEResult.Ok;
                            // The numeric serial is stored as decimal text in serialNumberOpMode;
                            // GetOpModeFromDevice does not copy it into its own result text.
                            this.serialNumberOpMode = serialNo[0].ToString().Trim();
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "Gelesene Seriennummer: " + this.serialNumberOpMode,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "Seriennummer konnte nicht ermittelt werden.",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                // An exception ends all attempts, closes the link and logs; the finally block
                // still runs the connection cleanup and state update.
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpMode"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                // A link opened inside this method is closed again, so a caller that was
                // disconnected stays disconnected; a link that was already open is left open for
                // the caller.
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }
                // The read result is handed to the terminal state even on success, so a successful
                // read after earlier errors updates the state as well.
                SetTerminalState(retVal);
                SaveTerminalState();
            }
            // Ok only if the DLL returned Ok within maxAttempts tries; Connect failures, DLL
            // errors and exceptions all yield Error.
            return retVal;
        }


        //Zeit vom Terminal zurückgeben
        //Rückgabewert: true ok; false Fehler
        public TSGetTEResult GetDeviceTime()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Cleared first so a failed read cannot leave an older reply in inBuffer for
            // GetOpModeFromDevice to parse.
            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;

            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "GetDeviceTime",
                    DeviceID, ProtocolType);

                // Only a link that this call opens is closed again in finally.
                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                // Same bounded retry as in the other reads: at most maxAttempts DLL calls, ending
                // at the first Ok.
                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // The time arrives as text in inBuffer; GetOpModeFromDevice later parses
                        // it with the exact format yyyyMMddHHmmss.
                        dfcResult = DFCDLL.GetTime(channelNo, deviceAdress, ref inBuffer);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSGetTEResult.Ok;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sDebug"),
                        "Gerätezeit: " + inBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sError"),
                        "Antwort: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                // An exception returns Error, closes the link and logs; the finally block still
                // updates the state.
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                // Restores the connection state the caller had before this method: a link opened
                // here is closed.
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                // Every outcome of the time read reaches the terminal state, including success.
                SetTerminalState(retVal);
                SaveTerminalState();
            }

            return retVal;
        }


        //Rückgabewert: true ok; false Fehler
        public override TSSetToDeviceResult SetTimeToDevice()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            // Start tick for the elapsed milliseconds in each log entry of this method.
            long lastDebugTC = System.DateTime.Now.Ticks;

            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;

            bool wasConnected = false;

            try
            {
                // Seven bytes in this order: century, two-digit year, month, day, hour, minute,
                // second. Each part is stored as its plain numeric value, for example minute 45 as
                // the byte 45.
                byte[] tme = new byte[7];
                // ComputeDeviceTime supplies the time to send; the byte buffer is built before any
                // connection is opened, so a conversion error never reaches the DLL.
                DateTime buff = ComputeDeviceTime();
                string year = buff.ToString("yyyy");
                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
                    "Jahr=" + year,
                    DeviceID, ProtocolType, retVal.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);

                // The four-digit year text is split in two: digits 1-2 form the century byte and
                // digits 3-4 the year byte, each between 0 and 99.
                int century = Convert.ToInt32(year.Substring(0, 2));
                int yearx = Convert.ToInt32(year.Substring(2));

                // Convert.ToByte accepts these values because each part stays within 0-99 or the
                // usual month, day and time ranges.
                tme[0] = Convert.ToByte(century);
                tme[1] = Convert.ToByte(yearx);
                tme[2] = Convert.ToByte(buff.Month);
                tme[3] = Convert.ToByte(buff.Day);
                tme[4] = Convert.ToByte(buff.Hour);
                tme[5] = Convert.ToByte(buff.Minute);
                tme[6] = Convert.ToByte(buff.Second);

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "SetDeviceTime",
                    DeviceID, ProtocolType);

                // Captured just before connecting, so the finally block closes only a link that
                // was opened in this method.
                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                // At most maxAttempts tries; the first Ok ends the loop and records the success
                // time.
                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // The whole seven-byte buffer is sent in one call; the terminal receives
                        // the same time on every retry.
                        dfcResult = DFCDLL.SetTime(channelNo, deviceAdress, tme);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSSetToDeviceResult.Ok;
                            // The success time is stored here and again after the success log
                            // below; both use DateTime.Now.
                            this.SetTimeLastCompleteOk = DateTime.Now;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                // The success branch logs the time that was sent and writes it to the send log;
                // the failure branch only logs.
                if (retVal == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
                    "Erfolgreich. Zeit=" + buff.ToString(),
                    DeviceID, ProtocolType, retVal.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);

                    // The sent time goes to the Settime send log, written in logwriteMode.Create.
                    LogSentData(buff.ToString(), EnumSendLogFilenameType.Settime, logwriteMode.Create);
                    this.SetTimeLastCompleteOk = DateTime.Now;
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
                        "Fehler beim Terminalzeit stellen.",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                // Any exception while building the buffer or talking to the DLL yields Error and
                // closes the link.
                retVal = TSSetToDeviceResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                // A link opened here is closed again; one that was already open stays open.
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        //Holt FW-Version aus Terminal 
        //(Wird im Buffer InBuffer abgelegt)
        //Rückgabewert: true ok; false Fehler
        public TSGetTEResult GetDeviceFirmwareVersion()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Cleared so InBuffer holds only this call's firmware reply or stays empty on failure.
            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;

            bool wasConnected = false;

            // The stored terminal state is loaded before the call, as in GetDeviceInfo and
            // GetDeviceFirmwareOption.
            GetTerminalState();

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "GetFirmware",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                // Bounded retry: at most maxAttempts firmware reads, stopping at the first Ok.
                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // The version text lands in inBuffer; GetOpModeFromDevice trims spaces and
                        // NUL characters from it before using it.
                        dfcResult = DFCDLL.GetFirmwareVersion(channelNo, deviceAdress, ref inBuffer, ref errorNo);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSGetTEResult.Ok;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                // The reply text is logged in both branches, so a failed read shows whatever the
                // DLL left in InBuffer.
                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "Gerätefirmware: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "Antwort: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpMode"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                // Connection cleanup mirrors the other reads: only a link opened here is closed.
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }

            return retVal;
        }


        //Checkt terminalverbindung
        //Rügabewert: true ok; false Fehler
        public TSGetTEResult CheckDevice()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Cleared so no earlier reply remains visible after the check.
            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;

            bool wasConnected = false;
            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "CheckDevice",
                    DeviceID, ProtocolType);

                // The caller's connection state is noted so a probe from a disconnected state
                // leaves the terminal disconnected again.
                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                // The probe is retried at most maxAttempts times; a failed probe closes the link
                // through OnComError.
                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // Same probe that Connect uses on an existing link; Ok means the terminal
                        // answered.
                        dfcResult = DFCDLL.CheckDevice(channelNo, deviceAdress, ref errorNo, 1);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSGetTEResult.Ok;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sDebug"),
                        "Gerät erreichbar",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sError"),
                        "Gerät nicht erreichbar",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                // An exception makes the terminal count as unreachable and closes the link.
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                // The probe result is recorded as terminal state, so a reachable terminal updates
                // the state after earlier failures.
                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        //überschreibt die Methode aus der Basisklasse mit den meistgebrauchten Parametern.
        public override TSSetToDeviceResult GetOpModeFromDevice()
        {
            // Requests all five checks. Because each later step only runs while the result is
            // still Ok, a failing connection check skips the remaining four.
            return this.GetOpModeFromDevice(
                TSGetOPModeFromDeviceActions.GetConnectState |
                TSGetOPModeFromDeviceActions.GetOPMode |
                TSGetOPModeFromDeviceActions.GetSerialNumber |
                TSGetOPModeFromDeviceActions.GetFirmwareVersion |
                TSGetOPModeFromDeviceActions.GetTime);
        }

        /// <summary>
        /// Runs the requested checks in a fixed order: connection, firmware, serial number, time.
        /// After the first failure no further check runs, because each step requires opResult to
        /// still be Ok. Results are collected in resultText as 'Key=value; ' pairs, which are
        /// merged into opMode when everything succeeded.
        /// </summary>
        public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Space and NUL are trimmed because the DLL fills fixed-size text buffers that can be
            // padded with either.
            char[] trimChars = { (char)0x20, (char)0x00 };

            string resultText = "";

            // Starts as Ok, so a mask with no flag set checks nothing and still reports Ok.
            TSSetToDeviceResult opResult = TSSetToDeviceResult.Ok;

            //Prüfung Verbindung zum Terminal
            if ((actions & TSGetOPModeFromDeviceActions.GetConnectState) != 0)
            {
                // CheckDevice opens and closes its own link when none was open, so each step below
                // may reconnect on its own.
                if (this.CheckDevice() == TSGetTEResult.Error)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "CheckDevice()",
                        DeviceID, ProtocolType, opResult.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);

                    // Marking the result as Error here makes every later step skip its device
                    // call.
                    opResult = TSSetToDeviceResult.Error;
                }
            }

            //Prüfung Firmware
            string firmwareVersion = "unknown";
            // The firmware step only runs when the flag is set and every earlier step succeeded.
            if ((actions & TSGetOPModeFromDeviceActions.GetFirmwareVersion) != 0)
            {
                if (opResult == TSSetToDeviceResult.Ok)
                {
                    if (GetDeviceFirmwareVersion() == TSGetTEResult.Ok)
                    {
                        // InBuffer holds the reply of the call just made and must be read here,
                        // because the next device call clears inBuffer.
                        firmwareVersion = this.InBuffer.Trim(trimChars);
                        resultText = resultText + "FirmwareVersion=" + firmwareVersion + "; ";
                    }
                    else
                    {
                        opResult = TSSetToDeviceResult.Error;
                    }
                }
            }

            //Seriennummer prüfen und ggf holen

            if ((actions & TSGetOPModeFromDeviceActions.GetSerialNumber) != 0)
            {
                // Skipped after an earlier failure, like every later step.
                if (opResult == TSSetToDeviceResult.Ok)
                {
                    // The serial number is not added to resultText; GetSerialNumberFromDevice
                    // stores it in serialNumberOpMode instead.
                    if (this.GetSerialNumberFromDevice() != TSGetTEResult.Ok)
                    {
                        opResult = TSSetToDeviceResult.Error;
                    }
                }
            }

            //Terminalzeit lesen
            if ((actions & TSGetOPModeFromDeviceActions.GetTime) != 0)
            {

                // The time is read last, so its difference reflects the moment after the other
                // checks.
                if (opResult == TSSetToDeviceResult.Ok)
                {
                    if (GetDeviceTime() == TSGetTEResult.Ok)
                    {

                        // The reply is trimmed of padding before parsing, so a buffer with only
                        // spaces or NULs counts as empty.
                        string deviceDateTime = this.InBuffer.Trim(trimChars);
                        // An empty reply is not an error; the difference is recorded as unknown
                        // and the result stays Ok.
                        if (!deviceDateTime.Equals(""))
                        {
                            // The text must match yyyyMMddHHmmss exactly; a reply in another
                            // layout makes ParseExact throw FormatException, which propagates out
                            // of this method because no try block surrounds it here.
                            System.DateTime dt = System.DateTime.ParseExact(deviceDateTime, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.AdjustToUniversal);
                            // The difference is terminal time minus local now, cast to whole
                            // seconds by truncation: 90.7 s is written as 90 and -90.7 s as -90.
                            TimeSpan ts = dt.Subtract(System.DateTime.Now);
                            resultText = resultText + "TimeDifferenceSec=" + ((long)ts.TotalSeconds).ToString() + "; Time=" + dt.ToString();
                        }
                        else
                        {
                            resultText += "TimeDifferenceSec=unknown; ";
                        }
                    }
                    else
                    {
                        opResult = TSSetToDeviceResult.Error;
                    }
                }
            }

            // The result text is only merged into opMode when every requested step succeeded; on
            // failure only an error entry is logged.
            if (opResult == TSSetToDeviceResult.Ok)
            {

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "GetOpModeFromDevice(" + actions.ToString() + ") -> DeviceMode=" + resultText,
                        DeviceID, ProtocolType, opResult.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);

                // When the mask is exactly GetConnectState or exactly GetSerialNumber, opMode and
                // lastGetOpModeOk are left untouched; any other mask, including combinations that
                // contain those flags, updates both.
                if ((actions != TSGetOPModeFromDeviceActions.GetConnectState) && (actions != TSGetOPModeFromDeviceActions.GetSerialNumber))
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sOpMode"),
                            "OPMode vorher=" + this.opMode + "; GetOpModeFromDevice(" + actions.ToString() + ") ->DeviceMode=" + resultText,
                            DeviceID, ProtocolType, opResult.ToString(), 0);

                    // UpdateParaString merges the new 'Key=value' pairs into the existing opMode
                    // text in Update mode.
                    this.opMode = TSEnvironment.UpdateParaString(this.opMode, resultText, TSUpdateParaStringProcessingMode.Update);
                    // Connect compares this time with one hour ago to decide whether to refresh
                    // the serial number.
                    this.lastGetOpModeOk = DateTime.Now;

                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sOpMode"),
                            "OPMode hinterher=" + this.opMode,
                            DeviceID, ProtocolType);
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpMode"),
                    "GetOpModeFromDevice(" + actions.ToString() + ")",
                    DeviceID, ProtocolType, opResult.ToString(),
                    0);
            }
            // The combined outcome becomes the terminal state even though each individual step has
            // already set the state itself.
            SetTerminalState(opResult);
            SaveTerminalState();
            return opResult;
        }


        //Sendet Info-Message an Terminal
        //Parameter: Inhalt Message 
        public TSGetTEResult GetDeviceInfo(string sTm)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Cleared so InBuffer holds only the answer to this message.
            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;

            bool wasConnected = false;
            // Loads the stored terminal state before communicating, like the firmware calls.
            GetTerminalState();
            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "GetDeviceInfo",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (!connected)
                {
                    Connect();
                }

                // At most maxAttempts tries; the message is sent again on each attempt after a
                // failure.
                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        
                        // The message is sent with a trailing carriage return to the fixed target
                        // 'ACCESS.MODULE', and the terminal's reply comes back in inBuffer.
                        dfcResult = DFCDLL.GetInfo(channelNo, deviceAdress,"ACCESS.MODULE",(sTm + '\r'), ref inBuffer, ref errorNo);
                        

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSGetTEResult.Ok;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }

                    // Counts attempts even when the link is down, so the loop always ends after
                    // maxAttempts passes.
                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "Gerätefirmware: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "Antwort: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpMode"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                // The message result is stored as terminal state like any other read.
                SetTerminalState(retVal);
                SaveTerminalState();
            }

            return retVal;
        }



        //Holt Firmware-Optionen aus Terminal 
        //Rückgabewert: true ok; false Fehler
        public TSGetTEResult GetDeviceFirmwareOption()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Cleared so it holds either the 'major.minor' text or nothing.
            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;

            bool wasConnected = false;
            // Filled by the DLL through out parameters and combined into text only after an Ok
            // result.
            Int32 FirmwareCodeMajor = 0;
            Int32 FirmwareCodeMinor = 0;

            GetTerminalState();

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "GetDeviceFirmwareOption",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // The firmware option is returned as two separate integers rather than as
                        // text.
                        dfcResult = DFCDLL.GetOptionFirmware(channelNo, deviceAdress, out FirmwareCodeMajor,out FirmwareCodeMinor, ref errorNo);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSGetTEResult.Ok;
                            // Major and minor are joined with a dot: 3 and 12 give '3.12', and 3
                            // and 5 give '3.5' because the minor part is not zero-padded.
                            inBuffer = FirmwareCodeMajor.ToString() + "." + FirmwareCodeMinor.ToString();
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "Gerätefirmware: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        "Antwort: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                // An exception leaves InBuffer with whatever text was set before it and returns
                // Error.
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpMode"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }

            return retVal;
        }

        //Sendet Ack-Record für Teletransaction an Terminal
        public override TSSetToDeviceResult ConfirmTE()
        {
            // The acknowledgement is only sent while the object is not disposed.
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            // The loop below stops as soon as this becomes Ok.
            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Acknowledgement calls return their own result type, which is compared only against
            // its Error value.
            DFCAckRecordResult dfcResult = DFCAckRecordResult.Error;
            inBuffer = "";

            int[] errorNo = { 0 };

            int attempt = (int)1;

            try
            {
                // Ends on the first success. Unlike most methods it calls Connect on every
                // attempt; Connect probes an open link and reopens a closed one, so the second
                // attempt can still reach the DLL after OnComError disconnected.
                while (retVal == TSSetToDeviceResult.Error && attempt <= this.maxAttempts)
                {
                    // When a link is already open and answering, Connect only logs and returns.
                    this.Connect();
                    if (this.Connected)
                    {
                        dfcResult = DFCDLL.SendAckRecord(channelNo, deviceAdress, ref errorNo);
                        // Only the Error value counts as failure; every other DFCAckRecordResult
                        // value is treated as acknowledged.
                        if (dfcResult == DFCAckRecordResult.Error)
                        {
                            retVal = TSSetToDeviceResult.Error;
                            OnComError(errorNo[0]);
                        }
                        else
                        {
                            retVal = TSSetToDeviceResult.Ok;
                        }
                    }
                    // At most maxAttempts acknowledgements are attempted.
                    attempt++;
                }
            }
            catch (Exception ex)
            {
                // An exception closes the link and returns Error without retrying.
                retVal = TSSetToDeviceResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    "ConfirmTE - " + ex.ToString(),
                    DeviceID, ProtocolType, retVal.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            // The link is left open and the terminal state is not updated here, so the caller
            // keeps the connection for further records.
            return retVal;
        }

        //Baut eine DataTable mit Ausweisen, wie sie zur Uebertragung ins  Terminal gebraucht werden
        //Die SQL-Struktur der Where-Clausel muss Where IDCards.X = Y ... entsprechen.
        //! Die Struktur der Tabelle ist sehr fix in diesem Programm (Spaltennamen, Datentyp und Länge)
        public override TSSetToDeviceResult SendIDCardsFromDB(string whereIDCardsClausel)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode nicht ausführbar.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            // errorCount decides whether the card list is sent at all; AccountErrorCount only
            // decides whether the account-info log is written, so account problems never block the
            // cards.
            int errorCount = 0;
            string buffer = "";
            // cardCode and idCardBuffer are filled together for each accepted card, so index ix
            // names the same card in both lists; the history update at the end relies on this
            // pairing.
            ArrayList cardCode = new ArrayList();
            ArrayList idCardBuffer = new ArrayList();
            // Placeholder command; the history loop disposes it and creates a new one for each
            // card.
            SqlCommand sqlComm = new SqlCommand();

            //--------------- StartInfoliste:

            string acString = "";
            // Counts problems with the account-info list only; these do not change the returned
            // result.
            int AccountErrorCount = 0;
            int AccountTotalCount = 0;

            string acBuffer = "";
            // Number of card telegrams in the buffer, passed to the DLL as the line count of the
            // card list.
            int ibuffNumber = 0;
            // Becomes true when the terminal lacks the InfoSelectList description and is one of
            // the ZKMasterIV models; the account list is then neither sent nor logged, and this is
            // not counted as an error.
            bool acFailure = false;

            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                "SQL-Where: " + whereIDCardsClausel,
                                DeviceID, ProtocolType);

            // Device data is rebuilt before the cards are queried; the where clause is passed on
            // to BuildIDCards unchanged.
            _DeviceData.BuildDeviceData();
            // The DataSet must contain a table named 'IDCards', otherwise the card branch below
            // counts an error and nothing is sent.
            DataSet ds = _DeviceData.BuildIDCards(whereIDCardsClausel);


            // Loads the InfoSelectList rows into DeviceData.DeviceDataSet, where the account-info
            // step below looks for them.
            DeviceData.GetSelectListData("InfoSelectList");

            // Single-pass block: it always ends at the break below, and the while only gives the
            // steps one shared scope.
            while (true)
            {
                // A missing IDCards table counts as one error and skips straight to the send
                // decision.
                if (ds.Tables["IDCards"] != null)
                {
                    // The IDCards description must be read from the terminal, because BuildCard
                    // and SendIDCardList use its ListDefs entry and list position.
                    TSGetTEResult getTEResult = this.LoadListDescription(DFCStructureNames.IDCards);
                    if (getTEResult == TSGetTEResult.Ok)
                    {
                        // Loading can report Ok without storing the entry, for example when the
                        // terminal has no lists; the key test catches that case.
                        if (datagrammer.ListDefs.ContainsKey(DFCStructureNames.IDCards.ToString()))
                        {
                            try
                            {
                                // Starts a new card log with a time header; each card telegram is
                                // appended below.
                                logTele = ";Start(" + getLogTime() + ")\r\n";
                                string cardBuffer = "";

                                //keine Ausweise: Platzhalterausweis senden, damit die Liste im Terminal geleert wird
                                if (ds.Tables["IDCards"].Rows.Count == 0)
                                {
                                    DataRow emptyRow = ds.Tables["IDCards"].NewRow();
                                    emptyRow["Cardcode"] = "0";
                                    emptyRow["EnabledTGroups"] = TSTGroupList.All;
                                    ds.Tables["IDCards"].Rows.Add(emptyRow);
                                }

                                // Rows are processed in the order the query returned them, which
                                // is also the order of the telegrams in the list.
                                foreach (DataRow row in ds.Tables["IDCards"].Rows)
                                {
                                    string cc = (string)row["CardCode"];

                                    // Cards rejected by CheckCardCode are reset with
                                    // ResetSendCardCode and left out of the buffer, the count and
                                    // the history update.
                                    if (!_DeviceData.CheckCardCode(cc))
                                    {
                                        ResetSendCardCode(cc);
                                        continue;
                                    }
                                    
                                    // The code is stored trimmed; the history update below trims
                                    // it again for its parameter.
                                    cardCode.Add(cc.Trim());
                                    ibuffNumber++;
                                    string tele = string.Empty;
                                    // BuildCard returns one card telegram; all telegrams are
                                    // concatenated into one buffer that is sent as a single list
                                    // with ibuffNumber lines.
                                    cardBuffer = datagrammer.BuildCard(row, this.firmwareVersion, Teletype.CardWithCardcode, out tele);
                                    idCardBuffer.Add(cardBuffer);
                                    buffer += cardBuffer;
                                    // Each telegram goes into the log text on its own line.
                                    logTele = logTele + cardBuffer + "\r\n";
                                }

                                logTele += ";Ende\r\n";
                            }
                            catch (Exception ex)
                            {
                                // An exception while building any card stops the card loop and
                                // blocks sending, but the account-info step below still runs.
                                errorCount++;
                                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                    "Fehler beim Erzeugen der Kartenliste. " + ex.ToString(),
                                    DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
                            }

                            //Tabellenname muss auch in DeviceData.BuildIDCards() richtig gesetzt werden
                            TSGetTEResult tseInfoList = this.LoadListDescription(DFCStructureNames.InfoSelectList);
                            // The account-info description is loaded from the terminal separately;
                            // its outcome chooses between building the list, skipping it for
                            // ZKMasterIV models, and counting an account error.
                            if (tseInfoList == TSGetTEResult.Ok)
                            {
                                // The account list needs the InfoSelectList table with at least
                                // one row, as loaded by GetSelectListData above.
                                if (DeviceData.DeviceDataSet.Tables[DFCStructureNames.InfoSelectList.ToString()] != null)
                                {
                                    if (DeviceData.DeviceDataSet.Tables[DFCStructureNames.InfoSelectList.ToString()].Rows.Count > 0)
                                    {
                                        try
                                        {  //Infoliste aufbauen 
                                            acString = ";Start(" + getLogTime() + ")\r\n";
                                            // Account info is built for every card row that passes
                                            // CheckCardCode again, so rejected cards never get
                                            // account lines.
                                            foreach (DataRow ixRow in ds.Tables["IDCards"].Rows)
                                            {   //nur versenden, wenn diese Kartennummer enthalten ist
                                                if (_DeviceData.CheckCardCode((string)ixRow["CardCode"]))
                                                {
                                                    int numberAccounts = 0;
                                                    // BuildAccountInfo returns the telegrams for one
                                                    // card and, through numberAccounts, how many lines
                                                    // they add; the sum becomes the account list's line
                                                    // count.
                                                    string bres = datagrammer.BuildAccountInfo(ixRow, DeviceData.DeviceDataSet.Tables[DFCStructureNames.InfoSelectList.ToString()], out numberAccounts);
                                                    acBuffer = acBuffer + bres;
                                                    acString = acString + bres + "\r\n";
                                                    // Example: three cards with 2, 0 and 1 accounts give
                                                    // an account list of 3 lines.
                                                    AccountTotalCount = AccountTotalCount + numberAccounts;
                                                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                                                        TSEnvironment.ResMgr.GetString("sSendAccountInfo"),
                                                                        "AccountInfo. AccountTele=" + bres,
                                                                        DeviceID, ProtocolType);
                                                }
                                            }
                                            acString += ";Ende\r\n";
                                        }
                                        catch (Exception ex)
                                        {
                                            // An exception stops account building; acBuffer keeps
                                            // the lines built so far and is still passed on for
                                            // sending.
                                            AccountErrorCount++;
                                            _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                                                TSEnvironment.ResMgr.GetString("sSendAccountInfo"),
                                                "Fehler beim Erzeugen der Saldeninfoliste. " + ex.ToString(),
                                                DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
                                        }
                                    }
                                    else
                                    {
                                        AccountErrorCount++;
                                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
                                        TSEnvironment.ResMgr.GetString("sSendAccountInfo"),
                                        "Keine Entries für " + DFCStructureNames.InfoSelectList.ToString() + " gefunden.",
                                        DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
                                    }
                                }
                                else
                                {
                                    AccountErrorCount++;
                                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                                        TSEnvironment.ResMgr.GetString("sSendAccountInfo"),
                                        "Tabelle " + DFCStructureNames.InfoSelectList.ToString() + " nicht gefunden.",
                                        DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
                                }
                            }
                            else if (this.deviceType == TSDeviceTypes.ZKMasterIVLAN.ToString() || this.deviceType.Equals(TSDeviceTypes.ZKMasterIV.ToString()))
                            {
                                // These two models may lack the InfoSelectList description; that
                                // absence is logged as a message and the card list is still sent.
                                acFailure = true;
                                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sSendAccountInfo"),
                                    "Liste " + DFCStructureNames.InfoSelectList.ToString() + " nicht gesendet. Nicht im Terminal vorhanden.",
                                    DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
                            }
                            else
                            {
                                // Any other model that cannot supply the description counts as an
                                // account error only; the cards are still sent.
                                AccountErrorCount++;
                                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sSendAccountInfo"),
                                    "Fehler bei Holen der Beschreibung von " + DFCStructureNames.InfoSelectList.ToString() + " aus Terminal.",
                                    DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
                            }
                        }
                        else
                        {
                            // The IDCards description was loaded without an entry under that name,
                            // so the card list cannot be built.
                            errorCount++;
                            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                                TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                "Fehler bei Laden der IDCards-Liste.",
                                DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
                        }
                    }
                    else
                    {
                        errorCount++;
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendIDCards"),
                            "Fehler bei Laden der IDCards-Liste.",
                            DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString());
                    }
                }
                else
                {
                    // Without an IDCards table nothing is built and nothing is sent.
                    errorCount++;
                }

                // Only card errors stop the send; account errors have no effect here.
                if (errorCount == 0)
                {
                    // Sends the cards and, unless acFailure is set or the account buffer is blank,
                    // the account list in one load.
                    retVal = this.SendIDCardList(buffer, ibuffNumber, acBuffer, AccountTotalCount, acFailure);
                    if (retVal == TSSetToDeviceResult.Ok)
                    {
                        // The card log is only written after the terminal accepted the lists.
                        LogSentData(logTele, EnumSendLogFilenameType.IDCards, logwriteMode.Create);

                        _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Liste " + DFCStructureNames.IDCards.ToString() + " senden.",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);

                        // The account log is written only when account building had no error and
                        // the account list applies to this model.
                        if (AccountErrorCount == 0 && acFailure == false)
                        {
                            LogSentData(acString, EnumSendLogFilenameType.AccountInfo, logwriteMode.Create);

                            _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                                TSEnvironment.ResMgr.GetString("sSendAccountInfo"),
                                "Liste " + DFCStructureNames.InfoSelectList.ToString() + " senden.",
                                DeviceID, ProtocolType, retVal.ToString(),
                                (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                        }
                    }
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Fehler beim Erzeugen der Kartenliste.",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }

                // Leaves the single-pass block; the history update below depends only on retVal.
                break;
            }

            //RECON after sending Card - put ID-Card Status-VersionNo in card history
            SetTerminalState(retVal);
            // The card history is only updated after a successful load. Each card gets its own
            // UPDATE, and an exception stops the remaining cards while the returned result stays
            // Ok.
            if (retVal == TSSetToDeviceResult.Ok)
            {
                try
                {
                    // Walks the parallel lists by index, so card code and telegram always belong
                    // to the same card.
                    for (int ix = 0; ix < cardCode.Count; ix++)
                    {
                        string cc = (string)cardCode[ix];
                        string idCardFile = (string)idCardBuffer[ix];

                        // The stored telegram is limited to 250 characters: a 300-character
                        // telegram keeps its first 250.
                        if (idCardFile.Length > 250)
                        {
                            idCardFile = idCardFile.Remove(250);
                        }
                        // NUL characters become tabs before storing, so the telegram can be kept
                        // as text.
                        idCardFile = idCardFile.Replace("\0", "\t");


                        // A fresh command is created for every card so the parameters of one card
                        // never carry over to the next.
                        sqlComm.Dispose();
                        sqlComm = _SysEnv.DB.CreateSqlCommand();
                        sqlComm.CommandType = CommandType.Text;
                        sqlComm.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
                        // The card code is passed trimmed, matching how it was collected above.
                        sqlComm.Parameters.Add("@CardCode", SqlDbType.Char).Value = cc.Trim();
                        sqlComm.Parameters.Add("@CardTele", SqlDbType.NVarChar).Value = idCardFile.Trim();
                        sqlComm.Parameters.Add("@UpdEffectModeNone", SqlDbType.Int).Value = (int)TSUpdateEffectModes.None;

                        // Marks the card as sent for this device: copies the card's LastTSUpdate
                        // and current validity into the last-setting columns, stamps the send time
                        // and data, clears ToSendNow and sets the update-effect mode to None.
                        sqlComm.CommandText =
                        //Falls die IDCardSetState so nicht existiert, nichts machen.
                          "  UPDATE IDCardSetStates SET  LastTSUpdateInLastSetting = (SELECT LastTSUpdate FROM IdCards WHERE Cardcode = @CardCode) "
                        + "  ,ValidityInLastSetting     = ValidityNow "
                        + "  ,LastSendTime              = GETDATE()"
                        + "  ,LastSendData              = @CardTele "
                        + "  ,ToSendNow                 = null "
                        + "  ,UpdateEffectMode          = @UpdEffectModeNone "
                        + " WHERE CardCode=@CardCode AND DeviceID=@DeviceID; ";
                        // Each card is written with its own statement; rows written before a
                        // failing one keep their update.
                        _SysEnv.DB.ExecuteNonQuery(sqlComm);

                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                        "Cardcode=" + cc.Trim() + "; CardTele=" + idCardFile.ToString().Trim(),
                                        DeviceID, ProtocolType, retVal.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // The failing SQL text is logged with the exception; the send result itself
                    // stays Ok.
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "SQL=" + sqlComm.CommandText + "; " + ex.ToString(),
                        DeviceID, ProtocolType, null,
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }

            }
            // SetTerminalState already ran before the history update; the state is saved last,
            // after the history writes.
            SaveTerminalState();
            return retVal;
        }

        //Versendet alle den Kartenbestand(Tabelle IDCards) betreffenden Stammdaten:
        //-Cardcodeliste
        //-AuswahlListe
        //-Kündigungslisten
        //-Merkmalliste

        //Rückgabewert: true ok; false Fehler

        //! Struktur der STammdatentabellen sehr fix im Code
        public TSSetToDeviceResult SendListsFromDB()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            // Stays Error when the list descriptions cannot be loaded; otherwise the LoadList
            // outcome or the error count decides it.
            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            // Result of the list currently being processed; it is reset to Error at the start of
            // each list.
            TSSetToDeviceResult singleListResult = TSSetToDeviceResult.Error;
            DataTable dt = new DataTable();

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Counters for the final summary: lists seen in the terminal, lists without database
            // data, lists sent as empty placeholders, lists staged and lists failed.
            int listsFound = 0;
            int listsWithoutDataCount = 0;
            int listNoData = 0;
            int listSent = 0;
            int listError = 0;
            ArrayList logteleA = new ArrayList();

            // All list descriptions are reloaded from the terminal first, so ListDefs knows every
            // list the terminal offers before the loop starts.
            TSGetTEResult getTEResult = this.LoadListDescription(-1);

            if (getTEResult == TSGetTEResult.Ok)
            {
                // The DLL's staged lists are cleared once. Each list below is only staged with
                // MakeList, and a single LoadList after the loop transfers all of them together.
                DFCDLL.ClearList(channelNo);

                // Catalogue of lists defined in the database, looked up by name for each terminal
                // list.
                DataTable cls = this._DeviceData.GetSelectLists();

                // ListDefs can also hold event layouts stored by LoadDataDescription; only entries
                // typed List are sent.
                foreach (KeyValuePair<string, ListStruct> keyValues in datagrammer.ListDefs)
                {
                    ListStruct ls = keyValues.Value;
                    // Entries of any other type are skipped without being counted.
                    if (ls.ListType == TSStructureTypes.List)
                    {
                        // Each list gets its own log text and its own start time for the elapsed
                        // milliseconds in its log entries.
                        logTele = ";Start(" + getLogTime() + ")\r\n";
                        long lasttcTele = System.DateTime.Now.Ticks;
                        singleListResult = TSSetToDeviceResult.Error;
                        int entries = 0;
                        string buffer = "";
                        string listName = ls.ListName;
                        int listNum = ls.ListPos;
                        SortedDictionary<int, FieldStruct> fields = ls.ListFields;

                        // Every terminal list counts here, including IDCards and InfoSelectList,
                        // which are skipped just below.
                        listsFound++;

                        // IDCards and InfoSelectList are excluded, compared without regard to
                        // case, because SendIDCardsFromDB builds those from card data.
                        if (!listName.ToUpper().Equals(DFCStructureNames.IDCards.ToString().ToUpper()) &&
                            !listName.ToUpper().Equals(DFCStructureNames.InfoSelectList.ToString().ToUpper()))
                        {
                            TSListTypes lt = TSListTypes.Unknown;
                            // Without a catalogue every list is skipped and reported; see the else
                            // branch below.
                            if (cls != null)
                            {
                                try
                                {
                                    // Quotes in the list name are doubled so the DataView filter
                                    // expression stays valid: a'b becomes a''b.
                                    DataView dv = new DataView(cls, "Name = '" + listName.Replace("'", "''") + "'", "", DataViewRowState.CurrentRows);
                                    if (dv != null)
                                    {
                                        if (dv.Count > 0)
                                        {
                                            // A null ListType leaves lt as Unknown.
                                            if (!dv[0].Row.IsNull("ListType"))
                                            {
                                                // If the text is no valid member name or number,
                                                // TryParse sets lt to the enum's default value; lt
                                                // only selects the log text and is passed to
                                                // GetSelectListData.
                                                Enum.TryParse(dv[0]["ListType"].ToString(), out lt);
                                            }

                                            // Both branches only log which kind of list this is;
                                            // the sending steps after it are the same for every
                                            // kind.
                                            if (lt == TSListTypes.IdCard)
                                            {
                                                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                                                        TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                        "Liste=" + listName + ". Ausweisabhängige Liste.",
                                                        DeviceID, ProtocolType, "",
                                                        (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                                            }
                                            else
                                            {
                                                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                                                        TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                        "Liste=" + listName + ". Normale Liste.",
                                                        DeviceID, ProtocolType, "",
                                                        (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                                            }
                                        }
                                        else
                                        {
                                            // A terminal list with no database definition is
                                            // skipped and counted as without data; it does not
                                            // count as an error.
                                            listsWithoutDataCount++;
                                            singleListResult = TSSetToDeviceResult.Ok;
                                            _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.SQL | TSLogCategories.Device,
                                                    TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                                    "Keine Daten. Liste=" + listName + " nicht in Datenbank vorhanden. Liste nicht gesendet.",
                                                    DeviceID, ProtocolType, singleListResult.ToString(),
                                                    (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                                            continue;
                                        }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Device,
                                            TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                            "Liste=" + listName + ". " + ex.ToString(),
                                            DeviceID, ProtocolType, "",
                                            (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                                }

                                // Loads the list's rows into DeviceDataSet under the list's name,
                                // passing lt along.
                                _DeviceData.GetSelectListData(listName, lt);

                                // The table is looked up by the same name the rows were loaded
                                // under.
                                dt = this._DeviceData.DeviceDataSet.Tables[listName];
                                // An existing but empty table is skipped as without data. A
                                // missing table leaves dt null, so the entry loop below throws
                                // into its catch and the list counts as failed.
                                if (dt != null && dt.Rows.Count == 0)
                                {
                                    listsWithoutDataCount++;
                                    singleListResult = TSSetToDeviceResult.Ok;
                                    _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.SQL | TSLogCategories.Device,
                                            TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                            "Keine Daten. Liste=" + listName + " nicht in Datenbank vorhanden. Liste nicht gesendet.",
                                            DeviceID, ProtocolType, singleListResult.ToString(),
                                            (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                                    continue;
                                }
                            }
                            else
                            {
                                // Without the catalogue each list is logged as an error, but it is
                                // only counted in listsWithoutDataCount, not in listError.
                                listsWithoutDataCount++;
                                singleListResult = TSSetToDeviceResult.Error;
                                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                    "Keine Listen. Liste=" + listName + " nicht im Datenbank vorhanden. Liste nicht gesendet.",
                                    DeviceID, ProtocolType, singleListResult.ToString(),
                                    (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                                continue;
                            }

                            try
                            {
                                string lastLe = string.Empty;
                                //erste Zeile (Entry) schreiben
                                foreach (DataRow row in dt.Rows)
                                {
                                    // A row with null SelectListEntryID stands for a list that
                                    // exists without entries: one placeholder entry numbered 0 is
                                    // sent instead, and the loop stops.
                                    if (row.IsNull("SelectListEntryID"))
                                    {
                                        listNoData++;
                                        // The placeholder is the whole buffer, with a line count
                                        // of 1.
                                        buffer = datagrammer.BuildListEntry(row, fields, 0);
                                        entries = 1;
                                        _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.SQL | TSLogCategories.Device,
                                            TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                            "Keine Einträge für Liste=" + listName + " gefunden. "
                                            + "Listennummer=" + listNum.ToString() + "; "
                                            + "Leere Liste ans Terminal senden. Meldung im Display: Keine Daten vorhanden",
                                            DeviceID, ProtocolType, null,
                                            (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                                        break;
                                    }
                                    else
                                    {
                                        // Entries are numbered from 1 in row order, so the third
                                        // row is built with number 3; entries ends equal to the
                                        // number of rows.
                                        string recBuffer = datagrammer.BuildListEntry(row, fields, entries + 1);
                                        entries++;
                                        if (!recBuffer.Equals(lastLe) == true)
                                        {
                                            buffer += recBuffer;
                                        }
                                    }
                                }

                                // MakeList only stages the list in the DLL; nothing reaches the
                                // terminal until LoadList runs after the loop.
                                singleListResult = MakeList(listNum, buffer, entries);
                                // The log records the list name with its full buffer.
                                logTele = logTele + listName + ": " + buffer + "\r\n";
                            }
                            catch (Exception ex)
                            {
                                singleListResult = TSSetToDeviceResult.Error;
                                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                    "Liste=" + listName + "; Listennummer=" + listNum.ToString() + "; " + ex.ToString(),
                                    DeviceID, ProtocolType, singleListResult.ToString(),
                                    (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                            }

                            // A staged list counts as sent here, although the transfer to the
                            // terminal happens later in one step.
                            if (singleListResult == TSSetToDeviceResult.Ok)
                            {
                                listSent++;
                                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                    "Liste=" + listName + " gesendet. Listennummer=" + listNum.ToString(),
                                    DeviceID, ProtocolType, singleListResult.ToString(),
                                    (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                                logTele += ";Ende\r\n";
                                // The log text is kept and written only after LoadList succeeds.
                                logteleA.Add(logTele);
                            }
                            else
                            {
                                listError++;
                                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sSendBaseData"),
                                    "Liste=" + listName + " nicht gesendet. Listennummer=" + listNum.ToString(),
                                    DeviceID, ProtocolType, singleListResult.ToString(),
                                    (System.DateTime.Now.Ticks - lasttcTele) / TimeSpan.TicksPerMillisecond);
                            }
                        }

                    }
                }
                // The catalogue table is disposed once all lists were handled.
                if (cls != null) cls.Dispose();
                // One LoadList transfers every staged list; if it fails, none of them is logged as
                // sent, even though each MakeList succeeded.
                if (listSent > 0)
                {
                    // LoadList opens and closes its own link when none is open.
                    retVal = LoadList();
                    if (retVal == TSSetToDeviceResult.Ok)
                    {
                        foreach (string val in logteleA)
                        {
                            // One send-log entry is written per list, in the order the lists were
                            // staged.
                            LogSentData(val, EnumSendLogFilenameType.Base);
                        }

                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendBaseData"),
                            "Listen erfolgreich ins Terminal geladen.",
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                    }
                    else
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendBaseData"),
                            "Listen konnten nicht ins Terminal geladen werden.",
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                    }
                }
                else
                {
                    // Nothing was staged: the result is Ok when no list failed, for example when
                    // every list lacked data, and Error otherwise.
                    retVal = (listError > 0) ? TSSetToDeviceResult.Error : TSSetToDeviceResult.Ok;
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendBaseData"),
                    "Listen nicht gesendet. Listenbeschreibungen konnten nicht geholt werden.",
                    DeviceID, ProtocolType, singleListResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }

            // The summary is only logged on success; a failure has already been logged above.
            if (retVal == TSSetToDeviceResult.Ok)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendBaseData"),
                    "Listen im Terminal: " + listsFound.ToString()
                    + "; Listen gesendet: " + listSent.ToString()
                    + "; Fehler: " + listError.ToString()
                    + "; Listen ohne Entries in DB: " + listNoData.ToString()
                    + "; Listen nicht DB: " + listsWithoutDataCount.ToString(),
                    DeviceID, ProtocolType, retVal.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            return retVal;
        }

        //Sendet je nach Bitmaske action (Konstanten für Quelle siehe TSConstDef)
        //Welche Stammdaten gesendet werden siehe SendList)
        //! Diese Funktion soll nur auf Abruf der Steuerung gesendet werden. 
        //  Die Ausweise werden mit SendCard gesendet
        public override TSSetToDeviceResult SetToDevice(int action, string dataToSend)
        {

            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Each requested step overwrites retVal, so the last step that ran decides the result:
            // with SendTime and SendHWMakeDef set, a failed time set followed by successful lists
            // returns Ok. With no flag set the result is Error.
            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            //Terminal nochmal resetten
            if ((action & (int)TSSttdActions.DoReset) != 0)
            {
                // Reset runs first so the later steps act on the reset terminal.
                retVal = this.ResetToDevice();
            }

            //Terminalzeit setzen
            if ((action & (int)TSSttdActions.SendTime) != 0)
            {
                // SetTimeToDevice records its own terminal state as well; its result is then
                // replaced by any later step.
                retVal = this.SetTimeToDevice();
            }

            //Alle Stammdaten aus DB in Terminal packen
            if ((action & (int)TSSttdActions.SendHWMakeDef) != 0)
            {

                // Sends all master-data lists; their result also decides HWDefLastCompleteOk.
                TSSetToDeviceResult result = this.SendListsFromDB();

                if (result == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendBaseData"),
                        "Basisdaten gesendet. Action=" + action.ToString(),
                        DeviceID, ProtocolType, result.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendBaseData"),
                        "Beim Senden der Basisdaten sind Fehler aufgetreten.",
                        DeviceID, ProtocolType, result.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }

                // Only a fully successful list send updates HWDefLastCompleteOk.
                if (result == TSSetToDeviceResult.Ok)
                {
                    this.HWDefLastCompleteOk = DateTime.Now;
                    retVal = TSSetToDeviceResult.Ok;
                }
                else
                {
                    retVal = TSSetToDeviceResult.Error;
                }
            }
            // The final result is recorded again after the state each step already set.
            SetTerminalState(retVal);
            SaveTerminalState();
            return retVal;
        }

        /// <summary>
        /// Loads one list description by name; the -1 is ignored because the name is checked before
        /// the number.
        /// </summary>
        public TSGetTEResult LoadListDescription(DFCStructureNames listNameToGet)
        {
            return this.LoadListDescription(-1, listNameToGet);
        }

        /// <summary>
        /// Loads one list description by number, or all of them when the number is negative; the
        /// null name disables name matching.
        /// </summary>
        public TSGetTEResult LoadListDescription(int listNumToGet)
        {
            return this.LoadListDescription(listNumToGet, null);
        }

        /// <summary>
        /// Parses stored raw events for this device. It loads the event layouts first, then parses
        /// each unparsed row through the datagrammer and stores it, counting successes and failures
        /// for a summary log.
        /// </summary>
        public override void ParseTE(bool force)
        {
            // Both counters are passed by ref to DeviceData.UpdateTE2ParsedTE, which may raise
            // them; the skip and catch paths raise the failure counter here.
            int teParsedTotalCount = 0;
            int teParsedAfterLastFailCount = 0;
            long teEventIDLastFail = 0;
            // Starts as an empty table so the summary check at the end still works when the query
            // threw.
            DataTable dt = new DataTable();

            long lastDebugTC = System.DateTime.Now.Ticks;

            try
            {
                //SQL-Query um alle unverarbeiteten TerminalEvents abzuholen

                DataSet ds = _DeviceData.GetUnparsedTE(force);
                // GetUnparsedTE must return a table named 'UnparsedTE'; force is passed through to
                // the query.
                dt = ds.Tables["UnparsedTE"];

                // With no rows only a debug message is written, and no event layouts are loaded.
                if (dt.Rows.Count > 0)
                {
                    // The event layouts must be in ListDefs before parsing; if they cannot be
                    // loaded, no row is touched and all rows stay unparsed.
                    TSGetTEResult getTEResult = this.GetAdditionalDataFromDevice();
                    if (getTEResult == TSGetTEResult.Error)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sError"),
                            "Fehler beim Auslesen zusätzlicher Informationen aus dem Terminal. Parsen nicht möglich.",
                            DeviceID, ProtocolType, getTEResult.ToString());
                    }
                    else
                    {
                        //for jedes Datensatz im DataTable
                        foreach (DataRow row in dt.Rows)
                        {
                            // The raw event is stored as text and turned back into bytes with code
                            // page 28591, one byte per character.
                            string tele = (string)row["UnparsedTE"];
                            // Recorded before parsing so both the skip path and the catch know
                            // which event to stamp.
                            teEventIDLastFail = Convert.ToInt64(row["TEventID"]);
                            //--> Datensatzaufbau siehe Datagrammer.cs
                            try
                            {
                                //Datensatz parsen
                                datagrammer.ParseTE("", Encoding.GetEncoding(28591).GetBytes(tele), (DataTable)null);

                                //TE in DB eintragen unter TerminalEvents
                                if (datagrammer.TE.TEventType == 0xffff)
                                {
                                    // An event whose parsed type is 0xffff is not stored; only its
                                    // parse time is updated, and it is counted with the failures.
                                    DeviceData.UpdateTEParseTime(teEventIDLastFail);
                                    teParsedAfterLastFailCount++;
                                    continue;
                                }

                                // Stores the parsed event for this event id; the two counters are
                                // updated by DeviceData through ref.
                                DeviceData.UpdateTE2ParsedTE(datagrammer.TE, teEventIDLastFail,
                                                            ref teParsedAfterLastFailCount, ref teParsedTotalCount);

                            }
                            catch (Exception ex)
                            {
                                //eine TE konnte nicht geparst oder gespeichert werden
                                //er wird beim nächsten Mal wieder geholt
                                DeviceData.UpdateTEParseTime(teEventIDLastFail);
                                // A failed row gets its parse time stamped and stays unparsed, so
                                // a later run picks it up again.
                                teParsedAfterLastFailCount++;

                                // A row without an earlier parse time is a first failure and is
                                // not logged.
                                if (!row.IsNull("TEParseTime"))
                                {
                                    // A failure is logged only when the row's previous parse
                                    // attempt is more than 60 minutes old, so a row that fails on
                                    // every run stays quiet during its first hour.
                                    if (Convert.ToDateTime(row["TEParseTime"]) < System.DateTime.Now.AddMinutes(-60))
                                    {
                                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL,
                                        TSEnvironment.ResMgr.GetString("sParseTE"),
                                        "TEventID=" + teEventIDLastFail.ToString()
                                        + " konnte nicht geparst werden. " + ex.ToString(),
                                        DeviceID, ProtocolType);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                        TSEnvironment.ResMgr.GetString("sParseTE"),
                        "Es wurden keine ungeparsten TerminalEvents für dieses Terminal gefunden.",
                        DeviceID, ProtocolType, null,
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System,
                    TSEnvironment.ResMgr.GetString("sParseTE"),
                    ex.ToString(),
                    DeviceID, ProtocolType, null,
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }

            // The summary compares rows found, rows stored and failures, for example 10 found, 8
            // stored and 2 failed.
            if (dt.Rows.Count > 0)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.SQL,
                   TSEnvironment.ResMgr.GetString("sParseTE"),
                   dt.Rows.Count.ToString() + " ungeparste TerminalEvents gefunden, "
                   + teParsedTotalCount.ToString() + " erfolgreich geparst und gespeichert, "
                   + teParsedAfterLastFailCount.ToString() + " Fehler beim Parsen oder Speichern.",
                   DeviceID, ProtocolType, null,
                   (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
        }

        /// <summary>
        /// Returns true when an exception occurred and false on success; the constructor relies on
        /// this inverted meaning.
        /// </summary>
        public override object GetAdditional(params object[] para)
        {
            bool subresult = false;
            try
            {
                // Device data is built before the Reader list, which the datagrammer builds from
                // it.
                _DeviceData.BuildDeviceData();
                // Builds the Reader list with an empty argument array.
                datagrammer.BuildList(DFCStructureNames.Reader.ToString(), new object[0]); // liste 65
            }
            catch (Exception ex)
            {
                subresult = true;
                this._SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(), DeviceID, protocolType);
            }
            // Boxed bool; callers must cast it, as the constructor does.
            return subresult;
        }

        /// <summary>
        /// Loads all event layouts from the terminal into ListDefs; ParseTE and GetTE2DB call it
        /// before they handle events.
        /// </summary>
        public override TSGetTEResult GetAdditionalDataFromDevice(params object[] para)
        {
            return this.LoadDataDescription(-1);
        }

        /// <summary>
        /// Loads one event layout by name; the -1 is ignored because a non-empty name is checked
        /// first.
        /// </summary>
        public TSGetTEResult LoadDataDescription(string listNameToGet)
        {
            return this.LoadDataDescription(-1, listNameToGet);
        }

        /// <summary>
        /// Loads by number, or all layouts when negative; the empty name disables name matching.
        /// </summary>
        public TSGetTEResult LoadDataDescription(int listNumToGet)
        {
            return this.LoadDataDescription(listNumToGet, "");
        }

        //Holt Globale Variable aus Terminal 
        //(Werden im Buffer InBuffer abgelegt)
        //Rückgabewert: true ok; false Fehler
        public TSGetTEResult GetGlobalVar()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Cleared so the value read by this call is the only content of InBuffer.
            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;

            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "GetGlobalVar",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // The variable's value comes back as text in inBuffer.
                        dfcResult = DFCDLL.GetGlobVar(channelNo, deviceAdress, ref inBuffer, ref errorNo);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSGetTEResult.Ok;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sDebug"),
                        "Variablenwert: " + inBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sError"),
                        "Antwort: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        /// <summary>
        /// Renders the raw record in InByteBuffer as tab-separated text, using the TE_AE4 or TE_ZK4
        /// layout whose list position equals the record's first byte. The result is empty when no
        /// layout matches or an error occurs.
        /// </summary>
        public string LogTeAscii()
        {
            string retVal = string.Empty;
            try
            {
                // Without loaded layouts the result stays empty.
                if (datagrammer.ListDefs != null)
                {
                    foreach (KeyValuePair<string, ListStruct> kvp in datagrammer.ListDefs)
                    {
                        ListStruct ls = kvp.Value;
                        // Only the two event layouts named here are considered; the repeated
                        // ToString calls return the same name.
                        if (ls.ListName == DFCStructureNames.TE_AE4.ToString().ToString() || ls.ListName == DFCStructureNames.TE_ZK4.ToString().ToString())
                        {
                            // The first byte selects the layout, so the fields start at offset 1.
                            if (ls.ListPos == InByteBuffer[0])
                            {
                                // Running byte offset into the record; each field's length is
                                // added after it is read.
                                int offSet = 1;
                                foreach (KeyValuePair<int, FieldStruct> kvpChild in ls.ListFields)
                                {
                                    // Text fields are decoded with code page 28591, one character
                                    // per byte.
                                    string dataOut = Encoding.GetEncoding(28591).GetString(InByteBuffer, offSet, (int)kvpChild.Value.FieldLen);
                                    // Field type 2 is written as the decimal value of each byte
                                    // padded to two digits: bytes 7 and 12 give '0712', while 123
                                    // stays '123' because PadLeft never shortens text.
                                    if (kvpChild.Value.FieldType == 2)
                                    {
                                        dataOut = string.Empty;
                                        for (int listFieldOffset = 0; listFieldOffset < kvpChild.Value.FieldLen; listFieldOffset++)
                                            dataOut += InByteBuffer[listFieldOffset + offSet].ToString().Trim().PadLeft(2, '0');
                                    }
                                    // Fields are taken in key order, so the offsets follow the
                                    // field order stored in the layout.
                                    offSet += (int)kvpChild.Value.FieldLen;
                                    // NUL padding is removed from each field before it is joined.
                                    dataOut = dataOut.Replace("\0", "");
                                    retVal += dataOut + "\t";
                                }
                                //! letztes Tab entfernen
                                int lastT = retVal.LastIndexOf('\t');
                                // A layout without fields leaves no tab, and the result stays
                                // empty.
                                if (lastT < 0) break;
                                retVal = retVal.Remove(lastT);
                                // Only the first matching layout is used.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error, such as a field running past the end of the buffer, is logged and the
                // text built so far is returned.
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System,
                    TSEnvironment.ResMgr.GetString("sWriteTELog"),
                    "Fehler beim TE in Datei schreiben. " + ex.ToString(),
                    DeviceID, ProtocolType);
            }
            return retVal;
        }

        //Holt Teletransaktionen aus dem Terminal bis kein Datensatz (Eof) mehr kommt.
        //(Kommen in die Tabelle TelegramBuffer)
        //Da man nicht direkt in das Zielformat (TelegramBuffer) speichern kann, wird 
        //vorher ein bis zum nächsten Aufruf FirstRec gültiger (statisch im Datagrammer)
        //byte-Buffer reserviert, wohin direkt von den DLLen reingeschrieben werden kann.
        public override TSGetTEResult GetTE2DB(bool forceGet)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            // Event layouts are reloaded before every fetch; a failure is only logged, and
            // base.GetTE2DB runs regardless.
            TSGetTEResult getTEResult = this.GetAdditionalDataFromDevice();
            if (getTEResult == TSGetTEResult.Error)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sError"),
                    "Fehler beim Auslesen zusätzlicher Informationen aus dem Terminal.",
                    DeviceID, ProtocolType, getTEResult.ToString());

            }

            // Records are then fetched by the base class, which calls Get1TE.
            return base.GetTE2DB(forceGet);
        }

        //----------------- private methods -----------------

        //"Öffnet" eine Tabelle im Terminal und gibt ein Handle für zukünftige Operationen darauf zurück
        //listName Tabellenname
        //silent Logging des Fehlers wenn nicht erfolgreich
        //tableHandle Handle
        private TSGetTEResult OpenTable(string listName, bool silent, out int tableHandle)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;
            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;

            // Stays -1 until the DLL hands out a handle, so callers can test tableHandle >= 0.
            tableHandle = -1;
            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "OpenTable",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // The table is opened by name, for example 'ACCESS.Reader', and the handle
                        // comes back through the out argument.
                        dfcResult = DFCDLL.OpenTable(channelNo, deviceAdress, listName, ref inBuffer, out tableHandle, ref errorNo);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSGetTEResult.Ok;
                        }
                        else if (silent == false)
                        {
                            // In silent mode a failed open is not passed to OnComError, so the
                            // link stays open and lastErrorMessage is not changed.
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sDebug"),
                        "Handle: " + tableHandle.ToString().Trim(),
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    TSLogCategories logCat = TSLogCategories.Device;
                    // Silent failures are logged at Debug level, others at Error; the logged text
                    // is lastErrorMessage, which in silent mode can still hold an earlier error.
                    if (silent == true)
                    {
                        logCat = logCat | TSLogCategories.Debug;
                    }
                    else
                    {
                        logCat = logCat | TSLogCategories.Error;
                    }
                    _SysEnv.DB.LogEvent(logCat,
                        TSEnvironment.ResMgr.GetString("sError"),
                        "Antwort: " + lastErrorMessage,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                // Silent calls leave the terminal state unchanged, so a probe for an optional
                // table does not mark the terminal as failed. Unlike the other device calls, this
                // finally block leaves a link opened here open.
                if (!silent)
                {
                    SetTerminalState(retVal);
                    SaveTerminalState();
                }
            }
            // Ok means the handle in tableHandle is valid for CloseTable.
            return retVal;
        }

        //Schliesst eine mit OpenTable() geöffnete Tabelle im Terminal
        //tableHandle Handle
        private TSGetTEResult CloseTable(int tableHandle)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;
            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;

            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "CloseTable",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // Releases the handle from OpenTable; any reply text ends up in inBuffer.
                        dfcResult = DFCDLL.CloseTable(channelNo, deviceAdress, tableHandle, ref inBuffer, ref errorNo);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSGetTEResult.Ok;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sDebug"),
                        "CloseHandle: " + tableHandle.ToString().Trim(),
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sError"),
                        "Antwort: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        //Öffnet die Verbindung zum Terminal, wenn noch nicht geöffnet
        //Schliesst die Verbindung zum Terminal wird angeschlossen am Gerät steht) mit CloseTable()
        //Rückgabe: true es ist ein ACCESSCONTROL-Terminal und Tabelle ist zugreifbar
        //          false Fehler oder es ist kein ACCESSCONTROL-Terminal
        private bool CheckAccessControlAvailable()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            bool retVal = false;

            try
            {
                int tablehandle = -1;
                // nameof yields the member names, so the table opened is 'ACCESS.Reader'; the
                // probe is silent, so a missing table does not change the terminal state.
                TSGetTEResult tt = OpenTable(nameof(DFCStructureNames.ACCESS) + "." + nameof(DFCStructureNames.Reader), true, out tablehandle);

                // Test Ergebnis Akzeptler
                if (tt == TSGetTEResult.Ok && tablehandle >= 0)
                {
                    // A successful probe settles the question without looking at the database.
                    retVal = true;
                    // The handle is closed at once, because only the table's availability matters
                    // here.
                    CloseTable(tablehandle);
                }
                else if (this.DeviceData.DeviceDataSet.Tables.Contains(nameof(DFCStructureNames.Terminals)))
                {
                    // falls intelligenter Akzeptler (nicht DFC)
                    if (Convert.ToInt32(this.DeviceData.DeviceDataSet.Tables[nameof(DFCStructureNames.Terminals)].Rows[0]["DeviceBaseType"]) == (int)TSDeviceBaseTypes.Reader)
                    {
                        // A device whose base type is Reader counts as supporting access control
                        // without the table probe.
                        retVal = true;
                    }
                    // falls DFC Akzeptz
                    else if (!this.DeviceData.DeviceDataSet.Tables[nameof(DFCStructureNames.Terminals)].Rows[0].IsNull("AccessControl"))
                    {
                        // Otherwise the AccessControl column decides: exactly 1 means supported,
                        // any other value not; a null column leaves false.
                        retVal = (Convert.ToInt32(this.DeviceData.DeviceDataSet.Tables[nameof(DFCStructureNames.Terminals)].Rows[0]["AccessControl"]) == 1);
                    }
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sError"),
                        "Tabelle Terminals nicht im DeviceDataSet. Zutrittskontrolle nicht aktiv.",
                        DeviceID, ProtocolType);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an empty Terminals table making Rows[0] fail, closes the
                // link and yields false.
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(),
                    DeviceID, ProtocolType);
            }

            // Every negative outcome is logged as unsupported at Debug level.
            if (retVal == false)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sNotSupported"),
                    "Zutrittskontrolle vom Terminal nicht unterstützt.",
                    DeviceID, ProtocolType);
            }
            return retVal;
        }

        //Hole Tele-Paket aus dem Terminal
        protected override TSGetTEResult Get1TE()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            
            long lastDebugTC = System.DateTime.Now.Ticks;

            TSGetTEResult retVal = TSGetTEResult.Error;

            DFCGetRecordResult dfcResult = DFCGetRecordResult.Error;
            inBuffer = "";
            // Reset to null so callers see no record unless this call delivers one.
            inByteBuffer = null;

            // 255-byte receive buffer filled by the DLL; on success the whole buffer, including
            // any unused tail bytes, becomes inByteBuffer.
            byte[] lInBuffer = new byte[255];
            int[] errorNo = { 0 };

            int attempt = (int)1;

            try
            {
                // Ends on any result other than Error, including Eof, and makes at most
                // maxAttempts tries.
                while (retVal == TSGetTEResult.Error && attempt <= this.maxAttempts)
                {
                    // Unlike most reads, this reconnects before every attempt, so a retry after
                    // OnComError disconnected still reaches the DLL.
                    if (this.Connected == false)
                    {
                        this.Connect();
                    }

                    if (this.Connected)
                    {
                        dfcResult = DFCDLL.GetRecord(channelNo, deviceAdress, ref lInBuffer, ref errorNo);

                        switch (dfcResult)
                        {
                            // Eof is passed on unchanged so the caller can tell 'no more records'
                            // from a failure.
                            case DFCGetRecordResult.Eof:
                                retVal = TSGetTEResult.Eof;
                                break;
                            // Only a DLL error triggers OnComError and another attempt.
                            case DFCGetRecordResult.Error:
                                retVal = TSGetTEResult.Error;
                                OnComError(errorNo[0]);
                                break;
                            // All four read variants count as Ok; whether the record was online,
                            // offline or repeated is not passed on.
                            case DFCGetRecordResult.ReadOnline:
                                retVal = TSGetTEResult.Ok;
                                break;
                            case DFCGetRecordResult.ReadOnlineRepeated:
                                retVal = TSGetTEResult.Ok;
                                break;
                            case DFCGetRecordResult.ReadOffline:
                                retVal = TSGetTEResult.Ok;
                                break;
                            case DFCGetRecordResult.ReadOfflineRepeated:
                                retVal = TSGetTEResult.Ok;
                                break;
                        }

                    }
                    attempt++;
                }
                if (retVal == TSGetTEResult.Ok)
                {
                    // The buffer is only published on success; Eof and Error leave inByteBuffer
                    // null.
                    inByteBuffer = lInBuffer;
                }

            }
            catch (Exception ex)
            {
                // The link is closed on an exception, but Get1TE never closes it otherwise, so the
                // caller can keep fetching records.
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sGetTE"),
                    "Get1TE - " + ex.ToString(),
                    DeviceID, ProtocolType, retVal.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }

            return retVal;
        }

        //Sendet Ausweisliste und ggf. Saldeninfoliste an Terminal
        private TSSetToDeviceResult SendIDCardList(string buffer, int lineCount, string bufferAccount, int lineCountAccount, bool accountNothingTodo)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            // Separate staging results for the card list and the account list; the account one
            // stays Error when no account list is staged.
            DFCResult dfcResult1 = DFCResult.Error;
            DFCResult dfcResult2 = DFCResult.Error;

            int attempt = (int)1;
            inBuffer = "";

            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "SendIDCardList",
                    DeviceID, ProtocolType);

                // The caller's connection state is noted so only a link opened here is closed in
                // finally.
                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // Staged lists are cleared first so only the lists built in this attempt
                        // are loaded.
                        DFCDLL.ClearList(channelNo);

                        // The list numbers come from ListDefs, so the IDCards description, and the
                        // InfoSelectList description when account data is sent, must already be
                        // loaded; a missing key throws and is caught below.
                        int listnum = datagrammer.ListDefs[DFCStructureNames.IDCards.ToString()].ListPos;
                        dfcResult1 = DFCDLL.MakeList(channelNo, listnum, lineCount, buffer);

                        // The account list is staged only when there is account text and
                        // accountNothingTodo is false.
                        if (!bufferAccount.Trim().Equals("") && accountNothingTodo == false)
                        {
                            int listAIL = datagrammer.ListDefs[DFCStructureNames.InfoSelectList.ToString()].ListPos;
                            dfcResult2 = DFCDLL.MakeList(channelNo, listAIL, lineCountAccount, bufferAccount);
                        }

                        // LoadList runs when at least one of the two lists was staged, so the
                        // result can be Ok even if one MakeList failed.
                        if (dfcResult1 == DFCResult.Ok || dfcResult2 == DFCResult.Ok)
                        {

                            dfcResult = DFCDLL.LoadList(channelNo, deviceAdress, ref errorNo);

                            if (dfcResult == DFCResult.Ok)
                            {
                                retVal = TSSetToDeviceResult.Ok;
                            }
                            else
                            {
                                OnComError(errorNo[0]);
                            }
                        }
                        else
                        {
                            // Neither list could be staged; the link is closed and the loop may
                            // try again.
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                // Staging failures are logged at Debug level even when the overall load succeeded.
                if (dfcResult1 != DFCResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Liste IDCards konnte im Terminal nicht erstellt werden.",
                        DeviceID, ProtocolType, dfcResult1.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }

                // The account-list failure is only reported when an account list was supposed to
                // be sent.
                if (dfcResult2 != DFCResult.Ok && accountNothingTodo == false)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendAccountInfo"),
                        "Liste InfoSelectList konnte im Terminal nicht erstellt werden.",
                        DeviceID, ProtocolType, dfcResult2.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }

                // Ok here means LoadList succeeded for at least one staged list.
                if (retVal == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Laden mindestens einer Liste aus der DLL ins Gerät erfolgreich.",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Laden der Listen aus der DLL ins Gerät fehlgeschlagen. "
                        + "LastError: " + lastErrorMessage,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSSetToDeviceResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendIDCards"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        //Erstellt eine Liste in der DLL und lädt sie ins Terminal
        //listNum Nummer der Liste lt. DFC
        //buffer zu uebertragender Datenpuffer
        //lineCount Anzahl der zu uebertragenden Datensaetze
        //rückgabe: true ok; false Fehler
        private TSSetToDeviceResult Send1List(int listNum, string buffer, int lineCount)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            DFCResult innerDfcResult = DFCResult.Error;

            int attempt = (int)1;
            inBuffer = "";

            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "Send1List",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                // Retries the clear, stage and load sequence as a whole, at most maxAttempts
                // times.
                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // Clears the DLL's staging so only this list is loaded.
                        DFCDLL.ClearList(channelNo);

                        // Stages the buffer under listNum with lineCount lines.
                        innerDfcResult = DFCDLL.MakeList(channelNo, listNum, lineCount, buffer);

                        if (innerDfcResult == DFCResult.Ok)
                        {
                            // Loading only follows a successful stage; a failed stage goes
                            // directly to OnComError.
                            dfcResult = DFCDLL.LoadList(channelNo, deviceAdress, ref errorNo);

                            if (dfcResult == DFCResult.Ok)
                            {
                                retVal = TSSetToDeviceResult.Ok;
                            }
                            else
                            {
                                OnComError(errorNo[0]);
                            }
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendList"),
                            "Liste (Listnum=" + listNum.ToString() + ") senden.",
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendList"),
                            "Liste (Listnum=" + listNum.ToString() + ")  senden. "
                            + "LastError: " + lastErrorMessage,
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSSetToDeviceResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendList"),
                    "Listnum=" + listNum.ToString() + "; " + ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        //Erstellt eine Liste in der DFCDLL
        private TSSetToDeviceResult MakeList(int listNum, string buffer, int lineCount)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;
            // Cleared before staging; the list itself travels in buffer.
            inBuffer = "";

            bool wasConnected = true;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                TSEnvironment.ResMgr.GetString("sDebug"),
                "MakeList",
                DeviceID, ProtocolType);

                // Overwrites the initial true with the real state before any Connect, so only a
                // link opened here is closed.
                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // Only stages the list in the DLL; it reaches the terminal after LoadList.
                        dfcResult = DFCDLL.MakeList(channelNo, listNum, lineCount, buffer);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSSetToDeviceResult.Ok;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendBaseData"),
                            "Liste (Listnum=" + listNum.ToString() + ") in DFCDLL erstellen.",
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendBaseData"),
                        "Liste (Listnum=" + listNum.ToString() + ") nicht in DFCDLL erstellt. "
                        + "LastError: " + lastErrorMessage,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSSetToDeviceResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendBaseData"),
                    "Listnum=" + listNum.ToString() + "; " + ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        //Lädt die im Gerät befindlichen Listen ins Terminal und bindet sie ein
        private TSSetToDeviceResult LoadList()
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;
            inBuffer = "";
            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "LoadList",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // Transfers every list staged in the DLL since the last ClearList.
                        dfcResult = DFCDLL.LoadList(channelNo, deviceAdress, ref errorNo);

                        // The raw DLL result is logged after each attempt, before it is evaluated.
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sDebug"),
                            "nach LoadList.",
                            DeviceID, ProtocolType, dfcResult.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSSetToDeviceResult.Ok;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }

                    attempt++;
                }

                if (retVal == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendList"),
                            "Liste ins Terminal laden.",
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendList"),
                            "Liste ins Terminal laden. "
                            + "LastError: " + lastErrorMessage,
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSSetToDeviceResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendList"),
                    "Liste ins Terminal laden.; " + ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        //baut eine Liste aus einem Gerät Beschreibung auf
        //Es gibt 3 Moeglichkeiten:
        //einzelne Listenbeschreibung durch Listennummer spezifiziert.
        //einzelne Listenbeschreibung durch Listenname spezifiziert.
        //alle Listenbeschreibungen auf einmal.
        //Die Parameter sind dabei ueber Vorbelegungen realisiert.
        private TSGetTEResult LoadListDescription(int listNumToGet, DFCStructureNames? listNameToGet)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            // Cleared so the failure log shows only text from this call.
            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;
            bool wasConnected = false;

            // Number of list descriptions the DLL reports after loading them from the terminal.
            int listCount = 0;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                   TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                   "Listenbeschreibung lesen."
                   + "Listennummer = " + listNumToGet.ToString()
                   + (((listNameToGet!=null)?("; Name=" + listNameToGet.ToString()):"")),
                   DeviceID, ProtocolType);

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "LoadListDescription",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (this.connected == false)
                {
                    Connect();
                }

                // The retry loop checks dfcResult, which the per-record calls inside overwrite, so
                // a second attempt happens whenever the last DLL call of the first attempt
                // returned Error.
                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // Reads all list descriptions from the terminal into the DLL; the count
                        // and the single records are then read from the DLL by index.
                        dfcResult = DFCDLL.LoadListDescription(channelNo, deviceAdress, ref errorNo);

                        if (dfcResult == DFCResult.Ok)
                        {
                            // The count is read from the DLL without a device address.
                            listCount = DFCDLL.LoadListCount(channelNo);
                            // A terminal without list descriptions is not an error; ListDefs stays
                            // as it was and the result is Ok.
                            if (listCount < 1)
                            {
                                retVal = TSGetTEResult.Ok;
                                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                                    "Keine Listenbeschreibung im Terminal vorhanden. Listenanzahl=" + listCount.ToString(),
                                    DeviceID, ProtocolType, retVal.ToString(),
                                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                            }
                            else if (listNameToGet != null)
                            {
                                // Name mode, checked before the number: records are scanned in
                                // order and the first name match, ignoring case, is stored; with
                                // no match the result stays Error.
                                for (int cnt = 0; cnt < listCount; cnt++)
                                {
                                    // List names come back in a 20-byte buffer.
                                    byte[] listName = new byte[20];
                                    int[] fieldCount = { 0 };
                                    // Also returns the field count that
                                    // GetListFieldDefsToDatagrammer needs for the field loop.
                                    dfcResult = DFCDLL.LoadListDataRecord(channelNo, cnt, ref listName, ref fieldCount);
                                    
                                    if (dfcResult == DFCResult.Error)
                                    {
                                        OnComError("Listenbeschreibung für Listennummer=" + cnt.ToString() + " im Gerät nicht vorhanden. Zu Suchender Listenname=" + listNameToGet.ToString());
                                    }
                                    else
                                    {
                                        // Decoded with code page 28591 and stripped of NULs and
                                        // spaces before comparing.
                                        string ln = Encoding.GetEncoding(28591).GetString(listName).Replace("\0", "").Trim();
                                        if (ln.ToUpper().Equals(listNameToGet.ToString().ToUpper()))
                                        {
                                            ListStruct l = new ListStruct();
                                            l.ListType = TSStructureTypes.List;
                                            l.ListName = ln;
                                            l.ListPos = cnt;
                                            // The field layout is read at once, while the DLL
                                            // still holds the descriptions from this load.
                                            l.ListFields = GetListFieldDefsToDatagrammer(cnt, listName, fieldCount);

                                            // ListDefs is keyed by name, so a reloaded description
                                            // replaces the older one; list and event layouts share
                                            // this dictionary.
                                            if (datagrammer.ListDefs.ContainsKey(l.ListName))
                                            {
                                                datagrammer.ListDefs.Remove(l.ListName);
                                            }
                                            datagrammer.ListDefs.Add(l.ListName, l);
                                            retVal = TSGetTEResult.Ok;
                                            break;
                                        }
                                    }
                                }

                            }
                            else if (listNumToGet < 0)
                            {
                                // All mode: every record is stored, and retVal takes each record's
                                // outcome in turn, so the last record decides it; with five
                                // records and only the second failing, the result is Ok.
                                for (int cnt = 0; cnt < listCount; cnt++)
                                {
                                    byte[] listName = new byte[20];
                                    int[] fieldCount = { 0 };
                                    dfcResult = DFCDLL.LoadListDataRecord(channelNo, cnt, ref listName, ref fieldCount);
                                    if (dfcResult == DFCResult.Error)
                                    {
                                        OnComError("Listenbeschreibung für Listennummer=" + cnt.ToString() + " im Gerät nicht vorhanden.");
                                        // A failed record is left out of ListDefs, and OnComError
                                        // has already closed the link.
                                        retVal = TSGetTEResult.Error;
                                    }
                                    else
                                    {
                                        ListStruct l = new ListStruct();
                                        l.ListType = TSStructureTypes.List;
                                        l.ListName = Encoding.GetEncoding(28591).GetString(listName).Replace("\0", "").Trim();
                                        l.ListPos = cnt;
                                        l.ListFields = GetListFieldDefsToDatagrammer(cnt, listName, fieldCount);

                                        if (datagrammer.ListDefs.ContainsKey(l.ListName))
                                        {
                                            datagrammer.ListDefs.Remove(l.ListName);
                                        }
                                        datagrammer.ListDefs.Add(l.ListName, l);
                                        retVal = TSGetTEResult.Ok;
                                    }
                                }
                            }
                            else
                            {
                                // Number mode: only the record at listNumToGet is stored, with
                                // ListPos set to that number.
                                byte[] listName = new byte[20];
                                int[] fieldCount = { 0 };
                                dfcResult = DFCDLL.LoadListDataRecord(channelNo, listNumToGet, ref listName, ref fieldCount);
                                if (dfcResult == DFCResult.Error)
                                {
                                    OnComError("Listenbeschreibung im Gerät nicht vorhanden.");
                                }
                                else
                                {
                                    ListStruct l = new ListStruct();
                                    l.ListType = TSStructureTypes.List;
                                    l.ListName = Encoding.GetEncoding(28591).GetString(listName).Replace("\0", "").Trim();
                                    l.ListPos = listNumToGet;
                                    // The same number addresses the record and its fields.
                                    l.ListFields = GetListFieldDefsToDatagrammer(listNumToGet, listName, fieldCount);

                                    if (datagrammer.ListDefs.ContainsKey(l.ListName))
                                    {
                                        datagrammer.ListDefs.Remove(l.ListName);
                                    }
                                    datagrammer.ListDefs.Add(l.ListName, l);
                                    retVal = TSGetTEResult.Ok;
                                }
                            }
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                        "Listenbeschreibung erfolgreich gelesen.",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                        "Fehler beim Lesen der Listenbeschreibung. Antwort: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }

            }
            catch (Exception ex)
            {
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        //Parst ConnectionType um und setzt entsprechend channelNo
        private void ParseConnectionType()
        {
            // Reset first so a connection type with neither bit ends as None, which Connect
            // rejects.
            this.portType = DFCPortType.None;

            // IPSocket is tested first, so a value with both the IPSocket and the Serial bit
            // becomes IPSocket.
            if ((this.connectionType & (int)TSConnectionTypes.IPSocket) > 0)
            {
                this.portType = DFCPortType.IPSocket;
            }
            else if ((this.connectionType & (int)TSConnectionTypes.Serial) > 0)
            {
                this.portType = DFCPortType.Serial;
            }
            //DFCPortType entspricht direkt der Kanalnummer
            this.channelNo = (int)this.portType;

        }

        //nimmt DFC-Fehlermeldung ab und protokolliert ggf 
        private void OnComError(int errNo)
        {


            try
            {
                // connLastErr records when the last communication error happened.
                connLastErr = System.DateTime.Now;
                // Turns the DLL error number into text; this text is what later 'LastError' log
                // entries show.
                lastErrorMessage = DFCDLL.GetErrorText(channelNo, errNo);

                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sError"),
                    "LastErrorMessage()=" + lastErrorMessage,
                    DeviceID, ProtocolType);
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(),
                    DeviceID, ProtocolType);
            }
            finally
            {
                // Every reported error closes the link, so the caller's next attempt must
                // reconnect.
                DisConnect();
            }

        }

        /// <summary>
        /// Variant for errors found by this class rather than numbered by the DLL: the given text
        /// becomes lastErrorMessage, and the link is closed as well.
        /// </summary>
        private void OnComError(string errText)
        {
            try
            {
                connLastErr = System.DateTime.Now;
                lastErrorMessage = errText;

                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sError"),
                    "LastErrorMessage()=" + lastErrorMessage,
                    DeviceID, ProtocolType);
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(),
                    DeviceID, ProtocolType);
            }
            finally
            {
                DisConnect();
            }
        }

        /// <summary>
        /// Reads the field layout of one list from the DLL: fieldCount[0] fields, each with name,
        /// type and length, keyed by field index so the sorted dictionary iterates in record order.
        /// A field the DLL cannot supply is skipped, leaving a gap in the keys, and OnComError
        /// closes the link.
        /// </summary>
        private SortedDictionary<int, FieldStruct> GetListFieldDefsToDatagrammer(int listNumToGet, byte[] listName, int[] fieldCount)
        {
            DFCResult dfcResult = DFCResult.Error;
            long lastDebugTC = System.DateTime.Now.Ticks;
            TSGetTEResult retVal = TSGetTEResult.Error;

            SortedDictionary<int, FieldStruct> fs = new SortedDictionary<int, FieldStruct>();

            //  prüfen FeldBeschreibungnen vorhanden sind...
            if (fieldCount[0] < 1)
            {
                // A list without fields is logged as a message and gets an empty layout; it is not
                // an error.
                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                    "Keine Feldbeschreibungen vorhanden. ListenNum=" + listNumToGet.ToString(),
                    DeviceID, ProtocolType, retVal.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            else
            {
                // Field indices run from 0 to fieldCount[0] - 1.
                for (int fieldCnt2 = 0; fieldCnt2 < fieldCount[0]; fieldCnt2++)
                {
                    int[] fieldType = { 0 };
                    int[] fieldLen = { 0 };
                    byte[] listName2 = new byte[20];

                    // Each field returns its name in a 20-byte buffer and its type and length
                    // through one-element arrays.
                    dfcResult = DFCDLL.LoadListField(channelNo, listNumToGet, fieldCnt2, ref listName2, ref fieldType, ref fieldLen);
                    if (dfcResult == DFCResult.Error)
                    {
                        OnComError("Listenbeschreibung oder Feldnummer im Gerät nicht vorhanden.");
                    }
                    else
                    {
                        FieldStruct f = new FieldStruct();
                        // The field name is decoded with code page 28591 and stripped of NULs and
                        // spaces.
                        string ln2 = Encoding.GetEncoding(28591).GetString(listName2).Replace("\0", "").Trim();
                        f.FieldName = ln2;
                        f.FieldPos = fieldCnt2;
                        f.FieldLen = fieldLen[0];
                        f.FieldType = fieldType[0];
                        // The field index is used as the key, so FieldPos and the key always
                        // match.
                        fs.Add(fieldCnt2, f);
                    }
                }
            }
            return fs;
        }

        
        /// <summary>
        /// Loads one access-control list, staged earlier with EntranceMakeList, into the terminal.
        /// In silent mode failures neither go through OnComError nor change the terminal state.
        /// </summary>
        private TSSetToDeviceResult EntrancesLoadList(int listNo, bool silent)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;
            inBuffer = "";
            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "EntranceLoadList",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // Transfers the access-control list numbered listNo to the terminal.
                        dfcResult = DFCDLL.EntranceLoadList(channelNo, deviceAdress, listNo, ref errorNo);

                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sDebug"),
                            "nach EntranceLoadList.",
                            DeviceID, ProtocolType, dfcResult.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);

                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSSetToDeviceResult.Ok;
                        }
                        else if (silent == false)
                        {
                            // A silent failure keeps the link open and the next attempt can run at
                            // once.
                            OnComError(errorNo[0]);
                        }
                    }

                    attempt++;
                }

                if (retVal == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendList"),
                            "Zutrittsliste ins Terminal laden.",
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    TSLogCategories logCat = TSLogCategories.Device;
                    
                    if (silent == true)
                    {
                        logCat = logCat | TSLogCategories.Debug;
                    }
                    else
                    {
                        logCat = logCat | TSLogCategories.Error;
                    }
                    _SysEnv.DB.LogEvent(logCat ,
                            TSEnvironment.ResMgr.GetString("sSendList"),
                            "Zutrittsliste ins Terminal laden. "
                            + "LastError: " + lastErrorMessage,
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSSetToDeviceResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendList"),
                    "Zutrittsliste ins Terminal laden.; " + ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                // Silent calls leave the terminal state unchanged; the link opened here is still
                // closed above.
                if (!silent)
                {
                    SetTerminalState(retVal);
                    SaveTerminalState();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Stages one access-control list in the DLL under listNum; it reaches the terminal only
        /// after EntranceLoadList.
        /// </summary>
        private TSSetToDeviceResult EntrancesMakeList(int listNum, string buffer, int lineCount)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;
            inBuffer = "";

            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                TSEnvironment.ResMgr.GetString("sDebug"),
                "EntrancesMakeList",
                DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {
                        // Staging returns an error number, which OnComError turns into text on
                        // failure.
                        dfcResult = DFCDLL.EntranceMakeList(channelNo, listNum, lineCount, buffer, ref errorNo);
                        if (dfcResult == DFCResult.Ok)
                        {
                            retVal = TSSetToDeviceResult.Ok;
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                if (retVal == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sSendList"),
                            "Zutrittsliste (Listnum=" + listNum.ToString() + ") in DFCDLL erstellen.",
                            DeviceID, ProtocolType, retVal.ToString(),
                            (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendList"),
                        "Zutrittsliste (Listnum=" + listNum.ToString() + ") nicht in DFCDLL erstellt. "
                        + "LastError: " + lastErrorMessage,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSSetToDeviceResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendList"),
                    "Listnum=" + listNum.ToString() + "; " + ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;

        }

        /// <summary>
        /// Sends the card buffer as access-control list 1: clears the staged access lists, stages
        /// the buffer and loads it, retrying the whole sequence at most maxAttempts times.
        /// </summary>
        private TSSetToDeviceResult SendEntrancesIDCardList(string buffer, int lineCount)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            DFCResult dfcResult1 = DFCResult.Error;
            //Whitelist=0, Blacklist = 1 (doppelte Liste!)
            int attempt = (int)1;
            inBuffer = "";

            int ICDlistnum = 1;    //Identification (7...12\(Element),13(Kompletliste))

            bool wasConnected = false;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "SendEntrancesIDCardList",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {

                        // -1 is passed as the list index to clear, and the list is rebuilt from
                        // buffer on every attempt.
                        DFCDLL.EntranceClearList(channelNo, -1);

                        // Stages the card buffer with lineCount lines under the fixed list number.
                        dfcResult1 = DFCDLL.EntranceMakeList(channelNo, ICDlistnum, lineCount, buffer, ref errorNo);

                        if (dfcResult1 == DFCResult.Ok)
                        {

                            // Loading only follows a successful stage, and it uses the same list
                            // number.
                            dfcResult = DFCDLL.EntranceLoadList(channelNo, deviceAdress, ICDlistnum, ref errorNo);

                            if (dfcResult == DFCResult.Ok)
                            {
                                retVal = TSSetToDeviceResult.Ok;
                            }
                            else
                            {
                                OnComError(errorNo[0]);
                            }
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }
                    attempt++;
                }

                // A staging failure is logged at Debug level; the overall failure is logged below.
                if (dfcResult1 != DFCResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Zutrittsliste Identification konnte im Terminal nicht erstellt werden.",
                        DeviceID, ProtocolType, dfcResult1.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }

                if (retVal == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Laden mindestens einer Zutrittsliste aus der DLL ins Gerät erfolgreich.",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Laden der Zutrittsliste aus der DLL ins Gerät fehlgeschlagen. "
                        + "LastError: " + lastErrorMessage,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSSetToDeviceResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendIDCards"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                            "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                            DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        /// <summary>
        /// Splits a 'COMn:baud,parity,data,stop' string into comPort, baud, parity, dataBits and
        /// stopBits. For 'COM3:9600,n,8,1' the colon is at index 4, the text between index 3 and
        /// the colon gives comPort 3, and the rest yields 9600 baud, no parity, 8 data bits and 1
        /// stop bit.
        /// </summary>
        private void ParseSerialPortPara()
        {
            if (!String.IsNullOrEmpty(serialPortPara))
            {
                //serialPortPara ist in der Form: COMx:9600,n,8,1 !
                try
                {
                    // Position of the first colon, or -1 when there is none.
                    int firstIndex = serialPortPara.IndexOf(":");
                    // Without a colon IndexOf returns -1, so x is the whole string and the speed
                    // settings are still parsed, while comPort becomes 0.
                    string x = serialPortPara.Substring(firstIndex + 1);

                    if (firstIndex > 0)
                    {
                        // Expects exactly three characters before the port number, as in 'COM';
                        // 'COM12:...' gives 12.
                        this.comPort = Convert.ToInt32(serialPortPara.Substring(3, firstIndex - 3));
                    }
                    else
                    {
                        this.comPort = 0;
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                            TSEnvironment.ResMgr.GetString("sError"),
                            "COM-Port nicht am Beginn von serialPortPara" + serialPortPara + " gefunden.",
                            DeviceID, ProtocolType);
                    }

                    String separator = ",";
                    char[] charSeparators = separator.ToCharArray();
                    string[] spS = x.Split(charSeparators);
                    // The first part must be the baud rate; non-numeric text throws into the catch
                    // below.
                    this.baud = Convert.ToInt32(spS[0]);

                    // Only 'n', in any case, means no parity; every other letter sets parity to
                    // true.
                    if (spS[1].ToLower().Equals("n"))
                        this.parity = false;
                    else
                        this.parity = true;
                    // Fewer than four comma-separated parts make the index access throw; the catch
                    // logs it, and fields already set keep their new values.
                    this.dataBits = Convert.ToInt32(spS[2]);
                    this.stopBits = Convert.ToInt32(spS[3]);
                }
                catch (Exception ex)
                {
                    // Errors are logged here and not passed on, so GetDevicePara still succeeds
                    // with a malformed serial string.
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sException"),
                        "SerialPortPara=" + serialPortPara + "; " + ex.ToString(),
                        DeviceID, ProtocolType);
                }
            }

        }



        //Holt die Listenbeschreibung(alle Felddefinitionen....) des Datensatzes aus der DLL und "schreibt" ihn in datagrammer.Listdefs um.
        //listNumToGet bestimmt die Tabellennummer (fest definiert)
        //Rückgabe true ok; false Fehler
        private TSGetTEResult LoadDataDescription(int listNumToGet, string listNameToGet)
        {
            if (Disposed)
            {
                throw new Exception("DFCDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long lastDebugTC = System.DateTime.Now.Ticks;

            inBuffer = "";

            TSGetTEResult retVal = TSGetTEResult.Error;

            int[] errorNo = { 0 };

            DFCResult dfcResult = DFCResult.Error;
            int attempt = (int)1;
            bool wasConnected = false;

            // Number of event record layouts the DLL reports.
            int eventCount = 0;

            try
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "LoadDataDescription",
                    DeviceID, ProtocolType);

                wasConnected = this.connected;

                if (connected == false)
                {
                    Connect();
                }

                while (dfcResult == DFCResult.Error && attempt <= this.maxAttempts)
                {
                    if (this.Connected)
                    {

                        // Same flow as LoadListDescription, but for event record layouts, which
                        // are stored with ListType Event.
                        dfcResult = DFCDLL.LoadDataDescription(channelNo, deviceAdress, ref errorNo);

                        if (dfcResult == DFCResult.Ok)
                        {
                            // The count is read from the DLL after the load; below 1 is treated as
                            // 'no layouts', not as a failure.
                            eventCount = DFCDLL.LoadDataCount(channelNo);
                            // With no layouts the result is Ok and ListDefs keeps its current
                            // entries.
                            if (eventCount < 1)
                            {
                                retVal = TSGetTEResult.Ok;
                                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                                    "Keine Datensatzbeschreibung im Terminal vorhanden. Anzahl=" + eventCount.ToString(),
                                    DeviceID, ProtocolType, retVal.ToString(),
                                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                            }
                            else if (!string.IsNullOrEmpty(listNameToGet))
                            {
                                // Name mode, chosen when the name is not empty: the first name
                                // match, ignoring case, is stored; with no match the result stays
                                // Error.
                                for (int cnt = 0; cnt < eventCount; cnt++)
                                {
                                    byte[] listName = new byte[20];
                                    int[] fieldCount = { 0 };
                                    dfcResult = DFCDLL.LoadDataRecord(channelNo, cnt, ref listName, ref fieldCount);
                                    
                                    if (dfcResult == DFCResult.Error)
                                    {
                                        OnComError("Datensatzbeschreibung für Nummer=" + cnt.ToString() + " im Gerät nicht vorhanden. Zu Suchender Name=" + listNameToGet);
                                    }
                                    else
                                    {
                                        // The layout name is decoded with code page 28591 and
                                        // stripped of NULs and spaces before comparing.
                                        string evTele = Encoding.GetEncoding(28591).GetString(listName).Replace("\0", "").Trim();
                                        if (evTele.ToUpper().Equals(listNameToGet.ToUpper()))
                                        {
                                            ListStruct l = new ListStruct();
                                            l.ListType = TSStructureTypes.Event;
                                            l.ListName = evTele;
                                            l.ListPos = cnt;
                                            l.ListFields = GetDataFieldDefsToDatagrammer(cnt, listName, fieldCount);

                                            if (datagrammer.ListDefs.ContainsKey(l.ListName))
                                            {
                                                datagrammer.ListDefs.Remove(l.ListName);
                                            }
                                            datagrammer.ListDefs.Add(l.ListName, l);
                                            retVal = TSGetTEResult.Ok;
                                            break;
                                        }
                                    }
                                }

                            }
                            else if (listNumToGet < 0)
                            {
                                // All mode, used by GetAdditionalDataFromDevice: every record is
                                // stored, and the last record's outcome decides retVal.
                                for (int cnt = 0; cnt < eventCount; cnt++)
                                {
                                    byte[] listName = new byte[20];
                                    int[] fieldCount = { 0 };
                                    dfcResult = DFCDLL.LoadDataRecord(channelNo, cnt, ref listName, ref fieldCount);
                                    
                                    if (dfcResult == DFCResult.Error)
                                    {
                                        OnComError("Datensatzbeschreibung für Nummer=" + cnt.ToString() + " im Gerät nicht vorhanden.");
                                        retVal = TSGetTEResult.Error;
                                    }
                                    else
                                    {
                                        ListStruct l = new ListStruct();
                                        l.ListType = TSStructureTypes.Event;
                                        l.ListName = Encoding.GetEncoding(28591).GetString(listName).Replace("\0", "").Trim();
                                        l.ListPos = cnt;
                                        l.ListFields = GetDataFieldDefsToDatagrammer(cnt, listName, fieldCount);

                                        if (datagrammer.ListDefs.ContainsKey(l.ListName))
                                        {
                                            datagrammer.ListDefs.Remove(l.ListName);
                                        }
                                        datagrammer.ListDefs.Add(l.ListName, l);
                                        retVal = TSGetTEResult.Ok;
                                    }
                                }
                            }
                            else
                            {
                                // Number mode: only the layout at listNumToGet is read and stored.
                                byte[] listName = new byte[20];
                                int[] fieldCount = { 0 };
                                dfcResult = DFCDLL.LoadDataRecord(channelNo, listNumToGet, ref listName, ref fieldCount);
                                
                                if (dfcResult == DFCResult.Error)
                                {
                                    OnComError("Datensatzbeschreibung im Gerät nicht vorhanden.");
                                }
                                else
                                {
                                    ListStruct l = new ListStruct();
                                    l.ListType = TSStructureTypes.Event;
                                    l.ListName = Encoding.GetEncoding(28591).GetString(listName).Replace("\0", "").Trim();
                                    l.ListPos = listNumToGet;
                                    l.ListFields = GetDataFieldDefsToDatagrammer(listNumToGet, listName, fieldCount);

                                    if (datagrammer.ListDefs.ContainsKey(l.ListName))
                                    {
                                        datagrammer.ListDefs.Remove(l.ListName);
                                    }
                                    datagrammer.ListDefs.Add(l.ListName, l);
                                    retVal = TSGetTEResult.Ok;
                                }
                            }
                        }
                        else
                        {
                            OnComError(errorNo[0]);
                        }
                    }

                    attempt++;
                }

                if (retVal == TSGetTEResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                        "Datensatzbeschreibung lesen.",
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                        "Fehler beim Lesen der Datensatzbeschreibung. Antwort: " + InBuffer,
                        DeviceID, ProtocolType, retVal.ToString(),
                        (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
                }
            }
            catch (Exception ex)
            {
                retVal = TSGetTEResult.Error;
                DisConnect();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                    ex.ToString(),
                    DeviceID, ProtocolType, dfcResult.ToString(),
                    (System.DateTime.Now.Ticks - lastDebugTC) / TimeSpan.TicksPerMillisecond);
            }
            finally
            {
                if (!wasConnected)
                {
                    DisConnect();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                           TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                           "Verbindung schliessen, da sie von dieser Methode geöffnet wurde.",
                           DeviceID, ProtocolType);
                }

                SetTerminalState(retVal);
                SaveTerminalState();
            }
            return retVal;
        }

        /// <summary>
        /// Field-layout reader for event records, parallel to GetListFieldDefsToDatagrammer but
        /// using LoadDataField; fields that fail are skipped and the link is closed through
        /// OnComError.
        /// </summary>
        private SortedDictionary<int, FieldStruct> GetDataFieldDefsToDatagrammer(int listNumToGet, byte[] listName, int[] fieldCount)
        {
            DFCResult dfcResult = DFCResult.Error;
            long lastDebugTC = System.DateTime.Now.Ticks;
            SortedDictionary<int, FieldStruct> fs = new SortedDictionary<int, FieldStruct>();

            if (fieldCount[0] < 1)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sLoadListDesc"),
                    "Keine Feldbeschreibungen vorhanden. Num=" + listNumToGet.ToString(),
                    DeviceID, ProtocolType);
            }
            else
            {
                for (int fieldCnt2 = 0; fieldCnt2 < fieldCount[0]; fieldCnt2++)
                {
                    int[] fieldType = { 0 };
                    int[] fieldLen = { 0 };
                    byte[] listName2 = new byte[20];

                    // Each field's name, type and length come back through the same buffer shapes
                    // as for list fields.
                    dfcResult = DFCDLL.LoadDataField(channelNo, listNumToGet, fieldCnt2, ref listName2, ref fieldType, ref fieldLen);
                    if (dfcResult == DFCResult.Error)
                    {
                        OnComError("Datensatzbeschreibung oder Feldnummer im Gerät nicht vorhanden.");
                    }
                    else
                    {
                        FieldStruct f = new FieldStruct();
                        string ln2 = Encoding.GetEncoding(28591).GetString(listName2).Replace("\0", "").Trim();
                        f.FieldName = ln2;
                        f.FieldPos = fieldCnt2;
                        f.FieldLen = fieldLen[0];
                        f.FieldType = fieldType[0];
                        // Keyed by field index; LogTeAscii walks these fields in key order and
                        // adds each FieldLen to its byte offset.
                        fs.Add(fieldCnt2, f);
                    }
                }
            }
            // An empty dictionary means the layout has no fields or none could be read.
            return fs;
        }
        #endregion private methods
    }
    #endregion
}
