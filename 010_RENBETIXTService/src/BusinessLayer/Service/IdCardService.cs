/*
 * Keeps ID card records, per-terminal card state rows and per-card presence records in step,
 * converting between repository entries and service models with AutoMapper. ProcessIdCard adds or
 * edits a card by its card code, creates missing state rows for every terminal when the card is
 * new, works out which update effect modes the change carries, and then hands that mode to the
 * state repository for all terminals. UpdatePresence reads or creates the card's presence record,
 * applies a terminal event to its presence part and its area-zone part, and writes back only the
 * parts that changed. A presence change also marks the card's state rows on all terminals with the
 * Presence mode. The service holds no mutable state of its own, only the injected repositories,
 * the terminal service and the mapper.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;
using RENBETIX.TService.BusinessLayer.Helper;

namespace RENBETIX.TService.BusinessLayer.Service
{
    public class IdCardService : IIdCardService
    {
        private readonly IIdCardRepository _IdCardRepository;
        /// <summary>
        /// Repository for the state rows keyed by device id and card code, one row per terminal and
        /// card.
        /// </summary>
        private readonly IIdCardSetStateRepository _IdCardStateRepository;
        private readonly IPresenceRepository _PresenceRepository;
        private readonly ITerminalService _TerminalService;
        private readonly IMapper _Mapper;
        private readonly IAreaZoneRepository _AreaZoneRepository;

        public IdCardService(
            IMapper mapper,
            IIdCardRepository idCardRepository,
            IIdCardSetStateRepository idCardStateRepository,
            IPresenceRepository presenceRepository,
            ITerminalService terminalService,
            IAreaZoneRepository areaZoneRepository
            )
        {
            // Only mapper and areaZoneRepository raise ArgumentNullException; the other four null
            // checks raise plain ArgumentException, so a caller that catches by exception type
            // must allow for both.
            if (mapper == null) throw new ArgumentNullException(nameof(mapper));
            if (idCardRepository == null) throw new ArgumentException(nameof(idCardRepository));
            if (idCardStateRepository == null) throw new ArgumentException(nameof(idCardStateRepository));
            if (presenceRepository == null) throw new ArgumentException(nameof(presenceRepository));
            if (terminalService == null) throw new ArgumentException(nameof(terminalService));
            if (areaZoneRepository == null) throw new ArgumentNullException(nameof(areaZoneRepository));

            _Mapper = mapper;
            _IdCardRepository = idCardRepository;
            _IdCardStateRepository = idCardStateRepository;
            _PresenceRepository = presenceRepository;
            _TerminalService = terminalService;
            _AreaZoneRepository = areaZoneRepository;
        }

        /// <summary>
        /// Returns only the cards of the group that are usable right now: not disabled, and with
        /// the current local time inside the validity range. Both ends of that range count as
        /// valid.
        /// </summary>
        public IdCardModel[] GetAllValidForTerminalGroup(TSTGroup terminalGroup)
        {
            IdCardModel[] idCardModels = GetAllForTerminalGroup(terminalGroup);

            // The clock is read once, so every card in the group is judged against the same
            // instant rather than a time that moves during the filter.
            DateTime currentDateTime = DateTime.Now;

            // ValidFromDate must be earlier than or equal to now, and only a ValidToDate strictly
            // before now excludes a card. A card whose ValidToDate equals the captured time
            // therefore still passes.
            idCardModels = idCardModels.Where(c => !c.Disabled && DateTime.Compare(c.ValidFromDate, currentDateTime) <= 0 && !(DateTime.Compare(currentDateTime, c.ValidToDate) > 0)).ToArray();

            TSEnvironment.DbLogger.LogEvent(
               TSLogCategories.Debug | TSLogCategories.Businesslayer,
               TSEnvironment.ResMgr.GetString("sDebug"),
               $"{idCardModels.Length} gültige IdCards für Terminalgruppe '{terminalGroup}'"
               );

            return idCardModels;
        }

        /// <summary>
        /// Looks up the state row for one terminal and card, creating and storing it first when
        /// none exists, so callers always get a row back unless the mapping yields null.
        /// </summary>
        public IdCardStateModel GetIdCardState(int deviceId, string cardCode)
        {
            // Whitespace-only codes are rejected as well, and they are reported with
            // ArgumentNullException too.
            if (String.IsNullOrWhiteSpace(cardCode)) throw new ArgumentNullException(nameof(cardCode));

            IdCardStateEntry idCardStateEntry = _IdCardStateRepository.Get(deviceId, cardCode);

            if (idCardStateEntry == null)
            {
                // A new row starts with the same fixed early LastTSUpdateInLastSetting that
                // AddIdCardStatesForAllTerminals uses, so rows created on either path start out
                // alike.
                idCardStateEntry = new IdCardStateEntry()
                {
                    RefDeviceId = deviceId
                  ,
                    RefIdCardCode = cardCode
                  ,
                    LastTSUpdateInLastSetting = new DateTime(2000, 1, 1)
                };

                // The value that Add returns replaces the local object, so the model reflects
                // whatever the repository stored, for example generated keys.
                idCardStateEntry = _IdCardStateRepository.Add(idCardStateEntry);
            }

            IdCardStateModel idCardStateModel = IdCardStateEntryToIdcardStateModel(idCardStateEntry);

            // The error is logged only when mapping yields null. A missing row never reaches this
            // branch because it was just created.
            if(idCardStateModel == null)
            {
                TSEnvironment.DbLogger.LogEvent(
                    TSLogCategories.Error | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sError"),
                    $"CardCode '{cardCode}' IdCardSetState nicht gefunden.",
                    deviceId
                    );
            }
            else
            {
                TSEnvironment.DbLogger.LogEvent(
                    TSLogCategories.Debug | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    $"CardCode='{idCardStateModel.RefIdCardCode}' LastSendTime='{idCardStateModel.LastSendTime}' ValidityNow='{idCardStateModel.ValidityNow}' ToSendNow='{idCardStateModel.ToSendNow}' UpdateEffectMode='{idCardStateModel.UpdateEffectMode}'",
                    deviceId
                    );
            }


            return idCardStateModel;

        }

        /// <summary>
        /// Writes a changed state row through the repository and returns a model mapped from the
        /// entry that Edit returns, not the caller's instance. The log line therefore shows the
        /// stored values.
        /// </summary>
        public IdCardStateModel EditIdCardState(IdCardStateModel editIdCardStateModel)
        {
            if (editIdCardStateModel == null) throw new ArgumentNullException(nameof(editIdCardStateModel));

            IdCardStateEntry idCardStateEntry = IdCardStateModelToIdCardStateEntry(editIdCardStateModel);

            idCardStateEntry = _IdCardStateRepository.Edit(idCardStateEntry);

            editIdCardStateModel = IdCardStateEntryToIdcardStateModel(idCardStateEntry);

            TSEnvironment.DbLogger.LogEvent(
                    TSLogCategories.Debug | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    $"CardCode='{editIdCardStateModel.RefIdCardCode}' LastSendTime='{editIdCardStateModel.LastSendTime}' ValidityNow='{editIdCardStateModel.ValidityNow}' ToSendNow='{editIdCardStateModel.ToSendNow}' UpdateEffectMode='{editIdCardStateModel.UpdateEffectMode}'",
                    editIdCardStateModel.RefDeviceId
                    );

            return editIdCardStateModel;

        }

        #region Idcard

        /// <summary>
        /// Maps every entry the repository returns for the group, with no filtering. Validity is
        /// checked only by GetAllValidForTerminalGroup. A null entry would become a null element
        /// because IdCardEntryToIdCardModel passes null through.
        /// </summary>
        private IdCardModel[] GetAllForTerminalGroup(TSTGroup terminalGroup)
        {
            List<IdCardModel> idCardModels = new List<IdCardModel>();

            IdCardEntry[] idCardEntrys = _IdCardRepository.GetAllForTerminalGroup(terminalGroup);

            foreach (IdCardEntry idCardEntry in idCardEntrys)
            {
                IdCardModel idCardModel = IdCardEntryToIdCardModel(idCardEntry);

                idCardModels.Add(idCardModel);
            }

            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"),
                $"{idCardModels.Count} IdCards für Terminalgruppe '{terminalGroup}'"
                );

            return idCardModels.ToArray();
        }

        /// <summary>
        /// Returning null for a null entry is how Get, GetByPin and GetByIdentmedium detect a card
        /// that was not found.
        /// </summary>
        private IdCardModel IdCardEntryToIdCardModel(IdCardEntry idCardEntry)
        {
            if (idCardEntry == null) return null;

            IdCardModel idCardModel = _Mapper.Map<IdCardModel>(idCardEntry);

            return idCardModel;
        }

        /// <summary>
        /// Null-safe like IdCardEntryToIdCardModel, so AddOrEdit, Add and Edit hand the repository
        /// null rather than failing inside the mapper.
        /// </summary>
        private IdCardEntry IdCardModelToIdCardEntry(IdCardModel idCardModel)
        {
            if (idCardModel == null) return null;

            IdCardEntry idCardEntry = _Mapper.Map<IdCardEntry>(idCardModel);

            return idCardEntry;
        }
        #endregion

        #region IDcardState
        /// <summary>
        /// Unlike the IdCard helpers above, this has no null guard, so a null model goes straight
        /// to the mapper.
        /// </summary>
        private IdCardStateEntry IdCardStateModelToIdCardStateEntry(IdCardStateModel editIdCardStateModel)
        {
            IdCardStateEntry idCardStateEntry = _Mapper.Map<IdCardStateEntry>(editIdCardStateModel);

            return idCardStateEntry;
        }

        /// <summary>
        /// Also has no null guard. GetIdCardState relies on the mapper's result to decide whether
        /// to log an error.
        /// </summary>
        private IdCardStateModel IdCardStateEntryToIdcardStateModel(IdCardStateEntry idCardStatesEntry)
        {
            IdCardStateModel idCardStateModel = _Mapper.Map<IdCardStateModel>(idCardStatesEntry);

            return idCardStateModel;
        }
        #endregion 
        #region Presence

        /// <summary>
        /// Applies one terminal event to the card's presence record. Presence and area zone are
        /// updated in that order on the same model, and each is stored only when its own flag says
        /// it changed. presenceSource overrides the recorded source; when it is left null the
        /// source becomes TSTerminalDataHub.
        /// </summary>
        public void UpdatePresence(TerminalEventModel terminalEventModel, PresenceSourceType? presenceSource = null)
        {
            if (terminalEventModel == null) throw new ArgumentNullException(nameof(terminalEventModel));

            // Events without a card code end here quietly instead of throwing, unlike the helper
            // methods below, which reject a missing code.
            if (String.IsNullOrWhiteSpace(terminalEventModel.CardCode))
            {
                // Kann vorkommen, wenn Aktion im TerminalEventModel steht
                return;
            }

            // GetPresence creates the record when it is missing, so the later Edit or EditAreaZone
            // always has a row to update.
            PresenceModel presenceModel = GetPresence(terminalEventModel.CardCode);

            presenceModel = UpdatePresenceModelFromTerminalEventModel(presenceModel, terminalEventModel, out bool presencesHasChanges, presenceSource);
            presenceModel = UpdateAreazonePresenceModelFromTerminalEventModel(presenceModel, terminalEventModel, out bool areaZoneHasChanges);
            // The entry is mapped once after both updates, so it carries the new presence and
            // area-zone values whichever of the two writes below runs.
            PresenceEntry presenceEntry = _Mapper.Map<PresenceEntry>(presenceModel);
            
            if (presencesHasChanges)
            {
                // The presence record is written before the card states are touched, so it stays
                // stored even if the state update below fails.
                _PresenceRepository.Edit(presenceEntry);

                TSEnvironment.DbLogger.LogEvent(
                    TSLogCategories.Debug | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    $"CardCode='{presenceEntry.CardCode}' PresenceState='{presenceEntry.PresenceState}' LastPresenceChange='{presenceEntry.LastPresenceChange}'"
                    );

                // Any failure while marking the card states is logged and swallowed. The event
                // still counts as processed, and the card's state rows are simply left unmarked.
                try
                {
                    _IdCardStateRepository.UpdateIdCardStatesForAllTerminals(terminalEventModel.CardCode, TSUpdateEffectModes.Presence);
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(
                        TSLogCategories.Exception | TSLogCategories.Businesslayer,
                        TSEnvironment.ResMgr.GetString("sException"),
                        $"UpdatePresence->UpdateIdCardStatesForAllTerminals CardCode='{terminalEventModel.CardCode}': {ex}"
                        );
                }
            }

            if (areaZoneHasChanges)
            {
                // Stored separately from the presence write. An event can change only the area
                // zone, for example when it is an access control event but not a presence event.
                _PresenceRepository.EditAreaZone(presenceEntry);

                TSEnvironment.DbLogger.LogEvent(
                    TSLogCategories.Debug | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    $"CardCode='{presenceEntry.CardCode}' AreaZone='{presenceEntry.RefAreaZoneId}' LastAreaZoneChange='{presenceEntry.LastAreaZoneChange}'"
                    );
            }

        }

        /// <summary>
        /// Returns the presence model for a card, adding a new record first when the repository has
        /// none. Both paths log the area-zone fields that
        /// UpdateAreazonePresenceModelFromTerminalEventModel will compare against.
        /// </summary>
        private PresenceModel GetPresence(string cardCode)
        {
            if (String.IsNullOrWhiteSpace(cardCode)) throw new ArgumentNullException(nameof(cardCode));

            PresenceEntry presenceEntry = _PresenceRepository.Get(cardCode);

            if (presenceEntry == null)
            {
                // The stored entry that Add returns is mapped, not the local new object, so
                // repository defaults such as the change timestamps come back with it.
                presenceEntry = _PresenceRepository.Add(CreateNewPresenceEntry(cardCode));

                TSEnvironment.DbLogger.LogEvent(
                    TSLogCategories.Debug | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    $"CardCode '{cardCode}' Presence-Datensatz nicht gefunden. Neu anlegen."
                    );
            }

            PresenceModel presenceModel = _Mapper.Map<PresenceModel>(presenceEntry);

            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"),
                $"CardCode='{presenceModel.CardCode}' LastAreaZoneChange='{presenceModel.LastAreaZoneChange}' AreaZone='{presenceModel.RefAreaZoneId}'"
                );

            return presenceModel;
        }

        /// <summary>
        /// A new record carries only the card code and a source type of 0. Every other field keeps
        /// its type default until an event updates it.
        /// </summary>
        private PresenceEntry CreateNewPresenceEntry(string cardCode)
        {
            if (String.IsNullOrWhiteSpace(cardCode)) throw new ArgumentNullException("Presence: cardCode");

            return new PresenceEntry()
            {
                CardCode = cardCode
               ,
                PresenceSourceType = 0
            };

        }
        #endregion

        #region cardmethods
        /// <summary>
        /// Looks a card up by card code. noWarning suppresses the not-found log entry;
        /// ProcessIdCard sets it because a missing card is expected there.
        /// </summary>
        public IdCardModel Get(string cardcode, bool noWarning = false)
        {
            if (String.IsNullOrWhiteSpace(cardcode)) throw new ArgumentNullException(nameof(cardcode));

            IdCardEntry idCardEntry = _IdCardRepository.Get(cardcode);

            IdCardModel idCardModel = IdCardEntryToIdCardModel(idCardEntry);

            if ((idCardModel == null) && (!noWarning))
            {
                TSEnvironment.DbLogger.LogEvent(
                    TSLogCategories.Message | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sNotFound"),
                    "Cardcode " + cardcode + " not found in IdCards"
                    );
            }

            return idCardModel;
        }

        /// <summary>
        /// Same as Get but keyed by PIN. The miss is logged as an Error, and the message leaves out
        /// the PIN value itself.
        /// </summary>
        public IdCardModel GetByPin(string pin, bool noWarning = false)
        {
            if (String.IsNullOrWhiteSpace(pin)) throw new ArgumentNullException(nameof(pin));

            IdCardEntry idCardEntry = _IdCardRepository.GetByPin(pin);

            IdCardModel idCardModel = IdCardEntryToIdCardModel(idCardEntry);

            if ((idCardModel == null) && (!noWarning))
            {
                TSEnvironment.DbLogger.LogEvent(
                    TSLogCategories.Error | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sError"),
                    "Pin not found"
                    );
            }

            return idCardModel;
        }

        /// <summary>
        /// Accepts either a card code or a PIN. The card code lookup runs first, so a value that
        /// matches a card code returns that card even if it is also another card's PIN.
        /// </summary>
        public IdCardModel GetByIdentmedium(string identmediumKey, bool noWarning = false)
        {
            if (String.IsNullOrWhiteSpace(identmediumKey)) throw new ArgumentNullException(nameof(identmediumKey));

            IdCardEntry idCardEntry = _IdCardRepository.Get(identmediumKey);     //identmediumkey == cardcode

            // The PIN lookup runs only when the card code lookup found nothing.
            if (idCardEntry == null)
                idCardEntry = _IdCardRepository.GetByPin(identmediumKey);  // identmediumkey == pin

            IdCardModel idCardModel = IdCardEntryToIdCardModel(idCardEntry);

            if ((idCardModel == null) && (!noWarning))
            {
                TSEnvironment.DbLogger.LogEvent(
                    TSLogCategories.Message | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sNotFound"),
                    "IdentmediumKey " + identmediumKey + " not found"
                    );
            }

            return idCardModel;
        }

        /// <summary>
        /// Adds the card when no record exists for its CardCode, otherwise edits it, and returns a
        /// model mapped from the entry the repository returns. Unlike ProcessIdCard, it neither
        /// creates terminal state rows nor marks card states.
        /// </summary>
        public IdCardModel AddOrEdit(IdCardModel editIdCardModel)
        {
            if (editIdCardModel == null) throw new ArgumentNullException("editIdCardModel null");

            // The entry is mapped before the existence check, so the same entry object goes to
            // either Add or Edit.
            IdCardEntry idCardEntry = IdCardModelToIdCardEntry(editIdCardModel);

            if (_IdCardRepository.Get(editIdCardModel.CardCode) == null)   //Add
            {
                idCardEntry = _IdCardRepository.Add(idCardEntry);
            }
            else
            {
                idCardEntry = _IdCardRepository.Edit(idCardEntry);
            }

            editIdCardModel = IdCardEntryToIdCardModel(idCardEntry);

            return editIdCardModel;
        }

        /// <summary>
        /// The return value of Add is ignored; the card is read back by CardCode instead. The
        /// result is what is actually stored, or null with a not-found log entry if the read fails.
        /// </summary>
        public IdCardModel Add(IdCardModel idCardModel)
        {
            if (idCardModel == null) throw new ArgumentNullException("idCardModel null");

            IdCardEntry idCardEntry = IdCardModelToIdCardEntry(idCardModel);

            _IdCardRepository.Add(idCardEntry);

            return Get(idCardModel.CardCode);
        }

        /// <summary>
        /// Re-reads the card after the edit in the same way as Add, so the returned model reflects
        /// the stored record rather than the input.
        /// </summary>
        public IdCardModel Edit(IdCardModel editIdCardModel)
        {
            if (editIdCardModel == null) throw new ArgumentNullException("editIdCardModel null");

            IdCardEntry idCardEntry = IdCardModelToIdCardEntry(editIdCardModel);

            _IdCardRepository.Edit(idCardEntry);

            return Get(editIdCardModel.CardCode);
        }

        /// <summary>
        /// Adds or updates a card, then tells the state repository for all terminals what kind of
        /// change happened. A new card always counts as a Validity change. For an existing card the
        /// mode comes from CompareIdCard and may be None when no field with an effect mode changed.
        /// That mode is still passed on.
        /// </summary>
        public IdCardModel ProcessIdCard(IdCardModel idCardModel)
        {
            if (idCardModel == null) throw new ArgumentNullException("idCardModel null");

            if (String.IsNullOrWhiteSpace(idCardModel.CardCode)) throw new ArgumentNullException("idCardModel.CardCode null");

            TSUpdateEffectModes updateEffectMode = TSUpdateEffectModes.None;

            IdCardModel newIdCardModel = null;

            // noWarning keeps an expected miss for a new card out of the log.
            IdCardModel oldIdCardEntry = Get(idCardModel.CardCode, noWarning: true);

            if (oldIdCardEntry == null)
            {
                updateEffectMode = TSUpdateEffectModes.Validity;

                newIdCardModel = Add(idCardModel);

                // If the card cannot be read back after adding it, the method returns null before
                // creating any state rows or marking any states.
                if (newIdCardModel == null)
                {
                    return newIdCardModel;
                }
                 
                // State rows must exist before UpdateIdCardStatesForAllTerminals runs below, so
                // the new card has a row on every terminal for that call to mark.
                AddIdCardStatesForAllTerminals(idCardModel);

                TSEnvironment.DbLogger.LogEvent(
                       TSLogCategories.Debug | TSLogCategories.Businesslayer,
                       TSEnvironment.ResMgr.GetString("sDebug"),
                       "Neue IdCard " + idCardModel.CardCode + " hinzugefügt."
                       );
            }
            else
            {
                // oldIdCardEntry is the model loaded before the edit, so the comparison sees the
                // stored values against the incoming ones.
                updateEffectMode = CompareIdCard(oldIdCardEntry, idCardModel);

                newIdCardModel = Edit(idCardModel);

                TSEnvironment.DbLogger.LogEvent(
                       TSLogCategories.Debug | TSLogCategories.Businesslayer,
                       TSEnvironment.ResMgr.GetString("sDebug"),
                       "IdCard " + idCardModel.CardCode + " aktualisiert."
                       );
            }

            // Unlike the same call in UpdatePresence, exceptions here are not caught and reach the
            // caller after the card has already been stored.
            _IdCardStateRepository.UpdateIdCardStatesForAllTerminals(idCardModel.CardCode, updateEffectMode);

            return newIdCardModel;

        }

        /// <summary>
        /// Maps every card the repository returns for the person token, in repository order, and
        /// logs the count. An empty array comes back when there are none.
        /// </summary>
        public IdCardModel[] GetAllForPersonToken(string personToken)
        {
            if (String.IsNullOrWhiteSpace(personToken)) throw new ArgumentNullException("personToken null");

            List<IdCardModel> idCardModels = new List<IdCardModel>();

            IdCardEntry[] idCardEntries = _IdCardRepository.GetAllForPersonToken(personToken);

            foreach (var idCardEntry in idCardEntries)
            {
                IdCardModel idCardModel = IdCardEntryToIdCardModel(idCardEntry);

                idCardModels.Add(idCardModel);
            }

            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"),
                $"{idCardModels.Count} IdCards für PersonToken '{personToken}'"
                );
                
            return idCardModels.ToArray();
        }

        /// <summary>
        /// Builds an unsaved model with a wide validity range and every permission flag set to true
        /// except PermGpsTracking. Nothing is written to the repository, and CardCode is left for
        /// the caller to set.
        /// </summary>
        public IdCardModel CreateDefaultIdCardModel()
        {
            IdCardModel idCardModel = new IdCardModel()
            {
                Disabled = false
                ,
                EnabledTGroups = TSTGroupList.TGroup_1_to_16
                ,
                ValidFromDate = new DateTime(2000, 1, 1)
                ,
                ValidToDate = new DateTime(2099, 12, 31, 23, 59, 59)
                ,
                PermKeyInfo = true
                ,
                PermKeyOfficial = true
                ,
                PermKeySel = true
                ,
                PermProject = true
                ,
                PermExtended = true
                ,
                PermBookManual = true
                ,
                PermGpsTracking = false
            };

            return idCardModel;

        }
        #endregion

        #region IdCardState
        /// <summary>
        /// Creates a state row for the card on each terminal that lacks one and leaves existing
        /// rows untouched. With three terminals of which one already has a row, two rows are added.
        /// Terminals added later get their row lazily through GetIdCardState.
        /// </summary>
        private void AddIdCardStatesForAllTerminals(IdCardModel idCardModel)
        {
            TerminalModel[] terminalsModels = _TerminalService.GetAll();

            foreach (TerminalModel terminalModel in terminalsModels)
            {
                IdCardStateEntry idCardStateEntry = _IdCardStateRepository.Get(terminalModel.DeviceId, idCardModel.CardCode);

                if (idCardStateEntry == null)
                {
                    idCardStateEntry = new IdCardStateEntry()
                    {
                        RefDeviceId = terminalModel.DeviceId
                    , RefIdCardCode = idCardModel.CardCode
                    , LastTSUpdateInLastSetting = new DateTime(2000, 1, 1)
                    };

                    _IdCardStateRepository.Add(idCardStateEntry);
                }
            }
        }

        /// <summary>
        /// Combines the update effect modes of all changed fields with bitwise OR. Changed fields
        /// with no definition, or whose definition has mode None, add nothing. For example, two
        /// changed fields defined with Validity and another mode X give Validity | X, and a change
        /// only to an undefined field gives None.
        /// </summary>
        private TSUpdateEffectModes CompareIdCard(IdCardModel oldIdCardModel, IdCardModel newIdCardModel)
        {
            TSUpdateEffectModes result = TSUpdateEffectModes.None;

            List<PropertyCompareResultModel> compareResultModels = PropertyCompareHelper.Compare(oldIdCardModel, newIdCardModel);

            if (compareResultModels.Count > 0)
            {
                // Field definitions are loaded only when at least one property differs.
                List<FieldDefinitionModel> fieldDefinitionModels = FieldDefinitions.GetIdCardFieldDefinition();

                foreach (var compareResultModel in compareResultModels)
                {
                    // Matching is by exact property name. If more than one definition has the same
                    // name, only the first one counts.
                    FieldDefinitionModel fieldDefinitionModel = fieldDefinitionModels.Where(fd => fd.FieldName == compareResultModel.Name).FirstOrDefault();

                    if ((fieldDefinitionModel != null) && (fieldDefinitionModel.UpdateEffectMode != TSUpdateEffectModes.None))
                    {
                        result = result | fieldDefinitionModel.UpdateEffectMode;

                        TSEnvironment.DbLogger.LogEvent(
                            TSLogCategories.Development | TSLogCategories.Businesslayer,
                            TSEnvironment.ResMgr.GetString("sDebug"),
                            $"FieldName {compareResultModel.Name}: OldValue {compareResultModel.OldValue} NewValue {compareResultModel.NewValue}"
                            );
                    }
                }
            }

            TSEnvironment.DbLogger.LogEvent(
                   TSLogCategories.Debug | TSLogCategories.Businesslayer,
                   TSEnvironment.ResMgr.GetString("sDebug"),
                   $"TSUpdateEffectMode {result} Cardcode {newIdCardModel.CardCode}"
                   );

            return result;
        }


        /// <summary>
        /// Delegates the reset to the repository and returns the count it reports, logging it
        /// against the device id.
        /// </summary>
        public int ResetAllIdCardStatesForTerminal(int devicedId)
        {
            int resetCount = _IdCardStateRepository.ResetAllIdCardStatesForTerminal(devicedId);

            TSEnvironment.DbLogger.LogEvent(
                   TSLogCategories.Debug | TSLogCategories.Businesslayer,
                   TSEnvironment.ResMgr.GetString("sDebug"),
                   $"{resetCount} IdCardStates zurückgesetzt",
                   devicedId
                   );

            return resetCount;
        }
        #endregion

        /// <summary>
        /// Updates the presence part of the model from a presence-type event. It changes the model
        /// only when the event time is strictly later than LastPresenceChange, so repeated and
        /// out-of-order older events are ignored. hasChanges tells UpdatePresence whether to store
        /// the record.
        /// </summary>
        private PresenceModel UpdatePresenceModelFromTerminalEventModel(
             PresenceModel presenceModel
            ,TerminalEventModel terminalEventModel
            ,out bool hasChanges
            , PresenceSourceType? presenceSource = null
        )
        {
            if (presenceModel == null) throw new ArgumentNullException(nameof(presenceModel));
            if (terminalEventModel == null) throw new ArgumentNullException(nameof(terminalEventModel));
            if (String.IsNullOrWhiteSpace(terminalEventModel.CardCode)) throw new ArgumentNullException("CardCode");


            hasChanges = false;

            // Events that are not presence events leave the model untouched and report no change.
            if(!PresenceHelper.IsPresence((int)terminalEventModel.TEventType))
            {
                return presenceModel;
            }

            // Equal timestamps count as no change. A second event carrying the same time as the
            // last applied one is therefore dropped.
            if (DateTimeOffset.Compare(presenceModel.LastPresenceChange, terminalEventModel.TEventTime) < 0)
            {
                int presences = PresenceHelper.GetPresences();

                // Only the presence bits of the event type are kept; any other flags set on the
                // event, such as AccessControl, are masked out of PresenceState.
                presenceModel.PresenceState = (int)terminalEventModel.TEventType & presences;
                presenceModel.LastPresenceChange = terminalEventModel.TEventTime;
                presenceModel.LastDeviceId = terminalEventModel.RefDeviceId;
                // Without an explicit source, the source is always recorded as TSTerminalDataHub,
                // even if the stored record had a different source before.
                presenceModel.PresenceSourceType = presenceSource??PresenceSourceType.TSTerminalDataHub;
                hasChanges = true;
            }

            TSEnvironment.DbLogger.LogEvent(
                   TSLogCategories.Debug | TSLogCategories.Businesslayer,
                   TSEnvironment.ResMgr.GetString("sDebug"),
                   $"UpdatePresenceModelFromTerminalEventModel CardCode='{terminalEventModel.CardCode}' TEventTime='{terminalEventModel.TEventTime}' LastPresenceChange='{presenceModel.LastPresenceChange}' hasChanges={hasChanges}",
                   terminalEventModel.RefDeviceId
                   );

            return presenceModel;

        }

        /// <summary>
        /// Updates the area-zone part of the model from access control events whose time is
        /// strictly later than LastAreaZoneChange, with the same ordering rule as the presence
        /// update.
        /// </summary>
        private PresenceModel UpdateAreazonePresenceModelFromTerminalEventModel(
            PresenceModel presenceModel
            , TerminalEventModel terminalEventModel
            , out bool hasChanges
        )
        {
            if (presenceModel == null) throw new ArgumentNullException(nameof(presenceModel));
            if (terminalEventModel == null) throw new ArgumentNullException(nameof(terminalEventModel));
            if (String.IsNullOrWhiteSpace(terminalEventModel.CardCode)) throw new ArgumentNullException("CardCode");

            hasChanges = false;

            // Nur für Zutrittskontrolle
            if (!terminalEventModel.TEventType.HasFlag(TEventTypes.AccessControl))
            {
                return presenceModel;
            }

            // The timestamp is advanced and hasChanges set before the zone lookup. An event
            // without an entrance, or whose entrance has no zone, still gets stored and keeps the
            // previous RefAreaZoneId.
            if (DateTimeOffset.Compare(presenceModel.LastAreaZoneChange, terminalEventModel.TEventTime) < 0)
            {
                presenceModel.LastAreaZoneChange = terminalEventModel.TEventTime;

                hasChanges = true;

                if (terminalEventModel.RefEntranceId != null)
                {
                    // When an entrance belongs to several area zones, the first one the repository
                    // returns is used.
                    AreaZoneEntry areaZoneEntry = _AreaZoneRepository.GetAllForEntrance(terminalEventModel.RefEntranceId.Value).FirstOrDefault();

                    if (areaZoneEntry != null)
                    {
                        presenceModel.RefAreaZoneId = areaZoneEntry.AreaZoneId;

                        TSEnvironment.DbLogger.LogEvent(
                            TSLogCategories.Debug | TSLogCategories.Businesslayer,
                            TSEnvironment.ResMgr.GetString("sDebug"),
                            $"TerminalEventModel: Raumzonenwechsel CardCode = '{presenceModel.CardCode}' Raumzone = '{presenceModel.RefAreaZoneId}'.",
                            terminalEventModel.RefDeviceId
                        );
                    }
                    else
                    {
                        // This is logged under the Error category even though the event is still
                        // counted as a change.
                        TSEnvironment.DbLogger.LogEvent(
                           TSLogCategories.Error | TSLogCategories.Businesslayer,
                           TSEnvironment.ResMgr.GetString("sDebug"),
                           $"TerminalEventModel: Keine Raumzone für RefEntranceId = '{terminalEventModel.RefEntranceId.Value}' gefunden.",
                           terminalEventModel.RefDeviceId
                        );

                    }
                }
                else
                {
                    // Missing entrance ids are only logged at debug level, and the zone stays as
                    // it was.
                    TSEnvironment.DbLogger.LogEvent(
                       TSLogCategories.Debug | TSLogCategories.Businesslayer,
                       TSEnvironment.ResMgr.GetString("sDebug"),
                       $"TerminalEventModel: RefEntranceId fehlt. CardCode = '{presenceModel.CardCode}' LastAreaZoneChange = '{presenceModel.LastAreaZoneChange}'.",
                       terminalEventModel.RefDeviceId
                    );

                }
            }

            return presenceModel;

        }

    }
}
