namespace RENBETIX.TService.ComponentDataHub.Interfaces
{
    internal interface IDataHubSyncLegacyService
    {
        /// <summary>
        /// Start the sync process for dequeue all events to send
        /// and requeue them if he send fails.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the sync process.
        /// </summary>
        void Stop();
    }
}
