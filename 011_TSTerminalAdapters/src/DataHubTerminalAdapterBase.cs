// Terminals that exchange with the TService through the DataHub service. The terminal's identity in
// the DataHub is "<DeviceType>/<serial number>" ("<DeviceType>/*" for a row without serial number,
// e.g. all mobile apps of a tenant). Bookings ("BuchungModel") and signs of life ("HeartbeatModel")
// arrive as events from that identity; what goes to the terminal is sent as messages to it:
// "TerminalModel" (base data), "SelectListModel" (select lists), "IdCardModel" (cards, a JSON array),
// "ZeiterfassungsprofilModel" / "BerechtigungsprofilModel" (profile document) and "TerminalCommand"
// (SetTime, Reset). The connection is authenticated by DeviceAuthenticationV2Service.
using System;
using System.Collections.Generic;
using System.Linq;
using DataHub.Service.NSwag;
using RENBETIX.Extensions.ZW.Abstracts.Models;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using RENBETIX.TService.TerminalLayer.Models;
using Newtonsoft.Json;
using TService;

namespace TS.TerminalAdapters.TerminalAdapters
{
    public abstract class DataHubTerminalAdapterBase : TerminalAdapterBase
    {
        public const string EventTypeBuchung = nameof(BuchungModel);
        public const string EventTypeHeartbeat = nameof(HeartbeatModel);
        public const string MessageTypeTerminal = nameof(TerminalModel);
        public const string MessageTypeSelectList = nameof(SelectListModel);
        public const string MessageTypeIdCard = nameof(IdCardModel);
        public const string MessageTypeCommand = "TerminalCommand";
        private const int EventsPerRequest = 500;

        protected readonly IIdentityManagementClientFactoryService _IdmClientFactoryService;
        protected readonly ISelectListService _SelectListService;
        protected readonly IMappingTEExtendedService _MappingTEExtendedService;
        protected readonly IDeviceAuthenticationV2Service _DeviceAuthenticationService;
        protected readonly IDataHubConnectionService _DataHubConnectionService;

        protected DataHubConnectionModel _Connection;
        private IDataHubClientServiceV2 _Client;
        private Uri _DataHubUri;

        /// <remarks>The terminal's DataHub credentials come from its DataHub connection (IDataHubConnectionService),
        /// which takes the TService's own secret from IAuthenticationService; the adapter does not use it itself.</remarks>
        protected DataHubTerminalAdapterBase(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IIdentityManagementClientFactoryService idmClientFactoryService, IAuthenticationService authenticationService, ISelectListService selectListService,
            IMappingTEExtendedService mappingTEExtendedService, IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel)
        {
            _IdmClientFactoryService = idmClientFactoryService ?? throw new ArgumentNullException(nameof(idmClientFactoryService));
            _SelectListService = selectListService ?? throw new ArgumentNullException(nameof(selectListService));
            _MappingTEExtendedService = mappingTEExtendedService ?? throw new ArgumentNullException(nameof(mappingTEExtendedService));
            _DeviceAuthenticationService = deviceAuthenticationService ?? throw new ArgumentNullException(nameof(deviceAuthenticationService));
            _DataHubConnectionService = dataHubConnectionService ?? throw new ArgumentNullException(nameof(dataHubConnectionService));
        }

        /// <summary>The terminal's identity in the DataHub (after Connect).</summary>
        public string IdentityToken => _Connection?.SerialNumber;

        private bool IsWildcardIdentity => IdentityToken != null && IdentityToken.EndsWith("/*", StringComparison.Ordinal);

        protected string MandantToken => _Connection.AuthPrincipalModel?.MandantToken ?? _Connection.MandantToken;

        #region connection

        /// <summary>Authenticates the terminal's DataHub connection and opens a client to the first DataHub that answers.</summary>
        public override bool Connect()
        {
            _Client = null;
            _Connection = _DataHubConnectionService.GetOrCreateConnection(_TerminalModel);
            _Connection.InitSerialNumber(_TerminalModel.DeviceType.ToString());

            if (!_DeviceAuthenticationService.TryAuthenticate(_Connection))
            {
                Log(TSLogCategories.Error, $"Terminal '{IdentityToken}' nicht am DataHub authentifiziert.");
                UpdateTerminalState(TSSetToDeviceResult.Error, "DataHub: nicht authentifiziert");
                return false;
            }

            foreach (var service in _Connection.DataHubServices ?? new IdentityManagement.Service.NSwag.IdmServiceModel[0])
            {
                if (string.IsNullOrWhiteSpace(service?.ConnectionUrl)) continue;
                try
                {
                    var client = _IdmClientFactoryService.CreateDataHubV2Client(service.ConnectionUrl, _Connection.AuthPrincipalModel.AuthToken, _Connection.AuthPrincipalModel.IsJWT);
                    // cheap round trip: the last message sent to this terminal
                    client.GetMessages(IdentityToken, MessageTypeCommand, null, MandantToken, true);
                    _Client = client;
                    _DataHubUri = new Uri(service.ConnectionUrl.Trim());
                    // a terminal new to this DataHub starts with all its bookings there (the marker only advances)
                    _TerminalService.UpdateTerminalStateTELastMaxSendedDataHub(DeviceId, DateTimeOffset.MinValue, _DataHubUri);
                    Log(TSLogCategories.Debug, $"Verbunden mit DataHub '{_DataHubUri}' als '{IdentityToken}'.");
                    return true;
                }
                catch (Exception ex)
                {
                    Log(TSLogCategories.Error, $"DataHub '{service.ConnectionUrl}' nicht erreichbar: {ex.Message}");
                }
            }
            UpdateTerminalState(TSSetToDeviceResult.Error, "DataHub nicht erreichbar");
            return false;
        }

        public override void Disconnect()
        {
            _Client = null;
        }

        private IDataHubClientServiceV2 Client => _Client ?? throw new InvalidOperationException($"DeviceId '{DeviceId}': keine Verbindung zum DataHub.");

        /// <summary>Sends one message per data item to the terminal's identity.</summary>
        protected TSSetToDeviceResult SendMessage(string messageType, params (object data, string tag)[] items)
        {
            try
            {
                var messages = items.Select(i => new DataHubSendMessagesDataModel
                {
                    Data = i.data as string ?? JsonConvert.SerializeObject(i.data),
                    Tag = i.tag,
                    TimeStamp = DateTimeOffset.Now
                }).ToList();
                Client.SendMessages(IdentityToken, messageType, messages, MandantToken);
                _TerminalService.UpdateTerminalStateLastSendMessageDataHub(DeviceId, DateTimeOffset.Now, _DataHubUri);
                Log(TSLogCategories.Debug, $"{messages.Count} Nachricht(en) '{messageType}' an '{IdentityToken}' gesendet.");
                return TSSetToDeviceResult.Ok;
            }
            catch (Exception ex)
            {
                Log(TSLogCategories.Exception, $"Senden '{messageType}' an '{IdentityToken}': {ex}");
                return TSSetToDeviceResult.Error;
            }
        }

        /// <summary>Data of the last message of a type sent to the terminal, or null.</summary>
        protected string GetLastSentMessage(string messageType)
        {
            return Client.GetMessages(IdentityToken, messageType, null, MandantToken, true)?.OrderByDescending(m => m.Sended).FirstOrDefault()?.Data;
        }

        /// <summary>Events of a type from the terminal's identity (all "<DeviceType>/..." identities for a wildcard one), oldest first.</summary>
        private List<DataModel> GetTerminalEvents(string eventType, DateTimeOffset? since, bool latestOnly = false)
        {
            var result = new List<DataModel>();
            string identity = IsWildcardIdentity ? null : IdentityToken;
            string prefix = IdentityToken.Substring(0, IdentityToken.Length - 1);
            DateTime? from = since?.UtcDateTime;
            while (true)
            {
                var page = Client.GetEvents(eventType, from, MandantToken, latestOnly, identity, null, null, null, latestOnly ? (int?)null : EventsPerRequest) ?? new DataModel[0];
                result.AddRange(page.Where(e => !IsWildcardIdentity || (e.IdentityToken ?? "").StartsWith(prefix, StringComparison.Ordinal)));
                if (latestOnly || page.Length < EventsPerRequest) break;
                from = page.Max(e => e.Sended).UtcDateTime;
            }
            return result.OrderBy(e => e.Sended).ToList();
        }

        #endregion

        #region terminal events

        /// <summary>
        /// Takes over the bookings the terminal sent since the last taken-over one (forceAll: all of
        /// them; rows already taken over are recognized by their DataHub id).
        /// </summary>
        public override TSGetTEResult ReceiveTerminalEvents(bool forceAll = false)
        {
            try
            {
                DateTimeOffset since = _TerminalService.GetTerminalStateTELastMaxSendedDataHub(DeviceId, _DataHubUri);
                var events = GetTerminalEvents(EventTypeBuchung, forceAll ? (DateTimeOffset?)null : since);
                int stored = 0;
                foreach (var ev in events)
                {
                    try
                    {
                        var buchung = JsonConvert.DeserializeObject<BuchungModel>(ev.Data ?? "");
                        if (buchung != null && StoreReceivedBooking(ev.Id.ToString(), buchung, ev.Data, (ev.DataTimeStamp ?? ev.Sended).ToLocalTime()))
                            stored++;
                    }
                    catch (JsonException ex)
                    {
                        Log(TSLogCategories.Error, $"Ereignis '{ev.Id}' ist keine Buchung: {ex.Message}");
                    }
                }
                var max = events.Count > 0 ? events.Max(e => e.Sended) : since;
                _TerminalService.UpdateTerminalStateTELastMaxSendedDataHub(DeviceId, max > since ? max : since, _DataHubUri);
                AfterBookingsStored(stored);
                _TerminalEventCount = 0;
                Log(TSLogCategories.Debug, $"{stored} Buchung(en) von '{IdentityToken}' übernommen.");
                var result = stored > 0 ? TSGetTEResult.Ok : TSGetTEResult.Eof;
                UpdateTerminalState(result, null);
                return result;
            }
            catch (Exception ex)
            {
                Log(TSLogCategories.Exception, $"ReceiveTerminalEvents: {ex}");
                UpdateTerminalState(TSGetTEResult.Error, ex.Message);
                return TSGetTEResult.Error;
            }
        }

        /// <summary>Number of bookings waiting in the DataHub for this terminal.</summary>
        public override int ReceiveTerminalEventCount()
        {
            DateTimeOffset since = _TerminalService.GetTerminalStateTELastMaxSendedDataHub(DeviceId, _DataHubUri);
            _TerminalEventCount = GetTerminalEvents(EventTypeBuchung, since).Count;
            return _TerminalEventCount;
        }

        /// <summary>Booking fields named in the TE-extended mapping of the terminal go into its TE columns.</summary>
        protected override void ApplyBooking(TerminalEventModel te, BuchungModel buchung)
        {
            base.ApplyBooking(te, buchung);
            foreach (var mapping in _MappingTEExtendedService.GetAllForDeviceId(DeviceId) ?? new MappingTEExtendedModel[0])
            {
                var source = typeof(BuchungModel).GetProperty(mapping.SourceKeyName ?? "");
                var target = typeof(TerminalEventModel).GetProperty(mapping.DestinationTEColumnName ?? "");
                if (source == null || target == null || target.PropertyType != typeof(string)) continue;
                target.SetValue(te, source.GetValue(buchung)?.ToString());
            }
        }

        #endregion

        #region info

        /// <summary>Takes serial number, firmware, type, host and counts from the terminal's last sign of life.</summary>
        public override bool ReceiveTerminalInfo()
        {
            try
            {
                // the DataHub keeps signs of life 7 days; a wildcard identity's latest is picked here
                var ev = IsWildcardIdentity
                    ? GetTerminalEvents(EventTypeHeartbeat, DateTimeOffset.Now.AddDays(-7)).LastOrDefault()
                    : GetTerminalEvents(EventTypeHeartbeat, null, true).LastOrDefault();
                if (ev == null)
                {
                    Log(TSLogCategories.Message, $"Kein Lebenszeichen von '{IdentityToken}'.");
                    return false;
                }
                var heartbeat = JsonConvert.DeserializeObject<HeartbeatModel>(ev.Data ?? "");
                if (heartbeat == null) return false;
                if (!string.IsNullOrWhiteSpace(heartbeat.SerialNumber)) _SerialNumber = heartbeat.SerialNumber;
                _FirmwareVersion = heartbeat.SoftwareVersion;
                _ControllerType = heartbeat.Type;
                _Host = heartbeat.Host;
                _LastHeartbeatTime = ev.DataTimeStamp ?? ev.Sended;
                if (heartbeat.Values != null)
                {
                    if (heartbeat.Values.TryGetValue("IdCardCount", out var cards) && int.TryParse(cards, out var c)) _IdCardCount = c;
                    if (heartbeat.Values.TryGetValue("TECount", out var tes) && int.TryParse(tes, out var t)) _TerminalEventCount = t;
                }
                UpdateTerminalState(TSSetToDeviceResult.Ok, null);
                return true;
            }
            catch (Exception ex)
            {
                Log(TSLogCategories.Exception, $"ReceiveTerminalInfo: {ex}");
                return false;
            }
        }

        private DateTimeOffset? _LastHeartbeatTime;

        /// <summary>The terminal's clock as of its last sign of life.</summary>
        public override DateTime ReceiveTime()
        {
            if (!_LastHeartbeatTime.HasValue) ReceiveTerminalInfo();
            return _LastHeartbeatTime?.LocalDateTime ?? DateTime.MinValue;
        }

        #endregion

        #region base data / cards

        public override TSSetToDeviceResult SendTime()
        {
            return SendMessage(MessageTypeCommand, ("SetTime=" + DateTimeOffset.Now.ToString("o"), "SetTime"));
        }

        public override TSSetToDeviceResult SendReset()
        {
            return SendMessage(MessageTypeCommand, ("Reset", "Reset"));
        }

        /// <summary>The terminal row (its settings) and the select lists it shows.</summary>
        protected virtual TSSetToDeviceResult SendTerminalBaseData()
        {
            var terminal = _TerminalService.GetActual(DeviceId) ?? _TerminalModel;
            var result = SendMessage(MessageTypeTerminal, (terminal, terminal.SerialNumber));
            var selectLists = _SelectListService.GetAllForTerminal(DeviceId) ?? new SelectListModel[0];
            if (selectLists.Length > 0 && result == TSSetToDeviceResult.Ok)
                result = SendMessage(MessageTypeSelectList, selectLists.Select(l => ((object)l, l.Name)).ToArray());
            return result;
        }

        protected override TSSetToDeviceResult SendHardwareDefinition() => SendTerminalBaseData();

        protected override TSSetToDeviceResult SendAllIdCards()
        {
            var idCards = GetValidIdCards();
            var result = SendMessage(MessageTypeIdCard, (idCards, "All"));
            if (result == TSSetToDeviceResult.Ok)
            {
                _IdCardCount = idCards.Length;
                MarkIdCardsSent(idCards);
            }
            return result;
        }

        #endregion
    }
}
