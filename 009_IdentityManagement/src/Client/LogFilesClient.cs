/*
 * Gives access to the service's log files. It lists their configuration, reads content for a key
 * and date, reads and sets the log level, asks whether a web config exists and deletes old files.
 * Construction follows the same two paths as the other clients and builds one LogFilesApiClient.
 * Each method forwards to that client. GetLogFileContent is the only one that reworks the
 * response, turning escaped line breaks and backslashes back into real characters.
 */
using System;
using System.Linq;
using System.Net.Http;
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;

namespace IdentityManagement.Client
{
    public class LogFilesClient
    {
        private readonly LogFilesApiClient _Client;

        #region Constructor
        [ActivatorUtilitiesConstructor]
        public LogFilesClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));

            serviceProvider.CustomizeHttpClient<LogFilesClient, IIdentityManagementHttpClientBuilder>(httpClient);

            _Client = new LogFilesApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        [Obsolete("Use Constructor with HttpClient instead")]
        public LogFilesClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null) throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            if (string.IsNullOrWhiteSpace(authenticationToken)) throw new ArgumentNullException(nameof(authenticationToken));

            _Client = new LogFilesApiClient(httpClient) { AuthenticationToken = authenticationToken, IsJwt = isJWT, BaseUrl = connectionIdentityManagementService.ToString() };
        }
        #endregion Constructor

        public LogFilesModel[] GetLogFilesConfigModels()
        {
            var result = _Client.GetLogFilesConfigModels();
            return result.ToArray();
        }
        public string GetLogFileContent(string logFileKey, string sDate)
        {
            // These checks use IsNullOrEmpty, so a key or date made only of whitespace passes and
            // is sent.
            if (string.IsNullOrEmpty(logFileKey)) throw new ArgumentNullException(nameof(logFileKey));
            if (string.IsNullOrEmpty(sDate)) throw new ArgumentNullException(nameof(sDate));

            // Unescaping happens in this order. First the four characters backslash r backslash n
            // become a real CR LF; then each double backslash becomes one. Example: received text
            // a\r\nC:\\x turns into a, a line break, then C:\x. Other escapes such as \t are left
            // as they are.
            return _Client.GetLogFileContent(logFileKey, sDate)
                .Replace("\\r\\n", "\r\n")
                .Replace("\\\\", "\\");
        }
        public void SetLogLevel(string logLevel, string logFileKey)
        {
            if (string.IsNullOrEmpty(logLevel)) throw new ArgumentNullException(nameof(logLevel));
            // Only logLevel is checked; logFileKey is forwarded as given.
            _Client.SetLogLevel(logLevel, logFileKey);
        }
        public bool HasWebConfig(string logFileKey)
        {
            if (string.IsNullOrEmpty(logFileKey)) throw new ArgumentNullException(nameof(logFileKey));
            bool result = _Client.HasWebConfig(logFileKey);
            return result;
        }
        public string GetLogLevel(string logFileKey)
        {
            if (string.IsNullOrEmpty(logFileKey)) throw new ArgumentNullException(nameof(logFileKey));
            string result = _Client.GetLogLevel(logFileKey);
            return result;
        }
        public void DeleteLogFiles(string serviceToken, int keepDays)
        {
            if (string.IsNullOrEmpty(serviceToken)) throw new ArgumentNullException(nameof(serviceToken));
            // keepDays is forwarded without a range check.
            _Client.DeleteLogFiles(serviceToken, keepDays);
        }
    }
}
