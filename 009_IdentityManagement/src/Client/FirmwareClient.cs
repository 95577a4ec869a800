using System;
using System.Net.Http;
using RENBETIX.Extensions.ClientCore.Abstracts.ApiClientModels;
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;
using IdentityManagement.Client.Interfaces;

namespace IdentityManagement.Client
{
    /// <summary>
    /// Identity management service client for firmware-related operations, such as getting the latest firmware version and downloading it
    /// </summary>
    public class FirmwareClient
    {
        #region PrivateVariables

        private readonly FirmwareApiClient _Client;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes FirmwareClient with httpClient
        /// </summary>
        /// <param name="httpClient">The HTTP client</param>
        /// <param name="serviceProvider">The service provider</param>
        [ActivatorUtilitiesConstructor]
        public FirmwareClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            // validations
            if (httpClient == null)
            {
                throw new ArgumentNullException("httpClient");
            }

            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            // apply httpClient customizations
            serviceProvider.CustomizeHttpClient<FirmwareApiClient, IIdentityManagementHttpClientBuilder>(httpClient);

            // initialize generated properties
            _Client = new FirmwareApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use constructor with httpClient instead")]
        /// <summary>
        /// Initialize firmware client for identity management service. Always use this constructor before using any other function in this client.
        /// </summary>
        /// <param name="connectionIdentityManagementService">Identity management service connection URL</param>
        /// <param name="httpClient">HTTP client, inject to respect HTTP clients pooling</param>
        /// <param name="authenticationToken">Application authentication token.</param>
        /// <param name="isJWT">True if authorization token is JWT token, False otherwise.</param>        
        public FirmwareClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException("connectionIdentityManagementService");
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException("authenticationToken");
            }

            _Client = new FirmwareApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        [Obsolete("Use constructor with httpClient instead")]
        /// <summary>
        /// Initialize firmware client for identity management service. Always use this constructor before using any other function in this client.
        /// </summary>
        /// <param name="connectionIdentityManagementService">Identity management service connection URL</param>
        /// <param name="httpClient">HTTP client, inject to respect HTTP clients pooling</param>
        public FirmwareClient(Uri connectionIdentityManagementService, HttpClient httpClient)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException("connectionIdentityManagementService");
            }

            _Client = new FirmwareApiClient(httpClient)
            {
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        #endregion

        /// <summary>
        /// Returns latest firmware for a given Feed and TargetPlatform. Returns error in case the latest doesn't exists or the caller application
        /// doesn't have access to see it.
        /// </summary>
        /// <param name="feed">Name of the Feed</param>
        /// <param name="targetPlatform">Name of the TargetPlatform</param>
        /// <exception cref="ClientException">Something is wrong on Identity Management Service.</exception>
        /// <exception cref="ComponentClientException">Something else is wrong and it is not possible to determine</exception>
        /// <returns>String containing the latest firmware version for the Feed and TargetPlatform, null if no firmware exists</returns>
        [Obsolete("Use CheckForLatestFirmwareV2")]
        public string CheckForLatestFirmware(string feed, string targetPlatform)
        {
            // validations
            if (string.IsNullOrWhiteSpace(feed))
            {
                throw new ArgumentNullException("feed");
            }

            if (string.IsNullOrWhiteSpace(targetPlatform))
            {
                throw new ArgumentNullException("targetPlatform");
            }

            // invoke operation
            IdmRequestCheckForLatestFirmware request = new IdmRequestCheckForLatestFirmware()
            {
                Feed = feed,
                TargetPlatform = targetPlatform
            };
            IdmResponseCheckForLatestFirmware result = _Client.CheckForLatestFirmware(request);

            // return response
            return result?.LatestVersion;
        }

        /// <summary>
        /// Returns latest firmware for a given Feed and TargetPlatform. Returns error in case the latest doesn't exists or the caller application
        /// doesn't have access to see it.
        /// </summary>
        /// <param name="feed">Name of the Feed</param>
        /// <param name="targetPlatform">Name of the TargetPlatform</param>
        /// <exception cref="ClientException">Something is wrong on Identity Management Service.</exception>
        /// <exception cref="ComponentClientException">Something else is wrong and it is not possible to determine</exception>
        /// <returns>Response containing the latest firmware for the Feed and TargetPlatform</returns>
        public IdmResponseCheckForLatestFirmware CheckForLatestFirmwareV2(string feed, string targetPlatform)
        {
            // validations
            if (string.IsNullOrWhiteSpace(feed))
            {
                throw new ArgumentNullException("feed");
            }

            if (string.IsNullOrWhiteSpace(targetPlatform))
            {
                throw new ArgumentNullException("targetPlatform");
            }

            // invoke operation
            IdmRequestCheckForLatestFirmware request = new IdmRequestCheckForLatestFirmware()
            {
                Feed = feed,
                TargetPlatform = targetPlatform
            };
            return _Client.CheckForLatestFirmware(request);
        }

        /// <summary>
        /// Downloads latest firmware for a given Feed and TargetPlatform. Returns error in case the latest doesn't exists or the caller application
        /// doesn't have access to see it.
        /// </summary>
        /// <param name="feed">Name of the Feed</param>
        /// <param name="targetPlatform">Name of the TargetPlatform</param>
        /// <exception cref="ClientException">Something is wrong on Identity Management Service.</exception>
        /// <exception cref="ComponentClientException">Something else is wrong and it is not possible to determine</exception>
        /// <returns>File content of the latest firmware for the Feed and TargetPlatform</returns>
        [Obsolete("Use direct download from ServerDownloadUrl")]
        public FileResponseContentApiClientModel DownloadLatestFirmware(string feed, string targetPlatform)
        {
            // validations
            if (string.IsNullOrWhiteSpace(feed))
            {
                throw new ArgumentNullException("feed");
            }

            if (string.IsNullOrWhiteSpace(targetPlatform))
            {
                throw new ArgumentNullException("targetPlatform");
            }

            // invoke operation
            IdmRequestDownloadLatestFirmware request = new IdmRequestDownloadLatestFirmware()
            {
                Feed = feed,
                TargetPlatform = targetPlatform
            };

            try
            {
                // return response
                return _Client.DownloadLatestFirmware(request).GetFileResponseContent();
            }
            catch (Exception ex)
            {
                throw ex.HandleClientException();
            }
        }
    }
}
