/*
 * Exports presence records to DataHub as booking events at a fixed interval. Init sets the
 * interval (zero or less disables sending, values under 30 seconds are raised to 30), and Deinit
 * disables sending again. SendToDataHub is meant to be called repeatedly with the current
 * connections; it runs at most once per interval and groups the connections by mandant token. For
 * each mandant it reads the stored PresenceStateDataHub entry, loads presence entries using that
 * entry's MaxLastPresenceChange, maps them to BuchungModels with an id card lookup, and sends them
 * through the first connection of the group that succeeds. Only after a successful send is the
 * mandant's stored timestamp moved forward to the time taken before loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using RENBETIX.Extensions.ZW.Abstracts.Models;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Helpers;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using RENBETIX.TService.PersistenceLayer.Interface;
using DataHub.Service.NSwag;

namespace RENBETIX.TService.ComponentDataHub.Services
{
    /// <inheritdoc />
    public class DataHubSyncPresenceService : IDataHubSyncPresenceService
    {
        //TService_hostname
        public static readonly string IdentityTokenFromTServicePrefix = "TService_";
        /// <summary>
        /// Used as the host-name part of the identity token when the DNS lookup throws.
        /// </summary>
        private static readonly string _unknownHostname = "unknown";

        private readonly IPresenceRepository _PresenceRepository;
        private readonly IDataHubService _DataHubService;
        private readonly IIdCardService _IdCardService;
        private readonly IPresenceStateDataHubRepository _PresenceStateRepository;
        /// <summary>
        /// Reset to MinValue by Init and Deinit, so the first send after Init is never held back by
        /// the interval.
        /// </summary>
        private DateTimeOffset _LastSendPresenceEvents;
        /// <summary>
        /// The initial -1 keeps sending off until Init is called with a positive interval.
        /// </summary>
        private bool IsEnabledSend => _SendLastPresenceIntervallSeconds > 0;
        private readonly string _LogMessage = "DataHubSyncPresenceService";
        private int _SendLastPresenceIntervallSeconds = -1;
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="presenceRepository"></param>
        /// <param name="dataHubService"></param>
        /// <param name="idCardService"></param>
        /// <param name="presenceStateDataHubRepository"></param>
        public DataHubSyncPresenceService(
            IPresenceRepository presenceRepository,
            IDataHubService dataHubService,
            IIdCardService idCardService,
            IPresenceStateDataHubRepository presenceStateDataHubRepository)
        {
            _PresenceRepository = presenceRepository ?? throw new ArgumentNullException(nameof(presenceRepository));
            _DataHubService = dataHubService ?? throw new ArgumentNullException(nameof(dataHubService));
            _IdCardService = idCardService ?? throw new ArgumentNullException(nameof(idCardService));
            _PresenceStateRepository = presenceStateDataHubRepository ?? throw new ArgumentNullException(nameof(presenceStateDataHubRepository));
            // Assigns the same text as the field initializer, via nameof.
            _LogMessage = nameof(DataHubSyncPresenceService);
        }

        /// <inheritdoc />
        public void Init(int sendLastPresenceIntervallSeconds )
        {
            // Non-positive values are stored as they are, which leaves sending disabled; 10
            // becomes 30 below, and 45 is kept.
            if (sendLastPresenceIntervallSeconds <= 0)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Message | global::TService.TSLogCategories.System, _LogMessage,"DataHubSendLastPresence nicht aktiv");
            }
            else if(sendLastPresenceIntervallSeconds < 30)
            {
                sendLastPresenceIntervallSeconds = 30;
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Message | global::TService.TSLogCategories.System, _LogMessage, $"DataHubSendLastPresenceIntervallSeconds erlaubter Minimalwert {sendLastPresenceIntervallSeconds}");
            }
            _SendLastPresenceIntervallSeconds = sendLastPresenceIntervallSeconds;
            // Lets the next SendToDataHub call send right away.
            _LastSendPresenceEvents = DateTimeOffset.MinValue;
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Message | global::TService.TSLogCategories.Businesslayer, _LogMessage, "Init");
        }

        /// <inheritdoc />
        public void Deinit( )
        {
            try
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Message | global::TService.TSLogCategories.Businesslayer, _LogMessage, "Deinit");
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(Deinit)}: {ex}");
            }
            finally
            {
                // In finally, so sending is disabled even if the log call throws.
                _SendLastPresenceIntervallSeconds = -1;
                _LastSendPresenceEvents = DateTimeOffset.MinValue;
            }
        }

        /// <inheritdoc />
        public void SendToDataHub(CancellationToken cancellationToken, DataHubConnectionModel[] dataHubConnections)
        {
            if (dataHubConnections is null)
            {
                throw new ArgumentNullException(nameof(dataHubConnections));
            }
            // Calling before Init, or after Deinit, does nothing apart from the log entry.
            if(!IsEnabledSend)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Development | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendToDataHub)} disabled. _SendLastPresenceIntervallSeconds='{_SendLastPresenceIntervallSeconds}'");
                return;
            }
            try
            {
                // With the last send at 12:00:00 and a 30-second interval, the next send happens
                // only once now is later than 12:00:30.
                var sendNow = _LastSendPresenceEvents.AddSeconds(_SendLastPresenceIntervallSeconds) < DateTimeOffset.Now;
                if(!sendNow)
                {
                    TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Development | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendToDataHub)} SendNow '{sendNow}' {nameof(_LastSendPresenceEvents)} '{_LastSendPresenceEvents}'");
                    return;
                }

                try
                {
                    // An empty array still passes through the inner finally, so the next attempt
                    // waits a full interval.
                    if (dataHubConnections.Length == 0)
                    {
                        return;
                    }

                    // The sender identity is the prefix plus the machine name, for example
                    // "TService_srv01", or "TService_unknown" if the lookup fails.
                    var tokenTService = IdentityTokenFromTServicePrefix + GetHostName();
                    // Grouping loads each mandant's presence data once, however many connections
                    // share that mandant token.
                    var dhGroups = dataHubConnections.GroupBy(dh => dh.MandantToken);
                    foreach (var dhGroup in dhGroups)
                    {
                        var sent = false;
                        var mandantToken = dhGroup.Key;
                        try
                        {
                            // Taken before the presence entries are read; after a successful send
                            // it becomes the mandant's new stored timestamp.
                            var maxPresenceChange = DateTimeOffset.Now;
                            var presenceStateDataHubEntry = _PresenceStateRepository.GetByMandantToken(mandantToken);
                            if (presenceStateDataHubEntry is null)
                            {
                                // A mandant without a state row throws; the catch below logs it
                                // and the loop goes on with the next mandant.
                                throw new ArgumentNullException($"{nameof(presenceStateDataHubEntry)} for MandantToken '{mandantToken}' not found in Tab PresenceStateDataHub");
                            }
                            var dataHubSendEventsDataModels = GetDataHubSendEventsDataModelsFromPresence(presenceStateDataHubEntry);
                            if (dataHubSendEventsDataModels is null || dataHubSendEventsDataModels.Count <= 0)
                            {
                                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                                    $"{nameof(SendToDataHub)} {nameof(GetDataHubSendEventsDataModelsFromPresence)} no events for MandantToken '{mandantToken}'"
                                );
                                // Nothing new for this mandant, so the stored timestamp stays as
                                // it is.
                                continue;// dann mit dem nächsten Dataub-Eintrag weitermachen
                            }
                            foreach (var dataHubConnection in dhGroup)
                            {
                                // The events are always labelled as BuchungModel, since presence
                                // entries were mapped to bookings.
                                var dataHubServiceUrl = _DataHubService.SendEventsToDataHub(cancellationToken, dataHubSendEventsDataModels, typeof(BuchungModel), dataHubConnection, tokenTService);
                                if (!string.IsNullOrWhiteSpace(dataHubServiceUrl))
                                {
                                    sent = true;
                                    TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendToDataHub)} {dataHubSendEventsDataModels.Count} sent to '{dataHubServiceUrl}' {nameof(presenceStateDataHubEntry.MandantToken)} '{mandantToken}'");
                                    // One successful connection is enough; the group's remaining
                                    // connections are not used.
                                    break;
                                }
                            }
                            // When no connection succeeded the stored timestamp isn't moved, so
                            // the same records are tried again on the next run.
                            if (!sent)// für diesen MandantToken konnte nichts via Dataub verschickt werden
                            {
                                continue;
                            }
                            // letzten erfolgreich versendetn PresenceDataTimestamp zurückschreiben
                            presenceStateDataHubEntry.MaxLastPresenceChange = maxPresenceChange;
                            // Writes the new MaxLastPresenceChange back through the repository.
                            _PresenceStateRepository.Edit(presenceStateDataHubEntry);
                        }
                        catch (Exception ex)
                        {
                            // One mandant's failure is logged and doesn't stop the other groups.
                            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendToDataHub)} MandantToken '{mandantToken}': {ex}");
                        }
                    }
                }
                finally
                {
                    // Set even after failures, so failing mandants are retried after the interval
                    // rather than on every call.
                    _LastSendPresenceEvents = DateTimeOffset.Now;
                }
            }
            catch (Exception ex)
            {
                // Any other exception is logged and not rethrown, so the periodic caller keeps
                // running.
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(SendToDataHub)}: {ex}");
            }
        }

        private List<DataHubSendEventsDataModel> GetDataHubSendEventsDataModelsFromPresence(PresenceStateDataHubEntry presenceStateDataHubEntry)
        {
            if (presenceStateDataHubEntry is null)
            {
                throw new ArgumentNullException(nameof(presenceStateDataHubEntry));
            }
            var result = new List<DataHubSendEventsDataModel>();
            var maxPresenceDataTimestamp = presenceStateDataHubEntry.MaxLastPresenceChange;

            // The stored MaxLastPresenceChange is passed to the repository together with the fixed
            // first argument.
            var presenceEntries = _PresenceRepository.GetAll(2, maxPresenceDataTimestamp);
            if (presenceEntries is null || presenceEntries.Length == 0)
            {
                // Each empty case returns an empty list rather than null; the caller treats both
                // the same way.
                return result;
            }

            var buchungModels = CreateBuchungModelsFromPresence(presenceEntries);
            if (buchungModels is null || buchungModels.Length == 0)
            {
                return result;
            }

            var dataHubSendEventsDataModels = _DataHubService.CreateDataHubSendEventsDataModels(buchungModels);
            if (dataHubSendEventsDataModels is null || dataHubSendEventsDataModels.Count <= 0)
            {
                return result;
            }

            return dataHubSendEventsDataModels;
        }

        private BuchungModel[] CreateBuchungModelsFromPresence(PresenceEntry[] presenceEntries)
        {
            if (presenceEntries is null)
            {
                throw new ArgumentNullException(nameof(presenceEntries));
            }

            var buchungModel = new List<BuchungModel>();
            foreach (var presenceEntry in presenceEntries)
            {
                try
                {
                    // The id card is looked up by the entry's card code, with false passed as the
                    // second argument.
                    var idCardModel = _IdCardService.Get(presenceEntry.CardCode, false);
                    var buchungModelFromPresence = BuchungModelMappingHelper.MapPresenceToBuchungModel(presenceEntry, idCardModel);
                    // Entries that the mapper turns into null are skipped without a log entry.
                    if (buchungModelFromPresence is null)
                    {
                        continue;
                    }

                    buchungModel.Add(buchungModelFromPresence);
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(CreateBuchungModelsFromPresence)} {nameof(presenceEntry.CardCode)} '{presenceEntry.CardCode}': {ex}");
                    // Rethrown, so a single bad entry aborts the whole batch for this mandant;
                    // SendToDataHub then logs it and leaves the stored timestamp unchanged.
                    throw;
                }
            }
            return buchungModel.ToArray();
        }

        private string GetHostName( )
        {
            try
            {
                // The host name only forms part of the identity token, so a failed lookup falls
                // back to "unknown" instead of aborting the send.
                return Dns.GetHostName();
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(GetHostName)}: {ex}");
                return _unknownHostname;
            }
        }
    }
}
