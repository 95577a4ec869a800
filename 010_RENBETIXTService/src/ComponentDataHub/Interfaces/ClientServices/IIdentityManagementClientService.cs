using IdentityManagement.Client;
using IdentityManagement.Service.NSwag;

namespace RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices
{
    public interface IIdentityManagementClientService
    {
        /// <summary>
        /// Gets all services without the services category "Common".
        /// The information of the servies contains the public base urls.
        /// </summary>
        IdmServiceModel[] GetServicesByCategoryForMandantV2(string mandantToken, string category);
    }
}
