/*
 * Stores and reads per-device, per-card state rows in the IdCardSetStates table, which are keyed
 * by DeviceId plus CardCode. Each public method opens its own SqlConnection from
 * TSEnvironment.DataStorageConnectionString, builds a parameterized text command and runs it once.
 * Add and Edit share one parameter builder, so the insert and the update write the same nine
 * columns. Failures do not propagate: they are logged through TSEnvironment.DbLogger, and Add,
 * Edit and Get then return null while the two bulk updates return -1. The bulk updates work on one
 * card across all devices, or on all cards of one device.
 */
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Interface;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    public class IdCardSetStateMsSqlServerRepository : IIdCardSetStateRepository
    {
        /// <summary>
        /// Stellung im Geräten hinzufügen
        /// </summary>
        /// <param name="addEntry"></param>
        /// <returns></returns>
        public IdCardStateEntry Add(IdCardStateEntry addEntry)
        {
            // The using block disposes the connection after the command has run, and also after
            // the catch has logged a failure.
            using(SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    // The command is created before the connection is opened, so an exception
                    // thrown while building the parameters is also caught and logged below.
                    using(SqlCommand updateCommand = CreateInsertCommandIdCardState(sqlConn, addEntry))
                    {
                        sqlConn.Open();

                        int result = updateCommand.ExecuteNonQuery();

                        // Only a negative count counts as failure here, whereas Edit also treats
                        // zero rows as failure.
                        if (result < 0)
                        {
                            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sError"), $"CardCode '{addEntry.RefIdCardCode}'", addEntry.RefDeviceId);
                            // Nulling the entry is how callers learn that the insert failed, since
                            // nothing is rethrown.
                            addEntry = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions such as a key violation or a timeout are logged together with the
                    // card code and device and then swallowed, and the caller gets null.
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"CardCode '{addEntry.RefIdCardCode}' {ex}", addEntry.RefDeviceId);
                    addEntry = null;
                }
            }

            return addEntry;
        }

        /// <summary>
        /// Stellung im Geräten editieren
        /// </summary>
        /// <param name="editEntry"></param>
        /// <returns></returns>
        public IdCardStateEntry Edit(IdCardStateEntry editEntry)
        {
            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand updateCommand = CreateUpdateCommandIdCardState(sqlConn, editEntry))
                    {
                        sqlConn.Open();

                        int result = updateCommand.ExecuteNonQuery();

                        // Zero affected rows means no row exists for this DeviceId and CardCode
                        // pair, and that is reported as failure just like a negative count.
                        if (result <= 0)
                        {
                            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sError"), $"CardCode '{editEntry.RefIdCardCode}'", editEntry.RefDeviceId);
                            editEntry = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"CardCode '{editEntry.RefIdCardCode}' {ex}", editEntry.RefDeviceId);
                    editEntry = null;
                }
            }

            return editEntry;
        }

        /// <summary>
        /// Stellungen von einem Gerät abfragen
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="cardCode"></param>
        /// <returns></returns>
        public IdCardStateEntry Get(int deviceId, string cardCode)
        {
            // This stays null when no row matches or when the query throws, so callers cannot tell
            // those two cases apart.
            IdCardStateEntry entry = null;

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = sqlConn;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        cmd.CommandText = "SELECT * FROM IdCardSetStates WHERE DeviceId = @deviceId AND CardCode = @cardCode";
                        cmd.Parameters.Add(new SqlParameter("@deviceId", deviceId));
                        cmd.Parameters.Add(new SqlParameter("@cardCode", cardCode));

                        sqlConn.Open();

                        // CloseConnection closes the connection as soon as the reader is disposed;
                        // the outer using would also close it.
                        using (SqlDataReader dataReader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            // Only the first matching row is mapped, and any further rows with the
                            // same key are ignored.
                            if (dataReader.Read())
                            {
                                entry = ReadIdCardStatesDataRow(dataReader);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"CardCode '{cardCode}' {ex}", deviceId);
                }
            }
            return entry;
        }

        /// <summary>
        /// Flags the given update effect on this card's row for every device, and returns the
        /// number of rows changed, 0 when there is no effect, or -1 after an exception.
        /// </summary>
        public int UpdateIdCardStatesForAllTerminals(string cardcode, TSUpdateEffectModes updateEffectMode)
        {
            int result = -1;

            // Keinen Effekt vorhanden, Query nicht absetzen
            if (updateEffectMode == TSUpdateEffectModes.None) return 0;

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = sqlConn;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        // The bitwise OR keeps flags that are already set and treats a NULL column
                        // as 0. For example, a stored 2 combined with a mode of 1 becomes 3, and a
                        // NULL combined with 4 becomes 4. There is no DeviceId filter, so each
                        // device's row for this card is touched.
                        cmd.CommandText = "UPDATE IdCardSetStates SET UpdateEffectMode = ISNULL(UpdateEffectMode, 0) | @updateEffectMode" +
                                          "    WHERE CardCode = @cardCode";
                        cmd.Parameters.Add(new SqlParameter("@updateEffectMode", (int)updateEffectMode));
                        cmd.Parameters.Add(new SqlParameter("@cardCode", cardcode));

                        sqlConn.Open();

                        result = cmd.ExecuteNonQuery();

                        if (result < 0)
                        {
                            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sError"), $"CardCode '{cardcode}'");
                        }
                    }
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"CardCode '{cardcode}' {ex}");
                }
            }
            return result;
        }

        /// <summary>
        /// Maps the current reader row to an entry, with nullable columns becoming null properties.
        /// </summary>
        private IdCardStateEntry ReadIdCardStatesDataRow(SqlDataReader dataReader)
        {
            var entry = new IdCardStateEntry();
            entry.RefDeviceId = dataReader.GetSafeInt32("DeviceId");
            entry.RefIdCardCode = dataReader.GetSafeStringOrNull("CardCode");
            // This is the only column read without an OrNull helper, so the code relies on it
            // being non-null. Insert, update and ResetAllIdCardStatesForTerminal always write a
            // value to it.
            entry.LastTSUpdateInLastSetting = dataReader.GetDateTime("LastTSUpdateInLastSetting");
            entry.LastSendTime = dataReader.GetSafeDateTimeOrNull("LastSendTime");
            entry.ValidityInLastSetting = dataReader.GetSafeInt32OrNull("ValidityInLastSetting");
            entry.ValidityNow = dataReader.GetSafeInt32OrNull("ValidityNow");
            entry.ToSendNow = dataReader.GetSafeInt32OrNull("ToSendNow");
            entry.UpdateEffectMode = dataReader.GetSafeInt32OrNull("UpdateEffectMode");
            entry.LastSendData = dataReader.GetSafeStringOrNull("LastSendData");
            return entry;
        }

        /// <summary>
        /// Builds the update keyed on DeviceId and CardCode. The caller opens the connection and
        /// owns disposal of the returned command.
        /// </summary>
        private SqlCommand CreateUpdateCommandIdCardState(SqlConnection sqlConn, IdCardStateEntry idCardStateEntry)
        {
            var updateCommand = new SqlCommand();
            updateCommand.Connection = sqlConn;
            updateCommand.CommandType = System.Data.CommandType.Text;
            updateCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;

            updateCommand.CommandText = "UPDATE IdCardSetStates SET" +
                                        "      LastTSUpdateInLastSetting   = @lastTSUpdateInLastSetting," +
                                        "      LastSendTime                = @lastSendTime," +
                                        "     ValidityInLastSetting       = @validityInLastSetting," +
                                        "     ValidityNow                 = @validityNow," +
                                        "     ToSendNow                   = @toSendNow," +
                                        "     UpdateEffectMode            = @updateEffectMode," +
                                        "     LastSendData                = @lastSendData" +
                                        " WHERE DeviceId = @deviceId" +
                                        "   AND CardCode = @cardCode";
            // The shared builder supplies all nine parameters, including the two key parameters
            // that the WHERE clause uses.
            updateCommand.Parameters.AddRange(CreateSqlParametersIdCardState(idCardStateEntry));

            return updateCommand;
        }

        /// <summary>
        /// Builds the insert for one new row. The caller opens the connection and disposes the
        /// returned command.
        /// </summary>
        private SqlCommand CreateInsertCommandIdCardState(SqlConnection sqlConn, IdCardStateEntry idCardStateEntry)
        {
            var insertCommand = new SqlCommand();
            insertCommand.Connection = sqlConn;
            insertCommand.CommandType = System.Data.CommandType.Text;
            insertCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;

            insertCommand.CommandText = "INSERT INTO IdCardSetStates (DeviceId, CardCode, LastTSUpdateInLastSetting, LastSendTime, ValidityInLastSetting, ValidityNow, ToSendNow, UpdateEffectMode, LastSendData) " +
                                        " VALUES (@deviceId, @cardCode, @lastTSUpdateInLastSetting, @lastSendTime, @validityInLastSetting, @validityNow, @toSendNow, @updateEffectMode, @lastSendData)";
            insertCommand.Parameters.AddRange(CreateSqlParametersIdCardState(idCardStateEntry));

            return insertCommand;
        }

        /// <summary>
        /// Creates a fresh parameter array on each call, because a SqlParameter can belong to only
        /// one command's collection.
        /// </summary>
        private SqlParameter[] CreateSqlParametersIdCardState(IdCardStateEntry idCardStateEntry)
        {
            var parameterList = new List<SqlParameter>();

            parameterList.Add(new SqlParameter("@lastTSUpdateInLastSetting", idCardStateEntry.LastTSUpdateInLastSetting));
            // ADO.NET treats a parameter whose Value is null as not supplied, so missing nullable
            // values are sent as DBNull.Value. The cast to object gives both sides of ?? a common
            // type.
            parameterList.Add(new SqlParameter("@lastSendTime", idCardStateEntry.LastSendTime ?? (object)DBNull.Value));
            parameterList.Add(new SqlParameter("@validityInLastSetting", idCardStateEntry.ValidityInLastSetting ?? (object)DBNull.Value));
            parameterList.Add(new SqlParameter("@validityNow", idCardStateEntry.ValidityNow ?? (object)DBNull.Value));
            parameterList.Add(new SqlParameter("@toSendNow", idCardStateEntry.ToSendNow ?? (object)DBNull.Value));
            parameterList.Add(new SqlParameter("@updateEffectMode", idCardStateEntry.UpdateEffectMode ?? (object)DBNull.Value));
            parameterList.Add(new SqlParameter("@lastSendData", idCardStateEntry.LastSendData ?? (object)DBNull.Value));

            // The key parameters come last. Their order does not matter, since SQL Server binds
            // them by name.
            parameterList.Add(new SqlParameter("@deviceId", idCardStateEntry.RefDeviceId));
            parameterList.Add(new SqlParameter("@cardCode", idCardStateEntry.RefIdCardCode));

            return parameterList.ToArray();
        }

        /// <summary>
        /// Clears the send history of every card on one device so that all states are treated as
        /// never sent. It returns the affected row count, or -1 after an exception.
        /// </summary>
        public int ResetAllIdCardStatesForTerminal(int deviceId)
        {
            int result = -1;

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = sqlConn;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        // LastSendTime, ValidityInLastSetting and LastSendData are cleared, but
                        // LastTSUpdateInLastSetting gets a fixed old date instead of NULL. That
                        // keeps it non-null for ReadIdCardStatesDataRow, which reads it without a
                        // null check.
                        cmd.CommandText = "UPDATE IdCardSetStates SET LastSendTime = null, ValidityInLastSetting = null, LastSendData = null, LastTSUpdateInLastSetting = @defaultDate" +
                                          "   WHERE DeviceId = @deviceId";
                        cmd.Parameters.Add(new SqlParameter("@deviceId", deviceId));
                        cmd.Parameters.Add(new SqlParameter("@defaultDate", new DateTime(2000, 1, 1)));

                        sqlConn.Open();

                        result = cmd.ExecuteNonQuery();

                        if (result < 0)
                        {
                            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sError"),
                                "Fehler ResetAllIdCardSetStatesForTerminal", deviceId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"{ex}", deviceId);
                }
            }

            return result;
        }
    }
}
