using System.Collections.Generic;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;

namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    /// <summary>
    /// Provides method for managing connections to data hub services.
    /// </summary>
    public interface IDataHubConnectionService
    {
        /// <summary>
        /// Inits the datahub connections.
        /// </summary>
        void InitConnections();

        /// <summary>
        /// Deinits the datahub connections.
        /// </summary>
        void DeinitConnections();

        /// <summary>
        /// Updates the datahub connections.
        /// </summary>
        void UpdateConnections();

        /// <summary>
        /// Gets an existing or created new DataHubConnectionModel for the TerminalModel from the database.
        /// </summary>
        DataHubConnectionModel GetOrCreateConnection(TerminalModel terminalModel);

        /// <summary>
        /// Gets a list of active datahub connection models.
        /// </summary>
        List<DataHubConnectionModel> ActiveConnections { get; }
    }
}
