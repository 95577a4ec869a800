/*
 * Request bodies of the V1 DataHub operations, held as plain data classes filled from the caller's
 * input. All but DataHubRequestSendEvents derive from DataHubRequestBase and so carry AuthToken
 * and IsAuthTokenJWT. DataHubRequestGetStatistikDetails extends DataHubRequestGetStatistik with a
 * type and identity filter on top of the mandant and time range. Nullable properties can tell a
 * left-out value apart from a default one, while non-nullable value types take their default when
 * absent.
 */
namespace DataHub.Service.Models
{
    /// <summary>
    /// Token fields of the V1 requests: AuthToken is checked as JWT when IsAuthTokenJWT is true.
    /// </summary>
    public abstract class DataHubRequestBase
    {
        public string AuthToken { get; set; }
        /// <summary>
        /// Nullable, so a request that leaves the flag out holds null here, which is distinct from
        /// an explicit false.
        /// </summary>
        public bool? IsAuthTokenJWT { get; set; }
    }

    public class DataHubRequestSendEvent : DataHubRequestBase
    {
        public string MandantToken { get; set; }
        public string FromIdentityToken { get; set; }
        public string EventType { get; set; }
        public string EventData { get; set; }
        public string Tag { get; set; }
    }

    /// <summary>
    /// Declares its own token fields rather than deriving from DataHubRequestBase, and its
    /// IsAuthTokenJWT is a plain bool, so it reads false when the caller leaves it out.
    /// </summary>
    public class DataHubRequestSendEvents
    {
        public string AuthToken { get; set; }
        public bool IsAuthTokenJWT { get; set; }
        public string MandantToken { get; set; }
        public string FromIdentityToken { get; set; }
        public string EventType { get; set; }
        /// <summary>
        /// A list of payload strings, where DataHubRequestSendEvent carries a single EventData
        /// string; the other fields are given once for the whole request.
        /// </summary>
        public List<string> EventData { get; set; }
    }

    public class DataHubRequestGetAllEvents : DataHubRequestBase
    {
        public string MandantToken { get; set; }
        public string IdentityToken { get; set; }
        public string EventType { get; set; }
        public DateTime? EventFrom { get; set; }
        public bool? LatestOnly { get; set; }
        public List<string> Tags { get; set; }
    }

    public class DataHubRequestGetEvents : DataHubRequestBase
    {
        /// <summary>
        /// Both are non-nullable: when absent, NumberOfEvents is 0 and EventFrom is
        /// DateTime.MinValue, unlike the nullable pair in DataHubRequestGetEventsV2.
        /// </summary>
        public int NumberOfEvents { get; set; }
        public DateTime EventFrom { get; set; }
    }

    public class DataHubRequestGetEventsV2 : DataHubRequestBase
    {
        public string EventType { get; set; }
        public int? NumberOfEvents { get; set; }
        public DateTime? EventFrom { get; set; }
        public bool? LatestOnly { get; set; }
        public string IdentityToken { get; set; }
    }

    /// <summary>
    /// EventFrom as text in the form "yyyyMMddHH:mm:ss.fffffff" (UTC).
    /// </summary>
    public class DataHubRequestGetAllEventsAsString : DataHubRequestBase
    {
        public string MandantToken { get; set; }
        public string IdentityToken { get; set; }
        public string EventType { get; set; }
        /// <summary>
        /// Kept as text rather than DateTime, so turning it into a point in time happens wherever
        /// the request is handled, not when it is bound.
        /// </summary>
        public string EventFrom { get; set; }
        public bool? LatestOnly { get; set; }
    }

    public class DataHubRequestSendMessage : DataHubRequestBase
    {
        public string MandantToken { get; set; }
        public string ToIdentityToken { get; set; }
        public string MessageType { get; set; }
        public string MessageData { get; set; }
    }

    public class DataHubRequestGetAllMessages : DataHubRequestBase
    {
        public string MandantToken { get; set; }
        public string FromIdentityToken { get; set; }
        public string MessageType { get; set; }
        public DateTime? MessageFrom { get; set; }
        public bool? LatestOnly { get; set; }
    }

    public class DataHubRequestDeleteEventsForMandant : DataHubRequestBase
    {
        public string MandantToken { get; set; }
        public string EventType { get; set; }
    }

    public class DataHubRequestDeleteMessagesForMandant : DataHubRequestBase
    {
        public string MandantToken { get; set; }
        public string MessageType { get; set; }
    }

    public class DataHubRequestGetMessage : DataHubRequestBase
    {
        public string MessageToken { get; set; }
        public string MandantToken { get; set; }
    }

    public class DataHubRequestGetStatistik : DataHubRequestBase
    {
        public string MandantToken { get; set; }
        /// <summary>
        /// Both bounds are non-nullable DateTimeOffset values, so a missing bound becomes
        /// DateTimeOffset.MinValue and the caller's offset is kept with each.
        /// </summary>
        public DateTimeOffset SendedEarliest { get; set; }
        public DateTimeOffset SendedLatest { get; set; }
    }

    /// <summary>
    /// Inherits the token fields, MandantToken and both time bounds, adding only Type and
    /// IdentityToken.
    /// </summary>
    public class DataHubRequestGetStatistikDetails : DataHubRequestGetStatistik
    {
        public string Type { get; set; }
        public string IdentityToken { get; set; }
    }

    public class DataHubRequestGetEventById : DataHubRequestBase
    {
        /// <summary>
        /// Guid.Empty when the caller leaves the id out.
        /// </summary>
        public Guid Id { get; set; }
    }
}
