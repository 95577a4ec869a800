using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using RENBETIX.Extensions.Authentication.Abstracts.Constants;
using RENBETIX.Extensions.Authentication.Abstracts.Enums;
using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;
using RENBETIX.Extensions.Authentication.Abstracts.Models;
using RENBETIX.Extensions.Authentication.Extensions;

namespace RENBETIX.Extensions.Authentication.AuthenticationHandler
{
    /// <summary>
    /// Scheme "Jwt": the header "Jwt" must carry a JWT signed by the authentication service and
    /// not expired. Its identity token becomes the claim of the principal.
    /// </summary>
    public class JWTAuthenticationHandler : Microsoft.AspNetCore.Authentication.AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly IJWTTokenValidateHandler _JwtTokenValidateHandler;

        public JWTAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
            IJWTTokenValidateHandler jwtTokenValidateHandler)
            : base(options, logger, encoder)
        {
            _JwtTokenValidateHandler = jwtTokenValidateHandler ?? throw new ArgumentNullException(nameof(jwtTokenValidateHandler));
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string jwt = Request.Headers[AuthenticationTypeConstants.Jwt];
            if (string.IsNullOrWhiteSpace(jwt))
                return Task.FromResult(AuthenticateResult.NoResult());

            var validationResult = _JwtTokenValidateHandler.Validate(jwt);
            // RefreshRequired with a validated token is a valid token close to its expiry.
            if (validationResult.ValidatedToken == null)
                return Task.FromResult(AuthenticateResult.Fail($"JWT {validationResult.ValidationResult}"));

            AuthenticationModel authenticationModel;
            try
            {
                // Throws when a claim of the authentication data is missing.
                authenticationModel = validationResult.ValidatedToken.GetAuthenticationModel();
            }
            catch (Exception ex)
            {
                return Task.FromResult(AuthenticateResult.Fail(ex));
            }
            if (authenticationModel == null)
                return Task.FromResult(AuthenticateResult.Fail("JWT version not supported"));

            // the policy IsScriptMATSystem reads the identity token
            var claims = new[] { new Claim(ClaimTypeConstants.IdentityToken, authenticationModel.IdentityToken ?? string.Empty) };
            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
        }
    }
}
