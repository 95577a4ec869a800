/*
 * Calls the generated service client to get all known endpoints and converts its response into the
 * client-side model with AutoMapper. The constructor checks its dependencies and lets the service
 * provider adjust the HttpClient. It then builds the generated client on that HttpClient, using
 * its base address. GetAllAsync awaits the call, maps the result and sends any failure through a
 * shared exception handler.
 */
using AutoMapper;
using RENBETIX.Extensions.ClientCore.Abstracts.Exceptions;
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Client.Interfaces.Clients;
using IdentityManagement.Client.Models.KnownEndpoints;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace IdentityManagement.Client.ApiClients
{
    internal class KnownEndpointsApiClient
        : IKnownEndpointsApiClient
    {
        #region Private Properties
        /// <summary>
        /// Generated client that makes the HTTP request; it is created once per instance in the
        /// constructor.
        /// </summary>
        private readonly IdentityManagement.Service.NSwag.KnownEndpointsApiClient _client;
        private readonly IMapper _mapper;
        #endregion

        #region Constructors
        public KnownEndpointsApiClient(
            HttpClient httpClient,
            IServiceProvider serviceProvider,
            IMapper mapper)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));

            // Provide the ability to use the Service library to override the httpClient settings
            serviceProvider.CustomizeHttpClient<IKnownEndpointsApiClient, IIdentityManagementHttpClientBuilder>(httpClient);
            // Customization runs first, so the base URL read here reflects any change it makes to
            // the client; BaseAddress must already be set, or ToString throws.
            _client = new IdentityManagement.Service.NSwag.KnownEndpointsApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }
        #endregion

        #region Public Methods
        public async Task<KnownEndpointsGetAllResponseApiClientModel> GetAllAsync(CancellationToken cancellationToken)
        {
            try
            {
                KnownEndpointsGetAllResponseApiModel response = await _client.GetAllAsync(cancellationToken)
                    .ConfigureAwait(false);
                return _mapper.Map<KnownEndpointsGetAllResponseApiClientModel>(response);
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, goes to the handler, and the exception
                // it returns is thrown in its place.
                throw ex.HandleClientException();
            }
        }
        #endregion
    }
}
