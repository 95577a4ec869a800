using DataHub.Service.BusinessLayer.Exceptions;
using DataHub.Service.BusinessLayer.Interfaces;

namespace DataHub.Service.BusinessLayer.Services
{
    /// <summary>
    /// Asks the identity-management service for the URL of the authentication service once and
    /// keeps it for the lifetime of the process.
    /// </summary>
    public class UrlResolverService : IUrlResolverService
    {
        private const string _AuthenticationServiceToken = "Authentication.Service.v1";

        private readonly IServiceProvider _ServiceProvider;
        private readonly ILogger<UrlResolverService> _Logger;
        private readonly object _LockObj = new object();
        private string _AuthenticationServiceUrl;

        public UrlResolverService(IServiceProvider serviceProvider, ILogger<UrlResolverService> logger)
        {
            _ServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public string GetAuthenticationServiceUrl()
        {
            lock (_LockObj)
            {
                if (_AuthenticationServiceUrl != null) return _AuthenticationServiceUrl;

                // This is a singleton: the transient client service comes from a scope of its own.
                using var scope = _ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IIdentityManagementClientService>().GetService(_AuthenticationServiceToken);
                if (string.IsNullOrWhiteSpace(service?.ConnectionUrl))
                    throw new ServiceUrlNotFoundException(_AuthenticationServiceToken);

                _Logger.LogInformation($"{_AuthenticationServiceToken} at '{service.ConnectionUrl}'");
                return _AuthenticationServiceUrl = service.ConnectionUrl;
            }
        }
    }
}
