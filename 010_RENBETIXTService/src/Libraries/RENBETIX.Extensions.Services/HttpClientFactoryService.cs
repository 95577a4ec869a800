// Creates the named HttpClient configured for the RENBETIX services.
using System;
using System.Net.Http;

namespace RENBETIX.Extensions.Services
{
    /// <summary>
    /// Single helper so callers get either the factory's default client or the client registered
    /// under a given name.
    /// </summary>
    public static class HttpClientFactoryService
    {
        public static System.Net.Http.HttpClient CreateHttpClient(IHttpClientFactory httpClientFactory, string name)
        {
            if (httpClientFactory == null) throw new ArgumentNullException(nameof(httpClientFactory));
            // A null or blank name falls back to the unnamed default client instead of passing the
            // name on to the factory.
            return string.IsNullOrWhiteSpace(name) ? httpClientFactory.CreateClient() : httpClientFactory.CreateClient(name);
        }
    }
}
