using Microsoft.AspNetCore.SignalR;
using RENBETIX.Extensions.Notification.Abstracts;
using RENBETIX.Extensions.Notification.Abstracts.Interfaces;
using RENBETIX.Extensions.Notification.Abstracts.Models;

namespace DataHub.Service
{
    /// <summary>
    /// SignalR hub at /notificationHub; its hub methods are those of 001's INotificationHubClient.
    /// A client joins the groups it wants to hear of, named "{type}", "{mandant}/{type}",
    /// "{mandant}/{type}/{tag}" or "{mandant}/{type}/{identity}"; DataHubService calls the method
    /// named after the type on those groups. A client that connects with the query key "token"
    /// (or "zwtoken") is also in the group of that token, which SendNotificationToClient reaches.
    /// </summary>
    public class NotificationHub : Hub
    {
        public override async Task OnConnectedAsync()
        {
            var query = Context.GetHttpContext()?.Request.Query;
            foreach (var key in new[] { GlobalConst.NotificationHubClientIdentifierKey, GlobalConst.NotificationHubClientIdentifierZWKey })
            {
                string clientToken = query?[key];
                if (!string.IsNullOrWhiteSpace(clientToken))
                    await Groups.AddToGroupAsync(Context.ConnectionId, clientToken);
            }
            await base.OnConnectedAsync();
        }

        public Task AddConnectionToGroup(string groupName)
        {
            return Groups.AddToGroupAsync(Context.ConnectionId, groupName);
        }

        public Task RemoveConnectionFromGroup(string groupName)
        {
            return Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
        }

        public Task SendNotificationToOthersInGroup(string senderGroupName, NotificationModel notificationModel)
        {
            return Clients.OthersInGroup(senderGroupName)
                .SendAsync(nameof(INotificationHubClient.ReceiveNotification), notificationModel.DataType, notificationModel.Data);
        }

        public Task SendNotificationToClient(string clientToken, NotificationModel notificationModel)
        {
            return Clients.Group(clientToken)
                .SendAsync(nameof(INotificationHubClient.ReceiveNotification), notificationModel.DataType, notificationModel.Data);
        }
    }
}
