using System;

namespace RENBETIX.Extensions.Authentication.Abstracts
{
    public class AuthConstants
    {
        /// <summary>
        /// Dieser Token ist statisch für ScriptMAT. Schon die Authentifizierungsdaten determinieren diesen Testcase.
        /// </summary>
        public const String ScriptMATSystemToken = "Script.MAT.System";

        /// <summary>
        /// Diese Applikations-Jwt-Tokens bekommen diesen Prefix!
        /// </summary>
        public const String AppAuthTokenPrefix = "APP_";
    }
}
