using System.Net.Http;

namespace RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices
{
    /// <summary>
    /// Provides methods for resolving the URL of services in the Identity Management Server.
    /// </summary>
    public interface IIdentityManagementUrlResolverClientServiceV2
    {

        /// <summary>
        /// Creates and returns an HTTP client for making requests to the server URL.
        /// </summary>
        HttpClient CreateHttpClient();

        /// <summary>
        /// Gets the URL of the authentication service from the client URLs.
        /// </summary>
        string GetServiceAuthenticationServiceUrl();
    }
}
