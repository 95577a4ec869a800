/*
 * Connects terminal events stored through the terminal-event repository with TerminalEventModel
 * objects, using AutoMapper in both directions. Reads fetch entries by storage state, by app
 * request or by pending data-hub send, with a default limit of 100 rows, and log how many they
 * found. Add and Edit save the mapped entry, map the stored result back and then call the ID-card
 * service to update presence. A failure in that presence step is logged and does not undo or fail
 * the save. Storage states change in bulk: RequestedOfApp and ReadFromApp rows go back to Parsed,
 * and ReadFromApp rows are marked Deleted.
 */
namespace RENBETIX.TService.BusinessLayer.Service
{
    using AutoMapper;
    using RENBETIX.TService.BusinessLayer.Interface;
    using RENBETIX.TService.PersistenceLayer.Interface;
    using System;
    using System.Collections.Generic;
    using global::TService;

    /// <summary>
    /// TerminalEventService.
    /// </summary>
    public class TerminalEventService : ITerminalEventService
    {
        /// <summary>
        /// Holds all terminal-event persistence, including extended values and storage-state
        /// updates.
        /// </summary>
        private readonly ITerminalEventRepository _TerminalEventRepository;

        /// <summary>
        /// Used only after Add and Edit to update presence from the saved event.
        /// </summary>
        private readonly IIdCardService _IdCardService;

        private readonly IMapper _Mapper;

        /// <summary>
        /// Initializes a new instance of the <see cref="TerminalEventService"/> class.
        /// </summary>
        /// <param name="mapper">The mapper.</param>
        /// <param name="terminalEventRepository">The terminalEvents repository.</param>
        /// <param name="idCardService">The IdentificationMedia service.</param>
        /// <exception cref="System.ArgumentNullException">mapper.</exception>
        /// <exception cref="System.ArgumentException">terminalEventRepository.</exception>
        public TerminalEventService(IMapper mapper, ITerminalEventRepository terminalEventRepository,
            IIdCardService idCardService)
        {
            // All three dependencies are required. A missing one stops construction before any
            // field is set.
            if (mapper == null)
            {
                throw new ArgumentNullException(nameof(mapper));
            }

            this._Mapper = mapper;

            if (terminalEventRepository == null)
            {
                throw new ArgumentException(nameof(terminalEventRepository));
            }

            this._TerminalEventRepository = terminalEventRepository;

            if (idCardService == null)
            {
                throw new ArgumentException(nameof(idCardService));
            }

            this._IdCardService = idCardService;
        }

        /// <summary>
        /// Gets the first(default is 100) TerminalEventEntries from TerminalEventStorage by ter_storage_state and order by event_time.
        /// </summary>
        /// <param name="teStorageState">The re stotage state.</param>
        /// <param name="deviceId">The device id.</param>
        /// <returns>Array of TerminalEventEntries.</returns>
        /// <exception cref="Extensions.TSCoreException"></exception>
        public TerminalEventModel[] GetByTEStorageState(TEStorageStates teStorageState, int deviceId)
        {
            // Each repository entry is mapped on its own and collected, so an empty query gives an
            // empty array, not null.
            var result = new List<TerminalEventModel>();

            // Fixed limit passed to the repository. Callers of this method cannot change it.
            int maxReturnedRows = 100;
            var teList = this._TerminalEventRepository.GetByTEStorageState(teStorageState, deviceId, maxReturnedRows);

            foreach (var ent in teList)
            {
                var te = this.TerminalEventEntryToTerminalEventModel(ent);
                result.Add(te);
            }

            // The count is logged at debug level after mapping, together with the requested state.
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer,
             TSEnvironment.ResMgr.GetString("sDebug"), string.Format("{0} TerminalEreignisse für StorageState '{1}'", result.Count, teStorageState));

            return result.ToArray();
        }


        /// <summary>
        /// Reads events in the DeletedInTerminal state, again limited to 100 rows. fromGetTeTime is
        /// passed on unchanged, so null leaves the time filter to the repository.
        /// </summary>
        public TerminalEventModel[] GetUnparsedTE(int deviceId, DateTimeOffset? fromGetTeTime = null)
        {
            var teStorageState = TEStorageStates.DeletedInTerminal;
            var result = new List<TerminalEventModel>();

            int maxReturnedRows = 100;
            var teList = this._TerminalEventRepository.GetByTEStorageState(teStorageState, deviceId, maxReturnedRows, fromGetTeTime);

            foreach (var ent in teList)
            {
                var te = this.TerminalEventEntryToTerminalEventModel(ent);
                result.Add(te);
            }

            // When no time was given, the default DateTimeOffset value is logged in its place.
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"), string.Format("{0} TerminalEreignisse für StorageState '{1}' FromGetTETime '{2}'", result.Count, teStorageState, fromGetTeTime ?? default));

            return result.ToArray();
        }

        /// <summary>
        /// Checks if there is a TE with the external token.
        /// </summary>
        /// <param name="externalToken">The external token.</param>
        /// <returns>true, if there is one.</returns>
        /// <exception cref="System.ArgumentNullException">externalToken.</exception>
        public bool ExistsTEWithExternalToken(string externalToken)
        {
            // Whitespace-only tokens are rejected like null, with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(externalToken))
            {
                throw new ArgumentNullException(nameof(externalToken));
            }

            return this._TerminalEventRepository.ExistsTEWithExternalToken(externalToken);
        }

        /// <summary>
        /// Add a TEEntry.
        /// </summary>
        /// <param name="addTerminalEventModel">The terminal event model.</param>
        /// <param name="presenceSource"></param>
        /// <returns>added TerminalEvent.</returns>
        /// <exception cref="System.ArgumentNullException">addTerminalEventModel.</exception>
        /// <exception cref="Extensions.TSCoreException">$DbTerminalEventRepository Select Error: #0# SQL-Server internal Error</exception>
        public TerminalEventModel Add(TerminalEventModel addTerminalEventModel, PresenceSourceType? presenceSource = null)
        {
            if (addTerminalEventModel == null)
            {
                throw new ArgumentNullException(nameof(addTerminalEventModel));
            }

            // Map
            var ent = this.TerminalEventModelToTerminalEventEntry(addTerminalEventModel);

            ent = this._TerminalEventRepository.Add(ent);

            // Extended values can only be saved after the main event, because they are linked to
            // the TEventId of the stored entry.
            if (addTerminalEventModel.ExtendedValues != null)
            {
                var exents =
                    this._Mapper.Map<TerminalEventExtendedEntry[]>(
                        addTerminalEventModel.ExtendedValues);
                // ret is the count the repository returns for the extended rows. It is only
                // logged.
                var ret = this._TerminalEventRepository.AddAllExtended(exents, ent.TEventId);
                TSEnvironment.DbLogger.LogEvent(
                 TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"),
                    string.Format(
                        "TerminalEventModel: TEExtended SavedRows = '{0}' CardCode = '{1}' EreignisZeit = '{2}' Typ = '{3}'.",
                        ret, ent.CardCode, ent.TEventTime, ent.TEventType), ent.RefDeviceId);
            }


            // The returned model is rebuilt from the stored entry. RefEntranceId is then copied
            // from the caller's model, so both the caller and UpdatePresence see it.
            TerminalEventModel terminalEvent = this.TerminalEventEntryToTerminalEventModel(ent);
            terminalEvent.RefEntranceId = addTerminalEventModel.RefEntranceId;
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer,
               TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalEventModel: CardCode = '{0}' EreignisZeit = '{1}' Typ = '{2}' hinzugefügt.", terminalEvent.CardCode, terminalEvent.TEventTime, terminalEvent.TEventType), terminalEvent.RefDeviceId);



            // Presence errors are caught and logged with the device id. The event stays stored and
            // is still returned.
            try
            {
                this._IdCardService.UpdatePresence(terminalEvent, presenceSource);
            }
            catch (Exception e)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer,
                   TSEnvironment.ResMgr.GetString("sException"), "UpdatePresence: " + e.ToString(), terminalEvent.RefDeviceId);
            }

            return terminalEvent;
        }

        /// <summary>
        /// Records a marker event for a device with CardCode "NOLICENCE", state Parsed and type
        /// Other. It goes through Add, so presence is updated with a null source.
        /// </summary>
        public TerminalEventModel AddNoLicenceEventModel(int deviceId)
        {
            try
            {
                // TEventTime is a DateTimeOffset and TEGetTime is a local DateTime, both taken
                // from the current clock.
                var evm = new TerminalEventModel
                {
                    TEventTime = DateTimeOffset.Now,
                    TEGetTime = DateTime.Now,
                    CardCode = "NOLICENCE",
                    RefDeviceId = deviceId,
                    TEStorageState = TEStorageStates.Parsed,
                    TEventType = TEventTypes.Other
                };
                // Any exception from Add is logged below, and the caller gets null instead.
                return this.Add(evm);
            }
            catch (Exception e)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer,
                   TSEnvironment.ResMgr.GetString("sException"), "AddNoLicenceEventModel: " + e.ToString(), deviceId);
            }


            return null;
        }

        /// <summary>
        /// Update a TEEntry.
        /// </summary>
        /// <param name="editTerminalEventModel">The terminal event edit model.</param>
        /// <param name="presenceSource"></param>
        /// <returns>The updated model.</returns>
        /// <exception cref="System.ArgumentNullException">editTerminalEventModel.</exception>
        /// <exception cref="Extensions.TSCoreException">$DbTerminalEventRepository Select Error: #0# SQL-Server internal Error</exception>
        public TerminalEventModel Edit(TerminalEventModel editTerminalEventModel, PresenceSourceType? presenceSource = null)
        {
            if (editTerminalEventModel == null)
            {
                throw new ArgumentNullException(nameof(editTerminalEventModel));
            }

            // Map
            var ent = this.TerminalEventModelToTerminalEventEntry(editTerminalEventModel);
            // The edited entry comes back from the repository and is mapped back. As in Add,
            // RefEntranceId is then copied from the input.
            ent = this._TerminalEventRepository.Edit(ent);

            TerminalEventModel terminalEvent = this.TerminalEventEntryToTerminalEventModel(ent);
            terminalEvent.RefEntranceId = editTerminalEventModel.RefEntranceId;

            // Presence errors are logged and do not stop the update. The debug log below is
            // written after the presence step, unlike in Add.
            try
            {
                this._IdCardService.UpdatePresence(terminalEvent, presenceSource);
            }
            catch (Exception e)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Businesslayer,
                   TSEnvironment.ResMgr.GetString("sException"), "UpdatePresence: " + e.ToString(), terminalEvent.RefDeviceId);
            }

            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"),
                string.Format(
                    "TerminalEventModel: CardCode = '{0}' EreignisZeit = '{1}' Typ = '{2}' aktualisiert.",
                    terminalEvent.CardCode,
                    terminalEvent.TEventTime,
                    terminalEvent.TEventType), terminalEvent.RefDeviceId);
            return terminalEvent;
        }

        /// <summary>
        /// Passes the device, state and row limit to the repository as given; state defaults to
        /// Parsed and the limit to 100. It maps each entry and always returns an array.
        /// </summary>
        public TerminalEventModel[] GetRequestedOfAppForDeviceId(int deviceId, TEStorageStates teStorageState = TEStorageStates.Parsed, int maxReturnedRows = 100)
        {
            var result = new List<TerminalEventModel>();

            var teList = this._TerminalEventRepository.GetRequestedOfAppForDeviceId(deviceId, teStorageState, maxReturnedRows);

            foreach (var ent in teList)
            {
                var te = this.TerminalEventEntryToTerminalEventModel(ent);
                result.Add(te);
            }

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"),
                string.Format("{0} TerminalEreignisse für StorageState '{1}'", result.Count, teStorageState));

            return result.ToArray();
        }

        /// <summary>
        /// Restore all requested and read events to Parsed
        /// </summary>
        /// <param name="deviceId">The device id identifies the terminal to be restored.</param>
        /// <returns>Number of restored rows.</returns>
        public int RestoreByDeviceId(int? deviceId = null)
        {
            // Both source states are set back to Parsed, and the two row counts are added. For
            // example, 3 RequestedOfApp rows and 2 ReadFromApp rows give 5. deviceId, including
            // null, is passed on unchanged.
            int rowsRestored =
                this._TerminalEventRepository.UpdateStorageState(TEStorageStates.RequestedOfApp,
                    TEStorageStates.Parsed, deviceId);
            rowsRestored +=
                this._TerminalEventRepository.UpdateStorageState(TEStorageStates.ReadFromApp,
                    TEStorageStates.Parsed, deviceId);

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"), string.Format("{0} TerminalEreignisse wiederhergestellt", rowsRestored));
            return rowsRestored;
        }

        public int Delete(int? deviceId = null)
        {
            // Only rows in ReadFromApp are moved to Deleted. Rows in other states are left as they
            // are.
            var rowsDeleted =
                this._TerminalEventRepository.UpdateStorageState(TEStorageStates.ReadFromApp,
                    TEStorageStates.Deleted, deviceId);

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"), string.Format("{0} TerminalEreignisse löschmarkiert", rowsDeleted));
            return rowsDeleted;
        }


        /// <summary>
        /// Restore the event to Parsed
        /// </summary>
        /// <param name="eventId">The event id identifies the te to be restored.</param>
        /// <returns>Number of restored rows.</returns>
        public int Restore(int eventId)
        {
            // Sets one event back to Parsed whatever its current state, and returns the number of
            // rows the repository reports.
            var rowsRestored =
                this._TerminalEventRepository.UpdateStorageState(eventId, TEStorageStates.Parsed);

            // Logs only when a row changed, so an unknown id returns 0 without a log entry.
            if (rowsRestored > 0)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalEreignis wiederhergestellt"));
            }

            return rowsRestored;
        }

        /// <summary>
        /// Get all all datahub sends with rescode > 0 or null
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="maxReturnedRows"></param>
        /// <returns></returns>
        public TerminalEventModel[] GetAllNotSendedDataHubForDeviceId(int deviceId, int maxReturnedRows = 100)
        {
            var entries = this._TerminalEventRepository.GetAllNotSendedDataHubForDeviceId(deviceId, maxReturnedRows);

            // The whole result set is mapped in one call. The log below uses a null-safe Length.
            var result = this._Mapper.Map<TerminalEventModel[]>(entries);

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"), $"GetAllNotSendedDataHubForDeviceId {result?.Length} TerminalEreignisse");

            return result;
        }

        /// <summary>
        /// Update the SendDatahubUrl
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="dataHubUrl"></param>
        public void UpdateSendToDatahubUrl(int eventId, string dataHubUrl)
        {
            // Passes the id and URL to the repository without checking them.
            this._TerminalEventRepository.UpdateSendDatahubUrl(eventId, dataHubUrl);
        }

        /// <summary>
        /// Edits the terminal event model to terminal event entry.
        /// </summary>
        /// <param name="editTerminalEventModel">The edit terminal event model.</param>
        /// <returns></returns>
        private TerminalEventEntry TerminalEventModelToTerminalEventEntry(TerminalEventModel editTerminalEventModel)
        {
            // Used by Add and Edit before saving.
            TerminalEventEntry result = this._Mapper.Map<TerminalEventEntry>(editTerminalEventModel);
            return result;
        }

        /// <summary>
        /// TerminalEventEntryToTerminalEventModel
        /// </summary>
        /// <param name="terminalEventEntry"></param>
        /// <returns></returns>
        private TerminalEventModel TerminalEventEntryToTerminalEventModel(TerminalEventEntry terminalEventEntry)
        {
            // Used by every read path and after each save to build the returned model.
            TerminalEventModel result = this._Mapper.Map<TerminalEventModel>(terminalEventEntry);
            return result;
        }
    }
}
