/*
 * Wraps the authentication client and a JWT validator for the data hub component. It exchanges a
 * tenant access secret for an authentication response, refreshes JWTs and validates them. Each
 * call writes debug entries to the database log, with tenant token and response message for the
 * secret exchange. The constructor requires both collaborators.
 */
using System;
using Authentication.Client;
using Authentication.Service.NSwag;
using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;
using RENBETIX.Extensions.Authentication.Abstracts.Models;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;

namespace RENBETIX.TService.ComponentDataHub.Services.ClientServices
{
    public class AuthenticationClientService : IAuthenticationClientService
    {

        private readonly AuthenticationClient _AuthenticationClient;
        private readonly IJWTTokenValidateHandler _JWTTokenValidateHandler;

        public AuthenticationClientService(AuthenticationClient authClient, IJWTTokenValidateHandler jWTTokenValidateHandler)
        {
            this._AuthenticationClient = authClient ?? throw new System.ArgumentNullException(nameof(authClient));
            this._JWTTokenValidateHandler = jWTTokenValidateHandler ?? throw new System.ArgumentNullException(nameof(jWTTokenValidateHandler));
        }

        /// <summary>
        /// Both arguments must be non-blank. The response is returned as received, and null passes
        /// through to the caller.
        /// </summary>
        public AuthenticationResponseAuthenticateMAT AuthenticateMATV3(string mandantAccessTokenSecret, string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantAccessTokenSecret))
            {
                throw new ArgumentNullException(nameof(mandantAccessTokenSecret));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }


            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, nameof(AuthenticationClientService), $"{nameof(AuthenticateMATV3)} MandantToken '{mandantToken}' ...");

            // Logging runs before and after the remote call, so a missing second entry shows that
            // the call threw.
            AuthenticationResponseAuthenticateMAT result = this._AuthenticationClient.AuthenticateMATV3(mandantAccessTokenSecret, mandantToken);

            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, nameof(AuthenticationClientService), $"{nameof(AuthenticateMATV3)} MandantToken '{mandantToken}' Response '{result?.Message}'");

            return result;
        }

        /// <summary>
        /// The incoming token is not checked here. A blank refreshed token is turned into
        /// UnauthorizedAccessException, so callers can treat it like a failed login.
        /// </summary>
        public string RefreshJWTTokenV2(string jwtToken)
        {
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, nameof(AuthenticationClientService), $"{nameof(RefreshJWTTokenV2)} ...");

            string refreshedJWT = this._AuthenticationClient.RefreshJWTTokenV2(jwtToken);

            if (string.IsNullOrWhiteSpace(refreshedJWT))
            {
                throw new UnauthorizedAccessException("Refreshed JWT is null");
            }

            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, nameof(AuthenticationClientService), $"{nameof(RefreshJWTTokenV2)}: JWT refreshed");

            return refreshedJWT;
        }


        /// <summary>
        /// Validation is done entirely by the injected handler. This method only logs the result,
        /// formatted through its ToString.
        /// </summary>
        public JWTValidationResult ValidateJWT(string jwtToken)
        {
            JWTValidationResult validationResult = this._JWTTokenValidateHandler.Validate(jwtToken);

            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, nameof(AuthenticationClientService), $"{nameof(ValidateJWT)} Result '{validationResult}'");

            return validationResult;
        }
    }
}
