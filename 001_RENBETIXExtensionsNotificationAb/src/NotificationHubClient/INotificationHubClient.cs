/*
 * Declares a hub connection's lifecycle through Start and Stop, handler registration by
 * notification type, method invocation with an object payload, group joining and connection state
 * queries.
 */
using System;
using System.Threading.Tasks;

namespace RENBETIX.Extensions.Notification.Abstracts.NotificationHubClient
{
    public interface INotificationHubClient
    {
        Task Start();
        Task Stop();

        /// <summary>
        /// Only this overload requires delayCallback; the generic ones default it to zero.
        /// </summary>
        void RegisterNotificationCallback(string notificationType, Func<Task> handler, int delayCallback);
        void RegisterNotificationCallback<T>(string notificationType, Func<T, Task> handler, int delayCallback = 0);
        void RegisterNotificationCallback<TType, TData>(string methodName, Func<TType, TData, Task> handler, int delayCallback = 0);

        Task Invoke(string methodName, object data);
        Task JoinGroup(string groupName);

        bool IsConnected();
        string GetServiceUrl();
        string GetConnectionId();
    }
}
