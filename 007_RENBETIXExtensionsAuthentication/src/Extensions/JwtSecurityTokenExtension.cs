/*
 * Extension methods that read claims from a JwtSecurityToken and build an AuthenticationModel from
 * them. Claim lookups take the first claim whose type matches exactly. Some lookups throw when the
 * claim is absent, while others fall back to a default value. GetAuthenticationModel first reads
 * claims common to all token versions, then parses the typed claims. It then reads the Version
 * claim to decide which claims hold the identity token, user name and device name.
 */
using RENBETIX.Extensions.Authentication.Abstracts.Enums;
using RENBETIX.Extensions.Authentication.Abstracts.Models;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace RENBETIX.Extensions.Authentication.Extensions
{
    public static class JwtSecurityTokenExtension
    {
        /// <summary>
        /// Returns true only when the Version claim parses as an integer of at least 4. A missing
        /// claim becomes the empty default and yields false. For example, "3" gives false, "4" or
        /// "7" gives true, and "v4" gives false.
        /// </summary>
        public static bool CheckJWTVersion(this JwtSecurityToken jwtSecurityToken)
        {
            string version = jwtSecurityToken.TryGetClaimFromJWT("Version", String.Empty);
            if (string.IsNullOrWhiteSpace(version)) return false;

            if (int.TryParse(version, out int versionInt) && versionInt >= 4) return true;
            return false;
        }

        /// <summary>
        /// Only a missing claim throws. A claim that is present with an empty value is returned as
        /// is.
        /// </summary>
        public static string GetClaimFromJWT(this JwtSecurityToken jwtSecurityToken, string type)
        {
            if (!TryGetClaimValue(jwtSecurityToken, type, null, out var value))
                throw new Exception("Value for claim with type " + type + " null or empty");

            return value;
        }

        /// <summary>
        /// The found/not-found flag from TryGetClaimValue is discarded, so a missing claim simply
        /// yields defaultValue.
        /// </summary>
        public static string TryGetClaimFromJWT(this JwtSecurityToken jwtSecurityToken, string type, string defaultValue)
        {
            TryGetClaimValue(jwtSecurityToken, type, defaultValue, out var value);
            return value;
        }

        /// <summary>
        /// Every claim read in the initializer is required, and a missing one throws before any
        /// version check. The display name is read from the claim type "UserAnzeigeName", and type
        /// matching is case-sensitive.
        /// </summary>
        public static AuthenticationModel GetAuthenticationModel(this JwtSecurityToken jwtSecurityToken)
        {
            //Claims für alle Versionen verfügbar
            AuthenticationModel authEntity = new AuthenticationModel()
            {
                AuthSessionToken = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.AuthSessionToken)),
                AuthToken = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.AuthToken)),
                Key = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.Key)),
                MandantToken = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.MandantToken)),
                MandantKurzname = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.MandantKurzname)),
                ProviderType = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.ProviderType)),
                LastName = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.LastName)),
                FirstName = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.FirstName)),
                EMail = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.EMail)),
                UserAnzeigename = GetClaimValue(jwtSecurityToken, "UserAnzeigeName")
            };

            // GetClaimFromJWT throws if the claim is absent. Only an unparsable value is
            // tolerated, and it leaves the property at its default.
            if (bool.TryParse(jwtSecurityToken.GetClaimFromJWT(nameof(AuthenticationModel.IsSysAdmin)),
                                out var isSysAdmin))
            {
                authEntity.IsSysAdmin = isSysAdmin;
            }

            if (Int32.TryParse(jwtSecurityToken.GetClaimFromJWT(nameof(AuthenticationModel.AuthenticationType)),
                                out var authenticationType))
            {
                authEntity.AuthenticationType = authenticationType;
            }

            // The integer from the "Type" claim is cast directly to AuthPrincipalTypeEnum, which
            // decides the version-4 branch below.
            if (Int32.TryParse(jwtSecurityToken.GetClaimFromJWT("Type"), out var type))
            {
                authEntity.AuthPrincipalType = (AuthPrincipalTypeEnum)type;
            }

            // DateTime.TryParse uses the current culture, so the accepted date formats depend on
            // the host settings.
            if (DateTime.TryParse(jwtSecurityToken.GetClaimFromJWT(nameof(AuthenticationModel.MandantAblaufDatum)), out var dateTime))
            {
                authEntity.MandantAblaufDatum = dateTime;
            }

            // Throws if the Version claim is missing or not an integer.
            int version = GetJwtVersion(jwtSecurityToken);

            // Tokens older than version 4 yield null rather than a partially filled model, even
            // though all claims above were read successfully.
            if (version < 4) return null;

            // Version 4 keeps the identity token under "UserToken" and stores the principal's name
            // in the UserName claim. That name goes to UserName for users and to DeviceName for
            // devices; any other principal type leaves both unset.
            if (version == 4)
            {
                //Version 4
                authEntity.IdentityToken = GetClaimValue(jwtSecurityToken, "UserToken");
                if (authEntity.AuthPrincipalType == AuthPrincipalTypeEnum.User)
                {
                    authEntity.UserName = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.UserName));
                }
                if (authEntity.AuthPrincipalType == AuthPrincipalTypeEnum.Device)
                {
                    authEntity.DeviceName = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.UserName));
                }
            }
            else if (version >= 5)
            {
                //Version 5...
                authEntity.IdentityToken = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.IdentityToken));
                // From version 5 on, identity token, device name and user name are separate
                // claims, and all three must be present.
                authEntity.DeviceName = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.DeviceName));
                authEntity.UserName = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.UserName));
            }

            return authEntity;
        }

        private static bool TryGetClaimValue(JwtSecurityToken jwtSecurityToken, string type, string defaultValue, out string value)
        {
            // Uses ordinal, case-sensitive comparison and takes the first match if the type occurs
            // more than once.
            var claim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == type);
            if (claim == null)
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
            if (claim == null)
            {
                // A plain Exception is thrown, so callers cannot tell a missing claim apart from
                // other failures by exception type.
                throw new Exception("Claim with Type " + type + " in JWT null");
            }
            return claim.Value;
        }

        private static int GetJwtVersion(JwtSecurityToken jwtSecurityToken)
        {
            var version = GetClaimValue(jwtSecurityToken, nameof(AuthenticationModel.Version));
            if (!int.TryParse(version, out var intVersion))
            {
                throw new Exception($"Cant parse version from version claim '{version}'");
            }
            return intVersion;
        }
    }
}
