/*
 * Turns booking and heartbeat models into JSON event records and sends them to DataHub.
 * SendEventsToDataHub authenticates the given connection, then walks its list of DataHub service
 * endpoints in order, builds a client for each with the connection's principal token, and stops at
 * the first endpoint that accepts the events. It returns that endpoint's URL, or null after
 * validation, authentication or every endpoint has failed. The two
 * CreateDataHubSendEventsDataModels overloads share one serializer that wraps each model's JSON
 * with an optional tag and a UTC timestamp.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RENBETIX.Extensions.ZW.Abstracts.Models;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using DataHub.Service.NSwag;
using IdentityManagement.Client.Models;
using IdentityManagement.Service.NSwag;
using Newtonsoft.Json;

namespace RENBETIX.TService.ComponentDataHub.Services
{
    /// <inheritdoc />
    public class DataHubService : IDataHubService
    {
        private readonly IDeviceAuthenticationV2Service _DeviceAuthenticationService;
        private readonly IIdentityManagementClientFactoryService _IdentityManagementClientFactoryService;
        /// <summary>
        /// Set to the class name in the constructor and used as the source label of all log
        /// entries.
        /// </summary>
        private readonly string _LogMessage = string.Empty;

        /// <summary>
        /// Null properties are left out of the JSON, so absent values appear as missing keys in
        /// Data rather than as null.
        /// </summary>
        private readonly JsonSerializerSettings _JsonSerializerSetting = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="deviceAuthenticationV2Service"></param>
        /// <param name="identityManagementClientFactoryService"></param>
        public DataHubService(
            IDeviceAuthenticationV2Service deviceAuthenticationV2Service,
            IIdentityManagementClientFactoryService identityManagementClientFactoryService)
        {
            _DeviceAuthenticationService = deviceAuthenticationV2Service ?? throw new ArgumentNullException(nameof(deviceAuthenticationV2Service));
            _IdentityManagementClientFactoryService = identityManagementClientFactoryService ?? throw new ArgumentNullException(nameof(identityManagementClientFactoryService));
            _LogMessage = nameof(DataHubService);
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), $"{nameof(DataHubService)} Constructor");
        }

        /// <inheritdoc />
        public string SendEventsToDataHub(
            CancellationToken cancellationToken,
            List<DataHubSendEventsDataModel> dataHubSendEventsDataModels,
            Type eventType,
            DataHubConnectionModel dataHubConnectionModel,
            string fromIdentityToken)
        {
            if (dataHubSendEventsDataModels is null)
            {
                throw new ArgumentNullException(nameof(dataHubSendEventsDataModels));
            }
            if (eventType is null)
            {
                throw new ArgumentNullException(nameof(eventType));
            }
            if (dataHubConnectionModel is null)
            {
                throw new ArgumentNullException(nameof(dataHubConnectionModel));
            }
            // A blank or whitespace token is rejected the same way as a null one.
            if (string.IsNullOrWhiteSpace(fromIdentityToken))
            {
                throw new ArgumentNullException(nameof(fromIdentityToken));
            }

            // An empty list is logged as an error and gives null instead of an exception.
            if (dataHubSendEventsDataModels is null || dataHubSendEventsDataModels.Count <= 0)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                    $"{nameof(SendEventsToDataHub)} failed. dataHubSendEventsDataModels null or empty", dataHubConnectionModel.DeviceId);
                return null;
            }
            // Authentication works on the connection model itself; the principal below is read
            // from the connection only after this call.
            var successfullyAuthenticated = _DeviceAuthenticationService.TryAuthenticate(dataHubConnectionModel);
            if (!successfullyAuthenticated)
            {
                // A failed authentication returns null without a log entry here.
                return null;
            }

            var authPrincipalModel = dataHubConnectionModel.AuthPrincipalModel;
            if (authPrincipalModel is null)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                    $"{nameof(SendEventsToDataHub)} failed. {nameof(authPrincipalModel)} null", dataHubConnectionModel.DeviceId);
                return null;
            }

            // Endpoints are tried in array order, so later entries act as fallbacks for earlier
            // ones.
            IdmServiceModel[] dataHubServiceModels = dataHubConnectionModel.DataHubServices;
            if (dataHubServiceModels is null || dataHubServiceModels.Length == 0)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                        $"{nameof(SendEventsToDataHub)} failed. No DataHubUrls found.", dataHubConnectionModel.DeviceId);
                return null;
            }

            foreach (var dataHubServiceModel in dataHubServiceModels)
            {
                try
                {
                    // Cancellation is checked only before each endpoint; a send already in
                    // progress isn't interrupted from here.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                            $"{nameof(SendEventsToDataHub)} cancelled while Sending", dataHubConnectionModel.DeviceId);
                        return null;
                    }
                    // A fresh client is built for each endpoint, using the principal's token and
                    // whether that token is a JWT.
                    var dataHubClientServiceV2 = _IdentityManagementClientFactoryService.CreateDataHubV2Client(
                        dataHubServiceModel.ConnectionUrl,
                        authPrincipalModel.AuthToken,
                        authPrincipalModel.IsJWT
                    );

                    // The event type goes over as its short name, for example "BuchungModel" for
                    // typeof(BuchungModel), together with the principal's mandant token.
                    dataHubClientServiceV2.SendEvents(
                        fromIdentityToken,
                        eventType.Name,
                        dataHubSendEventsDataModels,
                        authPrincipalModel.MandantToken
                    );
                    // The first success returns at once: with two endpoints where the first
                    // throws, the error is logged and the second endpoint's URL is returned.
                    return dataHubServiceModel.ConnectionUrl;
                }
                catch (Exception ex)
                {
                    // A failing endpoint is logged and the loop moves on to the next one.
                    TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                        $"{nameof(SendEventsToDataHub)}: {ex}", dataHubConnectionModel.DeviceId);
                }
            }
            // Reached only when every endpoint threw.
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                $"Could not SendEvents Type '{eventType}'", dataHubConnectionModel.DeviceId);
            return null;
        }

        /// <inheritdoc />
        public List<DataHubSendEventsDataModel> CreateDataHubSendEventsDataModels( BuchungModel[] buchungModels )
        {
            if (buchungModels is null)
            {
                throw new ArgumentNullException(nameof(buchungModels));
            }

            var result = new List<DataHubSendEventsDataModel>();
            foreach (var buchungModel in buchungModels)
            {
                // Each booking is tagged with its PersonToken; a null element in the array throws
                // when that token is read.
                var dataHubSendEventsDataModel = JsonSerializeToDataModel(buchungModel, buchungModel.PersonToken);
                result.Add(dataHubSendEventsDataModel);
            }
            return result;
        }

        /// <inheritdoc />
        public List<DataHubSendEventsDataModel> CreateDataHubSendEventsDataModels( HeartbeatModel heartbeatModel )
        {
            if (heartbeatModel is null)
            {
                throw new ArgumentNullException(nameof(heartbeatModel));
            }

            var result = new List<DataHubSendEventsDataModel>();
            // A heartbeat becomes a one-element list with no tag.
            var dataHubSendEventsDataModel = JsonSerializeToDataModel(heartbeatModel);
            result.Add(dataHubSendEventsDataModel);
            return result;
        }

        /// <summary>
        /// TimeStamp records when the wrapper was created in UTC, not when the wrapped event
        /// happened.
        /// </summary>
        private DataHubSendEventsDataModel JsonSerializeToDataModel<T>( T model, string tag = null )
        {
            var json = JsonConvert.SerializeObject(model, _JsonSerializerSetting);
            var result = new DataHubSendEventsDataModel
            {
                Data = json,
                Tag = tag,
                TimeStamp = DateTimeOffset.UtcNow
            };
            return result;
        }
    }
}
