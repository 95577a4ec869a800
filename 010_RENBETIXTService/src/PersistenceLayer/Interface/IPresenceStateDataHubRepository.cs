namespace RENBETIX.TService.PersistenceLayer.Interface
{
    /// <summary>
    /// Provides abstraction to data layer for Presence data hub operations.
    /// </summary>
    public interface IPresenceStateDataHubRepository
    {
        /// <summary>
        /// Gets the PresenceStateDataHubEntry by MandantToken.
        /// </summary>
        PresenceStateDataHubEntry GetByMandantToken(string mandantToken);

        /// <summary>
        /// Edits the PresenceStateDataHubEntry.
        /// </summary>
        PresenceStateDataHubEntry Edit(PresenceStateDataHubEntry presenceStateEntry);
    }
}
