/*
 * Message payload for a script: two tokens, string arguments and a Jwt.
 */
using System.Collections.Generic;

namespace RENBETIX.Extensions.Notification.Abstracts.Models.MessageModels
{
    public class RequestScriptStartMessageModel
    {
        public string ExternalToken { get; set; }
        public string ScriptToken { get; set; }
        /// <summary>
        /// Stays null when unset, since no initializer creates it.
        /// </summary>
        public Dictionary<string, string> ScriptArgs { get; set; } //script data per key

        public string Jwt { get; set; }
    }
}
