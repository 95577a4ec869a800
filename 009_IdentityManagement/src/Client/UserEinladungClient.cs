/*
 * Manages UserEinladung records through UserEinladungApiClient. It reads one or all records, gets
 * the Einladungs link, adds a record for the caller or for a Mandant given by token, and edits or
 * deletes records. It also checks whether an e-mail already has a record, and sends mails for one
 * record or all of them. The dependency-injection constructor lets the service provider customize
 * the HttpClient and takes its BaseAddress as the base URL, while the obsolete one sets the URL,
 * token and JWT flag. Methods check their arguments and forward to the API client, so an empty id
 * or null model fails before any request.
 */
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IdentityManagement.Client
{
    public class UserEinladungClient
    {
        /// <summary>
        /// Created once per instance in a constructor; every method sends through it.
        /// </summary>
        private readonly UserEinladungApiClient _Client;

        /// <summary>
        /// The Constructor with the injectable HttpClient.
        ///
        /// This Constructor is also used for Dependency Injection.
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="serviceProvider"></param>
        [ActivatorUtilitiesConstructor]
        public UserEinladungClient(System.Net.Http.HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // Precedes the read of BaseAddress, so the base URL reflects the customized
            // HttpClient; BaseAddress must be non-null afterwards.
            serviceProvider.CustomizeHttpClient<UserEinladungClient, IIdentityManagementHttpClientBuilder>(httpClient);
            _Client = new UserEinladungApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use Constructor with HttpClient instead")]
        public UserEinladungClient(Uri connectionIdentityManagementService, System.Net.Http.HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            _Client = new UserEinladungApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public UserEinladungModel Get(Guid einladungId)
        {
            // Guid.Empty is treated as a missing id and rejected with ArgumentNullException;
            // GetEinladungsLink, Delete and SendMailAsync use the same check.
            if (Guid.Empty == einladungId)
            {
                throw new ArgumentNullException(nameof(einladungId));
            }

            var retValue = _Client.Get(einladungId);

            return retValue;
        }

        public UserEinladungModel[] GetAll()
        {
            var retValue = _Client.GetAll();

            // ToArray copies the result; a null collection would throw ArgumentNullException.
            return retValue.ToArray();
        }

        public string GetEinladungsLink(Guid einladungId)
        {
            if (Guid.Empty == einladungId)
            {
                throw new ArgumentNullException(nameof(einladungId));
            }

            var retValue = _Client.GetEinladungsLink(einladungId);

            // Returns the link string exactly as the API client returns it, without checking it
            // for null or empty.
            return retValue;
        }

        public UserEinladungModel Add(UserEinladungModel einladungModel)
        {
            if (einladungModel == null)
            {
                throw new ArgumentNullException(nameof(einladungModel));
            }

            var retValue = _Client.Add(einladungModel);

            return retValue;
        }

        public UserEinladungModel AddForMandant(UserEinladungModel einladungModel, string mandantToken)
        {
            if (einladungModel == null)
            {
                throw new ArgumentNullException(nameof(einladungModel));
            }
            // AddForMandant needs both the model and a non-whitespace mandantToken; the token is
            // forwarded as is, alongside the model.
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var retValue = _Client.AddForMandant(einladungModel, mandantToken);

            return retValue;
        }

        public void Delete(Guid einladungId)
        {
            if (Guid.Empty == einladungId)
            {
                throw new ArgumentNullException(nameof(einladungId));
            }

            _Client.Delete(einladungId);
        }

        public UserEinladungModel Edit(UserEinladungModel einladungModel)
        {
            if (einladungModel == null)
            {
                throw new ArgumentNullException(nameof(einladungModel));
            }

            var retValue = _Client.Edit(einladungModel);

            return retValue;
        }

        public async Task SendMailAsync(Guid einladungId)
        {
            // In this async method the exception is placed on the returned Task instead of being
            // thrown at the call, so callers see it only on await.
            if (Guid.Empty == einladungId)
            {
                throw new ArgumentNullException(nameof(einladungId));
            }

            await _Client.SendMailAsync(einladungId);
        }

        public bool ExistsEinladung(string eMail, string mandantToken = null)
        {
            if (string.IsNullOrWhiteSpace(eMail))
            {
                throw new ArgumentNullException(nameof(eMail));
            }

            // mandantToken is optional and is passed through unchanged, even when null or empty;
            // only eMail is checked.
            return _Client.ExistsEinladung(eMail, mandantToken);
        }

        public void SendAll()
        {
            _Client.SendAll();
        }
    }
}
