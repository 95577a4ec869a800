using System.Threading;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;

namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    public interface IDataHubSyncPresenceService
    {
        /// <summary>
        /// Inits the datahub sync by intervall.
        /// </summary>
        /// <param name="sendLastPresenceIntervallSeconds">The interval in seconds for sending the last presence. If 0 or less, default is 30 seconds.</param>
        void Init(int sendLastPresenceIntervallSeconds);

        /// <summary>
        /// Deinits the datahub sync.
        /// </summary>
        void Deinit();

        /// <summary>
        /// Sends the presence to datahub.
        /// </summary>
        void SendToDataHub(CancellationToken cancellationToken, DataHubConnectionModel[] dataHubConnections);
    }
}
