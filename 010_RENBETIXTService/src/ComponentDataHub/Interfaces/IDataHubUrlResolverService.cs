using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using IdentityManagement.Service.NSwag;

namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    /// <summary>
    /// Provides methods for resolving the URL for data hub services.
    /// </summary>
    public interface IDataHubUrlResolverService
    {
        /// <summary>
        /// Gets the data hub services for the specified data hub connection model.
        /// </summary>
        /// <param name="dataHubConnection">The data hub connection model.</param>
        IdmServiceModel[] GetDataHubServices(DataHubConnectionModel dataHubConnection);

        /// <summary>
        /// Gets the data hub web application service for the specified data hub connection model.
        /// </summary>
        /// <param name="dataHubConnection">The data hub connection model.</param>
        IdmServiceModel GetDataHubWebApp(DataHubConnectionModel dataHubConnection);

    }
}
