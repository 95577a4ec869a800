namespace DataHub.Service.Settings
{
    /// <summary>
    /// Section "Cors".
    /// </summary>
    public class CorsSettings
    {
        public List<string> AllowedOrigins { get; set; }
    }
}
