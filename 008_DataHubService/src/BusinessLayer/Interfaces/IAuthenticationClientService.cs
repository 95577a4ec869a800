namespace DataHub.Service.BusinessLayer.Interfaces
{
    /// <summary>
    /// Checks the token a V1 request carries.
    /// </summary>
    public interface IAuthenticationClientService
    {
        bool CheckAuthenticationTokenValid(string authenticationToken, bool isAuthTokenJWT = false);
    }
}
