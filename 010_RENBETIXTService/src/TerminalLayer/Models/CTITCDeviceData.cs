/*
 * Turns job parameter strings into sub-task sets for a device that speaks the TCX protocol, and
 * marks which ID cards are currently valid for that device. Most builders parse the job parameter
 * with a TSEnvironment TryParse helper, pass the parsed action flags and the priority to the
 * injected terminal adapter, and log how many sub-sets were produced. Exceptions are caught and
 * logged, so callers get an empty or partly filled collection instead of an exception. Op-mode and
 * TE requests fall back to default actions when parsing fails. Hardware-definition and ID-card
 * requests produce nothing in that case.
 */
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.BusinessLayer.Service.AppData.Shifts;
using RENBETIX.TService.TerminalLayer.Interface;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public class CTITCDeviceData
        : TSDeviceData
    {
        /// <summary>
        /// Builds every protocol-specific sub-set this class returns. It is set once in the
        /// constructor and is never null afterwards.
        /// </summary>
        private readonly ITerminalAdapter _terminalAdapter;

        #region Constructor
        /// <summary>
        /// Logger, environment and adapter are required and throw ArgumentNullException when null;
        /// deviceId is not validated. DeviceProtocol is fixed to TCX here, and every log entry
        /// below tags itself with it.
        /// </summary>
        public CTITCDeviceData(
            TSLogger logger
            , TSEnvironment sysenv
            , int deviceId
            , ITerminalAdapter terminalAdapter)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            sysEnv = sysenv ?? throw new ArgumentNullException(nameof(sysenv));
            _terminalAdapter = terminalAdapter ?? throw new ArgumentNullException(nameof(terminalAdapter));
            this.deviceID = deviceId;
            deviceDataSet = new DataSet();
            DeviceProtocol = TSTerminalProtocols.TCX;
            // The update effect mode comes from a static on CTITCDevice, so it is the same for
            // every instance built here.
            UpdEffectMode = CTITCDevice.GetUpdateEffectMode();
        }
        #endregion

        public override DataSet BuildIDCards(string whereIDCardsClausel)
        {
            return null;
        }

        /// <summary>
        /// If the job parameter holds no hardware-definition action, an error is logged and the
        /// list stays empty. The debug count is then logged as "0 SubSets erzeugt.". An exception
        /// from parsing or from the adapter is logged, and whatever was added before it is still
        /// returned.
        /// </summary>
        public override ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            var resultSubSets = new ArrayList();
            try
            {
                if (TSEnvironment.TryParseDeviceActionToSetHardwareDefToDeviceActions(jobPara, out var action))
                {
                    var subsets = _terminalAdapter.CreateSubSetsSetHardwareDefToDevice(action, priority);
                    resultSubSets.AddRange(subsets);
                }
                else
                {
                    // This error goes through TSEnvironment.DbLogger, while the count and
                    // exception entries in this class go through sysEnv.DB.
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer
                        , TSEnvironment.ResMgr.GetString("sSendBaseData"), $"SetHardwareDefToDeviceActions nicht gefunden in JobPara = '{jobPara}'"
                        , DeviceID, DeviceProtocol.ToString());
                }
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sDebug"), $"{resultSubSets.Count} SubSets erzeugt."
                    , DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sException"), ex.ToString()
                    , DeviceID, DeviceProtocol.ToString());
            }
            return resultSubSets;
        }

        /// <summary>
        /// Only jobs whose name contains SetIDCardsToDevice produce sub-sets; any other job returns
        /// an empty list.
        /// </summary>
        protected override ArrayList getIDCardSubSets(string job, string jobPara, int priority)
        {
            TSSubSet[] subSets = new TSSubSet[0];

            #region Karten senden
            // This is a case-insensitive substring match, so "setidcardstodevice" or a longer job
            // name that contains the command text also matches.
            if (job.IndexOf(TSAppReqCmds.SetIDCardsToDevice.ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                subSets = CreateSubSetsSetIdCardsToDevice(jobPara, priority);
            }
            #endregion

            // The card set states are refreshed only when at least one sub-set was built. If
            // parsing failed or the adapter returned nothing, IDCardSetStates is left untouched.
            if (subSets.Length != 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sDebug"), "IdCardSetStati aktualiseren..."
                    , DeviceID, DeviceProtocol.ToString());
                getIDCardsToSet(jobPara, job);

                var sql_ = $"SELECT CardCode FROM IDCardSetStates " +
                    $" WHERE ToSendNow = 1 AND DeviceID={deviceID.ToString()}";

                var dsIDCards = new DataSet();
                sysEnv.DB.Fill(dsIDCards, "IDCards", sql_);
            }

            return new ArrayList(subSets);
        }

        /// <summary>
        /// On a parse failure or an exception, this returns the zero-length array created below
        /// rather than null, so the Length check in getIDCardSubSets stays safe.
        /// </summary>
        protected override TSSubSet[] CreateSubSetsSetIdCardsToDevice(string jobPara, int priority)
        {
            TSSubSet[] resultSubSets = new TSSubSet[0];
            try
            {
                if (TSEnvironment.TryParseSetIDCardToDeviceModes(jobPara, out var action))
                {
                    resultSubSets = _terminalAdapter.CreateSubSetsSetIdCardsToDevice(action, priority);
                }
                else
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer
                        , TSEnvironment.ResMgr.GetString("sSendIDCards")
                        , $"SetIDCardToDeviceModes nicht gefunden in JobPara = '{jobPara}'"
                        , DeviceID, DeviceProtocol.ToString());
                }
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sDebug")
                    , $"{resultSubSets.Length} SubSets erzeugt. JobPara = '{jobPara}'"
                    , DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sException")
                    , $"JobPara = '{jobPara}' {ex.ToString()}"
                    , DeviceID, DeviceProtocol.ToString());
            }
            return resultSubSets;
        }

        /// <summary>
        /// If the job parameter names no op-mode action, a default request is used instead of
        /// failing.
        /// </summary>
        protected override TSSubSet[] CreateSubSetsGetOpModeFromDevice(string jobPara, int priority)
        {
            TSSubSet[] resultSubSets = new TSSubSet[0];
            try
            {
                if (!TSEnvironment.TryParseGetOPModeFromDeviceAction(jobPara, out var action))
                {
                    // The default flags combine serial number, firmware version, time and
                    // controller type into one request. Because a usable default exists, this is
                    // logged at Debug level rather than Error.
                    action = TSGetOPModeFromDeviceActions.GetSerialNumber
                        | TSGetOPModeFromDeviceActions.GetFirmwareVersion
                        | TSGetOPModeFromDeviceActions.GetTime
                        | TSGetOPModeFromDeviceActions.GetControllerType;
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer
                        , TSEnvironment.ResMgr.GetString("sOpMode")
                        , $"GetOPModeFromDeviceActions nicht gefunden in JobPara = '{jobPara}'. Verwende '{action}'"
                        , DeviceID, DeviceProtocol.ToString());
                }
                resultSubSets = _terminalAdapter.CreateSubSetsGetOpModeFromDevice(action, priority);
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sOpMode")
                    , $"{resultSubSets.Length} SubSets erzeugt. JobPara = '{jobPara}'"
                    , DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sException")
                    , $"JobPara = '{jobPara}' {ex.ToString()}"
                    , DeviceID, DeviceProtocol.ToString());
            }
            return resultSubSets;
        }

        /// <summary>
        /// Follows the op-mode pattern: an unparseable job parameter falls back to a default
        /// action, and the fallback is logged at Debug level.
        /// </summary>
        protected override TSSubSet[] CreateSubSetsGetTEFromDevice(string jobPara, int priority)
        {
            TSSubSet[] resultSubSets = new TSSubSet[0];
            try
            {
                if (!TSEnvironment.TryParseGetTEFromDeviceAction(jobPara, out var action))
                {
                    // Get is the fallback action when the job parameter carries no TE action.
                    action = TSGetTEFromDeviceActions.Get;
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer
                        , TSEnvironment.ResMgr.GetString("sGetTE")
                        , $"GetTEFromDeviceActions nicht gefunden in JobPara = '{jobPara}' Verwende '{action}'"
                        , DeviceID, DeviceProtocol.ToString());
                }
                resultSubSets = _terminalAdapter.CreateSubSetsGetTEFromDevice(action, priority);
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sGetTE")
                    , $"{resultSubSets.Length} SubSets erzeugt. JobPara = '{jobPara}'"
                    , DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sException")
                    , $"JobPara = '{jobPara}' {ex.ToString()}"
                    , DeviceID, DeviceProtocol.ToString());
            }
            return resultSubSets;
        }

        /// <summary>
        /// The adapter needs only the priority; jobPara is used solely in the log text.
        /// </summary>
        protected override TSSubSet[] CreateSubSetsParseTE(string jobPara, int priority)
        {
            TSSubSet[] resultSubSets = new TSSubSet[0];
            try
            {
                resultSubSets = _terminalAdapter.CreateSubSetsParseTE(priority);
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sParseTE")
                    , $"{resultSubSets.Length} SubSets erzeugt. JobPara = '{jobPara}'"
                    , DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device
                    , TSEnvironment.ResMgr.GetString("sException")
                    , $"JobPara = '{jobPara}' {ex.ToString()}"
                    , DeviceID, DeviceProtocol.ToString());
            }
            return resultSubSets;
        }

        /// <summary>
        /// Sets ValidityNow = 1 on this device's IDCardSetStates rows whose CardCode appears in the
        /// valid-card query from SqlValidIdCards. Despite its name, where is a single card code
        /// compared by equality. Null or empty updates every valid card of the device.
        /// </summary>
        public override void SetIdCardsValidityNow(string where)
        {
            // The valid-card SQL is inlined as a derived table named validIdCards, so it must
            // select a CardCode column.
            string sqlValidIdCards = SqlValidIdCards(null, false);
            SqlCommand cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = CommandType.Text;
            // Device ID is bound as an int parameter; the discard only drops the chained
            // assignment's value.
            _ = cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            cmd.CommandText = "UPDATE IDCardSetStates SET ValidityNow = 1 "
                + " WHERE DeviceID = @DeviceID "
                + "   AND CardCode IN (SELECT "
                + " CardCode "
                + " FROM (" + sqlValidIdCards + ") as validIdCards) ";
            // Example: where = "12345" appends AND (CardCode = @CardCode) with @CardCode =
            // "12345". At most one row of this device can then be updated, and only if that card
            // is in the valid set.
            if (!string.IsNullOrEmpty(where))
            {
                cmd.Parameters.Add("@CardCode", SqlDbType.NVarChar).Value = where;
                cmd.CommandText += " AND (CardCode = @CardCode)";
            }

            // The returned affected-row count is logged as "<n> gültige Karten".
            int result = sysEnv.DB.ExecuteNonQuery(cmd);

            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                TSEnvironment.ResMgr.GetString("sSendIDCards"), result.ToString() + " gültige Karten", deviceID, DeviceProtocol.ToString());
        }
    }
}
