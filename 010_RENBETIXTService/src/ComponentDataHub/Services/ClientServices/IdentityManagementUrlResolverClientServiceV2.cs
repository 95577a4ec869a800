/*
 * Provides the identity management address and the named HttpClient used by the data hub client
 * services. A static constructor reads the service URL and the authentication service token from
 * the application settings once per process. A built-in default is used only when a setting is not
 * defined at all, and a defined but blank value throws. Because the constructor is static, such a
 * failure surfaces as TypeInitializationException, and every later use of the type fails too.
 * Instances add only the HttpClient factory, which they use to create clients and to look up the
 * authentication service's connection URL.
 */
using System;
using System.Net.Http;
using RENBETIX.Extensions.Services;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.Configuration;
using RENBETIX.TService.Properties;
using IdentityManagement.Client;

namespace RENBETIX.TService.ComponentDataHub.Services.ClientServices
{
    public class IdentityManagementUrlResolverClientServiceV2 : IIdentityManagementUrlResolverClientServiceV2
    {
        /// <summary>
        /// Shared by all instances and by IdentityManagementClientFactoryService. It is set once in
        /// the static constructor.
        /// </summary>
        public static Uri IdentityManagementServiceConnection { get; private set; }

        private readonly static string _AuthenticationServiceToken;

        private readonly IHttpClientFactory _HttpClientFactory;

        static IdentityManagementUrlResolverClientServiceV2()
        {

            string identityManagementServiceConnectionUrl = "https://identity.example/id/IDM.Service/";
            // The indexer returns null when the setting is not declared, so the default is
            // replaced only for declared settings.
            if (Settings.Default?.Properties["IdentityManagementServiceConnectionUrl"] != null)
            {
                identityManagementServiceConnectionUrl = Settings.Default.IdentityManagementServiceConnectionUrl;
            }


            if (string.IsNullOrWhiteSpace(identityManagementServiceConnectionUrl))
            {
                throw new ArgumentNullException(nameof(Settings.IdentityManagementServiceConnectionUrl));
            }

            IdentityManagementServiceConnection = new Uri(identityManagementServiceConnectionUrl.Trim());

            Settings appSettings = Settings.Default;

            if (appSettings == null)
            {
                throw new ArgumentNullException(nameof(appSettings));
            }

            string authenticationServiceServiceToken = "Authentication.Service.v1";
            // The same rule applies here: a declared setting replaces the default even when its
            // value is blank, and the check below then throws.
            if (appSettings.Properties["AuthenticationServiceServiceToken"] != null)
            {
                authenticationServiceServiceToken = appSettings.AuthenticationServiceServiceToken;
            }

            if (string.IsNullOrWhiteSpace(authenticationServiceServiceToken))
            {
                throw new ArgumentNullException(nameof(Settings.AuthenticationServiceServiceToken));
            }

            _AuthenticationServiceToken = authenticationServiceServiceToken;
        }

        public IdentityManagementUrlResolverClientServiceV2(IHttpClientFactory httpClientFactory)
        {
            this._HttpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        /// <summary>
        /// Each call makes a new client without a token, looks up the service registered under the
        /// configured token and returns its connection URL. A missing service or a blank URL throws
        /// ArgumentNullException.
        /// </summary>
        public string GetServiceAuthenticationServiceUrl()
        {
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, nameof(IdentityManagementUrlResolverClientServiceV2), $"{nameof(GetServiceAuthenticationServiceUrl)} ServiceToken '{_AuthenticationServiceToken}' from '{IdentityManagementServiceConnection}' ...");


            IdentityManagementClient idmClient = new IdentityManagementClient(IdentityManagementServiceConnection, CreateHttpClient());

            IdentityManagement.Service.NSwag.IdmServiceModel idmServiceModel = idmClient.GetService(_AuthenticationServiceToken);

            if (string.IsNullOrWhiteSpace(idmServiceModel?.ConnectionUrl))
            {
                throw new ArgumentNullException("AuthService-ConnectionUrl null or empty");
            }

            return idmServiceModel.ConnectionUrl;
        }

        /// <summary>
        /// All clients use the same named registration, so handler settings come from that
        /// registration in the HttpClient factory.
        /// </summary>
        public HttpClient CreateHttpClient()
        {
            return HttpClientFactoryService.CreateHttpClient(this._HttpClientFactory, UnityConfig.RenbetixHttpClientName);
        }
    }
}
