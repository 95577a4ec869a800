/*
 * Fetches the security-role definitions registered for a service, identified by its service token,
 * through SecurityroleDefinitionApiClient. Three constructors build the one API client. The
 * dependency-injection one customizes the HttpClient and reads its BaseAddress, the obsolete one
 * adds a token and JWT flag, and the third sets only a base URL taken from a Uri. The single query
 * method wraps the token in a request model and unpacks the definitions list from the response.
 */
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace IdentityManagement.Client
{
    public class SecurityroleDefinitionClient
    {
        private readonly SecurityroleDefinitionApiClient _Client;

        /// <summary>
        /// The Constructor with the injectable HttpClient.
        ///
        /// This Constructor is also used for Dependency Injection.
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="serviceProvider"></param>
        [ActivatorUtilitiesConstructor]
        public SecurityroleDefinitionClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // Runs before BaseAddress is read, so the base URL reflects whatever the customization
            // leaves on httpClient; a null BaseAddress at that point throws
            // NullReferenceException.
            serviceProvider.CustomizeHttpClient<SecurityroleDefinitionClient, IIdentityManagementHttpClientBuilder>(httpClient);
            _Client = new SecurityroleDefinitionApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use Constructor with HttpClient instead")]
        public SecurityroleDefinitionClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            _Client = new SecurityroleDefinitionApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        /// <summary>
        /// Sets only BaseUrl on the API client from the Uri, leaving AuthenticationToken and IsJwt
        /// unset, and skips the service-provider customization.
        /// </summary>
        public SecurityroleDefinitionClient(Uri connectionIdentityManagementService, HttpClient httpClient)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }

            _Client = new SecurityroleDefinitionApiClient(httpClient)
            {
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public List<IdmSecurityRoleDefinitionModel> GetAllForServiceByToken(string serviceToken)
        {
            if (string.IsNullOrWhiteSpace(serviceToken))
            {
                throw new ArgumentNullException(nameof(serviceToken));
            }

            var request = new SecurityroleDefinitionGetAllForServiceByTokenRequestApiModel()
            {
                ServiceToken = serviceToken
            };


            // The ?. means a response whose SecurityroleDefinitions is null yields null rather
            // than an empty list, so callers must check for null; otherwise the result is a new
            // List holding the definitions.
            return _Client.GetAllForServiceByToken(request).SecurityroleDefinitions?.ToList();
        }
    }
}
