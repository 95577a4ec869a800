/*
 * Turns job parameter strings for one device into TSSubSet work items and marks currently valid ID
 * cards in the IDCardSetStates table. Each Create method follows the same path. It parses jobPara
 * into a flag enum, and when parsing fails it either logs an error or falls back to a default flag
 * set. It then hands the flags and priority to the injected ITerminalAdapter and logs how many
 * subsets came back. Any exception is turned into an exception log entry instead of being
 * rethrown. The adapter, the environment's DB access and the device ID set in the constructor are
 * the state these methods share.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Interface;
using global::TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    /// <summary>
    /// Supplies the base TSDeviceData job handling with subset builders that delegate to an
    /// ITerminalAdapter instead of building protocol data themselves.
    /// </summary>
    public class CTITC2DeviceData : TSDeviceData
    {
        /// <summary>
        /// Adapter that produces every subset array here; it is assigned once in the constructor,
        /// which rejects null, so it is never null afterwards.
        /// </summary>
        private readonly ITerminalAdapter _terminalAdapter;

        public CTITC2DeviceData(TSLogger logger, TSEnvironment sysenv, int deviceId, ITerminalAdapter terminalAdapter) 
        {
            // A null logger, environment or adapter throws ArgumentNullException, so no instance
            // exists without all three.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            sysEnv = sysenv ?? throw new ArgumentNullException(nameof(sysenv));
            _terminalAdapter = terminalAdapter ?? throw new ArgumentNullException(nameof(terminalAdapter));

            deviceID = deviceId;
            // Starts empty; nothing in this class adds tables to it.
            deviceDataSet = new DataSet();
            // Protocol is fixed to DCF because the constructor takes no protocol argument; every
            // log entry below reports it via DeviceProtocol.ToString().
            DeviceProtocol = TSTerminalProtocols.DCF;
            // The update effect mode comes from the static CTITC2Device.GetUpdateEffectMode, not
            // from the RENBETIXTerminalAdapterDevice default.
            UpdEffectMode = CTITC2Device.GetUpdateEffectMode();
        }
        /// <summary>
        /// Baut die Ausweisdaten
        /// Nicht rentabel imlpementiert. Wird nicht verwendet
        /// </summary>
        /// <param name="whereIDCardsClausel"></param>
        /// <returns></returns>
        public override DataSet BuildIDCards(string whereIDCardsClausel) 
        {
            // Callers get null, not an empty DataSet, so they must check before use.
            return null;
        }
        /// <summary>
        /// Erzeugt die Subsets für das Senden der Hardwaredefinition
        /// </summary>
        /// <param name="jobPara"></param>
        /// <returns></returns>
        public override ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            ArrayList result = new ArrayList();
            try
            {
                TSSetHardwareDefToDeviceActions actions;
                // jobPara must carry a parsable SetHardwareDefToDeviceActions value; otherwise the
                // else branch logs an error and the list stays empty.
                if (TSEnvironment.TryParseDeviceActionToSetHardwareDefToDeviceActions(jobPara, out actions))
                {
                    var subsets = _terminalAdapter.CreateSubSetsSetHardwareDefToDevice(actions, priority);
                    // Subsets are copied into the untyped ArrayList the base job handling expects.
                    result.AddRange(subsets);
                    sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sDebug"),
                        $"{result.Count} SubSets erzeugt.",
                        DeviceID,
                        DeviceProtocol.ToString());
                }
                else
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer,
                        TSEnvironment.ResMgr.GetString("sSendBaseData"),
                        $"SetHardwareDefToDeviceActions nicht gefunden in JobPara = '{jobPara}'",
                        DeviceID,
                        DeviceProtocol.ToString());
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown; if the adapter call threw, result is still
                // the empty list, so the caller sees zero subsets rather than an error.
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"),
                    ex.ToString(),
                    DeviceID,
                    DeviceProtocol.ToString());
            }
            return result;
        }
        /// <summary>
        /// Erzeugt die Subsets beim Jobtyp "new"
        /// </summary>
        /// <param name="job"></param>
        /// <param name="jobPara"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        protected override ArrayList getIDCardSubSets(string job, string jobPara, int priority)
        {
            TSSubSet[] subsets = new TSSubSet[] { };

            // Case-insensitive substring match: a job text such as 'setidcardstodevice', or any
            // text containing the command name, builds card subsets, and every other job yields an
            // empty list.
            if (job.IndexOf(TSAppReqCmds.SetIDCardsToDevice.ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                subsets = CreateSubSetsSetIdCardsToDevice(jobPara, priority);
            }

            // jobs holen und ID Karten ermitteln
            if (subsets.Length > 0)
            {
                // Follow-up work runs only when at least one subset was built: getIDCardsToSet
                // receives jobPara and job, then the rows still marked ToSendNow for this device
                // are read into a local DataSet.
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "IdCardSetStati aktualiseren...", DeviceID, DeviceProtocol.ToString());
                getIDCardsToSet(jobPara, job);
                // deviceID is an int, so the appended text is digits only, e.g. DeviceID=17.
                string sqlCmd = "SELECT CardCode FROM IDCardSetStates " +
                                " WHERE ToSendNow = 1 " +
                                "AND DeviceID=" + deviceID;
                DataSet dataCards = new DataSet();
                sysEnv.DB.Fill(dataCards, "IDCards", sqlCmd);
            }

            return new ArrayList(subsets);
        }
        /// <summary>
        /// Erzeugt die Untertasks und Subitems für das Setzen der IDCards am TC2 Leser.
        /// </summary>
        /// <param name="jobPara"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        protected override TSSubSet[] CreateSubSetsSetIdCardsToDevice(string jobPara, int priority)
        {
            // This empty array is the result when jobPara does not parse or the adapter throws.
            var subsets = new TSSubSet[] { };

            try
            {
                TSSetIDCardToDeviceModes modes;

                // Unlike the OpMode and TE builders below, there is no default mode here: a failed
                // parse is logged as an error and no cards are scheduled.
                if (TSEnvironment.TryParseSetIDCardToDeviceModes(jobPara, out modes))
                {
                    subsets = _terminalAdapter.CreateSubSetsSetIdCardsToDevice(modes, priority);
                    
                    sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                        TSEnvironment.ResMgr.GetString("sDebug"),
                        $"{subsets.Length} SubSets erzeugt. JobPara = '{jobPara}'",
                        DeviceID,
                        DeviceProtocol.ToString());

                }
                else
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"), 
                        $"SetIDCardToDeviceModes nicht gefunden in JobPara = '{jobPara}'",
                        DeviceID,
                        DeviceProtocol.ToString());
                }
            }
            catch (Exception ex)
            {
                // jobPara goes into the exception text so the failing job can be traced.
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"), 
                    $"JobPara = '{jobPara}' {ex.ToString()}",
                    DeviceID,
                    DeviceProtocol.ToString());
            }

            return subsets;
        }
        /// <summary>
        /// Coordinate der Subjobs für das abrufen des OPModes
        /// </summary>
        /// <param name="priority"></param>
        /// <returns></returns>
        protected override TSSubSet[] CreateSubSetsGetOpModeFromDevice(string jobPara, int priority)
        {
            var subsets = new TSSubSet[] {};

            try
            {
                TSGetOPModeFromDeviceActions actions;

                if (!TSEnvironment.TryParseGetOPModeFromDeviceAction(jobPara, out actions))
                {
                    // Default when jobPara holds no parsable actions: TE count, serial number,
                    // firmware version and controller type. This is narrower than the
                    // parameterless GetOpModeFromDevice in RENBETIXTerminalAdapterDevice, which
                    // also asks for connect state, card count and time.
                    actions = TSGetOPModeFromDeviceActions.GetTECount 
                        | TSGetOPModeFromDeviceActions.GetSerialNumber 
                        | TSGetOPModeFromDeviceActions.GetFirmwareVersion 
                        | TSGetOPModeFromDeviceActions.GetControllerType;

                    // The fallback is logged at Debug level, not Error, and processing continues
                    // with the default flags.
                    TSEnvironment.DbLogger.LogEvent(
                        TSLogCategories.Debug | TSLogCategories.Businesslayer,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        $"GetOPModeFromDeviceActions nicht gefunden in JobPara = '{jobPara}'. Verwende '{actions}'", DeviceID, DeviceProtocol.ToString());
                }

                subsets = _terminalAdapter.CreateSubSetsGetOpModeFromDevice(actions, priority);

                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sOpMode"),
                    $"{subsets.Length} SubSets erzeugt. JobPara = '{jobPara}'",
                    DeviceID,
                    DeviceProtocol.ToString());
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"), 
                    $"JobPara = '{jobPara}' {ex.ToString()}",
                    DeviceID,
                    DeviceProtocol.ToString());
            }

            return subsets;
        }
        /// <summary>
        /// Erzeugt die Untertask und Subitems für das Abrufen der Terminalereignisse
        /// </summary>
        protected override TSSubSet[] CreateSubSetsGetTEFromDevice(string jobPara, int priority)
        {
            var subsets = new TSSubSet[] { };

            try
            {
                TSGetTEFromDeviceActions actions;

                if (!TSEnvironment.TryParseGetTEFromDeviceAction(jobPara, out actions))
                {
                    // Without parsable actions the plain Get action is used, so a bare job still
                    // fetches events.
                    actions = TSGetTEFromDeviceActions.Get;
                    TSEnvironment.DbLogger.LogEvent(
                        TSLogCategories.Debug | TSLogCategories.Businesslayer,
                        TSEnvironment.ResMgr.GetString("sGetTE"),
                        $"GetTEFromDeviceActions nicht gefunden in JobPara = '{jobPara}' Verwende '{actions}'",
                        DeviceID, DeviceProtocol.ToString());
                }
                subsets = _terminalAdapter.CreateSubSetsGetTEFromDevice(actions, priority);

                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sGetTE"),
                    $"{subsets.Length} SubSets erzeugt. JobPara = '{jobPara}'",
                    DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"), 
                    $"JobPara = '{jobPara}' {ex.ToString()}",
                    DeviceID, DeviceProtocol.ToString());
            }
            return subsets;
        }
        /// <summary>
        /// Erzeugt die ParseTerminalEvents SubTask
        /// </summary>
        /// <returns></returns>
        protected override TSSubSet[] CreateSubSetsParseTE(string jobPara, int priority)
        {
            TSSubSet[] subsets = new TSSubSet[] { };

            try
            {
                // jobPara is not parsed here; it only appears in the log text, and the adapter
                // receives just the priority.
                subsets = _terminalAdapter.CreateSubSetsParseTE(priority);

                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sParseTE"),
                                    $"{subsets.Length} SubSets erzeugt. JobPara = '{jobPara}'",
                                    DeviceID,
                                    DeviceProtocol.ToString());
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sException"), $"JobPara = '{jobPara}' {ex.ToString()}", DeviceID, DeviceProtocol.ToString());
            }
            return subsets;
        }

        /// <summary>
        /// Marks this device's cards as currently valid by setting ValidityNow = 1 on their
        /// IDCardSetStates rows; where is treated as a single card code, not as SQL text.
        /// </summary>
        public override void SetIdCardsValidityNow(string where)
        {

            // SqlValidIdCards(null, false) supplies the SELECT of valid cards; it is nested below
            // as a derived table, so only its CardCode column matters.
            string SqlSelect = SqlValidIdCards(null, false);

            SqlCommand sqlCmd = sysEnv.DB.CreateSqlCommand();
            sqlCmd.CommandType = System.Data.CommandType.Text;
            sqlCmd.Parameters.Add("@DeviceID", System.Data.SqlDbType.Int).Value = deviceID;

            sqlCmd.CommandText = "UPDATE IDCardSetStates SET ValidityNow = 1 " +
                " WHERE DeviceID = @DeviceID " +
                "   AND CardCode IN (SELECT " +
                " CardCode " +
                " FROM (" + SqlSelect + ") as validIdCards) ";
            // A non-empty where narrows the update to one card: where = "4711" appends AND
            // (CardCode = @CardCode) with @CardCode bound to "4711". Null or empty updates every
            // valid card of the device.
            if (!string.IsNullOrEmpty(where))
            {
                sqlCmd.CommandText += " AND (CardCode = @CardCode)";
                sqlCmd.Parameters.AddWithValue("@CardCode", where);
            }

            // The affected row count is logged as the number of valid cards.
            int rowsChanged = sysEnv.DB.ExecuteNonQuery(sqlCmd);

            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                               TSEnvironment.ResMgr.GetString("sSendIDCards"),
                               rowsChanged.ToString() + " gültige Karten",
                               deviceID,
                               DeviceProtocol.ToString());
        }
    }
}
