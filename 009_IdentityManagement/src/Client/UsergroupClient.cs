/*
 * Handles user groups through UsergroupApiClient, with one request model per operation: get, get
 * by token, add, edit and delete, plus a parameterless list of all groups. The
 * dependency-injection constructor lets the service provider customize the HttpClient and reads
 * its BaseAddress for the base URL. The obsolete constructor sets the URL, token and JWT flag
 * explicitly. Each method that takes a request model rejects null and otherwise returns the API
 * client's response unchanged; only GetAll converts its result, into an array.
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
    public class UsergroupClient
    {
        private readonly UsergroupApiClient _Client;

        /// <summary>
        /// The Constructor with the injectable HttpClient.
        ///
        /// This Constructor is also used for Dependency Injection.
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="serviceProvider"></param>
        [ActivatorUtilitiesConstructor]
        public UsergroupClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // Must run before BaseAddress is read, so the base URL reflects the customized
            // HttpClient; BaseAddress must be non-null afterwards, or ToString throws.
            serviceProvider.CustomizeHttpClient<UsergroupClient, IIdentityManagementHttpClientBuilder>(httpClient);
            _Client = new UsergroupApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use constructor with httpClient instead")]
        public UsergroupClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            // Token and JWT flag go to the API client; httpClient is used as given, without
            // service-provider customization.
            _Client = new UsergroupApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public UsergroupGetResponseApiModel Get(UsergroupGetRequestApiModel requestApiModel)
        {
            // Only the request object itself is checked; its fields are sent without validation
            // here.
            if (requestApiModel == null)
            {
                throw new ArgumentNullException(nameof(requestApiModel));
            }

            var retValue = _Client.Get(requestApiModel);

            return retValue;
        }

        public UsergroupGetByTokenResponseApiModel GetByToken(UsergroupGetByTokenRequestApiModel requestApiModel)
        {
            if (requestApiModel == null)
            {
                throw new ArgumentNullException(nameof(requestApiModel));
            }

            var retValue = _Client.GetByToken(requestApiModel);

            return retValue;
        }

        public UsergroupGetResponseApiModel[] GetAll()
        {
            var retValue = this._Client.GetAll();

            // ToArray copies the returned collection; a null result would throw
            // ArgumentNullException.
            return retValue.ToArray();
        }

        public UsergroupAddResponseApiModel Add(UsergroupAddRequestApiModel requestApiModel)
        {
            if (requestApiModel == null)
            {
                throw new ArgumentNullException(nameof(requestApiModel));
            }

            var retValue = _Client.Add(requestApiModel);

            return retValue;
        }

        public UsergroupEditResponseApiModel Edit(UsergroupEditRequestApiModel requestApiModel)
        {
            if (requestApiModel == null)
            {
                throw new ArgumentNullException(nameof(requestApiModel));
            }

            var retValue = _Client.Edit(requestApiModel);

            return retValue;
        }

        public void Delete(UsergroupDeleteRequestApiModel requestApiModel)
        {
            if (requestApiModel == null)
            {
                throw new ArgumentNullException(nameof(requestApiModel));
            }

            // Unlike Add and Edit, nothing is returned to the caller.
            _Client.Delete(requestApiModel);
        }
    }
}
