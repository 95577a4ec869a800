/*
 * Reads and writes the Presence table, which holds one row per card code. Unlike the state
 * repository, nothing is caught here: SQL exceptions and the CustomSqlException thrown on bad row
 * counts reach the caller. Parameters are built in three groups that each command combines: the
 * card code, the presence fields (state, device, source type, change time) and the area-zone
 * fields (zone, change time). Edit and EditAreaZone each update only their own group, and each is
 * guarded by its own timestamp so that a change can only replace an older one. Get and GetAll map
 * rows through ReadPresenceDataRow.
 */
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Interface;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    public class PresenceMsSqlServerRepository : IPresenceRepository
    {
        public PresenceEntry Add(PresenceEntry addPresenceEntry)
        {
            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                using (SqlCommand updateCommand = CreateInsertCommandPresence(sqlConn, addPresenceEntry))
                {
                    sqlConn.Open();

                    int result = updateCommand.ExecuteNonQuery();

                    // An insert that reports zero or fewer rows is turned into an exception. A
                    // duplicate card code normally fails earlier with a SqlException from the
                    // server.
                    if (result <= 0)
                    {
                        throw new CustomSqlException($"Insert Presence failed. '{addPresenceEntry.CardCode}'");
                    }
                }

            }

            return addPresenceEntry;
        }

        public PresenceEntry Edit(PresenceEntry editPresenceEntry)
        {
            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                using (SqlCommand updateCommand = CreateUpdateCommandPresence(sqlConn, editPresenceEntry))
                {
                    sqlConn.Open();

                    int result = updateCommand.ExecuteNonQuery();

                    // Zero rows is not treated as an error here. The timestamp guard in the update
                    // makes zero rows the normal result for a missing card or an out-of-date
                    // change, and in that case the passed entry is still returned unchanged.
                    if (result < 0)
                    {
                        throw new CustomSqlException($"Update Presence failed. '{editPresenceEntry.CardCode}'");
                    }
                }
            }

            return editPresenceEntry;
        }

        public PresenceEntry EditAreaZone(PresenceEntry editPresenceEntry)
        {
            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                using (SqlCommand updateCommand = CreateUpdateCommandPresenceAreazone(sqlConn, editPresenceEntry))
                {
                    sqlConn.Open();

                    int result = updateCommand.ExecuteNonQuery();

                    // As in Edit, zero rows means the card is missing or the stored zone change is
                    // not older, and this is not reported.
                    if (result < 0)
                    {
                        throw new CustomSqlException($"Update PresenceAreazone failed. '{editPresenceEntry.CardCode}'");
                    }
                }
            }

            return editPresenceEntry;
        }

        public PresenceEntry Get(string cardCode)
        {
            // A null, empty or whitespace-only code is rejected before any connection is opened.
            // Otherwise the code is trimmed before the lookup.
            if (string.IsNullOrWhiteSpace(cardCode))
            {
                throw new ArgumentNullException(nameof(cardCode));
            }

            cardCode = cardCode.Trim();

            PresenceEntry presenceEntry = null;

            using (SqlConnection conn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                    cmd.CommandText = @"SELECT * FROM Presence WHERE CardCode = @cardCode";
                    cmd.Parameters.Add(new SqlParameter("@cardCode", cardCode));

                    conn.Open();

                    using (SqlDataReader dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
                    {
                        // Only the first row is mapped. Null is returned when the card has no row.
                        if (dataReader.Read())
                        {
                            presenceEntry = ReadPresenceDataRow(dataReader);
                        }
                    }
                }

            }

            return presenceEntry;
        }

        /// <summary>
        /// Returns the rows whose LastPresenceChange is strictly later than the given time,
        /// optionally only those of one source type. An empty array is returned when nothing
        /// matches.
        /// </summary>
        public PresenceEntry[] GetAll(int? presenceSourceType, DateTimeOffset maxLastPresenceChange)
        {
            List<PresenceEntry> presenceEntryList = new List<PresenceEntry>();

            using (SqlConnection conn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                    cmd.CommandText = @"SELECT * FROM Presence";

                    cmd.CommandText += " WHERE LastPresenceChange > @maxlastPresenceChange";
                    // Clamps the value into the range that SqlDbType.DateTime can hold, because
                    // values outside it cannot be sent. A value at or below SqlDateTime.MinValue
                    // becomes that minimum, for example DateTimeOffset.MinValue, which then
                    // selects every row with a non-null change time. A value at or above
                    // SqlDateTime.MaxValue becomes the maximum. Otherwise the local clock time
                    // from .DateTime is used, and the offset is dropped.
                    var maxLastPresenceChangeDT = (maxLastPresenceChange.CompareTo(SqlDateTime.MinValue.Value) > 0 ? maxLastPresenceChange.DateTime : SqlDateTime.MinValue.Value).
                        CompareTo(SqlDateTime.MaxValue.Value) < 0 ? (maxLastPresenceChange.CompareTo(SqlDateTime.MinValue.Value) > 0 ? maxLastPresenceChange.DateTime : SqlDateTime.MinValue.Value) : SqlDateTime.MaxValue.Value;
                    cmd.Parameters.Add(new SqlParameter("@maxlastPresenceChange", SqlDbType.DateTime)
                    {
                        Value = maxLastPresenceChangeDT
                    });

                    if (presenceSourceType.HasValue)
                    {
                        // The extra condition is appended with AND, which is valid because the
                        // WHERE clause above is always present.
                        cmd.CommandText += " AND PresenceSourceType = @presenceSourceType";
                        cmd.Parameters.Add(new SqlParameter("@presenceSourceType", presenceSourceType.Value));
                    }

                    conn.Open();

                    using (SqlDataReader dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
                    {
                        while (dataReader.Read())
                        {
                            presenceEntryList.Add(ReadPresenceDataRow(dataReader));
                        }
                    }

                }

            }

            return presenceEntryList.ToArray();
        }

        /// <summary>
        /// The insert needs all three parameter groups, because it fills every column in one
        /// statement.
        /// </summary>
        private SqlCommand CreateInsertCommandPresence(SqlConnection sqlConn, PresenceEntry addPresenceEntry)
        {
            var insertCommand = new SqlCommand();
            insertCommand.Connection = sqlConn;
            insertCommand.CommandType = System.Data.CommandType.Text;
            insertCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
            insertCommand.CommandText = "INSERT INTO Presence (CardCode, LastPresenceChange, PresenceState, AreaZone, LastAreaZoneChange, LastDeviceId, PresenceSourceType) " +
                                        "VALUES    (@cardCode, @lastPresenceChange, @presenceState, @areaZone, @lastAreaZoneChange, @lastDeviceId, @presenceSourceType)";
            insertCommand.Parameters.AddRange(CreateSqlParametersPresenceBase(addPresenceEntry));
            insertCommand.Parameters.AddRange(CreateSqlParametersPresence(addPresenceEntry));
            insertCommand.Parameters.AddRange(CreateSqlParametersPresenceAreazone(addPresenceEntry));

            return insertCommand;
        }

        /// <summary>
        /// Updates only the presence columns and leaves the area zone alone.
        /// </summary>
        private SqlCommand CreateUpdateCommandPresence(SqlConnection sqlConn, PresenceEntry editPresenceEntry)
        {
            var cmd = new SqlCommand();
            cmd.Connection = sqlConn;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;


            cmd.CommandText = @"Update Presence SET LastPresenceChange = @lastPresenceChange, " +
                                                @" PresenceState = @presenceState, " +
                                                @" LastDeviceId = @lastDeviceId, " +
                                                @" PresenceSourceType = @presenceSourceType " +
                                                @" WHERE CardCode = @cardCode " +
                                                @"   AND ISNULL(LastPresenceChange, '2000-01-01T00:00:00') < @lastPresenceChange;";
            cmd.Parameters.AddRange(CreateSqlParametersPresenceBase(editPresenceEntry));
            cmd.Parameters.AddRange(CreateSqlParametersPresence(editPresenceEntry));

            return cmd;
        }

        /// <summary>
        /// Updates only the area zone and its timestamp, with the same newer-only guard applied to
        /// LastAreaZoneChange.
        /// </summary>
        private SqlCommand CreateUpdateCommandPresenceAreazone(SqlConnection sqlConn, PresenceEntry editPresenceEntry)
        {
            var cmd = new SqlCommand();
            cmd.Connection = sqlConn;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;

            cmd.CommandText = @"Update Presence SET AreaZone = @areaZone, " +
                                                 " LastAreaZoneChange = @lastAreaZoneChange " +
                                                 " WHERE CardCode = @cardCode " +
                                                "   AND ISNULL(LastAreaZoneChange, '2000-01-01T00:00:00') < @lastAreaZoneChange;";
            cmd.Parameters.AddRange(CreateSqlParametersPresenceBase(editPresenceEntry));
            cmd.Parameters.AddRange(CreateSqlParametersPresenceAreazone(editPresenceEntry));

            return cmd;
        }

        private SqlParameter[] CreateSqlParametersPresenceBase(PresenceEntry presenceEntry)
        {
            var parameterList = new List<SqlParameter>();
            // Declared as fixed-length char of 22, so values are sent in that SQL type rather than
            // an inferred nvarchar.
            parameterList.Add(new SqlParameter("@cardCode", System.Data.SqlDbType.Char, 22) { Value = presenceEntry.CardCode });

            return parameterList.ToArray();
        }

        private SqlParameter[] CreateSqlParametersPresence(PresenceEntry presenceEntry)
        {
            var parameterList = new List<SqlParameter>();
            // An explicit DateTime type is used, and the DateTimeOffset is reduced to its clock
            // time without any offset or UTC conversion.
            parameterList.Add(new SqlParameter("@lastPresenceChange", System.Data.SqlDbType.DateTime)
            { Value = presenceEntry.LastPresenceChange?.DateTime ?? (object)DBNull.Value });
            parameterList.Add(new SqlParameter("@presenceState", presenceEntry.PresenceState ?? (object)DBNull.Value));
            parameterList.Add(new SqlParameter("@lastDeviceId", presenceEntry.LastDeviceId ?? (object)DBNull.Value));
            // The source type is always sent as a value, because it is not nullable here and
            // ReadPresenceDataRow reads it with the non-null helper.
            parameterList.Add(new SqlParameter("@presenceSourceType", System.Data.SqlDbType.Int) { Value = presenceEntry.PresenceSourceType });

            return parameterList.ToArray();
        }

        private SqlParameter[] CreateSqlParametersPresenceAreazone(PresenceEntry presenceEntry)
        {
            var parameterList = new List<SqlParameter>();
            // The entry's RefAreaZoneId maps to the AreaZone column, and a missing zone is sent as
            // DBNull.
            parameterList.Add(new SqlParameter("@areaZone", presenceEntry.RefAreaZoneId ?? (object)DBNull.Value));
            parameterList.Add(new SqlParameter("@lastAreaZoneChange", System.Data.SqlDbType.DateTime)
            { Value = presenceEntry.LastAreaZoneChange?.DateTime ?? (object)DBNull.Value });

            return parameterList.ToArray();
        }

        private PresenceEntry ReadPresenceDataRow(SqlDataReader dataReader)
        {
            var presenceEntry = new PresenceEntry();
            presenceEntry.CardCode = dataReader.GetSafeStringOrNull("CardCode");
            presenceEntry.RefAreaZoneId = dataReader.GetSafeInt32OrNull("AreaZone");
            presenceEntry.PresenceState = dataReader.GetSafeInt32OrNull("PresenceState");
            presenceEntry.LastDeviceId = dataReader.GetSafeInt32OrNull("LastDeviceId");
            presenceEntry.PresenceSourceType = dataReader.GetSafeInt32("PresenceSourceType");
            // The date properties are assigned only when the column has a value, so a NULL column
            // leaves the entry's default in place.
            var lastPresenceChange = dataReader.GetSafeDateTimeOrNull("LastPresenceChange");
            if (lastPresenceChange.HasValue)
            {
                presenceEntry.LastPresenceChange = lastPresenceChange.Value;
            }
            var lastAreaZoneChange = dataReader.GetSafeDateTimeOrNull("LastAreaZoneChange");
            if (lastAreaZoneChange.HasValue)
            {
                presenceEntry.LastAreaZoneChange = lastAreaZoneChange.Value;
            }

            return presenceEntry;
        }
    }
}
