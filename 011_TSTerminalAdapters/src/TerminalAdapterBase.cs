// Shared part of the terminal adapters that 010's TerminalAdapterFactoryService loads by reflection
// (TS.TerminalAdapters.TerminalAdapters.<DeviceType>): the sub-task lists the device-data classes ask
// for, the licence answer, the terminal state, and storing/parsing bookings as TE rows. How a
// terminal is reached (DataHub or its own link) is left to the derived classes.
using System;
using System.Collections.Generic;
using System.Linq;
using RENBETIX.Extensions.ZW.Abstracts.Enums;
using RENBETIX.Extensions.ZW.Abstracts.Models;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.Licence;
using RENBETIX.TService.TerminalLayer.Interface;
using RENBETIX.TService.TerminalLayer.Models;
using Newtonsoft.Json;
using TService;

namespace TS.TerminalAdapters.TerminalAdapters
{
    /// <summary>
    /// Builds the sub-task lists, runs the SendBaseData steps by flag, stores bookings raw and
    /// later parses them into TE rows, checks the licence, and writes the terminal state from the
    /// values cached in the fields. Derived classes supply the connection and the actual transfers.
    /// </summary>
    public abstract class TerminalAdapterBase : ITerminalAdapter
    {
        /// <summary>Rounds of parsing; the TE service hands out at most 100 unparsed rows per call.</summary>
        private const int MaxParseRounds = 1000;

        protected readonly IIdCardService _IdCardService;
        protected readonly ITerminalService _TerminalService;
        protected readonly ITerminalEventService _TerminalEventService;
        protected readonly TerminalModel _TerminalModel;

        /// <summary>
        /// This is set only by CheckTerminalLicence and stays false until that runs, so bookings
        /// received before then are stored unparsed.
        /// </summary>
        protected bool _IsLicensed;
        /// <summary>
        /// This keeps the NOLICENCE marker to one add per adapter instance. It counts as set only
        /// when the add returned non-null, so a failed add is tried again with the next stored
        /// bookings.
        /// </summary>
        private bool _NoLicenceMarked;
        /// <summary>
        /// It starts from the terminal row; derived classes may overwrite it, for example from a
        /// sign of life.
        /// </summary>
        protected string _SerialNumber;
        protected string _FirmwareVersion;
        protected string _ControllerType;
        protected string _Host;
        /// <summary>
        /// -1 means unknown. UpdateTerminalState writes the counts only when they are 0 or more, so
        /// the stored values stay untouched until known.
        /// </summary>
        protected int _TerminalEventCount = -1;
        protected int _IdCardCount = -1;

        protected TerminalAdapterBase(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel)
        {
            _IdCardService = idCardService ?? throw new ArgumentNullException(nameof(idCardService));
            _TerminalService = terminalService ?? throw new ArgumentNullException(nameof(terminalService));
            _TerminalEventService = terminalEventService ?? throw new ArgumentNullException(nameof(terminalEventService));
            _TerminalModel = terminalModel ?? throw new ArgumentNullException(nameof(terminalModel));
            _SerialNumber = terminalModel.SerialNumber;
        }

        protected int DeviceId => _TerminalModel.DeviceId;

        /// <summary>Protocol the licence is looked up for; the adapter devices speak DCF.</summary>
        protected virtual TSTerminalProtocols LicenceProtocol => TSTerminalProtocols.DCF;

        protected void Log(TSLogCategories category, string text)
        {
            // The category is combined with the Device flag. If no DbLogger is set, nothing is
            // logged.
            TSEnvironment.DbLogger?.LogEvent(category | TSLogCategories.Device, GetType().Name, text, DeviceId, LicenceProtocol.ToString());
        }

        #region Init / connection

        public virtual void Init()
        {
            Log(TSLogCategories.Debug, $"Init DeviceType '{_TerminalModel.DeviceType}' SerialNumber '{_SerialNumber}'");
        }

        public virtual void DeInit()
        {
            Disconnect();
        }

        public abstract bool Connect();

        public abstract void Disconnect();

        #endregion

        #region sub-tasks

        /// <summary>One SetToDevice sub-task per action; the device hands DeviceAction back to SendBaseData.</summary>
        public virtual TSSubSet[] CreateSubSetsSetHardwareDefToDevice(TSSetHardwareDefToDeviceActions toDeviceActions, int priority)
        {
            // The order is fixed whatever the flag order: time, base data, cards, reset last. For
            // example, SendAllCards|SetTime gives two sub-tasks, first the SetTime one, then the
            // SendAllCards one, each "DeviceAction=<int value>;".
            var order = new[] { TSSetHardwareDefToDeviceActions.SetTime, TSSetHardwareDefToDeviceActions.CompleteNormal, TSSetHardwareDefToDeviceActions.SendAllCards, TSSetHardwareDefToDeviceActions.Reset };
            return order.Where(a => toDeviceActions.HasFlag(a))
                .Select(a => new TSSubSet(TSAppReqCmds.SetToDevice, "DeviceAction=" + (int)a + ";", priority))
                .ToArray();
        }

        /// <summary>The terminals take their cards as a whole list, so every mode sends all cards.</summary>
        public virtual TSSubSet[] CreateSubSetsSetIdCardsToDevice(TSSetIDCardToDeviceModes toDeviceAction, int priority)
        {
            // The mode is ignored; a single sub-task always asks for all cards.
            return new[] { new TSSubSet(TSAppReqCmds.SetIDCardsToDevice, "IDCardsAll=1;", priority) };
        }

        public virtual TSSubSet[] CreateSubSetsGetOpModeFromDevice(TSGetOPModeFromDeviceActions fromDeviceActions, int priority)
        {
            return new[] { new TSSubSet(TSAppReqCmds.GetOpModeFromDevice, "GetOPModeFromDeviceActions=" + (int)fromDeviceActions + ";", priority) };
        }

        public virtual TSSubSet[] CreateSubSetsGetTEFromDevice(TSGetTEFromDeviceActions fromDeviceActions, int priority)
        {
            // Only GetForceAll adds "Force=1;". Every other action gives an empty parameter
            // string.
            string para = fromDeviceActions == TSGetTEFromDeviceActions.GetForceAll ? "Force=1;" : "";
            return new[] { new TSSubSet(TSAppReqCmds.GetTEFromDevice, para, priority) };
        }

        public virtual TSSubSet[] CreateSubSetsParseTE(int priority)
        {
            return new[] { new TSSubSet(TSAppReqCmds.ParseTE, "", priority) };
        }

        #endregion

        #region base data / cards

        /// <summary>
        /// The flagged steps run in the same order as CreateSubSetsSetHardwareDefToDevice. A
        /// failing step does not stop the later ones, but any one failure makes the whole result
        /// Error, which is logged and written to the terminal state.
        /// </summary>
        public virtual TSSetToDeviceResult SendBaseData(TSSetHardwareDefToDeviceActions toDeviceActions)
        {
            var result = TSSetToDeviceResult.Ok;
            if (toDeviceActions.HasFlag(TSSetHardwareDefToDeviceActions.SetTime) && SendTime() != TSSetToDeviceResult.Ok)
                result = TSSetToDeviceResult.Error;
            if (toDeviceActions.HasFlag(TSSetHardwareDefToDeviceActions.CompleteNormal) && SendHardwareDefinition() != TSSetToDeviceResult.Ok)
                result = TSSetToDeviceResult.Error;
            if (toDeviceActions.HasFlag(TSSetHardwareDefToDeviceActions.SendAllCards) && SendAllIdCards() != TSSetToDeviceResult.Ok)
                result = TSSetToDeviceResult.Error;
            if (toDeviceActions.HasFlag(TSSetHardwareDefToDeviceActions.Reset) && SendReset() != TSSetToDeviceResult.Ok)
                result = TSSetToDeviceResult.Error;
            Log(result == TSSetToDeviceResult.Ok ? TSLogCategories.Debug : TSLogCategories.Error, $"SendBaseData '{toDeviceActions}' {result}");
            UpdateTerminalState(result, result == TSSetToDeviceResult.Ok ? null : $"SendBaseData '{toDeviceActions}' fehlgeschlagen");
            return result;
        }

        /// <summary>Base data and profile of the terminal (action CompleteNormal).</summary>
        protected abstract TSSetToDeviceResult SendHardwareDefinition();

        /// <summary>All cards valid for the terminal's group (action SendAllCards).</summary>
        protected abstract TSSetToDeviceResult SendAllIdCards();

        public abstract TSSetToDeviceResult SendReset();

        public abstract TSSetToDeviceResult SendTime();

        public abstract DateTime ReceiveTime();

        // nothing in the TService calls these four members of ITerminalAdapter
        public int ReceiveBaseData() => throw new NotSupportedException();

        public TSSetToDeviceResult SendIdCard(IdCardModel idCardModel) => throw new NotSupportedException();

        public int ReceiveIdCards() => throw new NotSupportedException();

        public void TerminalEventsNoLicenceDelete() => throw new NotSupportedException();

        /// <summary>
        /// This is -1 until a card list was sent or a sign of life reported a count.
        /// </summary>
        public virtual int ReceiveIdCardCount() => _IdCardCount;

        /// <summary>Cards valid for the terminal's group now.</summary>
        protected IdCardModel[] GetValidIdCards()
        {
            // A null answer from the card service counts as no cards, and disabled cards are
            // dropped.
            return (_IdCardService.GetAllValidForTerminalGroup(_TerminalModel.TGroup) ?? new IdCardModel[0])
                .Where(c => !c.Disabled).ToArray();
        }

        /// <summary>Marks the sent cards in IDCardSetStates as sent.</summary>
        protected void MarkIdCardsSent(IEnumerable<IdCardModel> idCards)
        {
            // Cards without a state row for this device are skipped. LastTSUpdateInLastSetting
            // falls back to now when the card has no LastTSUpdate.
            foreach (var idCard in idCards)
            {
                var state = _IdCardService.GetIdCardState(DeviceId, idCard.CardCode);
                if (state == null) continue;
                state.ToSendNow = false;
                state.ValidityInLastSetting = true;
                state.LastSendTime = DateTime.Now;
                state.LastTSUpdateInLastSetting = idCard.LastTSUpdate ?? DateTime.Now;
                _IdCardService.EditIdCardState(state);
            }
        }

        #endregion

        #region terminal events

        public abstract TSGetTEResult ReceiveTerminalEvents(bool forceAll = false);

        /// <summary>
        /// This returns the cached count, which is -1 until set; a derived class may query the
        /// source instead.
        /// </summary>
        public virtual int ReceiveTerminalEventCount() => _TerminalEventCount;

        /// <summary>
        /// Stores a booking as received, not yet parsed (TEStorageState DeletedInTerminal, raw JSON in
        /// UnparsedTE, ExternalToken = id at the source). A licensed terminal parses it at once, an
        /// unlicensed one leaves it raw and gets the NOLICENCE marker.
        /// </summary>
        protected bool StoreReceivedBooking(string externalToken, BuchungModel buchung, string rawData, DateTimeOffset received)
        {
            // A booking whose external token is already stored returns false and is not counted.
            // With an empty token there is no duplicate check, so the booking is always stored.
            if (!string.IsNullOrWhiteSpace(externalToken) && _TerminalEventService.ExistsTEWithExternalToken(externalToken))
                return false;

            // The card code is first the raw ident medium token, else the person token; parsing
            // replaces it through ResolveCardCode.
            _TerminalEventService.Add(new TerminalEventModel
            {
                CardCode = buchung.IdentmediumToken ?? buchung.PersonToken,
                TEventTime = GetBookingTime(buchung, received),
                TEGetTime = DateTime.Now,
                RefDeviceId = DeviceId,
                TEventType = TEventTypes.Other,
                TEStorageState = TEStorageStates.DeletedInTerminal,
                UnparsedTE = rawData,
                ExternalToken = externalToken
            }, PresenceSourceType.TSTerminalDataHub);
            return true;
        }

        protected void AfterBookingsStored(int count)
        {
            // Nothing happens when no booking was stored. When licensed, the parse covers every
            // unparsed row of this device, not only the new ones.
            if (count == 0) return;
            if (_IsLicensed)
                TerminalEventsParse();
            else if (!_NoLicenceMarked)
                _NoLicenceMarked = _TerminalEventService.AddNoLicenceEventModel(DeviceId) != null;
        }

        /// <summary>Time of a booking: with its offset, else its UTC time, else when it was received.</summary>
        private static DateTimeOffset GetBookingTime(BuchungModel buchung, DateTimeOffset received)
        {
            // For example, if ZeitstempelDTO is default and Zeitstempel is 08:00, that time is
            // taken as UTC and becomes 09:00+01:00 on a UTC+1 host. Only when both are default is
            // the received time used.
            if (buchung.ZeitstempelDTO != default(DateTimeOffset)) return buchung.ZeitstempelDTO;
            if (buchung.Zeitstempel != default(DateTime)) return new DateTimeOffset(DateTime.SpecifyKind(buchung.Zeitstempel, DateTimeKind.Utc)).ToLocalTime();
            return received;
        }

        /// <summary>
        /// Unparsed rows are fetched again and again until a round brings no new row or 1000 rounds
        /// have passed. Rows of other devices are ignored, and every row, parsed or not, is saved
        /// with a parse time.
        /// </summary>
        public virtual void TerminalEventsParse()
        {
            int parsed = 0, failed = 0;
            var done = new HashSet<int>();
            for (int round = 0; round < MaxParseRounds; round++)
            {
                var unparsed = (_TerminalEventService.GetUnparsedTE(DeviceId) ?? new TerminalEventModel[0])
                    .Where(te => te.RefDeviceId == DeviceId && done.Add(te.TEventId)).ToArray();
                if (unparsed.Length == 0) break;

                foreach (var te in unparsed)
                {
                    try
                    {
                        var buchung = JsonConvert.DeserializeObject<BuchungModel>(te.UnparsedTE ?? "");
                        // Text that deserializes to null, such as an empty string or "null", is
                        // handled as a failed row.
                        if (buchung == null) throw new FormatException("leere Buchung");
                        ApplyBooking(te, buchung);
                        te.TEStorageState = TEStorageStates.Parsed;
                        parsed++;
                    }
                    catch (Exception ex)
                    {
                        // keeps the raw text, leaves the parse queue
                        te.TEStorageState = TEStorageStates.Parsed;
                        // A failed row is stored with type Other, whatever type the booking had
                        // when it was received.
                        te.TEventType = TEventTypes.Other;
                        failed++;
                        Log(TSLogCategories.Error, $"TE {te.TEventId} nicht parsbar: {ex.Message}");
                    }
                    te.TEParseTime = DateTime.Now;
                    _TerminalEventService.Edit(te, PresenceSourceType.TSTerminalDataHub);
                }
            }
            Log(TSLogCategories.Debug, $"TerminalEventsParse: {parsed} geparst, {failed} fehlerhaft");
        }

        /// <summary>Fills a TE row from a booking (the reverse of BuchungModelMappingHelper).</summary>
        protected virtual void ApplyBooking(TerminalEventModel te, BuchungModel buchung)
        {
            // ResolveCardCode returns null only when both tokens are empty or whitespace; the card
            // code stored at receipt is kept then.
            te.CardCode = ResolveCardCode(buchung) ?? te.CardCode;
            te.TEventType = MapBuchungsType(buchung.Typ);
            // Without a time in the booking, the row's stored event time is kept.
            te.TEventTime = GetBookingTime(buchung, te.TEventTime);
            // Only PauseBeginn and PauseEnde set TEParFG to 99. The Compensate break types map to
            // break types but keep their TEParFG.
            if (buchung.Typ == BuchungsTypeEnum.PauseBeginn || buchung.Typ == BuchungsTypeEnum.PauseEnde)
                te.TEParFG = "99";
            te.Latitude = buchung.Latitude;
            te.Longitude = buchung.Longitude;
            te.PhotoVerificationBase64 = buchung.PhotoVerificationBase64;
        }

        /// <summary>
        /// Types not listed map to Other, which access adapters later turn into AccessControl.
        /// Derived classes may override the mapping.
        /// </summary>
        protected virtual TEventTypes MapBuchungsType(BuchungsTypeEnum typ)
        {
            switch (typ)
            {
                case BuchungsTypeEnum.Kommen:
                case BuchungsTypeEnum.Come:
                case BuchungsTypeEnum.DesireKommen:
                case BuchungsTypeEnum.WorkStart:
                    return TEventTypes.Come;
                case BuchungsTypeEnum.Gehen:
                case BuchungsTypeEnum.Go:
                case BuchungsTypeEnum.WorkEnd:
                    return TEventTypes.Go;
                case BuchungsTypeEnum.KommenDienst:
                    return TEventTypes.ComeOfficially;
                case BuchungsTypeEnum.GehenDienst:
                case BuchungsTypeEnum.Dienstbeginn:
                    return TEventTypes.GoOfficially;
                case BuchungsTypeEnum.PauseBeginn:
                case BuchungsTypeEnum.CompensateBreakBeginn:
                    return TEventTypes.BreakBegin;
                case BuchungsTypeEnum.PauseEnde:
                case BuchungsTypeEnum.CompensateBreakEnde:
                    return TEventTypes.BreakEnd;
                default:
                    return TEventTypes.Other;
            }
        }

        /// <summary>Access bookings: the entrance is the one named in ZEStandort (its id), else the terminal's only one.</summary>
        protected void ApplyEntrance(IEntranceService entranceService, TerminalEventModel te, BuchungModel buchung)
        {
            var entrances = entranceService.GetAllByTerminalId(DeviceId) ?? new EntranceModel[0];
            // ZEStandort is compared with the entrance id as text. If nothing matches and the
            // terminal has exactly one entrance, that one is used; otherwise the row gets no
            // entrance.
            var entrance = entrances.FirstOrDefault(e => e.EntranceId.ToString() == buchung.ZEStandort) ?? (entrances.Length == 1 ? entrances[0] : null);
            te.RefEntranceId = entrance?.EntranceId;
            if (te.TEventType == TEventTypes.Other)
                te.TEventType = TEventTypes.AccessControl;
        }

        /// <summary>Card of the booking: by card code, by ident medium, else the person's first card.</summary>
        protected string ResolveCardCode(BuchungModel buchung)
        {
            if (!string.IsNullOrWhiteSpace(buchung.IdentmediumToken))
            {
                // The ident medium token is tried first as a card code, then as an ident medium.
                var card = _IdCardService.Get(buchung.IdentmediumToken, true) ?? _IdCardService.GetByIdentmedium(buchung.IdentmediumToken, true);
                if (card != null) return card.CardCode;
            }
            if (!string.IsNullOrWhiteSpace(buchung.PersonToken))
            {
                var card = (_IdCardService.GetAllForPersonToken(buchung.PersonToken) ?? new IdCardModel[0]).FirstOrDefault();
                if (card != null) return card.CardCode;
            }
            // If no card is found, the raw ident medium token is stored, else the person token.
            return string.IsNullOrWhiteSpace(buchung.IdentmediumToken) ? buchung.PersonToken : buchung.IdentmediumToken;
        }

        #endregion

        #region licence / info / state

        /// <summary>
        /// Valid when the licence has an entry for the adapter's protocol that is unlimited or lists
        /// the terminal's serial number.
        /// </summary>
        public virtual bool CheckTerminalLicence(TSLicence licence)
        {
            // The flag is reset on each call, so a missing or null licence leaves the terminal
            // unlicensed.
            _IsLicensed = false;
            if (licence?.ProtocolLicences != null)
            {
                foreach (var protocolLicence in licence.ProtocolLicences.Where(p => p.Protocol == LicenceProtocol))
                {
                    // An unlimited entry needs no serial number. Otherwise the serial numbers are
                    // compared after trimming, and an empty serial number never matches.
                    if (protocolLicence.IsUnLimited
                        || (!string.IsNullOrWhiteSpace(_SerialNumber) && (protocolLicence.SerialNumbers ?? new List<string>()).Any(s => s.Trim() == _SerialNumber.Trim())))
                    {
                        _IsLicensed = true;
                        break;
                    }
                }
            }
            Log(_IsLicensed ? TSLogCategories.Debug : TSLogCategories.Error, _IsLicensed ? "Lizenz gültig." : "Für das Terminal wurde keine gültige Lizenzierung gefunden.");
            return _IsLicensed;
        }

        public virtual string ReceiveSerialNumber() => _SerialNumber;

        public virtual string ReceiveFirmwareVersion() => _FirmwareVersion;

        public virtual string ReceiveControllerType() => _ControllerType;

        public virtual string ReceiveHost() => _Host;

        public abstract bool ReceiveTerminalInfo();

        public virtual void UpdateTerminalState(TSSetToDeviceResult deviceResult, string lastErrorMsg)
        {
            UpdateTerminalState(deviceResult == TSSetToDeviceResult.Ok, lastErrorMsg, null);
        }

        public virtual void UpdateTerminalState(TSGetTEResult deviceResult, string lastErrorMsg)
        {
            // Ok and Eof both count as success and stamp TEGetLastCompleteOk with now; Error
            // leaves the stamp unchanged.
            UpdateTerminalState(deviceResult != TSGetTEResult.Error, lastErrorMsg, deviceResult != TSGetTEResult.Error ? DateTime.Now : (DateTime?)null);
        }

        private void UpdateTerminalState(bool ok, string lastErrorMsg, DateTime? teGetOk)
        {
            try
            {
                // If the device has no state row yet, a new one is built for this DeviceId.
                var state = _TerminalService.GetTerminalState(DeviceId) ?? new TerminalStateModel { DeviceId = DeviceId };
                TerminalService.ComputeTerminalState(state, ok ? TSSetToDeviceResult.Ok : TSSetToDeviceResult.Error, lastErrorMsg);
                if (teGetOk.HasValue) state.TEGetLastCompleteOk = teGetOk.Value;
                state.IsLicensed = _IsLicensed;
                // Only known values are written, so values stored earlier stay when the adapter
                // has not learned them yet.
                if (!string.IsNullOrWhiteSpace(_SerialNumber)) state.SerialNumber = _SerialNumber;
                if (_FirmwareVersion != null) state.FirmwareVersion = _FirmwareVersion;
                if (_ControllerType != null) state.ControllerType = _ControllerType;
                if (_Host != null) state.Host = _Host;
                if (_IdCardCount >= 0) state.IdCardCount = _IdCardCount;
                if (_TerminalEventCount >= 0) state.TerminalEventCount = _TerminalEventCount;
                _TerminalService.EditTerminalState(state);
            }
            catch (Exception ex)
            {
                Log(TSLogCategories.Exception, $"UpdateTerminalState: {ex}");
            }
        }

        #endregion
    }
}
