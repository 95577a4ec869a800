/*
 * Fetches the public signing key as an XML string from AuthenticationClient once per instance and
 * caches it. GetSigningKey logs and rethrows any failure. The client is resolved inside a fresh DI
 * scope so it can be used from this singleton.
 */
using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;
using RENBETIX.Extensions.Logging.Extensions;
using global::Authentication.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace RENBETIX.Extensions.Authentication.Handlers
{
    internal class PublicSigningKeyGetHandler : IPublicSigningKeyGetHandler
    {
        /// <summary>
        /// Static, so initialization is serialized across all instances even though each instance
        /// keeps its own cached key.
        /// </summary>
        private static readonly object _LockInit = new object();
        private readonly ILogger<PublicSigningKeyGetHandler> _Logger;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Null means the key has not been fetched yet. An empty string counts as fetched and is
        /// cached.
        /// </summary>
        private string _PublicKeyXMLString;

        public PublicSigningKeyGetHandler(ILogger<PublicSigningKeyGetHandler> logger,
                                          IServiceProvider serviceProvider)
        {
            _Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public string GetSigningKey()
        {
            _Logger.LogTraceEnter();

            try
            {
                return GetSigningKeyInternal();
            }
            catch (Exception e)
            {
                var ErrMessage = "Error while executing.";
                _Logger.LogError(e, ErrMessage);
                throw;
            }
            finally
            {
                _Logger.LogTraceLeave();
            }
        }

        private string GetSigningKeyInternal()
        {
            InitIfRequired();
            return _PublicKeyXMLString;
        }

        private void InitIfRequired()
        {
            lock (_LockInit)
            {
                // If the client returns null, the next call fetches again.
                if (_PublicKeyXMLString == null)
                {
                    _PublicKeyXMLString = GetValidationCertFromAuthenticationService();
                }
            }
        }

        private string GetValidationCertFromAuthenticationService()
        {
            // The scope lets a scoped or transient AuthenticationClient be resolved and disposed
            // after a single call. GetRequiredService throws if the client is not registered.
            using (var scope = _serviceProvider.CreateScope())
            {
                var authenticationClient = scope.ServiceProvider.GetRequiredService<AuthenticationClient>();

                var publicKeyXmlString = authenticationClient.GetValidationCert();

                _Logger.LogDebug(nameof(GetValidationCertFromAuthenticationService));
                return publicKeyXmlString;
            }
        }
    }
}
