/*
 * Notification envelope: a token, a DataType label, string Data and the Groups it concerns.
 */
namespace RENBETIX.Extensions.Notification.Abstracts.Models
{
    public class NotificationModel
    {
        public string NotificationToken { get; set; }
        public string DataType { get; set; }
        public string Data { get; set; }
        public string[] Groups { get; set; }
    }
}
