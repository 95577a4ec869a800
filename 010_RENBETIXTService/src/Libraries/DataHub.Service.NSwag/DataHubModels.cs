// Models of the DataHub service's V2 API (generated models the tree lacks); same JSON shape as the
// service's own DataModel, DataHubSend*DataModel and DataHubV2Request* classes.
using System;
using System.Collections.Generic;

namespace DataHub.Service.NSwag
{
    /// <summary>
    /// One stored message or event, as returned by the GetMessages and GetEvents operations; Data
    /// carries the payload as a string.
    /// </summary>
    public class DataModel
    {
        public Guid Id { get; set; }
        public string IdentityToken { get; set; }
        public string Type { get; set; }
        public DateTimeOffset Sended { get; set; }
        public string Data { get; set; }
        public string MandantToken { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// Nullable, unlike Sended, so a record may come back without it.
        /// </summary>
        public DateTimeOffset? DataTimeStamp { get; set; }
    }

    /// <summary>
    /// Same shape as DataHubSendMessagesDataModel; they are separate types only because SendEvents
    /// and SendMessages take different request classes.
    /// </summary>
    public class DataHubSendEventsDataModel
    {
        public string Data { get; set; }
        public string Tag { get; set; }
        public DateTimeOffset? TimeStamp { get; set; }
    }

    public class DataHubSendMessagesDataModel
    {
        public string Data { get; set; }
        public string Tag { get; set; }
        public DateTimeOffset? TimeStamp { get; set; }
    }

    /// <summary>
    /// All time fields are DateTimeOffset; DataHubV2Client converts the caller's DateTime values
    /// through ToOffset before filling them.
    /// </summary>
    public class DataHubV2RequestGetMessages
    {
        public string FromIdentityToken { get; set; }
        public string MessageType { get; set; }
        public DateTimeOffset? MessageFrom { get; set; }
        public string MandantToken { get; set; }
        public bool? LatestOnly { get; set; }
        public DateTimeOffset? ZeitspanneVon { get; set; }
        public DateTimeOffset? ZeitspanneBis { get; set; }
    }

    public class DataHubV2RequestSendMessages
    {
        public string ToIdentityToken { get; set; }
        public string MessageType { get; set; }
        /// <summary>
        /// Declared as ICollection; DataHubV2Client fills it with the caller's List.
        /// </summary>
        public ICollection<DataHubSendMessagesDataModel> MessageData { get; set; }
        public string MandantToken { get; set; }
    }

    public class DataHubV2RequestGetEvents
    {
        public string EventType { get; set; }
        /// <summary>
        /// Left null when the caller of DataHubV2Client.GetEvents gives no count.
        /// </summary>
        public int? NumberOfEvents { get; set; }
        public DateTimeOffset? EventFrom { get; set; }
        public string MandantToken { get; set; }
        public bool? LatestOnly { get; set; }
        public string IdentityToken { get; set; }
        public ICollection<string> Tags { get; set; }
        public DateTimeOffset? ZeitspanneVon { get; set; }
        public DateTimeOffset? ZeitspanneBis { get; set; }
    }

    public class DataHubV2RequestSendEvents
    {
        public string FromIdentityToken { get; set; }
        public string EventType { get; set; }
        public ICollection<DataHubSendEventsDataModel> EventData { get; set; }
        public string MandantToken { get; set; }
        /// <summary>
        /// Filled by DataHubV2Client.SendEvents from its notificationExcludeConnectionId parameter.
        /// </summary>
        public string NotificationHubConnectionId { get; set; }
    }
}
