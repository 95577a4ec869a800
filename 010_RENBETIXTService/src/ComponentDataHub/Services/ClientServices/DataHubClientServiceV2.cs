/*
 * Forwards data hub event and message calls to the DataHubV2Client after checking the arguments
 * each call requires. Sending needs the sender or recipient token, the type, a non-null data list
 * and a tenant token. Reading needs only the identity and message type, or just the event type,
 * and everything else is an optional filter. The client instance is fixed at construction, and
 * creating the service writes one debug log entry.
 */
using System;
using System.Collections.Generic;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using DataHub.Client;
using DataHub.Service.NSwag;

namespace RENBETIX.TService.ComponentDataHub.Services.ClientServices
{
    public class DataHubClientServiceV2 : IDataHubClientServiceV2
    {
        private readonly DataHubV2Client _DataHubClient;

        public DataHubClientServiceV2(DataHubV2Client dataHubClient)
        {
            this._DataHubClient = dataHubClient ?? throw new ArgumentNullException(nameof(dataHubClient));
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), "DataHubClientServiceV2 Constructor");
        }

        /// <summary>
        /// eventDatas may be an empty list, since only null is rejected.
        /// notificationExcludeConnectionId is optional and passed on unchanged.
        /// </summary>
        public void SendEvents(string fromIdentityToken, string eventType, List<DataHubSendEventsDataModel> eventDatas, string mandantToken, string notificationExcludeConnectionId = null)
        {
            if (this._DataHubClient == null)
            {
                throw new ArgumentNullException(nameof(this._DataHubClient));
            }

            if (string.IsNullOrWhiteSpace(fromIdentityToken))
            {
                throw new ArgumentNullException(nameof(fromIdentityToken));
            }

            if (string.IsNullOrWhiteSpace(eventType))
            {
                throw new ArgumentNullException(nameof(eventType));
            }

            if (eventDatas == null)
            {
                throw new ArgumentNullException(nameof(eventDatas));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            this._DataHubClient.SendEvents(fromIdentityToken, eventType, eventDatas, mandantToken, notificationExcludeConnectionId);
        }

        /// <summary>
        /// mandantToken is optional here, unlike the send methods. latestOnly defaults to false,
        /// and the date filters are null unless given. The client's list is returned as it is.
        /// </summary>
        public List<DataModel> GetMessages(string fromIdentityToken, string messageType, DateTime? messageFrom = null, string mandantToken = null, bool? latestOnly = false, DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null)
        {
            if (this._DataHubClient == null)
            {
                throw new ArgumentNullException(nameof(this._DataHubClient));
            }

            if (string.IsNullOrWhiteSpace(fromIdentityToken))
            {
                throw new ArgumentNullException(nameof(fromIdentityToken));
            }

            if (string.IsNullOrWhiteSpace(messageType))
            {
                throw new ArgumentNullException(nameof(messageType));
            }

            List<DataModel> result = this._DataHubClient.GetMessages(fromIdentityToken, messageType, messageFrom, mandantToken, latestOnly, zeitspanneVon, zeitspanneBis);

            return result;
        }


        /// <summary>
        /// Validation mirrors SendEvents, with the recipient token in place of the sender token,
        /// and all four required values must be present before the client is called.
        /// </summary>
        public void SendMessages(string toIdentityToken, string messageType, List<DataHubSendMessagesDataModel> messageData, string mandantToken)
        {

            if (this._DataHubClient == null)
            {
                throw new ArgumentNullException(nameof(this._DataHubClient));
            }

            if (string.IsNullOrWhiteSpace(toIdentityToken))
            {
                throw new ArgumentNullException(nameof(toIdentityToken));
            }

            if (string.IsNullOrWhiteSpace(messageType))
            {
                throw new ArgumentNullException(nameof(messageType));
            }

            if (messageData == null)
            {
                throw new ArgumentNullException(nameof(messageData));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            this._DataHubClient.SendMessages(toIdentityToken, messageType, messageData, mandantToken);
        }


        /// <summary>
        /// Only eventType is required. Every filter, including tags and the event count limit, is
        /// passed through as given, with null meaning no filter.
        /// </summary>
        public DataModel[] GetEvents(string eventType, DateTime? eventFrom = null, string mandantToken = null, bool? latestOnly = false, string identityToken = null, List<string> tags = null, DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null, int? numberOfEvents = null)
        {
            if (this._DataHubClient == null)
            {
                throw new ArgumentNullException(nameof(this._DataHubClient));
            }

            if (string.IsNullOrWhiteSpace(eventType))
            {
                throw new ArgumentNullException(nameof(eventType));
            }

            DataModel[] result = this._DataHubClient.GetEvents(eventType, eventFrom, mandantToken, latestOnly, identityToken, tags, zeitspanneVon, zeitspanneBis, numberOfEvents);
            return result;

        }
    }
}
