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
    /// not expired. Its authentication data become the claims of the principal.
    /// </summary>
    public class JWTAuthenticationHandler : Microsoft.AspNetCore.Authentication.AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly IJWTTokenValidateHandler _JwtTokenValidateHandler;
        private readonly IMandantResolveHandler _MandantResolveHandler;

        public JWTAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
            IJWTTokenValidateHandler jwtTokenValidateHandler, IMandantResolveHandler mandantResolveHandler)
            : base(options, logger, encoder)
        {
            _JwtTokenValidateHandler = jwtTokenValidateHandler ?? throw new ArgumentNullException(nameof(jwtTokenValidateHandler));
            _MandantResolveHandler = mandantResolveHandler ?? throw new ArgumentNullException(nameof(mandantResolveHandler));
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string jwt = Request.Headers[AuthenticationTypeConstants.Jwt];
            if (string.IsNullOrWhiteSpace(jwt))
                return Task.FromResult(AuthenticateResult.NoResult());

            var validationResult = _JwtTokenValidateHandler.Validate(jwt);
            // RefreshRequired with a validated token is a valid token close to its expiry.
            if (validationResult.ValidatedToken == null ||
                (validationResult.ValidationResult != JWTValidationResultEnum.Valid && validationResult.ValidationResult != JWTValidationResultEnum.RefreshRequired))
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

            var claims = new List<Claim>
            {
                new Claim(ClaimTypeConstants.JWTToken, validationResult.ValidatedToken.RawData),
                new Claim(ClaimTypeConstants.JWTClaimAuthSessionToken, authenticationModel.AuthSessionToken),
                new Claim(ClaimTypeConstants.AuthToken, authenticationModel.AuthToken),
                new Claim(ClaimTypeConstants.MandantToken, authenticationModel.MandantToken),
                new Claim(ClaimTypeConstants.MandantName, authenticationModel.MandantKurzname),
                new Claim(ClaimTypeConstants.IdentityToken, authenticationModel.IdentityToken ?? string.Empty),
                new Claim(ClaimTypeConstants.UserName, authenticationModel.UserName ?? string.Empty),
                new Claim(ClaimTypeConstants.DeviceName, authenticationModel.DeviceName ?? string.Empty),
                new Claim(ClaimTypeConstants.IsSysAdmin, authenticationModel.IsSysAdmin.ToString()),
                new Claim(ClaimTypeConstants.AuthPrincipalType, authenticationModel.AuthPrincipalType.ToString()),
                new Claim(ClaimTypes.Name, authenticationModel.UserName ?? authenticationModel.DeviceName ?? authenticationModel.IdentityToken ?? string.Empty)
            };
            var mandantId = _MandantResolveHandler.Resolve(authenticationModel.MandantToken);
            if (mandantId.HasValue)
                claims.Add(new Claim(ClaimTypeConstants.MandantId, mandantId.Value.ToString()));

            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
        }
    }
}
