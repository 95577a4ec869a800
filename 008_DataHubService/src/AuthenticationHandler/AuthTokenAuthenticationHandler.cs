using System.Security.Claims;
using System.Text.Encodings.Web;
using DataHub.Service.BusinessLayer.Interfaces;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using RENBETIX.Extensions.Authentication.Abstracts.Constants;

namespace DataHub.Service.AuthenticationHandler
{
    /// <summary>
    /// Scheme "AuthToken": the header "AuthToken" carries a token that V1 would accept. With
    /// AuthSecret set it must equal it; without AuthSecret the authentication service checks it.
    /// </summary>
    public class AuthTokenAuthenticationHandler : Microsoft.AspNetCore.Authentication.AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly string _AuthSecret;

        public AuthTokenAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
            : base(options, logger, encoder)
        {
            _AuthSecret = configuration["AuthSecret"];
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string authToken = Request.Headers[AuthenticationTypeConstants.AuthToken];
            if (string.IsNullOrEmpty(authToken))
                return Task.FromResult(AuthenticateResult.NoResult());

            // Resolved only when needed: its authentication client asks the identity management for the service URL.
            var isValid = _AuthSecret != null
                ? _AuthSecret.Length > 0 && authToken == _AuthSecret
                : Context.RequestServices.GetRequiredService<IAuthenticationClientService>().CheckAuthenticationTokenValid(authToken);
            if (!isValid)
                return Task.FromResult(AuthenticateResult.Fail("AuthToken is invalid"));

            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypeConstants.AuthToken, authToken) }, Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }
    }
}
