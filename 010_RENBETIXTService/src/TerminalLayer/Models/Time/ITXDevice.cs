/*
 * Drives one time-recording terminal through ITXDLL. The constructor loads the device row from the
 * database, derives the port type and reads the stored terminal state and firmware; Connect then
 * opens the link and resynchronises the clock when needed. Almost every exchange goes through
 * sendOrder, which clears inBuffer, passes a command code and a ref buffer to ITXDLL.SendeOrder,
 * reconnects after a -2 return and always pauses 50 ms. Most operations accept a reply only when
 * CheckReturnBuffer finds it echoes what was sent, then record the outcome with SetTerminalState
 * and SaveTerminalState. Base parameter groups are gathered once from a file or the database,
 * cached in baseDataFileContent, cut into telegrams by getParameterGroup and sent one by one
 * through SetDeviceData.
 */
using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using RENBETIX.TService.BusinessLayer.Service;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models.Time
{
    public class ITXDevice : TSTerminal
    {
        /// <summary>
        /// Link kind handed to ITXDLL.OpenKomm. ParseConnectionPara sets it from ConnectionType and
        /// ConnectionPara, and ConnectToDevice rewrites it from rtsMode on every connect for links
        /// other than sockets.
        /// </summary>
        private ITXPortType portType;

        /// <summary>
        /// DLL logging level passed to OpenKomm; GetDevicePara sets LogWithoutConsoleOutput when
        /// getDeviceLogMode returns 1, otherwise None.
        /// </summary>
        protected ITXLogMode logMode;

        #region protected properties
        /// <summary>
        /// Holds one character, which the array default makes '\0', so Trim(machWeg) strips NUL
        /// padding from DLL replies. Only the three-argument constructor fills it; with the
        /// parameterless one it stays null, and Trim(null) strips white space instead.
        /// </summary>
        protected char[] machWeg;
        /// <summary>
        /// Retry counter passed by ref into sendOrder. Each operation resets it to 1 before
        /// sending, so sendOrder reconnects at most twice after a -2 return (at counts 1 and 2) and
        /// gives up at 3.
        /// </summary>
        protected int wsaErrCount;
        /// <summary>
        /// Attempt count that sendOrder hands to ITXDLL.SendeOrder; ResetToDevice bypasses
        /// sendOrder and passes 2 directly.
        /// </summary>
        protected int maxAttempts = 1;
        /// <summary>
        /// Base reply timeout in milliseconds, set on the handle through ITXDLL.SetParameter.
        /// Slower operations multiply it (x2 for info, op mode and time, x3 for recall, x5 for
        /// delete) and set it back afterwards. The constructor replaces the 1500 default with
        /// ITXTimeOutMilliSeconds when that is not 0.
        /// </summary>
        protected int timeOut = 1500;
        /// <summary>
        /// Cache of the assembled base data text. Once it is non-empty,
        /// SendBaseDataToDevice(string) reuses it for the life of this object without rereading the
        /// file or the database.
        /// </summary>
        protected string baseDataFileContent = "";
        /// <summary>
        /// Telegram block size given to ITXDLL.SetTeleBlockSize after each connect. The constructor
        /// always overwrites the 240 default, and a value of 0 or below skips the call.
        /// </summary>
        protected int teleblockSize = 240;
        #endregion

        #region protected constants
        /// <summary>
        /// Marker for a line break inside base data. SendBaseDataToDevice replaces each CRLF with
        /// it, getParameterGroup splits on it and frames telegrams with it, and SetDeviceData
        /// removes it before sending.
        /// </summary>
        protected const string UMBRUCH = "°";
        /// <summary>
        /// Placeholder for firmware text that was not read or could not be parsed; while firmware
        /// equals it, GetOpModeFromDevice skips the K, T, S and U queries.
        /// </summary>
        protected const string unKnown = "unknown";

        /// <summary>
        /// Fourteen-digit timestamp layout used both to send the clock in SetTimeToDevice and to
        /// parse the first 14 characters of the terminal's T reply.
        /// </summary>
        protected static string datePattern = "yyyyMMddHHmmss";
        #endregion

        #region Constructors and destructors

        public ITXDevice()
        { }

        /// <summary>
        /// Builds a device ready to connect but opens no link. _DeviceData and the datagrammer must
        /// be created before GetDevicePara, which reads the parameters through _DeviceData;
        /// GetDevicePara then overrides the TCP/IP, socket and RTS defaults set just above. After
        /// GetTerminalState, the firmwareVersion text is turned into a Version. When that text is
        /// missing or lacks "V.", the result is an empty Version (0.0), which Connect treats as
        /// older than 2.8 after a failed sync.
        /// </summary>
        public ITXDevice(int deviceID, TSLogger logger, TSEnvironment sysenv)
        {
            machWeg = new char[1];
            this.DeviceID = deviceID;
            this._Logger = logger;
            this._SysEnv = sysenv;

            this.dllPath = "";
            this.OutBuffer = "";
            this.inBuffer = "";
            this.lastErrorMessage = "";
            this.deviceAdress = 9;
            this.connectionType = (int)TSConnectionMode.TCPIP;
            this.protocolType = TSTerminalProtocols.ITX.ToString();
            this.portType = ITXPortType.IPSocket;
            this.rtsMode = TSRtsMode.RtsOff;

            _DeviceData = new ITXDeviceData(_Logger, _SysEnv, DeviceID);
            this.datagrammer = new ITXDatagrammer(_DeviceData);

            this.GetDevicePara();
            this.connectionHandle = -1;  // kein gültiger ConnectionHandle
            this.modemConnectString = "";
            this.isLicensed = true;       // Eine unterlizenzierte ITXSoftware kann nie angeschlossen sein.

            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "ITXDevice Constructor", DeviceID, ProtocolType);
            this.UpdEffectMode = TSUpdateEffectModes.AccountInfo;	// nach jedem FirmwareRead den Kontoauszug senden

            /* Bei sehr starken Problemen mit einigen ITX-Terminals können die Timeout-Zeiten verkürzt werden. */
            if (_SysEnv.ITXTimeOutMilliSeconds != 0)
            {
                this.timeOut = _SysEnv.ITXTimeOutMilliSeconds;
            }

            // Unlike the timeout, this is taken unconditionally, so a value of 0 or below in the
            // environment disables SetTeleBlockSize in ConnectToDevice.
            this.teleblockSize = _SysEnv.ITXTeleblockSize;
            this.GetTerminalState();
            if (!String.IsNullOrEmpty(this.firmwareVersion))
            {
                // this.firmwareVersion = "LBN V.3.00"; oder "V.3.00" oder "V. 3.* ..."
                int i = this.firmwareVersion.IndexOf("V.");
                // Text without "V." is logged as malformed and never reaches
                // TSTerminal.ConvertFirmwareVersion.
                if (i < 0)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "ITXDevice Constructor. Firmware-Version besitzt ein falsches Format. Gefunden=" + this.firmwareVersion, DeviceID, ProtocolType);
                    this.firmware = new Version();
                }
                else
                {
                    this.firmware = TSTerminal.ConvertFirmwareVersion(firmwareVersion);
                }
            }
            else
            {
                this.firmware = new Version();
            }
        }
        #endregion

        #region DLL-Aufrufe und Wrapperfunktionen
        /// <summary>
        /// Opens the link, then runs a sync when the rule below calls for one. A failed sync always
        /// leads to a reconnect; for firmware below 2.8 the booking count is also fetched as a
        /// diagnosis, and when that fails too the terminal is cut off. On final failure the DLL
        /// error text and the error time are stored. On success, the serial number is refreshed
        /// once the last full op-mode read is an hour old.
        /// </summary>
        public override void Connect()
        {
            if (Disposed)
            {
                throw new System.Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = DateTime.Now.Ticks;
            // maxVersuch is 1, so the loop makes a single ConnectToDevice attempt and is skipped
            // entirely when a link is already open.
            int aktVersuch = 0, maxVersuch = 1;
            string logMess = "";

            //Verbindung aufbauen
            while (!this.connected && aktVersuch < maxVersuch)
            {
                aktVersuch++;
                this.ConnectToDevice(startzeit, out logMess);

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "nach OpenKomm. Versuch=" + aktVersuch.ToString()+"; "+ logMess, DeviceID, ProtocolType, null, (DateTime.Now.Ticks - startzeit) / 10000);
            }

            string cmess = "ITXPortType." + this.portType.ToString() +
                "; DeviceAdress=" + this.deviceAdress.ToString() +
                "; " + logMess +
                "; ITXLogMode." + this.logMode.ToString() +
                "; Connected=" + this.connected.ToString() +
                "; ConnectionHandle=" + this.connectionHandle.ToString() +
                "; MaxAttempts=" + this.maxAttempts.ToString();

            if (connected)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionOpened"), cmess, DeviceID, ProtocolType, null, (System.DateTime.Now.Ticks- startzeit) / 10000);

                /* Synchronisieren, wenn
                 *  - Connection-Quality unter 75%
                 * ODER
                 *  - DeviceType enthält "WLAN"
                 * ODER
                 *  - es die letzte Syncronisation länger als 1/2 Stunde zurückliegt 
                 * 
                 */
                TSSetToDeviceResult isSynchronized;
                // Age of the last good sync. For example, with ConnQoSPercent 90, a device type
                // without "WLAN" and SyncLastOk 45 minutes ago, TotalMinutes is 45 and
                // SetSynchronisation runs; at 20 minutes the sync is skipped and counted as Ok.
                var syncOffset = new TimeSpan(DateTime.Now.Ticks - SyncLastOk.Ticks);
                if (this.ConnQoSPercent < 75 || this.DeviceType.Contains("WLAN") || syncOffset.TotalMinutes >= 30)
                {
                    isSynchronized = SetSynchronisation();
                }
                else
                {
                    isSynchronized = TSSetToDeviceResult.Ok;
                }

                if (isSynchronized == TSSetToDeviceResult.Error)
                {
                    // Firmware below 2.8 takes the diagnostic path; this includes the empty
                    // Version the constructor assigns for unreadable firmware. Newer firmware only
                    // reconnects.
                    if (this.firmware < new Version(2, 8))
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalSync"), "Sync fehlgeschlagen. Hole Buchungsanzahl zur Diagnose. FirmwareVersion="+this.firmwareVersion, DeviceID, ProtocolType, isSynchronized.ToString(), (System.DateTime.Now.Ticks - startzeit) / 10000);
                        DisConnect();
                        this.SleepMilliSeconds(250);
                        this.ConnectToDevice(startzeit, out logMess);

                        if (this.connected)
                        {
                            // A terminal that cannot report its booking count on a fresh link is
                            // cut off: the link is closed, the quality and state counters are
                            // zeroed and the state is saved. Because DisConnect clears connected,
                            // the block below also records this as a connection failure.
                            TSGetTEResult l_Result = this.GetCountBookings();
                            if (l_Result != TSGetTEResult.Ok)
                            {
                                #region 
                                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sBadTerminalError"), 
                                    "Terminal antwort vermutlich auf falsches Telegramm. Bitten setzen Sie sich mit dem Hersteller in Verbindung.", 
                                    DeviceID, ProtocolType, l_Result.ToString(), (System.DateTime.Now.Ticks - startzeit) / 10000);

                                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sBadTerminalError"), 
                                    "Mit diesem Terminal wird aus Sicherheitsgründen nicht weiter kommuniziert!!! Verbindung wird unterbrochen", 
                                    DeviceID, ProtocolType, l_Result.ToString(), (System.DateTime.Now.Ticks - startzeit) / 10000); 
                                #endregion

                                DisConnect();
                                SetTerminalState(TSSetToDeviceResult.Error);
                                this.lastErrorMessage = "TService: Terminal hat vermutlich mit falschem Telegramm geantwortet. Kontaktieren Sie den Hersteller.";
                                this.connQoSPercent = 0;
                                this.connStates = 0;
                                this.SaveTerminalState();
                            }
                            else
                            {
                                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Buchungsanzahl holen erfolgreich. Alles ist gut.", DeviceID, ProtocolType, l_Result.ToString(), (System.DateTime.Now.Ticks - startzeit) / 10000);
                            }
                        }
                    }
                    else
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionOpened"),"Verbindung muss nach Sync-Fehler geschlossen werden und wird anschließend neu geöffnet.", DeviceID, ProtocolType, isSynchronized.ToString(), (System.DateTime.Now.Ticks - startzeit) / 10000);
                        // The result of this reconnect is not checked here; if it fails, connected
                        // stays false and the block below records the error.
                        this.DisConnect();
                        this.SleepMilliSeconds(250);
                        this.ConnectToDevice(startzeit, out logMess);
                    }
                }
            }

            // Reached both when no link could be opened and when the diagnostic path closed it.
            // connLastErr set here feeds the wait rule in ConnectToDevice.
            if (!connected)
            {
                this.lastErrorMessage = ITXDLL.GetLastErrorMessage();
                this.connLastErr = DateTime.Now;
                this.SetTerminalState(TSSetToDeviceResult.Error);

                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionNotOpened"), "GetLastErrorMessage()=" + this.lastErrorMessage + "; " + cmess, DeviceID, ProtocolType, null, (System.DateTime.Now.Ticks - startzeit) / 10000);
                this.SaveTerminalState();
            }
            else
            {
                // Asks for GetSerialNumber alone, which does not update lastGetOpModeOk, so this
                // refresh repeats on every Connect until a broader op-mode read succeeds.
                if (lastGetOpModeOk <= DateTime.Now.AddHours(-1))
                {
                    GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetSerialNumber);
                }
            }
        }

        /// <summary>
        /// Opens the DLL link for the configured port and, on success, applies the base timeout and
        /// the telegram block size. It only ever sets connected to true, so a retry must go through
        /// DisConnect first. Connect calls it, and so does sendOrder when it reconnects after a -2.
        /// </summary>
        private void ConnectToDevice(long startzeit, out string logMess)
        {
            ITXDLL.SetLogDirectory(TSEnvironment.LogDirPath + @"\LOGDevice\ITX\");
            logMess = "";
            //verbinden
            if (portType == ITXPortType.IPSocket)
            {
                logMess = " Port:IPAdress="+ ipPort.ToString()+":"+ipAdress;
                if (_SysEnv.itxdllVersion != null)
                {
                    if (_SysEnv.itxdllVersion.CompareTo(new Version(2, 0, 12, 37)) >= 0)
                    {
                        ITXDLL.SetPing(_SysEnv.ITXPingType);
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "SetPing - "+ _SysEnv.ITXPingType.ToString(), DeviceID, ProtocolType, null, (System.DateTime.Now.Ticks - startzeit) / 10000);
                    }
                }
                // Port and host are joined as port:host, the reverse of how GetDevicePara splits
                // the stored IPAdress.
                this.connectionHandle = ITXDLL.OpenKomm(ipPort.ToString()+":"+this.ipAdress, ITXPortType.IPSocket, this.logMode);
                // For a socket, only a return value of 1 from OpenKomm counts as an open link; any
                // other value is a failure and is followed by a pause.
                if (this.connectionHandle == 1)
                {
                    this.connected = true;
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionNotOpened"), "LastError="+ITXDLL.GetLastErrorMessage()+"; "+ logMess, DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString(), (System.DateTime.Now.Ticks - startzeit) / 10000);
                    // The pause is 1500 ms when both the last good and the last failed connection
                    // are more than 30 minutes old; otherwise it is 500 ms.
                    if (connLastOk < DateTime.Now.AddMinutes(-30) && connLastErr < DateTime.Now.AddMinutes(-30))
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Letzter Verbindungsversuch liegt länger als 30 zurück. Warte auf erneuten Verbinungsversuch...", DeviceID, ProtocolType, null, (DateTime.Now.Ticks - startzeit) / 10000);
                        SleepMilliSeconds(1500);
                    }
                    else
                    {
                        SleepMilliSeconds(500);
                    }
                }
            }

            // A separate if rather than an else, so it runs for every port type other than a
            // socket.
            if (portType != ITXPortType.IPSocket)
            {
                logMess = " SerialPortPara=" + serialPortPara;
                // portType is rewritten from rtsMode here, so a SerialModem type chosen by
                // ParseConnectionPara becomes Serial or Serial232 before OpenKomm.
                if (this.rtsMode == TSRtsMode.RtsOff)
                {
                    portType = ITXPortType.Serial232;
                }
                else
                {
                    portType = ITXPortType.Serial;
                }

                this.connectionHandle = ITXDLL.OpenKomm(this.serialPortPara, this.portType, this.logMode);
                // Serial links count as open only when OpenKomm returns 2.
                if (this.connectionHandle == 2)
                {
                    this.connected = true;
                }
                else
                {
                    SleepMilliSeconds(500);
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionNotOpened"), " LastError=" + ITXDLL.GetLastErrorMessage() + "; " + logMess, DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString(), (System.DateTime.Now.Ticks - startzeit) / 10000);
                }
            }

            if (this.connected)
            {
                // Applies the base timeout to the new handle, because the per-operation
                // multipliers change it on the handle.
                ITXDLL.SetParameter(this.connectionHandle, timeOut);

                try
                {
                    if (_SysEnv.itxdllVersion != null)
                    {
                        if (_SysEnv.itxdllVersion.CompareTo(new Version(2, 0, 0, 0)) >= 0)
                        {
                            if (this.teleblockSize > 0)
                            {
                                int returnCode = ITXDLL.SetTeleBlockSize(this.teleblockSize);
                                if (returnCode != 0)
                                {
                                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "SetTeleBlockSize - "+ this.teleblockSize.ToString(), DeviceID, ProtocolType);
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),"SetTeleBlockSize: " + exc.ToString(), DeviceID, ProtocolType);
                }
            }
        }
        /// <summary>
        /// Closes the DLL link only when one is open, then always resets the handle to 0 and
        /// connected to false, so repeated calls do no harm. The 50 ms pause follows the close, and
        /// the log entry is written only when a link was actually closed.
        /// </summary>
        public override void DisConnect()
        {
            int oldConnectionHandle = connectionHandle;
            bool oldConnected = this.connected;

            if (this.connected)
            {
                ITXDLL.CloseKommunikation(this.connectionHandle);
                this.SleepMilliSeconds();
            }
            this.connectionHandle = 0;
            this.connected = false;
            string cmess = "ITXPortType." + this.portType.ToString() +
                "; DeviceAdress=" + this.deviceAdress.ToString() +
                "; geschlossenes ConnectionHandle=" + oldConnectionHandle.ToString() +
    " ;Connected=" + this.connected.ToString();
            if (oldConnected)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sConnectionClosed"), cmess, DeviceID, ProtocolType);
            }
        }
        #endregion

        #region I/O functions

        /// <summary>
        /// Reads one booking with CMD_VREC into inBuffer, after cutting the reply at its first NUL.
        /// Return code 0 gives Ok. Code 1 gives Eof when the reply is empty or white space, but Ok
        /// when it still carries data. Any other code gives Error, with the DLL error text in
        /// inBuffer.
        /// </summary>
        protected override TSGetTEResult Get1TE()
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = DateTime.Now.Ticks;
            TSGetTEResult result = TSGetTEResult.Error;
            string tmpStrg = "";
            this.wsaErrCount = 1;

            int returnCode = this.sendOrder(ITXCmd.CMD_VREC, ref tmpStrg, this.maxAttempts, ref this.wsaErrCount);

            // Das RS232-User-Interface Timeout von der ITX-DLL, hat im Fehlerfall einen großen Leerstring bekommen
            // Hier jetzt Strings, getrennt durch \0, abgeschnitten
            int stringIndex = tmpStrg.IndexOf("\0");
            if (stringIndex != -1)
            {
                tmpStrg = tmpStrg.Substring(0, stringIndex);
            }

            switch (returnCode)
            {
                case 0:
                    {
                        inBuffer = tmpStrg;
                        result = TSGetTEResult.Ok;
                        break;
                    }
                // Code 1 with data attached is still kept as a booking, but it is logged in the
                // error category so the case shows up.
                case 1:
                    {
                        if (!String.IsNullOrWhiteSpace(tmpStrg))
                        {
                            inBuffer = tmpStrg;

                            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "Daten empfangen. Empfangsbuffer=" + tmpStrg, DeviceID, ProtocolType, result.ToString(), 0);
                            result = TSGetTEResult.Ok;
                        }
                        else
                        {
                            result = TSGetTEResult.Eof;
                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "EOF.", DeviceID, ProtocolType, result.ToString(), 0);
                        }
                    }
                    break;
                default:
                    {
                        inBuffer = this.GetLastErrorMessage();
                        result = TSGetTEResult.Error;
                    }
                    break;
            }

            if (result == TSGetTEResult.Error)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), "Kommando=" + ITXCmd.CMD_VREC.ToString() + "; Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), "Kommando=" + ITXCmd.CMD_VREC.ToString() + "; Buchung gelesen="+inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }

            return result;
        }

        /// <summary>
        /// Wraps ITXDLL.GetLastErrorMessage so an exception from the DLL becomes the text
        /// "Unbekannte Exception" instead of propagating. Only Get1TE uses it; the other methods
        /// call the DLL directly.
        /// </summary>
        protected virtual string GetLastErrorMessage()
        {
            String result = String.Empty;

            try
            {
                result = ITXDLL.GetLastErrorMessage();
            }
            catch
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), "unbekannter Ausnahmefehler", DeviceID, ProtocolType);
                result = "Unbekannte Exception";
            }

            return result;
        }

        public override TSSetToDeviceResult GetDeviceState()
        {
            /* Wird im Moment nicht verwendet, da Getinfo V dasselbe und mehr macht.
             * Ist als Dummyfunktion nur auf der Basisklasse vorhanden...
             */
            return TSSetToDeviceResult.Ok;
        }

        /// <summary>
        /// Sends CMD_VREC_UNDELETE with an empty buffer and a tripled timeout. Because
        /// CheckReturnBuffer compares the reply with String.Empty, only an empty reply after NUL
        /// trimming counts as success. Any other reply, or a non-zero return code, gives Error. The
        /// base timeout is restored before logging.
        /// </summary>
        public override TSSetToDeviceResult RecallTEFromDevice()
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = DateTime.Now.Ticks;
            int returnCode = -100;
            var result = TSSetToDeviceResult.Error;
            string tmpStrg = "";
            this.wsaErrCount = 1;

            ITXDLL.SetParameter(this.connectionHandle, this.timeOut * 3);
            returnCode = this.sendOrder(ITXCmd.CMD_VREC_UNDELETE, ref tmpStrg, this.maxAttempts, ref this.wsaErrCount);

            switch (returnCode)
            {
                case 0:
                    {
                        result = this.CheckReturnBuffer(tmpStrg, String.Empty);
                    }
                    break;
                case -1:
                case 2:
                default:
                    {
                        inBuffer = ITXDLL.GetLastErrorMessage();
                        result = TSSetToDeviceResult.Error;
                    }
                    break;
            }

            SetTerminalState(result);
            ITXDLL.SetParameter(this.connectionHandle, this.timeOut);

            if (result == TSSetToDeviceResult.Error)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "TE wiederherstellen. Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }

            return result;
        }

        /// <summary>
        /// Sends CMD_VREC_DELETE with five times the base timeout, and an empty reply means
        /// success. If the reply carries data, the result stays Error. The data is still parsed as
        /// a booking and handed to SaveTE2DB in a finally block, flagged when parsing threw, so
        /// nothing the terminal returned is dropped. The terminal state is set and saved on every
        /// path.
        /// </summary>
        public override TSSetToDeviceResult DeleteTEFromDevice()
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = DateTime.Now.Ticks;
            int returnCode = -100;
            var result = TSSetToDeviceResult.Error;
            string tmpStrg = "";
            this.wsaErrCount = 1;

            ITXDLL.SetParameter(this.connectionHandle, this.timeOut * 5);
            returnCode = this.sendOrder(ITXCmd.CMD_VREC_DELETE, ref tmpStrg, this.maxAttempts, ref this.wsaErrCount);

            switch (returnCode)
            {
                case 0:
                    {
                        #region
                        // With String.Empty as the expected echo, any returned data sends the
                        // method down the parse-and-save path below.
                        result = this.CheckReturnBuffer(tmpStrg, String.Empty);

                        if (result == TSSetToDeviceResult.Error)
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDeleteTE"), "In Antwort wurden Daten gefunden: " + tmpStrg, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);

                            bool isException = false;
                            try
                            {
                                base.datagrammer.TEClear();
                                inBuffer = tmpStrg;
                                datagrammer.ParseTE(inBuffer, null, null);
                            }
                            catch (Exception e)
                            {
                                 _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDeleteTE"), "Parsversuch fehlgeschlagen. Telegrammdaten kein gültiges TE. " + e.ToString(), DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                                isException = true;
                            }
                            finally
                            {
                                // SaveTE2DB receives the raw buffer and a default TEStruct;
                                // isException records whether the parse above threw.
                                SaveTE2DB(isException, inBuffer, default(TSDatagrammer.TEStruct), this.IsLicensed);
                            }
                        }
                        #endregion
                    }
                    break;
                case -1:
                case 2:
                default:
                    {
                        inBuffer = ITXDLL.GetLastErrorMessage();
                        result = TSSetToDeviceResult.Error;
                    }
                    break;
            }

            // State is saved and the base timeout restored whatever the outcome, so the next
            // command starts from the normal timeout.
            SetTerminalState(result);
            SaveTerminalState();
            ITXDLL.SetParameter(this.connectionHandle, this.timeOut);
            if (result == TSSetToDeviceResult.Error)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDeleteTE"), "Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDeleteTE"), "Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }

            return result;
        }

        /// <summary>
        /// Runs after a booking has been parsed and checks its card code for the terminal's own
        /// marker entries. "Term boot" updates lastTermBoot, and "RAM Init" updates lastRamInit.
        /// Each takes the booking time, or the current time when the booking time equals the fixed
        /// DateTime checked below. RAM Init also queues a SetHardwareDefToDevice job for this
        /// device. Exceptions are logged and swallowed, so a marker check never interrupts reading.
        /// </summary>
        protected override void PostGet1Te()
        {
            // Teste, ob der letzte Term-Reset oder RAM-Init stattgefunden hat.
            try
            {
                if (!string.IsNullOrWhiteSpace(datagrammer.TE.TECardCode))
                {
                    // PrimaerStand wird vom Terminal bei Term-Reset eingefügt
                    if (datagrammer.TE.TECardCode.Equals("Term boot",StringComparison.OrdinalIgnoreCase))
                    {
                        // Weil das Terminal mehrmals die Buchung ausliest, wird die interne Zeit aus der ersten TE geholt.
                        if (!datagrammer.TE.TEventTime.Equals(new DateTime(2000, 1, 1)))
                        {
                            this.lastTermBoot = datagrammer.TE.TEventTime;
                        }
                        else
                        {
                            // falls die Zeit nicht decodiert werden konnte
                            this.lastTermBoot = DateTime.Now;
                        }
                    }

                    // Kaltdatenstand wird vom Terminal bei RAM-Init eingefügt
                    if (datagrammer.TE.TECardCode.Equals("RAM Init", StringComparison.OrdinalIgnoreCase))
                    {
                        // Weil das Terminal mehrmals die Buchung ausliest, wird die interne Zeit aus der ersten TE geholt.
                        if (!datagrammer.TE.TEventTime.Equals(new DateTime(2000, 1, 1)))
                        {
                            this.lastRamInit = datagrammer.TE.TEventTime;
                        }
                        else
                        {
                            this.lastRamInit = DateTime.Now;
                        }

                        // Queues the job through TSCurrentJobMaker.Insert with a new ID from
                        // nextLongID and a start time of now. The parameter string names this
                        // device and the action value 11, and the affected row count is only
                        // logged.
                        TSCurrentJobMaker subtask = new TSCurrentJobMaker(_Logger, _SysEnv);
                        int affRows = subtask.Insert(_SysEnv.nextLongID, TSSchedulerJobs.SetHardwareDefToDevice.ToString(), "DeviceID=" + this.DeviceID.ToString() + "; SetHardwareDefToDeviceActions=11;", 99, 3600, DateTime.Now);

                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "SetHardwareDefToDevice nach RAM-Init. AffectedRows=" + affRows.ToString(), DeviceID, ProtocolType);
                    }
                }
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), ex.ToString(), this.DeviceID, this.ProtocolType);
            }
        }

        /// <summary>
        /// Sends one ID-card balance telegram with CMD_SALDO_ID, which the terminal must echo.
        /// CheckReturnBuffer compares the reply, with NULs trimmed and case ignored, against the
        /// sent text without ° markers. On Error, connLastErr is set to now and lastErrorMessage to
        /// inBuffer, which then holds either the mismatching reply or the DLL error text.
        /// </summary>
        protected override TSSetToDeviceResult Send1IDCard(string buffer)
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = DateTime.Now.Ticks;
            int returnCode = -100;
            var result = TSSetToDeviceResult.Error;
            string tmpStrg = buffer;
            // Copy of the sent text, needed because sendOrder replaces tmpStrg with the reply
            // through its ref parameter.
            string bufBeforeDLLCall = tmpStrg;
            this.wsaErrCount = 1;

            returnCode = this.sendOrder(ITXCmd.CMD_SALDO_ID, ref tmpStrg, this.maxAttempts, ref this.wsaErrCount);

            switch (returnCode)
            {
                case 0:
                    {
                        result = this.CheckReturnBuffer(tmpStrg, bufBeforeDLLCall);
                    }
                    break;
                case -1:
                case 2:
                default:
                    {
                        inBuffer = ITXDLL.GetLastErrorMessage();

                        result = TSSetToDeviceResult.Error;
                    }
                    break;
            }

            if (result == TSSetToDeviceResult.Error)
            {
                this.connLastErr = DateTime.Now;
                this.lastErrorMessage = this.inBuffer;
            }

            if (result == TSSetToDeviceResult.Error)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "SendeBuffer: " + bufBeforeDLLCall + "; Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendIDCards"), "Karten senden=" + (bufBeforeDLLCall), DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }

            SaveTerminalState();

            return result;
        }
        /// <summary>
        /// Always logs and returns Error without touching the terminal; as the Obsolete attribute
        /// says, SetToDevice is to be used instead.
        /// </summary>
        [Obsolete("SetToDevice verwenden")]
        public override TSSetToDeviceResult SetHardwareDefToDevice(TSSetHardwareDefToDeviceActions actions)
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "SetHardwareDefToDevice darf nicht mehr für SubTasks benutzt werden.", DeviceID, ProtocolType, TSSetToDeviceResult.Error.ToString(), 0);

            return TSSetToDeviceResult.Error;
        }

        /// <summary>
        /// Carries out the action bits in a fixed order: reset, copy base parameters, set time.
        /// Each step that runs overwrites result, so the return value reflects only the last step,
        /// and it stays Error when no handled bit is set. ParameterGroups is read from dataToSend
        /// as a key=value entry. The terminal state is saved at the end in every case.
        /// </summary>
        public override TSSetToDeviceResult SetToDevice(int action, string dataToSend)
        {
            if (Disposed)
            {
                throw new System.Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = DateTime.Now.Ticks;
            var result = TSSetToDeviceResult.Error;
            
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "SetToDevice: Action=" + action.ToString() + "; dataToSend=" + dataToSend, DeviceID, ProtocolType);
            
            PreSetToDevice(action, dataToSend);

            if ((action & ((int)TSSetHardwareDefToDeviceActions.ResetTerminal)) > 0)
            {
                // Any result other than Eof skips the reset and leaves result unchanged; this
                // includes Ok from a read that found bookings.
                TSGetTEResult subtaskResult = this.GetTE2DB(true);
                if (subtaskResult == TSGetTEResult.Eof)
                {
                    // Wenn keine Buchung ausgelesen werden konnte, dann kann das Terminal resettet werden.
                    result = ResetToDevice();
                    SetTerminalState(result);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"), "Reset nicht ausgeführt. Terminal enthält noch Buchungen.", DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                }
            }

            if ((action & ((int)TSSetHardwareDefToDeviceActions.CopyHardwareParaToTerminal)) > 0)
            {
                String parameterGroups = TSEnvironment.GetKeyValue("ParameterGroups", dataToSend);
                // Group i needs the current firmware, which the database path of
                // SendBaseDataToDevice passes to datagrammer.BuildDeviceData through
                // firmwareVersion. The op-mode result itself is ignored.
                if (parameterGroups.IndexOf("i") != -1)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Parametergroups=" + parameterGroups + "; Parameter i gefunden, ermittle Firmware", DeviceID, ProtocolType);
                    TSSetToDeviceResult opModeResult = this.GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetFirmwareVersion);
                }

                result = SendBaseDataToDevice(parameterGroups);

                SetTerminalState(result);
            }

            if ((action & ((int)TSSetHardwareDefToDeviceActions.SetTime)) > 0)
            {
                result = this.SetTimeToDevice();
                SetTerminalState(result);
            }
            // HWDefLastCompleteOk is set only when the copy was requested and the final result is
            // Ok. When SetTime is also set, that final result comes from the time step.
            if (result == TSSetToDeviceResult.Ok && (action & ((int)TSSetHardwareDefToDeviceActions.CopyHardwareParaToTerminal)) > 0)
            {
                this.HWDefLastCompleteOk = System.DateTime.Now;
            }

            SaveTerminalState();

            return result;
        }


        /// <summary>
        /// Requests every op-mode item. Because this combination is not one of the single flags
        /// excluded later, it also updates opMode and lastGetOpModeOk.
        /// </summary>
        public override TSSetToDeviceResult GetOpModeFromDevice()
        {
            return GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetConnectState| TSGetOPModeFromDeviceActions.GetTECount | TSGetOPModeFromDeviceActions.GetIDCardCount | TSGetOPModeFromDeviceActions.GetSerialNumber |
                TSGetOPModeFromDeviceActions.GetFirmwareVersion | TSGetOPModeFromDeviceActions.GetTime | TSGetOPModeFromDeviceActions.GetControllerType);
        }

        /// <summary>
        /// Reads status items from the terminal and merges them into opMode as key=value pairs.
        /// When no link is open it connects first and disconnects at the end, and it doubles the
        /// timeout in between. Each step overwrites result while errCount counts every failure, so
        /// an earlier failure is not hidden by a later success. With errCount above 0, an Ok result
        /// becomes Error after opMode is updated.
        /// </summary>
        public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = System.DateTime.Now.Ticks;
            char[] remChars = new char[2] { ' ', '\0' };
            string tmpStrg = "";
            int errCount = 0;
            bool isConnected = true;

            if (!this.connected)
            {
                isConnected = false;
                this.Connect();
            }

            ITXDLL.SetParameter(this.connectionHandle, this.timeOut * 2);

            TSSetToDeviceResult result = TSSetToDeviceResult.Error;

            #region Verbindungsstatus holen
            // The connect state and the TE count are both served by one booking-count query, and
            // its reply becomes the TECount value.
            if ((actions & TSGetOPModeFromDeviceActions.GetConnectState) != 0
             || (actions & TSGetOPModeFromDeviceActions.GetTECount) != 0)
            {
                if (this.GetCountBookings() == TSGetTEResult.Error)
                {
                    result = TSSetToDeviceResult.Error;
                    errCount += 1;
                }
                else
                {
                    tmpStrg = tmpStrg + "TECount=" + this.inBuffer.Trim(remChars) + "; ";
                    result = TSSetToDeviceResult.Ok;
                }
            }
            #endregion

            #region Firmware holen und prüfen
            // Stays unKnown when the V query is not requested or fails, which disables the
            // dependent queries below.
            string firmware = unKnown;
            if ((actions & TSGetOPModeFromDeviceActions.GetFirmwareVersion) != 0
             || (actions & TSGetOPModeFromDeviceActions.GetIDCardCount) != 0
             || (actions & TSGetOPModeFromDeviceActions.GetSerialNumber) != 0
             || (actions & TSGetOPModeFromDeviceActions.GetTime) != 0
             || (actions & TSGetOPModeFromDeviceActions.GetControllerType) != 0)
            {
                if (this.GetVersion("V") == TSGetTEResult.Ok)
                {
                    firmware = this.inBuffer;
                    int pos = firmware.IndexOf("V ");
                    // Turns "V " into "V.". For example, "LBN V 3.00" becomes "LBN V.3.00", and
                    // the cut below then keeps "V.3.00". When the text contains "(", everything
                    // from that bracket on is kept instead.
                    if (pos >= 0 && firmware.Substring(pos, 2).StartsWith("V") && !firmware.Substring(pos, 2).EndsWith("."))
                    {
                        firmware = firmware.Remove(pos + 1, 1).Insert(pos + 1, ".");
                    }
                    firmware = firmware.Trim(remChars);
                    if (firmware.IndexOf("V.") < 0)
                    {
                        result = TSSetToDeviceResult.Error;
                        errCount += 1;

                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "Empfangene Firmware-Version besitzt ein falsches Format. Empfangen=" + firmware, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                        firmware = unKnown;
                    }
                    else
                    {
                        int pos2 = firmware.IndexOf("(", StringComparison.OrdinalIgnoreCase);
                        if (pos2 < 0)
                            pos2 = firmware.IndexOf("V.", StringComparison.OrdinalIgnoreCase);
                        if (pos2 < 0)
                        {
                            firmware = unKnown;
                        }
                        else
                        {
                            firmware = firmware.Substring(pos2);
                        }

                        result = TSSetToDeviceResult.Ok;
                    }

                    // The parsed string reaches firmwareVersion only when GetFirmwareVersion is
                    // set; for the other flags it serves only as a gate.
                    if ((actions & TSGetOPModeFromDeviceActions.GetFirmwareVersion) != 0)
                    {
                        tmpStrg = tmpStrg + "FirmwareVersion=" + firmware + "; ";
                        firmwareVersion = firmware; //Firmware-Version an TSTerminal-Klasse zwecks Speicherung in DB übergeben	
                    }
                }
            }
            #endregion

            #region ID-Kartenstand holen
            if ((actions & TSGetOPModeFromDeviceActions.GetIDCardCount) != 0
             && firmware.Equals(unKnown) == false)
            {
                // The K, S and U queries run only while result is still Ok from the previous step;
                // the T query below runs regardless of it.
                if (result == TSSetToDeviceResult.Ok && this.GetVersion("K") == TSGetTEResult.Ok)
                {
                    // A reply containing "V." is reported as unknown instead of being stored as
                    // the card count.
                    if (this.inBuffer.Trim(remChars).IndexOf("V.") == -1)
                    {
                        tmpStrg = tmpStrg + "IDCardCount=" + this.inBuffer.Trim(remChars) + "; ";
                    }
                    else
                    {
                        tmpStrg += "IDCardCount=unknown; ";
                    }
                    result = TSSetToDeviceResult.Ok;
                }
                else
                {
                    result = TSSetToDeviceResult.Error;
                    errCount += 1;
                }
            }
            #endregion

            #region Zeit holen
            if ((actions & TSGetOPModeFromDeviceActions.GetTime) != 0
             && firmware.Equals(unKnown) == false)
            {
                if (this.GetVersion("T") == TSGetTEResult.Ok)
                {
                    if (this.inBuffer.Trim(remChars).IndexOf("V.") == -1)
                    {
                        // Takes the first 14 characters as device time; a shorter reply or one
                        // in another layout is reported as unknown. TimeDifferenceSec is device
                        // time minus now: a terminal 30 seconds ahead yields 30, one behind
                        // yields a negative number.
                        DateTime dateTimeGerätTime;
                        if (this.inBuffer.Length >= 14 && DateTime.TryParseExact(this.inBuffer.Substring(0, 14), datePattern, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out dateTimeGerätTime))
                        {
                            TimeSpan timeDifference = dateTimeGerätTime.Subtract(DateTime.Now);
                            tmpStrg = tmpStrg + "TimeDifferenceSec=" + timeDifference.TotalSeconds.ToString("#########0") + "; ";
                        }
                        else
                        {
                            tmpStrg += "TimeDifferenceSec=unknown; ";
                        }
                    }
                    else
                    {
                        tmpStrg += "TimeDifferenceSec=unknown; ";
                    }
                    result = TSSetToDeviceResult.Ok;
                }
                else
                {
                    result = TSSetToDeviceResult.Error;
                    errCount += 1;
                }
            }
            #endregion


            #region Seriennummer holen
            if ((actions & TSGetOPModeFromDeviceActions.GetSerialNumber) != 0
             && firmware.Equals(unKnown) == false)
            {
                if (result == TSSetToDeviceResult.Ok && this.GetVersion("S") == TSGetTEResult.Ok)
                {
                    // The serial number is accepted only when the trimmed reply has a dot as its
                    // third character. It is stored in serialNumberOpMode rather than added to
                    // tmpStrg.
                    if (this.inBuffer.Trim(remChars).IndexOf(".") == 2)
                    {
                        result = TSSetToDeviceResult.Ok;
                        this.serialNumberOpMode = this.inBuffer.Trim(remChars);
                    }
                    else
                    {
                        errCount += 1;

                        result = TSSetToDeviceResult.Error;
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "Empfangene Seriennummer besitzt ein falsches Format. Empfangen=" + this.inBuffer.Trim(remChars), DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                    }
                }
                else
                {
                    result = TSSetToDeviceResult.Error;
                    errCount += 1;
                }
            }
            #endregion

            #region
            // Controller-type query. The same "V." check used for the card count decides between
            // the reply and unknown.
            if ((actions & TSGetOPModeFromDeviceActions.GetControllerType) != 0
             && firmware.Equals(unKnown) == false)
            {
                if (result == TSSetToDeviceResult.Ok && this.GetVersion("U") == TSGetTEResult.Ok)
                {
                    if (this.inBuffer.Trim(remChars).IndexOf("V.") == -1)
                    {
                        tmpStrg = tmpStrg + "Controller=" + this.inBuffer.Trim(remChars) + "; ";
                    }
                    else
                    {
                        tmpStrg += "Controller=unknown; ";
                    }
                    result = TSSetToDeviceResult.Ok;
                }
                else
                {
                    result = TSSetToDeviceResult.Error;
                    errCount += 1;
                }
            }
            #endregion

            if (result == TSSetToDeviceResult.Ok)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "GetOpModeFromDevice(" + actions.ToString() + ") -> DeviceMode=" + tmpStrg, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);

                // opMode and lastGetOpModeOk stay untouched when actions is exactly one of these
                // three single flags; any combination, such as the full overload, updates both.
                switch (actions)
                {
                    case TSGetOPModeFromDeviceActions.GetConnectState:
                    case TSGetOPModeFromDeviceActions.GetSerialNumber:
                    case TSGetOPModeFromDeviceActions.GetFirmwareVersion:
                        break;
                    default:
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "OPMode vorher=" + this.opMode + "; GetOpModeFromDevice(" + actions.ToString() + ") ->DeviceMode=" + tmpStrg, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                        this.opMode = TSEnvironment.UpdateParaString(this.opMode, tmpStrg, (TSUpdateParaStringProcessingMode.Update));
                        this.lastGetOpModeOk = System.DateTime.Now;
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "OPMode hinterher=" + this.opMode, DeviceID, ProtocolType);
                        break;
                }

                // Here result is Ok but an earlier step failed; the merged opMode is kept and only
                // the returned state becomes Error.
                if (errCount > 0)
                {
                    result = TSSetToDeviceResult.Error;
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "Es sind " + errCount.ToString() + " Fehler aufgetreten. GetOpModeFromDevice(" + actions.ToString() + ")", DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "GetOpModeFromDevice(" + actions.ToString() + ")", DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }
            SetTerminalState(result);
            SaveTerminalState();

            ITXDLL.SetParameter(this.connectionHandle, this.timeOut);
            // A link opened by this method is closed again, so the caller's connection state is
            // unchanged.
            if (!isConnected)
            {
                this.DisConnect();
            }

            return result;
        }


        /// <summary>
        /// Sends CMD_SYNC with an empty buffer. An empty reply counts as success and stamps
        /// syncLastOk, which Connect uses for its 30-minute rule. The state is set and saved either
        /// way.
        /// </summary>
        public override TSSetToDeviceResult SetSynchronisation()
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = DateTime.Now.Ticks;
            TSSetToDeviceResult result = TSSetToDeviceResult.Error;
            inBuffer = string.Empty;
            string tmpStrg = "";
            int returnCode = -100;
            this.wsaErrCount = 1;

            returnCode = this.sendOrder(ITXCmd.CMD_SYNC, ref tmpStrg, this.maxAttempts, ref this.wsaErrCount);

            switch (returnCode)
            {
                case 0:
                    {
                        result = this.CheckReturnBuffer(tmpStrg, String.Empty);
                    }
                    break;
                case -1:
                case 2:
                default:
                    {
                        inBuffer = ITXDLL.GetLastErrorMessage();
                        result = TSSetToDeviceResult.Error;
                    }
                    break;
            }

            if (result == TSSetToDeviceResult.Error)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalSync"), "Synchronisation fehlgeschlagen. Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }
            else
            {
                this.syncLastOk = System.DateTime.Now;
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Synchronisation erfolgreich.", DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }

            SetTerminalState(result);
            SaveTerminalState();

            return result;
        }

        /// <summary>
        /// Sends CMD_RESET by calling ITXDLL.SendeOrder directly with 2 attempts rather than
        /// through sendOrder. There is therefore no reconnect on -2, no 50 ms pause and no clearing
        /// of inBuffer. The terminal must echo the payload. On success, ResetLastCompleteOk is
        /// stamped and a reset log file is created. Exceptions are logged with the return code in
        /// hex and rethrown.
        /// </summary>
        protected override TSSetToDeviceResult ResetToDevice()
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            var result = TSSetToDeviceResult.Error;
            int returnCode = 0;
            long startzeit = DateTime.Now.Ticks;
            // The configured maximum number of ID cards is the reset payload and, kept in logMess,
            // also the echo that CheckReturnBuffer expects.
            string tmpStrg = _SysEnv.maxIDCardsPerTerminal.ToString();
            string logMess = tmpStrg;

            try
            {
                returnCode = ITXDLL.SendeOrder(this.connectionHandle, this.deviceAdress, (int)(ITXCmd.CMD_RESET), ref tmpStrg, 2);
                if (returnCode != 0)
                {
                    result = TSSetToDeviceResult.Error;
                }
                else
                {
                    result = this.CheckReturnBuffer(tmpStrg, logMess);
                }

                if (result == TSSetToDeviceResult.Ok)
                {
                    this.ResetLastCompleteOk = System.DateTime.Now;
                    _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"), "Terminalreset ausgeführt", DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                    LogSentData("Reset erfolgreich ("+DateTime.Now.ToString()+")\r\n", TSTerminal.EnumSendLogFilenameType.Reset, TSTerminal.logwriteMode.Create);
                    // nach Reset müssen alle IDCard-Stände überprüft werden.
                    this.DeviceData.IDCardSetStatesClearCards();

                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"), "Fehler beim Terminalreset. SendeBuffer: "+ tmpStrg+ "; Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                }
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTerminalReset"), "Result="+ Convert.ToString(returnCode, 16) + "; "  +ex.ToString(), DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Sends the computed device time as 14 digits followed by the day-of-week digit, 0 for
        /// Sunday through 6 for Saturday; on a Wednesday this gives 15 characters ending in 3. The
        /// reply is accepted either as the first four characters of that string plus " OK", case
        /// ignored, or as an exact echo. The timeout is doubled for the call. Exceptions are logged
        /// and rethrown before the state is set.
        /// </summary>
        public override TSSetToDeviceResult SetTimeToDevice()
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            var result = TSSetToDeviceResult.Error;
            int returnCode = 0;
            long startzeit = DateTime.Now.Ticks;
            DateTime deviceTime = this.ComputeDeviceTime();
            int dayOfWeek = (int)deviceTime.DayOfWeek;
            string dateSentToTerminal = deviceTime.ToString(datePattern);
            string tmpStrg = dateSentToTerminal + dayOfWeek.ToString();

            string logMess = tmpStrg;
            this.wsaErrCount = 1;

            try
            {
                ITXDLL.SetParameter(this.connectionHandle, this.timeOut * 2);
                returnCode = this.sendOrder(ITXCmd.CMD_TIME, ref tmpStrg, this.maxAttempts, ref this.wsaErrCount);

                if (returnCode != 0)
                {
                    result = TSSetToDeviceResult.Error;
                }
                else
                {
                    string tmp = "";
                    // tmp is filled only when the reply contains a NUL. Without one it stays
                    // empty, the short-form check fails and the echo comparison decides.
                    int stringIndex = tmpStrg.IndexOf("\0");
                    if (stringIndex != -1)
                    {
                        tmp = tmpStrg.Substring(0, stringIndex).Trim();
                    }

                    if (tmp.Equals(logMess.Substring(0, 4).Trim() + " OK", StringComparison.OrdinalIgnoreCase))
                    {
                        result = TSSetToDeviceResult.Ok;
                    }
                    else
                    {
                        result = this.CheckReturnBuffer(tmpStrg, logMess);
                    }

                    if (result == TSSetToDeviceResult.Error)
                    {
                        // Prefixes the reply that CheckReturnBuffer left in inBuffer, so the log
                        // shows it as a time-setting error.
                        inBuffer = "Fehler beim Zeitstellen: " + inBuffer;
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSetTerminalTime"), "Andere Zeit empfangen als gesendet wurde. Bitte Zeit am Terminal prüfen. Gesendet=" + logMess + "; Empfangsbuffer=" + this.InBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                    }
                }

                if (result == TSSetToDeviceResult.Ok)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSetTerminalTime"), "Erfolgreich. Zeit=" + dateSentToTerminal, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                    LogSentData(deviceTime.DayOfWeek.ToString() + " "+dateSentToTerminal, TSTerminal.EnumSendLogFilenameType.Settime, TSTerminal.logwriteMode.Create);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSetTerminalTime"), "SendeBuffer: " + logMess + "; Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                }

                ITXDLL.SetParameter(this.connectionHandle, this.timeOut);
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSetTerminalTime"),"Result=" + Convert.ToString(returnCode, 16) + "; " +ex.ToString(), DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                throw;
            }
            SetTerminalState(result);

            if (result == TSSetToDeviceResult.Ok)
            {
                this.SetTimeLastCompleteOk = System.DateTime.Now;
            }
            SaveTerminalState();
            return result;
        }

        /// <summary>
        /// Sends the current OutBuffer as one CMD_STATE telegram with the ° markers removed.
        /// CheckReturnBuffer strips the same markers from OutBuffer before comparing, so the
        /// terminal must echo exactly the unmarked text. The three-argument SendBaseDataToDevice
        /// calls this once per telegram and reads inBuffer afterwards for its error log.
        /// </summary>
        protected virtual TSSetToDeviceResult SetDeviceData()
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }
            
            long startzeit = DateTime.Now.Ticks;
            var result = TSSetToDeviceResult.Error;
            string tmpStrg = "";
            int returnCode = -100;

            tmpStrg = outBuffer.Replace(UMBRUCH, "");
            string logMess = tmpStrg;
            this.wsaErrCount = 1;

            returnCode = this.sendOrder(ITXCmd.CMD_STATE, ref tmpStrg, this.maxAttempts, ref this.wsaErrCount);

            switch (returnCode)
            {
                case 0:
                    {
                        result = this.CheckReturnBuffer(tmpStrg, this.outBuffer);
                    }
                    break;
                case -1:
                case 2:
                default:
                    {
                        inBuffer = ITXDLL.GetLastErrorMessage();
                        result = TSSetToDeviceResult.Error;
                    }
                    break;
            }

            SetTerminalState(result);
            SaveTerminalState();

            return result;
        }

        /// <summary>
        /// Gathers the base data text and passes it, with the requested groups, to the
        /// three-argument overload. Sources are tried in order: the cached baseDataFileContent;
        /// base plus the device ID padded to five digits (device 42 reads base00042.txt); the
        /// shared baseITX.txt; and finally the database through the datagrammer. Nothing is sent
        /// when gathering fails.
        /// </summary>
        protected override TSSetToDeviceResult SendBaseDataToDevice(string parameterGroups)
        {
            if (Disposed)
            {
                throw new System.Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = DateTime.Now.Ticks;
            TSSetToDeviceResult result = TSSetToDeviceResult.Error;
            // This local shares the field's name. The local is the text that gets sent, while the
            // field holds the cache.
            string baseDataFileContent;

            string logMess = "";
            string fileLogMess = "Senden Basisdaten aus Datei. ";
            string BuffersSent = "";

            // A non-empty cache skips all reading, and result goes straight to Ok.
            if (!(baseDataFileContent = this.baseDataFileContent).Equals(""))
            {
                result = TSSetToDeviceResult.Ok;
            }
            else
            {
                string configFilePath = (_SysEnv.storageParaDirPath + @"\ITX\base" + DeviceID.ToString().PadLeft(5, '0') + ".txt");
                if (!System.IO.File.Exists(configFilePath))
                {
                    configFilePath = (_SysEnv.storageParaDirPath + @"\ITX\baseITX.txt");
                }
                if (System.IO.File.Exists(configFilePath))
                {
                    fileLogMess += configFilePath;

                    logMess += fileLogMess;

                    try
                    {
                        BuffersSent = System.IO.File.ReadAllText(configFilePath);

                        result = TSSetToDeviceResult.Ok;
                        _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Basisdaten aus Datei " + configFilePath + " senden.", DeviceID, ProtocolType);
                    }
                    catch (Exception ex)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), fileLogMess + "; " + ex.ToString(), DeviceID, ProtocolType);
                        result = TSSetToDeviceResult.Error;
                    }
                }
                else
                {
                    logMess += "aus Datenbank ";
                    // BuildDeviceData fills _DeviceData.DeviceDataSet. Its Terminals table is
                    // checked below before the datagrammer turns the set into telegram strings.
                    this._DeviceData.BuildDeviceData();
                    ArrayList textToSend = new ArrayList();

                    // An empty Terminals table sets Error but leaves textToSend empty, so the
                    // check below logs a second time and the loop does nothing.
                    if (this._DeviceData.DeviceDataSet.Tables["Terminals"].Rows.Count == 0)
                    {
                        result = TSSetToDeviceResult.Error;
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Es wurden keine Daten für dieses Terminal in der Datenbank gefunden. Primärdaten aus Datenbank nicht gesendet.", DeviceID, ProtocolType);
                    }
                    else
                    {
                        textToSend = this.datagrammer.BuildDeviceData(this._DeviceData.DeviceDataSet, this.firmwareVersion);
                    }
                    if (textToSend.Count == 0)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Keine Telegrammdaten! " + logMess + " Primärdaten nicht gesendet.", DeviceID, ProtocolType);
                        result = TSSetToDeviceResult.Error;
                    }
                    // Each entry sets result to Ok and is appended. An entry equal to
                    // "Datenfehler" sets Error and stops the loop, and entries before it remain in
                    // BuffersSent.
                    foreach (string str2 in textToSend)
                    {
                        if (str2.Equals("Datenfehler"))
                        {
                            result = TSSetToDeviceResult.Error;
                            break;
                        }
                        result = TSSetToDeviceResult.Ok;
                        BuffersSent += str2;
                    }
                }
                // Runs on both the file and database paths. When BuffersSent is empty, for example
                // after a failed file read, the cache stays empty and the next call gathers again.
                baseDataFileContent = BuffersSent;
                this.baseDataFileContent = (baseDataFileContent);
            }

            if (result == TSSetToDeviceResult.Ok)
            {
                result = this.SendBaseDataToDevice(baseDataFileContent, logMess, parameterGroups);
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Beim Erzeugen der Basisdaten sind Fehler aufgetreten.", DeviceID, ProtocolType,result.ToString(),0);
            }
            
            return result;
        }

        /// <summary>
        /// Loads the first device parameter row and sets type, protocol, addresses, serial settings
        /// and time options from it, then derives the port type through ParseConnectionPara. Any
        /// conversion error is caught and logged, and the method returns false while keeping the
        /// fields set so far. A null table is logged, while a table without rows returns false
        /// without a log entry.
        /// </summary>
        protected bool GetDevicePara()
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            bool result = false;
            DataTable table;

            table = this._DeviceData.GetDeviceParaFromDB().Tables[0];
            if (table != null)
            {
                if (table.Rows.Count > 0)
                {
                    try
                    {
                        DataRow row = table.Rows[0];
                        this.DeviceType = Convert.ToString(row["DeviceType"]).Trim();
                        if (!row.IsNull("Protocol"))
                        {
                            this.protocolType = Convert.ToString(row["Protocol"]).Trim();
                        }
                        if (!row.IsNull("ConnectionType"))
                        {
                            this.connectionType = Convert.ToInt32(row["ConnectionType"]);
                        }
                        this.logMode = ITXLogMode.None;
                        if (getDeviceLogMode(row) == 1)	// es existiert ein Log-Modus
                        {
                            this.logMode = ITXLogMode.LogWithoutConsoleOutput;
                        }

                        // TGroup is read without a null check, so a null value throws into the
                        // catch below and the method returns false.
                        this.tGroup = Convert.ToInt32(row["TGroup"]);
                        if (!row.IsNull("DeviceAdress"))
                        {
                            string tmp = Convert.ToString(row["DeviceAdress"]).Trim();
                            // The stored address is hexadecimal: "0A" gives 10 and "1F" gives 31.
                            deviceAdress = Convert.ToInt32(tmp, 16); // deviceAdress wird in Basisklasse zum Setzen der Adresse benutzt
                        }
                        if (!row.IsNull("IPAdress"))
                        {
                            this.ipAdress = Convert.ToString(row["IPAdress"]).Trim();
                            // Splits an optional port off at the last colon. "host:4000" gives
                            // ipAdress "host" and ipPort 4000, while "host:" only drops the colon
                            // and keeps the previous ipPort.
                            int szPort = this.ipAdress.LastIndexOf(':');
                            if (szPort >= 0)
                            {
                                if (this.ipAdress.Length > szPort + 1)
                                {
                                    // der Doppelpunkt ist nicht das Zeichenende
                                    this.ipPort = Convert.ToInt32(this.ipAdress.Substring(szPort + 1));
                                }
                                this.ipAdress = this.ipAdress.Substring(0, szPort);
                            }
                        }
                        if (!row.IsNull("SerialPortPara"))
                        {
                            this.serialPortPara = Convert.ToString(row["SerialPortPara"]).Trim();
                            // Serial settings are parsed here, before ParseConnectionPara runs and
                            // decides the final port type.
                            ParseSerialPortPara();
                        }
                        if (!row.IsNull("ConnectionPara"))
                        {
                            this.connectionPara = Convert.ToString(row["ConnectionPara"]).Trim();
                        }
                        if (!row.IsNull("SerialNumber"))
                        {
                            this.serialNumber = Convert.ToString(row["SerialNumber"]).Trim();
                        }
                        if (!row.IsNull("GlobalTimeZone"))
                        {
                            globalTimeZoneOffSet = Convert.ToInt32(row["GlobalTimeZone"]);
                        }
                        if (!row.IsNull("SummerTimeChangeMode"))
                        {
                            summerTimeChangeMode = (TSSummerTimeChangeModes)Convert.ToInt32(row["SummerTimeChangeMode"]);
                        }
                        if (!row.IsNull("LockWriteMode"))
                        {
                            lockWriteMode = Convert.ToInt32(row["LockWriteMode"]);
                        }
                        if (!row.IsNull("PinLen"))
                        {
                            pinLen = Convert.ToInt32(row["PinLen"]);
                        }
                        // und function ConnectionPara => RTSMode; ModemInitString
                        this.ParseConnectionPara();
                        result = true;
                    }
                    catch (Exception e)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), e.ToString(), DeviceID, ProtocolType);
                        result = false;
                    }
                }
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sNoData"), "Geräteparameter. SQL-Abfrage lieferte keine Ergebnisse", DeviceID, ProtocolType);
            }
            return result;
        }

        protected override bool TerminalLicenceExceptionHandling()
        {
            return true;
        }

        /// <summary>
        /// Retries RecallTEFromDevice until it succeeds, as long as totalErrors is at most 2 and
        /// either time remains before EndTimeTicks or forceGet is set. Exceptions are logged and
        /// count as failures. Because totalErrors is shared by ref, a caller starting at 0 gets at
        /// most three attempts, and errors already counted by the caller leave fewer.
        /// </summary>
        protected override TSSetToDeviceResult RecallTE(bool forceGet, long EndTimeTicks, ref int totalErrors)
        {
            TSSetToDeviceResult subtaskResult = TSSetToDeviceResult.Error;

            while ((System.DateTime.Now.Ticks < EndTimeTicks && totalErrors <= 2 && subtaskResult == TSSetToDeviceResult.Error) || (forceGet && totalErrors <= 2 && subtaskResult == TSSetToDeviceResult.Error))
            {
                try
                {
                    subtaskResult = RecallTEFromDevice();
                }
                catch (Exception ex)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), ex.ToString(), DeviceID, ProtocolType, subtaskResult.ToString(), 0);
                }
                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),"this.SetTerminalState nach this.RecallTEFromDevice()",DeviceID,ProtocolType, subtaskResult.ToString(), 0);
                if (subtaskResult == TSSetToDeviceResult.Error)
                {
                    totalErrors++;
                }
            }
            return subtaskResult;
        }
        #endregion

        #region destructors

        ~ITXDevice()
        {
            Dispose(false);
        }
        #endregion

        #region private Functions

        /// <summary>
        /// Asks for the number of stored bookings with CMD_VREC_COUNT and leaves the reply in
        /// inBuffer, cut at its first NUL and trimmed. Return code 0 with a non-empty reply is Ok;
        /// an empty reply or any other code is Error. The method sets and saves the terminal state
        /// itself.
        /// </summary>
        protected TSGetTEResult GetCountBookings()
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            long startzeit = DateTime.Now.Ticks;
            TSGetTEResult result = TSGetTEResult.Error;

            string tmpStrg = "";
            int returnCode = -100;

            this.wsaErrCount = 1;

            returnCode = this.sendOrder(ITXCmd.CMD_VREC_COUNT, ref tmpStrg, this.maxAttempts, ref this.wsaErrCount);

            // Das RS232-User-Interface Timeout von der ITX-DLL, hat im Fehlerfall einen großen Leerstring bekommen
            // Hier jetzt Strings, getrennt durch \0, abgeschnitten
            switch (returnCode)
            {
                case 0:
                    {
                        int stringIndex = tmpStrg.IndexOf("\0");
                        if (stringIndex != -1)
                        {
                            tmpStrg = tmpStrg.Substring(0, stringIndex).Trim();
                        }

                        this.inBuffer = tmpStrg;

                        if (!string.IsNullOrEmpty(tmpStrg))
                        {
                            result = TSGetTEResult.Ok;
                            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Daten empfangen. Empfangsbuffer=" + tmpStrg, DeviceID, ProtocolType, result.ToString(), 0);
                        }
                        else
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "Empfangspuffer leer. Keine Kartenzahl empfangen.", DeviceID, ProtocolType, result.ToString(), 0);
                        }
                    }
                    break;
                case -1:
                case 2:
                default:
                    {
                        inBuffer = ITXDLL.GetLastErrorMessage();
                        result = TSGetTEResult.Error;
                    }
                    break;
            }

            if (result == TSGetTEResult.Error)
            {
                this.SetTerminalState(TSSetToDeviceResult.Error);
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "Kommando=" + ITXCmd.CMD_VREC_COUNT.ToString() + "; Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }
            else
            {
                this.SetTerminalState(TSSetToDeviceResult.Ok);
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Anzahl Buchungen im Terminal=" + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }

            SaveTerminalState();
            return result;
        }

        /// <summary>
        /// Sends one info letter with CMD_GETINFO and leaves the reply in inBuffer, cut at its
        /// first NUL and trimmed; GetOpModeFromDevice uses V, K, T, S and U. Only return code 0
        /// with a non-empty reply is Ok, so code 1 counts as Error here. The state is set and saved
        /// for each query.
        /// </summary>
        protected TSGetTEResult GetVersion(string infoType)
        {
            if (Disposed)
            {
                throw new Exception("ITXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
            }

            // firmware version or serial number
            long startzeit = DateTime.Now.Ticks;
            TSGetTEResult result = TSGetTEResult.Error;
            // The info letter is the whole send buffer, and the reply replaces it through the ref
            // parameter.
            string tmpStrg = infoType;
            int returnCode = -100;
            this.wsaErrCount = 1;

            returnCode = this.sendOrder(ITXCmd.CMD_GETINFO, ref tmpStrg, this.maxAttempts, ref this.wsaErrCount);

            // Das RS232-User-Interface Timeout von der ITX-DLL, hat im Fehlerfall einen großen Leerstring bekommen
            // Hier jetzt Strings, getrennt durch \0, abgeschnitten
            if (returnCode == 0)
            {
                int stringIndex = tmpStrg.IndexOf("\0");
                if (stringIndex != -1)
                {
                    tmpStrg = tmpStrg.Substring(0, stringIndex).Trim();
                }

                this.inBuffer = tmpStrg;

                if (!string.IsNullOrEmpty(tmpStrg))
                {
                    result = TSGetTEResult.Ok;
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Angefordert=" + infoType + ". Empfangsbuffer=" + tmpStrg, DeviceID, ProtocolType, result.ToString(), 0);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "Angefordert=" + infoType + ". Empfangspuffer leer. Keine Daten empfangen.", DeviceID, ProtocolType, result.ToString(), 0);
                }
            }
            else
            {
                string lastError = ITXDLL.GetLastErrorMessage();
                // A last-error text of "erfolg" is not copied, so inBuffer keeps whatever
                // sendOrder left there.
                if (!lastError.Equals("erfolg", StringComparison.OrdinalIgnoreCase))
                {
                    this.inBuffer = lastError;
                }
                result = TSGetTEResult.Error;
            }

           
            if (result == TSGetTEResult.Error)
            {
                this.SetTerminalState(TSSetToDeviceResult.Error);
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "Kommando=" + ITXCmd.CMD_GETINFO.ToString() + "; Angefordert=" + infoType + "; Empfangsbuffer: " + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }
            else
            {
                this.SetTerminalState(TSSetToDeviceResult.Ok);
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), "Angefordert=" + infoType + ". Empfangen=" + inBuffer, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
            }

            SaveTerminalState();
            return result;
        }

        /// <summary>
        /// Reads Rts, ModemInit and, while deviceLogMode is -1, LogMode from the key=value
        /// ConnectionPara, then chooses the port type. "Rts=1" selects RtsOn, any other number
        /// RtsOff, and a missing key leaves rtsMode unchanged; a non-numeric value throws and is
        /// logged. In the ConnectionType bits, TCP/IP takes precedence over Serial and Serial over
        /// Modem. Any non-empty ModemInit then forces SerialModem.
        /// </summary>
        protected virtual void ParseConnectionPara()
        {
            if (!string.IsNullOrEmpty(this.connectionPara))
            {
                try
                {
                    String param = TSEnvironment.GetKeyValue("Rts", this.connectionPara);
                    if (!String.IsNullOrEmpty(param))
                    {
                        if (Convert.ToInt32(param) != 1)
                        {
                            this.rtsMode = TSRtsMode.RtsOff;
                        }
                        else
                        {
                            this.rtsMode = TSRtsMode.RtsOn;
                        }
                    }
                    this.modemConnectString = TSEnvironment.GetKeyValue("ModemInit", this.connectionPara);
                    // LogMode from ConnectionPara is read only while deviceLogMode holds -1, so
                    // any other value already there is kept.
                    if (this.deviceLogMode == -1)
                    {
                        param = TSEnvironment.GetKeyValue("LogMode", this.connectionPara);
                        if (!String.IsNullOrEmpty(param))
                        {
                            deviceLogMode = int.Parse(param);
                        }
                    }
                }
                catch (Exception e)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), "RtsMode aus ConnectionPara=" + this.connectionPara + "; " + e.ToString(), DeviceID, ProtocolType);
                }
            }

            // aus GetDevicePara-Data ConnectionType evaluieren
            if ((connectionType & (int)TSConnectionMode.TCPIP) > 0)
            {
                this.portType = ITXPortType.IPSocket;
            }
            else if ((connectionType & (int)TSConnectionMode.Serial) > 0)
            {
                if (this.rtsMode == TSRtsMode.RtsOn)
                {
                    this.portType = ITXPortType.Serial;
                }
                else
                {
                    this.portType = ITXPortType.Serial232;
                }
            }
            else if ((connectionType & (int)TSConnectionMode.Modem) > 0)
            {
                this.portType = ITXPortType.SerialModem;
            }

            if (!string.IsNullOrEmpty(this.modemConnectString))
            {
                // es existiert ein ModemInitString
                this.portType = ITXPortType.SerialModem;
            }
        }

        /// <summary>
        /// Parses text such as "COM3:1200,n,8,1" into comPort 3, baud 1200, parity false, 8 data
        /// bits and 1 stop bit; any parity letter other than n sets parity true. The port number is
        /// read from the fourth character up to the colon, which presumes a three-letter prefix.
        /// Without a colon, comPort becomes 0 and the whole string is split as the list. Missing or
        /// non-numeric fields throw and are logged, and fields set before that point are kept.
        /// </summary>
        private void ParseSerialPortPara()
        {
            if (this.serialPortPara != null && !this.serialPortPara.Trim().Equals(""))
            {
                try
                {
                    int doppelPktPos = this.serialPortPara.IndexOf(":");
                    string serialPortParaTmp = this.serialPortPara.Substring(doppelPktPos + 1);	// 1200,n,8,1
                    if (doppelPktPos > 0)
                    {
                        this.comPort = Convert.ToInt32(this.serialPortPara.Substring(3, doppelPktPos - 3));	// COM
                    }
                    else
                    {
                        this.comPort = 0;
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "COM-Port nicht am Beginn von serialPortPara" + this.serialPortPara + " gefunden.", DeviceID, ProtocolType);
                    }

                    char[] splitBoy = new char[] { ',' };
                    string[] para = serialPortParaTmp.Split(splitBoy);

                    this.baud = Convert.ToInt32(para[0]);	// 1200
                    if (para[1].ToLower().Equals("n"))
                    {
                        this.parity = false;
                    }
                    else
                    {
                        this.parity = true;
                    }
                    this.dataBits = Convert.ToInt32(para[2]);
                    this.stopBits = Convert.ToInt32(para[3]);
                }
                catch (Exception e)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), "SerialPortPara=" + this.serialPortPara + "; " + e.ToString(), DeviceID, ProtocolType);
                }
            }
        }

        /// <summary>
        /// Cuts the requested groups out of the base data text and sends them one telegram at a
        /// time, stopping at the first telegram that is not echoed. An empty group list means all
        /// of "isfwpt". A group is sent only when it is requested and its marker, such as "-s",
        /// occurs in the text. Groups go out in the fixed order i, s, f, w, p, t. Exceptions are
        /// logged and rethrown.
        /// </summary>
        protected TSSetToDeviceResult SendBaseDataToDevice(string baseDataFileContent, string logMess, string parameterGroups)
        {
            ArrayList textToSend = new ArrayList();
            TSSetToDeviceResult result = TSSetToDeviceResult.Ok;
            bool TelegramToSend = false;

            string baseDataSentLogFile = "";
            string baseDataErrorLogFileName = "";

            long startzeit = DateTime.Now.Ticks;

            if (parameterGroups.Trim().Equals(""))
            {
                parameterGroups = "isfwpt";
            }
            // Replaces CRLF line ends with ° markers so the regex in getParameterGroup can match
            // across lines. The marker checks below use the original text, which contains the same
            // markers.
            string baseDataFileContentForMatch = baseDataFileContent.Replace("\r\n", UMBRUCH);
            if ((parameterGroups.ToLower().IndexOf("i") >= 0) && baseDataFileContent.Contains("-i"))
            {
                logMess += "P-Daten";
                // Group i is taken with line length -1, so its lines are neither padded nor cut;
                // the other groups use the fixed widths 8, 16, 72, 10 and 7.
                textToSend.AddRange(this.getParameterGroup("i", baseDataFileContentForMatch, -1));
            }
            if ((parameterGroups.ToLower().IndexOf("s") >= 0) && baseDataFileContent.Contains("-s"))
            {
                textToSend.AddRange(this.getParameterGroup("s", baseDataFileContentForMatch, 8));
            }
            if ((parameterGroups.ToLower().IndexOf("f") >= 0) && baseDataFileContent.Contains("-f"))
            {
                textToSend.AddRange(this.getParameterGroup("f", baseDataFileContentForMatch, 16));
            }
            if ((parameterGroups.ToLower().IndexOf("w") >= 0) && baseDataFileContent.Contains("-w"))
            {
                logMess += "Profile";
                textToSend.AddRange(this.getParameterGroup("w", baseDataFileContentForMatch, 72));
            }
            if ((parameterGroups.ToLower().IndexOf("p") >= 0) && baseDataFileContent.Contains("-p"))
            {
                logMess += "Pausenklingel";
                textToSend.AddRange(this.getParameterGroup("p", baseDataFileContentForMatch, 10));
            }
            if ((parameterGroups.ToLower().IndexOf("t") >= 0) && baseDataFileContent.Contains("-t"))
            {
                logMess += "Sperrtage";
                textToSend.AddRange(this.getParameterGroup("t", baseDataFileContentForMatch, 7));
            }

            try
            {
                //alle Buffer senden
                foreach (string lin in textToSend)
                {
                    // Set on the first telegram. With an empty list, the run is reported as
                    // nothing to send and result stays Ok.
                    TelegramToSend = true;
                    this.OutBuffer = lin;
                    result = SetDeviceData();
                    if (result == TSSetToDeviceResult.Error)
                    {
                        result = TSSetToDeviceResult.Error;

                        baseDataErrorLogFileName += "Fehler " + this.inBuffer + "\r\nbeim Senden von:(" + this.OutBuffer + ")\r\n";
                        break;
                    }
                    else
                    {
                        // Records the first two characters of each telegram sent, such as "s-" or
                        // "w+", as a compact trace for the debug log.
                        baseDataSentLogFile += lin.Substring(0, 2);
                    }
                }
                logMess += baseDataErrorLogFileName;
                if (TelegramToSend)
                {
                    if (result == TSSetToDeviceResult.Ok)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), logMess, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), logMess + "; " + baseDataSentLogFile + "; ParameterGroups=" + parameterGroups, DeviceID, ProtocolType, result.ToString(),(DateTime.Now.Ticks - startzeit) / 10000);
                        //configFileContent mitloggen
                        LogSentData(this.baseDataFileContent, TSTerminal.EnumSendLogFilenameType.Base, TSTerminal.logwriteMode.Create);
                    }
                    else
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), logMess + "ParameterGroups=" + parameterGroups, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                    }
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), TSEnvironment.ResMgr.GetString("sNoData") + "; Kein Sendebedarf für ParameterGroups=" + parameterGroups, DeviceID, ProtocolType, result.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                }
                
            }
            catch (Exception ex)
            {
                result = TSSetToDeviceResult.Error;
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSend"), logMess, DeviceID, ProtocolType, result.ToString(),(DateTime.Now.Ticks - startzeit) / 10000);
                throw;
            }
            return result;
        }


        /// <summary>
        /// Extracts one group from the marker-joined text and returns it as telegrams. The regex
        /// finds "-x°", with an optional leading °, and takes the rest of the text. When lineLength
        /// is 0 or more, each line is padded with spaces or truncated to that length. The lines are
        /// then joined and framed as "x-°...°". Any failure while matching or cutting is swallowed
        /// and leaves an empty or partial group.
        /// </summary>
        protected ArrayList getParameterGroup(string groupIdentifier, string file, int lineLength)
        {
            string group = "";
            ArrayList result = new ArrayList();

            try
            {
                Match m;
                Regex r;
                // The regex uses no RegexOptions, so "." stops at any bare \n that remains after
                // the CRLF replacement.
                r = new Regex("(" + UMBRUCH + ")?-" + groupIdentifier + UMBRUCH + ".*");
                m = r.Match(file);
                group = m.Groups[0].ToString();
                // The group ends at the first occurrence of any other group's marker anywhere in
                // the remaining text; the group's own marker is skipped, and the inner try
                // swallows errors for each marker.
                String[] identifiers = { "-i", "-s", "-f", "-w", "-p", "-t" };
                for (int i = 0; i < identifiers.Length; i++)
                {
                    try
                    {
                        if ((("-" + groupIdentifier).Equals(identifiers[i])) == false)
                        {
                            int ident = group.IndexOf(identifiers[i]);
                            if (ident >= 0)
                            {
                                group = group.Remove(ident);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch
            {
            }
            // Drops the optional leading ° that the regex may have captured.
            if (group.StartsWith(UMBRUCH))
            {
                group = group.Substring(1);
            }
            // A group of fewer than three characters cannot hold a marker and data, so no telegram
            // is produced.
            if (group.Length < 3)
            {
                return result;
            }
            // Worked through for group s with width 8: "-s°12345678°" becomes "s-°12345678°", and
            // Substring(3) leaves "12345678°". Splitting on ° then gives "12345678" and an empty
            // last entry.
            group = group.Replace("-" + groupIdentifier, groupIdentifier + "-");
            group = group.Substring(3);
            char[] trennChar = new char[] { Convert.ToChar(UMBRUCH) };
            string[] lines = group.Split(trennChar);
            group = "";
            // The last split entry is always skipped; normally it is the empty text after the
            // closing °, but a final line without a closing ° is dropped too.
            for (int i = 0; i < lines.Length - 1; i++)
            {
                if (lineLength >= 0)
                {
                    if (lines[i].Length < lineLength)
                    {
                        lines[i] = lines[i].PadRight(lineLength, ' ');
                    }
                    else if (lines[i].Length > lineLength)
                    {
                        lines[i] = lines[i].Substring(0, lineLength);
                    }
                }
                group += lines[i];
                // Only an ITXStickDevice itself, not a subclass, gets a ° after every line; for
                // other devices the lines are joined without separators.
                if (this.GetType() == typeof(ITXStickDevice))
                {
                    //USB-Stick benötigt nicht das Abschlüsstrennzeichen wie der Rest...
                    group += UMBRUCH;
                }
            }
            int tmpLen = 1024;
            // Splitting applies when the joined data is at least 1024 characters and the device is
            // neither ITXStickDevice nor derived from it. Otherwise one telegram is built:
            // "x-°data°", or "-x°data" for the stick type itself.
            if (!(group.Length >= tmpLen && this.GetType().IsSubclassOf(typeof(ITXStickDevice)) == false &&
                this.GetType() != typeof(ITXStickDevice)))
            {
                if (this.GetType() != typeof(ITXStickDevice))
                {
                    result.Add(groupIdentifier + "-" + UMBRUCH + group + UMBRUCH);
                }
                else
                {
                    result.Add("-" + groupIdentifier + UMBRUCH + group);
                }
            }
            else
            {
                // The first chunk is marked "x-" and later ones "x+"; each holds at most 1024
                // characters and is closed with °. For example, 2500 characters give chunks of
                // 1024, 1024 and 452.
                result.Add(groupIdentifier + "-" + UMBRUCH + group.Substring(0, tmpLen) + UMBRUCH);
                group = group.Substring(tmpLen);
                while (group.Length > 0)
                {
                    result.Add(groupIdentifier + "+" + Convert.ToChar(UMBRUCH) + group.Substring(0, Math.Min(tmpLen, group.Length)) + Convert.ToChar(UMBRUCH));
                    group = group.Substring(Math.Min(tmpLen, group.Length));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the base class's presence pin only when pinLen is 0; with any other pin length
        /// the result is an empty string.
        /// </summary>
        protected override string GetTE2DBPresencePin(TSDatagrammer.TEStruct te)
        {
            string result = String.Empty;

            if (this.pinLen == 0)
            {
                result = base.GetTE2DBPresencePin(te);
            }
            return result;
        }

        /// <summary>
        /// Common send routine for every command except reset. It clears inBuffer, sends cmd with
        /// the ref buffer (which comes back holding the reply) and returns the DLL code: 0 means
        /// success and 1 end of data. On -2, while errCount is at most 2, it reconnects and calls
        /// itself with errCount raised, so starting from 1 there are at most two reconnects and
        /// three sends. Other failures put "LastError=" plus the DLL text into inBuffer. A 50 ms
        /// pause always follows, even on exceptions, which are logged and rethrown.
        /// </summary>
        protected virtual int sendOrder(ITXCmd cmd, ref string buffer, int maxAttemps, ref int errCount)
        {
            // A NUL-trimmed copy used only for the log; the buffer itself goes to the DLL
            // untrimmed.
            string tmpSentBuf = buffer.Trim(this.machWeg);
            int returnCode = -100;
            string logMess = "SendBuf='" + tmpSentBuf + "'; ";
            long startzeit = DateTime.Now.Ticks;
            try
            {
                // bei jedem Aufruf von sendOrder sollte der temporäre Empfangsbuffer zurückgesetzt werden
                this.inBuffer = string.Empty;
                returnCode = ITXDLL.SendeOrder(this.connectionHandle, this.deviceAdress, (int)(cmd), ref buffer, maxAttemps);

                logMess = logMess + 	"Empfangsbuffer='" + buffer.Trim(this.machWeg) + "'";
                string thisResult = TSSetToDeviceResult.Error.ToString();
                switch (returnCode)
                {
                    case 0:
                        thisResult = TSSetToDeviceResult.Ok.ToString();
                        break;
                    case 1:
                        thisResult = TSGetTEResult.Eof.ToString();
                        break;
                    case -2:
                    case 2:
                    default:
                        string lastErrorMessage = String.Empty;
                        if (returnCode == -2 && errCount <= 2)
                        {
                            this.DisConnect();

                            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "WSA-Error Cmd=" + cmd.ToString()+"; "+logMess+ "; Verbindung geschlossen. Wird neu geöffnet.", DeviceID, ProtocolType, returnCode.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                            // ConnectToDevice overwrites logMess here, and the resend runs whether
                            // or not the reconnect succeeded; the nested call's return code
                            // becomes this call's result.
                            this.ConnectToDevice(startzeit, out logMess);

                            errCount++;
                            returnCode = this.sendOrder(cmd, ref buffer, maxAttemps, ref errCount);
                        }
                        else
                        {
                            lastErrorMessage = ITXDLL.GetLastErrorMessage();
                            logMess = logMess + "; GetLastErrorMessage='" + lastErrorMessage + "', result=" + returnCode.ToString()+", ";
                            this.inBuffer = "LastError=" + lastErrorMessage;
                        }
                        break;
                }
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), cmd.ToString() + "; "+ logMess, DeviceID, ProtocolType, thisResult, (DateTime.Now.Ticks - startzeit) / 10000);
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), string.Format("{0}; {1}; {2}", cmd, logMess, ex), DeviceID, ProtocolType, returnCode.ToString(), (DateTime.Now.Ticks - startzeit) / 10000);
                throw;
            }
            finally
            {
                SleepMilliSeconds();
            }

            return returnCode;
        }

        /// <summary>
        /// Accepts the reply when, with NULs trimmed, it equals the sent text without ° markers,
        /// case ignored. For example, sent "AB°12" and reply "ab12" followed by NULs give Ok. On a
        /// mismatch the trimmed reply goes into inBuffer for the callers' logs. With an empty
        /// sentBuf, only an empty reply passes.
        /// </summary>
        protected TSSetToDeviceResult CheckReturnBuffer(string buffer, string sentBuf)
        {
            var result = TSSetToDeviceResult.Error;
            string tmpBuffer = buffer.Trim(machWeg);

            if (sentBuf.Replace("°", "").Equals(tmpBuffer, StringComparison.OrdinalIgnoreCase))
            {
                result = TSSetToDeviceResult.Ok;
                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Sende- und Empfangspuffer stimmen überein. Gesendet="+sentBuf.Trim()+ "; Empfangsbuffer="+ tmpBuffer, DeviceID, ProtocolType, result.ToString());
            }
            else
            {
                this.inBuffer = tmpBuffer;
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sError"), "Sende- und Empfangspuffer stimmen nicht überein. Gesendet="+sentBuf.Trim()+ "; Empfangsbuffer="+tmpBuffer, DeviceID, ProtocolType, result.ToString());
            }

            return result;
        }

        /// <summary>
        /// Fixed 50 ms pause after each sendOrder and after closing a link.
        /// </summary>
        protected override void SleepMilliSeconds()
        {
            System.Threading.Thread.Sleep(50);  //50ms Wartezeit
        }

        #endregion
    }
}
