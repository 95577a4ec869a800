/*
 * Forwards identity-management lookups unchanged to the injected IdentityManagementClient;
 * UrlResolverService resolves it from a scope of its own to find the authentication service's URL.
 */
using DataHub.Service.BusinessLayer.Interfaces;
using IdentityManagement.Client;
using IdentityManagement.Service.NSwag;

namespace DataHub.Service.BusinessLayer.Services
{
    public class IdentityManagementClientService : IIdentityManagementClientService
    {
        private readonly IdentityManagementClient _IdentityManagementClient;

        public IdentityManagementClientService(IdentityManagementClient identityManagementClient)
        {
            // A null client fails at construction rather than at the first lookup.
            _IdentityManagementClient = identityManagementClient ?? throw new ArgumentNullException(nameof(identityManagementClient));
        }

        public IdmServiceModel GetService(string serviceToken)
        {
            // There is no caching or null check, so whatever the client returns or throws reaches
            // the caller.
            return _IdentityManagementClient.GetService(serviceToken);
        }
    }
}
