using RENBETIX.Extensions.ClientCore.Concurrency;
using AuthModels = Authentication.Service.NSwag;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;

namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    public interface IDataHubConnectorService
    {
        /// <summary>
        /// Starts the automatic requesting and sending of events from the datahub.
        /// </summary>
        void Start(int sendTerminaleventIntervallSeconds, int sendLastPresenceIntervallSeconds);

        /// <summary>
        /// Stops the automatic requesting and sending of events from the datahub.
        /// </summary>
        void Stop();
    }
}
