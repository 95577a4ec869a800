/*
 * Defines the data hub's operations. Events and messages go in through the two asynchronous Send
 * methods and come back as DataModel through synchronous queries, with delete, statistics and
 * CleanUp calls alongside. Optional parameters default to null or false, so callers can leave out
 * the mandant and the filters.
 */
using DataHub.Service.BusinessLayer.Models;

namespace DataHub.Service.BusinessLayer.Interfaces
{
    /// <summary>
    /// Stores events and messages, answers queries on them and notifies the SignalR groups.
    /// </summary>
    public interface IDataHubService
    {
        /// <summary>
        /// Returns a Task; notificationExcludeConnectionId is optional, like mandantToken.
        /// </summary>
        Task SendEvents(string fromIdentityToken, string eventType, List<DataHubSendEventsDataModel> eventData, string mandantToken = null, string notificationExcludeConnectionId = null);

        /// <summary>
        /// Every filter here is nullable; latestOnly is a bool? that defaults to false, so a caller
        /// can also pass null.
        /// </summary>
        DataModel[] GetEventsV2(string eventType, int? numberOfEvents, DateTime? eventFrom, string mandantToken = null, bool? latestOnly = false, string identityToken = null, List<string> tags = null,
            DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null);

        /// <summary>
        /// Unlike GetEventsV2, this takes a required count and a required start time.
        /// </summary>
        DataModel[] GetEvents(int numberOfEvents, DateTime eventFrom);

        void DeleteEventsForMandant(string mandantToken, string eventType = null);

        void DeleteMessagesForMandant(string mandantToken, string messageType = null);

        DataModel GetEventById(Guid id);

        /// <summary>
        /// The bounds are DateTimeOffset, while Sended in the returned data is a DateTime.
        /// </summary>
        List<DataHubStatistikModel> GetStatistik(string mandantToken, DateTimeOffset earliestSended, DateTimeOffset latestSended);

        List<DataModel> GetStatistikDetails(string mandantToken, string type, string identityToken, DateTimeOffset earliestSended, DateTimeOffset latestSended);

        Task SendMessages(string toIdentityToken, string messageType, List<DataHubSendMessagesDataModel> messageData, string mandantToken = null);

        DataModel[] GetMessages(string fromIdentityToken, string messageType, DateTime? messageFrom, string mandantToken = null, bool? latestOnly = false, DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null);

        /// <summary>
        /// Requires both the id and mandantToken, whereas GetEventById takes only the id.
        /// </summary>
        DataModel GetMessage(Guid refIdDataStore, string mandantToken);

        void CleanUp();
    }
}
