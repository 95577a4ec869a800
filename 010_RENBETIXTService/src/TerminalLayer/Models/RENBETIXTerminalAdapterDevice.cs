/*
 * Implements a terminal whose device operations are delegated to an ITerminalAdapter, built by the
 * environment's TerminalAdapterFactoryService for the terminal record loaded by DeviceID. The
 * constructor stores ID, logger and environment, then runs Init. Init loads the record, creates
 * the adapter, copies record fields into the base terminal state and asks the subclass for its
 * TSDeviceData through CreateDeviceData. Most operations share one pattern: they throw on a
 * disposed object or a missing adapter, call the adapter inside try, and log any exception while
 * returning an Error result. DeInit, also run from the finalizer, disconnects and releases the
 * adapter.
 */
using System;
using System.Diagnostics;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Interface;
using RENBETIX.TService.Licence;
using global::TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public abstract class RENBETIXTerminalAdapterDevice : TSTerminal
    {       
        /// <summary>
        /// Created in Init from the terminal record. The operation methods throw
        /// NullReferenceException while it is null; DisConnect and DeInit just skip it.
        /// </summary>
        protected ITerminalAdapter _TerminalAdapter;
        /// <summary>
        /// Created anew in each Init, restarted by SendIDCardsFromDB and stopped in DeInit;
        /// subclasses read ElapsedMilliseconds for their log entries.
        /// </summary>
        protected Stopwatch _Watch;

        /// <summary>
        /// Erzeugt die abgeleitete DeviceData
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="sysEnv"></param>
        /// <param name="deviceID"></param>
        /// <param name="terminalAdapter"></param>
        /// <param name="terminalProtocol"></param>
        /// <returns></returns>
        protected abstract TSDeviceData CreateDeviceData(TSLogger logger, TSEnvironment sysEnv, int deviceID, ITerminalAdapter terminalAdapter, TSTerminalProtocols terminalProtocol);
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="logger"></param>
        /// <param name="sysenv"></param>
        public RENBETIXTerminalAdapterDevice(int deviceID, TSLogger logger, TSEnvironment sysenv)
        {
            // DeviceID, _Logger and _SysEnv must be set before Init, which reads all three.
            DeviceID = deviceID;
            _Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _SysEnv = sysenv ?? throw new ArgumentNullException(nameof(sysenv));

            // Init runs inside the base constructor, so a subclass's CreateDeviceData override
            // executes before that subclass's constructor body.
            Init();
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
			          "RENBETIXTerminalAdapterDevice Constructor", DeviceID, ProtocolType);
        }
        /// <summary>
        /// Destruktor
        /// </summary>
        ~RENBETIXTerminalAdapterDevice()
        {
            // Runs on the finalizer thread; a DeInit failure is logged through the static
            // TSEnvironment.DbLogger instead of escaping, since an unhandled exception there would
            // end the process.
            try
            {
                DeInit();
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), ex.ToString(), DeviceID, ProtocolType);
            }
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
			          "RENBETIXTerminalAdapterDevice Constructor", DeviceID, ProtocolType);
        }
        /// <summary>
        /// Initialisiert das RENBETIXTerminalAdapterDevice-Objekt
        /// </summary>
        public override void Init()
        {
            // A disposed object cannot be re-initialised; otherwise Init may run again and
            // replaces watch, adapter and device data.
            if (Disposed == true)
                throw new Exception($"DeviceId '{DeviceID}' RENBETIXTerminalAdapterDevice-Objekt disposed. Methode nicht ausführbar.");

            _Watch = new Stopwatch();
            UpdEffectMode = RENBETIXTerminalAdapterDevice.GetUpdateEffectMode();

            // Init does not connect; connected stays false until Connect succeeds.
            connected = false;
            TerminalModel terminal = _SysEnv.TerminalService.Get(DeviceID);
            // One adapter is created per Init call from the loaded terminal record.
            _TerminalAdapter = _SysEnv.TerminalAdapterFactoryService.Create(terminal);

            // Copies record metadata into the base terminal fields; enums are stored as int or as
            // their names, e.g. the protocol as Protocol.ToString().
            tGroup = (int)terminal.TGroup;
            description = terminal.Description;
            deviceType = terminal.DeviceType.ToString();
            protocolType = terminal.Protocol.ToString();
            serialNumber = terminal.SerialNumber;
            connectionType = (int)terminal.ConnectionType;

            // Subclass hook that receives the freshly created adapter, so device data and terminal
            // use the same instance.
            _DeviceData = CreateDeviceData(_Logger, _SysEnv, DeviceID, _TerminalAdapter, terminal.Protocol);

            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                          "RENBETIXTerminalAdapterDevice Init beendet", DeviceID, ProtocolType);
        }
        /// <summary>
        /// DeInitialisiert das RENBETIXTerminalAdapterDevice-Objekt
        /// </summary>
        public override void DeInit()
        {
            // Returns at once when disposed, so calls after disposal do nothing.
            if (Disposed == true) return;
            // Disconnects first, so the adapter connection is closed before the adapter's own
            // DeInit.
            DisConnect();
            if (_TerminalAdapter != null)
                _TerminalAdapter.DeInit();

            if (_DeviceData != null)
                _DeviceData.DeviceDataSet.Clear();

            if (_Watch != null)
                _Watch.Stop();
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                "RENBETIXTerminalAdapterDevice DeInit beendet", DeviceID, ProtocolType);
        }
        /// <summary>
        /// Verbindung öffnen
        /// </summary>
        public override void Connect()
        {
            if (_TerminalAdapter == null)
                throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");

            try
            {
                // connected takes the adapter's own result; if Connect throws, the exception is
                // logged and connected keeps its previous value.
                connected = _TerminalAdapter.Connect();
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpenConnection"),
                    ex.ToString(),
                    DeviceID,
                    ProtocolType);
            }
        }
        /// <summary>
        /// Verbindung schliessen wenn Server-ID = 0, sonst bleibt der Prozess resident
        /// </summary>
        public override void DisConnect()
        {
            try
            {
                // The null-conditional call skips a missing adapter without error.
                _TerminalAdapter?.Disconnect();
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sConnectionClosed"), ex.ToString(), DeviceID, ProtocolType);
            }
            finally
            {
                // Reset in finally, so the state reads disconnected even when the adapter throws
                // or is missing.
                connected = false;
                connectionHandle = 0;
            }
        }

        protected override void SetTerminalState(TSSetToDeviceResult result)
        {
        }

        public override void GetTerminalState()
        {
        }

        public override void SaveTerminalState()
        {
        }
        /// <summary>
        /// Holt sich die neueste Event-ID des Terminals und die Anzahl der IDCards
        /// </summary>
        public override TSSetToDeviceResult GetOpModeFromDevice()
        {
            // Default flag set for callers without flags; GetConnectState has no matching branch
            // in the overload below, so it triggers no adapter call.
            return GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetConnectState
                    | TSGetOPModeFromDeviceActions.GetTECount
					| TSGetOPModeFromDeviceActions.GetIDCardCount
                    | TSGetOPModeFromDeviceActions.GetSerialNumber
                    | TSGetOPModeFromDeviceActions.GetFirmwareVersion
                    | TSGetOPModeFromDeviceActions.GetTime
                    | TSGetOPModeFromDeviceActions.GetControllerType);
        }
        /// <summary>
        /// Holt sich die neueste Event-ID des Terminal und die Anzahl der IDCards.
        /// Übergibt über actions braucht werden Informationen
        /// </summary>
        public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        {
            if (Disposed == true) throw new Exception($"DeviceId '{DeviceID}' RENBETIXTerminalAdapterDevice-Objekt disposed. Methode nicht ausführbar.");
            if (_TerminalAdapter == null) throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");

            TSSetToDeviceResult result = TSSetToDeviceResult.Error;
            string errorMessage = string.Empty;            
            
            try
            {
                // Flags are handled in a fixed order: event count, card count, time, then terminal
                // info. The first adapter call that throws skips the rest.
                if (actions.HasFlag(TSGetOPModeFromDeviceActions.GetTECount))
                    _TerminalAdapter.ReceiveTerminalEventCount();

                if (actions.HasFlag(TSGetOPModeFromDeviceActions.GetIDCardCount))
                    _TerminalAdapter.ReceiveIdCardCount();

                if (actions.HasFlag(TSGetOPModeFromDeviceActions.GetTime))
                    _TerminalAdapter.ReceiveTime();

                // One ReceiveTerminalInfo call covers serial number, firmware version and
                // controller type; actions = GetSerialNumber | GetFirmwareVersion calls it once.
                // Despite the blank line, the call below is the body of this if.
                if (actions.HasFlag(TSGetOPModeFromDeviceActions.GetSerialNumber) 
                    || actions.HasFlag(TSGetOPModeFromDeviceActions.GetFirmwareVersion) 
                    || actions.HasFlag(TSGetOPModeFromDeviceActions.GetControllerType))

                _TerminalAdapter.ReceiveTerminalInfo();

                // Ok only when every requested call returned without exception; with no flags set,
                // the result is Ok without any adapter call.
                result = TSSetToDeviceResult.Ok;
            }
            catch (Exception ex)
            {
                // Only the exception message, prefixed with OPMode, is kept in lastErrorMessage;
                // the full exception goes to the log.
                lastErrorMessage = "OPMode: " + ex.Message;
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpMode"), 
                    $"Ausnahmefehler beim Abrufen OpMode. {ex}",
                    DeviceID,
                    ProtocolType);
            }

            if (result == TSSetToDeviceResult.Ok)
            {
                // lastGetOpModeOk records successful polls only.
                lastGetOpModeOk = DateTime.Now;
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpMode"),
                     $"OpMode abgerufen. Action={actions}",
                    DeviceID, ProtocolType, result.ToString(), 0);
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpMode"),
                    $"Beim Abrufen OpMode sind Fehler aufgetreten. Action={ actions}",
                    DeviceID, ProtocolType, result.ToString(), 0);
            }
            // Outside the try, so an exception from UpdateTerminalState reaches the caller. This
            // method writes lastErrorMessage only on failure, so on Ok the adapter gets whatever
            // value it held before.
            _TerminalAdapter.UpdateTerminalState(result, lastErrorMessage);
            return result;
        }
        /// <summary>
        /// Sendet Daten gemäß Action
        /// </summary>
        /// <param name="action"></param>
        /// <param name="dataToSend"></param>
        /// <returns></returns>
        public override TSSetToDeviceResult SetToDevice(int action, string dataToSend)
        {
            if (Disposed == true) throw new Exception($"DeviceId '{DeviceID}' CTITCDevice -Objekt disposed. Methode nicht ausführbar.");
            if (_TerminalAdapter == null) throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");

            TSSetToDeviceResult result = TSSetToDeviceResult.Error;

            try
            {
                // The int is cast to the flag enum without a range check and its bits are passed
                // on as they are; the numeric value of SendAllCards, for example, sends all cards.
                result = _TerminalAdapter.SendBaseData((TSSetHardwareDefToDeviceActions)action);
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                   TSEnvironment.ResMgr.GetString("sSendBaseData"),
                    $"Ausnahmefehler beim Senden der Basisdaten. {ex}",
                   DeviceID,
                   ProtocolType);
            }
            return result;
        }
        /// <summary>
        /// Sendet Kartendaten an das Terminal, Parameter nicht verwenden
        /// </summary>
        public override TSSetToDeviceResult SendIDCardsFromDB(string whereIDCardsClausel)
        {
            if (Disposed == true) throw new Exception($"DeviceId '{DeviceID}' RENBETIXTerminalAdapterDevice-Objekt disposed. Methode nicht ausführbar.");
            if (_TerminalAdapter == null) throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");

            TSSetToDeviceResult result = TSSetToDeviceResult.Error;
            _Watch.Restart();

            try
            {
                // The clause is not consulted, so every call sends all cards; CTITCDevice instead
                // rejects clauses that lack 1=1.
                result = _TerminalAdapter.SendBaseData(TSSetHardwareDefToDeviceActions.SendAllCards);
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sSendIDCards"), 
                    $"Ausnahmefehler beim Senden der Ausweise. {ex}",
                    DeviceID,
                    ProtocolType);
            }
            return result;
        }
        /// <summary>
        /// Prüft ob Auftrag zum Holen der Ereignisse für diese Terminal vorliegt und holt diese
        /// </summary>		
        public override TSGetTEResult GetTE2DB(bool forceGet)
        {
            if (Disposed == true) throw new Exception($"DeviceId '{DeviceID}' RENBETIXTerminalAdapterDevice-Objekt disposed. Methode nicht ausführbar.");
            if (_TerminalAdapter == null) throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");

            TSGetTEResult result = TSGetTEResult.Error;

            try
            {
                // forceGet is not forwarded; the adapter always receives false.
                result = _TerminalAdapter.ReceiveTerminalEvents(false);
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sGetTE"),
                    $"Ausnahmefehler beim Abrufen der Terminalereignisse. {ex.ToString()}",
                    DeviceID,
                    ProtocolType);
            }
            return result;
        }
        /// <summary>
        /// Parsed den Puffer aus den abgeholten Ereignissen  ob Auftrag zum Holen der Ereignisse für diese Terminal vorliegt und holt diese
        /// </summary>		
        public override void ParseTE(bool force)
        {
            if (Disposed == true) throw new Exception($"DeviceId '{DeviceID}' RENBETIXTerminalAdapterDevice-Objekt disposed. Methode nicht ausführbar.");
            if (_TerminalAdapter == null) throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");

            try
            {
                // Parsing of the fetched events is left entirely to the adapter; force does not
                // change the call.
                _TerminalAdapter.TerminalEventsParse();
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sParseTE"),
                    $"Ausnahmefehler beim Parsen der Terminalereignisse. {ex.ToString()}",
                    DeviceID,
                    ProtocolType);
            }
        }
        /// <summary>
        /// Prüft ob die Lizenz vorliegt
        /// </summary>
        /// <param name="licence">Tcs Lizenz</param>
        /// <returns>Ist die Lizenz gültig</returns>
        protected override bool CheckTerminalLicence(TSLicence licence)
        {
            // Checks only the adapter, not Disposed; the licence decision rests with the adapter.
            if (_TerminalAdapter == null) throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");
            return _TerminalAdapter.CheckTerminalLicence(licence);
        }

        /// <summary>
        /// Init reads this default by class name; CTITCDevice hides it with its own static method.
        /// </summary>
        public static TSUpdateEffectModes GetUpdateEffectMode()
        {
            return TSUpdateEffectModes.None;
        }
    }
}
