/*
 * Outcomes of checking a JWT. Valid is zero and therefore the default.
 */
namespace RENBETIX.Extensions.Authentication.Abstracts.Enums
{
    public enum JWTValidationResultEnum
    {
        Valid = 0,
        Expired = 1,
        Invalid = 2,
        RefreshRequired = 3,
    }
}
