/*
 * Sends a Rundmail through the identity management service by forwarding a RundmailModel to
 * RundmailApiClient. The only constructor requires an authentication token and a service URL,
 * checking the token first, and configures the API client with them and the JWT flag.
 */
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http;

namespace IdentityManagement.Client
{
    public class RundmailClient
    {
        private readonly RundmailApiClient _Client;

        public RundmailClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }

            _Client = new RundmailApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public void Send(RundmailModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // A null model is rejected above, so no request goes out for it; the rest of the
            // model's content is passed on unchecked.
            _Client.Send(model);
        }
    }
}
