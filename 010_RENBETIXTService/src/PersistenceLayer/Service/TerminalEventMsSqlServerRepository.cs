// Terminal events (table TE, extended values in TEExtended) in the TService database.
// Columns beyond the TE core: ExternalToken, Latitude, Longitude, PhotoVerificationBase64 and SendDataHubUrl (URL of the DataHub an event went to).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    /// <summary>
    /// Each call opens its own connection through Run, so no method shares a connection or
    /// transaction with another. The only shared state is the static column and parameter lists.
    /// </summary>
    public class TerminalEventMsSqlServerRepository : ITerminalEventRepository
    {
        /// <summary>
        /// The order of these columns must match the values array in AddValues, because AddValues
        /// pairs them by position. TEventID is left out because it is read back after the insert.
        /// SendDataHubUrl is also left out, so Add and Edit never write it.
        /// </summary>
        private const string Columns = "CardCode, TEventTime, TEventType, TESubType, TEParFG, DeviceID, TEGetTime, DoorNo, ReaderNo, InputOutputNo, TEStorageState, "
            + "Extended1, Extended2, Extended3, Extended4, Extended5, Extended6, UnparsedTE, Pin, EventDeviceId, TEParseTime, ExternalToken, Latitude, Longitude, PhotoVerificationBase64";

        private static readonly string[] Parameters = Array.ConvertAll(Columns.Split(','), c => "@" + c.Trim());

        /// <summary>
        /// Parameters are added before the connection opens. Any failure, including one inside
        /// execute, is logged with deviceId (0 when the caller gives none) and then rethrown. The
        /// connection is disposed as soon as execute returns, so execute must finish all reading
        /// before it returns.
        /// </summary>
        private static T Run<T>(string sql, Action<SqlCommand> addParameters, Func<SqlCommand, T> execute, int deviceId = 0)
        {
            using (SqlConnection connection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                try
                {
                    cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                    addParameters?.Invoke(cmd);
                    connection.Open();
                    return execute(cmd);
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), ex.ToString(), deviceId);
                    throw;
                }
            }
        }

        private static void AddValues(SqlCommand cmd, TerminalEventEntry e)
        {
            object[] values = { e.CardCode, e.TEventTime, e.TEventType, e.TESubType, e.TEParFG, e.RefDeviceId, e.TEGetTime, e.DoorNo, e.ReaderNo, e.InputOutputNo, e.TEStorageState,
                e.Extended1, e.Extended2, e.Extended3, e.Extended4, e.Extended5, e.Extended6, e.UnparsedTE, e.Pin, e.RefEventDeviceId, e.TEParseTime,
                e.ExternalToken, e.Latitude, e.Longitude, e.PhotoVerificationBase64 };
            // Each null value is sent as DBNull. An index mismatch between values and Parameters
            // would write a value into the wrong column.
            for (int i = 0; i < Parameters.Length; i++) cmd.Parameters.AddWithValue(Parameters[i], values[i] ?? DBNull.Value);
        }

        private static TerminalEventEntry[] Read(SqlCommand cmd)
        {
            var list = new List<TerminalEventEntry>();
            // The rows are read completely into the list before the reader and its connection are
            // disposed by Run.
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(new TerminalEventEntry
                    {
                        TEventId = r.GetSafeInt32("TEventID"),
                        CardCode = r.GetSafeStringOrNull("CardCode"),
                        TEventTime = r.GetSafeDateTimeOrNull("TEventTime") ?? DateTime.MinValue,
                        TEventType = r.GetSafeInt32("TEventType"),
                        TESubType = r.GetSafeInt32OrNull("TESubType"),
                        TEParFG = r.GetSafeStringOrNull("TEParFG"),
                        RefDeviceId = r.GetSafeInt32("DeviceID"),
                        TEGetTime = r.GetSafeDateTimeOrNull("TEGetTime") ?? DateTime.MinValue,
                        DoorNo = r.GetSafeInt32OrNull("DoorNo"),
                        ReaderNo = r.GetSafeInt32OrNull("ReaderNo"),
                        InputOutputNo = r.GetSafeInt32OrNull("InputOutputNo"),
                        TEStorageState = r.GetSafeInt32OrNull("TEStorageState"),
                        Extended1 = r.GetSafeStringOrNull("Extended1"),
                        Extended2 = r.GetSafeStringOrNull("Extended2"),
                        Extended3 = r.GetSafeStringOrNull("Extended3"),
                        Extended4 = r.GetSafeStringOrNull("Extended4"),
                        Extended5 = r.GetSafeStringOrNull("Extended5"),
                        Extended6 = r.GetSafeStringOrNull("Extended6"),
                        UnparsedTE = r.GetSafeStringOrNull("UnparsedTE"),
                        Pin = r.GetSafeStringOrNull("Pin"),
                        RefEventDeviceId = r.GetSafeInt32OrNull("EventDeviceId"),
                        TEParseTime = r.GetSafeDateTimeOrNull("TEParseTime"),
                        ExternalToken = r.GetSafeStringOrNull("ExternalToken"),
                        Latitude = r.GetSafeDoubleOrNull("Latitude"),
                        Longitude = r.GetSafeDoubleOrNull("Longitude"),
                        PhotoVerificationBase64 = r.GetSafeStringOrNull("PhotoVerificationBase64"),
                    });
                }
            }
            return list.ToArray();
        }

        public TerminalEventEntry Add(TerminalEventEntry addTerminalEvent)
        {
            if (addTerminalEvent == null) throw new ArgumentNullException(nameof(addTerminalEvent));
            // The INSERT and the SCOPE_IDENTITY select run in one batch, so ExecuteScalar returns
            // the identity of this new row. That identity is stored in the passed entry.
            addTerminalEvent.TEventId = Run("INSERT INTO TE (" + Columns + ") VALUES (" + string.Join(", ", Parameters) + "); SELECT CAST(SCOPE_IDENTITY() AS int)",
                cmd => AddValues(cmd, addTerminalEvent), cmd => Convert.ToInt32(cmd.ExecuteScalar()), addTerminalEvent.RefDeviceId);
            // Returns the same instance it was given, now carrying the new id.
            return addTerminalEvent;
        }

        public TerminalEventEntry Edit(TerminalEventEntry editTerminalEvent)
        {
            if (editTerminalEvent == null) throw new ArgumentNullException(nameof(editTerminalEvent));
            // Builds e.g. "CardCode=@CardCode, TEventTime=@TEventTime, …"; Substring(1) drops the
            // "@" to get the column name.
            string set = string.Join(", ", Array.ConvertAll(Parameters, p => p.Substring(1) + "=" + p));
            // Every listed column is overwritten, so null fields of the entry become NULL in the
            // row. SendDataHubUrl keeps its value. The affected row count is not returned.
            Run("UPDATE TE SET " + set + " WHERE TEventID=@TEventID",
                cmd => { AddValues(cmd, editTerminalEvent); cmd.Parameters.AddWithValue("@TEventID", editTerminalEvent.TEventId); },
                cmd => cmd.ExecuteNonQuery(), editTerminalEvent.RefDeviceId);
            return editTerminalEvent;
        }

        public TerminalEventEntry[] GetByTEStorageState(TEStorageStates teStorageState, int deviceId, int maxReturnedRows, DateTimeOffset? fromGetTime = null)
        {
            // Returns at most maxReturnedRows rows, oldest TEventTime first, with TEventID
            // breaking ties.
            return Run("SELECT TOP (@max) * FROM TE WHERE TEStorageState=@state AND DeviceID=@deviceId"
                    + (fromGetTime.HasValue ? " AND TEGetTime<=@fromGetTime" : "") + " ORDER BY TEventTime, TEventID",
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@max", maxReturnedRows);
                    cmd.Parameters.AddWithValue("@state", (int)teStorageState);
                    cmd.Parameters.AddWithValue("@deviceId", deviceId);
                    // When fromGetTime is given, only rows with TEGetTime at or before its local
                    // clock time are returned.
                    if (fromGetTime.HasValue) cmd.Parameters.AddWithValue("@fromGetTime", fromGetTime.Value.LocalDateTime);
                },
                Read, deviceId);
        }

        /// <summary>Events of the device in the given state, marked RequestedOfApp as they are handed out.</summary>
        public TerminalEventEntry[] GetRequestedOfAppForDeviceId(int deviceId, TEStorageStates teStorageState, int maxReturnedRows)
        {
            // Each event is read first and then marked one by one, each in its own statement. The
            // returned entries are updated in memory too, so they match the database.
            TerminalEventEntry[] events = GetByTEStorageState(teStorageState, deviceId, maxReturnedRows);
            foreach (TerminalEventEntry e in events)
            {
                UpdateStorageState(e.TEventId, TEStorageStates.RequestedOfApp);
                e.TEStorageState = (int)TEStorageStates.RequestedOfApp;
            }
            return events;
        }

        public int UpdateStorageState(TEStorageStates from, TEStorageStates to = TEStorageStates.Parsed, int? deviceId = null)
        {
            // Moves every event in state from to state to, for one device or for all devices when
            // deviceId is null. Returns the number of rows changed. Example:
            // UpdateStorageState(RequestedOfApp) sets all RequestedOfApp events to Parsed.
            return Run("UPDATE TE SET TEStorageState=@to WHERE TEStorageState=@from" + (deviceId.HasValue ? " AND DeviceID=@deviceId" : ""),
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@from", (int)from);
                    cmd.Parameters.AddWithValue("@to", (int)to);
                    if (deviceId.HasValue) cmd.Parameters.AddWithValue("@deviceId", deviceId.Value);
                },
                cmd => cmd.ExecuteNonQuery(), deviceId ?? 0);
        }

        public int UpdateStorageState(int eventId, TEStorageStates storageStates)
        {
            // Log entries from a failure here carry device 0.
            return Run("UPDATE TE SET TEStorageState=@state WHERE TEventID=@id",
                cmd => { cmd.Parameters.AddWithValue("@state", (int)storageStates); cmd.Parameters.AddWithValue("@id", eventId); },
                cmd => cmd.ExecuteNonQuery());
        }

        public int AddAllExtended(TerminalEventExtendedEntry[] addEventExtendedEntries, int refIdEvent)
        {
            int rows = 0;
            // A null array inserts nothing and returns 0. Each entry is inserted with its own
            // connection, and the result is the sum of affected rows.
            foreach (TerminalEventExtendedEntry x in addEventExtendedEntries ?? new TerminalEventExtendedEntry[0])
            {
                rows += Run("INSERT INTO TEExtended (TEventID, FieldName, FieldValue) VALUES (@id, @name, @value)",
                    cmd =>
                    {
                        cmd.Parameters.AddWithValue("@id", refIdEvent);
                        cmd.Parameters.AddWithValue("@name", (object)x.FieldName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@value", (object)x.FieldValue ?? DBNull.Value);
                    },
                    cmd => cmd.ExecuteNonQuery());
            }
            return rows;
        }

        /// <summary>Parsed events of the device not yet sent to a DataHub.</summary>
        public TerminalEventEntry[] GetAllNotSendedDataHubForDeviceId(int deviceId, int maxReturnedRows)
        {
            // SendDataHubUrl IS NULL marks an event as not yet sent. Only Parsed events are
            // returned, oldest first.
            return Run("SELECT TOP (@max) * FROM TE WHERE DeviceID=@deviceId AND TEStorageState=@parsed AND SendDataHubUrl IS NULL ORDER BY TEventTime, TEventID",
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@max", maxReturnedRows);
                    cmd.Parameters.AddWithValue("@deviceId", deviceId);
                    cmd.Parameters.AddWithValue("@parsed", (int)TEStorageStates.Parsed);
                },
                Read, deviceId);
        }

        public int UpdateSendDatahubUrl(int eventId, string dataHubUrl)
        {
            // Setting a URL removes the event from GetAllNotSendedDataHubForDeviceId; passing null
            // makes it appear there again.
            return Run("UPDATE TE SET SendDataHubUrl=@url WHERE TEventID=@id",
                cmd => { cmd.Parameters.AddWithValue("@url", (object)dataHubUrl ?? DBNull.Value); cmd.Parameters.AddWithValue("@id", eventId); },
                cmd => cmd.ExecuteNonQuery());
        }

        public bool ExistsTEWithExternalToken(string externalToken)
        {
            // True when at least one event carries this external token.
            return Run("SELECT COUNT(*) FROM TE WHERE ExternalToken=@token",
                cmd => cmd.Parameters.AddWithValue("@token", externalToken),
                cmd => Convert.ToInt32(cmd.ExecuteScalar()) > 0);
        }
    }
}
