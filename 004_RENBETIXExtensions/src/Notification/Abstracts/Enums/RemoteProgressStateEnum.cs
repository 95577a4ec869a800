namespace RENBETIX.Extensions.Notification.Abstracts.Enums
{
    /// <summary>
    /// Values start at 1, so a default-initialized field equals 0 and matches no named state;
    /// Success is 2 and Failure is 3.
    /// </summary>
    public enum RemoteProgressStateEnum
    {
        /// <summary>
        /// Обработка
        /// </summary>
        InProgress = 1,

        /// <summary>
        /// Успешное завершение
        /// </summary>
        Success,

        /// <summary>
        /// Завершение с ошибкой
        /// </summary>
        Failure
    }
}
