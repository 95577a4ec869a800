/*
 * Device data for the data-hub terminal, handing booking retrieval and parsing to the terminal
 * adapter and leaving every ID-card, hardware-definition and operating-mode job empty. The two
 * delegating methods turn a job into sub-sets through the adapter and log how many were made. On
 * any exception they log it and return the sub-sets held at that point instead of throwing.
 */
using System;
using System.Collections;
using System.Data;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Interface;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public class RENBETIXDataHubDeviceData : TSDeviceData
    {
        protected ITerminalAdapter _TerminalAdapter;

        public RENBETIXDataHubDeviceData(TSLogger logger, TSEnvironment sysenv, int deviceId, ITerminalAdapter terminalAdapter, TSTerminalProtocols terminalProtocol )
        {
            // Logger, environment and adapter are required and throw ArgumentNullException when
            // null; deviceId and protocol are taken as given.
            deviceID = deviceId;
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            sysEnv = sysenv ?? throw new ArgumentNullException(nameof(sysenv));

            _TerminalAdapter = terminalAdapter ?? throw new ArgumentNullException(nameof(terminalAdapter));

            deviceDataSet = new DataSet();
            DeviceProtocol = terminalProtocol;
            // Read from the device class so both objects carry the same update-effect flags.
            UpdEffectMode = RENBETIXDataHubDevice.GetUpdateEffectMode();
        }

        public override DataSet BuildIDCards(string whereIDCardsClausel)
        {
            // Callers receive null here, not an empty DataSet.
            return null;
        }

        public override ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            return new ArrayList();
        }

        protected override ArrayList getIDCardSubSets(string job, string jobPara, int priority)
        {
            return new ArrayList();
        }

        protected override TSSubSet[] CreateSubSetsSetIdCardsToDevice(string jobPara, int priority)
        {
            // Adapter hilft uns HIER nicht ...
            return new TSSubSet[0];
        }

        protected override TSSubSet[] CreateSubSetsGetOpModeFromDevice(string jobPara, int priority)
        {
            return new TSSubSet[0];
        }

        protected override TSSubSet[] CreateSubSetsGetTEFromDevice(string jobPara, int priority)
        {
            // Starts as an empty array, so a failure before the adapter call returns zero sub-sets
            // instead of null.
            var s = new TSSubSet[0];
            try
            {
                // If jobPara names no recognisable action, Get is used and the substitution is
                // logged at debug level.
                if (!TSEnvironment.TryParseGetTEFromDeviceAction(jobPara, out var action))
                {
                    action = TSGetTEFromDeviceActions.Get;
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sGetTE"), $"GetTEFromDeviceActions nicht gefunden in JobPara = '{jobPara}' Verwende '{action}'", DeviceID, DeviceProtocol.ToString());
                }
                // If the success log below throws, s already holds the adapter's sub-sets and they
                // are still returned.
                s = _TerminalAdapter.CreateSubSetsGetTEFromDevice(action, priority);
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), $"{s.Length} SubSets erzeugt. JobPara = '{jobPara}'", DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception excp)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), $"JobPara = '{jobPara}' {excp}", DeviceID, DeviceProtocol.ToString());
            }
            return s;
        }

        protected override TSSubSet[] CreateSubSetsParseTE(string jobPara, int priority)
        {
            var s = new TSSubSet[0];
            try
            {
                // jobPara is not parsed here; it only appears in the log text.
                s = _TerminalAdapter.CreateSubSetsParseTE(priority);
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), $"{s.Length} SubSets erzeugt. JobPara = '{jobPara}'", DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception excp)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), $"JobPara = '{jobPara}' {excp}", DeviceID, DeviceProtocol.ToString());
            }
            return s;
        }

        public override void SetIdCardsValidityNow(string where)
        {
            
        }
    }
}
