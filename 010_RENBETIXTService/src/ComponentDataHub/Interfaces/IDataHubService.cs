using System.Collections.Generic;
using System.Threading;
using RENBETIX.Extensions.ZW.Abstracts.Models;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using DataHub.Service.NSwag;
using IdentityManagement.Client.Models;

namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    public interface IDataHubService
    {
        /// <summary>
        /// Sends the buchung events to the datahub by the DatahubClient.
        /// </summary>
        string SendEventsToDataHub(CancellationToken cancellationToken,
            List<DataHubSendEventsDataModel> dataHubSendEventsDataModels, System.Type eventType,
            DataHubConnectionModel dataHubConnectionModel, string fromIdentityToken);

        /// <summary>
        /// Creates a list of DataHubSendEventsDataModel from the buchungModels arry.
        /// </summary>
        List<DataHubSendEventsDataModel> CreateDataHubSendEventsDataModels(BuchungModel[] buchungModels);

        /// <summary>
        /// Creates a list of DataHubSendEventsDataModels from the heartbeatModel.
        /// </summary>
        List<DataHubSendEventsDataModel> CreateDataHubSendEventsDataModels(HeartbeatModel heartbeatModel);
    }
}
