/*
 * Message payload with ScriptToken, ExternalToken, a Jwt and a HasSchedule flag; it holds no
 * logic.
 */
namespace RENBETIX.Extensions.Notification.Abstracts.Models.MessageModels
{
    public class RequestScriptStopMessageModel
    {
        public string ExternalToken { get; set; }
        public string ScriptToken { get; set; }
        public string Jwt { get; set; }
        public bool HasSchedule { get; set; }
    }
}
