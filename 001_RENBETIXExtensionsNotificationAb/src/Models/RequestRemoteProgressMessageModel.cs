/*
 * Holds an Authority and a Jwt, mirroring PasswordResetMessageModel's shape and factory.
 */
namespace RENBETIX.Extensions.Notification.Abstracts.Models
{
    public class RequestRemoteProgressMessageModel
    {
        public string Authority { get; set; }
        public string Jwt { get; set; }

        /// <summary>
        /// Assigns both arguments as given; nothing validates or defaults them.
        /// </summary>
        public static RequestRemoteProgressMessageModel CreateModel(string authority, string jwt)
        {
            return new RequestRemoteProgressMessageModel
            {
                Authority = authority,
                Jwt = jwt
            };
        }
    }
}
