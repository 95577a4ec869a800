using RENBETIX.Extensions.Authentication.Abstracts.Models;

namespace RENBETIX.Extensions.Authentication.Abstracts.Interfaces
{
    /// <summary>
    /// Validiert einen übermittelten JWT
    /// </summary>
    public interface IJWTTokenValidateHandler
    {
        /// <summary>
        /// Validiert den Token
        /// </summary>
        JWTValidationResult Validate(string jwt);
    }
}
