using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    /// <summary>
    /// Provides abstraction to data layer for terminal state/state data hub operations.
    /// </summary>
    public interface ITerminalStateDataHubsRepository
    {
        /// <summary>
        /// Gets the terminal state/state data hub by id.
        /// </summary>
        /// <param name="deviceId">The device id of the terminal.</param>
        /// <param name="dataHubConnectionUrl">The connection url of the data hub.</param>
        TerminalStateDataHubsEntry Get(int deviceId, string dataHubConnectionUrl);

        /// <summary>
        /// Update the value the latest send time stamp of all TERMINALEVENT sended to the data hub.
        /// </summary>
        /// <param name="deviceId">DEVICEID of the terminal.</param>
        /// <param name="dataHubConnectionUrl">The connection url of the data hub.</param>
        /// <param name="teLastMaxSendedDataHub">TELastMaxSendedDataHub value.</param>
        bool UpdateTELastMaxSendedDataHub(int deviceId, string dataHubConnectionUrl, DateTimeOffset teLastMaxSendedDataHub);

        /// <summary>
        /// Updates the value the latest message time stamp sended to the data hub.
        /// </summary>
        /// <param name="deviceId">DEVICEID of the terminal.</param>
        /// <param name="dataHubConnectionUrl">The connection url of the data hub.</param>
        /// <param name="lastSendMessageTime">LastSendMessage value. The time stamp.</param>
        bool UpdateLastSendMessage(int deviceId, string dataHubConnectionUrl, DateTimeOffset lastSendMessageTime);
    }
}
