// DataHub terminals that get a profile document: the time-recording terminals and apps get the ZE
// profile (ZeiterfassungsprofilService, employees with their ident media inside), the access readers
// the access profile (BerechtigungsprofilService, persons inside). The document goes as message
// "ZeiterfassungsprofilModel" / "BerechtigungsprofilModel" with Data {"Dokument": base64, "IsSigned"}
// and is not sent again while it equals the last one sent. Schema versions come from the
// terminalSettingConfigs section of the TService config (per serial number), else 8.0.
using System;
using System.Linq;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.Configuration;
using RENBETIX.TService.TerminalLayer.Models;
using Newtonsoft.Json;
using TService;

namespace TS.TerminalAdapters.TerminalAdapters
{
    /// <summary>Message data of a profile document.</summary>
    public class ProfilDokumentModel
    {
        public byte[] Dokument { get; set; }
        public bool IsSigned { get; set; }
    }

    /// <summary>
    /// Adds a profile document to the base-data and card actions. SendProfil builds the document
    /// through the derived class, compares it with the last message of the same type sent to the
    /// terminal, and sends it only when it differs. Derived classes supply the message type, the
    /// document and the comparison.
    /// </summary>
    public abstract class ProfilTerminalAdapterBase : DataHubTerminalAdapterBase
    {
        /// <summary>
        /// This version is used when the terminal settings give none for the serial number. The ZE
        /// adapter parses it with Version.Parse; the access adapter passes the string on as it is.
        /// </summary>
        public const string DefaultSchemaVersion = "8.0";

        protected ProfilTerminalAdapterBase(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IIdentityManagementClientFactoryService idmClientFactoryService, IAuthenticationService authenticationService, ISelectListService selectListService,
            IMappingTEExtendedService mappingTEExtendedService, IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, idmClientFactoryService, authenticationService, selectListService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
        }

        /// <summary>
        /// The same string is used to send the document and to read back the last sent one, so a
        /// change here also makes the next send see no previous document.
        /// </summary>
        protected abstract string ProfilMessageType { get; }

        /// <summary>The current profile document of the terminal, null if none could be made.</summary>
        protected abstract ProfilDokumentModel CreateProfil();

        /// <summary>
        /// This is called only when both documents carry bytes, so implementations need not handle
        /// a null Dokument.
        /// </summary>
        protected abstract bool EqualsProfil(ProfilDokumentModel newProfil, ProfilDokumentModel lastProfil);

        /// <summary>
        /// The result is Ok when the document was sent and also when it was unchanged and skipped.
        /// It needs an open connection: GetLastSentMessage goes through Client, whose
        /// InvalidOperationException is not caught here.
        /// </summary>
        protected TSSetToDeviceResult SendProfil()
        {
            var profil = CreateProfil();
            // A missing profile, or a profile without bytes, is logged and returned as Error
            // before the DataHub is contacted.
            if (profil?.Dokument == null)
            {
                Log(TSLogCategories.Error, $"Kein {ProfilMessageType} für das Terminal erstellt.");
                return TSSetToDeviceResult.Error;
            }
            var last = GetLastSentMessage(ProfilMessageType);
            // This is null when nothing of this type was sent yet. Newtonsoft.Json turns the
            // base64 text of Dokument back into bytes.
            var lastProfil = last == null ? null : JsonConvert.DeserializeObject<ProfilDokumentModel>(last);
            // If there is no previous document, or it has no bytes, the new one is always sent.
            if (lastProfil?.Dokument != null && EqualsProfil(profil, lastProfil))
            {
                Log(TSLogCategories.Debug, $"{ProfilMessageType} unverändert, nicht erneut gesendet.");
                return TSSetToDeviceResult.Ok;
            }
            // The tag is the serial number the adapter currently holds, taken from the terminal
            // row or from the last sign of life.
            return SendMessage(ProfilMessageType, (profil, _SerialNumber));
        }

        protected override TSSetToDeviceResult SendHardwareDefinition()
        {
            // Base data goes first, and the profile is attempted even if that failed. For example,
            // base Ok and profile Error gives Error; base Error and profile Ok gives Error; only
            // both Ok gives Ok.
            var result = SendTerminalBaseData();
            return SendProfil() == TSSetToDeviceResult.Ok ? result : TSSetToDeviceResult.Error;
        }

        /// <summary>The card list, and the profile that carries the cards' people.</summary>
        protected override TSSetToDeviceResult SendAllIdCards()
        {
            // The base method sends the card list and marks the cards as sent only on success. The
            // profile is sent in any case, because it carries the people behind those cards.
            var result = base.SendAllIdCards();
            return SendProfil() == TSSetToDeviceResult.Ok ? result : TSSetToDeviceResult.Error;
        }
    }

    public abstract class ZEProfilTerminalAdapterBase : ProfilTerminalAdapterBase
    {
        /// <summary>
        /// This second schema version goes to the ZE profile service alongside the document schema
        /// version.
        /// </summary>
        public static readonly Version MitarbeiterProfilSchemaVersion = new Version(1, 0);

        protected readonly IZeiterfassungsprofilService _ZeiterfassungsprofilService;

        protected ZEProfilTerminalAdapterBase(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IZeiterfassungsprofilService zeiterfassungsprofilService, ISelectListService selectListService, IIdentityManagementClientFactoryService idmClientFactoryService,
            IAuthenticationService authenticationService, IMappingTEExtendedService mappingTEExtendedService, IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, idmClientFactoryService, authenticationService, selectListService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
            _ZeiterfassungsprofilService = zeiterfassungsprofilService ?? throw new ArgumentNullException(nameof(zeiterfassungsprofilService));
        }

        protected override string ProfilMessageType => "ZeiterfassungsprofilModel";

        protected override ProfilDokumentModel CreateProfil()
        {
            // The schema version comes from the terminal settings by serial number, else 8.0.
            // Version.Parse needs a form such as "8.0", and a malformed configured value throws
            // here.
            var version = Version.Parse(TerminalSettings.GetZeiterfassungsprofilSchemaVersion(_SerialNumber) ?? DefaultSchemaVersion);
            // Whether the document is signed is decided by TSEnvironment.IsEnabledSignZEProfil.
            var profil = _ZeiterfassungsprofilService.Get(DeviceId, MandantToken, version, MitarbeiterProfilSchemaVersion, TSEnvironment.IsEnabledSignZEProfil);
            return profil?.DokumentBuffer == null ? null : new ProfilDokumentModel { Dokument = profil.DokumentBuffer, IsSigned = profil.IsSignedBuffer };
        }

        protected override bool EqualsProfil(ProfilDokumentModel newProfil, ProfilDokumentModel lastProfil)
        {
            // A change in signing counts as a difference before any bytes are compared. The
            // contents are then compared by the ZE service, which is told whether the documents
            // are signed.
            return newProfil.IsSigned == lastProfil.IsSigned && _ZeiterfassungsprofilService.EqualsZEProfile(newProfil.Dokument, lastProfil.Dokument, newProfil.IsSigned);
        }
    }

    public abstract class AccessProfilTerminalAdapterBase : ProfilTerminalAdapterBase
    {
        /// <summary>
        /// The entrance service is used only when bookings are parsed (ApplyBooking), not for the
        /// profile.
        /// </summary>
        protected readonly IEntranceService _EntranceService;
        protected readonly IBerechtigungsprofilService _BerechtigungsprofilService;

        protected AccessProfilTerminalAdapterBase(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IEntranceService entranceService, IBerechtigungsprofilService berechtigungsprofilService, IIdentityManagementClientFactoryService idmClientFactoryService,
            IAuthenticationService authenticationService, ISelectListService selectListService, IMappingTEExtendedService mappingTEExtendedService,
            IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, idmClientFactoryService, authenticationService, selectListService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
            _EntranceService = entranceService ?? throw new ArgumentNullException(nameof(entranceService));
            _BerechtigungsprofilService = berechtigungsprofilService ?? throw new ArgumentNullException(nameof(berechtigungsprofilService));
        }

        protected override string ProfilMessageType => "BerechtigungsprofilModel";

        protected override ProfilDokumentModel CreateProfil()
        {
            // Unlike the ZE adapter, the access adapter passes the version on as text without
            // parsing it.
            var version = TerminalSettings.GetBerechtigungsprofilSchemaVersion(_SerialNumber) ?? DefaultSchemaVersion;
            var profil = _BerechtigungsprofilService.GetBerechtigungsprofil(DeviceId, version);
            return profil?.DokumentBuffer == null ? null : new ProfilDokumentModel { Dokument = profil.DokumentBuffer, IsSigned = profil.IsBufferSigned };
        }

        protected override bool EqualsProfil(ProfilDokumentModel newProfil, ProfilDokumentModel lastProfil)
        {
            // Only the document bytes are compared here; IsSigned plays no part for access
            // profiles.
            return _BerechtigungsprofilService.EqualsBerechtigungsprofile(newProfil.Dokument, lastProfil.Dokument);
        }

        /// <summary>Access bookings: the entrance is the one named in ZEStandort (its id), else the terminal's only one.</summary>
        protected override void ApplyBooking(TerminalEventModel te, RENBETIX.Extensions.ZW.Abstracts.Models.BuchungModel buchung)
        {
            // The base call fills the type, time and card, plus the TE-extended mapped columns. It
            // must run first: ApplyEntrance changes the type to AccessControl only when the
            // mapping left it as Other.
            base.ApplyBooking(te, buchung);
            ApplyEntrance(_EntranceService, te, buchung);
        }
    }
}
