/*
 * Plain settable pair of AppName and AppKey strings, both null until assigned.
 */
namespace RENBETIX.Extensions.Authentication.Abstracts.Models
{
    public class ApplicationAuthenticationCacheHandlerConfigurationModel
    {
        public string AppName { get; set; }
        public string AppKey { get; set; }
    }
}
