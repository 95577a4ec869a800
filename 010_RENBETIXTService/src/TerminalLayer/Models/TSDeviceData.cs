/*
 * Turns jobs into TSSubSet work items for one terminal and handles the database side of card
 * distribution, terminal state and event parsing for that device. GetSubSets sends a job name to
 * the card, hardware-definition, event or generic handler. The card path resets this device's
 * IDCardSetStates rows, lets the subclass set ValidityNow, raises ToSendNow through the Mark*
 * steps, and then reads the flagged codes back in batches. Raw terminal events come in through
 * GetUnparsedTE and are written back by UpdateTE2ParsedTE or UpdateTEParseTime. deviceID, sysEnv,
 * DeviceProtocol and deviceDataSet are not assigned here, so a derived type must fill them first;
 * many virtual members return empty defaults for subclasses to replace.
 */
using RENBETIX.TService.BusinessLayer.Service;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using TService;
using static RENBETIX.TService.TerminalLayer.Models.TSDatagrammer;

#pragma warning disable RECS0017 // Method with Boolean return type is ignoring method call result.




namespace RENBETIX.TService.TerminalLayer.Models
{


    /// <summary>
    /// Basisklasse für Datenstrukturen,die von den Thread-Loops benutzt werden.
    /// Instanziierung über abgeleitete Klassen.
    /// </summary>
    public abstract class TSDeviceData
    {
        #region Membervariablen

        /// <summary>
        /// Protokoll des JC-Terminaltypen.
        /// </summary>
        protected TSTerminalProtocols DeviceProtocol;

        /// <summary>
        /// Id des  JC-Terminaltyps.
        /// </summary>
        protected int deviceID;

        /// <summary>
        /// DataSet für Parameter und Terminalstruktur.
        /// </summary>
        protected DataSet deviceDataSet;

        /// <summary>
        /// Ref auf globale Umgebungsvariablen.
        /// </summary>
        protected TSEnvironment sysEnv;

        /// <summary>
        /// Protokollierung.
       /// </summary>
       protected TSLogger logger;

        /// <summary>
        ///Update-Wirkungs-Mode des temporär zu bearbeitenden Stammdaten-Datensatzes
        ///(Karte)
        /// </summary>
        protected TSUpdateEffectModes updEffectMode;

       
        /// <summary>
        /// Exposes the shared environment whose DB object carries every query, fill, command and
        /// log call in this class. There is no setter, so the underlying field must be assigned by
        /// a derived type before any method here runs.
        /// </summary>
        public TSEnvironment SysEnv
        {
            get { return sysEnv; }
        }

        public TSUpdateEffectModes UpdEffectMode
        {
            get
            {
                return updEffectMode;
            }
            set
            {
                updEffectMode = value;
            }
        }

        public int DeviceID { get => deviceID; }
        /// <summary>
        /// The shared DataSet that ExtractAreaZone(string) and GetSelectListData fill in place. It
        /// is not created in this class, so it must exist before those methods are called.
        /// </summary>
        public DataSet DeviceDataSet { get => deviceDataSet; }
        #endregion

        #region Öffentliche Verwaltung "Hardware concrete" ThreadLoop


        /// <summary>
        ///Aufbau des terminalspezifischen Sets.
        /// </summary>
        public virtual void BuildDeviceData()
        {

        }



        /// <summary>
        ///Aufbau des terminalspezifischen Zugriffsprofils.
        /// </summary>
        public virtual void BuildAccessProfile()
        {
        }

        /// <summary>
        ///Aufbau des terminalpezifischen Türprofils.
        /// </summary>
        public virtual void BuildDoorProfile()
        {
        }

        /// <summary>
        ///Aufbau des terminalpezifischen Zeitzonenprofils.
        /// </summary>
        public virtual void BuildHolidayProfile()
        {
        }

        /// <summary>
        /// Liefert für einen in einem JC-Ereignis übernommenen IDCardTele-Wert den Kartencode.
        /// </summary>
        public virtual string GetCardCodeFromIDCardTele(string idCardTele)

        {
            // An empty string is the base answer for "no card code in this record".
            // getIDCardSubSets skips file lines that map to an empty code, so with this default
            // the card-file path produces no subsets at all.
            return ("");
        }

        /// <summary>
        ///SQL-Queries für Selects UND INSERT/UPDATE von Idcards für JC-Terminals.
        /// </summary>
        /// <param name="whereIDCardsClausel"></param>
        /// <param name="validityChanged"></param>
        /// <returns></returns>
        protected virtual string SqlValidIdCards(string whereIDCardsClausel, bool validityChanged)
        {
            // Selects the cards that are valid now for this device. A null ValidFromDate or
            // ValidToDate is replaced by a far-past or far-future bound, and disabled cards are
            // dropped. The group test reads EnabledTGroups as a bit mask in which group n is bit
            // n-1. For example, tgroup 3 gives POWER(2,2)=4, and EnabledTGroups 5 (binary 101) AND
            // 4 is 4, so the card passes. A terminal TGroup of 0 or a card mask of 0 lets the card
            // through. Blocked is 0 and the profile columns are fixed placeholders.
            string sql = " SELECT DISTINCT c.*, "
                        + "   s.ValidityNow, "
                        + "   s.ToSendNow, "
                        + "   s.ValidityInLastSetting, "
                        + "   s.LastSendTime, "
                        + "   '  ' AS Profile1, "
                        + "   '  ' AS Profile2, "
                        + "   p.PresenceState, "
                        + "   p.LastPresenceChange, "
                        + "   p.AreaZone, "
                        + "   p.LastAreaZoneChange, "
                        + "   p.LastDeviceID, "
                        + "   0 AS EventLogMode, "
                        + "   0 AS Blocked "
                        + " FROM idcards c "
                        + "   full outer join IDCardSetStates s ON (c.CardCode = s.CardCode AND s.DeviceID = " + this.DeviceID.ToString() + ") "
                        + "   full outer join presence p ON (c.CardCode = p.Cardcode)"

                        + "   WHERE getdate() BETWEEN ISNULL(c.ValidFromDate, '2000-01-01T00:00:00') AND ISNULL(c.ValidToDate, '2099-12-31T23:59:59') "
                        + "    AND ISNULL(Disabled, 0) = 0 "
                        + "    AND ( (SELECT 1 FROM Terminals WHERE DeviceID=" + this.DeviceID.ToString()
                        + "                  AND (POWER(CAST(2 AS BIGINT), CASE WHEN tgroup <= 63 THEN tgroup-1 ELSE -1 END) & CAST(c.EnabledTGroups AS BIGINT)) > 0 "
                        + "            ) = 1 "
                        + "            OR (SELECT TGroup FROM Terminals WHERE DeviceID=" + this.DeviceID.ToString() + ") = 0 "
                        + "            OR EnabledTGroups = 0 "
                        + "          ) ";

            // With validityChanged set, only cards that were not sent as valid last time are kept.
            // ISNULL counts a card that was never set as 0, so cards that have just become valid
            // for this device are picked out.
            if (validityChanged)
            {
                sql += " AND ISNULL(s.ValidityInLastSetting, 0) = 0 ";
            }


            // The caller's clause is appended unchanged inside parentheses, so it may refer to the
            // c, s and p aliases of the query above.
            if (!string.IsNullOrEmpty(whereIDCardsClausel))
                sql = sql + "  AND (" + whereIDCardsClausel + ") ";

            return (sql);
        }

        /// <summary>
        /// SQL-Queries für Selects UND INSERT/UPDATE von Idcards für JC-Terminals.
        /// </summary>
        /// <returns></returns>
        protected virtual string SqlInValidIdCards(string whereIDCardsClausel, bool validityChanged)
        {
            // Mirrors SqlValidIdCards for the opposite case and has the same column list, so the
            // two can be UNIONed. A row qualifies when now lies outside the card's validity dates,
            // when the card is disabled, or when the group bit test fails while both the terminal
            // group and the card mask are nonzero. For example, tgroup 2 tests bit value 2, and
            // EnabledTGroups 5 (binary 101) AND 2 is 0, so that card is selected here with Blocked
            // = 1.
            string sql = " SELECT DISTINCT c.*, "
                         + "   s.ValidityNow, "
                         + "   s.ToSendNow, "
                         + "   s.ValidityInLastSetting, "
                         + "   s.LastSendTime, "
                         + "   '  ' AS Profile1, "
                         + "   '  ' AS Profile2, "
                         + "   p.PresenceState, "
                         + "   p.LastPresenceChange, "
                         + "   p.AreaZone, "
                         + "   p.LastAreaZoneChange, "
                         + "   p.LastDeviceID, "
                         + "   0 AS EventLogMode, "
                         + "   1 AS Blocked "
                         + " FROM idcards c "
                         + "   full outer join IDCardSetStates s ON (c.CardCode = s.CardCode AND s.DeviceID = " + this.DeviceID.ToString() + ") "
                         + "   full outer join presence p ON (c.CardCode = p.Cardcode)"
                         + "  WHERE (getdate() NOT BETWEEN c.ValidFromDate AND c.ValidToDate "
                         + "         OR c.disabled = 1 "
                         + "         OR "
                         + "           ( SELECT 1 FROM Terminals WHERE DeviceID=" + this.DeviceID.ToString()
                         + "                 AND (POWER(CAST(2 AS BIGINT), CASE WHEN tgroup <= 63 THEN tgroup-1 ELSE -1 END) & CAST(c.EnabledTGroups AS BIGINT)) <= 0 "
                         + "                 AND tgroup <> 0 AND c.EnabledTGroups <> 0 "
                         + "          ) = 1 "
                         + "       ) ";

            // With validityChanged set, only cards whose last sent state was valid are kept. The
            // result is the set of cards that have turned invalid since the last transfer, which
            // MarkInvalidIDCardsToSend relies on.
            if (validityChanged)
            {
                sql += " AND s.ValidityInLastSetting = 1 ";
            }

            if (!string.IsNullOrEmpty(whereIDCardsClausel))
                sql += " AND (" + whereIDCardsClausel + ") ";

            return (sql);
        }

        /// <summary>
        ///Ermittelt IDCard-Datensätze aus DB-Bestand.
        /// </summary>
        /// <returns>
        ///Ergebnis ist neue Instanz von DataSet.
        ///Tabelle IDCards mit INVALIDEN Datensätzen enthält dann auch das Feld Name .
        /// </returns>
        public virtual DataSet BuildIDCards(String whereIDCardsClausel)
        {

            // Both halves return the same columns, so UNION stacks them into one table, and the
            // Blocked column tells valid (0) rows from invalid (1) rows. UNION also removes exact
            // duplicate rows. validityChanged is false here, so the previous send state filters
            // nothing.
            string sql = SqlValidIdCards(whereIDCardsClausel, false)
                        + " UNION " + SqlInValidIdCards(whereIDCardsClausel, false);



            DataSet ds = new DataSet();
            // Fill is expected to create the IDCards table in the new DataSet. If the table is
            // missing afterwards, the SQL is logged, but the DataSet is still returned, so callers
            // have to check for the table themselves.
            this.sysEnv.DB.Fill(ds, "IDCards", sql);

            if (ds.Tables["IDCards"] == null)
            {
                this.sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
                                        TSEnvironment.ResMgr.GetString("sTableNotFound"),
                                        @"Tabelle IdCards nicht im Dataset. SQL=" + sql,
                                        deviceID, DeviceProtocol.ToString());
            }


            return (ds);
        }

        /// <summary>
        ///Liest die Terminal-Statustabelle des Terminals aus der Datenbank.
        /// </summary>
        /// <returns></returns>
        public DataSet GetTerminalStateFromDB()
        {
            DataSet ds = new DataSet();

            this.sysEnv.DB.Fill(ds, "TerminalStates", "SELECT * FROM TerminalStates WHERE DeviceID=" + deviceID.ToString());

            DataTable dt = ds.Tables["TerminalStates"];
            // A table that is still missing after Fill is replaced by an empty one, so the
            // row-count test below takes the insert branch.
            if (dt == null)
            {
                dt = new DataTable();
            }

            if (dt.Rows.Count == 0)
            {
                /* Datensatz inserten. */
                SqlCommand cmd = this.sysEnv.DB.CreateSqlCommand();

                cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
                cmd.Parameters.Add("@NullDate", SqlDbType.Char).Value = new DateTime(1900, 01, 01);
                // The IF COUNT(*) guard repeats the existence check on the server, so a row
                // inserted by someone else between the Fill and this command is not duplicated.
                // Counters start at 0, text fields empty, and date fields at @NullDate.
                cmd.CommandText =
                    "IF (SELECT COUNT(*) FROM TerminalStates WHERE DeviceID=@DeviceID)=0 "
                 + " INSERT INTO TerminalStates "
                 + "   (DeviceID , ConnStates, ConnTests, ConnLastOk, ConnLastErr, LastErrorMessage, TEGetLastCompleteOk, OpMode, LastGetOpModeOk, SerialNumberOpMode)"
                 + " VALUES "
                 + "   (@DeviceID,          0,         0, @NullDate,  @NullDate  , ''              , @NullDate          , ''    , @NullDate      , '')";
                this.sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.SQL,
                                  @"DeviceID=" + deviceID.ToString() + "; TerminalStates erzeugen");
                // Dropping the DataSet makes the method return null after creating the row.
                // Callers must treat null as "the status row has only just been created", not as
                // an error.
                ds = null;


            }

            return ds;
        }

        /// <summary>
        ///Erzeugt eine Liste von Subsets für einen im Command-Tupel angegebenen Subtask.
        ///Abhängig von Job und Jobpara werden einsprechende Subtasks erzeugt.
        /// </summary>
        /// <param name="job">Name des Subtask-Models(Commands-Enum)</param>
        /// <param name="jobPara">Parameter einzelnsprechend dem Subtask-Model</param>
        /// <param name="priority">Priorität für die einzelnen erzeugten Subsets</param>
        /// <returns>enthält eine Liste von TSSubSet</returns>
        public ArrayList GetSubSets(string job, string jobPara, int priority)
        {
            // Trims job and parameter and turns null or blank input into empty strings, so the
            // comparisons and the log concatenations below never see null.
            if (string.IsNullOrWhiteSpace(job))
                job = string.Empty;
            else
                job = job.Trim();

            if (string.IsNullOrWhiteSpace(jobPara))
                jobPara = string.Empty;
            else
                jobPara = jobPara.Trim();


            // Starts empty. A job that matches no branch still returns a list, which is empty when
            // ParseJobToSubsets cannot parse the name.
            ArrayList arrSubSets = new ArrayList();
            // The stopwatch is restarted after each logged step, so timeCalcLast is that step's
            // duration in milliseconds and timeCalcSum is the running total that the final log
            // reports.
            System.Diagnostics.Stopwatch s = new System.Diagnostics.Stopwatch();
            long timeCalcSum = 0;
            long timeCalcLast = 0;
            #region debug
            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs,
                                    TSEnvironment.ResMgr.GetString("sDebug"),
                                    "SubSets: Job=" + job.Trim() + "; JobPara=" + jobPara.Trim() + "; Priority=" + priority.ToString(), deviceID, DeviceProtocol.ToString());
            #endregion debug

            s.Start();
            // Job names are compared with the TSAppReqCmds names ignoring case, so
            // "setidcardstodevice" also takes this branch.
            if (job.Trim().Equals(TSAppReqCmds.SetIDCardsToDevice.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                arrSubSets = getIDCardSubSets(job, jobPara, priority);

                #region debug
                timeCalcLast = s.ElapsedMilliseconds;
                timeCalcSum = timeCalcSum + timeCalcLast;
                this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs,
                                        TSEnvironment.ResMgr.GetString("sDebug"),
                                        @"GetSubSets Job=" + job.Trim() + "; IDCards",
                                        deviceID, DeviceProtocol.ToString(), null, timeCalcLast);
                s.Restart();
                #endregion debug
            }
            else if (job.Trim().Equals(TSAppReqCmds.SetHardwareDefToDevice.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // A hardware-definition job first takes whatever subtasks the subclass builds (an
                // empty list in this base class). Card or wildcard subsets may then be appended,
                // depending on the action bits read below.
                arrSubSets = this.BuildHardwareDefSubTasks(jobPara, priority);
                #region debug
                timeCalcLast = s.ElapsedMilliseconds;
                timeCalcSum = timeCalcSum + timeCalcLast;
                this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs,
                                          TSEnvironment.ResMgr.GetString("sDebug"),
                                          @"GetSubSets Job=" + job.Trim() + "; BuildHardwareSub",
                                          deviceID, DeviceProtocol.ToString(), null, timeCalcLast);
                s.Restart();
                #endregion debug

                /*Parameter SetHardwareDefToDeviceActions evaluieren*/
                try
                {
                    // The action bits are looked up under the key SetHardwareDefToDeviceActions
                    // and, when that returns an empty string, under ActionSet.
                    string setHardwareDefToDeviceActions = TSEnvironment.GetKeyValue("SetHardwareDefToDeviceActions", jobPara);
                    if (setHardwareDefToDeviceActions.Equals(""))
                    {
                        setHardwareDefToDeviceActions = TSEnvironment.GetKeyValue("ActionSet", jobPara);
                    }

                    // A missing or unparsable value becomes 0 and is logged as an error. With 0,
                    // neither branch below adds anything, so only the hardware subsets remain.
                    if (!int.TryParse(setHardwareDefToDeviceActions, out int actionSet))
                    {
                        actionSet = 0;
                        #region debug
                        timeCalcLast = s.ElapsedMilliseconds;
                        timeCalcSum = timeCalcSum + timeCalcLast;
                        this.sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device  | TSLogCategories.Jobs,
                                                TSEnvironment.ResMgr.GetString("sSubTask"),
                                                @"Ungültiger oder fehlender Jobparameter. Job=" + job + "; JobPara=" + jobPara,
                                                0,null, null, timeCalcLast);
                        s.Restart();
                        #endregion debug

                    }

                    /******** Bit 2 SetIDCardsToDevice *******/
                    if ((actionSet & 2) != 0)
                    {
                        // Bit 2 appends the full card subsets from getIDCardSubSets. The wildcard
                        // test below is an else-if, so bit 2 wins: actionSet 3 yields card subsets
                        // only, while actionSet 1 on an ACX terminal yields the single wildcard
                        // subset instead.
                        arrSubSets.AddRange(this.getIDCardSubSets(job, jobPara, priority));
                        #region debug
                        timeCalcLast = s.ElapsedMilliseconds;
                        timeCalcSum = timeCalcSum + timeCalcLast;
                        this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs,
                                                TSEnvironment.ResMgr.GetString("sDebug"),
                                                @"GetSubSets Job=" + job + "; AllCards IDCards",
                                                0, null, null, timeCalcLast);
                        s.Restart();
                        #endregion debug
                    }

                    /******** Bit 1 Wildcard *******/
                    else if (DeviceProtocol.Equals(TSTerminalProtocols.ACX) && (actionSet & 1) != 0)
                    {
                        /* Wildcard-All-Card senden */
                        arrSubSets.Add(new TSSubSet(TSAppReqCmds.SetIDCardsToDevice, jobPara.Trim() + ";IDCards=??????????,;", priority));
                        #region debug
                        timeCalcLast = s.ElapsedMilliseconds;
                        timeCalcSum = timeCalcSum + timeCalcLast;
                        this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs,
                                                TSEnvironment.ResMgr.GetString("sDebug"),
                                                @"GetSubSets Job=" + job + "; Wildcard",
                                                0, null, null, timeCalcLast);
                        s.Restart();
                        #endregion debug
                    }
                }/* try */
                catch (Exception ex)
                {
                    // An exception while handling the action bits is logged and swallowed, so the
                    // hardware subsets already in arrSubSets are still returned.
                    this.sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Jobs,
                                TSEnvironment.ResMgr.GetString("sException"),
                                "Job=" + job.Trim() + "; JobPara=" + jobPara.Trim() + "; Priority=" + priority.ToString() + "; " + ex.ToString(),
                                deviceID, DeviceProtocol.ToString());

                }
            }
            else if(job.Equals(TSAppReqCmds.GetOpModeFromDevice.ToString(),
                                StringComparison.OrdinalIgnoreCase))
            {
                // Op-mode and event jobs go through virtual creators, so a terminal type can
                // replace the default single subset with its own sequence. The base versions wrap
                // the job in one subset.
                arrSubSets = new ArrayList(
                                 CreateSubSetsGetOpModeFromDevice(jobPara, priority));
            }
            else if (job.Equals(TSAppReqCmds.GetTEFromDevice.ToString(),StringComparison.OrdinalIgnoreCase))
            {
                arrSubSets = new ArrayList(
                                 CreateSubSetsGetTEFromDevice(jobPara, priority));
            }

            else if (job.Equals(TSAppReqCmds.ParseTE.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                arrSubSets = new ArrayList(
                                 CreateSubSetsParseTE(jobPara, priority));
            }
            else
            {
                // Any other job name is parsed directly into a TSAppReqCmds value. The List result
                // is copied into an ArrayList to match the return type.
                arrSubSets = new ArrayList(ParseJobToSubsets(job, jobPara, priority).ToArray());
            }

            s.Stop();
            #region debug
            // Reports the sum of the step times collected above, not the stopwatch reading.
            this.sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs,
                                    TSEnvironment.ResMgr.GetString("sDebug"),
                                    @"GetSubSets beendet",
                                    0, null, null, timeCalcSum);

            #endregion debug





            return arrSubSets;
        }
        /// <summary>
        ///Verzweigt in den Models final zu erzeugenden Command auf das Terminal.
        ///Diete Methode wird dann verwendet, wenn das final auszuführende Kommando sich nicht darsteelen lässt
        ///bzw. kompliziert aufgebaut ist.
        /// </summary>
        /// <param name="job"></param>
        /// <param name="jobPara"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        private List<TSSubSet> ParseJobToSubsets(string job, string jobPara, int priority)
        {
            List<TSSubSet> arrSubSets = new List<TSSubSet>();
            // Enum.Parse ignores case here and also accepts a numeric string. An unknown name
            // throws; the exception is logged and the list stays empty, so the caller receives
            // zero subsets rather than an exception.
            try
            {
                //Direkte Zuweisung Job-String in TSAppReqCmds-Enum
                arrSubSets.Add(new TSSubSet((TSAppReqCmds)Enum.Parse(typeof(TSAppReqCmds), job, true), jobPara, priority));
            }
            catch (Exception ex)
            {
                this.sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Jobs,
                           TSEnvironment.ResMgr.GetString("sException"),
                           "Ungültiger Job=" + job.Trim() + "; JobPara=" + jobPara.Trim() + "; " + ex.ToString(),
                           deviceID, DeviceProtocol.ToString());
            }
            return arrSubSets;
        }

        /// <summary>
        /// Ermittelt Array von required Subsets für das Kommando GetOpModeFromDevice.
        /// Wird vom Eventloop auf Abschlussevent
        /// des SubTask-Loops(RequestStatus=Finished) aufgerufen.
        /// </summary>
        /// <param name="jobPara"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        protected virtual TSSubSet[] CreateSubSetsGetOpModeFromDevice(string jobPara, int priority)
        {
            // This default and the sibling Create* methods differ only in the command name they
            // pass to ParseJobToSubsets. Each one yields a single subset that carries jobPara
            // unchanged.
            return (ParseJobToSubsets(TSAppReqCmds.GetOpModeFromDevice.ToString(), jobPara, priority).ToArray());
        }

        /// <summary>
        /// Ermittelt Array von required Subsets für das Kommando GetTEFromDevice.
        /// Wird vom Eventloop auf Abschlussevent
        /// des SubTask-Loops(RequestStatus=Finished) aufgerufen.
        /// </summary>
        /// <param name="jobPara"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        protected virtual TSSubSet[] CreateSubSetsGetTEFromDevice(string jobPara, int priority)
        {
            return (ParseJobToSubsets(TSAppReqCmds.GetTEFromDevice.ToString(), jobPara, priority).ToArray());
        }

        /// <summary>
        /// Ermittelt Array von required Subsets für das Kommando ParseTE.
        /// Wird vom Eventloop auf Abschlussevent
        /// des SubTask-Loops(RequestStatus=Finished) aufgerufen.
        /// </summary>
        /// <param name="jobPara"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        protected virtual TSSubSet[] CreateSubSetsParseTE(string jobPara, int priority)
        {
            return (ParseJobToSubsets(TSAppReqCmds.ParseTE.ToString(), jobPara, priority).ToArray());
        }

        /// <summary>
        /// Ermittelt Array von required Subsets für das Kommando SetIDCardsToDevice.
        /// Wird vom Eventloop auf Abschlussevent
        /// des SubTask-Loops(RequestStatus=Finished) aufgerufen.
        /// </summary>
        /// <param name="jobPara"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        protected virtual TSSubSet[] CreateSubSetsSetIdCardsToDevice(string jobPara, int priority)
        {
            // GetSubSets does not route through this method; it sends SetIDCardsToDevice jobs to
            // getIDCardSubSets. Overriding this method therefore leaves that path unchanged.
            return (ParseJobToSubsets(TSAppReqCmds.SetIDCardsToDevice.ToString(), jobPara, priority).ToArray());
        }

        /// <summary>
        ///Setzt die ToSend-Flags in der Tabelle IDCardsSetStates für die Karten die
        /// neu zu übertragen sind.
        ///Die Karten mit Änderungen in der ZL- und TL-Tabelle werden ebenfalls markiert.
        /// </summary>
        /// <returns>
        /// Anzahl der Karten, die zum Senden markiert wurden.
        /// </returns>
        protected int getIDCardsToSet(string jobPara, string job)
        {
            System.Diagnostics.Stopwatch s = new System.Diagnostics.Stopwatch();
            s.Start();

            long timeCalcSum = 0;
            long timeCalcLast = 0;
            // The steps below must run in order: prepare clears the flags, the validity step sets
            // ValidityNow, and the marking steps read ValidityNow to set ToSendNow. The returned
            // number is a sum of affected-row counts, not a count of distinct cards, so a card
            // flagged by two steps counts twice. getIDCardSubSets only compares it with 0.
            int anzIdCardsToSend = 0;

            //In Übermittlungsart umwandeln
            RENBETIX.TService.BusinessLayer.Service.TSEnvironment.TryParseSetIDCardToDeviceModes(jobPara, out TSSetIDCardToDeviceModes mode);


            /*****************
                *   Vorbereitung:
                *   Zunächst alle Einträge in der IDCards-Tabelle prüfen, ob ein entsprechender
                *   IDCardsSetState-Eintrag vorhanden ist
                *   und dort ToSendNow auf 0 und ValidityNow auf 0 setzen.
                * *************/
            IdCardSetStatesPrepare();
            // Prepare creates missing state rows for this device and zeroes ValidityNow and
            // ToSendNow, so flags left over from an earlier run cannot leak into this one.
            timeCalcLast = s.ElapsedMilliseconds;
            timeCalcSum = timeCalcSum + timeCalcLast;
            #region debug
            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                       TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                       @"IdCardSetStatesPrepare beendet",
                                       DeviceID, DeviceProtocol.ToString(),
                                       null, timeCalcLast);
            s.Restart();


            #endregion debug

            /*****************
             * 
             * Für alle Karten ValidtyNow auf 1 setzen, wenn 
             * die Zeitmodels der Karte passt
             * **************/

            SetIdCardsValidityNow(null);
            // The base SetIdCardsValidityNow throws NotImplementedException. Nothing here catches
            // it, so any terminal type that sends cards through this path must override it.
            timeCalcLast = s.ElapsedMilliseconds;
            timeCalcSum = timeCalcSum + timeCalcLast;
            #region debug
            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                       TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                       @"SetIdCardsValidityNow beendet",
                                       DeviceID, DeviceProtocol.ToString(),
                                       null, timeCalcLast);
            s.Restart();
            #endregion debug


            /***************
             * MODE SetIDCardToDeviceModes.AllCards 
             * Alle IDCards
             ******************/
            if ((mode & TSSetIDCardToDeviceModes.AllCards) > 0)
            {
                /********************
                 * ALLE IDC ToSendNow setzen
                 * ******************/
                anzIdCardsToSend = anzIdCardsToSend + MarkIdCardsToSend();

                /*********************
                * IDC mit geänderten Validity ToSendNow setzen und UpdEffMode zurücksetzen
                *********************/
                anzIdCardsToSend = anzIdCardsToSend + MarkIDCardsWithChangedValidityToSend();

                // In AllCards mode every card with ValidityNow = 1 is flagged, plus whatever the
                // subclass marks for changed validity. The ChangedValidity, ChangedUpdated and
                // ChangedPresence bits are not examined in this mode, because they are tested only
                // in the else branch.
                timeCalcLast = s.ElapsedMilliseconds;
                timeCalcSum = timeCalcSum + timeCalcLast;
                #region debug
                this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                           TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                           @"MarkIDCardsWithChangedValidityToSend beendet",
                                           DeviceID, DeviceProtocol.ToString(),
                                           null, timeCalcLast);
                #endregion debug





            }
            else
            {
                /***********************
                 * MODE SetIDCardToDeviceModes.ChangedIDCards 
                 **********************/

                /*******************
                 * IDC mit geänderten  gültigkeiten ToSendNow = 1 und UpdEffMode auf 0 setzen
                *******************/
                if ((mode & TSSetIDCardToDeviceModes.ChangedValidity) > 0)
                {
                    // The Changed* bits combine. With both ChangedValidity and ChangedUpdated set,
                    // both marking steps run and their counts are added.
                    anzIdCardsToSend = anzIdCardsToSend + MarkIDCardsWithChangedValidityToSend();

                    timeCalcLast = s.ElapsedMilliseconds;
                    timeCalcSum = timeCalcSum + timeCalcLast;
                    #region debug
                    this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                               TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                               @"MarkIDCardsWithChangedValidityToSend beendet",
                                               DeviceID, DeviceProtocol.ToString(),
                                               null, timeCalcLast);
                    s.Restart();
                    #endregion debug
                }


                /**************
                 * IDC mit geänderten Stammdaten ToSendNow gemäß UpdEffMode setzen
                 * ************/
                if ((mode & TSSetIDCardToDeviceModes.ChangedUpdated) > 0)
                {
                    // Flags cards whose master data changed since the last transfer, following the
                    // rules described at MarkUpdatedIDCardsToSend.
                    anzIdCardsToSend = anzIdCardsToSend + MarkUpdatedIDCardsToSend();
                    timeCalcLast = s.ElapsedMilliseconds;
                    timeCalcSum = timeCalcSum + timeCalcLast;
                    #region debug
                    this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                               TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                               @"MarkIDCardsWithChangedUpdatedToSend beendet",
                                               DeviceID, DeviceProtocol.ToString(),
                                               null, timeCalcLast);
                    s.Restart();
                    #endregion debug
                }

                /*******************
                 * IDC mit geänderten PresenceData ToSendNow = 1 
                - Offline-Terminals können diese Änderungen bekannt geben, wenn sie Online gehen.
                - Aus Performance-Gründen wird nur der zugehörige Presence-Datensatz als 
                  veränderte Karte behandelt.
                 * **** */
                if ((mode & TSSetIDCardToDeviceModes.ChangedPresence) > 0)
                {
                    // Presence-based marking returns 0 in this base class, so this bit has an
                    // effect only in terminal types that override it.
                    anzIdCardsToSend = anzIdCardsToSend + MarkIdCardsWithChangedPresenceToSend();
                    timeCalcLast = s.ElapsedMilliseconds;
                    timeCalcSum = timeCalcSum + timeCalcLast;
                    #region debug
                    this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                               TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                               @"MarkIdCardsWithChangedPresenceToSend beendet",
                                               DeviceID, DeviceProtocol.ToString(),
                                               null, timeCalcLast);
                    s.Restart();
                    #endregion debug
                }

            }/* SetIDCardToDeviceModes.AllCards */
            s.Stop();
            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                       TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                       "Zu sendende Karten=" + anzIdCardsToSend.ToString()
                                       + ". SetIDCardToDeviceModes = " + mode.ToString(),
                                       DeviceID, DeviceProtocol.ToString(),
                                       null, timeCalcSum);
            return anzIdCardsToSend;
        }

        /// <summary>
        /// Aligns the state tables with IDCards before each card run. Presence gets a row for every
        /// card that lacks one, regardless of device. IDCardSetStates gets a row for each card
        /// missing for this device, and then ValidityNow and ToSendNow are cleared for all of this
        /// device's rows. The insert comes before the update in the same batch, so newly added rows
        /// are cleared as well.
        /// </summary>
        protected void IdCardSetStatesPrepare()
        {
            SqlCommand cmd = this.sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = System.Data.CommandType.Text;

            //Presence  auffüllen
            cmd.CommandText = "INSERT Presence (CardCode) " +
                              " SELECT  CardCode FROM IDCards " +
                              "  WHERE CardCode not in (SELECT CardCode FROM Presence); \r\n";

            this.sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.Jobs, @" ergänzte Presence-Datesätze ");

            //IDCardSetStates zuordnen
            cmd = this.sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;


            cmd.CommandText =
             "INSERT IDCardSetStates (CardCode, DeviceID) "
             + " SELECT CardCode, @DeviceID "
             + "    FROM IdCards "
             + "    WHERE CardCode not in (select CardCode from IDCardSetStates where DeviceID=@DeviceID); \r\n";

            cmd.CommandText += "UPDATE IDCardSetStates SET "
                              + "   ValidityNow = 0 "
                              + ",ToSendNow   = 0 "
                              + " WHERE DeviceID=@DeviceID; \r\n";



            this.sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                            "DeviceID=" + deviceID.ToString() + "; IdCardSetStates vorbereiten");




        }


        /// <summary>
        ///Erzeugt die für spezifische TSDeviceData-Instanz notwendigen Subtasks.
        /// </summary>
        /// <param name="jobPara"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public virtual ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            // Base terminals have no hardware-definition subtasks, so for them GetSubSets relies
            // only on the action bits.
            return new ArrayList();
        }

        /// <summary>
        ///Liest die terminalspezifischen Parameter aus der Datenbank.
        /// </summary>
        /// <returns>DataSet Parameter </returns>
        public DataSet GetDeviceParaFromDB()
        {
            DataSet ds = new DataSet();
            string sql = "SELECT * FROM terminals" +
                         "  WHERE deviceID = " + this.deviceID.ToString();

            // The returned row count is not used, so callers have to check whether the Terminals
            // table has a row for this device.
            int iRows = this.sysEnv.DB.Fill(ds, "Terminals", sql);

            return (ds);
        }

        /// <summary>
        ///Erzeugt die für IdCards notwendigen Subtasks.
        ///Karten, die birets auf den Reader übertragen wurden, werden 
        ///nicht mehr übernommen.
        /// </summary>
        /// <param name="job"></param>
        /// <param name="jobPara"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        protected virtual ArrayList getIDCardSubSets(string job, string jobPara, int priority)
        {
            long timeCalcSum = 0;
            long timeCalcLast = 0;
            System.Diagnostics.Stopwatch s = new System.Diagnostics.Stopwatch();
            s.Start();

            ArrayList arrSub = new ArrayList();
            int idCardsCount = 0;
            int anzIdCardsToSend = 0;


            TSSetIDCardToDeviceModes mode;
            RENBETIX.TService.BusinessLayer.Service.TSEnvironment.TryParseSetIDCardToDeviceModes(jobPara, out mode);


            /*######## Prüfen ob Datei mit IDcards zum Senden existiert  ############*/
            if ((mode & TSSetIDCardToDeviceModes.UseIdCardFile) > 0)
            {
                // Looks for the card file under storageParaDirPath\<protocol>\ as "state" plus the
                // device number padded to five digits. For example, device 42 on ACX gives
                // ...\ACX\state00042.txt; if that file is absent, the shared ...\ACX\stateACX.txt
                // is tried.
                string prodFolderName = this.DeviceProtocol.ToString();
                string cardFilePath = sysEnv.storageParaDirPath
                                    + "\\" + prodFolderName
                                    + @"\state";
                string cardFileName = cardFilePath + deviceID.ToString().PadLeft(5, '0') + ".txt";

                if (!System.IO.File.Exists(cardFileName))
                {
                    cardFileName = cardFilePath + prodFolderName + ".txt";
                }


                // When a file is found, the database path is skipped entirely and only the file's
                // records are sent. If no file exists, the method continues with the normal
                // flagged-card query below.
                if (System.IO.File.Exists(cardFileName))
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(cardFileName);
                    // The file's last write time is carried in every subset as IDCardFileDate.
                    DateTime lwt = fi.LastWriteTime;


                    idCardsCount = 0;
                    anzIdCardsToSend = 0;
                    string teleRecord = "";
                    // idCardsCount counts accepted records in the current batch. In this branch
                    // anzIdCardsToSend counts lines processed, which is how the last line is
                    // detected.
                    string[] records = System.IO.File.ReadAllLines(cardFileName);
                    foreach (string rec in records)
                    {
                        if (!this.GetCardCodeFromIDCardTele(rec).Equals(""))
                        {
                            // Accepted records are joined with a trailing degree sign after each
                            // one as the separator.
                            teleRecord = teleRecord + rec + "°";
                            idCardsCount++;

                        }
                        anzIdCardsToSend++;
                        if (((idCardsCount == 2) | (anzIdCardsToSend == records.Length)) && !teleRecord.Equals(""))
                        {

                            arrSub.Add(new TSSubSet(TSAppReqCmds.SetIDCardsToDevice, jobPara.Trim() + " IDCardData=" + teleRecord + "; IDCardFileDate=" + lwt.ToString() + ";", priority));
                            teleRecord = "";
                            idCardsCount = 0;
                        }
                    }
                    return arrSub;
                }
            }


            /*###########Normale Kundenherangehensweise  ############*/
            timeCalcLast = s.ElapsedMilliseconds;
            timeCalcSum = timeCalcSum + timeCalcLast;
            #region debug
            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                  TSEnvironment.ResMgr.GetString("sDebug"),
                                  "Karten senden. SetIDCardToDeviceMode=" + mode.ToString(),
                                  deviceID, DeviceProtocol.ToString(),
                                  null, timeCalcLast);

            s.Restart();
            #endregion debug


            /*PREPARE-PROZEDUR soll für zu sendende Karten ToSendNow-Flag=1 in der IDCardSetStates-Tabelle setzen*/
            if (getIDCardsToSet(jobPara, job) == 0)
            {
                // When no card was flagged, the empty list is returned before the state table is
                // queried.
                timeCalcLast = s.ElapsedMilliseconds;
                timeCalcSum = timeCalcSum + timeCalcLast;
                #region debug
                this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                      TSEnvironment.ResMgr.GetString("sDebug"),
                                      @"Keine IDCards-SubSets erzeugt. Keine Karten zu senden",
                                      deviceID, DeviceProtocol.ToString(),
                                      null, timeCalcLast);

                s.Stop();
                #endregion debug
                return arrSub;
            }

            // Reads only rows flagged ToSendNow for this device. getIDCardsToSet has just set
            // those flags, so that call must come first.
            string sqlIdCards = "SELECT CardCode FROM IDCardSetStates "
                                + " WHERE ToSendNow= 1 AND DeviceID=" + deviceID.ToString();

            DataSet dsIdCards = new DataSet();
            sysEnv.DB.Fill(dsIdCards, "IDCards", sqlIdCards);


            idCardsCount = 0;
            string cardCodes = "";

            foreach (DataRow dr in dsIdCards.Tables["IDCards"].Rows)
            {
                string cardCode = (string)dr["CardCode"];

                cardCodes = cardCodes + cardCode.Trim() + ",";
                idCardsCount++;

                // Emits the codes in batches of sysEnv.IdCardsSubTaskCount, each code followed by
                // a comma. With 50 per batch and 120 flagged cards, the subsets hold 50, 50 and 20
                // codes, and the last batch is closed by the row-count test.
                if (idCardsCount % sysEnv.IdCardsSubTaskCount == 0 | idCardsCount == dsIdCards.Tables["IDCards"].Rows.Count)
                {
                    // Keeps the original jobPara in front of the " IDCards=" list, so each subset
                    // carries the same mode flags as the job that produced it.
                    arrSub.Add(new TSSubSet(TSAppReqCmds.SetIDCardsToDevice, jobPara.Trim() + " IDCards=" + cardCodes + ";", priority));
                    cardCodes = "";
                }
            }
            timeCalcLast = s.ElapsedMilliseconds;
            timeCalcSum = timeCalcSum + timeCalcLast;
            s.Stop();


            // The first log reports the duration of the last step; the second reports the total
            // time together with the number of subsets.
            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                   TSEnvironment.ResMgr.GetString("sDebug"),
                                   @"IDCard SubSet erzeugen beendet",
                                   deviceID, DeviceProtocol.ToString(),
                                   null, timeCalcLast);


            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                                    TSEnvironment.ResMgr.GetString("sDebug"),
                                    @"IDCard SubSet erzeugen: Anzahl=" + arrSub.Count,
                                    deviceID, DeviceProtocol.ToString(),
                                    null, timeCalcSum);

            return (arrSub);
        }



        /// <summary>
        ///Ermittelt Area-Zone-Masteradressenänderungen aufgrund des übergebenen Terminalstatus.
        /// </summary>
        /// <param name="where">"where"-Klausel für das auch von den AH verwendete SQL-Statement</param>
        public void ExtractAreaZone(string where)
        {

            // Drops an earlier ExtractAreaZone table first, because filling into an existing table
            // would add the new rows to the old ones.
            if (this.deviceDataSet.Tables.Contains("ExtractAreaZone"))
                this.deviceDataSet.Tables.Remove("ExtractAreaZone");

            this.ExtractAreaZone(where, this.deviceDataSet);

        }

        /// <summary>
        ///Gängiger SQL-Query-Text für die Ermittlung der Area-Zone-Masteradressenänderungen.
        /// </summary>
        /// <param name="where">"where"-Klausel für das auch von den AH verwendete SQL-Statement</param>
        /// <param name="ds">Zu ergänzendes DataSet</param>
        public void ExtractAreaZone(string where, DataSet ds)
        {
            /********SQL-Query anpassen*****************/
            string sqlExtractAreaZone =
            "SELECT "
            + " cr.ConnectionNo AS ReaderNo, "
            + " do.ConnectionNo AS DoorNo, "
            + " do.Description AS DoorDesc, "
            + " ea.AreaZoneId as EnteredAreaZone, "
            + " et.EntranceID "
            + "FROM Doors do ,CardReaders cr ,Entrances et, EnteredAreaZonesEntrances ea,Hardware hw, Terminals tm "
            + "WHERE et.CardReader = cr.DeviceID "
            + " AND et.Door = do.DeviceID "
            + " AND do.Connected = 1 "
            + " AND cr.Connected = 1 "
            + " AND do.DeviceID = hw.DeviceID "
            + " AND tm.DeviceID = hw.Parent "
            + " AND hw.Parent = " + this.DeviceID.ToString()
            + " AND ea.entranceid = et.entranceid ";

            // Returns one row per entrance whose connected reader and connected door belong to
            // this terminal, along with the area zone entered through that entrance. Doors are
            // tied to the terminal through Hardware.Parent. A caller's clause is ANDed in
            // unchanged and may use the aliases do, cr, et, ea, hw and tm.
            if (!string.IsNullOrEmpty(where))
                sqlExtractAreaZone = sqlExtractAreaZone + " AND (" + where + ") ";

            // Sorting by reader and then door keeps the rows of each reader together.
            sqlExtractAreaZone = sqlExtractAreaZone + " ORDER BY readerNo, doorno";

            int iRows = sysEnv.DB.Fill(ds, "ExtractAreaZone", sqlExtractAreaZone);


        } //ExtractAreaZone

        /// <summary>
        ///Liefert die Strukturdefinition/Tabellendefinition einer terminalspezifischen Struktur.
        ///Für die TSDatagrammer-Telegrammstrukturen kann auch die XML-Datei ausgewertet werden.
        ///Diese Methode ist dann zu überschreiben.
        /// </summary>
        /// <param name="structName">Name der Struktur</param>
        /// <returns>Ergebnis ist neue Instanz von System.Data.DataTable.</returns>
        public virtual DataTable GetStructureDef(string structName)
        {
            // Null means this base type defines no structures, so callers must handle a null
            // table.
            return (null);
        }


        /// <summary>
        ///Liefert die Instanz einer terminalspezifischen Struktur
        /// </summary>
        /// <param name="structName">Name der Struktur</param>
        /// <returns>Ergebnis ist Instanz von Struct.</returns>
        public virtual object GetStructureObject(string structName)
        {
            return (null);
        }

        /// <summary>
        ///Liest Tabelte der geholten, noch nicht geparsten TE aus Datenbank
        ///nach terminalspezifischen Kriterien. 
        /// </summary>
        /// <param name="force">Force Parsen</param>
        /// <returns></returns>
        public virtual DataSet GetUnparsedTE(bool force)
        {
            DataSet dsUnparsedTE = new DataSet();

            // Picks at most 1000 events of this device that still carry raw text and have
            // TEStorageState 2. Without force, an event is taken only if its last parse attempt is
            // more than 60 minutes old, and a null parse time counts as long past.
            // UpdateTEParseTime stamps failed attempts, so a failing event comes back about
            // hourly. UpdateTE2ParsedTE moves a successful event to state 3 with UnparsedTE null,
            // so it drops out of this query.
            sysEnv.DB.Fill(dsUnparsedTE, "UnparsedTE",
                           "SELECT TOP(1000) * FROM te WHERE UnparsedTE IS NOT NULL " +
                           " AND TEStorageState = 2" +
                           (force? "" : " AND ISNULL(TEParseTime, CONVERT(datetime,'2000-01-01 00:00:00',120)) < DATEADD(mi,-60, getdate()) ") +
                           " AND DeviceID = " + this.deviceID.ToString());


                return (dsUnparsedTE);
        }

		/// <summary>
		/// Erzeuge SelectList-Tabellen im DataSet DeviceDataSet für terminalspezifische Listen.
		/// </summary>
		/// <param name="listName">
		///Name der Liste 
		///Default=FGSelectList OR InfoSelectList 
		/// </param>
		public virtual void GetSelectListData(string listName)
		{
			// Delegates with TSListTypes.Unknown as the list type.
			GetSelectListData(listName, TSListTypes.Unknown);
		}

		/// <summary>
		/// Erzeuge SelectList-Tabellen im DataSet DeviceDataSet für terminalspezifische Listen.
		/// </summary>
		/// <param name="listName">
		///Name der Liste 
		///Default=FGSelectList OR InfoSelectList 
		/// </param>
		public virtual void GetSelectListData(string listName, TSListTypes listType)
        {
            /*########Input-Parameter checken#########*/
            string filterList = "t.FGSelectList OR sl.SelectListID = t.InfoSelectList";
            // filterList completes the join text "sl.SelectListID = " + filterList. By default it
            // becomes sl.SelectListID = t.FGSelectList OR sl.SelectListID = t.InfoSelectList,
            // matching either list of the terminal. The names InfoSelectList or FGSelectList, in
            // any letter case, narrow it to one column; any other name keeps the default.
            if (!string.IsNullOrEmpty(listName))
            {
                if (listName.Equals("InfoSelectList", StringComparison.OrdinalIgnoreCase))
                {
                    filterList = " t.InfoSelectList";
                }
                if (listName.Equals("FGSelectList", StringComparison.OrdinalIgnoreCase))
                {
                    filterList = " t.FGSelectList";
                }
            }


			/********DataSet initialisieren*****************/
			string sqlSelectLists =
				   "SELECT sl.*, sle.*  " +
				   "  FROM SelectListEntries sle " +
				   "  INNER JOIN SelectListsSelectListEntries slsle ON sle.SelectListEntryID = slsle.SelectListEntryID " +
				   "  INNER JOIN SelectLists sl ON slsle.SelectListID= sl.SelectListID " +
				   "  INNER JOIN Terminals t ON (sl.SelectListID = " + filterList + ") " +
				   " WHERE t.DeviceID = " + DeviceID.ToString() +
				   " AND getdate() <= ISNULL(dateadd(dd,1,sle.ValidToDate),CONVERT(datetime,'2099-12-31 23:59:59',120))  " +
				   " AND ISNULL(sle.Disabled,0) = 0  " +
				   " ORDER BY sl.SelectListId ASC, OrderKey ASC, EntryText ASC;";

			// The list name also serves as the target table name in DeviceDataSet. Entries are
			// kept until one day after their ValidToDate, entries without ValidToDate are kept
			// indefinitely, and disabled entries are left out.
			Int32 iRows = sysEnv.DB.Fill(this.DeviceDataSet, (listName), sqlSelectLists);


			// A negative count from Fill is treated as a failure and logged together with the SQL;
			// nothing is thrown.
			if (iRows < 0)
			{
				sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL,
								   TSEnvironment.ResMgr.GetString("sFillDataSet"), "Fehler beim Ermitteln der SelectLists; SQL="
								   + sqlSelectLists, DeviceID, DeviceProtocol.ToString());
			}//if .iRows


			
        }


        /// <summary>
        ///Liest die aktuelle Selectliste aus der DB.
        /// </summary>
        /// <returns></returns>
        public virtual DataTable GetSelectLists()
        {
            return (null);
        }

		/// <summary>
		/// Update der TE nach dem Parsen
		/// </summary>
		/// <param name="te"></param>
		/// <param name="tEventID"></param>
		/// <param name="errorCount"></param>
		/// <param name="parseSaveOk"></param>
		public void UpdateTE2ParsedTE(TEStruct te, long tEventID, ref int errorCount, ref int parseSaveOk)
		{
			// The start ticks feed the elapsed time in the exception log. Ticks are 100 ns each,
			// so dividing the difference by 10000 gives milliseconds.
			long ticksBackup = DateTime.Now.Ticks;
			bool sendErrorFlag = false;

			#region Behandeln gelesene Felder

			/************
			 *Schreiben gelesene Felder
			  */
			try
			{
				SqlCommand updTECmd = this.sysEnv.DB.CreateSqlCommand();
				updTECmd.CommandType = System.Data.CommandType.Text;

				// One batch carries the UPDATE of the event row followed by an INSERT into
				// TEExtended for each non-blank extended value, so all of it is sent with a single
				// ExecuteNonQuery.
				updTECmd.CommandText = "UPDATE TE SET "
						+ "  CardCode = @CardCode "
						+ "  ,TEventTime =@TEventTime "
						+ "  ,TEventType =@TEventType "
						+ "  ,TESubType =@TESubType "
						+ "  ,PIN =@TEPin "
						+ "  ,TEParFG=@TEParFG "
						+ "  ,DoorNo=@DoorNo "
						+ "  ,ReaderNo=@ReaderNo "
						+ "  ,TEStorageState=@TEStorageState "
						+ "  ,Extended1=@Extended1 "
						+ "  ,Extended2=@Extended2 "
						+ "  ,Extended3=@Extended3 "
						+ "  ,Extended4=@Extended4 "
						+ "  ,Extended5=@Extended5 "
						+ "  ,Extended6=@Extended6 "
						+ "  ,InputOutputNo=@InputOutputNo "
						+ "  ,UnparsedTE= @UnparsedTE "

						+ "  ,TEParseTime= @TEParseTime "
						+ "  WHERE TEventID = @TEventID; ";

				updTECmd.Parameters.Add("@TEventID", SqlDbType.Int).Value = tEventID;
				updTECmd.Parameters.Add("@CardCode", SqlDbType.Char).Value = te.TECardCode;
				updTECmd.Parameters.Add("@TEventTime", SqlDbType.DateTime).Value = te.TEventTime;
				updTECmd.Parameters.Add("@TEventType", SqlDbType.Int).Value = te.TEventType;
				updTECmd.Parameters.Add("@TESubType", SqlDbType.Int).Value = te.TESubType;
				updTECmd.Parameters.Add("@TEParFG", SqlDbType.Char).Value = te.TEParFG;
				updTECmd.Parameters.Add("@DoorNo", SqlDbType.Int).Value = te.DoorNo;
				updTECmd.Parameters.Add("@ReaderNo", SqlDbType.Int).Value = te.ReaderNo;
				// TEParseTime records this attempt, which GetUnparsedTE's 60-minute filter reads
				// later.
				updTECmd.Parameters.Add("@TEParseTime", SqlDbType.DateTime).Value = System.DateTime.Now;
				// A missing InputOutputNo is written as NULL.
				if (!te.InputOutputNo.HasValue)
				{
					updTECmd.Parameters.Add("@InputOutputNo", SqlDbType.Int).Value = System.DBNull.Value;
				}
				else
				{
					updTECmd.Parameters.Add("@InputOutputNo", SqlDbType.Int).Value = te.InputOutputNo;
				}

				// Storage state 3 and a null UnparsedTE take the row out of GetUnparsedTE, which
				// selects state 2 rows that still have raw text.
				updTECmd.Parameters.Add("@TEStorageState", SqlDbType.Int).Value = 3;
				updTECmd.Parameters.Add("@UnparsedTE", SqlDbType.NVarChar).Value = System.DBNull.Value;

				// Empty optional strings are stored as NULL rather than as empty text; Extended1
				// to Extended6 below follow the same rule.
				if (String.IsNullOrEmpty(te.TEPIN))
				{
					updTECmd.Parameters.Add("@TEPin", SqlDbType.NVarChar).Value = System.DBNull.Value;
				}
				else
				{
					updTECmd.Parameters.Add("@TEPin", SqlDbType.NVarChar).Value = te.TEPIN;
				}


				if (String.IsNullOrEmpty(te.Extended1))
				{
					updTECmd.Parameters.Add("@Extended1", SqlDbType.NVarChar).Value = System.DBNull.Value;
				}
				else
				{
					updTECmd.Parameters.Add("@Extended1", SqlDbType.NVarChar).Value = te.Extended1;
				}

				if (String.IsNullOrEmpty(te.Extended2))
				{
					updTECmd.Parameters.Add("@Extended2", SqlDbType.NVarChar).Value = System.DBNull.Value;
				}
				else
				{
					updTECmd.Parameters.Add("@Extended2", SqlDbType.NVarChar).Value = te.Extended2;
				}

				if (String.IsNullOrEmpty(te.Extended3))
				{
					updTECmd.Parameters.Add("@Extended3", SqlDbType.NVarChar).Value = System.DBNull.Value;
				}
				else
				{
					updTECmd.Parameters.Add("@Extended3", SqlDbType.NVarChar).Value = te.Extended3;
				}

				if (String.IsNullOrEmpty(te.Extended4))
				{
					updTECmd.Parameters.Add("@Extended4", SqlDbType.NVarChar).Value = System.DBNull.Value;
				}
				else
				{
					updTECmd.Parameters.Add("@Extended4", SqlDbType.NVarChar).Value = te.Extended4;
				}

				if (String.IsNullOrEmpty(te.Extended5))
				{
					updTECmd.Parameters.Add("@Extended5", SqlDbType.NVarChar).Value = System.DBNull.Value;
				}
				else
				{
					updTECmd.Parameters.Add("@Extended5", SqlDbType.NVarChar).Value = te.Extended5;
				}

				if (String.IsNullOrEmpty(te.Extended6))
				{
					updTECmd.Parameters.Add("@Extended6", SqlDbType.NVarChar).Value = System.DBNull.Value;
				}
				else
				{
					updTECmd.Parameters.Add("@Extended6", SqlDbType.NVarChar).Value = te.Extended6;
				}


				/********TEExtended schreiben*********************/
				int extendedIndex = 0;
				// Parameter names are numbered by extendedIndex, which advances only when a value
				// is written. Keys A (blank), B and C give @TEExtName0/@TEExtVal0 for B and
				// @TEExtName1/@TEExtVal1 for C, so the names stay unique within the batch.
				foreach (string fieldNameKey in te.TEExtended.Keys)
				{
					string fieldName = fieldNameKey.Trim();
					string fieldNamePara = "@TEExtName" + extendedIndex.ToString();
					string fieldValuePara = "@TEExtVal" + extendedIndex.ToString();
					// A null value counts as empty. Names and values are trimmed, and a blank
					// value adds no row.
					string fieldValue = ((string)te.TEExtended[fieldNameKey] ?? "").Trim();
					if (!fieldValue.Equals(""))
					{
						updTECmd.Parameters.Add(fieldNamePara, SqlDbType.NVarChar).Value = fieldName;
						updTECmd.Parameters.Add(fieldValuePara, SqlDbType.NVarChar).Value = fieldValue;
						updTECmd.CommandText = updTECmd.CommandText
									+ "INSERT INTO TEExtended (teventid, fieldname, fieldvalue) "
									+ " VALUES (@TEventID, " + fieldNamePara + " ," + fieldValuePara + ");";
						extendedIndex++;
					}
				}//foreach

				// A negative result from ExecuteNonQuery is treated as a failed save.
				if (sysEnv.DB.ExecuteNonQuery(updTECmd) < 0)
				{
					sendErrorFlag = true;
					sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sParseTE"),
						"Geparstes Terminalereignis TEventID=" + tEventID.ToString() + " konnte nicht in Datenbank gespeichert werden.",
					   DeviceID, DeviceProtocol.ToString(), "Error");
				}
				else
				{
					sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sParseTE"), "TEventID=" + tEventID.ToString() + " erfolgreich geparst und gespeichert. ",
							 DeviceID, DeviceProtocol.ToString(), "Ok");
				}
			}//try

			catch (Exception ex)
			{
				sendErrorFlag = true;
				sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sParseTE"),
					ex.ToString(), DeviceID, DeviceProtocol.ToString(), null, (System.DateTime.Now.Ticks - ticksBackup) / 10000);
			}

			#endregion


			// Exactly one of the two ref counters is raised per call, so callers can total the
			// results over a run of events. A failed save or any exception counts as an error.
			if (sendErrorFlag)
			{
				errorCount = errorCount + 1;
			}
			else
			{
				parseSaveOk = parseSaveOk + 1;
            }
		}


		/// <summary>
		/// Update des UPDATE TE nach einem Parsen-Fehler
		/// </summary>
		/// <param name="tEventID"></param>
		public void UpdateTEParseTime(long tEventID)
        {
            long ticksBackup = DateTime.Now.Ticks;

            #region Speichern
            try
            {
                SqlCommand updTECmd = this.sysEnv.DB.CreateSqlCommand();
                updTECmd.CommandType = System.Data.CommandType.Text;
                
                // Only the parse time changes; the raw text and storage state stay as they are.
                // GetUnparsedTE without force therefore skips this event for the next 60 minutes
                // and then offers it again.
                updTECmd.CommandText = "UPDATE TE SET "

                        + "TEParseTime= @TEParseTime "
                        + " WHERE TEventID = @TEventID;";

                updTECmd.Parameters.Add("@TEventID", SqlDbType.Int).Value = tEventID;
                updTECmd.Parameters.Add("@TEParseTime", SqlDbType.DateTime).Value = System.DateTime.Now;

                if (sysEnv.DB.ExecuteNonQuery(updTECmd) < 0)
                {
                    sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL,
                       TSEnvironment.ResMgr.GetString("sParseTE"),
                       "Terminalereignis TEventID=" + tEventID.ToString() + " Fehler bei Update ParseTime.",
                       DeviceID, DeviceProtocol.ToString(), "Error");
                }
                else
                {
                    sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                                           TSEnvironment.ResMgr.GetString("sParseTE"),
                                           "TEventID=" + tEventID.ToString() + "  Update ParseTime.",
                                           DeviceID, DeviceProtocol.ToString(), "Ok");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the elapsed milliseconds and not rethrown.
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System,
                   TSEnvironment.ResMgr.GetString("sParseTE"),
                   ex.ToString(), DeviceID, DeviceProtocol.ToString(), null, (System.DateTime.Now.Ticks - ticksBackup) / 10000);
            }
            #endregion

        }

        /// <summary>
        ///Setzt die ToSend-Flags in der Tabelle IDCardsSetStates für die Karten die zu senden sind
        ///(neu aufgenommen oder geändert)
        /// </summary>
        /// <returns>
        /// Anzahl der Karten, die zum Senden markiert wurden.
        /// </returns>
        protected virtual int MarkIdCardsToSend()
        {
            int result = 0;

            SqlCommand cmd = this.sysEnv.DB.CreateSqlCommand();

            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            // Flags every state row of this device that the validity step marked ValidityNow = 1;
            // invalid cards are not flagged here. The result is the number of rows the update
            // touched.
            cmd.CommandText =
                              "UPDATE IDCardSetStates SET "
                              + "ToSendNow = 1 "
                              + " WHERE DeviceID = @DeviceID "
                              + "   AND ValidityNow = 1 ";

            result = result + this.sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                                 "alle gültigen IDCards ToSend markiert");

            return (result);
        }

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		protected virtual int MarkIdCardsWithChangedPresenceToSend()
		{

			// Base terminals track no presence changes, so nothing is marked and 0 is added to the
			// caller's count.
			return (0);
		}
		/// <summary>
		/// Setzt Flags für Invalid gewordene Karten auf ToSend an die JC-Terminals
		/// (bei Durchlass-Terminals nicht möglich, deshalb überschrieben).
		/// </summary>
		/// <returns></returns>
		protected virtual int MarkInvalidIDCardsToSend()
		{
			/********
			 Alle Karten ermiteln, die invalid geworden sind und deren UpdateChanges auf Ausführung
			 gemäß Setzungen der Stammdaten-Wirkungszeit (Datensatzbezogen)  und 
			 terminalbezogene Stammdatenwirkungszeit und zeitmodellbezogene STammdatenwirkungszeit gesetzt sind.

		   ********************/
			int result = 0;


			SqlCommand cmd = this.sysEnv.DB.CreateSqlCommand();
			cmd.CommandType = System.Data.CommandType.Text;
			cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
			cmd.Parameters.Add("@UpdEffValidity", SqlDbType.Int).Value = (int)TSUpdateEffectModes.Validity;

			// SqlInValidIdCards with validityChanged set selects cards that are invalid now but
			// were last sent as valid, meaning those that turned invalid since the last transfer.
			string IDinValidSql = SqlInValidIdCards(null, true);

			// Among those cards, rows that are already flagged are skipped, and only rows whose
			// UpdateEffectMode contains the Validity bit are flagged. The inner query is used as a
			// derived table, so only its Cardcode column matters.
			cmd.CommandText = cmd.CommandText +
					  "UPDATE idcardsetstates SET "

					+ "ToSendNow = 1 "

					+ "   WHERE Cardcode IN (SELECT Cardcode FROM (" + IDinValidSql + ") as IdCards) " +
					  "     AND ISNULL(ToSendNow, 0) = 0 " +

					  "    AND (UpdateEffectMode & @UpdEffValidity) > 0 " +

					  "     AND deviceid = @DeviceID";

			result = this.sysEnv.DB.ExecuteNonQuery(cmd);

			// Logs the affected-row count together with the full SQL text.
			this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
						   TSEnvironment.ResMgr.GetString("sDebug"),
						   "Ungültig gewordene Karten ermitteln und zum Senden setzen. affectedRows =" + result.ToString() + "; " + cmd.CommandText, deviceID, DeviceProtocol.ToString());

			return (result);
		}
		/// <summary>
		/// Setzt Flags für Karten, deren Stammdaten sich verändert haben und
		/// die gemäß UpdateEffectMode=ONLYVALIDITY/STAMMDATEN an
		/// die Terminals gesendet werden sollen.
		/// </summary>
		/// <returns></returns>
		protected  virtual int MarkIDCardsWithChangedValidityToSend()
        {
            // The base version marks nothing and returns 0, including in the AllCards path.
            // Changed-validity handling belongs to terminal types that override this method.
            return (0);
        }

        /// <summary>
        ///Setzt die ToSendNow-Flags in Tabelle IdCardSetStates auf 1
        /// für Karten, deren Änderungen übertragen werden sollen.
        /// Nimmt die Festlegungen aus den Update-Wirkungszeiten.
        /// </summary>
        /// <returns></returns>
        protected virtual int MarkUpdatedIDCardsToSend()
        {
            int result = 0;

            /********
             Alle karten ermiteln, die geändert worden sind und deren UpdateChanges auf Ausführung
             gemäß Setzungen der Stammdaten-Wirkungszeit (Datensatzbezogen)  und 
             terminalbezogene Stammdatenwirkungszeit und zeitmodellbezogene STammdatenwirkungszeit gesetzt sind.

           ********************/

            SqlCommand cmd = this.sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            cmd.Parameters.Add("@UpdEffValidity", SqlDbType.Int).Value = (int)TSUpdateEffectModes.Validity;
            // Bound from UpdEffectMode at the moment of the call.
            cmd.Parameters.Add("@UpdEffMode", SqlDbType.Int).Value = (int)this.UpdEffectMode;
            // A row is flagged when the card's LastTSUpdate is newer than the one recorded at the
            // last transfer, its UpdateEffectMode shares a bit with Validity or with the current
            // UpdEffectMode, and it is not already flagged. A state row with UpdateEffectMode 0 is
            // never flagged here, whatever changed on the card.
            cmd.CommandText = "UPDATE IDCardSetStates SET "

                            + "ToSendNow = 1 "

                            + " WHERE DeviceID = @DeviceID" +
                              "    AND ISNULL(ToSendNow,0) = 0" +
                              "    AND CardCode IN (" +
                              "    SELECT c.CardCode FROM IDCards c,IDCardSetStates s " +
                              "       WHERE  c.CardCode = s.CardCode " +
                              "         AND  c.LastTSUpdate > s.LastTSUpdateInLastSetting " +
                              "         AND  s.DeviceID = @DeviceID " +
                              "         AND ((s.UpdateEffectMode & @UpdEffValidity) > 0 " +
                              "           OR (s.UpdateEffectMode & @UpdEffMode) > 0" +
                              "         )" +
                              "    )" +
                              "   AND LastSendTime IS NOT NULL;"; /*Karten, die noch nicht existieren, dürfen
                                                                     * nicht aufgenommen werden.*/
            result = this.sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                                               "stammdatenmässig geänderte IDCards ");
            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                                            TSEnvironment.ResMgr.GetString("sDebug"),
                                            "Geänderte Karten ermitteln und zum Senden setzen. affectedRows =" + result.ToString() + "; " + cmd.CommandText, deviceID, DeviceProtocol.ToString());

            return (result);
        }

        /// <summary>
        /// Setzt das Validity-Flag
        /// und ggf. Zugriffsprofile,Türzeitzn und Feiertage
        /// der Tabelle idCardsSetStates:
        /// nach Überprüfung der zeitlichen Gültigkeit der zugehörigen
        /// Karte zum aktuellen Zeitpunkt.
        /// Zeitzonenprofile sind typ-abhängig!
        /// </summary>
        /// <param name="where">Where-Bedingung</param>
        public virtual void SetIdCardsValidityNow(string where)
        {
            // The base class has no validity rules. getIDCardsToSet calls this unconditionally, so
            // every terminal type that sends cards must override it.
            throw new NotImplementedException("Methode für diesen Terminaltyp nicht implementiert");
        }

        /// <summary>
        /// Synchronisiert bei nur auf Tastatureingabe basierten Zugangsterminals die
        /// Pin-bezogenen Datensätze in der IdCardSetStates-Tabelle umsetzen.
        /// Diese führt bspw. in Exe-Systemen dazu, dass die Pin-bezogenen IDCardSetstates-Einträge
        /// nicht gelöscht sondern aktualisiert werden, falls andere PINs vergeben worden sind.
        /// </summary>
        /// <returns></returns>
        public virtual int SyncPinIdCardSetStates(string pin)
        {
            // Base terminals have no PIN-only state rows to sync, so 0 rows are reported.
            return (0);
        }

        /// <summary>
        ///Idcard-SetStateTabele zu diesem Terminal ist als "nicht gültig gesendet" markieren, in Ent- und Durchlassterminals
        ///muss die Karte im RAM, falls vorhanden, überschrieben werden.
        /// </summary>
        public virtual void IDCardSetStatesClearCards()
        {
            long ticksBackup = DateTime.Now.Ticks;
            SqlCommand cmd = this.sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
            // Clearing the last-sent fields makes cards look as if they were never sent.
            // MarkUpdatedIDCardsToSend then skips them because LastSendTime is null, and
            // SqlInValidIdCards with validityChanged no longer matches them. SqlValidIdCards with
            // validityChanged does match them, because ISNULL turns the cleared
            // ValidityInLastSetting into 0. Only rows that had been sent are touched.
            cmd.CommandText = "  UPDATE IDCardSetStates SET "
                             + "   ValidityInLastSetting     = null "
                             + "  ,LastSendTime              = null "
                             + "  ,LastSendData              = null"
                             + "  WHERE DeviceID=@DeviceID"
                             + "    AND LastSendTime IS NOT NULL; ";

            int result = this.sysEnv.DB.ExecuteNonQuery(cmd);

            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                                         TSEnvironment.ResMgr.GetString("sDebug"),
                                         "IDCardSetStates aktualisiert. " + result.ToString().Trim() + " Karten als nie gesendet gesetzt.",
                                         DeviceID, DeviceProtocol.ToString());

        }
#pragma warning restore RECS0017 // Method with Boolean return type is ignoring method call result.
        /// <summary>
        ///Setzt die Felder UpdateEffectMode und ToSendNow der Tabelle IdCardSetStates auf Null
        ///nach der Whereclausel.
        /// </summary>
        public virtual void ResetIDCardSetStates(string whereIDCardsClausel)
        {
            long ticksBackup = DateTime.Now.Ticks;
            SqlCommand cmd = this.sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
            // The clause is inserted unconditionally inside AND ( ), so it must be a non-empty SQL
            // condition.
            cmd.CommandText = "UPDATE IDCardSetStates SET "
                              + "   ToSendNow         = 0 "
                              + "  ,UpdateEffectMode  = 0 "
                              + " WHERE DeviceID=@DeviceID"
                              + "    AND (" + whereIDCardsClausel + "); ";

            // Every "s." in the entire command text is removed, so a clause written for the
            // aliased set-state table runs on the bare table. For example, "s.CardCode = 1"
            // becomes "CardCode = 1".
            cmd.CommandText = cmd.CommandText.Replace("s.", "");

            int result = this.sysEnv.DB.ExecuteNonQuery(cmd);

            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                                         TSEnvironment.ResMgr.GetString("sDebug"),
                                         "IDCardSetStates aktualisiert. " + result.ToString().Trim() + " UpdateEffectMode rückgesetzt. SQL-Where: " + cmd.CommandText,
                                         DeviceID, DeviceProtocol.ToString());

        }

        /// <summary>
        ///Zusätzliche Daten vom Terminal holen, für das Client-DASHBOARD.
        ///Die DataSets für typwahängige Informationen (bspw. Gruppen) werden auf dem Terminal in das Infoset abgelegt.
        ///
        /// </summary>
        public virtual DataSet GetAdditionalData(params object[] para)
        {

            // Base terminals have no dashboard extras, so an empty DataSet is returned rather than
            // null.
            return (new DataSet());

        }
#pragma warning disable IDE0060 // Nicht verwendete Parameter entfernen 


        /// <summary>
        ///Prüft ob ein PIN in der ID-Kartentabelle enthalten ist und liefert ggf den Kartencode.
        ///Die Funktion ist dann leer, wenn die an die Terminals gesendeten IDCards keine PINs haben
        ///und zu der Übertragung nur die Kartencodes genutzt werden.
        /// </summary>
        /// <param name="pin"></param>
        /// <returns></returns>
        public virtual string SelectCardCodeForPin(string pin)
        {
            // "Pincode" is the fallback returned for a blank PIN, no match, several matches, an
            // empty stored code or an exception. Only a single matching row yields a real card
            // code.
            string cardCode = "Pincode";
            DataSet dsIDCards = new DataSet();

            if (string.IsNullOrWhiteSpace(pin))
            {
                this.sysEnv.DB.LogEvent(TSLogCategories.Error |TSLogCategories.SQL,
                                TSEnvironment.ResMgr.GetString("sCheckPin"),
                                "Leerer PIN. Kartencode kann nicht ermitteln werden.",
                                this.deviceID, this.DeviceProtocol.ToString());
                return (cardCode);
            }

            try
            {
                // The PIN is trimmed and its single quotes are doubled before it is placed inside
                // the literal.
                string sql = "SELECT Cardcode " +
                             " FROM idcards" +
                             " WHERE pin = '" + pin.Trim().Replace("'", "''") + "'";
                int iRows = this.sysEnv.DB.Fill(dsIDCards, "IDCards", sql);
                // The branch depends on the row count from Fill: 0 logs a debug note, 1 reads the
                // code, and more than 1 logs the ambiguity and keeps the fallback.
                if (iRows < 1)
                {
                    this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                                               TSEnvironment.ResMgr.GetString("sCheckPin"),
                                               "Datensatz für PIN nicht gefunden. Wert ist kein Pin oder Pin nicht vorhanden.",
                                               this.deviceID, this.DeviceProtocol.ToString());
                }
                else if (iRows == 1)
                {
                    DataTable dt = dsIDCards.Tables["IDCards"];
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        cardCode = dt.Rows[0]["Cardcode"].ToString().Trim();
                        if (string.IsNullOrEmpty(cardCode))
                        {
                            cardCode = "Pincode";
                            this.sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL,
                                            TSEnvironment.ResMgr.GetString("sCheckPin"),
                                            "Kartencode leer für PIN gefunden.",
                                            this.deviceID, this.DeviceProtocol.ToString());
                        }
                        else
                        {
                            this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                                           TSEnvironment.ResMgr.GetString("sCheckPin"),
                                           "Kartencode " + cardCode + " für PIN gefunden.",
                                           this.deviceID, this.DeviceProtocol.ToString());

                        }
                    }
                }
                else
                {
                    this.sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL,
                                            TSEnvironment.ResMgr.GetString("sCheckPin"),
                                            "PIN nicht eindeutig. " + iRows.ToString() + " Karten mit gleichem Pin gefunden.",
                                            this.deviceID, this.DeviceProtocol.ToString());

                }

            }
            catch (Exception ex)
            {
                this.sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL,
                              TSEnvironment.ResMgr.GetString("sCheckPin"), ex.ToString(),
                              this.deviceID, this.DeviceProtocol.ToString());

            }
            return (cardCode);

        }

#pragma warning restore IDE0060 // Nicht verwendete Parameter entfernen 
        /// <summary>
        ///Legt einen Datensatz in der IDCardSetStates-Tabelle an, falls dser Eintrag schon vorhanden ist, dann
        ///mache nichts.....
        /// </summary>
        /// <returns></returns>
        public int IdCardSetStatesInsert(string cardcode, DateTime lastTsUpdate)
        {
            int result = 0;
            try
            {

                SqlCommand cmd = this.sysEnv.DB.CreateSqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
                cmd.Parameters.Add("@CardCode", SqlDbType.Char).Value = cardcode;
                cmd.Parameters.Add("@LastTSUpdateInLastSetting", SqlDbType.DateTime).Value = lastTsUpdate;


                /* IDCardSetStates muss mit SetStatus neu gesetzt werden (Kartentabelle aktualisieren),
                 * falls diese jetzt nicht bekannt ist.
                 */
                cmd.CommandText = "INSERT INTO idcardsetstates (cardcode, deviceid, lasttsupdateinlastsetting) "
                               +" (SELECT @CardCode, @DeviceId, @LastTSUpdateInLastSetting "
                               +"   WHERE NOT EXISTS (SELECT * FROM idcardsetstates WHERE cardcode=@CardCode AND deviceid = @DeviceId));";

                // INSERT ... SELECT ... WHERE NOT EXISTS adds a row only when this card has none
                // for this device, so a repeated call affects 0 rows and returns 0. A new row gets
                // only the card code, the device and the given LastTSUpdateInLastSetting.
                result = this.sysEnv.DB.ExecuteNonQuery(cmd);

                this.sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                       TSEnvironment.ResMgr.GetString("sDebug"),
                       "IDCardSetStates aktualisiert. " + result.ToString().Trim() + " SQL-Where: " + cmd.CommandText,
                       DeviceID, DeviceProtocol.ToString());
            }
            catch (Exception ex)
            {

                // Exceptions are logged and the method returns 0, the same value as the "row
                // already exists" case.
                this.sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL,
                           TSEnvironment.ResMgr.GetString("sException"),
                            ex.ToString(),
                            DeviceID, DeviceProtocol.ToString());
            }

            return (result);
        }

        /// <summary>
        ///JCard-Lizenz
        /// </summary>
        /// <returns>Anzahl Datensätze</returns>
        public virtual int DeleteNoLicenceTE()
        {
            int result = 0;


            SqlCommand cmd = this.sysEnv.DB.CreateSqlCommand();

            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            // Removes this device's events whose CardCode contains NOLICENCE at any position,
            // since the pattern has % on both sides. The result is the number of rows deleted.
            cmd.CommandText = "DELETE TE WHERE DeviceID = @DeviceID AND CardCode LIKE '%NOLICENCE%' ";
            result = this.sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                                 result.ToString().Trim() + " NOLICENCE-Datensätze gelöscht");


            return (result);



        }

        /// <summary>
        /// Prüft CardCode auf ungültige Zeichen und ggf auf
        /// zu großen Wertebereich
        /// Bspw. für M2000-Systeme
        /// </summary>
        /// <param name="cardCode"></param>
        /// <returns></returns>
        public bool CheckCardCode(string cardCode)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(cardCode))
            {
                cardCode = cardCode.Trim();
                // HexNumber accepts only hex digits, with no 0x prefix and no sign, so decimal
                // codes pass as well. The value must fit in 64 bits: up to 16 hex digits parse (a
                // set high bit gives a negative number), while 17 digits fail. For example, "1A2B"
                // and "123456" give true and "12G4" gives false. Null or empty input returns false
                // without parsing.
                try
                {
                    //kann auch dezimal parsable sein
                    result = long.TryParse(cardCode,
                        System.Globalization.NumberStyles.HexNumber, null,  out _);
                } catch (Exception ex)
                {
                    this.sysEnv.DB.LogEvent(
                                            TSLogCategories.Exception | TSLogCategories.Device,
                                            TSEnvironment.ResMgr.GetString("sSendIDCards"),
                                             "Cardcode auf ungültige Zeichen prüfen. CardCode=" + cardCode + "; " + ex.ToString(),
                                            this.DeviceID, this.DeviceProtocol.ToString());

                }
            }
            return (result);
        }

        /// <summary>
        /// Ermittelt SQL-Queryi für die Tabelle der Zeitzonenlisten, die jeweils von einem JC-Terminal benutzt werden.
        /// </summary>
        /// <param name="listType"></param>
        /// <param name="listName"></param>
        /// <returns></returns>
        protected string GetSqlQueryForAllSelectLists(TSListTypes listType, string listName)
        {
            // A blank list name throws ArgumentNullException before any SQL is built.
            if (string.IsNullOrWhiteSpace(listName))
            {
                throw new ArgumentNullException(nameof(listName));
            }

            // Quotes are doubled for the literal. The name is used with LIKE, so % and _ in it act
            // as wildcards.
            string listNameSql = listName.Trim().Replace("'", "''");

            /*Liste die für das Terminal gesetzt ist (deviceid IS NULL AND Name LIKE 'XXX')
                * aber kein Überschreiber an diesem Terminal (deviceid=CurrentDeviceId AND Name LIKE 'XXX')
                - XXX Aktuelle gefilterte Liste*/
            string sql =

                "SELECT sl.*, sle.*, " 
                  + (listType == TSListTypes.IdCard ? "idsle.CardCode " : " null as CardCode ")
                  + " FROM selectListsTerminals slt, selectLists sl " 
                  + " FULL OUTER JOIN selectListsSelectListEntries slsle ON (slsle.SelectListID = sl.SelectListID) "
                  + " FULL OUTER JOIN selectListEntries sle ON (sle.SelectListEntryID = slsle.SelectListEntryID) " 
                  + (listType == TSListTypes.IdCard ? " FULL OUTER JOIN IdCardsSelectListEntries idsle ON (idsle.SelectListEntryID = sle.SelectListEntryID) " : "")
                  + " WHERE slt.selectListID = sl.SelectListID "
                  + "  AND ISNULL(slt.deviceid,0) = 0 " 
                  + "  AND sl.name LIKE '" + listNameSql + "' " 
                  + "  AND 0 = "
                  + "      (SELECT count(*) as Anz FROM selectListsTerminals slt1, selectLists sl1 "
                  + "          WHERE slt1.selectListID = sl1.SelectListID "
                  + "            AND slt1.deviceID = " + DeviceID.ToString() + " "
                  + "           AND sl1.name LIKE '" + listNameSql + "' "
                  + "            AND sl1.name = sl.Name ) "
                  + "  AND getdate() <= ISNULL(dateadd(dd,1,sle.ValidToDate),CONVERT(datetime,'2099-12-31 23:59:59',120)) "
                  + "  AND ISNULL(sle.Disabled,0) = 0 "

                + "UNION " 

                /* Listen die für das aktuelle Terminal gesetzt sind (deviceID = DeviceId AND Name LIKE '%XXX%') */
                + " SELECT sl.*, sle.*, " 
                + (listType == TSListTypes.IdCard ? "idsle.CardCode " : " null as CardCode ")
                + "  FROM selectListsTerminals slt, selectLists sl " 
                  + "  FULL OUTER JOIN selectListsSelectListEntries slsle ON (slsle.SelectListID = sl.SelectListID) "
                  + "  FULL OUTER JOIN selectListEntries sle ON (sle.SelectListEntryID = slsle.SelectListEntryID) "
                  + (listType == TSListTypes.IdCard ? " FULL OUTER JOIN IdCardsSelectListEntries idsle ON (idsle.SelectListEntryID = sle.SelectListEntryID) " : "")
                  + "  WHERE slt.selectListID = sl.SelectListID " 
                  + "  AND slt.deviceID = " + DeviceID.ToString() + " " 
                  + " AND sl.name LIKE '" + listNameSql + "' "
                  + "  AND getdate() <= ISNULL(dateadd(dd,1,sle.ValidToDate),CONVERT(datetime,'2099-12-31 23:59:59',120)) "
                  + "  AND ISNULL(sle.Disabled,0) = 0 "

                + "  ORDER BY sl.SelectListId ASC, Cardcode ASC, OrderKey ASC, EntryText ASC;";

            // The query is the UNION of two sets: lists assigned to no terminal (device id null or
            // 0) with a matching name, dropped when this device has its own list of the same name,
            // and lists assigned to this device. For TSListTypes.IdCard the card codes linked to
            // each entry are joined in; otherwise CardCode is null. Entries more than one day past
            // ValidToDate and disabled entries are left out.
            return sql;
        }

        #endregion

    }

}
