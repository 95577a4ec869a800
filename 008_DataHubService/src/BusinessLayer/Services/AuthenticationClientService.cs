/*
 * Decides whether a caller's authentication token is accepted, picking one of three modes from the
 * AuthSecret configuration value read once at construction. When that key is absent, the token
 * goes to the injected JWT validation handler or to the authentication client, depending on the
 * caller's flag. When the key holds text, the token must equal it exactly. When it is empty, every
 * token passes.
 */
using Authentication.Client;
using DataHub.Service.BusinessLayer.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;

namespace DataHub.Service.BusinessLayer.Services
{
    public class AuthenticationClientService : IAuthenticationClientService
    {
        private readonly ILogger<AuthenticationClientService> _logger;
        private readonly IJWTTokenValidateHandler _JwtValidateHandler;
        private readonly AuthenticationClient _AuthenticationClient;


        /// <summary>
        /// Null when the AuthSecret key is missing from configuration; null, empty and non-empty
        /// each select a different branch in CheckAuthenticationTokenValid.
        /// </summary>
        private string _authSecret;

        public AuthenticationClientService(
            ILogger<AuthenticationClientService> logger,
            IConfiguration configuration,
            IJWTTokenValidateHandler jwtValidateHandler,
            AuthenticationClient authenticationClient)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _JwtValidateHandler = jwtValidateHandler ?? throw new ArgumentNullException(nameof(jwtValidateHandler));
            _AuthenticationClient = authenticationClient ?? throw new ArgumentNullException(nameof(authenticationClient));
            _authSecret = configuration["AuthSecret"];
        }

        /// <summary>
        /// Logs a warning before each rejection; every accepting path returns true. isAuthTokenJWT
        /// matters only when no AuthSecret is configured.
        /// </summary>
        public bool CheckAuthenticationTokenValid(string authenticationToken, bool isAuthTokenJWT = false)
        {
            if (_authSecret == null)
            {
                if (isAuthTokenJWT == true)
                {
                    var _validationResult = _JwtValidateHandler.Validate(authenticationToken);

                    if (_validationResult.ValidationResult != RENBETIX.Extensions.Authentication.Abstracts.Enums.JWTValidationResultEnum.Valid && _validationResult.ValidatedToken == null)
                    {
                        _logger.LogWarning("JWT invalid!");
                        return false;
                    }
                }
                else
                {
                    // Tokens not flagged as JWT are checked by the authentication client.
                    if (!_AuthenticationClient.IsAuthenticationTokenValid(authenticationToken))
                    {
                        _logger.LogWarning("authenticationToken is invalid");
                        return false;
                    }
                }
            }
            else if (!_authSecret.Equals(string.Empty))
            {
                // Ordinal, case-sensitive comparison: a configured secret of abc rejects a token
                // of ABC, and a null token also fails because Equals returns false.
                if (!_authSecret.Equals(authenticationToken))
                {
                    _logger.LogWarning("authenticationToken is invalid");
                    return false;
                }

                _logger.LogDebug($"authenticated by web.config");
            }
            else
            {
                _logger.LogDebug($"Authentification disabled.");
                return true;
            }


            return true;
        }
    }
}
