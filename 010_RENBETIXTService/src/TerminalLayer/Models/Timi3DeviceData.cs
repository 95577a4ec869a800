/*
 * Holds the data side of a Timi3 terminal and converts job parameters into adapter-built subsets
 * of work. Each CreateSubSets method parses jobPara into an action or mode enum and passes it,
 * with the priority, to the matching ITerminalAdapter method. It then logs the count, and on a
 * parse failure or exception it logs and returns an empty array. getIDCardSubSets builds card
 * subsets first and runs getIDCardsToSet only if any were produced. SetIdCardsValidityNow marks
 * valid cards in IDCardSetStates, and GetSelectListData loads named select lists into
 * DeviceDataSet.
 */
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Interface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public class Timi3DeviceData : TSDeviceData
    {
        /// <summary>
        /// Builds all subsets for this device. The constructor rejects null, so the methods below
        /// call it without checks.
        /// </summary>
        private readonly ITerminalAdapter _terminalAdapter;

        public Timi3DeviceData(TSLogger logger, TSEnvironment sysenv, int deviceId, ITerminalAdapter terminalAdapter)
        {
            // Null checks run at construction, so a missing logger, environment or adapter fails
            // here rather than during a later job.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.sysEnv = sysenv ?? throw new ArgumentNullException(nameof(sysenv));
            _terminalAdapter = terminalAdapter ?? throw new ArgumentNullException(nameof(terminalAdapter));

            deviceID = deviceId;
            deviceDataSet = new DataSet();
            this.DeviceProtocol = TSTerminalProtocols.DCF;
            // The mode comes from Timi3Device: Validity, Presence and AccountInfo.
            this.UpdEffectMode = Timi3Device.GetUpdateEffectMode();
        }

        /// <summary>
        ///  Methode erzeugt alle zur Geräteaktualisierung notwendigen IDCard-Datensätze
        /// </summary>
        /// <param name="whereIDCardsClausel">Where-Bedingung für die Auswahl der zu aktualisierenden Karten</param>
        /// <returns>null</returns>
		public override DataSet BuildIDCards(String whereIDCardsClausel)
        {
            // This device type produces no card DataSet: the where clause is not read and the
            // caller receives null.
            return null;
        }

        /// <summary>
        ///  Methode erzeugt die Subtasks.
        /// </summary>
        /// <param name="jobPara">Parameter mit dem der Task gestartet wird</param>
        /// <param name="priority">Prioritaet mit der der Task gestartet wird</param>
        /// <returns>Liste der erstellten Subtasks</returns>
        public override ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            // This list is returned on every path, so a failed parse or adapter exception gives
            // the caller an empty list, not an exception.
            ArrayList subSets = new ArrayList();
            try
            {
                TSSetHardwareDefToDeviceActions mode;
                // Subsets are built only when jobPara parses to a hardware definition action;
                // otherwise an error is logged and the list stays empty.
                if (TSEnvironment.TryParseDeviceActionToSetHardwareDefToDeviceActions(jobPara, out mode))
                {
                    TSSubSet[] cardSets = _terminalAdapter.CreateSubSetsSetHardwareDefToDevice(mode, priority);
                    subSets.AddRange(cardSets);
                    // The logged count equals the adapter's array length, because the list was
                    // empty before AddRange.
                    sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("{0} SubSets erzeugt.", subSets.Count), DeviceID, DeviceProtocol.ToString());
                }
                else
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sSendBaseData"), String.Format("SetHardwareDefToDeviceActions nicht gefunden in JobPara = '{0}'", jobPara), DeviceID, DeviceProtocol.ToString());
                }
            }
            catch (System.Exception dberr)
            {
                // Any exception raised in the try block is logged with its full text and not
                // rethrown.
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), dberr.ToString(), DeviceID, DeviceProtocol.ToString());
            }
            return subSets;
        }

        protected override ArrayList getIDCardSubSets(String job, String jobPara, int priority)
        {
            // Starts empty, so a job that does not name SetIDCardsToDevice ends with an empty list
            // and no card-state update.
            TSSubSet[] cardSets = new TSSubSet[0];
            // SetIDCardsToDevice (TS-Req. oder ProtocolReq. SetIDCardsToDevice)
            if (job.IndexOf(TSAppReqCmds.SetIDCardsToDevice.ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The match is a case-insensitive substring test, so any job name containing
                // SetIDCardsToDevice in any casing reaches this call.
                cardSets = CreateSubSetsSetIdCardsToDevice(jobPara, priority);
            }
            // getIDCardsToSet runs only when subsets were built; a parse failure or caught
            // exception leaves it uncalled.
            if (cardSets.Length != 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "IdCardSetStati aktualiseren...", DeviceID, DeviceProtocol.ToString());
                // die Karten am Gerät aktualisieren inkl. IDCardSetStates-Update
                getIDCardsToSet(jobPara, job);
                // Reads the cards still flagged ToSendNow for this device after getIDCardsToSet
                // has run; deviceID is an int, so it appears in the text as plain digits.
                string idCardsQuery = "SELECT CardCode FROM IDCardSetStates "
                        + " WHERE ToSendNow = 1 AND DeviceID=" + deviceID.ToString();
                DataSet idCardsResult = new DataSet();
                sysEnv.DB.Fill(idCardsResult, "IDCards", idCardsQuery);
            }
            // The array is wrapped to fit the ArrayList base signature; an empty array gives an
            // empty list.
            return new ArrayList(cardSets);
        }

        protected override TSSubSet[] CreateSubSetsSetIdCardsToDevice(String jobPara, int priority)
        {
            // Stays empty when parsing fails or an exception is caught, so callers can rely on
            // Length instead of a null check.
            TSSubSet[] cardSets = new TSSubSet[0];
            try
            {
                TSSetIDCardToDeviceModes mode;
                // jobPara must parse to a SetIDCardToDeviceModes value, which the adapter uses
                // with the priority to choose the card subsets.
                if (TSEnvironment.TryParseSetIDCardToDeviceModes(jobPara, out mode))
                {
                    cardSets = _terminalAdapter.CreateSubSetsSetIdCardsToDevice(mode, priority);
                    sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("{0} SubSets erzeugt. JobPara = '{1}'", cardSets.Length, jobPara), DeviceID, DeviceProtocol.ToString());
                }
                else
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sSendIDCards"), String.Format("SetIDCardToDeviceModes nicht gefunden in JobPara = '{0}'", jobPara), DeviceID, DeviceProtocol.ToString());
                }
            }
            catch (System.Exception dberr)
            {
                // The exception log includes jobPara so the failing job can be traced.
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), String.Format("JobPara = '{0}' {1}", jobPara, dberr.ToString()), DeviceID, DeviceProtocol.ToString());
            }
            return cardSets;
        }

        protected override TSSubSet[] CreateSubSetsGetOpModeFromDevice(string jobPara, int priority)
        {
            TSSubSet[] subSets = new TSSubSet[0];
            try
            {
                TSGetOPModeFromDeviceActions mode;
                // A missing action is not treated as an error here: it falls back to a default and
                // is logged only at debug level.
                if (!TSEnvironment.TryParseGetOPModeFromDeviceAction(jobPara, out mode))
                {
                    // This default requests all four info flags, so an unparsable jobPara still
                    // reads TE count, serial number, firmware version and controller type.
                    // RENBETIXMobileAppDeviceData defaults to only two of these.
                    mode = TSGetOPModeFromDeviceActions.GetTECount | TSGetOPModeFromDeviceActions.GetSerialNumber | TSGetOPModeFromDeviceActions.GetFirmwareVersion | TSGetOPModeFromDeviceActions.GetControllerType;
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sOpMode"), String.Format("GetOPModeFromDeviceActions nicht gefunden in JobPara = '{0}'. Verwende '{1}'", jobPara, mode), DeviceID, DeviceProtocol.ToString());
                }
                subSets = _terminalAdapter.CreateSubSetsGetOpModeFromDevice(mode, priority);
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sOpMode"), string.Format("{0} SubSets erzeugt. JobPara = '{1}'", subSets.Length, jobPara), DeviceID, DeviceProtocol.ToString());
            }
            catch (System.Exception dberr)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), String.Format("JobPara = '{0}' {1}", jobPara, dberr.ToString()), DeviceID, DeviceProtocol.ToString());
            }
            return subSets;
        }

        protected override TSSubSet[] CreateSubSetsGetTEFromDevice(string jobPara, int priority)
        {
            TSSubSet[] subSets = new TSSubSet[0];
            try
            {
                TSGetTEFromDeviceActions mode;
                // When jobPara names no TE action, Get is used, so the adapter is called in every
                // case where no exception occurs.
                if (!TSEnvironment.TryParseGetTEFromDeviceAction(jobPara, out mode))
                {
                    mode = TSGetTEFromDeviceActions.Get;
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sGetTE"), String.Format("GetTEFromDeviceActions nicht gefunden in JobPara = '{0}' Verwende '{1}'", jobPara, mode), DeviceID, DeviceProtocol.ToString());
                }
                subSets = _terminalAdapter.CreateSubSetsGetTEFromDevice(mode, priority);
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sGetTE"), string.Format("{0} SubSets erzeugt. JobPara = '{1}'", subSets.Length, jobPara), DeviceID, DeviceProtocol.ToString());
            }
            catch (System.Exception dberr)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), String.Format("JobPara = '{0}' {1}", jobPara, dberr.ToString()), DeviceID, DeviceProtocol.ToString());
            }
            return subSets;
        }

        /// <summary>
        /// jobPara is not parsed in this method; it appears only in the log messages.
        /// </summary>
        protected override TSSubSet[] CreateSubSetsParseTE(string jobPara, int priority)
        {
            TSSubSet[] subSets = new TSSubSet[0];
            try
            {
                // The adapter builds the subsets from the priority alone.
                subSets = _terminalAdapter.CreateSubSetsParseTE(priority);
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), string.Format("{0} SubSets erzeugt. JobPara = '{1}'", subSets.Length, jobPara), DeviceID, DeviceProtocol.ToString());
            }
            catch (System.Exception dberr)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), String.Format("JobPara = '{0}' {1}", jobPara, dberr.ToString()), DeviceID, DeviceProtocol.ToString());
            }
            return subSets;
        }

        /// <summary>
        /// Methode prüft, welche Karten für dieses Gerät ValidityNow=1/0 sind und
        /// aktualisiert damit die IDCardSetStates-Tabelle
        /// </summary>
        /// <param name="where">CardCode der zu aktualisierenden Karte</param>
        public override void SetIdCardsValidityNow(string where)
        {
            // The SELECT returned here becomes a derived table, so it must yield a CardCode column
            // for the IN filter.
            string validIdCards = SqlValidIdCards(null, false);
            SqlCommand sqlCommand = sysEnv.DB.CreateSqlCommand();
            sqlCommand.CommandType = CommandType.Text;
            // Binding the device id as a typed int parameter limits the update to this device's
            // rows.
            sqlCommand.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            // Begin execute sql ! For Validity now only ! 
            sqlCommand.CommandText = "UPDATE IDCardSetStates SET ValidityNow = 1 "
                + " WHERE DeviceID = @DeviceID   "
                + "   AND CardCode IN "
                + "    (SELECT  CardCode  FROM (" + validIdCards + ") as validIdCards) ";
            // A null or empty where updates every valid card of the device. A value narrows it to
            // one card: where = "1234" appends CardCode = @CardCode with @CardCode set to "1234".
            if (!string.IsNullOrEmpty(where))
            {
                sqlCommand.CommandText += " AND (CardCode = @CardCode)";
                sqlCommand.Parameters.AddWithValue("@CardCode", where);
            }

            // Only sets ValidityNow to 1; cards outside the valid set keep their current value.
            int rowsAffected = sysEnv.DB.ExecuteNonQuery(sqlCommand);

            // The affected row count is logged as the number of valid cards.
            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                TSEnvironment.ResMgr.GetString("sSendIDCards"), rowsAffected.ToString() + " gültige Karten",
                deviceID, DeviceProtocol.ToString());
        }

        /// <summary>
        /// Prüft, welche Listen für dieses Gerät aktiv sind und holt die Daten
        /// </summary>
        /// <param name="listName"></param>
        /// <param name="listType">Listentyp TSListTypes: Vorwahlen/Sondentage</param>  
        public override void GetSelectListData(string listName, TSListTypes listType)
        {
            // The base class builds this query from both the list type and the list name.
            string SQU3 = GetSqlQueryForAllSelectLists(listType, listName);

            // Fill stores the rows in a table named listName, so each list gets its own table in
            // the device data set.
            int rowsAffected = sysEnv.DB.Fill(DeviceDataSet, listName, SQU3);
            // Only a negative return is treated as a failure and logged with the SQL text; an
            // empty result is not reported.
            if (rowsAffected < 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL,
                    TSEnvironment.ResMgr.GetString("sFillDataSet"), "Fehler beim Ermitteln der Liste=" + listName + "; SQL=" + SQU3,
                    DeviceID, DeviceProtocol.ToString());
            }
        }
    }
}
