/*
 * Provides create, read, update, delete, bulk import and coding-uniqueness checks for transponders
 * via TransponderApiClient. The dependency-injection constructor lets the service provider
 * customize the HttpClient before its BaseAddress becomes the base URL. The obsolete constructor
 * sets the URL, token and JWT flag directly. Every method that takes an argument checks it first;
 * each then forwards to the API client and returns its result unchanged, except that lists become
 * arrays.
 */
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace IdentityManagement.Client
{
    public class TransponderClient
    {
        private readonly TransponderApiClient _Client;

        /// <summary>
        /// The Constructor with the injectable HttpClient.
        ///
        /// This Constructor is also used for Dependency Injection.
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="serviceProvider"></param>
        [ActivatorUtilitiesConstructor]
        public TransponderClient(System.Net.Http.HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // Runs before BaseAddress is read; BaseAddress must be non-null afterwards, or
            // ToString throws NullReferenceException.
            serviceProvider.CustomizeHttpClient<TransponderClient, IIdentityManagementHttpClientBuilder>(httpClient);
            _Client = new TransponderApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use Constructor with HttpClient instead")]
        public TransponderClient(Uri connectionIdentityManagementService, System.Net.Http.HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            _Client = new TransponderApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public TransponderModel Get(Guid transponderId)
        {
            // Guid.Empty stands for no id and is rejected with ArgumentNullException before any
            // request; Delete applies the same rule.
            if (Guid.Empty == transponderId)
            {
                throw new ArgumentNullException(nameof(transponderId));
            }

            var retValue = _Client.Get(transponderId);

            return retValue;
        }

        public TransponderModel[] GetAll()
        {
            var retValue = _Client.GetAll();

            // A null result would make ToArray throw ArgumentNullException.
            return retValue.ToArray();
        }

        public TransponderModel Add(TransponderModel transponderModel)
        {
            if (transponderModel == null)
            {
                throw new ArgumentNullException(nameof(transponderModel));
            }

            var retValue = _Client.Add(transponderModel);

            return retValue;
        }

        public TransponderModel Edit(TransponderModel transponderModel)
        {
            if (transponderModel == null)
            {
                throw new ArgumentNullException(nameof(transponderModel));
            }

            var retValue = _Client.Edit(transponderModel);

            return retValue;
        }

        public void Delete(Guid transponderId)
        {
            if (Guid.Empty == transponderId)
            {
                throw new ArgumentNullException(nameof(transponderId));
            }

            _Client.Delete(transponderId);
        }

        public TransponderImportResultModel Import(string transponderDataFileAsBase64)
        {
            // Only null is rejected: an empty or whitespace string is sent on, and its Base64
            // content is not decoded or validated here.
            if (transponderDataFileAsBase64 == null)
            {
                throw new ArgumentNullException(nameof(transponderDataFileAsBase64));
            }

            var request = new TransponderImportModel()
            {
                TransponderDataFileBase64 = transponderDataFileAsBase64
            };

            return _Client.Import(request);
        }

        public bool ExistsCodierung(string codierung, Guid? excludedId = null)
        {
            if (string.IsNullOrWhiteSpace(codierung))
            {
                throw new ArgumentNullException(nameof(codierung));
            }

            // Chooses the endpoint by whether an id is to be excluded: ExistsCodierung("A1") calls
            // ExistsCodierung, while ExistsCodierung("A1", id) calls ExistsCodierungExcludeId with
            // that id. A Guid.Empty passed explicitly still has a value and takes the exclude
            // path.
            if (excludedId.HasValue)
            {
                // HasValue was just checked, so this returns the supplied id rather than a
                // default.
                var id = excludedId.GetValueOrDefault();
                return _Client.ExistsCodierungExcludeId(codierung, id);
            }
            return _Client.ExistsCodierung(codierung);
        }
    }
}
