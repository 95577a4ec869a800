/*
 * Builds and initialises the terminal adapter for a TerminalModel by reflection. Create resolves
 * the adapter class from the model's DeviceType name in the TS.TerminalAdapters assembly. It then
 * calls that class's constructor with an argument list chosen per device type from the twelve
 * services injected here, calls Init on the result and returns it. Every list starts with the id
 * card, terminal and terminal event services plus the model itself; the rest depends on the type.
 * Debug entries go to the static TSEnvironment.DbLogger before construction and after Init.
 */
namespace RENBETIX.TService.TerminalLayer.Services
{
    using RENBETIX.TService.BusinessLayer.Interface;
    using RENBETIX.TService.BusinessLayer.Service;
    using RENBETIX.TService.ComponentDataHub;
    using RENBETIX.TService.ComponentDataHub.Interfaces;
    using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
    using RENBETIX.TService.TerminalLayer.Interface;
    using RENBETIX.TService.TerminalLayer.Interfaces;
    using Newtonsoft.Json;
    using global::TService;

    /// <summary>
    /// TerminalAdapterFactoryService
    /// </summary>
    public class TerminalAdapterFactoryService : ITerminalAdapterFactoryService
    {
        /// <summary>
        /// .ctor
        /// </summary>
        public TerminalAdapterFactoryService(
            ITerminalService terminalService,
            IEntranceService entranceService,
            IIdCardService idCardService,
            ITerminalEventService terminalEventService,
            IBerechtigungsprofilService berechtigungsprofilService,
            IZeiterfassungsprofilService zeiterfassungsprofilService,
            ISelectListService selectListService,
            IIdentityManagementClientFactoryService identityManagementClientFactoryService,
            IAuthenticationService authenticationLocalClientService,
            IMappingTEExtendedService selectListTEMappingService,
            IDeviceAuthenticationV2Service deviceAuthenticationV2Service,
            IDataHubConnectionService dataHubConnectionService)
        {
            // All twelve services are mandatory even though each adapter type uses only some of
            // them; a null argument throws with the parameter name as the message.
            this._TerminalService = terminalService ?? throw new System.ArgumentException(nameof(terminalService));
            this._EntranceService = entranceService ?? throw new System.ArgumentException(nameof(entranceService));
            this._IdCardService = idCardService ?? throw new System.ArgumentException(nameof(idCardService));
            this._TerminalEventService = terminalEventService ?? throw new System.ArgumentException(nameof(terminalEventService));
            this._BerechtigungsprofilService = berechtigungsprofilService ?? throw new System.ArgumentException(nameof(berechtigungsprofilService));
            this._ZeiterfassungsprofilService = zeiterfassungsprofilService ?? throw new System.ArgumentException(nameof(zeiterfassungsprofilService));
            this._SelectListService = selectListService ?? throw new System.ArgumentException(nameof(selectListService));
            this._IdmClientFactoryService = identityManagementClientFactoryService ?? throw new System.ArgumentException(nameof(identityManagementClientFactoryService));
            this._AuthenticationLocalClientService = authenticationLocalClientService ?? throw new System.ArgumentException(nameof(authenticationLocalClientService));
            this._SelectListTEMappingService = selectListTEMappingService ?? throw new System.ArgumentException(nameof(selectListTEMappingService));
            this._DeviceAuthenticationV2Service = deviceAuthenticationV2Service ?? throw new System.ArgumentException(nameof(deviceAuthenticationV2Service));
            this._DataHubConnectionService = dataHubConnectionService ?? throw new System.ArgumentException(nameof(dataHubConnectionService));
        }

        /// <summary>
        /// legt Gerät an
        /// </summary>
        public ITerminalAdapter Create(TerminalModel terminalModel)
        {
            if (terminalModel == null)
            {
                throw new System.ArgumentNullException(nameof(terminalModel));
            }

            // Timi3 is treated as RENBETIXKaro, and the model passed in is changed in place. The
            // caller sees RENBETIXKaro afterwards, the lookup below loads the RENBETIXKaro adapter
            // class, and the Karo argument list is used.
            if (terminalModel.DeviceType == TSDeviceTypes.Timi3)
            {
                terminalModel.DeviceType = TSDeviceTypes.RENBETIXKaro;
            }

            // The class name is built from the enum name: DeviceType CTITC gives
            // "TS.TerminalAdapters.TerminalAdapters.CTITC,TS.TerminalAdapters". Passing true makes
            // GetType throw when the assembly or class cannot be found instead of returning null,
            // so that case fails here before any constructor is tried.
            var adapterType = System.Type.GetType("TS.TerminalAdapters.TerminalAdapters." + terminalModel.DeviceType.ToString() + ",TS.TerminalAdapters", true);
            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"),
                $"{nameof(TerminalAdapterFactoryService)}.{nameof(Create)} DeviceId '{terminalModel.DeviceId}' Type='{adapterType}' ...");

            // Stays null for any DeviceType without a branch below, which the check after the
            // branches turns into an exception.
            ITerminalAdapter terminalAdapter = null;

            // Activator.CreateInstance picks the constructor whose parameters match these
            // arguments in order. Each array must therefore follow that adapter class's
            // constructor signature exactly; a mismatch throws MissingMethodException.
            if (terminalModel.DeviceType == TSDeviceTypes.RENBETIXDataHub)
            {
                // DataHub adapters get ten arguments, with no entrance, Berechtigungsprofil or
                // Zeiterfassungsprofil service.
                terminalAdapter = (ITerminalAdapter)System.Activator.CreateInstance(adapterType, new object[] { this._IdCardService, this._TerminalService, this._TerminalEventService, terminalModel, this._IdmClientFactoryService, this._AuthenticationLocalClientService, this._SelectListService, this._SelectListTEMappingService, this._DeviceAuthenticationV2Service, this._DataHubConnectionService });
            }
            else if (terminalModel.DeviceType == TSDeviceTypes.RENBETIXKaro || terminalModel.DeviceType == TSDeviceTypes.RENBETIXKaroTouch)
            {
                // Karo, KaroTouch and rewritten Timi3 models use eleven arguments with the
                // Zeiterfassungsprofil service fifth; the MobileApp and WebApp branches below pass
                // the identical list.
                terminalAdapter = (ITerminalAdapter)System.Activator.CreateInstance(adapterType, new object[] { this._IdCardService, this._TerminalService, this._TerminalEventService, terminalModel, this._ZeiterfassungsprofilService, this._SelectListService, this._IdmClientFactoryService, this._AuthenticationLocalClientService, this._SelectListTEMappingService, this._DeviceAuthenticationV2Service, this._DataHubConnectionService });
            }
            else if (terminalModel.DeviceType == TSDeviceTypes.CTITC2 || terminalModel.DeviceType == TSDeviceTypes.CTIKFS2)
            {
                // CTITC2 and CTIKFS2 take twelve arguments: the model plus every service except
                // the Zeiterfassungsprofil service. As in the DataHub list, the SelectList service
                // comes after the identity and authentication services.
                terminalAdapter = (ITerminalAdapter)System.Activator.CreateInstance(adapterType, new object[] { this._IdCardService, this._TerminalService, this._TerminalEventService, terminalModel, this._EntranceService, this._BerechtigungsprofilService, this._IdmClientFactoryService, this._AuthenticationLocalClientService, this._SelectListService, this._SelectListTEMappingService, this._DeviceAuthenticationV2Service, this._DataHubConnectionService });
            }
            else if (terminalModel.DeviceType == TSDeviceTypes.CTITC)
            {
                // CTITC takes only six arguments: the common four plus the entrance and
                // Berechtigungsprofil services, and none of the identity, authentication or
                // DataHub connection services.
                terminalAdapter = (ITerminalAdapter)System.Activator.CreateInstance(adapterType, new object[] { this._IdCardService, this._TerminalService, this._TerminalEventService, terminalModel, this._EntranceService, this._BerechtigungsprofilService });
            }
            else if (terminalModel.DeviceType == TSDeviceTypes.RENBETIXMobileApp)
            {
                terminalAdapter = (ITerminalAdapter)System.Activator.CreateInstance(adapterType, new object[] { this._IdCardService, this._TerminalService, this._TerminalEventService, terminalModel, this._ZeiterfassungsprofilService, this._SelectListService, this._IdmClientFactoryService, this._AuthenticationLocalClientService, this._SelectListTEMappingService, this._DeviceAuthenticationV2Service, this._DataHubConnectionService });
            }
            else if (terminalModel.DeviceType == TSDeviceTypes.RENBETIXWebApp)
            {
                terminalAdapter = (ITerminalAdapter)System.Activator.CreateInstance(adapterType, new object[] { this._IdCardService, this._TerminalService, this._TerminalEventService, terminalModel, this._ZeiterfassungsprofilService, this._SelectListService, this._IdmClientFactoryService, this._AuthenticationLocalClientService, this._SelectListTEMappingService, this._DeviceAuthenticationV2Service, this._DataHubConnectionService });
            }

            // Reached with null when DeviceType matched no branch, for example CTIKFS, which has
            // no branch here and is never requested by TSDeviceDataFactoryService.
            if (terminalAdapter == null)
            {
                throw new System.NullReferenceException(
                    $"{nameof(TerminalAdapterFactoryService)}.{nameof(Create)} DeviceId '{terminalModel.DeviceId}' Type='{adapterType}' CreateInstance fehlgeschlagen");
            }

            // Adapters leave this method already initialised, so TSDeviceDataFactoryService passes
            // them on without calling Init itself. An exception from Init propagates, and the
            // second log entry is then skipped.
            terminalAdapter.Init();
            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"),
                $"{nameof(TerminalAdapterFactoryService)}.{nameof(Create)} DeviceId '{terminalModel.DeviceId}' Type='{adapterType}' initialisiert.");

            return terminalAdapter;
        }

        #region private fields

        /// <summary>
        /// Held for the factory's lifetime; the same instances go into every adapter constructor
        /// call, so all adapters created here share them.
        /// </summary>
        private readonly ITerminalService _TerminalService;
        private readonly IEntranceService _EntranceService;
        private readonly IIdCardService _IdCardService;
        private readonly ITerminalEventService _TerminalEventService;
        private readonly IBerechtigungsprofilService _BerechtigungsprofilService;
        private readonly IZeiterfassungsprofilService _ZeiterfassungsprofilService;
        private readonly ISelectListService _SelectListService;
        private readonly IIdentityManagementClientFactoryService _IdmClientFactoryService;
        private readonly IAuthenticationService _AuthenticationLocalClientService;
        private readonly IMappingTEExtendedService _SelectListTEMappingService;
        private readonly IDeviceAuthenticationV2Service _DeviceAuthenticationV2Service;
        private readonly IDataHubConnectionService _DataHubConnectionService;

        #endregion
    }
}
