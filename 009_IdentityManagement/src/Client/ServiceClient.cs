/*
 * Manages service registrations in the identity management service through ServiceApiClient: add,
 * look up by id or token, list all or per current Mandant, and edit. Three constructors build the
 * single API client. The dependency-injection one lets the service provider customize the
 * HttpClient and takes its BaseAddress. The obsolete one also writes the token into an authToken
 * default header, and the last sets only the base URL. Public methods validate their argument
 * where they take one, then forward to the API client and return its result, converting
 * collections to arrays.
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
    public class ServiceClient
    {
        private readonly ServiceApiClient _Client;

        /// <summary>
        /// The Constructor with the injectable HttpClient.
        ///
        /// This Constructor is also used for Dependency Injection.
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="serviceProvider"></param>
        [ActivatorUtilitiesConstructor]
        public ServiceClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // Must come before BaseAddress is read, so the base URL matches the customized
            // HttpClient; BaseAddress must then be non-null, or ToString throws.
            serviceProvider.CustomizeHttpClient<ServiceClient, IIdentityManagementHttpClientBuilder>(httpClient);
            _Client = new ServiceApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use Constructor with HttpClient instead")]
        public ServiceClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            // HttpHeaders.Add appends rather than replaces, so any old authToken value is removed
            // first; without this, a reused HttpClient would carry two tokens. As default headers,
            // the token goes with every later request made through this HttpClient, including
            // requests from other objects sharing it.
            httpClient.DefaultRequestHeaders.Remove("authToken");
            httpClient.DefaultRequestHeaders.Add("authToken", authenticationToken);
            _Client = new ServiceApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        /// <summary>
        /// Sets only the base URL from the Uri: no token, no JWT flag, no header change and no
        /// service-provider customization.
        /// </summary>
        public ServiceClient(Uri connectionIdentityManagementService, HttpClient httpClient)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }

            _Client = new ServiceApiClient(httpClient)
            {
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public ServiceModel Add(ServiceModel addServiceModel)
        {
            if (addServiceModel == null)
            {
                throw new ArgumentNullException(nameof(addServiceModel));
            }

            var retValue = _Client.Add(addServiceModel);

            return retValue;
        }

        public ServiceModel GetById(Guid id)
        {
            if (Guid.Empty == id)
            {
                // Guid.Empty is rejected as a missing id with ArgumentNullException before any
                // request.
                throw new ArgumentNullException(nameof(id));
            }

            var retValue = _Client.GetById(id);

            return retValue;
        }

        public ServiceModel GetByToken(string serviceToken)
        {
            // Whitespace-only tokens are rejected the same way as null or empty ones.
            if (string.IsNullOrWhiteSpace(serviceToken))
            {
                throw new ArgumentNullException(nameof(serviceToken));
            }

            var retValue = _Client.GetByToken(serviceToken);

            return retValue;
        }

        public ServiceModel[] GetAll()
        {
            var retValue = _Client.GetAll();

            // ToArray copies the returned collection; a null result would throw
            // ArgumentNullException here.
            return retValue.ToArray();
        }

        public ServiceModel[] GetAllForCurrentMandant()
        {
            var retValue = _Client.GetAllForCurrentMandant();

            return retValue.ToArray();
        }

        public ServiceModel[] GetAllWebAppForCurrentMandant()
        {
            var retValue = _Client.GetAllWebAppForCurrentMandant();

            return retValue.ToArray();
        }

        public ServiceModel Edit(ServiceModel editServiceModel)
        {
            if (editServiceModel == null)
            {
                throw new ArgumentNullException(nameof(editServiceModel));
            }

            var retValue = _Client.Edit(editServiceModel);

            return retValue;
        }
    }
}
