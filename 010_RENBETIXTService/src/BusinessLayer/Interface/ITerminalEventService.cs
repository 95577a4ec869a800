using System;
using TService;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface ITerminalEventService
    {
        /// <summary>
        /// Adds a Terminalevent into the database.
        /// </summary>
        /// <param name="addTerminalEventModel">Terminaleventdata.</param>
        TerminalEventModel Add(TerminalEventModel addTerminalEventModel, PresenceSourceType? presenceSource = null);

        /// <summary>
        /// Adds a Terminalevent into the database.
        /// </summary>
        /// <param name="deviceId">Device ID of the Terminal.</param>
        TerminalEventModel AddNoLicenceEventModel(int deviceId);

        /// <summary>
        /// Edits a terminal event.
        /// </summary>
        /// <param name="editTerminalEventModel">Terminaleventdata.</param>
        TerminalEventModel Edit(TerminalEventModel editTerminalEventModel, PresenceSourceType? presenceSource = null);

        /// <summary>
        /// Get all Events by TEStorageState from Storage and gets the extended information
        /// for the string formated data.
        /// </summary>
        /// <param name="teStorageState">Terminaleventstorage-state.</param>
        /// <param name="deviceId">DEVICEID - Terminal</param>
        TerminalEventModel[] GetByTEStorageState(
            TEStorageStates teStorageState,
            int deviceId
        );

        /// <summary>
        /// Gets all Events by TEStorageState, which are newer than fromGetTime
        /// or from: in this case the Global Configuration Setting TEGET_FULL_INTERVAL.
        /// It follows the value of the setting RETURNTE_FOR_DATETIME.
        /// </summary>
        /// <returns>
        /// An empty list if no TE found or no 
        /// true or false for all TE.
        /// </returns>
        TerminalEventModel[] GetUnparsedTE(int deviceId, DateTimeOffset? fromGetTime = null);

        /// <summary>
        /// Holt alle Events von der Datenbank nach Status die für die angegebene Geräteid gelten
        /// und begrenzt die Menge der Buchungen, die zurückgegeben werden.
        /// </summary>
        TerminalEventModel[] GetRequestedOfAppForDeviceId(int deviceId, TEStorageStates state = TEStorageStates.Parsed, int maxReturnedRows = 100);

        /// <summary>
        /// Updates the TEStorageState in the database by DEVICEID of 
        /// a Terminal. If no ID passed: it restore all TE in the database.
        /// </summary>
        /// <param name="deviceId">DEVICEID - Terminal</param>
        int RestoreByDeviceId(int? deviceId = null);

        /// <summary>
        /// Updates the TEStorageState in the database by ID
        /// of a Terminalevent.
        /// </summary>
        int Restore(int eventId);

        /// <summary>
        /// Delete the Storage Value in data base for one or all Terminals from Storage.
        /// </summary>
        /// <param name="deviceId">DEVICEID - Terminal</param>
        int Delete(int? deviceId = null);

        /// <summary>
        /// Get all events except TEStorageState ? TEStorageState.Parsed. For the
        /// Information for data hub.
        /// </summary>
        /// <returns>
        /// Returns all events except TEStorageState ? TEStorageState.Parsed. For the
        /// Information for data hub.
        /// </returns>
        /// <param name="deviceId">DEVICEID - Terminal</param>
        TerminalEventModel[] GetAllNotSendedDataHubForDeviceId(int deviceId, int maxReturnedRows = 100);

        /// <summary>
        /// Update the url for the DataHub send the TE to.
        /// </summary>
        /// <param name="dataHubUrl">The Url of the DataHub.</param>
        void UpdateSendToDatahubUrl(int eventId, string dataHubUrl);

        /// <summary>
        /// Gibt zurück, ob in der Datenbank schon ein externalToken zur TextData vorhanden wurde.
        /// </summary>
        bool ExistsTEWithExternalToken(string externalToken);
    }
}
