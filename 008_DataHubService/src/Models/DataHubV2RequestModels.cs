/*
 * Request bodies of the V2 DataHub operations. Unlike the V1 models they carry no AuthToken or
 * IsAuthTokenJWT fields, and the send requests take lists of business-layer data models instead of
 * raw strings. The query requests add a ZeitspanneVon/ZeitspanneBis pair next to their From value,
 * and DataHubV2RequestGetStatistikDetails extends DataHubV2RequestGetStatistik in the same way as
 * in V1.
 */
using DataHub.Service.BusinessLayer.Models;

namespace DataHub.Service.Models
{
    public class DataHubV2RequestGetMessages
    {
        public string FromIdentityToken { get; set; }
        public string MessageType { get; set; }
        public DateTime? MessageFrom { get; set; }
        public string MandantToken { get; set; }
        public bool? LatestOnly { get; set; }
        public DateTime? ZeitspanneVon { get; set; }
        public DateTime? ZeitspanneBis { get; set; }
    }

    public class DataHubV2RequestSendMessages
    {
        public string ToIdentityToken { get; set; }
        public string MessageType { get; set; }
        /// <summary>
        /// Each entry is a DataHubSendMessagesDataModel from the business layer, which is why that
        /// namespace is imported at the top.
        /// </summary>
        public List<DataHubSendMessagesDataModel> MessageData { get; set; }
        public string MandantToken { get; set; }
    }

    public class DataHubV2RequestGetEvents
    {
        public string EventType { get; set; }
        public int? NumberOfEvents { get; set; }
        public DateTime? EventFrom { get; set; }
        public string MandantToken { get; set; }
        public bool? LatestOnly { get; set; }
        public string IdentityToken { get; set; }
        /// <summary>
        /// Tags, MandantToken and the time span appear here but not on the V1
        /// DataHubRequestGetEventsV2, which otherwise has the same filter fields.
        /// </summary>
        public List<string> Tags { get; set; }
        public DateTime? ZeitspanneVon { get; set; }
        public DateTime? ZeitspanneBis { get; set; }
    }

    public class DataHubV2RequestSendEvents
    {
        public string FromIdentityToken { get; set; }
        public string EventType { get; set; }
        public List<DataHubSendEventsDataModel> EventData { get; set; }
        public string MandantToken { get; set; }

        /// <summary>
        /// SignalR connection of the sender, left out of the notifications.
        /// </summary>
        public string NotificationHubConnectionId { get; set; }
    }

    public class DataHubV2RequestGetStatistik
    {
        public string MandantToken { get; set; }
        public DateTimeOffset SendedEarliest { get; set; }
        public DateTimeOffset SendedLatest { get; set; }
    }

    public class DataHubV2RequestGetStatistikDetails : DataHubV2RequestGetStatistik
    {
        public string Type { get; set; }
        public string IdentityToken { get; set; }
    }

    public class DataHubV2RequestGetEventById
    {
        /// <summary>
        /// Unlike DataHubV2RequestGetMessage, looking an event up by id takes no mandant token.
        /// </summary>
        public Guid Id { get; set; }
    }

    public class DataHubV2RequestGetMessage
    {
        public Guid Id { get; set; }
        public string MandantToken { get; set; }
    }
}
