/*
 * Prepares the work for one DCF-protocol terminal. Job parameter strings are parsed into mode
 * flags by TSEnvironment helpers, and an injected ITerminalAdapter turns those flags plus a
 * priority into TSSubSet work units for hardware definitions, ID cards and operating-mode queries.
 * The methods that call the adapter catch their exceptions and log them with the device id and
 * protocol rather than passing them on. Building ID card sub-sets also refreshes this device's
 * IDCardSetStates rows. SetIdCardsValidityNow flags that table's valid cards in one parameterised
 * UPDATE.
 */
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Interface;
using System;
using System.Collections;
using System.Data;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    /// <summary>
    /// The only state of its own is the adapter. Device id, data set, protocol and update effect
    /// modes live in inherited fields that the constructor fills.
    /// </summary>
    public class CTIKFS2DeviceData : TSDeviceData
    {
        /// <summary>
        /// Set once in the constructor and non-null from then on. Every sub-set builder delegates
        /// to it.
        /// </summary>
        private readonly ITerminalAdapter _terminalAdapter;

        public CTIKFS2DeviceData(TSLogger logger, TSEnvironment sysenv, int deviceId, ITerminalAdapter terminalAdapter)
        {
#pragma warning disable CS0618
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
#pragma warning restore CS0618
            sysEnv = sysenv ?? throw new ArgumentNullException(nameof(sysenv));
            _terminalAdapter = terminalAdapter ?? throw new ArgumentNullException(nameof(terminalAdapter));
            deviceID = deviceId;
            deviceDataSet = new DataSet();
            DeviceProtocol = TSTerminalProtocols.DCF;
            // Update effect modes come from the static CTIKFS2Device.GetUpdateEffectMode, so this
            // data object reports the modes that device class defines.
            UpdEffectMode = CTIKFS2Device.GetUpdateEffectMode();
        }

        public override DataSet BuildIDCards(string whereIDCardsClausel)
        {
            // Returns null whatever the filter, so callers must handle a null data set from this
            // class.
            return null;
        }

        public override ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            var subSets = new ArrayList();
            try
            {
                // If jobPara yields no SetHardwareDefToDeviceActions, an error goes to
                // TSEnvironment.DbLogger and the empty list is returned. On success the adapter's
                // sub-sets are copied into the ArrayList this override returns.
                if (TSEnvironment.TryParseDeviceActionToSetHardwareDefToDeviceActions(jobPara, out var modes))
                {
                    var sets = _terminalAdapter.CreateSubSetsSetHardwareDefToDevice(modes, priority);
                    subSets.AddRange(sets);
                    sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                        $"{subSets.Count} SubSets erzeugt.", DeviceID, DeviceProtocol.ToString());
                }
                else
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer,
                        TSEnvironment.ResMgr.GetString("sSendBaseData"),
                        $"SetHardwareDefToDeviceActions nicht gefunden in JobPara = '{jobPara}'", DeviceID,
                        DeviceProtocol.ToString());
                }
            }
            catch (Exception e)
            {
                // The full exception text is logged and swallowed. The list is returned as it
                // stood when the exception hit, and it is empty if the adapter call itself failed.
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), e.ToString(), DeviceID,
                    DeviceProtocol.ToString());
            }
            return subSets;
        }

        protected override ArrayList getIDCardSubSets(string job, string jobPara, int priority)
        {
            var subSet = new TSSubSet[0];

            // This is a case-insensitive substring test, so a job such as "sendSETIDCARDSTODEVICE"
            // also qualifies. Any other job leaves the array empty and returns an empty list.
            if (job.IndexOf(TSAppReqCmds.SetIDCardsToDevice.ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                subSet = CreateSubSetsSetIdCardsToDevice(jobPara, priority);
            }
            
            // IDCardSetStates is refreshed only when at least one sub-set was built. A failed
            // parse or adapter error therefore never reaches getIDCardsToSet.
            if (subSet.Length > 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                    "IdCardSetStati aktualiseren...", DeviceID, DeviceProtocol.ToString());
                getIDCardsToSet(jobPara, job);

                // Runs after getIDCardsToSet, so it reads the CardCodes flagged ToSendNow for this
                // device as that call left them.
                string sql = "SELECT CardCode FROM IDCardSetStates  WHERE ToSendNow = 1 AND DeviceID=" +
                             deviceID.ToString();
                DataSet ds = new DataSet();
                sysEnv.DB.Fill(ds, "IDCards", sql);
            }
            return new ArrayList(subSet);
        }
        
        protected override TSSubSet[] CreateSubSetsSetIdCardsToDevice(string jobPara, int priority)
        {
            var subSets = new TSSubSet[0];
            try
            {
                // An unparsable jobPara is logged as an error and the empty array is returned.
                // Exceptions are logged together with jobPara and swallowed.
                if (TSEnvironment.TryParseSetIDCardToDeviceModes(jobPara, out var modes))
                {
                    subSets = _terminalAdapter.CreateSubSetsSetIdCardsToDevice(modes, priority);
                    sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                        $"{subSets.Length} SubSets erzeugt. JobPara = '{jobPara}'", DeviceID, DeviceProtocol.ToString());
                }
                else
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        $"SetIDCardToDeviceModes nicht gefunden in JobPara = '{jobPara}'", DeviceID,
                        DeviceProtocol.ToString());
                }
            }
            catch (Exception e)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                    $"JobPara = '{jobPara}' {e.ToString()}", DeviceID, DeviceProtocol.ToString());
            }
            return subSets;
        }

        protected override TSSubSet[] CreateSubSetsGetOpModeFromDevice(string jobPara, int priority)
        {
            var subSets = new TSSubSet[0];
            try
            {
                // Unlike the ID card path, a missing action is not an error. It falls back to
                // serial number, firmware version and controller type, and logs that choice at
                // debug level.
                if (!TSEnvironment.TryParseGetOPModeFromDeviceAction(jobPara, out var modes))
                {
                    modes = TSGetOPModeFromDeviceActions.GetSerialNumber | TSGetOPModeFromDeviceActions.GetFirmwareVersion | TSGetOPModeFromDeviceActions.GetControllerType;
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer,
                        TSEnvironment.ResMgr.GetString("sOpMode"),
                        $"GetOPModeFromDeviceActions nicht gefunden in JobPara = '{jobPara}'. Verwende '{modes}'",
                        DeviceID, DeviceProtocol.ToString());
                }
                subSets = _terminalAdapter.CreateSubSetsGetOpModeFromDevice(modes, priority);
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"),
                    $"{subSets.Length} SubSets erzeugt. JobPara = '{jobPara}'", DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception e)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"),
                    $"JobPara = '{jobPara}' {e.ToString()}", DeviceID, DeviceProtocol.ToString());
            }
            return subSets;
        }
        
        /// <summary>
        /// Setzt alle gültigen IdCards auf gültig.
        /// </summary>
        /// <param name="where">Optionales Filter - Feld CardCode wird ausgewertet.</param>
        public override void SetIdCardsValidityNow(string where)
        {
            // The valid-card query from SqlValidIdCards is embedded as a derived table. The UPDATE
            // therefore touches only this device's rows whose CardCode that query returns.
            var validFrom = SqlValidIdCards(null, false);

            var cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            cmd.CommandText = "UPDATE IDCardSetStates " +
                                      "SET ValidityNow = 1 " +
                                      " WHERE DeviceID = @DeviceID " +
                                      "   AND CardCode IN (" +
                                      "SELECT " +
                                      " CardCode " +
                                      " FROM (" + validFrom + ") as validIdCards" +
                                      ") ";
            // A non-empty where is bound as one CardCode parameter, not parsed as SQL, and ANDed
            // onto the outer WHERE. For where = "4711", only that card's row can change; null or
            // empty updates every valid card of the device.
            if (!string.IsNullOrEmpty(where))
            {
                //nur angegebene cardcodes 
                cmd.Parameters.Add("@CardCode", SqlDbType.NVarChar).Value = where;
                cmd.CommandText += " AND (CardCode = @CardCode)";
            }

            // The affected row count is logged as the number of valid cards.
            var i = sysEnv.DB.ExecuteNonQuery(cmd);
            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                TSEnvironment.ResMgr.GetString("sSendIDCards"), i + " gültige Karten", deviceID, DeviceProtocol.ToString());
        }

    }
}
