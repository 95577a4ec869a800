/*
 * Sends a single e-mail through the identity management service by wrapping recipient, subject and
 * body in an EmailModel and handing it to SmtpApiClient asynchronously. The dependency-injection
 * constructor lets the service provider customize the HttpClient and takes its BaseAddress as the
 * base URL. The obsolete constructor takes the URL, token and JWT flag explicitly.
 */
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace IdentityManagement.Client
{
    public class SmtpClient
    {
        private readonly SmtpApiClient _Client;

        /// <summary>
        /// The Constructor with the injectable HttpClient.
        ///
        /// This Constructor is also used for Dependency Injection.
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="serviceProvider"></param>
        [ActivatorUtilitiesConstructor]
        public SmtpClient(System.Net.Http.HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // Comes before BaseAddress is read, so the base URL reflects the customized
            // HttpClient; a null BaseAddress then throws NullReferenceException.
            serviceProvider.CustomizeHttpClient<SmtpClient, IIdentityManagementHttpClientBuilder>(httpClient);
            _Client = new SmtpApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use Constructor with HttpClient instead")]
        public SmtpClient(Uri connectionIdentityManagementService, System.Net.Http.HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            _Client = new SmtpApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public async Task SendMail(string toEmailAddress, string eMailSubject, string eMailMessage)
        {
            // Because the method is async, these ArgumentNullExceptions are not thrown at the call
            // but stored in the returned Task, and they surface when it is awaited. Each of the
            // three values must contain a non-whitespace character.
            if (string.IsNullOrWhiteSpace(toEmailAddress))
            {
                throw new ArgumentNullException(nameof(toEmailAddress));
            }
            if (string.IsNullOrWhiteSpace(eMailSubject))
            {
                throw new ArgumentNullException(nameof(eMailSubject));
            }
            if (string.IsNullOrWhiteSpace(eMailMessage))
            {
                throw new ArgumentNullException(nameof(eMailMessage));
            }

            var request = new EmailModel
            {
                ToEmailAddress = toEmailAddress,
                EmailSubject = eMailSubject,
                EmailMessage = eMailMessage
            };
            // Awaited so that a failure of the send surfaces through this method's Task.
            await _Client.SendMailAsync(request);
        }
    }
}
