// The Unity composition root of the TService: repositories, business services, DataHub component services,
// terminal adapter factory, and (through Microsoft.Extensions.DependencyInjection) the named HttpClient,
// the authentication client and the JWT validation of RENBETIX.Extensions.Authentication.
using System;
using AutoMapper;
using Authentication.Client;
using Authentication.Client.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using RENBETIX.Extensions.Authentication.Extensions;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.ComponentDataHub.Services;
using RENBETIX.TService.ComponentDataHub.Services.ClientServices;
using RENBETIX.TService.PersistenceLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Service;
using RENBETIX.TService.TerminalLayer.Interfaces;
using RENBETIX.TService.TerminalLayer.Services;
using TS.DataHubAdapter.Services;
using TService.HttpClientBuilders;
using Unity;
using Unity.Lifetime;
using Unity.Microsoft.DependencyInjection;

namespace RENBETIX.TService.Configuration
{
    /// <summary>
    /// Holds a single container that is built on first request and shared process-wide.
    /// </summary>
    public static class UnityConfig
    {
        /// <summary>Name of the HttpClient the DataHub component uses (IHttpClientFactory.CreateClient).</summary>
        public static string RenbetixHttpClientName => "RenbetixHttpClient";

        /// <summary>
        /// Lazy's default thread-safe mode runs RegisterTypes only once even under concurrent first
        /// access. An exception thrown there is cached and rethrown on every later
        /// GetConfiguredContainer call.
        /// </summary>
        private static readonly Lazy<IUnityContainer> container = new Lazy<IUnityContainer>(() =>
        {
            var c = new UnityContainer();
            RegisterTypes(c);
            return c;
        });

        /// <summary>
        /// Every caller receives the same container instance.
        /// </summary>
        public static IUnityContainer GetConfiguredContainer() => container.Value;

        /// <summary>
        /// Public, so tests or other hosts can fill their own container. Calling it twice on the
        /// same container registers everything again, and the later mappings replace the earlier
        /// ones.
        /// </summary>
        public static void RegisterTypes(IUnityContainer c)
        {
            // The ServiceCollection gathers the Microsoft.Extensions registrations, and
            // BuildServiceProvider(c) adds them to Unity container c. Unity registrations made
            // after that point replace any mapping for the same type the collection added.
            var services = new ServiceCollection();
            services.AddLogging();
            // Named client that consumers obtain through IHttpClientFactory.CreateClient with
            // RenbetixHttpClientName.
            services.AddHttpClient(RenbetixHttpClientName);
            services.AddSingleton<IAuthenticationHttpClientBuilder, AuthenticationHttpClientBuilder>();
            // Typed client registration: AuthenticationClient is constructed with an HttpClient
            // from the factory, while the builder above is a single shared instance.
            services.AddHttpClient<AuthenticationClient>();
            // These registrations land in the same collection, so Unity can resolve them like the
            // others.
            services.AddCTIJWTValidation();
            services.BuildServiceProvider(c);

            // GetMapper is called once, here, and every consumer shares the resulting instance.
            c.RegisterInstance<IMapper>(AutoMapperConfig.GetMapper());

            // persistence
            c.RegisterType<IAreaTimeRepository, AreaTimeMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            // ContainerControlledLifetimeManager makes one instance per container, created at
            // first resolve. Every consumer and thread then shares it.
            c.RegisterType<IAreaZoneRepository, AreaZoneMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<ICalendarRepository, CalendarMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<IEntranceRepository, EntranceMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<IIdCardRepository, IdCardMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<IIdCardSetStateRepository, IdCardSetStateMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<IMappingSelectListEntryBuchungaktionRepository, MappingSelectListEntryBuchungaktionMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<IMappingSelectListsRepository, MappingSelectListsMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<IMappingTEExtendedRepository, MappingTEExtendedMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<IPresenceRepository, PresenceMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<IPresenceStateDataHubRepository, PresenceStateDataHubMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<ISelectListRepository, SelectListMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<ITerminalEventRepository, TerminalEventMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<ITerminalRepository, TerminalMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<ITerminalStateDataHubsRepository, TerminalStateDataHubsMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<ITerminalStateRepository, TerminalStateMsSqlServerRepository>(new ContainerControlledLifetimeManager());
            c.RegisterType<ITimeZoneRepository, TimeZoneMsSqlServerRepository>(new ContainerControlledLifetimeManager());

            // business layer
            c.RegisterType<IAreaTimeService, AreaTimeService>(new ContainerControlledLifetimeManager());
            // Business services are singletons too. Their constructor dependencies are resolved
            // when they are first resolved, so registration order within this method does not
            // matter.
            c.RegisterType<IAreaZoneService, AreaZoneService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IBerechtigungsprofilService, BerechtigungsprofilService>(new ContainerControlledLifetimeManager());
            c.RegisterType<ICalendarService, CalendarService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IEntranceService, EntranceService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IIdCardService, IdCardService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IMappingSelectListEntryBuchungaktionService, MappingSelectListEntryBuchungaktionService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IMappingSelectListsService, MappingSelectListsService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IMappingTEExtendedService, MappingTEExtendedService>(new ContainerControlledLifetimeManager());
            c.RegisterType<ISelectListService, SelectListService>(new ContainerControlledLifetimeManager());
            c.RegisterType<ITerminalEventService, TerminalEventService>(new ContainerControlledLifetimeManager());
            c.RegisterType<ITerminalService, TerminalService>(new ContainerControlledLifetimeManager());
            c.RegisterType<ITimeZoneService, TimeZoneService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IZeiterfassungsprofilService, ZeiterfassungsprofilService>(new ContainerControlledLifetimeManager());

            // DataHub component
            c.RegisterType<IAuthenticationService, AuthenticationService>(new ContainerControlledLifetimeManager());
            // AuthenticationClientService is the only RegisterType here without a lifetime
            // manager, so each resolve builds a new instance.
            c.RegisterType<IAuthenticationClientService, AuthenticationClientService>();
            // The URL resolvers and client factory are shared singletons, so any state they hold
            // lasts for the container's lifetime.
            c.RegisterType<IIdentityManagementUrlResolverClientServiceV2, IdentityManagementUrlResolverClientServiceV2>(new ContainerControlledLifetimeManager());
            c.RegisterType<IIdentityManagementClientFactoryService, IdentityManagementClientFactoryService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IDataHubDirectUrlResolverService, DataHubDirectUrlResolverService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IDataHubUrlResolverService, DataHubUrlResolverService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IDataHubConnectionModelFactoryService, DataHubConnectionModelFactoryService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IDeviceAuthenticationV2Service, DeviceAuthenticationV2Service>(new ContainerControlledLifetimeManager());
            // DataHubService and the connection services below are single shared instances, so
            // everything resolving them works against the same objects.
            c.RegisterType<IDataHubService, DataHubService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IDataHubConnectionService, DataHubConnectionService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IDataHubConnectionLegacyService, DataHubConnectionLegacyService>(new ContainerControlledLifetimeManager());
            c.RegisterType<IDataHubSyncPresenceService, DataHubSyncPresenceService>(new ContainerControlledLifetimeManager());
            // DataHubConnectorService is resolved, like the others, when first requested, and
            // stays alive as long as the container.
            c.RegisterType<IDataHubConnectorService, DataHubConnectorService>(new ContainerControlledLifetimeManager());

            // terminal layer
            c.RegisterType<ITerminalAdapterFactoryService, TerminalAdapterFactoryService>(new ContainerControlledLifetimeManager());
        }
    }
}
