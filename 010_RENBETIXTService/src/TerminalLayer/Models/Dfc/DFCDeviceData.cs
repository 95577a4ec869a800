// Database data of a DFC (MasterIV) terminal for its datagrammer: the terminal, the hardware below it
// (readers, doors), its entrances with their area times, holidays and time-zone intervals.
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using RENBETIX.TService.BusinessLayer.Service;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models.Dfc
{
    /// <summary>
    /// Keeps all terminal data in one DataSet of named tables filled by BuildDeviceData and
    /// BuildHolidayProfile; the other methods query per call or write card states back to the
    /// database.
    /// </summary>
    public class DFCDeviceData : TSDeviceData
    {
        /// <summary>
        /// Sets DFC as the protocol and Validity plus AccessControl as the update effect; the data
        /// set stays empty until BuildDeviceData runs.
        /// </summary>
        public DFCDeviceData(TSLogger logger, TSEnvironment sysenv, int deviceId)
            : base()
        {
            deviceID = deviceId;
            this.logger = logger;
            sysEnv = sysenv;
            DeviceProtocol = TSTerminalProtocols.DFC;
            UpdEffectMode = TSUpdateEffectModes.Validity | TSUpdateEffectModes.AccessControl;
            deviceDataSet = new DataSet();
        }

        public override void BuildDeviceData()
        {
            // Fill appends rows to an existing table, so all tables are emptied first; without
            // this, a second build would duplicate every row.
            deviceDataSet.Clear();
            // Subquery of the device ids one and two levels below the terminal (children and
            // grandchildren in Hardware), without the terminal itself.
            const string childs = "(SELECT DeviceId FROM Hardware WHERE Parent = @DeviceID"
                + " UNION SELECT h2.DeviceId FROM Hardware h1, Hardware h2 WHERE h1.Parent = @DeviceID AND h2.Parent = h1.DeviceId)";

            // The terminal row is joined with its Hardware row to add its base type and parent.
            Fill(deviceDataSet, "Terminals",
                "SELECT t.*, h.DeviceBaseType, h.Parent FROM Terminals t, Hardware h WHERE t.DeviceID = h.DeviceId AND t.DeviceID = @DeviceID");
            // the terminal itself (ParLevel 0), the hardware below it (1) and below that (2)
            Fill(deviceDataSet, "DeviceChilds",
                "SELECT DeviceId, Parent, DeviceBaseType, DeviceType, Description, 0 AS ParLevel FROM Hardware WHERE DeviceId = @DeviceID"
                + " UNION SELECT DeviceId, Parent, DeviceBaseType, DeviceType, Description, 1 FROM Hardware WHERE Parent = @DeviceID"
                + " UNION SELECT h2.DeviceId, h2.Parent, h2.DeviceBaseType, h2.DeviceType, h2.Description, 2 FROM Hardware h1, Hardware h2"
                + " WHERE h1.Parent = @DeviceID AND h2.Parent = h1.DeviceId");
            // Doors and card readers are taken only from hardware below the terminal, at either
            // level.
            Fill(deviceDataSet, "Doors", "SELECT * FROM Doors WHERE DeviceId IN " + childs);
            Fill(deviceDataSet, "CardReaders", "SELECT * FROM CardReaders WHERE DeviceId IN " + childs);
            // An entrance belongs to this terminal if its reader or its door lies below it;
            // RefLocation repeats EntranceId under a second name.
            Fill(deviceDataSet, "Entrances",
                "SELECT e.*, e.EntranceId AS RefLocation FROM Entrances e WHERE e.CardReader IN " + childs + " OR e.Door IN " + childs);
            // Inner joins keep only entrances whose door and reader both have Hardware, Doors and
            // CardReaders rows. A missing lock code becomes Pin 0, and ReaderTimeZone is always
            // NULL.
            Fill(deviceDataSet, "ParentEntrances",
                "SELECT e.EntranceId, e.Door AS DoorId, e.CardReader AS ReaderId, ISNULL(e.LockCode, 0) AS Pin, "
                + " hd.Parent AS DoorParent, hd.DeviceType AS DoorType, do.ConnectionType AS DoorConnType, do.SubDeviceAdress AS DoorAdress, "
                + " do.ConnectionNo AS DoorNo, do.UnblockingTime, do.UnLockingTimeZone, "
                + " hr.Parent AS ReaderParent, cr.ReaderType, hr.DeviceBaseType AS ReaderBaseType, cr.ConnectionType AS ReaderConnType, cr.SubDeviceAdress AS ReaderAdress, "
                + " cr.ConnectionNo AS ReaderNo, NULL AS ReaderTimeZone "
                + " FROM Entrances e, Hardware hd, Doors do, Hardware hr, CardReaders cr "
                + " WHERE hd.DeviceId = e.Door AND do.DeviceId = e.Door AND hr.DeviceId = e.CardReader AND cr.DeviceId = e.CardReader "
                + " AND (e.CardReader IN " + childs + " OR e.Door IN " + childs + ")");
            // Doors below the terminal that no entrance uses; the next query does the same for
            // card readers.
            Fill(deviceDataSet, "DeviceChildsDoorsNoEntrance",
                "SELECT h.DeviceId, h.Parent, h.DeviceBaseType FROM Hardware h, Doors do WHERE h.DeviceId = do.DeviceId AND h.DeviceId IN " + childs
                + " AND h.DeviceId NOT IN (SELECT Door FROM Entrances)");
            Fill(deviceDataSet, "DeviceChildsCardReadersNoEntrance",
                "SELECT h.DeviceId, h.Parent, h.DeviceBaseType FROM Hardware h, CardReaders cr WHERE h.DeviceId = cr.DeviceId AND h.DeviceId IN " + childs
                + " AND h.DeviceId NOT IN (SELECT CardReader FROM Entrances)");
            // Access-profile times of the areas reached through this terminal's entrances.
            // PinEnabled is 0 when IdentMode is NULL or 0, otherwise 1, and DISTINCT drops
            // repeated rows.
            Fill(deviceDataSet, "AreaEntrances",
                "SELECT DISTINCT at.AccessProfileId, ea.EntranceId, at.TimeZoneId, "
                + " CASE WHEN ISNULL(at.IdentMode, 0) = 0 THEN 0 ELSE 1 END AS PinEnabled, at.TimeZoneId AS TimeZoneIdNoPin "
                + " FROM AreaTimes at, EnteredAreaZonesEntrances ea, Entrances e "
                + " WHERE at.AreaZoneId = ea.AreaZoneId AND ea.EntranceId = e.EntranceId "
                + " AND (e.CardReader IN " + childs + " OR e.Door IN " + childs + ")");
        }

        public override void BuildHolidayProfile()
        {
            // Only the holiday rows are cleared here, so the holiday profile can be refreshed
            // without rebuilding the rest of the device data.
            if (deviceDataSet.Tables.Contains("Holidays")) deviceDataSet.Tables["Holidays"].Clear();
            // Holidays of the calendar assigned to the terminal row, in date order.
            Fill(deviceDataSet, "Holidays",
                "SELECT h.HolidayDate, h.Daytype FROM Holidays h, CalendarHoliday ch, Terminals t "
                + " WHERE ch.HolidayId = h.HolidayId AND ch.CalendarId = t.CalendarId AND t.DeviceID = @DeviceID"
                + " ORDER BY h.HolidayDate");
        }

        /// <summary>A DFC list or record structure (Structures/StructureFields: this terminal's own, else the one of all terminals), fields by FieldPos; null if there is none.</summary>
        public override object GetStructureObject(string structName)
        {
            var fields = new DataSet();
            // DESC puts this terminal's own structure before the shared one (DeviceID NULL, which
            // sorts last), and TOP(1) takes the first; a NULL field length becomes -1.
            Fill(fields, "StructureFields",
                "SELECT f.FieldPos, f.FieldType, f.FieldName, ISNULL(f.FieldLen, -1) AS FieldLen FROM StructureFields f WHERE f.StructureID ="
                + " (SELECT TOP(1) s.StructureID FROM Structures s WHERE s.StructureName = @StructName AND (s.DeviceID = @DeviceID OR s.DeviceID IS NULL)"
                + " ORDER BY s.DeviceID DESC) ORDER BY f.FieldPos", ("@StructName", structName));
            DataTable t = fields.Tables["StructureFields"];
            // No fields means either no matching structure or a structure without fields; both
            // give null.
            if (t.Rows.Count == 0) return null;

            ListStruct list = new ListStruct { ListName = structName };
            foreach (DataRow r in t.Rows)
            {
                var f = new FieldStruct
                {
                    FieldPos = Convert.ToInt32(r["FieldPos"]), FieldType = Convert.ToInt32(r["FieldType"]),
                    FieldName = r["FieldName"].ToString().Trim(), FieldLen = Convert.ToInt32(r["FieldLen"])
                };
                // Fields are keyed by their position, so callers can walk them in FieldPos order.
                list.ListFields.Add(f.FieldPos, f);
            }
            return list;
        }

        /// <summary>Fills a table of the data set with a query that takes this terminal as @DeviceID.</summary>
        private void Fill(DataSet ds, string table, string sql, params (string name, string value)[] para)
        {
            // Each call opens its own connection; the adapter opens and closes it during Fill.
            using (var conn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            using (var da = new SqlDataAdapter(sql, conn))
            {
                // @DeviceID is bound to every query, and extra name/value pairs are bound as
                // VarChar(16).
                da.SelectCommand.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
                foreach (var (name, value) in para) da.SelectCommand.Parameters.Add(name, SqlDbType.VarChar, 16).Value = value;
                da.Fill(ds, table);
            }
        }

        /// <summary>DFCStructureNames.Time: the time-zone intervals, in a table named after the structure.</summary>
        public override DataSet GetAdditionalData(params object[] para)
        {
            DataSet ds = new DataSet();
            // Any other or missing first argument returns an empty DataSet.
            if (para != null && para.Length > 0 && para[0] is DFCStructureNames name && name == DFCStructureNames.Time)
            {
                // The intervals of all time zones are loaded, not filtered by terminal, in a table
                // named "Time".
                sysEnv.DB.Fill(ds, name.ToString(), "SELECT * FROM TimeZoneIntervals ORDER BY TimeZoneId, TimeFrom");
            }
            return ds;
        }

        /// <summary>The select lists of this terminal (SelectListsTerminals, DeviceID 0 = all terminals), by Name and ListType.</summary>
        public override DataTable GetSelectLists()
        {
            // The connection is opened explicitly because ExecuteReader needs an open connection,
            // unlike the adapter in Fill.
            var lists = new DataTable("SelectLists");
            using (var conn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            using (var cmd = new SqlCommand("SELECT sl.* FROM SelectLists sl WHERE sl.SelectListID IN"
                + " (SELECT SelectListID FROM SelectListsTerminals WHERE DeviceID IN (0, @DeviceID))", conn))
            {
                // Rows linked to DeviceID 0 apply to every terminal, so lists for all terminals
                // and for this one are both returned.
                cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
                conn.Open();
                using (var r = cmd.ExecuteReader()) lists.Load(r);
            }
            return lists;
        }

        /// <summary>Entries of one select list of this terminal, with the card of card-dependent lists (CardCode).</summary>
        public override void GetSelectListData(string listName, TSListTypes listType)
        {
            // The entries land in DeviceDataSet in a table named after the list.
            sysEnv.DB.Fill(DeviceDataSet, listName, GetSqlQueryForAllSelectLists(listType, listName));
        }

        /// <summary>ValidityNow of this terminal's cards (optionally one card): 1 for the valid, 0 for the invalid ones.</summary>
        public override void SetIdCardsValidityNow(string where)
        {
            // Two passes: first the valid cards are set to 1, then the invalid ones to 0. A card
            // returned by both queries ends at 0 because the invalid pass runs last.
            foreach (var (validity, cards) in new[] { (1, SqlValidIdCards(null, false)), (0, SqlInValidIdCards(null, false)) })
            {
                // Each pass builds a fresh command, so parameters of the first pass are not
                // carried into the second.
                var cmd = sysEnv.DB.CreateSqlCommand();
                cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
                cmd.Parameters.Add("@Validity", SqlDbType.Int).Value = validity;
                cmd.CommandText = "UPDATE IDCardSetStates SET ValidityNow = @Validity WHERE DeviceID = @DeviceID"
                    + " AND CardCode IN (SELECT CardCode FROM (" + cards + ") AS c)";
                // A non-empty argument is a card code and narrows the update to that one card;
                // otherwise every card of the terminal is updated.
                if (!string.IsNullOrEmpty(where))
                {
                    cmd.Parameters.Add("@CardCode", SqlDbType.VarChar).Value = where;
                    cmd.CommandText += " AND CardCode = @CardCode";
                }
                sysEnv.DB.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>One SetToDevice sub-task with the reset, base-data and time bits of the job's actions.</summary>
        public override ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            ArrayList al = new ArrayList();
            // The job parameter text is parsed into SetHardwareDefToDeviceActions bits.
            TSEnvironment.TryParseDeviceActionToSetHardwareDefToDeviceActions(jobPara, out var acts);
            int actions = (int)acts;
            // Only reset (4), base data (1) and time (8) are kept. Example: actions 27 (1+2+8+16)
            // & 13 gives 9, so the sub-task gets "DeviceAction=9;".
            int deviceAction = actions & (int)(TSSttdActions.DoReset | TSSttdActions.SendHWMakeDef | TSSttdActions.SendTime);
            // When none of the three bits is set, the list stays empty and no sub-task is created.
            if (deviceAction != 0)
            {
                al.Add(new TSSubSet(TSAppReqCmds.SetToDevice, jobPara + " DeviceAction=" + deviceAction + ";", priority));
            }
            return al;
        }
    }
}
