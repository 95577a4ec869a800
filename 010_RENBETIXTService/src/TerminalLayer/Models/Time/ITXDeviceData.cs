/*
 * Loads the per-device settings an ITX terminal needs from the database into named tables of
 * deviceDataSet, builds the card dataset for the device, updates the IDCardSetStates rows of this
 * device and turns a hardware-definition job into ordered subtasks. BuildDeviceData clears
 * deviceDataSet and fills it table by table, calling BuildAccessProfile and BuildHolidayProfile
 * along the way. BuildIDCards then reads the Terminals and IDCardsProfiles tables, so
 * BuildDeviceData must have run for the same device first; without a Terminals row it throws. The
 * marking and validity methods write to IDCardSetStates through parameterized UPDATE commands
 * restricted to deviceID.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using RENBETIX.TService.BusinessLayer.Service;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models.Time
{
    /// <summary>
    /// Klasse mit Identifikationsdaten zur Verarbeitung durch das TService
    /// </summary>
    public class ITXDeviceData : TSDeviceData
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="sysenv"></param>
        /// <param name="deviceId"></param>
        public ITXDeviceData(TSLogger logger, TSEnvironment sysenv, int deviceId)
        {
            // Only in-memory state is set here. The database is first read when BuildDeviceData
            // runs, and until then deviceDataSet has no tables, which BuildIDCards rejects.
            deviceID = deviceId;
            DeviceProtocol = TSTerminalProtocols.ITX;
            this.logger = logger;
            sysEnv = sysenv;
            UpdEffectMode = TSUpdateEffectModes.AccountInfo;
            deviceDataSet = new DataSet();
        }

        /// <summary>
        /// Lesen geräteabhängige Betriebsparameter aus Tablen Terminals in deviceDataSet für den Gerätetyp abhängige Datenlieferung
        /// </summary>
        public override void BuildDeviceData()
        {
            // Clear empties every table already in the dataset but keeps the tables, so a repeated
            // call refills them instead of adding rows to those left from the previous call.
            deviceDataSet.Clear();

            // Reads the operating parameters from the terminals row of this device. ISNULL
            // supplies defaults for null columns: a null CardCodeLen arrives as 10, a null
            // dooropenmode as 0 and a null summertimechangemode as 1. BuildIDCards later uses only
            // the first row of the resulting Terminals table.
            string sqlCommand = @"SELECT ISNULL(t.CardCodeLen,10)         as CardCodeLen,
                                      ISNULL(t.dooropenmode,0)         as DoorOpenMode,
                                      t.PinMode, t.PinLen, t.PinPos,
                                      ISNULL(t.summertimechangemode,1) as Summertimechangemode,
                                      t.EventLogmode, 
                                      t.HandlingErrorMode, 
                                      t.KeyAssignmentMode, 
                                      t.DialogTextMode, 
                                      t.EventLogMode, 
                                      t.InfoDisplayMode, 
                                      t.BookOkTimeOut, 
                                      t.BookLogicalOrder, 
                                      t.BookLockTimeOut, 
                                      t.ShowExternalInputTimeOut, 
                                      t.BookSecondsEnabled 
                                 FROM terminals t 
                                 WHERE t.deviceid = " + DeviceID.ToString();

            int iret = sysEnv.DB.Fill(DeviceDataSet, "Terminals", sqlCommand);

            // Lists each door under this device (Hardware.Parent) that is connected and reached
            // through an entrance whose card reader is also connected, together with that reader's
            // type. DISTINCT drops repeats when several entrances give the same combination, and
            // rows are sorted by door connection number. A door without a connected reader does
            // not appear.
            sqlCommand = @"SELECT DISTINCT cr.ReaderType as ReaderType,
                                  do.ConnectionNo AS DoorNo, 
                                  do.Description AS DoorDesc, 
                                  do.Connected AS DoorConnected, 
                                  do.DoorOpeningMode, 
                                  do.UnblockingTime 
				  		  FROM Doors do, CardReaders cr, Entrances et, Hardware hw
						  WHERE et.CardReader = cr.DeviceID 
                            AND et.Door = do.DeviceID 
                            AND do.Connected = 1 
                            AND cr.Connected = 1 
                            AND do.DeviceID = hw.DeviceID 
                            AND hw.Parent = " + DeviceID.ToString() + @"
                         ORDER BY doorno";

            iret = sysEnv.DB.Fill(DeviceDataSet, "DoorsReaders", sqlCommand);

            GetSelectListData("InfoSelectList");

            GetSelectListData("FGSelectList");

            // KTimeZones holds the intervals of the time zone named in the terminal's
            // ComeKeyDefaultTimeZone column, one row per interval with its from/to times and day
            // list, ordered by TimeIntervalId. When that column is null the join matches nothing
            // and the table stays empty.
            sqlCommand = @"SELECT DISTINCT ti.timezoneid, ti.TimeIntervalId, ti.timefrom, ti.timeto, ti.daylist 
						  FROM TimeZoneIntervals ti, terminals t 
						  WHERE t.deviceid = " + DeviceID.ToString() + @"
						    AND t.ComeKeyDefaultTimeZone = ti.Timezoneid ORDER BY ti.TimeIntervalId";

            iret = sysEnv.DB.Fill(DeviceDataSet, "KTimeZones", sqlCommand);

            // GTimeZones is built the same way from GoKeyDefaultTimeZone.
            sqlCommand = @"SELECT DISTINCT ti.timezoneid, ti.TimeIntervalId, ti.timefrom, ti.timeto, ti.daylist 
						  FROM TimeZoneIntervals ti, terminals t 
						  WHERE t.deviceid = " + DeviceID.ToString() + @"
						    AND t.GoKeyDefaultTimeZone = ti.Timezoneid 
						 ORDER BY ti.TimeIntervalId";

            iret = sysEnv.DB.Fill(DeviceDataSet, "GTimeZones", sqlCommand);

            // Fills Accessprofiles and IDCardsProfiles. BuildIDCards scans IDCardsProfiles, so
            // this call is what gives cards their ITX profile number.
            BuildAccessProfile();

            BuildHolidayProfile();

            // PTimeZones follows the same pattern for the terminal's RelayswitchTimeZone column.
            sqlCommand = @"SELECT DISTINCT ti.timezoneid, ti.TimeIntervalId, ti.timefrom, ti.timeto, ti.daylist 
						  FROM TimeZoneIntervals ti, terminals t 
						  WHERE t.deviceid = " + DeviceID.ToString() + @"
						    AND t.RelayswitchTimeZone = ti.Timezoneid 
						 ORDER BY ti.TimeIntervalId";

            iret = sysEnv.DB.Fill(DeviceDataSet, "PTimeZones", sqlCommand);
        }

        public override void BuildAccessProfile()
        {


            // Shared prefix for both queries below. It collects into ##ZutrittsProfile every
            // access-profile time zone with its intervals for each connected reader/door pair
            // under this device, where the profile's area zone matches an area entered through
            // that entrance; access profile 1 is taken for every pair regardless of area. It then
            // numbers each distinct time zone with IDENTITY into ##ITXAccessProfiles, so two time
            // zones become ITX profiles 1 and 2, in an order the query does not fix.
            string commonSqlClausel = @"/* DROP TABLE ##ZutrittsProfile; */
                        /* DROP TABLE ##ITXAccessProfiles; */
                        /* Zutrittsprofile mit ZeitZonen/Zeitlinien für dieses Gerät */
                        SELECT DISTINCT 
                              at.AccessProfileID, at.TimeZoneID, crdo.ReaderNo, crdo.DoorNo,
                              ti.timefrom, ti.timeto, ti.DayList
				        INTO ##ZutrittsProfile
						FROM AreaTimes at, TimeZoneIntervals ti,
						      (SELECT cr.ConnectionNo AS ReaderNo, do.ConnectionNo AS DoorNo, cr.Description AS ReaderDesc,
						              do.Description AS DoorDesc, ea.AreaZoneId as EnteredAreaZone
						         FROM Doors do ,CardReaders cr ,Entrances et, EnteredAreaZonesEntrances ea, Hardware hw
						        WHERE et.CardReader = cr.DeviceID 
						          AND       cr.Connected = 1 
						         AND et.Door = do.DeviceID 
						          AND       do.connected = 1 
						          AND do.DeviceID = hw.DeviceID 
						          AND hw.Parent = " + DeviceID.ToString() + @"
						         AND ea.entranceid = et.entranceid
						       ) AS crdo
						   WHERE ti.TimeZoneId = at.TimeZoneID
						    AND (( at.AreaZoneID = crdo.EnteredAreaZone ) OR ( at.AccessProfileID = 1));
                        /* Satznummern für ZeitZonen zur Verwendung als ITX-Zutrittsprofil (Rubrik -w) */
                        SELECT DISTINCT IDENTITY(int) as ITXAccessProfile, zz.TimeZoneID
				          INTO ##ITXAccessProfiles
				          FROM ##ZutrittsProfile zz;
						/*   Zwischenergebnis anzeigen   */
						/* SELECT * FROM ##ITXAccessProfiles; */
						/* Timis definieren höchstens einen Eingang sonst könnte es */
						/* mehrere Kombinationen Zutrittsprofil/Zeitzone geben */
						/* SELECT * FROM ##ZutrittsProfile; */";

            // Accessprofiles has one row per ITX profile number and time interval. For example, a
            // time zone with three intervals gives three rows with the same ITXAccessProfile,
            // sorted by that number.
            string sqlCommand = commonSqlClausel + @"/* ITX-ZutrittsProfile für Primaerdatenrubrik -w (sortiert) */
						/* 1 oder mehrere Datensätze(0 mehrere Zeitlinien) je ITX-Zutrittsprofl */
                        SELECT DISTINCT r.ITXAccessProfile, z.TimeZoneID, z.TimeFrom, z.TimeTo, z.DayList
				          FROM ##ITXAccessProfiles r, ##ZutrittsProfile z
				         WHERE r.TimeZoneID = z.TimeZoneID
						 ORDER BY r.ITXAccessProfile; ";


            int iret = sysEnv.DB.Fill(DeviceDataSet, "Accessprofiles", sqlCommand);

            // IDCardsProfiles links each card to the ITX profile numbers of the time zones its
            // AccessProfile has in ##ZutrittsProfile. A card whose profile covers several time
            // zones gets several rows, and cards whose profile has no entry there are absent.
            sqlCommand = commonSqlClausel + @"/* IDCards mit zugeordneten ITX-Zutrittsprofilen (0 oder 1 Satz je IDCard) */" +
                         @"SELECT DISTINCT k.CardCode, k.AccessProfile, r.ITXAccessProfile
				          FROM IDCards k, ##ITXAccessProfiles r, ##ZutrittsProfile z
				         WHERE k.AccessProfile = z.AccessProfileID
				           AND r.TimeZoneID = z.TimeZoneID
						 ORDER BY r.ITXAccessProfile; ";

            iret = sysEnv.DB.Fill(DeviceDataSet, "IDCardsProfiles", sqlCommand);
        }

        public override void BuildHolidayProfile()
        {
            // Takes at most 64 holidays, in date order, from the calendar assigned to the
            // terminal, so the 64 kept are the nearest ones. Converting GETDATE() to a date-only
            // string (style 104) and back drops the time, so a holiday dated today is still
            // included. Day types 0 and 256 are left out.
            string sqlCommand = @"SELECT TOP 64 h.holidaydate,h.daytype from calendars c, holidays h, calendarholiday ch, terminals t 
						  WHERE t.calendarID = c.CalendarID 
                            AND c.CalendarID = ch.CalendarID 
                            AND ch.HolidayID = h.HolidayID 
                            AND t.deviceID = " + DeviceID.ToString() + @"
						    AND h.HolidayDate >= CONVERT(datetime,CONVERT(char,GETDATE(),104),104) 
                            AND h.DayType <> 0 
                            AND h.DayType <> 256
						 ORDER BY h.HolidayDate";

            int iret = sysEnv.DB.Fill(DeviceDataSet, "Holidays", sqlCommand);
        }

        /// <summary>
        /// Liefert die IDCards abhängig vom Gerätetyp
        /// </summary>
        /// <param name="whereIDCardsClausel">liefert alle karten, indem die where-Klausel auf null gesetzt wird</param>
        /// <returns>dataset IDCards</returns>
        /// <remarks>In den Gerätetylen arbeitet man mit speziellen IDCards-Data sets</remarks>
        public override DataSet BuildIDCards(string whereIDCardsClausel)
        {
            // Valid and invalid cards are fetched with the same restriction and combined by UNION,
            // which also removes rows that appear identically in both parts.
            string sqlCommand = SqlValidIdCards(whereIDCardsClausel, false) + @" UNION " +
                                SqlInValidIdCards(whereIDCardsClausel, false);

            DataSet localIdCardDataSet = new DataSet();

            sysEnv.DB.Fill(localIdCardDataSet, "IDCards", sqlCommand);

            // If Fill produced no IDCards table, the problem is only logged and the dataset is
            // returned without that table.
            if (localIdCardDataSet.Tables["IDCards"] == null)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sTableNotFound"),
                    "Tabelle IdCards nicht im Dataset. SQL=" + sqlCommand, DeviceID, DeviceProtocol.ToString());
            }
            else
            {
                // The terminal's mode is read from the first Terminals row only and stays None
                // when the column is null.
                TSEventLogModes dlgEventMode = TSEventLogModes.None;
                if ((deviceDataSet.Tables.Contains("Terminals")) && (deviceDataSet.Tables["Terminals"].Rows.Count > 0))
                {
                    DataRow dataRowTerminals = deviceDataSet.Tables["Terminals"].Rows[0];
                    if (!dataRowTerminals.IsNull("EventLogMode"))
                    {
                        dlgEventMode = (TSEventLogModes)Convert.ToInt32(dataRowTerminals["EventLogMode"]);
                    }
                }
                else
                {
                    // Reached when BuildDeviceData has not run or found no terminals row for this
                    // device, so the caller gets no card dataset.
                    throw new Exception("Keine Zeilen in Tabelle Terminals gefunden.");
                }

                // For each card, the IDCardsProfiles rows are scanned in order and the first match
                // wins. With several profile numbers for one card, only the lowest
                // ITXAccessProfile is written to Profile1. The lookup by "Cardcode" finds the
                // CardCode column because DataTable falls back to a case-insensitive column name
                // match.
                foreach (DataRow drow in localIdCardDataSet.Tables["IDCards"].Rows)
                {
                    // Two spaces mean "no profile found". Cards without a match keep the Profile1
                    // value the query delivered.
                    string iTXAccessProfile = "  ";
                    string cardCode = drow["CardCode"].ToString();
                    foreach (DataRow itxZugProfRow in deviceDataSet.Tables["IDCardsProfiles"].Rows)
                    {
                        if (itxZugProfRow["Cardcode"].ToString() == cardCode)
                        {
                            //IDCard has Cardcode here in first field
                            iTXAccessProfile = itxZugProfRow["ITXAccessProfile"].ToString();
                            drow["Profile1"] = iTXAccessProfile;
                            break;
                        }
                    }
                    // Only cards that received a profile are changed, and only when the terminal's
                    // EventLogMode has the DisclosurePresence bit. The card's EventLogMode is then
                    // replaced by exactly that bit, dropping any other bits it had.
                    if (!(iTXAccessProfile.Equals("  "))
                        && (((int)dlgEventMode & (int)TSEventLogModes.DisclosurePresence) > 0))
                    {
                        drow["EventLogMode"] = (int)TSEventLogModes.DisclosurePresence;
                    }
                }
            }

            return localIdCardDataSet;
        }

        /// <summary>
        /// Überschreibt für ITX-Geräte die Cardcodeermittlung
        /// </summary>
        /// <param name="idCardTele">entspricht das CardCode beim Itx-Geräte dem idCardTele</param>
        /// <returns>cardCode</returns>
        public override string GetCardCodeFromIDCardTele(string idCardTele)
        {
            // The card code is the first 22 characters of the telegram with surrounding spaces
            // removed. A 30-character telegram yields characters 0 to 21 trimmed, while any
            // telegram shorter than 22 characters yields an empty string.
            if (idCardTele.Length >= 22)
                return idCardTele.Substring(0, 22).Trim();

            return "";
        }

        /// <summary>
        ///	Markiert für Stick relevante Karten, deren Anwesenheit sich verändert hat, zum Senden
        /// </summary>
        /// <returns>Anzahl der geänderten Datensätze</returns>
        protected override int MarkIdCardsWithChangedPresenceToSend()
        {
            int iret = 0;

            //Betrachtet werden alle Karten mit geänderter Anwesenheit und Update-Anwesenheit true
            SqlCommand cmdPresence = sysEnv.DB.CreateSqlCommand();
            // Sets ToSendNow for this device's rows with ValidityNow = 1 whose card has a Presence
            // row and a state row of this device with the Presence bit in UpdateEffectMode. The
            // statement does not compare old and new presence, so every such card is marked on
            // each call.
            cmdPresence.CommandType = CommandType.Text;
            cmdPresence.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            cmdPresence.Parameters.Add("@UpdEffPresence", SqlDbType.Int).Value = (int)TSUpdateEffectModes.Presence;
            //Wenn ValidityNow während des Sendens zu ungültig wird, werden die Daten verschickt aber anschliessend gelöscht
            cmdPresence.CommandText =
            "UPDATE IDCardSetStates SET ToSendNow = 1 " + // für Senden markieren
            " WHERE DeviceID = @DeviceID " +
            "   AND ValidityNow = " + 1 + " " + //für ITX/Stick ist wird evt. auch belassen nachdem die Gültigkeit entfallen ist.
            "   AND CardCode IN ( " +
            "    SELECT p.CardCode FROM Presence p,IDCardSetStates s " +
            "      WHERE  p.CardCode = s.CardCode " +
            "        AND  s.DeviceID = @DeviceID " +
            "        AND  (s.UpdateEffectMode & @UpdEffPresence) > 0 " +
            "  ) ";


            iret = iret + sysEnv.DB.ExecuteNonQuery(cmdPresence, TSLogCategories.Debug | TSLogCategories.Jobs,
                "IDCards mit geänderten Anwesenheitsstatus");

            return iret;
        }

        /// <summary>
        /// Markiert für Stick relevante Karten, deren Gültigkeit sich geändert hat  zum Senden
        /// </summary>
        /// <returns>Anzahl der geänderten Datensätze</returns>
        protected override int MarkIDCardsWithChangedValidityToSend()
        {
            //setze nur ToSendNow=1 für Karten mit geänderter Gültigkeit
            //bzw. bei denen der Gültigkeitsstatus noch nie gesendet wurde
            int iret = 0;

            SqlCommand cmdValidity = sysEnv.DB.CreateSqlCommand();
            cmdValidity.CommandType = CommandType.Text;
            cmdValidity.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            cmdValidity.Parameters.Add("@UpdEffValidity", SqlDbType.Int).Value = (int)TSUpdateEffectModes.Validity;

            // A row is marked in two cases. First, when its validity differs from what was last
            // set on the device (null counts as 0) and the Validity bit is set in
            // UpdateEffectMode, for example ValidityNow 1 against a null ValidityInLastSetting.
            // Second, regardless of UpdateEffectMode, when the card is valid and LastSendTime is
            // null because it was never sent.
            cmdValidity.CommandText =
            "UPDATE IDCardSetStates SET ToSendNow = 1 " + // für Senden markieren
            " WHERE DeviceID = @DeviceID " +
            "   AND ( " +
            "         ( ISNULL(ValidityNow, 0) <> ISNULL(ValidityInLastSetting, 0) " +
            "           AND (UpdateEffectMode & @UpdEffValidity) > 0 ) " +
            //wenn ein Identifikationsmerkmal ggf. im Stick nicht bekannt ist weil bisher gar nicht gesendet wurde
            "        OR (ValidityNow = 1 AND LastSendTime IS NULL)" +
            "        );";

            iret = iret + sysEnv.DB.ExecuteNonQuery(cmdValidity,
                                                     TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                                                     "IDCards, die Ihre Gültigkeit seit dem letzten Senden verändert haben ");

            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                           TSEnvironment.ResMgr.GetString("sDebug"),
                           "Karten mit geänderter Gültigkeit ermitteln und zum Senden setzen. affectedRows =" + iret.ToString() + "; " + cmdValidity.CommandText,
                           deviceID, DeviceProtocol.ToString());

            return iret;
        }

        /// <summary>
        ///	Karten als gültig markieren
        /// </summary>
        /// <param name="where"> ggf. zu beschränkende karte</param>
        public override void SetIdCardsValidityNow(string where)
        {
            // Runs two passes over this device's rows. The first sets ValidityNow = 1 for card
            // codes from the valid-card query, the second sets ValidityNow = 0 for codes from the
            // invalid-card query. A code in both ends up 0, and a code in neither keeps its value.
            // The only card restriction is the outer @CardCode condition.
            string sqlCommand = SqlValidIdCards(null, false);

            SqlCommand cmdValid = sysEnv.DB.CreateSqlCommand();
            cmdValid.CommandType = CommandType.Text;
            cmdValid.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            cmdValid.CommandText =
                "UPDATE IDCardSetStates SET ValidityNow = 1 " +
                " WHERE DeviceID = @DeviceID " +
                "   AND CardCode IN (" +
                " SELECT  CardCode " +
                "   FROM (" + sqlCommand + ") as validIdCards)";

            // Welche Cardcodes??
            if (!string.IsNullOrEmpty(where))
            {
                // Despite its name, where carries a single card code compared by equality, not an
                // SQL clause. A null or empty value updates all cards of the device.
                cmdValid.Parameters.Add("@CardCode", SqlDbType.VarChar).Value = where;
                cmdValid.CommandText = cmdValid.CommandText
                + " AND (CardCode = @CardCode)";
            }

            int iret = sysEnv.DB.ExecuteNonQuery(cmdValid);
            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                                TSEnvironment.ResMgr.GetString("sSendIDCards"), iret.ToString() + " gültige Karten", deviceID, DeviceProtocol.ToString());

            // Running this pass after the first is what makes "invalid" win for codes found in
            // both sets.
            sqlCommand = SqlInValidIdCards(null, false);

            cmdValid = sysEnv.DB.CreateSqlCommand();
            cmdValid.CommandType = CommandType.Text;
            cmdValid.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            cmdValid.CommandText =
                "UPDATE IDCardSetStates SET ValidityNow = 0 " +
                " WHERE DeviceID = @DeviceID " +
                "   AND CardCode IN (" +
                " SELECT  CardCode " +
                "   FROM (" + sqlCommand + ") as invalidIdCards)";

            // Welche Cardcodes??
            if (!String.IsNullOrEmpty(where))
            {
                cmdValid.Parameters.Add("@CardCode", SqlDbType.VarChar).Value = where;
                cmdValid.CommandText = cmdValid.CommandText
                + " AND (CardCode = @CardCode)";
            }

            iret = sysEnv.DB.ExecuteNonQuery(cmdValid);
            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                               TSEnvironment.ResMgr.GetString("sSendIDCards"), iret.ToString() + " ungültige Karten", deviceID, DeviceProtocol.ToString());
        }

        /// <summary>
        /// Synchronisiert IDCardSetStates mit der Zeile für den Cardcode für die DeviceID
        /// </summary>
        /// <param name="pin"></param>
        /// <returns>Anzahl synchronisierter IDCardSetStates-Zeilen</returns>
        public override int SyncPinIdCardSetStates(string pin)
        {
            int iret = 0;

            try
            {
                // The card code found for the PIN only decides whether to continue. When it equals
                // "PinCode" (any case), nothing is updated and 0 is returned; the UPDATE itself
                // finds the card through idcards.pin.
                string cardcode = SelectCardCodeForPin(pin);

                if (!cardcode.Equals("PinCode", StringComparison.OrdinalIgnoreCase))
                {
                    string sqlInnerWhereClause = @" WHERE cardcode IN (SELECT cardcode FROM idcards WHERE pin=@Pin) AND deviceid=@DeviceID";

                    SqlCommand cmdIDCardSyncronization = sysEnv.DB.CreateSqlCommand();
                    cmdIDCardSyncronization.CommandType = CommandType.Text;
                    cmdIDCardSyncronization.Parameters.Add("@DeviceID", SqlDbType.Int).Value = DeviceID;
                    cmdIDCardSyncronization.Parameters.Add("@Pin", SqlDbType.Char).Value = pin;
                    // Copies ValidityinLastSetting and LastTSUpdateinLastSetting from the state
                    // row of the card carrying this PIN to this device's row whose CardCode is the
                    // PIN itself. If several cards share the PIN, SQL Server raises an error on
                    // the scalar subqueries; if no card has it, both columns are set to null.
                    cmdIDCardSyncronization.CommandText = @"UPDATE idcardsetstates SET ValidityinLastSetting = (SELECT ValidityinLastSetting FROM idcardsetstates " + sqlInnerWhereClause +
                                                          @"), 
                     LastTSUpdateinLastSetting = (SELECT LastTSUpdateinLastSetting FROM idcardsetstates " + sqlInnerWhereClause + @")
                  WHERE DeviceID = @DeviceID AND cardCode = @Pin;";

                    iret = sysEnv.DB.ExecuteNonQuery(cmdIDCardSyncronization);

                    sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL,
                                        TSEnvironment.ResMgr.GetString("sDebug"),
                                        "IDCardSetStates synchronisiert für Pin. " + iret.ToString().Trim() +
                                        " SQL-Where: " + cmdIDCardSyncronization.CommandText, DeviceID, DeviceProtocol.ToString());
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, not thrown, and the method returns the count reached so
                // far, 0 if the UPDATE failed.
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL,
                                    TSEnvironment.ResMgr.GetString("sException"), "Pinsynchronisation: " + ex.ToString(), DeviceID,
                                    DeviceProtocol.ToString());
            }
            return iret;
        }

        /// <summary>
        ///  Erzeugt die SubTasks, die beim Setzen Basis-/Hardwaredefinition anfallen können
        /// </summary>
        /// <param name="jobPara">aktueller Jobparameter</param>
        /// <param name="priority">Priorität</param>
        /// <returns>Liste von Subtasks</returns>
        public override ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            ArrayList retTasks = new ArrayList();
            try
            {
                //Falls die neue Property Setxxx nicht definiert ist, wie bisher verhalten
                string parameterString = TSEnvironment.GetKeyValue("SetHardwareDefToDeviceActions", jobPara);
                // An empty SetHardwareDefToDeviceActions value falls back to the ActionSet key of
                // the job parameters.
                if (parameterString.Equals(""))
                {
                    parameterString = TSEnvironment.GetKeyValue("ActionSet", jobPara);
                }
                Int32 iActionFlags;
                // An unparsable value becomes 0 after logging, which sets no flag and so yields an
                // empty list.
                if (!Int32.TryParse(parameterString, out iActionFlags))
                {
                    iActionFlags = 0;
                    sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device | TSLogCategories.Jobs,
                                        TSEnvironment.ResMgr.GetString("sSubTask"), "Ungültiger oder fehlender Jobparameter. JobPara=" + jobPara);
                }

                // Each flag adds its subtasks in this fixed order. For example, KomSetStamp plus
                // KomSetTemplates gives three entries: fetch records, set the time, load the
                // display templates. The SetToDevice subtasks reuse jobPara with a DeviceAction
                // entry appended.
                if ((iActionFlags & (int)TSDeviceActionSet.KomSetStamp) != 0)
                {
                    retTasks.Add(new TSSubSet(TSAppReqCmds.GetTEFromDevice, jobPara, priority)); //BDE-Datensätze abholen

                    retTasks.Add(new TSSubSet(TSAppReqCmds.SetToDevice, jobPara + " DeviceAction="
                                 + ((int)TSDeviceActions.SetTime).ToString() + ";", priority)); //Zeit stellen
                }

                if ((iActionFlags & (int)TSDeviceActionSet.KomSetBaseDef) != 0)
                {
                    // The base definition first deletes the base log file, then loads default
                    // settings in four separate subtasks for the parameter groups isf, w, p and t.
                    retTasks.Add(new TSSubSet(TSAppReqCmds.DelBaseLogFile, jobPara, priority));//Basis-/Hardwaredefinition setzen

                    retTasks.Add(new TSSubSet(TSAppReqCmds.SetToDevice, jobPara + " DeviceAction="
                                 + ((int)TSDeviceActions.LoadDefaultSettings).ToString() + "; ParameterGroups=isf; ", priority));

                    retTasks.Add(new TSSubSet(TSAppReqCmds.SetToDevice, jobPara + " DeviceAction="
                                 + ((int)TSDeviceActions.LoadDefaultSettings).ToString() + "; ParameterGroups=w; ", priority));

                    retTasks.Add(new TSSubSet(TSAppReqCmds.SetToDevice, jobPara + " DeviceAction="
                                 + ((int)TSDeviceActions.LoadDefaultSettings).ToString() + "; ParameterGroups=p; ", priority));

                    retTasks.Add(new TSSubSet(TSAppReqCmds.SetToDevice, jobPara + " DeviceAction="
                                 + ((int)TSDeviceActions.LoadDefaultSettings).ToString() + "; ParameterGroups=t; ", priority));
                }

                if ((iActionFlags & (int)TSDeviceActionSet.KomSetTemplates) != 0)
                {
                    retTasks.Add(new TSSubSet(TSAppReqCmds.SetToDevice, jobPara + " DeviceAction="
                                 + ((int)TSDeviceActions.LoadDspTemplate).ToString() + ";", priority));// DSP-Templates setzen
                }

            }
            catch (Exception ex)
            {
                // Exceptions are logged, and the subtasks added so far are still returned.
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device | TSLogCategories.Jobs,
                                   TSEnvironment.ResMgr.GetString("sException"), "JobPara=" + jobPara + "; " + ex.ToString(), DeviceID, DeviceProtocol.ToString());
            }
            return retTasks;
        }
    }
}
