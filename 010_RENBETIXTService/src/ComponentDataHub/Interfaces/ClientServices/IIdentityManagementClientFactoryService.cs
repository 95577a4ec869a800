/*
 * Factory contract building identity-management clients from a JWT and DataHub V2 clients from a
 * URL and token.
 */
namespace RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices
{
    public interface IIdentityManagementClientFactoryService
    {
        IIdentityManagementClientService CreateIdentityManagementClient(string jwtToken);
        IDataHubClientServiceV2 CreateDataHubV2Client(string dataHubServiceUrl, string authToken, bool isJwt);
    }
}
