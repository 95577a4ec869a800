namespace DataHub.Service.BusinessLayer.Exceptions
{
    /// <summary>
    /// The identity-management service knows no URL for a service token.
    /// </summary>
    public class ServiceUrlNotFoundException : Exception
    {
        public ServiceUrlNotFoundException(string serviceToken)
            : base($"No connection URL for service '{serviceToken}' in the identity management.")
        {
        }
    }
}
