/*
 * Connects typed HttpClients to builders. AddHttpClientWithBuilder registers the typed client with
 * a chosen primary handler. CustomizeHttpClient is called from the typed client's constructor, as
 * AuthenticationClient does, and resolves the builder so that it can set up the injected
 * HttpClient. AddHttpClientWithBuilder does not register TBuilder, so it must be registered
 * separately.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using RENBETIX.Extensions.ClientCore.Abstracts.HttpClientBuilder;

namespace RENBETIX.Extensions.ClientCore.Extensions
{
    public static class ClientCoreExtensions
    {
        /// <summary>
        /// Lässt den registrierten Builder den HttpClient des Clients anpassen
        /// </summary>
        public static void CustomizeHttpClient<TClient, TBuilder>(this IServiceProvider serviceProvider, System.Net.Http.HttpClient httpClient)
            where TBuilder : IClientCoreHttpClientBuilder
        {
            // Throws InvalidOperationException when no TBuilder is registered in this provider.
            var builder = serviceProvider.GetRequiredService<TBuilder>();
            builder.CustomizeHttpClient(serviceProvider, httpClient);
        }

        /// <summary>
        /// Registriert einen typisierten HttpClient mit THandler als primärem Handler
        /// </summary>
        public static IServiceCollection AddHttpClientWithBuilder<TClient, TImplementation, TBuilder, THandler>(this IServiceCollection services)
            where TClient : class
            where TImplementation : class, TClient
            where TBuilder : class, IClientCoreHttpClientBuilder
            where THandler : HttpMessageHandler
        {
            // The handler comes from the container when THandler is registered there; otherwise
            // ActivatorUtilities constructs one, resolving its constructor arguments from sp.
            services.AddHttpClient<TClient, TImplementation>()
                .ConfigurePrimaryHttpMessageHandler(sp => ActivatorUtilities.GetServiceOrCreateInstance<THandler>(sp));

            // Returns the same collection so that registrations can be chained.
            return services;
        }
    }
}
