/*
 * String names for three authentication types, each value equal to its constant's name.
 */
namespace RENBETIX.Extensions.Authentication.Abstracts.Constants
{
    public class AuthenticationTypeConstants
    {
        public const string Jwt = "Jwt";
        public const string AuthToken = "AuthToken";
        public const string WebAppApi = "WebAppApi";
    }
}
