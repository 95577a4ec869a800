/*
 * Supplies the database-side data for ACX access terminals. Each Build method clears the one
 * shared deviceDataSet and refills it with a single table, so a caller must consume one result
 * before calling the next Build method. SqlValidIdCards and SqlInValidIdCards compose the SQL that
 * selects the cards a terminal should or should not accept. SetIdCardsValidityNow runs those
 * queries to write ValidityNow into IDCardSetStates, and MarkIDCardsWithChangedValidityToSend
 * compares that column with ValidityInLastSetting to flag cards for sending.
 * BuildHardwareDefSubTasks and getIDCardSubSets turn bit flags found in a job parameter string
 * into ordered lists of TSSubSet sub-tasks.
 */
using System;
using RENBETIX.TService.BusinessLayer.Service;

namespace RENBETIX.TService.TerminalLayer.Models.Access
{
    /// <summary>
    /// Datenkontainer für ACXTerminal.BuildDeviceDataSet, BuildDoorprofiles, BuildAccessPrfile
    /// </summary>
    public class ACXDeviceData : TSDeviceData
    {
        /// <summary>
        /// A placeholder card code; when a where clause passed to SqlInValidIdCards contains it, an
        /// extra wildcard row is added to the invalid-card result.
        /// </summary>
        private const string CardCodeWildCard = "??????????";

        /// <summary>
        /// This fills the fields inherited from TSDeviceData; the DataSet starts empty and is
        /// refilled by each Build method.
        /// </summary>
        public ACXDeviceData(BusinessLayer.Service.TSLogger logger, BusinessLayer.Service.TSEnvironment sysenv, int deviceId)
        {
            deviceID = deviceId;
            DeviceProtocol = global::TService.TSTerminalProtocols.ACX; 
            this.logger    = logger;
            sysEnv = sysenv;
            
            this.UpdEffectMode = global::TService.TSUpdateEffectModes.AccessControl;

            deviceDataSet = new System.Data.DataSet();

        }

        /// <summary>
        /// verwaltete Jobs: InitializeTerminal, SetHardwareDef
        /// </summary>
        public override void BuildDeviceData()
        {
            // Clear empties every table, so any result left by an earlier Build call is lost here.
            deviceDataSet.Clear();

            // This cross-joins three derived tables: reader types of connected readers under this
            // terminal, connected doors under it, and the terminal's own row. Each row therefore
            // pairs one reader type with one door, for example 2 distinct reader types and 3 doors
            // give 6 rows after DISTINCT. If the terminal has no connected reader or no connected
            // door, the result is empty.
            string sql = "SELECT DISTINCT * " +
                "FROM " +
                    "(Select cr.ReaderType as ReaderType from hardware hw, cardreaders cr " +
                    "WHERE hw.parent = " + DeviceID.ToString() +
                    "     AND hw.DeviceID = cr.DeviceID " +
                    "     AND cr.Connected = 1) r, " +
                    "(Select do.ConnectionNo AS DoorNo, " +
                    "        do.Description AS DoorDesc, " +
                    "        do.Connected AS DoorConnected, " +
                    "        do.DoorOpeningMode " +
                    "   from hardware hw, doors do " +
                    "   WHERE hw.parent = " + DeviceID.ToString() + 
                    "     AND hw.DeviceID = do.DeviceID " +
                    "     AND do.Connected = 1) d, " +
                    "(Select tm.EventLogMode, tm.DeviceType " +
                    "   from terminals tm " +
                    "   WHERE tm.DeviceID = " + DeviceID.ToString() + ") t ";
                   
            int rc =  sysEnv.DB.Fill(this.DeviceDataSet, "Terminals", sql);
        }              

        /// <summary>
        /// erstellt die Zugriffsrechte (AccessProfiles)
        /// verwaltete Jobs: InitializeTerminal, SetAccessProfile
        /// </summary>
        public override void BuildAccessProfile()
        {    
            // This clears the shared DataSet before filling the Accessprofiles table.
            this.deviceDataSet.Clear();

            // This yields one row per access profile, time interval and reader/door pair. A pair
            // qualifies when the area time's zone is an area entered through that entrance.
            // Profiles 0 and 1 are matched to every reader/door pair of the terminal regardless of
            // area.
            string sql = 
                @"SELECT DISTINCT at.AccessProfileID, at.TimeZoneID, crdo.ReaderNo, crdo.DoorNo,
                      ti.Timefrom, ti.Timeto, ti.DayList, ti.TimeIntervalId 
                   FROM AreaTimes at,
                        TimeZoneIntervals ti,
                        (SELECT cr.ConnectionNo AS ReaderNo,
                            do.ConnectionNo AS DoorNo,
                           cr.Description AS ReaderDesc,
                           do.Description AS DoorDesc ,
                           ea.AreaZoneId as EnteredAreaZone
                        FROM Doors do ,CardReaders cr ,Entrances et, 
                          EnteredAreaZonesEntrances ea, Hardware hw
                        WHERE et.CardReader = cr.DeviceID
                           AND cr.Connected = 1
                           AND et.Door = do.DeviceID
                           AND do.connected = 1
                           AND do.DeviceID = hw.DeviceID
                           AND hw.Parent = " + DeviceID.ToString() + 
                           @" AND ea.entranceid = et.entranceid
                        ) AS crdo
                        WHERE  ti.TimeZoneId = at.TimeZoneID 
                         AND (    at.AreaZoneID = crdo.EnteredAreaZone   
                               OR  at.AccessProfileID = 0
                               OR  at.AccessProfileID = 1
                             )";

                // Ordering by profile, then interval bounds and day list, then reader and door,
                // keeps each profile's rows together.
                sql = sql + "  ORDER BY at.AccessProfileID,ti.timefrom, ti.timeto, ti.DayList," +
                      "crdo.ReaderNo, crdo.DoorNo";
            int rc = sysEnv.DB.Fill(this.DeviceDataSet, "Accessprofiles", sql);
            
         }
        
        /// <summary>
        /// liefert die Türprofildaten (Öffnungsintervalle) der an dem Terminal angeschlossenen  Label online aktiven Türen    
        /// verwaltete Jobs: InitializeTerminal, SetDoorProfile
        /// </summary>
        public override void BuildDoorProfile()
        {
            // This clears the shared DataSet before filling the Doorprofiles table.
            this.deviceDataSet.Clear();

            // Three branches are combined by UNION, which matches columns by position. The first
            // branch gives intervals of the door's UnlockingTimeZone, with LockingTimeZone NULL.
            // The second gives intervals of the entrance's LockingTimeZone, with UnlockingTimeZone
            // NULL. The third covers doors with neither zone and emits one row with fixed
            // placeholder timestamps and daylist 0. UNION also removes duplicate rows, and the
            // result is ordered by DoorNo.
            string sql = @"
               SELECT do.deviceid, 
                   do.ConnectionNo AS DoorNo, 
                   do.UnblockingTime, 
                   do.MonitoringTime, 
                   tm.DeviceType,
                   do.UnlockingTimeZone,
                   NULL as LockingTimeZone,
                   ti.timefrom, ti.timeto, 
                   ti.daylist
               FROM Doors do, 
                    Hardware hw, 
                    Terminals tm,
                    timezoneintervals ti
               WHERE do.DeviceID = hw.DeviceID
                 AND tm.DeviceID = hw.Parent
                 AND hw.Parent = " + DeviceID.ToString() + @" 
                 AND do.connected = 1 
                 AND ti.timezoneid = do.UnlockingTimeZone
            UNION
               SELECT do.deviceid, 
                   do.ConnectionNo AS DoorNo, 
                   do.UnblockingTime, 
                   do.MonitoringTime, 
                   tm.DeviceType,
                   NULL as UnlockingTimeZone,
                   et.LockingTimeZone,
                   ti.timefrom, ti.timeto, 
                   ti.daylist
               FROM Doors do, 
                    Hardware hw, 
                    Terminals tm,
                    timezoneintervals ti,
                    entrances et
               WHERE do.DeviceID = hw.DeviceID
                 AND tm.DeviceID = hw.Parent
                 AND hw.Parent = " + DeviceID.ToString() + @" 
                 AND do.connected = 1 
                 AND et.Door = do.DeviceID
                 AND ti.timezoneid = et.LockingTimeZone
           UNION
               SELECT doet.*
                FROM entrances et, 
                     (SELECT do.deviceid,
                        do.ConnectionNo AS DoorNo,
                        do.UnblockingTime, 
                        do.MonitoringTime, 
                        tm.DeviceType,
                        NULL AS UnlockingTimeZone,
                        NULL AS LockingTimeZone,
                        '2007-01-01 00:00:00' as timefrom, 
                        '2007-01-01 00:00:00' as timeto, 
                        0 as daylist
                     FROM Doors do, 
                          Hardware hw, 
                          Terminals tm
                     WHERE do.DeviceID = hw.DeviceID
                       AND tm.DeviceID = hw.Parent
                       AND hw.Parent = " + DeviceID.ToString() + @" 
                       AND do.connected = 1 
                       AND UnlockingTimeZone IS NULL) doet
                WHERE doet.deviceid = et.door
                  AND et.lockingtimeZone IS NULL
 
                ORDER BY doorno";

            int rc =  sysEnv.DB.Fill(this.DeviceDataSet, "Doorprofiles", sql);
            rc.ToString();
        }
        
        /// <summary>
        /// liefert die Kalenderdaten der Feiertage       
        /// verwaltete Jobs: InitializeTerminal, SetHolidays        
        /// </summary>
        public override void BuildHolidayProfile()
        {
            // This clears the shared DataSet before filling the Holidays table.
            this.deviceDataSet.Clear();

            // Converting GETDATE() to text with style 104 and back drops the time of day, so
            // holidays from today's midnight onward are kept. Rows with DayType 0 are excluded,
            // and the dates are returned in ascending order.
            string sql = 
                @"SELECT h.holidaydate, h.daytype
                  FROM calendars c, holidays h, calendarholiday ch, terminals t
                  WHERE t.calendarID = c.CalendarID
                    AND c.CalendarID = ch.CalendarID
                    AND ch.HolidayID = h.HolidayID
                    AND t.deviceID = " + DeviceID.ToString() + @" 
                    AND h.HolidayDate >= CONVERT(datetime,CONVERT(char,GETDATE(),104),104)
                    AND h.DayType <> 0 ORDER BY h.holidaydate ASC";

            int rc = sysEnv.DB.Fill(this.DeviceDataSet, "Holidays", sql);
            rc.ToString();
        }
        
        public override void GetSelectListData(string listName)
        {
        }

        /// <summary>
        /// erstellt Sql Guffyband auf IDCards welche zum Versand anstehen nach diversen Kriterien
        /// </summary>
        /// <param name="whereIDCardsClausel"></param>
        /// <param name="validityChanged">true    nur Karten welche Gültigkeit geändert haben</param>
        /// <returns></returns>
        protected override string SqlValidIdCards(string whereIDCardsClausel, bool validityChanged)
        {
            // The first branch selects cards whose profile matches an area time for an area
            // entered through one of this terminal's reader/door entrances. The card must also
            // have an IDCardSetStates row for this device, lie within its validity window with
            // NULL bounds treated as open, not be disabled, and pass the terminal-group test. In
            // that test, terminal tgroup n from 1 to 63 becomes bit 2^(n-1) and is ANDed with the
            // card's EnabledTGroups: tgroup 3 gives 4, and EnabledTGroups 5 (binary 101) gives 4
            // AND 5 = 4, which is greater than 0, so the card passes. Terminal TGroup 0 or card
            // EnabledTGroups 0 passes every card.
            string sql =
                    "SELECT DISTINCT IDCards.CardCode, "+
                    "                IDCards.Description, "+
                    "                IDCards.AccessProfile, " +
                    "                IDCards.LastTSUpdate, " +
                    "                1 AS ValidityNow, " +
                    "                IDCards.PermAccessRepeat, "+
                    "                p.PresenceState,p.LastPresenceChange,p.AreaZone,p.LastAreaZoneChange,p.LastDeviceID " +                     
                    "  FROM IDCardSetStates s, "+
                    "     (SELECT DISTINCT at.AccessProfileID, at.TimeZoneID, crdo.* " +
                    "        FROM AreaTimes at, " +
                    "     (SELECT cr.ConnectionNo AS ReaderNo, do.ConnectionNo AS DoorNo," +
                    "            cr.Description AS ReaderDesc, " +
                    "            do.Description AS DoorDesc, ea.AreaZoneId as EnteredAreaZone " +
                    "        FROM Doors do ,CardReaders cr ,Entrances et, EnteredAreaZonesEntrances ea," +
                    "             Hardware hw " +
                    "        WHERE et.CardReader = cr.DeviceID  " +
                    "          AND et.Door = do.DeviceID  " +
                    "          AND do.DeviceID = hw.DeviceID " +
                    "          AND hw.Parent = " + DeviceID.ToString() + 
                    "         AND ea.entranceid = et.entranceid " +
                    "     ) AS crdo " +
                    "     WHERE  at.AreaZoneID = crdo.EnteredAreaZone" +
                    ") AS ats, " +
                    "     IDCards " +
                    "      FULL OUTER JOIN presence p ON (IDCards.CardCode = p.Cardcode)" +
                    " WHERE  IDCards.AccessProfile = ats.AccessProfileID " +
                    "   AND IDCards.CardCode = s.CardCode " +
                    "   AND s.DeviceID = " + DeviceID.ToString() + 
                    "   AND getdate() BETWEEN ISNULL(IDCards.ValidFromDate, '2000-01-01T00:00:00') AND ISNULL(IDCards.ValidToDate, '2099-12-31T23:59:59') " +
                    "   AND ISNULL(Disabled, 0) = 0 " +
                    "   AND ( (SELECT 1 FROM Terminals WHERE DeviceID=" + DeviceID.ToString() + @"
                                 AND (POWER(CAST(2 AS BIGINT), CASE WHEN tgroup <= 63 THEN tgroup-1 ELSE -1 END) & CAST(IDCards.EnabledTGroups AS BIGINT)) > 0
                        ) = 1
                        OR (SELECT TGroup FROM Terminals WHERE DeviceID=" + DeviceID.ToString() + @") = 0 
                        OR EnabledTGroups = 0
                       )" +
                    "   AND IDCards.AccessProfile IS NOT NULL ";

            // Appended before the UNION, so this applies only to the first branch; the second
            // branch gets the same filter through the conditional expression at its end. It keeps
            // only cards that were not valid at the last setting.
            if (validityChanged) { sql += " AND ISNULL(s.ValidityInLastSetting, 0) = 0 "; }
            // The where clause is inserted verbatim into both branches, so it may only reference
            // names visible in each of them.
            if (!String.IsNullOrEmpty(whereIDCardsClausel)) { sql += "  AND (" + whereIDCardsClausel + ") "; }

            // The second branch covers profiles 0 and 1 without any reader, door or area join:
            // profile 1 needs an area time with TimeZoneID 1, and profile 0 needs one with
            // TimeZoneID 0. Both branches report ValidityNow as the constant 1, and UNION drops
            // cards found by both.
            sql =   sql +
                    "UNION " +
                    "SELECT DISTINCT IDCards.CardCode, " +
                    "               IDCards.Description, " +
                    "               IDCards.AccessProfile, " +
                    "               IDCards.LastTSUpdate, " +
                    "               1 AS ValidityNow, " +
                    "               IDCards.PermAccessRepeat, "+
                    "               p.PresenceState,p.LastPresenceChange,p.AreaZone,p.LastAreaZoneChange,p.LastDeviceID " +
                    "  FROM IDCardSetStates s, AreaTimes at, " +
                    "    IDCards " +
                    "     FULL OUTER JOIN presence p ON (IDCards.CardCode = p.Cardcode) " +
                    "  WHERE  IDCards.AccessProfile = at.AccessProfileID " +
                    "   AND IDCards.CardCode = s.CardCode" +
                    " AND s.DeviceID =  " + DeviceID.ToString() +
                    " AND getdate() BETWEEN ISNULL(IDCards.ValidFromDate, '2000-01-01T00:00:00') AND ISNULL(IDCards.ValidToDate, '2099-12-31T23:59:59')" +
                    " AND ISNULL(Disabled, 0) = 0" +
                    " AND ( (SELECT 1 FROM Terminals WHERE DeviceID=" + DeviceID.ToString() + @"
                                 AND (POWER(CAST(2 AS BIGINT), CASE WHEN tgroup <= 63 THEN tgroup-1 ELSE -1 END) & CAST(IDCards.EnabledTGroups AS BIGINT)) > 0
                      ) = 1 
                       OR (SELECT TGroup FROM Terminals WHERE DeviceID=" + DeviceID.ToString() + @") = 0  
                       OR EnabledTGroups = 0
                     )
                  AND (IDCards.AccessProfile = 1 AND at.TimeZoneID = 1 
                    OR IDCards.AccessProfile = 0 AND at.TimeZoneID = 0) " +
                    (validityChanged ? " AND ISNULL(s.ValidityInLastSetting, 0) = 0 " : "") +
                    (!String.IsNullOrEmpty(whereIDCardsClausel) ? "  AND (" + whereIDCardsClausel + ") " : "");

            return sql;
        }

        /// <summary>
        /// erstellt Sql Guffyband auf IDCards welche zum Versand anstehen nach diversen Kriterien
        /// </summary>
        /// <param name="whereIDCardsClausel"></param>
        /// <param name="validityChanged">true    nur Karten welche Gültigkeit geändert haben</param>
        /// <returns></returns>
        protected override string SqlInValidIdCards(string whereIDCardsClausel, bool validityChanged)
        {
            // A card counts as invalid for this device when the current time is outside its
            // validity window, when it is disabled, when the terminal-group bit test fails while
            // both tgroup and EnabledTGroups are nonzero, or when it has no profile. Unlike the
            // valid query, NULL validity bounds are not replaced, so a NULL bound makes the date
            // test unknown rather than true. AccessProfile and ValidityNow are reported as 0.
            string sql =
                "SELECT DISTINCT IDCards.CardCode, " +
                "              IDCards.Description, " +
                "              0 as AccessProfile, " +
                "              IDCards.LastTSUpdate, "+
                "              0 AS ValidityNow, " +
                "              IDCards.PermAccessRepeat, "+
                "              p.PresenceState,p.LastPresenceChange,p.AreaZone,p.LastAreaZoneChange,p.LastDeviceID " +
                "  FROM IDCardSetStates s, " +
                "    IDCards " +
                "     FULL OUTER JOIN presence p ON (IDCards.CardCode = p.Cardcode) " +
                "  WHERE IDCards.CardCode = s.CardCode " +
                "    AND s.DeviceID = " + DeviceID.ToString() +
                "    AND (getdate() NOT BETWEEN IDCards.ValidFromDate AND IDCards.ValidToDate " +
                "          OR IDCards.disabled = 1 " +
                "          OR " +
                "            ( SELECT 1 FROM Terminals WHERE DeviceID=" + DeviceID.ToString() + @" " +
                "                 AND (POWER(CAST(2 AS BIGINT), CASE WHEN tgroup <= 63 THEN tgroup-1 ELSE -1 END) & CAST(IDCards.EnabledTGroups AS BIGINT)) <= 0 " +
                "                 AND tgroup <> 0 AND IDCards.EnabledTGroups <> 0 " +
                "          ) = 1 " +
                "         OR IDCards.Accessprofile IS NULL" +
                "        ) ";
            
            // This keeps only cards that were valid at the last setting, which is the mirror of
            // the ValidityInLastSetting = 0 filter in SqlValidIdCards.
            if (validityChanged) { sql += " AND s.ValidityInLastSetting = 1 "; }
            // The caller's clause is appended after the closing parenthesis of the OR group, so it
            // restricts every invalid-card condition.
            if (!String.IsNullOrEmpty(whereIDCardsClausel)) { sql += " AND (" + whereIDCardsClausel + ") "; }

            //für Wildcard
            if (!String.IsNullOrEmpty(whereIDCardsClausel) && whereIDCardsClausel.Contains(CardCodeWildCard))
            {
                // The wildcard branch has no device filter and does not apply the where clause. It
                // yields rows only if some IDCards row has a matching IDCardSetStates row, and
                // DISTINCT collapses them to one row per distinct PermAccessRepeat and
                // presence-column combination.
                sql +=  " UNION " +
                        " SELECT DISTINCT '" + CardCodeWildCard + "' as CardCode, " +
                        "              'Wildcard' as Description, " +
                        "              0 as AccessProfile, " +                    
                        "              GETDATE() as LastTSUpdate, "+
                        "              0 AS ValidityNow, " +
                        "              IDCards.PermAccessRepeat, "+
                        "              p.PresenceState,p.LastPresenceChange,p.AreaZone,p.LastAreaZoneChange,p.LastDeviceID " +
                        "  FROM IDCardSetStates s, " +
                        "    IDCards " +
                        "     FULL OUTER JOIN presence p ON ('" + CardCodeWildCard + "' = p.Cardcode) " +
                        "  WHERE IDCards.CardCode = s.CardCode ";
            }

                return sql;
        }

        /// <summary>
        /// bildet aus RAW-Terminaltelegramm die CardCode-Kennung
        /// für Debugzwecke
        /// (Comand:35 Addr:00 M: 30345667)
        /// </summary>
        /// <param name="idCardTele"></param>
        /// <returns></returns>
        public override string GetCardCodeFromIDCardTele(string idCardTele)
        {
            // Splitting on single spaces with empty entries removed means runs of spaces count as
            // one separator.
            char[] delimiterChars = { ' '};
            string[] substr = idCardTele.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
            // For Comand:35 Addr:00 M: 30345667 the parts are Comand:35, Addr:00, M: and 30345667,
            // so the fourth part 30345667 is returned. Both spellings of the first token are
            // accepted, and any other input gives an empty string.
            if ((substr.Length >= 4) && (substr[0] == "Command:35" || substr[0] == "Comand:35")) return substr[3].Trim();
            return "";
        }
        public override System.Collections.ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            // Sub-tasks are added in the order written below, and each one carries jobPara with a
            // DeviceAction=n; pair appended.
            System.Collections.ArrayList generatedSubTasks = new System.Collections.ArrayList();

            try
            {                
                // The key SetHardwareDefToDeviceActions takes precedence, and ActionSet is read
                // only when the first key yields an empty string.
                string actionSet = TSEnvironment.GetKeyValue("SetHardwareDefToDeviceActions", jobPara);

                if (actionSet.Equals(""))
                {
                    actionSet = TSEnvironment.GetKeyValue("ActionSet", jobPara);
                }

                int actionSetMode;
                // When parsing fails, the mode becomes 0, so no flag below matches and an empty
                // list is returned after the error is logged.
                if (!int.TryParse(actionSet, out actionSetMode))
                {
                    actionSetMode = 0;
                    
                    sysEnv.DB.LogEvent(global::TService.TSLogCategories.Error |
                        global::TService.TSLogCategories.Device | global::TService.TSLogCategories.Jobs,
                        BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sSubTask"),
                        "Ungültiger oder fehlender Jobparameter. JobPara=" + jobPara);
                }

                // When this flag is set, the terminal's event log is read with GetTEFromDevice
                // before the SoftReset action is queued.
                if ((actionSetMode & (int)global::TService.TSHardwareDefActionSet.WriteTSDataToDevice2) != 0)
                {
                    // neue Aktion "SOFT_RESET"
                    //   SoftReset (volle SD, fehlende Firmware, etc.)

                    // vorbeugend RAM-Log lesen und in die DB schreiben
                    generatedSubTasks.Add
                        (new TSSubSet(global::TService.TSAppReqCmds.GetTEFromDevice, jobPara, priority));                    

                    generatedSubTasks.Add
                        (new TSSubSet(global::TService.TSAppReqCmds.SetToDevice,
                            jobPara + " DeviceAction=" + (int)global::TService.TSTerminalActions.SoftReset + ";", priority));
                }

                // When this flag is set, six sub-tasks are queued in a fixed order:
                // DelBaseLogFile, then Syncronize, SetTerminalCounter, SetBDEMode and
                // AutoPresenceControl actions. The last one carries the integer sum of the Sync
                // and GetState values as a single DeviceAction.
                if ((actionSetMode & (int)global::TService.TSHardwareDefActionSet.SetAllCard) != 0)
                {                                     
                    // vorbeugend RAM-Log & LogFile lesen
                    generatedSubTasks.Add
                        (new TSSubSet(global::TService.TSAppReqCmds.DelBaseLogFile, jobPara, priority));

                    // neue Aktion "Syncronize", syncronisiert TimeUTCOffset, Betriebszeit, etc.
                    generatedSubTasks.Add
                        (new TSSubSet(global::TService.TSAppReqCmds.SetToDevice,
                            jobPara + " DeviceAction=" + (int)global::TService.TSTerminalActions.Syncronize + ";", priority));

                    generatedSubTasks.Add
                        (new TSSubSet(global::TService.TSAppReqCmds.SetToDevice,
                            jobPara + " DeviceAction=" + (int)global::TService.TSTerminalActions.SetTerminalCounter + ";", priority));

                    generatedSubTasks.Add
                      (new TSSubSet(global::TService.TSAppReqCmds.SetToDevice,
                          jobPara + " DeviceAction=" + (int)global::TService.TSTerminalActions.SetBDEMode + ";", priority));

                    generatedSubTasks.Add
                      (new TSSubSet(global::TService.TSAppReqCmds.SetToDevice,
                          jobPara + " DeviceAction=" + (int)global::TService.TSTerminalActions.AutoPresenceControl + ";", priority));

                    // Sync und Statustelegramm
                    generatedSubTasks.Add
                        (new TSSubSet(global::TService.TSAppReqCmds.SetToDevice, jobPara + " DeviceAction=" + ((int)global::TService.TSTerminalActions.Sync + (int)global::TService.TSTerminalActions.GetState) + ";", priority));
                }

                // The flags are tested independently, so a mode with several bits set queues the
                // sub-tasks of every matching flag in this order.
                if ((actionSetMode & (int)global::TService.TSHardwareDefActionSet.SetPresence) != 0)
                {
                    generatedSubTasks.Add
                        (new TSSubSet(global::TService.TSAppReqCmds.SetToDevice,
                            jobPara + " DeviceAction=" + (int)global::TService.TSTerminalActions.SetPresence + ";", priority));
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged, and the caller receives the sub-tasks added before
                // the failure.
                sysEnv.DB.LogEvent(global::TService.TSLogCategories.Exception |
                    global::TService.TSLogCategories.Device | global::TService.TSLogCategories.Jobs,
                    BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sException"), ex.ToString(),
                    this.DeviceID, "ACX");
            }

            return generatedSubTasks;
        }

        protected override System.Collections.ArrayList getIDCardSubSets(string job, string jobPara, int priority)
        {
            // The base class builds the card sub-sets, and this override may only put a card-wide
            // SetAllCard action in front of them.
            System.Collections.ArrayList subSets = base.getIDCardSubSets(job, jobPara, priority);                       

            // The job name is trimmed and compared with the enum member's name text.
            if (job.Trim().Equals(global::TService.TSAppReqCmds.SetHardwareDefToDevice.ToString()))
            {
                string actionSet = TSEnvironment.GetKeyValue("SetHardwareDefToDeviceActions", jobPara);

                if (actionSet.Equals(""))
                {
                    actionSet = TSEnvironment.GetKeyValue("ActionSet", jobPara);
                }

                int actionSetMode;
                if (!int.TryParse(actionSet, out actionSetMode))
                {
                    actionSetMode = 0;
                    
                    sysEnv.DB.LogEvent(global::TService.TSLogCategories.Error |
                        global::TService.TSLogCategories.Device | global::TService.TSLogCategories.Jobs,
                        BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sSubTask"),
                        "Ungültiger oder fehlender Jobparameter. Job=" + job +
                        "; JobPara=" + jobPara);
                }
                
                // Inserting at index 0 places SetAllCard ahead of every sub-set produced by the
                // base class.
                if ((actionSetMode & (int)global::TService.TSHardwareDefActionSet.SetIDCards) != 0)
                {
                    subSets.Insert(0, new TSSubSet(global::TService.TSAppReqCmds.SetToDevice, 
                        jobPara + " DeviceAction=" + (int)global::TService.TSTerminalActions.SetAllCard + ";", priority));

                    sysEnv.DB.LogEvent(global::TService.TSLogCategories.Debug |
                        global::TService.TSLogCategories.Device,
                        BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sDebug"),
                        "SubSet alle Karten löschen erzeugt bei SetHardwareDef.",
                        this.deviceID, this.DeviceProtocol.ToString());
                }
            }

            // For SetIDCardsToDevice the mode is read from SetIDCardToDeviceMode, falling back to
            // SetIDCardMode when the first key yields an empty string.
            if (job.Trim().Equals(global::TService.TSAppReqCmds.SetIDCardsToDevice.ToString()))
            {
                string actionSet = TSEnvironment.GetKeyValue("SetIDCardToDeviceMode", jobPara);

                if (actionSet.Equals(""))
                {
                    actionSet = TSEnvironment.GetKeyValue("SetIDCardMode", jobPara);
                }

                int actionSetMode;
                if (!int.TryParse(actionSet, out actionSetMode))
                {
                    actionSetMode = 0;
                    
                    sysEnv.DB.LogEvent(global::TService.TSLogCategories.Error |
                        global::TService.TSLogCategories.Device | global::TService.TSLogCategories.Jobs,
                        BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sSubTask"),
                        "Ungültiger oder fehlender Jobparameter. Job=" + job +
                        "; JobPara=" + jobPara);
                }

                // A parse failure leaves the mode at 0 here as well, so no action is inserted.
                if ((actionSetMode & (int)global::TService.TSSetIDCardToDeviceModes.IDCardsDeleteAll) != 0)
                {
                    subSets.Insert(0, new TSSubSet(global::TService.TSAppReqCmds.SetToDevice, 
                        jobPara + " DeviceAction=" + (int)global::TService.TSTerminalActions.SetAllCard + ";", priority));
                    sysEnv.DB.LogEvent(global::TService.TSLogCategories.Debug |
                        global::TService.TSLogCategories.Device,
                        BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sDebug"),
                        "SubSet alle Karten löschen erzeugt bei SetIDCards.",
                        this.deviceID, this.DeviceProtocol.ToString());
                }
            }
            // The final count is logged for every job, including jobs that neither branch above
            // matches.
            sysEnv.DB.LogEvent(global::TService.TSLogCategories.Debug |
                       global::TService.TSLogCategories.Device,
                       BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sDebug"),
                       "Anzahl SubSets=" + subSets.Count.ToString(),
                       this.deviceID, this.DeviceProtocol.ToString());
            return subSets;
        }       

        /// <summary>
        /// ermittelt gültige IDCards für den aktuelle Zeit und setzt ValidityNow entsprechend
        /// </summary>
        /// <param name="where">CardCode, auf den die Aktualisierung beschränkt wird</param>
        public override void SetIdCardsValidityNow(string where)
        {
            //gültig
            string sql = SqlValidIdCards(null, false);
           
            // The valid-card query is embedded as a subquery; @DeviceID restricts the update to
            // this device's IDCardSetStates rows.
            System.Data.SqlClient.SqlCommand cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.Parameters.Add("@DeviceID", System.Data.SqlDbType.Int).Value = deviceID;
            cmd.CommandText = "UPDATE IDCardSetStates SET ValidityNow = 1 " +
                " WHERE DeviceID = @DeviceID " +
                "   AND CardCode IN (SELECT  CardCode  FROM (" + sql + ") as validIdCards) ";

            // where is treated as one card code and passed as a parameter, limiting the update to
            // that card.
            if (!String.IsNullOrEmpty(where))
            {
                cmd.Parameters.AddWithValue("@CardCode", where);
                cmd.CommandText = cmd.CommandText + " AND (CardCode = @CardCode)";
            }

            int rc = sysEnv.DB.ExecuteNonQuery(cmd);
            sysEnv.DB.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.SQL | global::TService.TSLogCategories.Jobs,
                BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sSendIDCards"), rc.ToString() + " gültige Karten",
                this.deviceID, this.DeviceProtocol.ToString());

            //ungültig
            sql = SqlInValidIdCards(null, false);

            // The invalid-card update runs second, so a card matched by both queries ends with
            // ValidityNow = 0. Cards matched by neither keep their previous ValidityNow.
            cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.Parameters.Add("@DeviceID", System.Data.SqlDbType.Int).Value = deviceID;
            cmd.CommandText = "UPDATE IDCardSetStates SET ValidityNow = 0 " +
                " WHERE DeviceID = @DeviceID " +
                "   AND CardCode IN (SELECT  CardCode  FROM (" + sql + ") as invalidIdCards) ";

            if (!String.IsNullOrEmpty(where))
            {
                cmd.Parameters.AddWithValue("@CardCode", where);
                cmd.CommandText = cmd.CommandText + " AND (CardCode = @CardCode)";
            }

            rc = sysEnv.DB.ExecuteNonQuery(cmd);
            sysEnv.DB.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.SQL | global::TService.TSLogCategories.Jobs,
                BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sSendIDCards"), rc.ToString() + " ungültige Karten",
                this.deviceID, this.DeviceProtocol.ToString());                     
        }

        /// <summary>
        /// This works on the ValidityNow values that SetIdCardsValidityNow writes, so those values
        /// need to be current when it runs.
        /// </summary>
        protected override int MarkIDCardsWithChangedValidityToSend()
        {
            int affectedRows = 0;

            //IDCards markieren deren Gültigkeit sich geändert hat
            System.Data.SqlClient.SqlCommand cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.Parameters.Add("@DeviceID", System.Data.SqlDbType.Int).Value = deviceID;
            cmd.Parameters.Add("@UpdEffValidity", System.Data.SqlDbType.Int).Value = (int)global::TService.TSUpdateEffectModes.ValidityAtime;

            // AND binds tighter than OR in SQL, so a row is flagged either when ValidityNow
            // differs from ValidityInLastSetting with NULL read as 0, or when its UpdateEffectMode
            // has the ValidityAtime bit and it is valid now. For example, ValidityNow 1 with
            // ValidityInLastSetting NULL is flagged, while 0 with NULL is not.
            cmd.CommandText = "UPDATE IDCardSetStates SET ToSendNow = 1 " +
                " WHERE DeviceID = @DeviceID " +
                "   AND (ISNULL(ValidityNow, 0) <> ISNULL(ValidityInLastSetting, 0) " +
                "        OR (UpdateEffectMode & @UpdEffValidity) > 0 AND ValidityNow = 1 " +
                "       );";

            // The number of flagged rows is both logged and returned to the caller.
            affectedRows = sysEnv.DB.ExecuteNonQuery(cmd, global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.SQL | global::TService.TSLogCategories.Jobs, "IDCards, die Ihre Gültigkeit seit dem letzten Senden verändert haben ");
            sysEnv.DB.LogEvent(global::TService.TSLogCategories.Debug | global::TService.TSLogCategories.SQL | global::TService.TSLogCategories.Jobs,
            BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sDebug"),
            "Karten mit geänderter Gültigkeit ermitteln und zum Senden setzen. affectedRows =" + affectedRows.ToString() + "; " + cmd.CommandText,
            this.deviceID, this.DeviceProtocol.ToString());
            return affectedRows;
        }
    }
}
