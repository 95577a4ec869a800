namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    /// <summary>
    /// Provides methods for managing the authentication tokens, authentication informations.
    /// </summary>
    public interface IAuthenticationService
    {
        /// <summary>
        /// Gets the JwtToken for the identityToken.
        /// </summary>
        string GetDataHubAuthToken();
    }
}
