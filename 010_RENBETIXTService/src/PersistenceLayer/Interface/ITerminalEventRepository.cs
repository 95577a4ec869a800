using System;
using TService;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface ITerminalEventRepository
    {
        /// <summary>
        /// Adds a terminalevent into the database.
        /// </summary>
        /// <param name="addTerminalEvent">Terminaleventdata.</param>
        TerminalEventEntry Add(TerminalEventEntry addTerminalEvent);

        /// <summary>
        /// Edits a terminalevent.
        /// </summary>
        /// <param name="editTerminalEvent">Terminaleventdata.</param>
        TerminalEventEntry Edit(TerminalEventEntry editTerminalEvent);

        /// <summary>
        /// Gibts eine begrenzte Menge an parsed TERMINALEVENT zurück, die nach maximal einem Zeitpunkt gelesen worden sind.
        /// </summary>
        /// <param name="teStorageState">Status der TERMINALEVENT</param>
        /// <param name="deviceId">Terminal ID</param>
        /// <param name="maxReturnedRows">max. Anzahl TERMINALEVENT</param>
        /// <param name="fromGetTime">Zeitpunkt</param>
        TerminalEventEntry[] GetByTEStorageState(TEStorageStates teStorageState, int deviceId, int maxReturnedRows, 
            DateTimeOffset? fromGetTime = null);

        /// <summary>
        /// Get all events by storage state and limit the amount of events by max returned rows.
        /// </summary>
        /// <param name="deviceId">The device identifier of the terminal.</param>
        /// <param name="teStorageState">The storage state of the events.</param>
        /// <param name="maxReturnedRows">The max amount of returned rows</param>
        TerminalEventEntry[] GetRequestedOfAppForDeviceId(int deviceId, TEStorageStates teStorageState, int maxReturnedRows);

        /// <summary>
        /// Update the storage state for all events in database.
        /// </summary>
        /// <param name="from">The TEStorageState from: If all flag set, its the value for the all devices in the TERMINALEVENT.</param>
        /// <param name="to">The TEStorageState to: The new TEStorageState. If this value null, TEStorageState.parsed is default.</param>
        /// <param name="deviceId">With the deviceId Value, all events for the device are updated.</param>
        int UpdateStorageState(TEStorageStates from, TEStorageStates to = TEStorageStates.Parsed, int? deviceId = null);

        /// <summary>
        /// Update the storage state for the eventId.
        /// </summary>
        int UpdateStorageState(int eventId, TEStorageStates storageStates);

        /// <summary>
        /// All insert the textdata value end the log to the database.
        /// </summary>
        /// <param name="addEventExtendedEntries">The instances to add.</param>
        /// <param name="refIdEvent">Refidevent for the relation to the parent event.</param>
        int AddAllExtended(TerminalEventExtendedEntry[] addEventExtendedEntries, int refIdEvent);

        /// <summary>
        /// Get all events except TEStorageState ? TEStorageState.Parsed. For the
        /// Information for data hub.
        /// </summary>
        /// <returns>
        /// Returns all events except TEStorageState ? TEStorageState.Parsed. For the
        /// Information for data hub.
        /// </returns>
        /// <param name="deviceId">DEVICEID - Terminal</param>
        TerminalEventEntry[] GetAllNotSendedDataHubForDeviceId(int deviceId, int maxReturnedRows);

        /// <summary>
        /// Update the url for the DataHub send the TE to.
        /// </summary>
        /// <param name="dataHubUrl">The Url of the DataHub.</param>
        int UpdateSendDatahubUrl(int eventId, string dataHubUrl);

        /// <summary>
        /// Gibt zurück, ob in der Datenbank schon ein externalToken zur TextData vorhanden wurde.
        /// </summary>
        bool ExistsTEWithExternalToken(string externalToken);
    }
}
