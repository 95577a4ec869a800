/*
 * Plain message payload holding a Jwt string and a ShouldWaitForScripts flag.
 */
namespace RENBETIX.Extensions.Notification.Abstracts.Models.MessageModels
{
    public class RequestRecycleConnectorMessageModel
    {
        public bool ShouldWaitForScripts { get; set; }
        public string Jwt { get; set; }
    }
}
