/*
 * Payload of an Authority and a Jwt with a static factory.
 */
namespace RENBETIX.Extensions.Notification.Abstracts.Models
{
    public class PasswordResetMessageModel
    {
        public string Authority { get; set; }
        public string Jwt { get; set; }

        /// <summary>
        /// Copies both arguments unchanged into a new instance; null values pass through unchecked.
        /// </summary>
        public static PasswordResetMessageModel CreateModel(string authority, string jwt)
        {
            return new PasswordResetMessageModel
            {
                Authority = authority,
                Jwt = jwt
            };
        }
    }
}
