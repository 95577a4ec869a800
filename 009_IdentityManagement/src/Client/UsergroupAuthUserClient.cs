/*
 * Lists auth users of user groups and assigns or removes them through UsergroupAuthUserApiClient.
 * The dependency-injection constructor lets the service provider customize the HttpClient and uses
 * its BaseAddress as the base URL, while the obsolete one sets the URL, token and JWT flag. Assign
 * and remove take arrays of request models and hand them on as lists.
 */
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Net.Http;

namespace IdentityManagement.Client
{
    public class UsergroupAuthUserClient
    {
        private readonly UsergroupAuthUserApiClient _Client;

        /// <summary>
        /// The Constructor with the injectable HttpClient.
        ///
        /// This Constructor is also used for Dependency Injection.
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="serviceProvider"></param>
        [ActivatorUtilitiesConstructor]
        public UsergroupAuthUserClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // Called before BaseAddress is read, so the base URL matches the customized
            // HttpClient; a null BaseAddress then throws NullReferenceException.
            serviceProvider.CustomizeHttpClient<UsergroupAuthUserClient, IIdentityManagementHttpClientBuilder>(httpClient);
            _Client = new UsergroupAuthUserApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use constructor with httpClient instead")]
        public UsergroupAuthUserClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            _Client = new UsergroupAuthUserApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public UsergroupAuthUserGetResponseApiModel[] GetAll()
        {
            var retValue = _Client.GetAll();

            // A null result would make ToArray throw ArgumentNullException.
            return retValue.ToArray();
        }

        public void AssignAuthUser(UsergroupAuthUserAssignAuthUserRequestApiModel[] requestApiModel)
        {
            // Only a null array is rejected; an empty array or null elements are passed on as they
            // are.
            if (requestApiModel == null)
            {
                throw new ArgumentNullException(nameof(requestApiModel));
            }

            // ToList builds a new List with the same elements, and that List is what the API
            // client call receives.
            _Client.AssignAuthUser(requestApiModel.ToList());
        }

        public void RemoveAuthUser(UsergroupAuthUserRemoveAuthUserRequestApiModel[] requestApiModel)
        {
            if (requestApiModel == null)
            {
                throw new ArgumentNullException(nameof(requestApiModel));
            }

            // Same conversion as in AssignAuthUser; the caller's array itself is not modified.
            _Client.RemoveAuthUser(requestApiModel.ToList());
        }
    }
}
