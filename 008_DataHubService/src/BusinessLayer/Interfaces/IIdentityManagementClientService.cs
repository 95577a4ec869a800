using IdentityManagement.Service.NSwag;

namespace DataHub.Service.BusinessLayer.Interfaces
{
    /// <summary>
    /// Calls of the identity-management service.
    /// </summary>
    public interface IIdentityManagementClientService
    {
        /// <summary>
        /// The service registered under the service token, e.g. "Authentication.Service.v1".
        /// </summary>
        IdmServiceModel GetService(string serviceToken);
    }
}
