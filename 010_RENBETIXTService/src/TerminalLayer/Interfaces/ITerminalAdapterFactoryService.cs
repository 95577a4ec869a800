using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.TerminalLayer.Interface;
using System.Security.Cryptography;

namespace RENBETIX.TService.TerminalLayer.Interfaces
{
    /// <summary>
    /// Creats the necessary implementation of the <see cref="ITerminalAdapter"/> interface.
    /// </summary>
    public interface ITerminalAdapterFactoryService
    {
        /// <summary>
        /// Creates a new instance of an implementation of the <see cref="ITerminalAdapter"/>.
        /// </summary>
        /// <param name="terminalModel">The instance of the <see cref="TerminalModel"/>.</param>
        ITerminalAdapter Create(TerminalModel terminalModel);
    }
}
