// Derives the URL of the DataHub web app from the URL of a local DataHub service.
using System;

namespace RENBETIX.Extensions.DataHub.Services
{
    public static class DataHubWebAppUrlResolverService
    {
        private const string _DataHubPath = "/dataHub";

        /// <summary>'…/dataHub' (or any other service URL '…') → '…/tools/dataHub/apps/getOpenIdUrl'.</summary>
        public static string GetLocalDataHubWebAppUrl(string localDataHubUrl)
        {
            if (string.IsNullOrWhiteSpace(localDataHubUrl)) throw new ArgumentNullException(nameof(localDataHubUrl));

            var baseUrl = localDataHubUrl.Trim().TrimEnd('/');
            if (baseUrl.EndsWith(_DataHubPath, StringComparison.OrdinalIgnoreCase))
                baseUrl = baseUrl.Substring(0, baseUrl.Length - _DataHubPath.Length);
            return baseUrl + "/tools/dataHub/apps/getOpenIdUrl";
        }
    }
}
