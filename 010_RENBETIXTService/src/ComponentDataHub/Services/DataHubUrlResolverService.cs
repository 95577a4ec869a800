/*
 * Resolves the DataHub service URLs and the DataHub web app URL for a connection, either by asking
 * the identity management service (IDM) or by using the one directly configured DataHub URL. Each
 * public method checks the connection's IsIdm flag and hands off to a private IDM or direct
 * helper. The IDM helpers build a client from the principal's AuthToken and query services of a
 * category for the principal's MandantToken. The category for DataHubs is fixed once per process
 * by the static constructor, which reads it from the application settings. Every failure inside
 * the public methods is logged and turned into an empty array or null, not rethrown.
 */
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Common;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using RENBETIX.TService.Properties;
using IdentityManagement.Service.NSwag;
using System;
using System.Linq;

namespace RENBETIX.TService.ComponentDataHub.Services
{
    /// <summary>
    /// Shared by both public entry points; holds no state except the two injected services and the
    /// static category strings.
    /// </summary>
    public class DataHubUrlResolverService : IDataHubUrlResolverService
    {
        #region private Members
        /// <summary>
        /// Creates an IDM client per call from the caller's auth token, so no client or token is
        /// kept between requests.
        /// </summary>
        private readonly IIdentityManagementClientFactoryService _ClientFactoryService;
        /// <summary>
        /// Supplies the single DataHub URL used when a connection does not go through IDM; the web
        /// app URL is derived from it too.
        /// </summary>
        private readonly IDataHubDirectUrlResolverService _DataHubDirectUrlResolverService;

        /// <summary>
        /// Kategorie-Diskriminator für DataHubs (inkl. Genehmigte DataHubs von zertifizierten Anwendungen oder Partnern)
        /// </summary>
        private static readonly string _DataHubServiceCategoryToken = "DataHub.Default.Category";

        /// <summary>
        /// Kategorie-Diskriminator für DataHubWebApps
        /// </summary>
        private static readonly string _DataHubWebAppServiceCategory = "DataHub.WebApp";
        #endregion

        #region Constructor

        /// <summary>
        /// Runs once before first use and may replace the default DataHub category with the
        /// configured DataHubServiceCategoryToken setting.
        /// </summary>
        static DataHubUrlResolverService()
        {
            // The settings collection indexer yields null when no such property is defined, so a
            // deployment without the setting silently keeps "DataHub.Default.Category".
            if (Settings.Default.Properties[nameof(Settings.Default.DataHubServiceCategoryToken)] != null)
            {
                var dataHubServiceCategoryToken = Settings.Default.DataHubServiceCategoryToken;
                // A defined but blank setting is logged as an error and not applied, because
                // querying IDM with an empty category would find nothing.
                if (string.IsNullOrWhiteSpace(dataHubServiceCategoryToken))
                {
                    TSEnvironment.DbLogger.LogEvent(
                       global::TService.TSLogCategories.Error | global::TService.TSLogCategories.System,
                       TSEnvironment.ResMgr.GetString("sDataHubConnector"),
                       $"{nameof(Settings.Default.DataHubServiceCategoryToken)} empty.");
                    // Leaves the default category in place; the service still starts.
                    return;
                }
                _DataHubServiceCategoryToken = dataHubServiceCategoryToken;
            }
        }

        #endregion

        /// <summary>
        /// Both dependencies are required; null fails construction at once rather than at the first
        /// lookup.
        /// </summary>
        public DataHubUrlResolverService(IIdentityManagementClientFactoryService idmClientFactoryService, IDataHubDirectUrlResolverService dataHubDirectUrlResolverService)
        {
            _ClientFactoryService = idmClientFactoryService ?? throw new ArgumentNullException(nameof(idmClientFactoryService));
            _DataHubDirectUrlResolverService = dataHubDirectUrlResolverService ?? throw new ArgumentNullException(nameof(dataHubDirectUrlResolverService));
        }

        /// <summary>
        /// Only a null connection throws; every other failure, including missing AuthPrincipalModel
        /// or an empty direct URL, is logged and yields an empty array.
        /// </summary>
        public IdmServiceModel[] GetDataHubServices(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            // The ArgumentNullExceptions thrown by the private helpers land in this catch, so
            // callers see them only as an empty result.
            try
            {
                // IsIdm chooses the source: true queries IDM per Mandant and may return several
                // DataHubs, false always returns exactly one direct entry.
                if (dataHubConnection.IsIdm)
                {
                    // Bekannte DataHubs
                    return GetDataHubServicesFromIdm(dataHubConnection);
                }
                else
                {
                    // Nutze DataHubServiceSetting ('DataHubUrl') der TService
                    return GetDirectDataHubServices();
                }
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(
                    global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sException"),
                    $"{nameof(DataHubUrlResolverService)}.{nameof(GetDataHubServices)} {ex}");
            }

            // Reached only after an exception; callers must treat an empty array as "no DataHub
            // available", not as an error signal.
            return Array.Empty<IdmServiceModel>();
        }

        /// <summary>
        /// Same routing and error handling as GetDataHubServices, but yields one model or null.
        /// </summary>
        public IdmServiceModel GetDataHubWebApp(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            try
            {
                if (dataHubConnection.IsIdm)
                {
                    // Bekannte DataHubs
                    return GetDataHubWebAppFromIdm(dataHubConnection);
                }
                else
                {
                    // Nutze DataHubServiceSetting ('DataHubUrl') der TService
                    return GetDirectDataHubWebAppUrl();
                }
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(
                    global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sException"),
                    $"{nameof(DataHubUrlResolverService)}.{nameof(GetDataHubWebApp)} {ex}");
            }

            // Null here means an exception occurred; GetDataHubWebAppFromIdm also returns null
            // when IDM has no web app, so callers cannot tell the two apart.
            return null;
        }

        /// <summary>
        /// Liefert die aufgelöste DataHubWebApp direkt ohne IDM.
        /// Aus LocalDataHub-Url '.../dataHub' ableiten format: <br/>
        /// '.../tools/dataHub/apps/getOpenIdUrl'
        /// </summary>
        /// <returns></returns>
        private IdmServiceModel GetDirectDataHubWebAppUrl()
        {
            // Die Url des lokalen LocalHubs '.../dataHub'
            var directDataHubServiceUrl = _DataHubDirectUrlResolverService.GetDirectDataHubUrl();
            // A blank direct URL cannot be turned into a web app URL; the throw is caught by
            // GetDataHubWebApp, which then returns null.
            if (string.IsNullOrWhiteSpace(directDataHubServiceUrl))
            {
                throw new ArgumentNullException(nameof(directDataHubServiceUrl));
            }

            // The path rewrite from the local DataHub URL is done by the shared extension
            // resolver, so its format is defined there, not here.
            var dataHubWebAppServiceUrl = RENBETIX.Extensions.DataHub.Services.DataHubWebAppUrlResolverService.GetLocalDataHubWebAppUrl(directDataHubServiceUrl);
            // The fixed ServiceToken marks the model as a non-IDM result, since no IDM service
            // record exists to supply one.
            var dataHubWebAppServiceModel = new IdmServiceModel
            {
                ConnectionUrl = dataHubWebAppServiceUrl,
                ServiceToken = "DirectDataHubWebApp"
            };
            TSEnvironment.DbLogger.LogEvent(
                global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer,
                nameof(DataHubUrlResolverService),
                $"{nameof(GetDirectDataHubWebAppUrl)} " +
                $"Using DataHubWebAppUrl '{dataHubWebAppServiceUrl}'");
            return dataHubWebAppServiceModel;
        }

        /// <summary>
        /// Liefert den einzigen bekannten DataHub direkt ohne IDM.
        /// </summary>
        /// <returns></returns>
        private IdmServiceModel[] GetDirectDataHubServices()
        {
            // Nutze DataHubServiceSetting ('DataHubUrl') der TService
            var directDataHubServiceUrl = _DataHubDirectUrlResolverService.
                GetDirectDataHubUrl();
            // Same guard as the web app path; GetDataHubServices turns this throw into an empty
            // array.
            if (string.IsNullOrWhiteSpace(directDataHubServiceUrl))
            {
                throw new ArgumentNullException(nameof(directDataHubServiceUrl));
            }

            // Wraps the configured URL in the same model IDM returns, so callers handle both
            // sources alike.
            var idmServiceModel = new IdmServiceModel
            {
                ConnectionUrl = directDataHubServiceUrl,
                ServiceToken = "DirectDataHub"
            };
            TSEnvironment.DbLogger.LogEvent(
                global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer,
                nameof(DataHubUrlResolverService),
                $"{nameof(GetDirectDataHubServices)} Url '{idmServiceModel.ConnectionUrl}'");
            // The direct path always yields a one-element array.
            return new IdmServiceModel[] { idmServiceModel };
        }

        /// <summary>
        /// Requires AuthPrincipalModel because both the IDM client token and the Mandant filter
        /// come from it.
        /// </summary>
        private IdmServiceModel[] GetDataHubServicesFromIdm(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            if (dataHubConnection.AuthPrincipalModel == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection.AuthPrincipalModel));
            }

            TSEnvironment.DbLogger.LogEvent(
                global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer,
                nameof(DataHubUrlResolverService),
                $"{nameof(GetDataHubServicesFromIdm)} MandantToken '{dataHubConnection.AuthPrincipalModel.MandantToken}' ...",
                dataHubConnection.DeviceId);

            // AuthToken authorizes the client; MandantToken and the category then narrow the query
            // to this tenant's DataHubs.
            var idmClient = _ClientFactoryService.CreateIdentityManagementClient(dataHubConnection.AuthPrincipalModel.AuthToken);
            // Uses the category chosen by the static constructor, either the default or the
            // configured setting.
            var dataHubServices = idmClient.GetServicesByCategoryForMandantV2(dataHubConnection.AuthPrincipalModel.MandantToken, _DataHubServiceCategoryToken);
            // Null and empty replies are treated alike and normalized, so callers never receive
            // null from this method.
            if (dataHubServices == null ||
                dataHubServices.Length == 0)
            {
                // Vllt. ist keine DataHubUrl für den angemeldeten Mandanten zugeordnet?
                TSEnvironment.DbLogger.LogEvent(
                    global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer,
                    nameof(DataHubUrlResolverService),
                    $"{nameof(GetDataHubServicesFromIdm)} No DataHubUrls found in IDM for Mandant '{dataHubConnection.AuthPrincipalModel.MandantToken}' Category '{_DataHubServiceCategoryToken}'.",
                    dataHubConnection.DeviceId);

                // An empty array is logged as an error but is a normal return, not an exception.
                return Array.Empty<IdmServiceModel>();
            }
            TSEnvironment.DbLogger.LogEvent(
                global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer,
                nameof(DataHubUrlResolverService),
                $"{nameof(GetDataHubServicesFromIdm)} MandantToken '{dataHubConnection.AuthPrincipalModel.MandantToken}' DataHubs '{dataHubServices.Length}'",
                dataHubConnection.DeviceId);

            // IDM's array is returned as is, with order and entries unchanged; callers decide
            // which DataHub to use.
            return dataHubServices;
        }

        /// <summary>
        /// Mirrors GetDataHubServicesFromIdm but queries the fixed "DataHub.WebApp" category, which
        /// no setting can override.
        /// </summary>
        private IdmServiceModel GetDataHubWebAppFromIdm(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            if (dataHubConnection.AuthPrincipalModel == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection.AuthPrincipalModel));
            }

            TSEnvironment.DbLogger.LogEvent(
                global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer,
                nameof(DataHubUrlResolverService),
                $"{nameof(GetDataHubWebAppFromIdm)} MandantToken '{dataHubConnection.AuthPrincipalModel.MandantToken}' ...",
                dataHubConnection.DeviceId);
            var idmClient = _ClientFactoryService.CreateIdentityManagementClient(dataHubConnection.AuthPrincipalModel.AuthToken);
            // May return several web apps for the Mandant; only one is used below.
            var dataHubWebApps = idmClient.GetServicesByCategoryForMandantV2(dataHubConnection.AuthPrincipalModel.MandantToken, _DataHubWebAppServiceCategory);
            // The null-conditional covers a null reply, and FirstOrDefault covers an empty one;
            // with two entries, e.g. [A, B], A is used and B is ignored.
            var dataHubWebAppConfigured = dataHubWebApps?.FirstOrDefault();
            if (dataHubWebAppConfigured == null)
            {
                TSEnvironment.DbLogger.LogEvent(
                global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer,
                nameof(DataHubUrlResolverService),
                $"{nameof(GetDataHubWebAppFromIdm)} No DataHubWebApps found in IDM for Mandant '{dataHubConnection.AuthPrincipalModel.MandantToken}' Category '{_DataHubWebAppServiceCategory}'.",
                dataHubConnection.DeviceId);
                // Null tells GetDataHubWebApp that no web app is registered; it passes this
                // through unchanged.
                return null;
            }

            TSEnvironment.DbLogger.LogEvent(
                global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer,
                nameof(DataHubUrlResolverService),
                $"{nameof(GetDataHubWebAppFromIdm)} Mandant '{dataHubConnection.AuthPrincipalModel.MandantToken}' DataHubWebApp '{dataHubWebAppConfigured.ConnectionUrl}'.",
                dataHubConnection.DeviceId);

            // Returns the IDM record itself, including its ServiceToken, unlike the direct path
            // which builds a new model.
            return dataHubWebAppConfigured;
        }
    }
}
