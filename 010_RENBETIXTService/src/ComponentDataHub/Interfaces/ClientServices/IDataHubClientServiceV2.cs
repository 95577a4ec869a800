using RENBETIX.Extensions.ClientCore;
using RENBETIX.TService.BusinessLayer.Interface;
using DataHub.Client;
using DataHub.Service.NSwag;
using System;
using System.Collections.Generic;

namespace RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices
{
    /// <summary>
    /// Provides methods for manage data hub functionality from IdentityManagement client.
    /// </summary>
    public interface IDataHubClientServiceV2
    {
        /// <summary>
        /// Sends multiple events to the DataHub service.
        /// </summary>
        /// <param name="fromIdentityToken">The identity token of the sender.</param>
        /// <param name="eventType">The type of event to send.</param>
        /// <param name="eventDatas">The data of the events to send.</param>
        /// <param name="mandantToken">The mandant token.</param>
        /// <param name="notificationExcludeConnectionId">The connection identifier to exclude from notifications.</param>
        void SendEvents(string fromIdentityToken, string eventType, List<DataHubSendEventsDataModel> eventDatas, string mandantToken, string notificationExcludeConnectionId = null);

        /// <summary>
        /// Gets a list of messages.
        /// </summary>
        /// <param name="fromIdentityToken">The identity token of the sender.</param>
        /// <param name="messageType">The type of message to get.</param>
        /// <param name="messageFrom">The date and time from which messages are requested. Optional.</param>
        /// <param name="mandantToken">The mandant token. Optional.</param>
        /// <param name="latestOnly">Whether to only get the latest messages. Optional.</param>
        /// <param name="zeitspanneVon">The start date and time for the time range. Optional.</param>
        /// <param name="zeitspanneBis">The end date and time for the time range. Optional.</param>
        List<DataModel> GetMessages(string fromIdentityToken, string messageType, DateTime? messageFrom = null, string mandantToken = null, bool? latestOnly = false, DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null);

        /// <summary>
        /// Sends multiple messages to DataHub.
        /// </summary>
        /// <param name="toIdentityToken">The identity token of the recipient.</param>
        /// <param name="messageType">The type of message to send.</param>
        /// <param name="messageData">The data of the messages to send.</param>
        /// <param name="mandantToken">The mandant token.</param>
        void SendMessages(string toIdentityToken, string messageType, List<DataHubSendMessagesDataModel> messageData, string mandantToken);
        
        /// <summary>
        /// Gets multiple events from DataHub.
        /// </summary>
        /// <param name="eventType">The type of event to get.</param>
        /// <param name="eventFrom">The date and time from which events are requested. Optional.</param>
        /// <param name="mandantToken">The mandant token. Optional.</param>
        /// <param name="latestOnly">Whether to only get the latest events. Optional.</param>
        /// <param name="identityToken">The identity token of the sender. Optional.</param>
        /// <param name="tags">The tags associated with the events. Optional.</param>
        /// <param name="zeitspanneVon">The start date and time for the time range. Optional.</param>
        /// <param name="zeitspanneBis">The end date and time for the time range. Optional.</param>
        /// <param name="numberOfEvents">The maximum number of events to get. Optional.</param>
        /// <returns>An array of DataModel objects representing the events.</returns>
        DataModel[] GetEvents(string eventType, DateTime? eventFrom = null, string mandantToken = null, bool? latestOnly = false, string identityToken = null, List<string> tags = null, DateTime? zeitspanneVon = null, DateTime? zeitspanneBis = null, int? numberOfEvents = null);
    }
}
