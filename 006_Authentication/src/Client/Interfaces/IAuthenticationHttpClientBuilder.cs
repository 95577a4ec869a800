using RENBETIX.Extensions.ClientCore.Abstracts.HttpClientBuilder;

namespace Authentication.Client.Interfaces
{
    /// <summary>
    /// Passt den HttpClient des <see cref="AuthenticationClient"/> an (Basisadresse des Authentication-Service)
    /// </summary>
    public interface IAuthenticationHttpClientBuilder : IClientCoreHttpClientBuilder
    {
    }
}
