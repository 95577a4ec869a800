/*
 * Contract that tries to authenticate a DataHub connection and reports success as a boolean.
 */
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;

namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    public interface IDeviceAuthenticationV2Service
    {
        bool TryAuthenticate(DataHubConnectionModel dataHubConnectionModel);
    }
}
