using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;

namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    /// <summary>
    /// Factory service for creating <see cref="DataHubConnectionModel"/> objects.
    /// </summary>
    public interface IDataHubConnectionModelFactoryService
    {
        /// <summary>
        /// Creates a new instance of <see cref="DataHubConnectionModel"/> using the provided <see cref="TerminalAuthenticationModel"/>.
        /// </summary>
        /// <param name="terminalAuthenticationModel">The terminal authentication model.</param>
        DataHubConnectionModel Create(TerminalAuthenticationModel terminalAuthenticationModel);
    }
}
