/*
 * Registers the authentication client so that its base address comes from a callback supplied by
 * the caller. A scoped IAuthenticationHttpClientBuilder wraps the callback, and the typed client
 * is added with a plain HttpClientHandler. Each AuthenticationClient constructor invokes the
 * builder, which fills a fresh configuration model and copies its URL onto the client.
 */
using System;
using System.Net.Http;
using Authentication.Client.Interfaces;
using Authentication.Client.Models;
using Microsoft.Extensions.DependencyInjection;
using RENBETIX.Extensions.ClientCore.Extensions;

namespace Authentication.Client.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registriert den <see cref="AuthenticationClient"/>; configure setzt die URL des Authentication-Service und läuft bei jeder Erzeugung des Clients.
        /// </summary>
        public static IServiceCollection AddRENBETIXAuthenticationClient(this IServiceCollection services,
            Action<IServiceProvider, AuthenticationClientConfigurationModel> configure)
        {
            // Checked at registration, so a missing callback fails at startup and not on the first
            // resolve.
            if (configure == null) throw new ArgumentNullException(nameof(configure));

            // Scoped, so each scope gets its own builder; all of them share the same callback.
            services.AddScoped<IAuthenticationHttpClientBuilder>(sp => new ConfiguredAuthenticationHttpClientBuilder(configure));
            // AuthenticationClient is both the service and the implementation, so consumers inject
            // the class itself.
            return services.AddHttpClientWithBuilder<AuthenticationClient, AuthenticationClient, IAuthenticationHttpClientBuilder, HttpClientHandler>();
        }

        private class ConfiguredAuthenticationHttpClientBuilder : IAuthenticationHttpClientBuilder
        {
            /// <summary>
            /// Kept for the builder's lifetime and run anew on every customization; no result is
            /// cached.
            /// </summary>
            private readonly Action<IServiceProvider, AuthenticationClientConfigurationModel> _Configure;

            public ConfiguredAuthenticationHttpClientBuilder(Action<IServiceProvider, AuthenticationClientConfigurationModel> configure)
            {
                _Configure = configure;
            }

            /// <summary>
            /// serviceProvider is the provider handed in by AuthenticationClient's constructor, and
            /// the callback receives exactly that provider.
            /// </summary>
            public void CustomizeHttpClient(IServiceProvider serviceProvider, HttpClient httpClient)
            {
                // A new model on each call, so settings from one client never carry over to
                // another.
                var options = new AuthenticationClientConfigurationModel();
                _Configure(serviceProvider, options);
                // If the callback leaves the URL null, constructing the client fails with
                // ArgumentNullException.
                httpClient.BaseAddress = options.AuthenticationServiceUrl ?? throw new ArgumentNullException(nameof(options.AuthenticationServiceUrl));
            }
        }
    }
}
