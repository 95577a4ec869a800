/*
 * Sends notification mails through MailNotificationApiClient, either synchronously or as a task.
 * Its only constructor takes an explicit base Uri, token and JWT flag; there is no
 * dependency-injection path, and the token is checked before the Uri.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityManagement.Service.NSwag;

namespace IdentityManagement.Client
{
    public class MailNotificationClient
    {
        private readonly MailNotificationApiClient _Client;

        public MailNotificationClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (string.IsNullOrWhiteSpace(authenticationToken)) throw new ArgumentNullException(nameof(authenticationToken));
            if (connectionIdentityManagementService == null) throw new ArgumentNullException(nameof(connectionIdentityManagementService));

            _Client = new MailNotificationApiClient(httpClient) { AuthenticationToken = authenticationToken, IsJwt = isJWT, BaseUrl = connectionIdentityManagementService.ToString() };
        }
        public void SendMails(MailNotificationSendMailsRequestModel request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            _Client.SendMails(request);
        }
        public Task SendMailsAsync(MailNotificationSendMailsRequestModel request)
        {
            // Checked synchronously because the method is not async, so a null request throws at
            // the call rather than in the returned task.
            if (request == null) throw new ArgumentNullException(nameof(request));

            return _Client.SendMailsAsync(request);
        }
    }
}
