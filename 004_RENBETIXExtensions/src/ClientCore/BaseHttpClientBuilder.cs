/*
 * Derives a HttpClient's base address through an optional hook: CustomizeHttpClient seeds a
 * configuration model from the client's current address, lets OnCustomizeFunc edit or replace it,
 * then writes a non-blank result back onto the client.
 */
using System;
using RENBETIX.Extensions.ClientCore.Abstracts.HttpClientBuilder;
using RENBETIX.Extensions.ClientCore.Abstracts.Models;

namespace RENBETIX.Extensions.ClientCore.HttpClientBuilder
{
    /// <summary>
    /// Builder, der die Konfiguration über OnCustomizeFunc anpassen lässt und sie auf den HttpClient überträgt
    /// </summary>
    public class BaseHttpClientBuilder : IClientCoreHttpClientBuilder
    {
        /// <summary>
        /// Receives the service provider, the client and the seeded model; whatever it returns is
        /// used, and returning null leaves the base address unchanged.
        /// </summary>
        public Func<IServiceProvider, System.Net.Http.HttpClient, HttpClientBaseConfigurationModel, HttpClientBaseConfigurationModel> OnCustomizeFunc { get; set; }

        public virtual void CustomizeHttpClient(IServiceProvider serviceProvider, System.Net.Http.HttpClient httpClient)
        {
            // A client without a BaseAddress gives a null value here, so the hook starts from
            // nothing.
            var configuration = new HttpClientBaseConfigurationModel { BaseAddress = httpClient.BaseAddress?.ToString() };

            if (OnCustomizeFunc != null)
            {
                configuration = OnCustomizeFunc(serviceProvider, httpClient, configuration);
            }

            // A blank or missing value keeps the current address; a string that is not an absolute
            // URI makes the Uri constructor throw UriFormatException.
            if (!string.IsNullOrWhiteSpace(configuration?.BaseAddress))
            {
                httpClient.BaseAddress = new Uri(configuration.BaseAddress);
            }
        }
    }
}
