using Microsoft.AspNetCore.Authorization;
using RENBETIX.Extensions.Authentication.Abstracts;
using RENBETIX.Extensions.Authentication.Abstracts.Constants;

namespace RENBETIX.Extensions.Authentication.Extensions
{
    public static class AuthenticationExtensions
    {
        /// <summary>
        /// Registers the JWT validation (signing key from the authentication service) that the
        /// "Jwt" scheme and the V1 token check use.
        /// </summary>
        public static IServiceCollection AddRENBETIXAuthentication(this IServiceCollection services)
        {
            return services.AddCTIJWTValidation();
        }

        /// <summary>
        /// Policy "IsScriptMATSystem": a JWT principal whose identity token is the static
        /// ScriptMAT system token.
        /// </summary>
        public static AuthorizationOptions AddIsScriptMATSystemPolicy(this AuthorizationOptions options)
        {
            options.AddPolicy(PolicyNameConstants.IsScriptMATSystem, policy => policy
                .AddAuthenticationSchemes(AuthenticationTypeConstants.Jwt)
                .RequireAuthenticatedUser()
                .RequireClaim(ClaimTypeConstants.IdentityToken, AuthConstants.ScriptMATSystemToken));
            return options;
        }
    }
}
