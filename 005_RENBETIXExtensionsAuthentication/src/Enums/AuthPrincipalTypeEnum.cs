namespace RENBETIX.Extensions.Authentication.Abstracts.Enums
{
    /// <summary>
    /// Authentifizierung als Nutzer oder als Applikation
    /// </summary>
    public enum AuthPrincipalTypeEnum
    {
        /// <summary>
        /// Authentifizierung als Anwendung
        /// </summary>
        Application = 0,

        /// <summary>
        /// Authentifizierung als Nutzer
        /// </summary>
        User = 1,

        MAT = 2,

        /// <summary>
        /// Authentifizierung als Gerät
        /// </summary>
        Device = 3,
    }
}
