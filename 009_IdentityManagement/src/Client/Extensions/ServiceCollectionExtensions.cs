/*
 * Registers the identity-management HTTP clients in a dependency-injection container. The public
 * method first maps the builder interface to the caller's concrete builder. It then registers the
 * standard clients through a private helper that gets the interface, not the concrete type, as its
 * builder argument, so each client resolves its builder from the container. All clients in the
 * helper share the caller's handler type. An app-authentication client with its own message
 * handler is added only when a configuration is passed with that option switched on.
 */
using RENBETIX.Extensions.ClientCore.Abstracts.HttpClientBuilder;
using RENBETIX.Extensions.ClientCore.Extensions;
using RENBETIX.Extensions.HttpClient.Handlers;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Client.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;

namespace IdentityManagement.Client.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds RENBETIX.Identity.Management.Client.Http http clients to the IOC container.
        /// </summary>
        /// <typeparam name="THttpClientBuilder">The <see cref="IIdentityManagementHttpClientBuilder"/></typeparam>
        /// <typeparam name="THttpClientHandler">The <see cref="HttpClientHandler"/> type</typeparam>
        /// <param name="services">The service collection</param>
        /// <param name="clientConfig">The <see cref="IdentityManagementClientConfigurationModel"/></param>
        public static IServiceCollection AddRENBETIXIdentityManagementClients<THttpClientBuilder, THttpClientHandler>(
            this IServiceCollection services,
            IdentityManagementClientConfigurationModel clientConfig = null)
            where THttpClientBuilder : class, IIdentityManagementHttpClientBuilder
            where THttpClientHandler : HttpClientHandler
        {
            // The clients below name only the interface as their builder, so without this mapping
            // they would have no builder to resolve; the scoped lifetime shares one builder per
            // container scope.
            services.AddScoped<IIdentityManagementHttpClientBuilder, THttpClientBuilder>();

            // The interface is passed as the builder type argument. It meets the helper's class
            // constraint because an interface is a reference type, and it must extend
            // IClientCoreHttpClientBuilder for this call to compile.
            AddClients<IIdentityManagementHttpClientBuilder, THttpClientHandler>(services);

            // A null configuration and a false flag take the same path: the comparison with true
            // turns the null from the conditional access into false, so the app-authentication
            // client is skipped.
            if (clientConfig?.EnableAppAuthenticationClients == true)
            {
                // Registered so the client below can resolve it by type; it takes the handler
                // position that THttpClientHandler holds for every other client.
                services.AddTransient<AppAuthenticationMessageHandler>();
                // As with the other clients, VariableAppAuthClient serves as both service and
                // implementation type.
                services.AddHttpClientWithBuilder<VariableAppAuthClient, VariableAppAuthClient, IIdentityManagementHttpClientBuilder,
                    AppAuthenticationMessageHandler>();
            }

            // Returning the same collection lets callers chain further registrations.
            return services;
        }

        /// <summary>
        /// Registers each standard client with itself as both service and implementation type and
        /// with the same builder and handler arguments, so all of them are built alike; adding a
        /// client means adding one more call to this list.
        /// </summary>
        private static void AddClients<THttpClientBuilder, THttpClientHandler>(IServiceCollection services)
            where THttpClientBuilder : class, IClientCoreHttpClientBuilder
            where THttpClientHandler : HttpClientHandler
        {
            services.AddHttpClientWithBuilder<IdentityManagementClient, IdentityManagementClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<IdentMediumClient, IdentMediumClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<LogFilesClient, LogFilesClient, THttpClientBuilder,
                THttpClientHandler>();
            services
                .AddHttpClientWithBuilder<MATClient, MATClient, THttpClientBuilder, THttpClientHandler>();
            services.AddHttpClientWithBuilder<IdmMandantClient, IdmMandantClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<MandantLizenzpaketClient, MandantLizenzpaketClient,
                THttpClientBuilder, THttpClientHandler>();
            services.AddHttpClientWithBuilder<MandantServiceClient, MandantServiceClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<MessageClient, MessageClient, THttpClientBuilder,
                THttpClientHandler>();
            services
                .AddHttpClientWithBuilder<IdmPersonClient, IdmPersonClient, THttpClientBuilder, THttpClientHandler>();
            services.AddHttpClientWithBuilder<PersonengruppeClient, PersonengruppeClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<PersonengruppeMATClient, PersonengruppeMATClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<PersonengruppeUserClient, PersonengruppeUserClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<PersonengruppePersonClient, PersonengruppePersonClient,
                THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<ServiceClient, ServiceClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<SmtpClient, SmtpClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<TransponderClient, TransponderClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<UserEinladungClient, UserEinladungClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<UserIdentityClient, UserIdentityClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<UserroleClient, UserroleClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<UserroleUserIdentityClient, UserroleUserIdentityClient,
                THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<VariableClient, VariableClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<UserProfileClient, UserProfileClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<FirmwareClient, FirmwareClient, THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<SecurityroleDefinitionClient, SecurityroleDefinitionClient,
                THttpClientBuilder,
                THttpClientHandler>();
            services.AddHttpClientWithBuilder<UserroleDefinitionClient, UserroleDefinitionClient,
                THttpClientBuilder,
                THttpClientHandler>();
            // The list ends here; app-authentication clients are not part of it and depend on the
            // configuration check in the public method.
            services.AddHttpClientWithBuilder<MandantLizenzpaketZuordnungClient, MandantLizenzpaketZuordnungClient,
                THttpClientBuilder, THttpClientHandler>();
        }
    }
}
