/*
 * Shared string settings: the notification hub endpoint name and the keys for client identifier
 * values.
 */
namespace RENBETIX.Extensions.Notification.Abstracts
{
    public static class GlobalConst
    {
        public static string NotificationHubEndpointName = "notificationHub";

        public static string NotificationHubClientIdentifierKey = "token";
        public static string NotificationHubClientIdentifierZWKey = "zwtoken";
    }
}
