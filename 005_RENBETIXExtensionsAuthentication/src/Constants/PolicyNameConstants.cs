/*
 * Authorization policy names. The value of RequiresUserTokenPolicy is "RequiresUserToken", so
 * unlike the others it differs from its constant name.
 */
namespace RENBETIX.Extensions.Authentication.Abstracts.Constants
{
    public class PolicyNameConstants
    {
        public const string IsSysAdmin = "IsSysAdmin";
        public const string IsScriptMATSystem = "IsScriptMATSystem";

        /// <summary>
        /// Eine gültige JWT-Datei ist notwendig!
        /// </summary>
        public const string RequiresUserTokenPolicy = "RequiresUserToken";
    }
}
