using RENBETIX.Extensions.ClientCore.Abstracts.HttpClientBuilder;

namespace IdentityManagement.Client.Interfaces
{
    /// <summary>
    /// Builder that prepares the HttpClient of the identity-management clients (base address of the service)
    /// </summary>
    public interface IIdentityManagementHttpClientBuilder : IClientCoreHttpClientBuilder
    {
    }
}
