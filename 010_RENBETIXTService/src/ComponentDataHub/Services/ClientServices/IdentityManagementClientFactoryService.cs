/*
 * Creates per-token clients for the identity management service and the data hub. Each client gets
 * its own HttpClient from the URL resolver service. The identity management client always uses the
 * static service address held by IdentityManagementUrlResolverClientServiceV2 and treats the token
 * as a JWT. The data hub client uses the URL and token type passed in by the caller.
 */
using System;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using DataHub.Client;
using IdentityManagement.Client;

namespace RENBETIX.TService.ComponentDataHub.Services.ClientServices
{
    public class IdentityManagementClientFactoryService : IIdentityManagementClientFactoryService
    {
        private readonly IIdentityManagementUrlResolverClientServiceV2 _IdentityManagementUrlResolverClientService;

        public IdentityManagementClientFactoryService(IIdentityManagementUrlResolverClientServiceV2 identityManagementUrlResolverClientServiceV2)
        {
            this._IdentityManagementUrlResolverClientService = identityManagementUrlResolverClientServiceV2 ?? throw new ArgumentNullException(nameof(identityManagementUrlResolverClientServiceV2));
        }

        /// <summary>
        /// The token is always sent as a JWT, and the service address comes from the resolver's
        /// static property, which its static constructor sets once.
        /// </summary>
        public IIdentityManagementClientService CreateIdentityManagementClient(string jwtToken)
        {
            if (string.IsNullOrWhiteSpace(jwtToken))
            {
                throw new ArgumentNullException(nameof(jwtToken));
            }

            bool isJwt = true;

            System.Net.Http.HttpClient httpClient = this._IdentityManagementUrlResolverClientService.CreateHttpClient();

            IdentityManagementClient identityManagementClient = new IdentityManagementClient(IdentityManagementUrlResolverClientServiceV2.IdentityManagementServiceConnection, httpClient, jwtToken, isJwt);


            return new IdentityManagementClientService(identityManagementClient);
        }

        /// <summary>
        /// Both URL and token must be non-blank. The URL is trimmed, and an invalid or relative URL
        /// makes the Uri constructor throw UriFormatException.
        /// </summary>
        public IDataHubClientServiceV2 CreateDataHubV2Client(string dataHubServiceUrl, string authToken, bool isJwt)
        {
            if (string.IsNullOrWhiteSpace(dataHubServiceUrl))
            {
                throw new ArgumentNullException(nameof(dataHubServiceUrl));
            }

            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            Uri serviceUri = new Uri(dataHubServiceUrl.Trim());

            System.Net.Http.HttpClient httpClient = this._IdentityManagementUrlResolverClientService.CreateHttpClient();

            DataHubV2Client dataHubClient = new DataHubV2Client(serviceUri, httpClient, authToken, isJwt);

            return new DataHubClientServiceV2(dataHubClient);
        }
    }
}
