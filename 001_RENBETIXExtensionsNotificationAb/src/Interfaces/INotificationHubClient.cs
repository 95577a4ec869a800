/*
 * Declares asynchronous notification hub operations: receiving a notification as type and data
 * strings, joining or leaving named groups, and sending a NotificationModel by group or client
 * token.
 */
using RENBETIX.Extensions.Notification.Abstracts.Models;
using System.Threading.Tasks;

namespace RENBETIX.Extensions.Notification.Abstracts.Interfaces
{
    public interface INotificationHubClient
    {
        Task ReceiveNotification(string notificationType, string data);

        Task AddConnectionToGroup(string groupName);
        Task RemoveConnectionFromGroup(string groupName);

        Task SendNotificationToOthersInGroup(string senderGroupName, NotificationModel notificationModel);
        Task SendNotificationToClient(string clientToken, NotificationModel notificationModel);
    }
}
