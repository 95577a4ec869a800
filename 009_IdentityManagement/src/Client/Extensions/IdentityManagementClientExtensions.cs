/*
 * Registers the identity-management client in dependency injection. The caller's configure action
 * fills IdentityManagementClientConfigurationModel as options, a singleton builder reads those
 * options, and the client's HttpClient is created through that builder, which sets the base
 * address from the configured service URL.
 */
using System;
using System.Net.Http;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Client.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RENBETIX.Extensions.ClientCore.Extensions;
using RENBETIX.Extensions.ClientCore.HttpClientBuilder;

namespace IdentityManagement.Client.Extensions
{
    public static class IdentityManagementClientExtensions
    {
        /// <summary>
        /// Registers IdentityManagementClient; its HttpClient gets the configured service URL as base address.
        /// </summary>
        public static IServiceCollection AddRENBETIXIdentityManagementClient(this IServiceCollection services,
            Action<IdentityManagementClientConfigurationModel> configure)
        {
            // Stores the caller's action as options configuration; the builder's IOptions
            // parameter receives its result.
            services.Configure(configure);
            services.AddSingleton<IIdentityManagementHttpClientBuilder, IdentityManagementHttpClientBuilder>();
            // The builder type argument is the interface registered on the line above, so the
            // client's HttpClient is prepared by IdentityManagementHttpClientBuilder.
            return services.AddHttpClientWithBuilder<IdentityManagementClient, IdentityManagementClient,
                IIdentityManagementHttpClientBuilder, HttpClientHandler>();
        }

        private class IdentityManagementHttpClientBuilder : BaseHttpClientBuilder, IIdentityManagementHttpClientBuilder
        {
            public IdentityManagementHttpClientBuilder(IOptions<IdentityManagementClientConfigurationModel> options)
            {
                // The customisation ignores the service provider and the HttpClient and only
                // changes the configuration it is handed, which it returns.
                OnCustomizeFunc = (serviceProvider, httpClient, configuration) =>
                {
                    // options.Value is read when the function runs, not when the builder is
                    // constructed; a null URL leaves BaseAddress null.
                    configuration.BaseAddress = options.Value.IdentityManagementServiceUrl?.ToString();
                    return configuration;
                };
            }
        }
    }
}
