/*
 * Names of the JWT and auth-token cookies, plus the fixed string JwtCookieValue.
 */
namespace RENBETIX.Extensions.Authentication.Abstracts.Constants
{
    public class CookieConstants
    {
        public const string JwtCookieName = "jwtCookie";
        public const string JwtCookieValue = "jwt";
        public const string AuthTokenCookieName = "authToken";
    }
}
