/*
 * Result of a JWT check: the outcome, the parsed token and an auto-logout flag. If left unset,
 * ValidationResult is Valid and ValidatedToken is null.
 */
using RENBETIX.Extensions.Authentication.Abstracts.Enums;
using System.IdentityModel.Tokens.Jwt;

namespace RENBETIX.Extensions.Authentication.Abstracts.Models
{
    /// <summary>
    /// Ergebnis der JWT-Validation
    /// </summary>
    public class JWTValidationResult
    {
        public JwtSecurityToken ValidatedToken { get; set; }

        public JWTValidationResultEnum ValidationResult { get; set; }

        public bool AutoLogoutRequired { get; set; }
    }
}
