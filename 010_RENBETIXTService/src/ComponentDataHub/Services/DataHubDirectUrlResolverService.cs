/*
 * Reads the DataHub service URL from application settings and caches it in a static field shared
 * by every instance.
 */
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.Properties;

namespace RENBETIX.TService.ComponentDataHub.Services
{
    /// <inheritdoc />
    public class DataHubDirectUrlResolverService : IDataHubDirectUrlResolverService
    {
        private static readonly string _DataHubTSUrlKeyName = "DataHubServiceUrl";
        private static string _DataHubTSUrl = null;

        /// <inheritdoc />
        public string GetDirectDataHubUrl()
        {
            // While the setting key is missing, or its value is null, the field stays null and the
            // lookup repeats on each call.
            if (_DataHubTSUrl == null && Settings.Default.Properties[_DataHubTSUrlKeyName] != null)
            {
                _DataHubTSUrl = Settings.Default.DataHubServiceUrl;
            }
            return _DataHubTSUrl;
        }
    }
}
