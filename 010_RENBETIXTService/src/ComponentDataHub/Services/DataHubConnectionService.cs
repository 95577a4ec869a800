/*
 * Keeps an in-memory list of DataHub connection models, one per device id, that callers reuse
 * across sends. GetOrCreateConnection first gets an authentication model for the terminal
 * according to its connection type, then either returns the existing entry for that device,
 * creates one through the factory, or replaces the entry when the device's connection type has
 * changed. UpdateConnections prunes entries whose LastAuthenticate is more than five days old, and
 * DeinitConnections empties the list. All methods work on the same list instance, which
 * ActiveConnections also hands out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;

namespace RENBETIX.TService.ComponentDataHub.Services
{
    /// <inheritdoc />
    public class DataHubConnectionService : IDataHubConnectionService
    {
        /// <summary>
        /// Turns an authentication model into a connection model; each new or replacement entry in
        /// the list is built by this factory.
        /// </summary>
        private readonly IDataHubConnectionModelFactoryService _DataHubConnectionFactoryService;
        private readonly ITerminalService _TerminalService;

        /// <inheritdoc />
        public List<DataHubConnectionModel> ActiveConnections => _ActiveConnections;

        /// <summary>
        /// Resource text used as the source label of every log entry written by this class.
        /// </summary>
        private string _LogMessage = string.Empty;
        /// <summary>
        /// ActiveConnections returns this very instance, so callers see every add, remove and clear
        /// made here.
        /// </summary>
        private readonly List<DataHubConnectionModel> _ActiveConnections = new List<DataHubConnectionModel>();

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="dataHubConnectionFactoryService"></param>
        /// <param name="terminalService"></param>
        public DataHubConnectionService(
            IDataHubConnectionModelFactoryService dataHubConnectionFactoryService,
            ITerminalService terminalService)
        {
            _DataHubConnectionFactoryService = dataHubConnectionFactoryService ?? throw new ArgumentNullException(nameof(dataHubConnectionFactoryService));
            _TerminalService = terminalService ?? throw new ArgumentNullException(nameof(terminalService));
            // The label is looked up once, so later log calls don't touch the resource manager.
            _LogMessage = TSEnvironment.ResMgr.GetString("sDataHubConnectionService");
        }

        /// <inheritdoc />
        public void InitConnections( )
        {
            // Only logs; connections are created lazily by GetOrCreateConnection, not here.
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Message | global::TService.TSLogCategories.Businesslayer, _LogMessage, "InitConnections started");
        }

        /// <inheritdoc />
        public void DeinitConnections( )
        {
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"DeinitConnections Close all _ActiveConnections ...");
            try
            {
                // Only drops the models from the list; no per-connection teardown is called.
                _ActiveConnections.Clear();
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Message | global::TService.TSLogCategories.Businesslayer, _LogMessage, "DeinitConnections stopped");
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(DeinitConnections)}: {ex}");
            }
        }

        /// <inheritdoc />
        public void UpdateConnections( )
        {
            try
            {
                // Exceptions from pruning are logged, not rethrown, so a periodic caller keeps
                // running.
                DeleteOldConnections();
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"{nameof(UpdateConnections)}: {ex}");
            }
        }

        /// <inheritdoc />
        public DataHubConnectionModel GetOrCreateConnection( TerminalModel terminalModel )
        {
            if (terminalModel is null)
            {
                throw new ArgumentNullException(nameof(terminalModel));
            }

            // The authentication is resolved before the list lookup, so a Cloudtime terminal
            // without a current identity-management registration throws even when a connection for
            // its device already exists.
            TerminalAuthenticationModel terminalAuthenticationModelResponse;
            // Check, ob für das Terminal die IdentityService-Verbindung genutzt werden soll
            if (terminalModel.ConnectionType == global::TService.TSTerminalConnectionTypes.Cloudtime)
            {
                // Cloudtime terminals use the authentication currently stored for their DeviceId;
                // null means the device isn't registered and is treated as an error.
                terminalAuthenticationModelResponse = _TerminalService.GetActualTerminalAuthentication(terminalModel.DeviceId);
                if (terminalAuthenticationModelResponse == null)
                {
                    throw new Exception("Terminaldatensatz nicht am IdentityManagement registriert. Bitte registrieren oder Verbindungstyp pruefen");
                }
            }
            else if (terminalModel.ConnectionType == global::TService.TSTerminalConnectionTypes.TService)
            {
                // Bei einer Verbindung über den TService eine "gefakte" TerminalModel aufbauen...
                terminalAuthenticationModelResponse = _TerminalService.CreateDataHubTSTerminalAuthentication(terminalModel);
            }
            else
            {
                // Any connection type other than Cloudtime or TService is rejected before the list
                // is touched.
                throw new Exception("Nicht unterstützter TerminalConnectionType.");
            }

            // Mehrere schon aktive Verbindungen pruefen
            var dataHubConnectionModel = _ActiveConnections.FirstOrDefault(c => terminalModel.DeviceId == c.DeviceId);
            // The lookup takes the first entry with a matching DeviceId; with no entries yet, or
            // none for this device, a new connection is built and stored.
            if (dataHubConnectionModel is null) //noch keine _ActiveConnections oder dieses device ist noch nicht verbunden
            {
                var dataHubConnectionModelNew = _DataHubConnectionFactoryService.Create(terminalAuthenticationModelResponse);
                return AddConnection(dataHubConnectionModelNew);
            }

            // Same device and same connection type: the stored model is reused, and the freshly
            // resolved authentication is only used for the log text.
            if (dataHubConnectionModel.IsTerminalConnectionType(terminalModel.ConnectionType))
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                    $"GetOrCreateConnection DeviceId {terminalAuthenticationModelResponse.DeviceId} already exists. Serialnumber {terminalAuthenticationModelResponse.SerialNumber}"
                );
                return dataHubConnectionModel;
            }

            // bisher aktives Device wurde z.B. vom TService auf Cloudtime Verbindung umgestellt -> dann müssen bisher aktive Connections ersetzt werden
            _ActiveConnections.Remove(dataHubConnectionModel);
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Message | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                $@"GetOrCreateConnection DeviceId {terminalAuthenticationModelResponse.DeviceId} removed. 
                                                     ConnectionType has changed. Serialnumber '{terminalAuthenticationModelResponse.SerialNumber}'"
            );
            // The old entry was removed just above, so the list still holds at most one entry for
            // this device after the replacement is added.
            return AddConnection(_DataHubConnectionFactoryService.Create(terminalAuthenticationModelResponse));
        }

        /// <summary>
        /// Appends without a duplicate check; GetOrCreateConnection ensures the device has no entry
        /// before calling.
        /// </summary>
        private DataHubConnectionModel AddConnection( DataHubConnectionModel dataHubConnectionModel )
        {
            if (dataHubConnectionModel is null)
            {
                throw new ArgumentNullException(nameof(dataHubConnectionModel));
            }
            _ActiveConnections.Add(dataHubConnectionModel);
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Message | global::TService.TSLogCategories.Businesslayer, _LogMessage,
                $"AddConnection added DeviceId {dataHubConnectionModel.DeviceId} Serialnumber '{dataHubConnectionModel.SerialNumber}'");
            return dataHubConnectionModel;
        }

        private void DeleteOldConnections( )
        {
            // Cutoff is five days before local now: with now at 10th 12:00 the cutoff is 5th
            // 12:00.
            var deleteDateTime = DateTimeOffset.Now.AddDays(-5);
            // Strict comparison: LastAuthenticate 5th 11:59 is removed, 5th 12:00 is kept; the
            // returned count goes to the log.
            var removedConnections = _ActiveConnections.RemoveAll(c => c.LastAuthenticate.CompareTo(deleteDateTime) < 0);
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.Businesslayer, _LogMessage, $"DeleteOldConnections {removedConnections} removed");
        }
    }
}
