// The TService side of IAuthenticationService: the DataHub authentication secret of the TService (setting DataHubAuthSecret),
// which terminals connected through the TService present to the DataHub.
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.Properties;

namespace RENBETIX.TService.ComponentDataHub.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        public string GetDataHubAuthToken() => Settings.Default.DataHubAuthSecret;
    }
}
