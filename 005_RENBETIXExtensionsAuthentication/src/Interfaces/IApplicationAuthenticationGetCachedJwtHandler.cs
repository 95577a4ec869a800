namespace RENBETIX.Extensions.Authentication.Abstracts.Interfaces
{
    /// <summary>
    /// Interface, welche die Nutzung von AuthenticationService authentifiziert!
    /// </summary>
    public interface IApplicationAuthenticationGetCachedJwtHandler
    {
        /// <summary>
        /// Liefert das gecachte Jwt-Token
        /// </summary>
        string GetCachedJwt();
    }
}
