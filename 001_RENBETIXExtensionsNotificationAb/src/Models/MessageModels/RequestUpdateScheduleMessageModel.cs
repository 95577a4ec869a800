/*
 * Message payload carrying a script's ScriptToken and ExternalToken together with a ConnectorName
 * and a Jwt, without logic.
 */
namespace RENBETIX.Extensions.Notification.Abstracts.Models.MessageModels
{
    public class RequestUpdateScheduleMessageModel
    {
        public string ScriptToken { get; set; }
        public string ExternalToken { get; set; }
        public string ConnectorName { get; set; }
        public string Jwt { get; set; }
    }
}
