/*
 * Names for claim types, each string equal to its constant's name. Several match
 * AuthPrincipalModel properties such as JWTToken, MandantToken, DeviceName and AuthPrincipalType,
 * while MandantId, MandantName and DataHubConfiguration have no property of that name there.
 */
namespace RENBETIX.Extensions.Authentication.Abstracts.Constants
{
    /// <summary>
    /// Konstanten, welche die ClaimTypes abbilden!
    /// </summary>
    public static class ClaimTypeConstants
    {
        public const string JWTToken = "JWTToken";
        public const string JWTClaimAuthSessionToken = "JWTClaimAuthSessionToken";
        public const string MandantId = "MandantId";
        public const string MandantName = "MandantName";
        public const string MandantToken = "MandantToken";
        public const string UserName = "UserName";
        public const string DeviceName = "DeviceName";
        public const string IdentityToken = "IdentityToken";
        public const string IsSysAdmin = "IsSysAdmin";
        public const string DataHubConfiguration = "DataHubConfiguration";
        public const string AuthPrincipalType = "AuthPrincipalType";
        public const string AuthToken = "AuthToken";
    }

}
