/*
 * Drives three data hub services from one background loop. About once a second, each pass
 * refreshes the connections when a refresh is due, sends legacy terminal events, and sends
 * presence changes to the currently active connections. Start initialises the three services with
 * their intervals before it launches the loop. Stop cancels the loop and waits for it before
 * deinitialising, so no send runs against deinitialised services. An exception in one pass is
 * logged and the loop goes on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces;

namespace TS.DataHubAdapter.Services
{
    /// <summary>
    /// Klasse zum Absenden von Daten an den DataHub
    /// </summary>
    public class DataHubConnectorService : IDataHubConnectorService
    {
        /// <summary>
        /// All three services are injected, and the constructor rejects null for each one.
        /// </summary>
        private readonly IDataHubConnectionService _DataHubConnectionService;
        private readonly IDataHubConnectionLegacyService _DataHubConnectionLegacyService;
        private readonly IDataHubSyncPresenceService _DataHubSyncPresenceService;

        /// <summary>
        /// Task für Background-Synchronisation
        /// </summary>
        private Task _BackgroundTask;

        /// <summary>
        /// Cancel-Token für den Background-Synchronisations-Task
        /// </summary>
        private CancellationTokenSource _BackgroundTaskCancel;

        /// <summary>
        /// Service läuft?
        /// </summary>
        private bool _IsRunning;

        /// <summary>
        /// Zeit für UpdateConnections
        /// </summary>
        private DateTimeOffset _LastUpdateConnections;

        /// <summary>
        /// Connections aktualisieren in Sekunden 
        /// </summary>
        private readonly int _UpdateConnectionsIntervallSeconds = 300; // 5 min

        #region Konstruktor

        /// <summary>
        /// Konstruktor
        /// </summary>
        public DataHubConnectorService(
            IDataHubConnectionService dataHubConnectionService,
            IDataHubConnectionLegacyService dataHubConnectionLegacyService,
            IDataHubSyncPresenceService dataHubSyncPresenceService
            )
        {
            this._DataHubConnectionService = dataHubConnectionService ?? throw new ArgumentNullException(nameof(dataHubConnectionService));
            this._DataHubConnectionLegacyService = dataHubConnectionLegacyService ?? throw new ArgumentNullException(nameof(dataHubConnectionLegacyService));
            this._DataHubSyncPresenceService = dataHubSyncPresenceService ?? throw new ArgumentNullException(nameof(dataHubSyncPresenceService));

            TSEnvironment.DbLogger.LogEvent(TService.TSLogCategories.Development | TService.TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDataHubConnector"), "Constructor");
        }
        #endregion

        /// <summary>
        /// Startet den Service
        /// </summary>
        /// <param name="sendTerminaleventIntervallSeconds">Intervall für Abgleich DataHub (legacy) in Sekunden</param>
        /// <param name="sendLastPresenceIntervallSeconds">Intervall zum Senden LastPresenceChanges in Sekunden</param>
        public void Start(int sendTerminaleventIntervallSeconds, int sendLastPresenceIntervallSeconds)
        {
            // A second Start without a Stop throws; if an Init call throws, no task is started and
            // the service stays not running.
            if (this._IsRunning)
            {
                throw new InvalidOperationException("already running");
            }

            // MinValue puts the next due time in the past, so the first loop pass refreshes
            // connections at once.
            this._LastUpdateConnections = DateTimeOffset.MinValue;

            // The services are initialised before the loop starts, so the first pass never runs
            // against uninitialised services.
            this._DataHubConnectionService.InitConnections();
            this._DataHubConnectionLegacyService.InitConnections(sendTerminaleventIntervallSeconds);
            this._DataHubSyncPresenceService.Init(sendLastPresenceIntervallSeconds);

            StartBackgroundTask();

            this._IsRunning = true;

            TSEnvironment.DbLogger.LogEvent(TService.TSLogCategories.Message | TService.TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDataHubConnector"), "gestartet");
        }

        /// <summary>
        /// Beendet den Service
        /// </summary>
        public void Stop()
        {
            // Stop also works when Start never ran: StopBackgroundTask returns early and the
            // services are still deinitialised.
            try
            {
                StopBackgroundTask();
            }
            finally
            {
                this._DataHubConnectionLegacyService.DeinitConnections();
                this._DataHubConnectionService.DeinitConnections();
                this._DataHubSyncPresenceService.Deinit();

                this._LastUpdateConnections = DateTimeOffset.MinValue;
                this._IsRunning = false;
            }

            TSEnvironment.DbLogger.LogEvent(TService.TSLogCategories.Message | TService.TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDataHubConnector"), "beendet");
        }

        /// <summary>
        /// Startet den Background-Task
        /// </summary>
        /// <returns></returns>
        private void StartBackgroundTask()
        {
            // The lambda captures the local source, so the loop keeps checking this source even
            // after the field is cleared.
            var cancelTokenSource = new CancellationTokenSource();
            this._BackgroundTaskCancel = cancelTokenSource;
            this._BackgroundTask = Task.Run(() =>
            {
                Thread.CurrentThread.Name = "DataHubConnectorService";

                // Cancellation is checked only between passes, so Stop waits for the current pass
                // and its sleep to end.
                while (!cancelTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        UpdateDataHubConnections();
                        // The token lets a running send end early once Stop cancels.
                        this._DataHubConnectionLegacyService.Send(cancelTokenSource.Token);
                        // ToArray passes a snapshot of the active connections; when
                        // ActiveConnections is null, null is passed on.
                        this._DataHubSyncPresenceService.SendToDataHub(cancelTokenSource.Token, this._DataHubConnectionService.ActiveConnections?.ToArray());
                    }
                    catch (Exception e)
                    {
                        TSEnvironment.DbLogger.LogEvent(TService.TSLogCategories.Exception | TService.TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDataHubConnector"), $"_BackgroundTask: {e}");
                    }
                    // The sleep does not watch the token, so stopping can take up to one more
                    // second.
                    Thread.Sleep(1000);
                }
            }
            , cancelTokenSource.Token
            );
        }

        /// <summary>
        /// Beendet den BackgroundTask und die CancelTokenSource
        /// </summary>
        private void StopBackgroundTask()
        {
            // With no source or no task there is nothing to cancel, for example when Start never
            // ran.
            if (_BackgroundTaskCancel == null) return;
            if (_BackgroundTask == null) return;
            try
            {
                _BackgroundTaskCancel.Cancel();
                // Blocks until the loop sees the cancellation and finishes its current pass.
                _BackgroundTask.Wait();
            }
            finally
            {
                // The fields are cleared so that a later Start creates a fresh source and task.
                _BackgroundTaskCancel.Dispose();
                _BackgroundTaskCancel = null;
                _BackgroundTask.Dispose();
                _BackgroundTask = null;
            }
        }

        /// <summary>
        /// Aktualisiert die Terminal-Konfigurationen
        /// </summary>
        private void UpdateDataHubConnections()
        {
            // hier darf nix exceptioned!
            try
            {
                // Example: a last update at 10:00:00 makes the next one due at 10:05:00, and every
                // pass before that returns here.
                DateTimeOffset nextUpdate = this._LastUpdateConnections.AddSeconds(this._UpdateConnectionsIntervallSeconds);
                if (DateTimeOffset.Now.CompareTo(nextUpdate) < 0)
                {
                    //Aktualisierung nicht fällig
                    return;
                }

                try
                {
                    this._DataHubConnectionService.UpdateConnections();
                    this._DataHubConnectionLegacyService.UpdateConnections();
                }
                finally
                {
                    // This sits in the finally so that a failed refresh also waits the full 300
                    // seconds instead of retrying on every pass.
                    this._LastUpdateConnections = DateTimeOffset.Now;
                }
            }
            catch (Exception e)
            {
                // The error is logged here so that a failed refresh does not stop the sends in the
                // same pass.
                TSEnvironment.DbLogger.LogEvent(TService.TSLogCategories.Exception | TService.TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDataHubConnector"), $"{nameof(UpdateDataHubConnections)}: {e}");
            }
        }
    }
}
