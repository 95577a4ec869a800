/*
 * Keeps a list of DataHub connection models, one for each enabled terminal whose device type is
 * supported, and pushes each terminal's pending events and a heartbeat to DataHub. InitConnections
 * sets the event interval and builds the list through UpdateConnections. Send is then called
 * repeatedly and uses two timestamps to decide whether events, a heartbeat, both or neither are
 * due. Events are mapped to BuchungModel objects, converted by the DataHub service and sent; on
 * success the returned URL is stored on each fetched event. DeinitConnections empties the list and
 * turns sending off until InitConnections runs again. Send, UpdateConnections and
 * DeinitConnections log exceptions instead of passing them on.
 */
using RENBETIX.Extensions.Logging.Abstracts;
using RENBETIX.Extensions.Signing.RSA.Abstracts;
using RENBETIX.Extensions.Signing.RSA.Abstracts.Interfaces;
using RENBETIX.Extensions.ZW.Abstracts.Models;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Helpers;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using IdentityManagement.Client.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using TService;

namespace RENBETIX.TService.ComponentDataHub.Services
{
    public class DataHubConnectionLegacyService : IDataHubConnectionLegacyService
    {
        /// <summary>
        /// Device types accepted by UpdateConnections. A terminal is kept only if its DeviceType
        /// equals one of these entries; the test uses Any, so the order and any repeats of entries
        /// have no effect.
        /// </summary>
        private readonly TSDeviceTypes[] _SupportedDeviceTypes = new TSDeviceTypes[] { TSDeviceTypes.Timi2LAN, TSDeviceTypes.Timi2WLAN, TSDeviceTypes.TimiLAN, TSDeviceTypes.TimiWLAN,
                                                                                      TSDeviceTypes.TimiProLAN, TSDeviceTypes.TimiProWLAN, TSDeviceTypes.Timi2, TSDeviceTypes.Timi2MOBILE, TSDeviceTypes.TimiPro, TSDeviceTypes.TimiPro };
        /// <summary>
        /// Source text for every log entry of this class. The constructor replaces the empty
        /// default with the resource string looked up under "sDataHubConnectionLegacyService".
        /// </summary>
        private readonly string _LogMessage = string.Empty;
        /// <summary>
        /// Connections currently served. Entries added through AddOrUpdateConnection are unique by
        /// DeviceId. UpdateConnections rebuilds the list, DeinitConnections empties it, and both
        /// send loops walk it.
        /// </summary>
        private readonly List<DataHubConnectionModel> _ActiveConnections = new List<DataHubConnectionModel>();
        /// <summary>
        /// Fixed heartbeat period of 3600 seconds, so each connection gets at most one heartbeat
        /// per hour, however often Send is called.
        /// </summary>
        private readonly int _SendHeartbeatIntervallSeconds = 3600;
        /// <summary>
        /// Event send period in seconds. It stays 0, with sending off, until InitConnections stores
        /// a positive value; DeinitConnections sets it to -1. Only values above zero let Send run.
        /// </summary>
        private int _SendTerminaleventIntervallSeconds = 0;
        /// <summary>
        /// MinValue makes the due check in SendTerminalEvents true on the first Send after
        /// construction or InitConnections, because MinValue plus the interval lies far in the
        /// past.
        /// </summary>
        private DateTimeOffset _LastSendTerminalEvents = DateTimeOffset.MinValue; //Wenn Start LastSendTerminalevents gleich "0" gesetzt wird zum senden der Terminalevents
        /// <summary>
        /// Same role for the heartbeat: MinValue makes a heartbeat due on the first Send that
        /// passes the enable check.
        /// </summary>
        private DateTimeOffset _LastSendTerminalHeartbeat = DateTimeOffset.MinValue;

        private readonly ITerminalService _TerminalService;
        private readonly IIdCardService _TSIdCardService;
        private readonly ITerminalEventService _TSTerminalEventSerivce;
        private readonly IDataHubConnectionModelFactoryService _DataHubConnectionFactoryService;
        private readonly IDataHubService _DataHubService;
        private readonly IDataHubConnectionService _DataHubConnectionService;

        /// <summary>
        /// Gets the value is the SendTerminalevents active?
        /// </summary>
        /// <returns></returns>
        private bool IsEnabledSend { get { return _SendTerminaleventIntervallSeconds > 0; } }

        /// <summary>
        /// Returns the field itself, not a copy, so any change made through this property alters
        /// the list that Send iterates.
        /// </summary>
        public List<DataHubConnectionModel> ActiveConnections { get { return _ActiveConnections; } }

        /// <summary>
        /// Every dependency is required. A null argument throws ArgumentNullException naming that
        /// parameter before the log source text is loaded.
        /// </summary>
        public DataHubConnectionLegacyService(ITerminalService terminalService, IDataHubConnectionModelFactoryService dataHubConnectionFactoryService, IIdCardService tsIdCardService,
            ITerminalEventService tsTerminalEventSerivce, IDataHubService dataHubService,
            IDataHubConnectionService dataHubConnectionService)
        {
            _TerminalService = terminalService ?? throw new ArgumentNullException("terminalService");
            _TSIdCardService = tsIdCardService ?? throw new ArgumentNullException("tsIdCardService");
            _TSTerminalEventSerivce = tsTerminalEventSerivce ?? throw new ArgumentNullException("tsTerminalEventSerivce");
            _DataHubConnectionFactoryService = dataHubConnectionFactoryService ?? throw new ArgumentNullException("dataHubConnectionFactoryService");
            _DataHubService = dataHubService ?? throw new ArgumentNullException("dataHubService");
            _DataHubConnectionService = dataHubConnectionService ?? throw new ArgumentNullException("dataHubConnectionService");

            _LogMessage = TSEnvironment.ResMgr.GetString("sDataHubConnectionLegacyService");
        }

        /// <summary>
        /// InitConnections
        /// </summary>
        /// <param name="sendTerminaleventIntervallSeconds"></param>
        public void InitConnections(int sendTerminaleventIntervallSeconds)
        {
            // Three cases. Zero or a negative value is still stored but leaves sending off. Values
            // from 1 to 29 are raised to 30. Values of 30 and above are used as given. Example: 10
            // becomes 30 and is logged as the allowed minimum.
            if (sendTerminaleventIntervallSeconds <= 0)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.System, _LogMessage, $"DataHubSendTerminalevents nicht aktiv");
            }
            else if (sendTerminaleventIntervallSeconds < 30)
            {
                sendTerminaleventIntervallSeconds = 30;
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.System, _LogMessage, $"DataHubSendTerminalevents erlaubter Minimalwert {sendTerminaleventIntervallSeconds}");
            }

            _SendTerminaleventIntervallSeconds = sendTerminaleventIntervallSeconds;
            // Resetting both timestamps makes the next Send deliver events and a heartbeat at
            // once, even after an earlier Init and Deinit cycle.
            _LastSendTerminalEvents = DateTimeOffset.MinValue;
            _LastSendTerminalHeartbeat = DateTimeOffset.MinValue;

            // The connection list is built even when sending is off, so ActiveConnections reflects
            // the current terminals whatever the interval is.
            UpdateConnections();

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, _LogMessage, "InitConnections started");
        }

        /// <summary>
        /// DeinitConnections
        /// </summary>
        public void DeinitConnections()
        {
            try
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, _LogMessage, $"DeinitConnections Close all _ActiveConnections ...");

                _ActiveConnections.Clear();

                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, _LogMessage, "DeinitConnections stopped");
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(DeinitConnections)}: {ex}");
            }
            finally
            {
                // Runs in finally, so sending is off even if clearing or logging throws. Send then
                // returns at its IsEnabledSend check until InitConnections runs again.
                _SendTerminaleventIntervallSeconds = -1;
                _LastSendTerminalEvents = DateTimeOffset.MinValue;
                _LastSendTerminalHeartbeat = DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// Updates all Connections found by TerminalAuthentication
        /// </summary>
        /// <remarks>
        /// New Connections will be added
        /// </remarks>
        public void UpdateConnections()
        {
            try
            {
                TerminalModel[] terminalModels = _TerminalService.GetAll();
                // GetAll may return null; the null-conditional chain then yields null, which is
                // handled together with the empty case below. The filter keeps terminals that are
                // not Disabled and whose DeviceType is in _SupportedDeviceTypes.
                var supportedTerminalModels = terminalModels?.Where(t => !t.Disabled).Where(t => _SupportedDeviceTypes.Any(s => s == t.DeviceType)).ToArray();
                if (supportedTerminalModels == null || supportedTerminalModels.Length == 0)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDataHubConnector"), $"UpdateConnections. supported terminals null or disabled");

                    // With no supported terminal left, every connection is dropped, not only the
                    // stale ones.
                    _ActiveConnections.Clear(); //Remove all existing connections
                    return;
                }

                //Remove inactive connections
                int removeCount = _ActiveConnections.RemoveAll(c => !supportedTerminalModels.Select(ta => ta.DeviceId).Contains(c.DeviceId));
                // removeCount is the number of connections dropped because their DeviceId matches
                // no supported terminal, for example a terminal that was disabled or changed to an
                // unsupported type.
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, _LogMessage, $"UpdateConnections _ActiveConnections '{_ActiveConnections.Count}' removed Connection '{removeCount}'");

                //Update ActiveConnections
                foreach (var t in supportedTerminalModels)
                {
                    try
                    {
                        // Each terminal is handled in its own try, so a failure is logged with
                        // that DeviceId and the other terminals are still processed. If the
                        // failure happens after an old connection was removed, that device has no
                        // connection until the next run.
                        AddOrUpdateConnection(t);
                    }
                    catch (Exception ex)
                    {
                        TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"failed to create DataHubConnectionModel DeviceId {t.DeviceId}. {ex}", t.DeviceId);
                    }
                }

                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, _LogMessage, $"UpdateConnections _ActiveConnections '{_ActiveConnections.Count}'");
            }
            catch (Exception ex)
            {
                // An exception from GetAll or the filtering ends up here before the list is
                // touched, so the existing connections stay as they were.
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(UpdateConnections)}: {ex}");
            }
        }

        /// <summary>
        /// AddConnection to Active Connections
        /// </summary>
        /// <param name="dataHubConnectionModel"></param>
        /// <returns>added DataHubConnectionModel</returns>
        /// <exception cref="ArgumentNullException"></exception>
        private DataHubConnectionModel AddConnection(DataHubConnectionModel dataHubConnectionModel)
        {
            // No duplicate check is made here; uniqueness by DeviceId relies on
            // AddOrUpdateConnection finding or removing the existing entry first.
            if (dataHubConnectionModel == null) throw new ArgumentNullException(nameof(dataHubConnectionModel));

            _ActiveConnections.Add(dataHubConnectionModel);
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, _LogMessage, $"AddConnection added DeviceId {dataHubConnectionModel.DeviceId} Serialnumber {dataHubConnectionModel.SerialNumber}");
            return dataHubConnectionModel;
        }

        /// <summary>
        /// Sendet Terminalereignisse und Heartbeat an DataHub
        /// </summary>
        public void Send(CancellationToken cancellationToken)
        {
            // Events are handled first, then the heartbeat. Each has its own interval check, so
            // one call may send either, both or neither.
            try
            {
                // IsEnabledSend is false before InitConnections, after DeinitConnections and when
                // a non-positive interval was given.
                if (!IsEnabledSend) //if SendTerminalevents and Heartbeat disabled return
                    return;

                // Returning here leaves both timestamps unchanged, so events and a heartbeat are
                // due as soon as a connection appears.
                if (_ActiveConnections == null || _ActiveConnections.Count <= 0)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, _LogMessage, $"No TerminalAuthentications found.");
                    return;
                }

                //send TerminalEvents 
                SendTerminalEvents(cancellationToken);

                //send Heartbeat
                SendHeartbeat(cancellationToken);
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(Send)}: {ex}");
            }
        }

        /// <summary>
        /// send TerminalEvents to DataHub
        /// </summary>
        private void SendTerminalEvents(CancellationToken cancellationToken)
        {
            try
            {
                //determine whether Send is triggered
                bool sendNow = _LastSendTerminalEvents.AddSeconds(_SendTerminaleventIntervallSeconds) < DateTimeOffset.Now;
                // sendNow is true once the full interval has passed since _LastSendTerminalEvents.
                // Example with 30 seconds and the last round at time t: a call at t plus 20
                // seconds returns here, a call at t plus 31 seconds sends.
                if (!sendNow)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Development | TSLogCategories.Businesslayer, _LogMessage, $"SendTerminalEvents SendNow '{sendNow}' _LastSendTerminalEvents '{_LastSendTerminalEvents}'");
                    return;
                }

                //Send Terminalevnts
                try
                {
                    // Each connection is sent in its own try, so one device's failure does not
                    // stop the others.
                    foreach (var dataHubConnectionModel in _ActiveConnections)
                    {
                        try
                        {
                            SendTerminalEventsToDataHub(cancellationToken, dataHubConnectionModel);
                        }
                        catch (Exception ex)
                        {
                            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendTerminalEvents)}: {ex}");
                        }
                    }
                }
                finally
                {
                    // Set in finally, after the loop, so the next period counts from the end of
                    // this round even when sends failed; a failed device is retried only after a
                    // full interval.
                    _LastSendTerminalEvents = DateTimeOffset.Now;
                }
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendTerminalEvents)}: {ex}");
            }
        }

        /// <summary>
        /// Send Heartbeat to DataHub
        /// </summary>
        private void SendHeartbeat(CancellationToken cancellationToken)
        {
            try
            {
                //determine whether Send is triggered
                bool sendNow = _LastSendTerminalHeartbeat.AddSeconds(_SendHeartbeatIntervallSeconds) < DateTimeOffset.Now;
                // Same rule as for events, but with the fixed 3600-second period.
                if (!sendNow)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Development | TSLogCategories.Businesslayer, _LogMessage, $"SendHeartbeat SendNow '{sendNow}' _LastSendTerminalHeartbeat '{_LastSendTerminalHeartbeat}'");
                    return;
                }

                try
                {
                    foreach (var dataHubConnectionModel in _ActiveConnections)
                    {
                        try
                        {
                            SendHeartbeatModelToDataHub(cancellationToken, dataHubConnectionModel);
                        }
                        catch (Exception ex)
                        {
                            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendHeartbeat)}: {ex}");
                        }
                    }

                    // The timestamp logged here is still the previous heartbeat time, because the
                    // field is updated only in the finally below.
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, _LogMessage, $"SendHeartbeat ActiveConnections '{_ActiveConnections.Count}' _LastSendTerminalHeartbeat '{_LastSendTerminalHeartbeat}'");
                }
                finally
                {
                    // As with events, the next heartbeat round waits a full period from now,
                    // whether or not the sends succeeded.
                    _LastSendTerminalHeartbeat = DateTimeOffset.Now;
                }
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendHeartbeat)}: {ex}");
            }
        }

        /// <summary>
        /// SendTerminalEvents to DataHub
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        private void SendTerminalEventsToDataHub(CancellationToken cancellationToken, DataHubConnectionModel dataHubConnectionModel)
        {
            // These checks sit outside the try, so a null connection or a blank SerialNumber
            // throws to the per-connection catch in SendTerminalEvents instead of being logged
            // here with the DeviceId.
            if (dataHubConnectionModel == null) throw new ArgumentNullException(nameof(dataHubConnectionModel));
            if (string.IsNullOrWhiteSpace(dataHubConnectionModel.SerialNumber)) throw new ArgumentNullException(nameof(dataHubConnectionModel.SerialNumber));

            TerminalEventModel[] teModels = new TerminalEventModel[0];

            try
            {
                // Asks the terminal event service for this device's events, passing 100. Only the
                // events returned here are marked after a successful send.
                teModels = _TSTerminalEventSerivce.GetAllNotSendedDataHubForDeviceId(dataHubConnectionModel.DeviceId, 100);
                // An empty list, never null, comes back when there are no events or none could be
                // mapped. A mapping exception goes to the catch below, and then nothing is sent or
                // marked.
                List<DataHub.Service.NSwag.DataHubSendEventsDataModel> dataHubSendEventsDataModels = CreateDataHubSendEventsDataModel(teModels);
                if (dataHubSendEventsDataModels == null || dataHubSendEventsDataModels.Count <= 0)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, _LogMessage, $"Keine Terminalereignisse zum Senden vorhanden", dataHubConnectionModel.DeviceId);
                    return;
                }

                string sender = dataHubConnectionModel.SerialNumber + @"://TS";
                // typeof(BuchungModel) is passed as the payload type. A non-blank returned URL
                // counts as success; a blank one leaves every event unmarked and logs nothing.
                string deviceEventUrl = _DataHubService.SendEventsToDataHub(cancellationToken, dataHubSendEventsDataModels, typeof(BuchungModel), dataHubConnectionModel, sender);

                if (!string.IsNullOrWhiteSpace(deviceEventUrl))
                {
                    // Every fetched event gets the URL, including any that the mapping skipped
                    // because it returned null.
                    foreach (var teModel in teModels)
                    {
                        _TSTerminalEventSerivce.UpdateSendToDatahubUrl(teModel.TEventId, deviceEventUrl);
                    }
                    // The logged count is the number of DataHub models, which can differ from the
                    // number of events marked above.
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, _LogMessage, $"{dataHubSendEventsDataModels.Count} Terminalereignisse an DataHub '{deviceEventUrl}' gesendet", dataHubConnectionModel.DeviceId);
                }
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendTerminalEventsToDataHub)}: {ex}", dataHubConnectionModel.DeviceId);
            }
        }

        /// <summary>
        /// Send Heartbeat to Datahub
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        private void SendHeartbeatModelToDataHub(CancellationToken cancellationToken, DataHubConnectionModel dataHubConnectionModel)
        {
            // As with events, these checks throw to the per-connection catch in SendHeartbeat.
            if (dataHubConnectionModel == null) throw new ArgumentNullException(nameof(dataHubConnectionModel));
            if (string.IsNullOrWhiteSpace(dataHubConnectionModel.SerialNumber)) throw new ArgumentNullException(nameof(dataHubConnectionModel.SerialNumber));

            try
            {
                // CreateHeartbeatModel returns null when the terminal is unknown or building the
                // model fails; that is logged as an error and nothing is sent.
                HeartbeatModel heartbeatModel = CreateHeartbeatModel(dataHubConnectionModel);
                if (heartbeatModel == null)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendHeartbeat)}. HeartbeatModel null", dataHubConnectionModel.DeviceId);
                    return;
                }

                List<DataHub.Service.NSwag.DataHubSendEventsDataModel> dataHubSendEventsDataModels = _DataHubService.CreateDataHubSendEventsDataModels(heartbeatModel);
                if (dataHubSendEventsDataModels == null || dataHubSendEventsDataModels.Count <= 0)
                    return;

                string sender = dataHubConnectionModel.SerialNumber + @"://TS";

                // Uses the same sender format as for events, with typeof(HeartbeatModel) as the
                // payload type. A blank URL is logged as an error, and the next attempt comes only
                // in the next heartbeat period.
                string deviceEventUrl = _DataHubService.SendEventsToDataHub(cancellationToken, dataHubSendEventsDataModels, typeof(HeartbeatModel), dataHubConnectionModel, sender);

                if (!string.IsNullOrWhiteSpace(deviceEventUrl))
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, _LogMessage, $"Heartbeat an DataHub gesendet. Uri '{deviceEventUrl}'", dataHubConnectionModel.DeviceId);
                }
                else
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, _LogMessage, $"Heartbeat nicht gesendet", dataHubConnectionModel.DeviceId);
                }
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendHeartbeatModelToDataHub)}: {ex}", dataHubConnectionModel.DeviceId);
            }
        }

        /// <summary>
        /// Create HeartbeatModel
        /// </summary>
        /// <param name="dataHubConnection"></param>
        /// <returns>HeartbeatModel</returns>
        private HeartbeatModel CreateHeartbeatModel(DataHubConnectionModel dataHubConnection)
        {
            // A null connection returns null without logging.
            if (dataHubConnection == null) return null;

            try
            {
                // The terminal record is read again instead of being taken from the connection, so
                // the heartbeat carries the current IP address, description and device type.
                TerminalModel terminalModel = _TerminalService.GetActual(dataHubConnection.DeviceId);
                if (terminalModel == null)
                    return null;

                // Version of the assembly containing this class; it is sent as the TServiceVersion
                // entry of Values.
                Version tSerivceVer = typeof(DataHubConnectionLegacyService).Assembly.GetName().Version;

                // terminalState may be null; the null-conditional reads below then fall back to
                // the terminal record or "unknown".
                var terminalState = _TerminalService.GetTerminalState(terminalModel.DeviceId);

                // Each text falls back to "unknown" when blank. The serial number is taken from
                // the state first, then from the terminal record; for example, a blank state
                // serial and a record serial "X9" give "X9". SoftwareVersion comes only from the
                // state's FirmwareVersion.
                HeartbeatModel heartbeatModel = new HeartbeatModel()
                {
                    SerialNumber = !string.IsNullOrWhiteSpace(terminalState?.SerialNumber) ? terminalState?.SerialNumber : (string.IsNullOrWhiteSpace(terminalModel.SerialNumber) ? @"unknown" : terminalModel.SerialNumber),
                    Host = string.IsNullOrWhiteSpace(terminalModel.IPAddress) ? @"unknown" : terminalModel.IPAddress,
                    Name = string.IsNullOrWhiteSpace(terminalModel.Description) ? @"unknown" : terminalModel.Description,
                    SoftwareVersion = string.IsNullOrWhiteSpace(terminalState?.FirmwareVersion) ? @"unknown" : terminalState.FirmwareVersion,
                    Type = terminalModel.DeviceType.ToString(),
                    Values = new Dictionary<string, string>()
                    {
                        { "TServiceVersion", tSerivceVer.ToString() }
                    }
                };

                return heartbeatModel;
            }
            catch (Exception ex)
            {
                // Logged with the Error category, not Exception, and the method then returns null.
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(CreateHeartbeatModel)}: {ex}", dataHubConnection.DeviceId);
            }
            return null;

        }

        /// <summary>
        /// Create DataHubSendEventsDataModel
        /// </summary>
        /// <param name="teModels"></param>
        /// <returns>DataHubSendEventsDataModel list</returns>
        private List<DataHub.Service.NSwag.DataHubSendEventsDataModel> CreateDataHubSendEventsDataModel(TerminalEventModel[] teModels)
        {
            // The method never returns null: every early exit returns this empty list, which
            // SendTerminalEventsToDataHub treats as nothing to send.
            var dataHubSendEventsDataModel = new List<DataHub.Service.NSwag.DataHubSendEventsDataModel>();
            if (teModels == null || teModels.Length == 0)
                return dataHubSendEventsDataModel;

            BuchungModel[] buchungModels = CreateBuchungModelsFromTerminalEvent(teModels);
            if (buchungModels == null || buchungModels.Length == 0)
                return dataHubSendEventsDataModel;

            List<DataHub.Service.NSwag.DataHubSendEventsDataModel> dataHubSendEventsData = _DataHubService.CreateDataHubSendEventsDataModels(buchungModels);
            if (dataHubSendEventsData == null || dataHubSendEventsData.Count <= 0)
                return dataHubSendEventsDataModel;

            return dataHubSendEventsData;
        }

        /// <summary>
        /// Mapping from original TerminalEvent to BuchungModel
        /// </summary>
        /// <param name="teModels"></param>
        /// <returns>BuchungModel</returns>
        private BuchungModel[] CreateBuchungModelsFromTerminalEvent(TerminalEventModel[] teModels)
        {
            // A null array throws. The only caller passes a non-empty array.
            if (teModels == null) throw new ArgumentNullException(nameof(teModels));

            var buchungModels = new List<BuchungModel>();

            foreach (TerminalEventModel teModel in teModels)
            {
                try
                {
                    IdCardModel idCardModel = null;
                    // The card lookup is skipped for blank card codes, and the mapper then gets a
                    // null idCardModel. The false argument is passed as it stands.
                    if (!string.IsNullOrWhiteSpace(teModel.CardCode))
                    {
                        idCardModel = _TSIdCardService.Get(teModel.CardCode, false);
                    }

                    // Mapped with source type TSTerminalLegacy. A null result drops only this
                    // event.
                    BuchungModel bModel = BuchungModelMappingHelper.MapTerminalEventModelToBuchungModel(teModel, idCardModel, PresenceSourceType.TSTerminalLegacy);
                    if (bModel == null) continue;
                    buchungModels.Add(bModel);
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, _LogMessage, $"{nameof(CreateBuchungModelsFromTerminalEvent)} CardCode '{teModel.CardCode}': {ex}");
                    // Rethrown after logging, so one failing event stops the whole batch; the
                    // caller then sends and marks nothing for that device in this round.
                    throw;
                }
            }
            return buchungModels.ToArray();
        }

        /// <summary>
        /// Adds or updates an active DataHubconnection for the terminal
        /// </summary>
        /// <param name="terminalModel"></param>
        private void AddOrUpdateConnection(TerminalModel terminalModel)
        {
            if (terminalModel == null) throw new ArgumentNullException(nameof(terminalModel));

            // Existing connection for this device, if any, found by DeviceId.
            DataHubConnectionModel connection = _ActiveConnections.FirstOrDefault(c => terminalModel.DeviceId == c.DeviceId);

            TerminalAuthenticationModel terminalAuthenticationModel = GetTerminalAuthenticationModel(terminalModel);
            // GetTerminalAuthenticationModel falls back to creating a default authentication, so
            // this check only fires if that path yields null.
            if (terminalAuthenticationModel == null) throw new ArgumentNullException(nameof(terminalAuthenticationModel));

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, _LogMessage, $@"AddOrUpdateConnection DeviceId {terminalModel.DeviceId} 
                                                     Serialnumber '{terminalModel.SerialNumber}'
                                                     ConnectionType '{terminalAuthenticationModel.RefConnectionType}' ... ");

            // A device without a connection gets a new one from the factory, added through
            // AddConnection.
            if (connection == null)
            {
                //create and add connection if it not exists
                DataHubConnectionModel dataHubConnectionModel = _DataHubConnectionFactoryService.Create(terminalAuthenticationModel);
                AddConnection(dataHubConnectionModel);
                return;
            }

            //check whether the connection type is unchanged...

            //...yes: keep the existing connection
            if (connection.IsTerminalConnectionType(terminalAuthenticationModel.RefConnectionType))
            {
                // The existing connection is kept as it is whenever the connection type matches,
                // even if other authentication data have changed; only a change of type rebuilds
                // it.
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, _LogMessage, $@"AddOrUpdateConnection DeviceId {terminalModel.DeviceId} already exists. Serialnumber {terminalModel.SerialNumber}");
                return;
            }

            //...no: Delete the old connection and create a new one.
            _ActiveConnections.Remove(connection);
            // If the factory or AddConnection throws after this removal, the device has no
            // connection until the next UpdateConnections run.
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Message | TSLogCategories.Businesslayer, _LogMessage, $@"AddOrUpdateConnection DeviceId {terminalModel.DeviceId} removed. 
                                                     ConnectionType has changed. Serialnumber '{terminalModel.SerialNumber}'");

            DataHubConnectionModel refreshedDataHubConnectionModel = _DataHubConnectionFactoryService.Create(terminalAuthenticationModel);
            AddConnection(refreshedDataHubConnectionModel);
        }

        /// <summary>
        /// Returns the actual or new TerminalAuthenticationModel for the terminal
        /// </summary>
        /// <param name="terminalModel"></param>
        /// <returns>found or new TerminalAuthenticationModel</returns>
        private TerminalAuthenticationModel GetTerminalAuthenticationModel(TerminalModel terminalModel)
        {
            if (terminalModel == null) throw new ArgumentNullException(nameof(terminalModel));

            TerminalAuthenticationModel taModel = _TerminalService.GetActualTerminalAuthentication(terminalModel.DeviceId);

            // An authentication already stored for the device gets type Pelnetor; otherwise a
            // default one is created and typed TService. A device that moves between these two
            // cases changes type, which makes AddOrUpdateConnection rebuild its connection.
            if (taModel != null)//gültige TerminalAuthentication auf TS verwenden
            {
                taModel.RefConnectionType = TSTerminalConnectionTypes.Pelnetor;
            }
            else //TS default TerminalAuthentication erzeugen
            {
                taModel = _TerminalService.CreateDataHubTSTerminalAuthentication(terminalModel);
                taModel.RefConnectionType = TSTerminalConnectionTypes.TService;
            }
            return taModel;
        }

    }
}
