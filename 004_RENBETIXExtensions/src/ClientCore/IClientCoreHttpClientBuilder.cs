using System;

namespace RENBETIX.Extensions.ClientCore.Abstracts.HttpClientBuilder
{
    /// <summary>
    /// Passt einen HttpClient für einen Client an (Basisadresse usw.)
    /// </summary>
    public interface IClientCoreHttpClientBuilder
    {
        void CustomizeHttpClient(IServiceProvider serviceProvider, System.Net.Http.HttpClient httpClient);
    }
}
