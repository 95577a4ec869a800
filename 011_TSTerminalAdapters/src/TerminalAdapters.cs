// The adapter classes 010's TerminalAdapterFactoryService creates by name, one per device type,
// with the constructor arguments it passes for that type (Timi3 is created as RENBETIXKaro).
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using TService;

namespace TS.TerminalAdapters.TerminalAdapters
{
    /// <summary>Karo time-recording terminal (also Timi3): bookings in, base data, cards and ZE profile out.</summary>
    public class RENBETIXKaro : ZEProfilTerminalAdapterBase
    {
        public RENBETIXKaro(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IZeiterfassungsprofilService zeiterfassungsprofilService, ISelectListService selectListService, IIdentityManagementClientFactoryService idmClientFactoryService,
            IAuthenticationService authenticationService, IMappingTEExtendedService mappingTEExtendedService, IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, zeiterfassungsprofilService, selectListService, idmClientFactoryService, authenticationService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
        }
    }

    /// <summary>Karo with touch display; same exchange as the Karo.</summary>
    public class RENBETIXKaroTouch : ZEProfilTerminalAdapterBase
    {
        public RENBETIXKaroTouch(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IZeiterfassungsprofilService zeiterfassungsprofilService, ISelectListService selectListService, IIdentityManagementClientFactoryService idmClientFactoryService,
            IAuthenticationService authenticationService, IMappingTEExtendedService mappingTEExtendedService, IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, zeiterfassungsprofilService, selectListService, idmClientFactoryService, authenticationService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
        }
    }

    /// <summary>The mobile time-recording app (all apps of the tenant when the row has no serial number).</summary>
    public class RENBETIXMobileApp : ZEProfilTerminalAdapterBase
    {
        public RENBETIXMobileApp(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IZeiterfassungsprofilService zeiterfassungsprofilService, ISelectListService selectListService, IIdentityManagementClientFactoryService idmClientFactoryService,
            IAuthenticationService authenticationService, IMappingTEExtendedService mappingTEExtendedService, IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, zeiterfassungsprofilService, selectListService, idmClientFactoryService, authenticationService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
        }
    }

    /// <summary>The time-recording web app.</summary>
    public class RENBETIXWebApp : ZEProfilTerminalAdapterBase
    {
        public RENBETIXWebApp(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IZeiterfassungsprofilService zeiterfassungsprofilService, ISelectListService selectListService, IIdentityManagementClientFactoryService idmClientFactoryService,
            IAuthenticationService authenticationService, IMappingTEExtendedService mappingTEExtendedService, IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, zeiterfassungsprofilService, selectListService, idmClientFactoryService, authenticationService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
        }
    }

    /// <summary>TC2 access reader: bookings in, base data, cards and access profile out.</summary>
    public class CTITC2 : AccessProfilTerminalAdapterBase
    {
        public CTITC2(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IEntranceService entranceService, IBerechtigungsprofilService berechtigungsprofilService, IIdentityManagementClientFactoryService idmClientFactoryService,
            IAuthenticationService authenticationService, ISelectListService selectListService, IMappingTEExtendedService mappingTEExtendedService,
            IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, entranceService, berechtigungsprofilService, idmClientFactoryService, authenticationService, selectListService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
        }
    }

    /// <summary>KFS2 key/lock system; same exchange as the TC2.</summary>
    public class CTIKFS2 : AccessProfilTerminalAdapterBase
    {
        public CTIKFS2(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IEntranceService entranceService, IBerechtigungsprofilService berechtigungsprofilService, IIdentityManagementClientFactoryService idmClientFactoryService,
            IAuthenticationService authenticationService, ISelectListService selectListService, IMappingTEExtendedService mappingTEExtendedService,
            IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, entranceService, berechtigungsprofilService, idmClientFactoryService, authenticationService, selectListService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
        }
    }

    /// <summary>
    /// A generic DataHub identity as terminal: only its bookings are taken over (its device data asks
    /// for no hardware-definition or card sub-tasks); the licence follows the row's protocol.
    /// </summary>
    public class RENBETIXDataHub : DataHubTerminalAdapterBase
    {
        public RENBETIXDataHub(IIdCardService idCardService, ITerminalService terminalService, ITerminalEventService terminalEventService, TerminalModel terminalModel,
            IIdentityManagementClientFactoryService idmClientFactoryService, IAuthenticationService authenticationService, ISelectListService selectListService,
            IMappingTEExtendedService mappingTEExtendedService, IDeviceAuthenticationV2Service deviceAuthenticationService, IDataHubConnectionService dataHubConnectionService)
            : base(idCardService, terminalService, terminalEventService, terminalModel, idmClientFactoryService, authenticationService, selectListService, mappingTEExtendedService, deviceAuthenticationService, dataHubConnectionService)
        {
        }

        protected override TSTerminalProtocols LicenceProtocol => _TerminalModel.Protocol;
    }
}
