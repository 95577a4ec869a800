/*
 * Pairs the outcome of a JWT validation with the parsed token; both properties can be set freely.
 */
using System.IdentityModel.Tokens.Jwt;

namespace Authentication.Client.Models
{
    public class JWTValidationResult
    {
        public JwtSecurityToken ValidatedToken { get; set; }
        public JWTValidationResultEnum ValidationResult { get; set; }
    }
}
