// Client of the DataHub service's V2 API for a device or service principal: wraps the generated
// DataHubV2ApiClient with the service URL and the credential (a JWT, or the AuthToken secret).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using DataHub.Service.NSwag;

namespace DataHub.Client
{
    /// <summary>
    /// Thin synchronous wrapper over DataHubV2ApiClient: each method copies its arguments into the
    /// matching request object and blocks until the POST has finished; the two read methods turn a
    /// missing result into an empty collection.
    /// </summary>
    public class DataHubV2Client
    {
        /// <summary>
        /// Built once in the constructor, so every call made through this instance uses the same
        /// base URL, token and header choice.
        /// </summary>
        private readonly DataHubV2ApiClient _Client;

        /// <summary>
        /// A null httpClient is not checked here, but the DataHubV2ApiClient constructor rejects it
        /// with ArgumentNullException; isJwt decides whether the token goes in the "Jwt" or the
        /// "AuthToken" header.
        /// </summary>
        public DataHubV2Client(Uri serviceUri, HttpClient httpClient, string authToken, bool isJwt)
        {
            if (serviceUri == null)
            {
                throw new ArgumentNullException(nameof(serviceUri));
            }

            // PostAsync adds the token header only when the token is not blank, so rejecting blank
            // tokens here makes every request from this client carry the header.
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            // The BaseUrl setter appends a missing trailing slash, so a service URL ending in
            // "/dataHub" still yields requests to ".../dataHub/api/DataHubV2/<operation>".
            _Client = new DataHubV2ApiClient(httpClient)
            {
                BaseUrl = serviceUri.ToString(),
                AuthenticationToken = authToken,
                IsJwt = isJwt
            };
        }

        /// <summary>
        /// notificationExcludeConnectionId is sent as NotificationHubConnectionId; a non-2xx answer
        /// surfaces as ApiException from the generated client.
        /// </summary>
        public void SendEvents(string fromIdentityToken, string eventType, List<DataHubSendEventsDataModel> eventDatas, string mandantToken, string notificationExcludeConnectionId = null)
        {
            _Client.SendEvents(new DataHubV2RequestSendEvents
            {
                FromIdentityToken = fromIdentityToken,
                EventType = eventType,
                EventData = eventDatas,
                MandantToken = mandantToken,
                NotificationHubConnectionId = notificationExcludeConnectionId
            });
        }

        /// <summary>
        /// latestOnly defaults to false rather than null, so the request carries an explicit false
        /// unless the caller passes null; each DateTime goes through ToOffset before being sent.
        /// </summary>
        public List<DataModel> GetMessages(string fromIdentityToken, string messageType, DateTime? messageFrom = null, string mandantToken = null, bool? latestOnly = false, DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null)
        {
            var result = _Client.GetMessages(new DataHubV2RequestGetMessages
            {
                FromIdentityToken = fromIdentityToken,
                MessageType = messageType,
                MessageFrom = ToOffset(messageFrom),
                MandantToken = mandantToken,
                LatestOnly = latestOnly,
                ZeitspanneVon = ToOffset(zeitspanneVon),
                ZeitspanneBis = ToOffset(zeitspanneBis)
            });
            // A blank response body deserializes to null in PostAsync, so callers get an empty
            // list instead of null.
            return result?.ToList() ?? new List<DataModel>();
        }

        public void SendMessages(string toIdentityToken, string messageType, List<DataHubSendMessagesDataModel> messageData, string mandantToken)
        {
            _Client.SendMessages(new DataHubV2RequestSendMessages
            {
                ToIdentityToken = toIdentityToken,
                MessageType = messageType,
                MessageData = messageData,
                MandantToken = mandantToken
            });
        }

        /// <summary>
        /// Same pattern as GetMessages but returns an array; numberOfEvents left null is passed
        /// through unchanged.
        /// </summary>
        public DataModel[] GetEvents(string eventType, DateTime? eventFrom = null, string mandantToken = null, bool? latestOnly = false, string identityToken = null, List<string> tags = null, DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null, int? numberOfEvents = null)
        {
            var result = _Client.GetEvents(new DataHubV2RequestGetEvents
            {
                EventType = eventType,
                NumberOfEvents = numberOfEvents,
                EventFrom = ToOffset(eventFrom),
                MandantToken = mandantToken,
                LatestOnly = latestOnly,
                IdentityToken = identityToken,
                Tags = tags,
                ZeitspanneVon = ToOffset(zeitspanneVon),
                ZeitspanneBis = ToOffset(zeitspanneBis)
            });
            // As with GetMessages, a blank body yields an empty array, never null.
            return result?.ToArray() ?? new DataModel[0];
        }

        // A DateTime of kind Unspecified counts as local time, as DateTimeOffset does it.
        private static DateTimeOffset? ToOffset(DateTime? value) => value.HasValue ? new DateTimeOffset(value.Value) : (DateTimeOffset?)null;
    }
}
