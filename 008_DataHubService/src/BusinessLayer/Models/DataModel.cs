namespace DataHub.Service.BusinessLayer.Models
{
    /// <summary>
    /// An event or message as the hub hands it out.
    /// </summary>
    public class DataModel
    {
        public Guid Id { get; set; }
        public string IdentityToken { get; set; }
        public string Type { get; set; }
        public DateTime Sended { get; set; }
        public string Data { get; set; }
        public string MandantToken { get; set; }
        public string Tag { get; set; }
        public DateTime? DataTimeStamp { get; set; }
    }

    /// <summary>
    /// Counts per type (IdentityToken null) or per type and sender within a time span.
    /// </summary>
    public class DataHubStatistikModel
    {
        public string Type { get; set; }
        public string IdentityToken { get; set; }
        public DateTime SendedEarliest { get; set; }
        public DateTime SendedLatest { get; set; }
        public int SendedNumberinInterval { get; set; }
    }

    public class DataHubSendEventsDataModel
    {
        public string Data { get; set; }
        public string Tag { get; set; }
        public DateTime? TimeStamp { get; set; }
    }

    public class DataHubSendMessagesDataModel
    {
        public string Data { get; set; }
        public string Tag { get; set; }
        public DateTime? TimeStamp { get; set; }
    }

    /// <summary>
    /// Sent to the SignalR groups of an event type; the method name is the event type.
    /// </summary>
    public class DataHubEventNotificationModel
    {
        public List<string> Tags { get; set; }
    }

    /// <summary>
    /// Stored as int in TabDataStore.Direction.
    /// </summary>
    public enum DataDirectionEnum
    {
        Event = 0,
        Message = 1
    }
}
