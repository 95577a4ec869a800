namespace RENBETIX.TService.PersistenceLayer.Interface
{
    /// <summary>
    /// Provides abstraction to data layer for terminal state operations.
    /// </summary>
    public interface ITerminalStateRepository
    {
        /// <summary>
        /// Gets the terminal state by DEVICEID.
        /// </summary>
        /// <param name="deviceId">The device id of the terminal.</param>
        TerminalStatesEntry Get(int deviceId);

        /// <summary>
        /// Adds a new terminal state instance into the database.
        /// </summary>
        /// <param name="addTerminalState">Data for adding.</param>
        TerminalStatesEntry Add(TerminalStatesEntry addTerminalState);

        /// <summary>
        /// Editss a terminal state instance in the database.
        /// </summary>
        /// <param name="editTerminalState">Data for editing.</param>
        TerminalStatesEntry Edit(TerminalStatesEntry editTerminalState);
    }
}
