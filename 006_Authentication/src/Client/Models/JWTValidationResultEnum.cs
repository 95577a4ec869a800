/*
 * Three outcomes of a JWT check. Valid is 0, so an unassigned value reads as Valid.
 */
namespace Authentication.Client.Models
{
    public enum JWTValidationResultEnum
    {
        Valid,
        Expired,
        Invalid
    }
}
