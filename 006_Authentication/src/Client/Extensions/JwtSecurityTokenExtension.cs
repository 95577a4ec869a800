/*
 * Reads claims from a parsed JWT by claim type and rebuilds an AuthenticationModelV3 from claims
 * named after its properties. A missing claim either throws or falls back to a default, depending
 * on the method. Both lookups take the first claim whose Type equals the requested string, so with
 * duplicate claims the earliest one wins.
 */
using Authentication.Service.NSwag;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;

namespace Authentication.Client.Extensions
{
    public static class JwtSecurityTokenExtension
    {
        public static string GetClaimFromJWT(this JwtSecurityToken jwtSecurityToken, string type)
        {
            // Passes null as the fallback. Only a missing claim throws; a claim that is present
            // with an empty value is returned as is.
            if (!TryGetClaimValue(jwtSecurityToken, type, default, out var value))
            {
                throw new Exception($"Value for claim with type {type} null or empty");
            }
            return value;
        }

        /// <summary>
        /// Never throws for a missing claim and returns defaultValue instead; for example, a token
        /// without a "Role" claim and a default of "user" yields "user".
        /// </summary>
        public static string TryGetClaimFromJWT(this JwtSecurityToken jwtSecurityToken, string type, string defaultValue)
        {
            TryGetClaimValue(jwtSecurityToken, type, defaultValue, out var value);
            return value;
        }

        public static AuthenticationModelV3 GetAuthenticationModel(this JwtSecurityToken jwtSecurityToken)
        {
            // Each string property comes from the claim whose type is the property name, via
            // nameof. Renaming a property therefore changes which claim is expected, and any
            // missing claim throws.
            var authenticationModel = new AuthenticationModelV3
            {
                AuthSessionToken = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModelV3.AuthSessionToken)),
                AuthToken = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModelV3.AuthToken)),
                Key = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModelV3.Key)),
                MandantToken = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModelV3.MandantToken)),
                ProviderType = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModelV3.ProviderType)),
                LastName = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModelV3.LastName)),
                FirstName = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModelV3.FirstName)),
                EMail = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModelV3.EMail)),
            };
            // These three claims must exist, since GetClaimFromJWT throws otherwise. An unparsable
            // value keeps the default: "True" sets IsSysAdmin, "yes" leaves it false, and "abc"
            // leaves AuthenticationType or Type at 0. LastChange, LastModifier and Comment stay
            // unset.
            if(bool.TryParse(jwtSecurityToken.GetClaimFromJWT(nameof(AuthenticationModelV3.IsSysAdmin)), out var isSysAdmin))
            {
                authenticationModel.IsSysAdmin = isSysAdmin;
            }
            if (int.TryParse(jwtSecurityToken.GetClaimFromJWT(nameof(AuthenticationModelV3.AuthenticationType)), out var authenticationType))
            {
                authenticationModel.AuthenticationType = authenticationType;
            }
            if (int.TryParse(jwtSecurityToken.GetClaimFromJWT(nameof(AuthenticationModelV3.Type)), out var type))
            {
                authenticationModel.Type = type;
            }

            return authenticationModel;
        }

        private static bool TryGetClaimValue(JwtSecurityToken jwtSecurityToken, string type, string defaultValue, out string value)
        {
            // The type comparison is exact and case-sensitive.
            var claim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == type);
            if (claim is null)
            {
                value = defaultValue;
                return false;
            }
            value = claim.Value;
            return true;
        }

        private static string GetClaimValue(JwtSecurityToken jwtSecurityToken, string type)
        {
            var claim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == type);
            if (claim is null)
            {
                throw new Exception($"Claim with Type {type} in JWT null");
            }
            return claim.Value;
        }
    }
}
