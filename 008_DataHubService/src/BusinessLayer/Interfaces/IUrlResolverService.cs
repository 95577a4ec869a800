namespace DataHub.Service.BusinessLayer.Interfaces
{
    public interface IUrlResolverService
    {
        /// <summary>
        /// Absolute URL of the authentication service.
        /// </summary>
        string GetAuthenticationServiceUrl();
    }
}
