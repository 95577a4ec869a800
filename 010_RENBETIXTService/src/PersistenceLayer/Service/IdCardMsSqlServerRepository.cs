/*
 * Reads and writes rows of the IdCards table in SQL Server, turning each row into an IdCardEntry.
 * Every public method opens its own connection from TSEnvironment.DataStorageConnectionString, and
 * all the readers map rows through ReadIdCardDataRow. Add and Edit build parameterized commands
 * from one shared parameter builder, which clamps dates into the SQL datetime range. They then
 * re-read the stored row through Get by card code, so the caller sees values the server set, such
 * as LastTSUpdate. Among the readers, only GetAllForTerminalGroup rethrows after logging; the
 * others log the failure and return null or an array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    public class IdCardMsSqlServerRepository : IIdCardRepository
    {
        /// <summary>
        /// Returns every card whose EnabledTGroups bitmask has the bit for the given terminal group
        /// set. Group n maps to bit n-1, so group 1 tests bit 0 (value 1) and group 3 tests bit 2
        /// (value 4).
        /// </summary>
        public IdCardEntry[] GetAllForTerminalGroup(TSTGroup terminalGroup)
        {
            List<IdCardEntry> result = new List<IdCardEntry>();

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand sqlCmd = new SqlCommand())
                    {
                        sqlCmd.Connection = sqlConn;
                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        // The query computes 2 to the power (@tgroup-1) as BIGINT and ANDs it with
                        // the card's mask. Example: for @tgroup = 3 the power is 4, so a mask of 5
                        // (binary 101) gives 4 & 5 = 4 > 0 and the card matches, while a mask of 3
                        // gives 0 and the card is excluded. For groups above 63 the exponent
                        // becomes -1, and BIGINT arithmetic gives a power of 0, so no row matches.
                        // That cap also keeps 2^63 and above from overflowing BIGINT. Group 0 or
                        // lower also yields a power of 0.
                        sqlCmd.CommandText =
                            "SELECT * FROM IdCards i WHERE (POWER(CAST(2 AS BIGINT), CASE WHEN @tgroup <= 63 THEN @tgroup-1 ELSE -1 END) & CAST(i.EnabledTGroups AS BIGINT)) > 0";

                        // The enum is cast to int, so the parameter is sent as an integer that the
                        // SQL arithmetic can use.
                        sqlCmd.Parameters.Add(new SqlParameter("@tgroup", (int) terminalGroup));
                        sqlConn.Open();
                        // CloseConnection closes the connection when the reader is disposed. The
                        // outer using disposes the connection again on every path, including
                        // exceptions.
                        using (SqlDataReader sqlDataReader = sqlCmd.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            while (sqlDataReader.Read())
                            {
                                result.Add(ReadIdCardDataRow(sqlDataReader));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer,
                        TSEnvironment.ResMgr.GetString("sException"),
                        string.Format("TerminalGroup '{0}' {1}", terminalGroup, e));
                    // Rethrowing with a bare throw keeps the original stack trace. Callers of this
                    // method therefore see database errors, unlike callers of Get or GetByPin.
                    throw;
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Looks up one card by exact card code and returns null when no row matches. A null, empty
        /// or whitespace-only code throws ArgumentNullException, with the message text passed as
        /// the parameter name. Add and Edit depend on this method to return the row they just
        /// wrote.
        /// </summary>
        public IdCardEntry Get(string cardcode)
        {
            if (string.IsNullOrWhiteSpace(cardcode))
            {
                throw new ArgumentNullException("cardcode null");
            }

            IdCardEntry result = null;

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand sqlCmd = new SqlCommand())
                    {
                        sqlCmd.Connection = sqlConn;
                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        sqlCmd.CommandText = "SELECT * FROM IdCards i WHERE Cardcode = @cardcode";

                        sqlCmd.Parameters.Add(new SqlParameter("@cardcode", cardcode));
                        sqlConn.Open();
                        using (SqlDataReader sqlDataReader = sqlCmd.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            // Only the first row is mapped. Any further rows with the same card
                            // code are ignored.
                            if (sqlDataReader.Read())
                            {
                                result = this.ReadIdCardDataRow(sqlDataReader);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed, so a database failure reaches the
                    // caller as null, the same result as an unknown card code.
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer,
                        TSEnvironment.ResMgr.GetString("sException"),
                        string.Format("Get Cardcode '{0}' {1}", cardcode, e));
                }
            }

            return result;
        }

        /// <summary>
        /// Finds a card by PIN. TOP 1 has no ORDER BY, so when several cards share a PIN, SQL
        /// Server may return any one of them.
        /// </summary>
        public IdCardEntry GetByPin(string pin)
        {
            if (string.IsNullOrWhiteSpace(pin))
            {
                throw new ArgumentNullException("pin null");
            }

            IdCardEntry result = null;

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand sqlCmd = new SqlCommand())
                    {
                        sqlCmd.Connection = sqlConn;
                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        sqlCmd.CommandText = "SELECT TOP 1 * FROM IdCards i WHERE Pin = @pin";

                        sqlCmd.Parameters.Add(new SqlParameter("@pin", pin));
                        sqlConn.Open();
                        using (SqlDataReader sqlDataReader = sqlCmd.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            if (sqlDataReader.Read())
                            {
                                result = this.ReadIdCardDataRow(sqlDataReader);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // This log entry records only the exception, not the PIN value. The method
                    // still returns null after a failure.
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer,
                        TSEnvironment.ResMgr.GetString("sException"), string.Format("Get Pin {0}", e));
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts the entry and returns it as re-read from the database. There is no catch here,
        /// so connection and SQL errors propagate to the caller. If the insert succeeds but the
        /// follow-up Get fails, Get logs the error and this method returns null.
        /// </summary>
        public IdCardEntry Add(IdCardEntry addEntry)
        {
            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                using (SqlCommand sqlCmd = this.CreateInsertCommandIdCard(sqlConn, addEntry))
                {
                    sqlConn.Open();

                    var affectedRows = sqlCmd.ExecuteNonQuery();
                    // ExecuteNonQuery reports the number of affected rows, and a single-row insert
                    // is expected to report 1. Zero or fewer is treated as a failed insert.
                    if (affectedRows <= 0)
                    {
                        throw new CustomSqlException($"Insert IdCard failed. '{addEntry.CardCode}'");
                    }
                }
            }

            // A second connection reads the row back. This picks up LastTSUpdate, which the INSERT
            // sets with getdate() instead of taking it from the entry.
            return this.Get(addEntry.CardCode);
        }

        /// <summary>
        /// Updates the row whose CardCode equals the entry's card code and returns the re-read row.
        /// CardCode is not in the SET list, so it cannot be changed here. If no row has that code,
        /// zero rows are affected and CustomSqlException is thrown.
        /// </summary>
        public IdCardEntry Edit(IdCardEntry editEntry)
        {
            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                using (SqlCommand sqlCmd = this.CreateUpdateCommandIdCard(sqlConn, editEntry))
                {
                    sqlConn.Open();

                    var affectedRows = sqlCmd.ExecuteNonQuery();
                    if (affectedRows <= 0)
                    {
                        throw new CustomSqlException($"Update IdCard failed. '{editEntry.CardCode}'");
                    }
                }
            }

            return this.Get(editEntry.CardCode);
        }

        /// <summary>
        /// Maps the reader's current row by column name, so the column order of SELECT * does not
        /// matter. The AccessProfile and LockProfile columns fill RefIdAccessProfile and
        /// RefIdLockProfile, the same pairing the parameter builder uses when writing.
        /// EnabledTGroups is read as a non-nullable Int64, while the other fields use the nullable
        /// readers.
        /// </summary>
        private IdCardEntry ReadIdCardDataRow(SqlDataReader dataReader)
        {
            IdCardEntry result = new IdCardEntry()
            {
                CardCode = dataReader.GetSafeStringOrNull("CardCode"),
                EnabledTGroups = dataReader.GetSafeInt64("EnabledTGroups"),
                RefIdAccessProfile = dataReader.GetSafeInt32OrNull("AccessProfile"),
                RefIdLockProfile = dataReader.GetSafeInt32OrNull("LockProfile"),
                ValidFromDate = dataReader.GetSafeDateTimeOrNull("ValidFromDate"),
                ValidToDate = dataReader.GetSafeDateTimeOrNull("ValidToDate"),
                Description = dataReader.GetSafeStringOrNull("Description"),
                Disabled = dataReader.GetSafeInt32OrNull("Disabled"),
                AccountTime = dataReader.GetSafeDateTimeOrNull("AccountTime"),
                Account1 = dataReader.GetSafeStringOrNull("Account1"),
                Account2 = dataReader.GetSafeStringOrNull("Account2"),
                Account3 = dataReader.GetSafeStringOrNull("Account3"),
                Account4 = dataReader.GetSafeStringOrNull("Account4"),
                Account5 = dataReader.GetSafeStringOrNull("Account5"),
                PermKeyInfo = dataReader.GetSafeInt32OrNull("PermKeyInfo"),
                PermKeyOfficial = dataReader.GetSafeInt32OrNull("PermKeyOfficial"),
                PermKeySel = dataReader.GetSafeInt32OrNull("PermKeySel"),
                PermExtended = dataReader.GetSafeInt32OrNull("PermExtended"),
                PermProject = dataReader.GetSafeInt32OrNull("PermProject"),
                PermAccessRepeat = dataReader.GetSafeInt32OrNull("PermAccessRepeat"),
                PermGpsTracking = dataReader.GetSafeBooleanOrNull("PermGpsTracking"),
                PermBookManual = dataReader.GetSafeBooleanOrNull("PermBookManual"),
                Type = dataReader.GetSafeInt32OrNull("Type"),
                Pin = dataReader.GetSafeStringOrNull("Pin"),
                PinMenace = dataReader.GetSafeStringOrNull("PinMenace"),
                UId = dataReader.GetSafeStringOrNull("UId"),
                GAreaZone = dataReader.GetSafeInt32OrNull("GAreaZone"),
                GLastAreaZoneChange = dataReader.GetSafeDateTimeOrNull("GLastAreaZoneChange"),
                GLastPresenceChange = dataReader.GetSafeDateTimeOrNull("GLastPresenceChange"),
                GPresenceState = dataReader.GetSafeInt32OrNull("GPresenceState"),
                PersonToken = dataReader.GetSafeStringOrNull("PersonToken"),
                LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate")
            };

            return result;
        }

        /// <summary>
        /// Builds an unopened insert command on the caller's connection. The caller owns the
        /// command and must dispose it. The column list and VALUES list must stay in the same
        /// order. LastTSUpdate comes from the server clock, so no parameter exists for it.
        /// </summary>
        private SqlCommand CreateInsertCommandIdCard(SqlConnection sqlConn, IdCardEntry addEntry)
        {
            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.Connection = sqlConn;
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
            sqlCmd.CommandText =
                @"INSERT INTO IdCards (CardCode, UId, EnabledTGroups, Type, PIN, PINMENACE,
                    AccountTime, Account1, Account2, Account3, Account4, Account5,
                    PermKeyInfo, PermKeyOfficial, PermKeySel, PermProject, PermExtended, AccessProfile, LockProfile, PermGpsTracking, PermBookManual, 
                    ValidFromDate, ValidToDate, GPresenceState, GLastPresenceChange, GAreaZone, GLastAreaZoneChange, 
                    Disabled, Description, PersonToken, LastTSUpdate)
                VALUES
                    (@CardCode, @UId, @EnabledTGroups, @Type, @PIN, @PINMENACE,
                    @AccountTime, @Account1, @Account2, @Account3, @Account4, @Account5, 
                    @PermKeyInfo, @PermKeyOfficial, @PermKeySel, @PermProject, @PermExtended, @AccessProfile, @LockProfile, @PermGpsTracking, @PermBookManual, 
                    @ValidFromDate, @ValidToDate, @GPresenceState, @GLastPresenceChange, @GAreaZone, @GLastAreaZoneChange, 
                    @Disabled, @Description, @PersonToken, getdate());";

            // Parameters are bound by name, so their order in the array does not need to follow
            // the column list.
            sqlCmd.Parameters.AddRange(this.CreateSqlParametersIdCard(addEntry));

            return sqlCmd;
        }

        /// <summary>
        /// Builds an unopened update command on the caller's connection. It uses the same parameter
        /// set as the insert, so any column added to one statement needs a parameter in
        /// CreateSqlParametersIdCard.
        /// </summary>
        private SqlCommand CreateUpdateCommandIdCard(SqlConnection sqlConn, IdCardEntry editEntry)
        {
            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.Connection = sqlConn;
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
            sqlCmd.CommandText =
                @"Update IdCards SET UId = @UId, EnabledTGroups = @EnabledTGroups, Type = @Type, PIN = @PIN, PINMENACE = @PINMENACE, 
                   AccountTime = @AccountTime, Account1 = @Account1, Account2 = @Account2, Account3 = @Account3, 
                   Account4 = @Account4, Account5 =@Account5, 
                   PermKeyInfo = @PermKeyInfo, PermKeyOfficial = @PermKeyOfficial, PermKeySel = @PermKeySel, 
                   PermProject = @PermProject, PermExtended = @PermExtended, AccessProfile = @AccessProfile, LockProfile = @LockProfile, 
                   PermGpsTracking = @PermGpsTracking, PermBookManual = @PermBookManual, 
                   ValidFromDate = @ValidFromDate, ValidToDate = @ValidToDate, GPresenceState = @GPresenceState, 
                   GLastPresenceChange = @GLastPresenceChange, GAreaZone = @GAreaZone, GLastAreaZoneChange = @GLastAreaZoneChange, 
                   Disabled = @Disabled, Description = @Description, PersonToken = @PersonToken, LastTSUpdate = getdate() WHERE CardCode = @cardCode;";
            // The full parameter set includes @CardCode, which the WHERE clause uses to find the
            // row.
            sqlCmd.Parameters.AddRange(this.CreateSqlParametersIdCard(editEntry));

            return sqlCmd;
        }

        /// <summary>
        /// Creates one parameter per written column, shared by insert and update. Each nullable
        /// value is boxed to Object before the ?? check. A null Nullable boxes to a null reference,
        /// so it falls back to DBNull.Value and is stored as SQL NULL instead of being left as an
        /// unset parameter value.
        /// </summary>
        private SqlParameter[] CreateSqlParametersIdCard(IdCardEntry idcardEntry)
        {
            List<SqlParameter> sqlParas = new List<SqlParameter>();

            // The card code and UId are sent as fixed-length char(22), and the two PINs as
            // char(6).
            sqlParas.Add(new SqlParameter("@CardCode", SqlDbType.Char, 22) { Value = idcardEntry.CardCode });
            sqlParas.Add(new SqlParameter("@UId", SqlDbType.Char, 22) { Value = (Object) idcardEntry.UId ?? DBNull.Value });
            // EnabledTGroups is written as a BIGINT, which matches the 64-bit mask that
            // GetAllForTerminalGroup tests.
            sqlParas.Add(new SqlParameter("@EnabledTGroups", SqlDbType.BigInt) { Value = idcardEntry.EnabledTGroups });
            // No SqlDbType is given here, so SqlClient infers the type from the boxed value.
            sqlParas.Add(new SqlParameter("@Type", ((Object)idcardEntry.Type) ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@PIN", SqlDbType.Char, 6) { Value = (Object) idcardEntry.Pin ?? DBNull.Value });
            sqlParas.Add(new SqlParameter("@PINMENACE", SqlDbType.Char, 6) { Value = (Object) idcardEntry.PinMenace ?? DBNull.Value });
            // Date values pass through the range clamp before the null check, so out-of-range
            // dates are stored at the SQL datetime limits rather than failing the command.
            sqlParas.Add(new SqlParameter("@AccountTime", (Object)this.GetSafeSqlDateTimeRangeOrNull(idcardEntry.AccountTime) ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@Account1", (Object)idcardEntry.Account1 ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@Account2", (Object)idcardEntry.Account2 ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@Account3", (Object)idcardEntry.Account3 ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@Account4", (Object)idcardEntry.Account4 ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@Account5", (Object)idcardEntry.Account5 ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@PermKeyInfo", (Object)idcardEntry.PermKeyInfo ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@PermKeyOfficial", (Object)idcardEntry.PermKeyOfficial ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@PermKeySel", (Object)idcardEntry.PermKeySel ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@PermProject", (Object)idcardEntry.PermProject ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@PermExtended", (Object)idcardEntry.PermExtended ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@PermGpsTracking", (Object)idcardEntry.PermGpsTracking ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@PermBookManual", (Object)idcardEntry.PermBookManual ?? DBNull.Value));
            // The profile references are written to the AccessProfile and LockProfile columns, the
            // same columns ReadIdCardDataRow reads them from.
            sqlParas.Add(new SqlParameter("@AccessProfile", (Object)idcardEntry.RefIdAccessProfile ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@LockProfile", (Object)idcardEntry.RefIdLockProfile ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@ValidFromDate", (Object)this.GetSafeSqlDateTimeRangeOrNull(idcardEntry.ValidFromDate) ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@ValidToDate", (Object)this.GetSafeSqlDateTimeRangeOrNull(idcardEntry.ValidToDate) ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@GPresenceState", (Object)idcardEntry.GPresenceState ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@GLastPresenceChange", (Object)this.GetSafeSqlDateTimeRangeOrNull(idcardEntry.GLastPresenceChange) ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@GAreaZone", (Object)idcardEntry.GAreaZone ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@GLastAreaZoneChange", (Object)this.GetSafeSqlDateTimeRangeOrNull(idcardEntry.GLastAreaZoneChange) ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@Disabled", (Object)idcardEntry.Disabled ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@Description", (Object)idcardEntry.Description ?? DBNull.Value));
            sqlParas.Add(new SqlParameter("@PersonToken", (Object)idcardEntry.PersonToken ?? DBNull.Value));


            return sqlParas.ToArray();
        }

        /// <summary>
        /// Clamps a date into the range SqlDateTime can hold, because values outside it fail when
        /// sent as datetime. Example: default(DateTime), at tick 0, lies below SqlDateTime.MinValue
        /// and is raised to it; anything after SqlDateTime.MaxValue is lowered to that value. Null
        /// and in-range values are returned unchanged.
        /// </summary>
        private DateTime? GetSafeSqlDateTimeRangeOrNull(DateTime? dt)
        {
            if (dt != null)
            {
                // Comparing ticks compares the raw instants, so the DateTimeKind of the value
                // plays no part in the check.
                if (dt.Value.Ticks < SqlDateTime.MinValue.Value.Ticks)
                {
                    dt = SqlDateTime.MinValue.Value;
                }
                else if (dt.Value.Ticks > SqlDateTime.MaxValue.Value.Ticks)
                {
                    dt = SqlDateTime.MaxValue.Value;
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns every card linked to the given person token. A null, empty or whitespace-only
        /// token throws ArgumentNullException. Errors are logged and not rethrown, so a failure
        /// during reading returns only the rows read before it, possibly none.
        /// </summary>
        public IdCardEntry[] GetAllForPersonToken(string personToken)
        {
            if (string.IsNullOrWhiteSpace(personToken))
            {
                throw new ArgumentNullException("personToken null");
            }

            List<IdCardEntry> result = new List<IdCardEntry>();

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand sqlCmd = new SqlCommand())
                    {
                        sqlCmd.Connection = sqlConn;
                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        sqlCmd.CommandText = "SELECT * FROM IdCards i WHERE PersonToken=@personToken";

                        sqlCmd.Parameters.Add(new SqlParameter("@personToken", personToken));
                        sqlConn.Open();
                        using (SqlDataReader sqlDataReader = sqlCmd.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            while (sqlDataReader.Read())
                            {
                                // Each row is added as soon as it is mapped. That is why a failure
                                // midway through the read still leaves the earlier rows in the
                                // returned array.
                                result.Add(this.ReadIdCardDataRow(sqlDataReader));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer,
                        TSEnvironment.ResMgr.GetString("sException"),
                        string.Format("PersonToken '{0}' {1}", personToken, e));
                }
            }

            return result.ToArray();
        }
    }
}
