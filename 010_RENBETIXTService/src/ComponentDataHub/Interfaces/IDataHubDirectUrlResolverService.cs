namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    public interface IDataHubDirectUrlResolverService
    {
        /// <summary>
        /// Returns the direct DataHub URL, independent of the system defined DataHub.
        /// </summary>
        string GetDirectDataHubUrl();
    }
}
