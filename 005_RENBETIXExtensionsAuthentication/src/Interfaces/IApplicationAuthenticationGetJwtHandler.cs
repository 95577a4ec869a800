namespace RENBETIX.Extensions.Authentication.Abstracts.Interfaces
{
    public interface IApplicationAuthenticationGetJwtHandler
    {
        /// <summary>
        /// Liefert das Jwt-Token anhand des AppName
        /// </summary>
        string GetJwtToken(string appJwtToken);

        /// <summary>
        /// Liefert das Jwt-Token anhand von AppName und AppKey
        /// </summary>
        string GetJwtToken(string appName, string appKey);
    }
}
