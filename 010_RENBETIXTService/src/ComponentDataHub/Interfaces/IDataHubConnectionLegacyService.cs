using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography;
using DataHub.Service.NSwag;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;

namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    public interface IDataHubConnectionLegacyService
    {
        /// <summary>
        /// Inits the available connections.
        /// </summary>
        void InitConnections(int sendTerminaleventIntervallSeconds);

        /// <summary>
        /// Deinits the connections.
        /// </summary>
        void DeinitConnections();

        /// <summary>
        /// Updates the active connections.
        /// </summary>
        void UpdateConnections();
        
        /// <summary>
        /// Sends the last terminal events.
        /// </summary>
        void Send(CancellationToken cancellationToken);

        /// <summary>
        /// Gets the active connections, must call InitConnections before.
        /// </summary>
        List<DataHubConnectionModel> ActiveConnections { get; }
    }
}
