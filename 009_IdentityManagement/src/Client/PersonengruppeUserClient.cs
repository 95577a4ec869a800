/*
 * Wraps PersonengruppeUserApiClient so callers can assign users to a Personengruppe, list its
 * users, and remove users through the identity management service. Either constructor builds the
 * single API client field. The dependency-injection constructor lets the service provider adjust
 * the HttpClient first and takes the base URL from it. The obsolete constructor takes the URL,
 * token and JWT flag directly. Each public method checks its argument and then forwards the call
 * unchanged, so a validation failure throws before any request is sent.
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
    public class PersonengruppeUserClient
    {
        /// <summary>
        /// Built once in a constructor and used by every method; being readonly, an instance keeps
        /// its base URL for its whole lifetime.
        /// </summary>
        private readonly PersonengruppeUserApiClient _Client;

        /// <summary>
        /// The Constructor with the injectable HttpClient.
        ///
        /// This Constructor is also used for Dependency Injection.
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="serviceProvider"></param>
        [ActivatorUtilitiesConstructor]
        public PersonengruppeUserClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // Called before BaseAddress is read, so any change the customization makes to
            // httpClient shows up in BaseUrl; BaseAddress must be non-null afterwards, or ToString
            // throws NullReferenceException.
            serviceProvider.CustomizeHttpClient<PersonengruppeUserClient, IIdentityManagementHttpClientBuilder>(httpClient);
            _Client = new PersonengruppeUserApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use Constructor with HttpClient instead")]
        public PersonengruppeUserClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            _Client = new PersonengruppeUserApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public void AssignUser(PersonengruppeUserModel[] assignModels)
        {
            if (assignModels == null)
            {
                throw new ArgumentNullException(nameof(assignModels));
            }

            _Client.AssignUser(assignModels);
        }

        public PersonengruppeUserModel[] GetAll(Guid personengruppeId)
        {
            if (personengruppeId == Guid.Empty)
            {
                // Guid.Empty counts as a missing id and is reported as ArgumentNullException, not
                // ArgumentException.
                throw new ArgumentNullException(nameof(personengruppeId));
            }

            var retValue = _Client.GetAll(personengruppeId);

            return retValue.ToArray();
        }

        public void RemoveUser(Guid[] personengruppeUserIds)
        {
            if (personengruppeUserIds == null)
            {
                throw new ArgumentNullException(nameof(personengruppeUserIds));
            }

            _Client.RemoveUser(personengruppeUserIds);
        }
    }
}
