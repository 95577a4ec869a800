using Authentication.Client.Models;
using Authentication.Service.NSwag;
using RENBETIX.Extensions.Authentication.Abstracts.Models;

namespace RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices
{
    public interface IAuthenticationClientService
    {
        /// <summary>
        /// Authenticates with mandant access token.
        /// </summary>
        /// <param name="mandantAccessTokenSecret">The mandant access token secret.</param>
        /// <param name="mandantToken">The mandant token.</param>
        /// <returns><see cref="AuthenticationResponseAuthenticateMAT"/>. This model is different from the v1 model.</returns>
        AuthenticationResponseAuthenticateMAT AuthenticateMATV3(string mandantAccessTokenSecret, string mandantToken);
        
        /// <summary>
        /// Refreshes the JWT token V2.
        /// </summary>
        /// <param name="jwtToken">The JWT token to refresh.</param>
        /// <returns>The refreshed JWT token.</returns>
        string RefreshJWTTokenV2(string jwtToken);

        /// <summary>
        /// Validates the JWT token and.
        /// </summary>
        /// <param name="jwtToken">The JWT token to validate.</param>
        /// <returns><see cref="JWTValidationResult"/></returns>
        JWTValidationResult ValidateJWT(string jwtToken);
    }
}
