/*
 * Carries one progress report with a label, a message, a percent value and a
 * RemoteProgressStateEnum state, built through CreateModel, which rejects a blank label.
 */
using RENBETIX.Extensions.Notification.Abstracts.Enums;
using System;

namespace RENBETIX.Extensions.DataHub.Abstracts
{
    public class RemoteProgressModel
    {
        public string Progress { get; set; }
        public string Message { get; set; }
        public int StateInPercent { get; set; }
        public RemoteProgressStateEnum State { get; set; }

        /// <summary>
        /// Создаёт модель
        /// </summary>
        public static RemoteProgressModel CreateModel(string progress, string message, int stateInPercent, RemoteProgressStateEnum state)
        {
            // A null, empty or whitespace-only progress label throws ArgumentNullException;
            // message may be null and stateInPercent is stored unchecked, so values outside 0–100
            // pass through unchanged.
            if (string.IsNullOrWhiteSpace(progress))
                throw new ArgumentNullException(nameof(progress));
            return new RemoteProgressModel
            {
                Progress = progress,
                Message = message,
                StateInPercent = stateInPercent,
                State = state
            };
        }
    }
}
