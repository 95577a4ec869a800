/*
 * Stores per-device terminal status rows in the SQL Server table TerminalStates, with insert,
 * update and lookup by DeviceId. Each public call opens its own connection from
 * TSEnvironment.DataStorageConnectionString, builds a parameterized command, runs it and disposes
 * everything before returning. Add and Edit share one parameter builder, so both statements bind
 * the same 19 named values and shorten string columns the same way. Get turns the first matching
 * row back into a TerminalStatesEntry through a column-by-column reader. Exceptions thrown inside
 * the try blocks are logged to TSEnvironment.DbLogger rather than rethrown, and the caller sees
 * them only as a null result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Interface;


using StructuredFilesLogging;

using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    /// <summary>
    /// Holds no fields, so every call works on its own connection and command and nothing is
    /// carried between calls.
    /// </summary>
    public class TerminalStateMsSqlServerRepository : ITerminalStateRepository
    {
        #region Interface Members

        /// <summary>
        /// Inserts one row built from addTerminalState. On success it returns the same object it
        /// was given; it returns null when the statement reports a negative count or throws. The
        /// caller gets no error detail beyond that null.
        /// </summary>
        public TerminalStatesEntry Add(TerminalStatesEntry addTerminalState)
        {
            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    // The builder only attaches the connection and does not open it, so the
                    // connection is opened on the next line, after the command exists. The inner
                    // using disposes the command before the outer using closes the connection.
                    using (SqlCommand insertCmd = CreateInsertCommandTerminalStates(sqlConn, addTerminalState))
                    {
                        sqlConn.Open();

                        // ExecuteNonQuery returns the number of rows affected, not a byte count. A
                        // single-row INSERT gives 1, and SqlClient gives a negative value when no
                        // row count is reported, which is the case treated as failure below.
                        int writtenBytes = insertCmd.ExecuteNonQuery();

                        if (writtenBytes < 0)
                        {
                            addTerminalState = null;
                        }
                    } // insertCmd
                }
                catch (Exception ex)
                {
                    // The log call reads addTerminalState.DeviceId, so it has to run before the
                    // reference is cleared on the next line.
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"{ex}", addTerminalState.DeviceId);

                    addTerminalState = null;
                }
            } // sqlConn

            return addTerminalState;
        }


        /// <summary>
        /// Updates the row whose DeviceId matches and overwrites every other column from the entry.
        /// String fields that are empty or whitespace become NULL, so the entry must carry the full
        /// state and not just the changed fields. If no row has that DeviceId, ExecuteNonQuery
        /// returns 0, which is not below 0, so the unchanged entry is still returned.
        /// </summary>
        public TerminalStatesEntry Edit(TerminalStatesEntry editTerminalState)
        {
            // DeviceId is copied first so the catch block can log it without reading through
            // editTerminalState, which the failure path below sets to null.
            int deviceId = editTerminalState.DeviceId;

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand updateCmd = this.CreateUpdateCommandTerminalState(sqlConn, editTerminalState))
                    {
                        sqlConn.Open();

                        int writtenBytes = updateCmd.ExecuteNonQuery();

                        // Only a negative count counts as failure here. It is logged as a
                        // business-layer error under the sOpMode resource title, and the method
                        // then returns null.
                        if (writtenBytes < 0)
                        {
                            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer,
                                                            TSEnvironment.ResMgr.GetString("sOpMode"),
                                                            "Error Save TerminalState", editTerminalState.DeviceId);

                            editTerminalState = null;
                        }
                    } // updateCmd
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer,
                                                    TSEnvironment.ResMgr.GetString("sException"), $"{ex}",
                                                    deviceId);

                    editTerminalState = null;
                }
            } // sqlConn

            return editTerminalState;
        }


        public TerminalStatesEntry Get(int deviceId)
        {
            TerminalStatesEntry terminalStateEntry = null;

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand readCmd = new SqlCommand())
                    {
                        readCmd.Connection     = sqlConn;
                        readCmd.CommandType    = CommandType.Text;
                        readCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;

                        readCmd.CommandText = "SELECT * FROM TerminalStates WHERE DeviceId = @deviceId";
                        readCmd.Parameters.Add(new SqlParameter("@deviceId", deviceId));

                        sqlConn.Open();

                        // CloseConnection makes disposing the reader close the connection as well;
                        // the outer using still disposes it afterwards.
                        using (SqlDataReader dataReader = readCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                        {
                            // Only the first row is read. When no row matches, the method returns
                            // null, the same result an error gives, so callers cannot tell a
                            // missing row from a failed query.
                            if (dataReader.Read())
                            {
                                terminalStateEntry = this.ReadTerminalStatesDataRow(dataReader);
                            }
                        }
                    } // readCmd
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown, so the method carries on and
                    // returns terminalStateEntry, which is still null when the failure came before
                    // the row was read.
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer,
                                                    TSEnvironment.ResMgr.GetString("sException"), $"{ex}",
                                                    deviceId);
                }
            } // sqlConn

            return terminalStateEntry;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Maps the current reader row onto a new entry by column name, so it depends on the SELECT
        /// * in Get returning these exact column names. DeviceId is the only column read with an
        /// accessor that has no OrNull variant.
        /// </summary>
        private TerminalStatesEntry ReadTerminalStatesDataRow(SqlDataReader dataReader)
        {
            TerminalStatesEntry terminalStateEntry = new TerminalStatesEntry();

            terminalStateEntry.DeviceId             = dataReader.GetSafeInt32("DeviceId");
            terminalStateEntry.ConnStates           = dataReader.GetSafeDecimalOrNull("ConnStates");
            terminalStateEntry.ConnTests            = dataReader.GetSafeDecimalOrNull("ConnTests");
            terminalStateEntry.ConnLastOk           = dataReader.GetSafeDateTimeOrNull("ConnLastOk");
            terminalStateEntry.ConnLastErr          = dataReader.GetSafeDateTimeOrNull("ConnLastErr");
            terminalStateEntry.ConnQoSPercent       = dataReader.GetSafeInt32OrNull("ConnQoSPercent");
            terminalStateEntry.LastErrorMessage     = dataReader.GetSafeStringOrNull("LastErrorMessage");
            terminalStateEntry.TEGetLastCompleteOk  = dataReader.GetSafeDateTimeOrNull("TEGetLastCompleteOk");
            terminalStateEntry.OpMode               = dataReader.GetSafeStringOrNull("OpMode");
            terminalStateEntry.LastGetOpModeOk      = dataReader.GetSafeDateTimeOrNull("LastGetOpModeOk");
            terminalStateEntry.SerialNumberOpMode   = dataReader.GetSafeStringOrNull("SerialNumberOpMode");
            terminalStateEntry.HWDefLastCompleteOk  = dataReader.GetSafeDateTimeOrNull("HWDefLastCompleteOk");
            terminalStateEntry.SetTimeLastCompleteOk= dataReader.GetSafeDateTimeOrNull("SetTimeLastCompleteOk");
            terminalStateEntry.ResetLastCompleteOk  = dataReader.GetSafeDateTimeOrNull("ResetLastCompleteOk");
            terminalStateEntry.IsLicensed           = dataReader.GetSafeInt32OrNull("IsLicensed");
            terminalStateEntry.SyncLastOk           = dataReader.GetSafeDateTimeOrNull("SyncLastOk");
            terminalStateEntry.LastTermBoot         = dataReader.GetSafeDateTimeOrNull("LastTermBoot");
            terminalStateEntry.LastRamInit          = dataReader.GetSafeDateTimeOrNull("LastRamInit");
            terminalStateEntry.Host                 = dataReader.GetSafeStringOrNull("Host");

            return terminalStateEntry;
        }


        /// <summary>
        /// Builds the insert command but does not open the connection, which the caller does. The
        /// column list and the VALUES list must stay in the same order. Each placeholder is bound
        /// by name to an entry from CreateSqlParametersTerminalState.
        /// </summary>
        private SqlCommand CreateInsertCommandTerminalStates(SqlConnection       sqlConn,
                                                             TerminalStatesEntry terminalStateEntry)
        {
            SqlCommand insertCmd = new SqlCommand();

            insertCmd.Connection  = sqlConn;
            insertCmd.CommandType = CommandType.Text;
            insertCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;

            insertCmd.CommandText = "INSERT INTO TerminalStates (DeviceId, ConnStates, ConnTests, ConnLastOk, ConnLastErr, ConnQosPercent" +
                                    "   , LastErrorMessage, TEGetLastCompleteOk, OpMode, LastGetOpModeOk, SerialNumberOPMode, HWDefLastCompleteOk" +
                                    "   , SetTimeLastCompleteOk, ResetLastCompleteOk, IsLicensed, SyncLastOk, LastTermBoot, LastRamInit, Host) VALUES" +
                                    "   (@deviceId, @connStates, @connTests, @connLastOk, @connLastErr, @connQosPercent" +
                                    "   , @lastErrorMessage, @teGetLastCompleteOk, @opMode, @lastGetOpModeOk, @serialNumberOpMode, @hwDefLastCompleteOk" +
                                    "   , @setTimeLastCompleteOk, @resetLastCompleteOk, @isLicensed, @syncLastOk, @lastTermBoot, @lastRamInit, @host)";

            // A fresh parameter array is built for each command. A SqlParameter can belong to only
            // one command's parameter collection, so parameters cannot be reused across commands.
            insertCmd.Parameters.AddRange(this.CreateSqlParametersTerminalState(terminalStateEntry));

            return insertCmd;
        }

        private SqlCommand CreateUpdateCommandTerminalState(SqlConnection sqlConn, TerminalStatesEntry terminalStateEntry)
        {
            // Development-category trace entries mark the build steps. Apart from this first one,
            // which records the command timeout, they carry no data.
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Development | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), $"Vor CreateUpdateCommandTerminalState. SQLCOMMANDTIMEOUT={TSEnvironment.SqlCommandTimeout}");

            SqlCommand updateCmd = new SqlCommand();

            updateCmd.Connection  = sqlConn;
            updateCmd.CommandType = CommandType.Text;
            updateCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;

            updateCmd.CommandText = "UPDATE TerminalStates SET " +
                                    "     ConnStates = @connStates, " +
                                    "     ConnTests = @connTests, " +
                                    "    ConnLastOk = @connLastOk, " +
                                    "    ConnLastErr = @connLastErr, " +
                                    "    ConnQosPercent = @connQosPercent, " +
                                    "    LastErrorMessage = @lastErrorMessage, " +
                                    "    TEGetLastCompleteOk = @teGetLastCompleteOk, " +
                                    "    OpMode = @opMode, " +
                                    "    LastGetOpModeOk = @lastGetOpModeOk, " +
                                    "    SerialNumberOPMode = @serialNumberOpMode, " +
                                    "    HWDefLastCompleteOk = @hwDefLastCompleteOk, " +
                                    "    SetTimeLastCompleteOk = @setTimeLastCompleteOk, " +
                                    "    ResetLastCompleteOk = @resetLastCompleteOk, " +
                                    "    IsLicensed = @isLicensed, " +
                                    "    SyncLastOk = @syncLastOk, " +
                                    "    LastTermBoot = @lastTermBoot, " +
                                    "    LastRamInit = @lastRamInit, " +
                                    "    Host = @host " +
                                    "WHERE DeviceId = @deviceId";

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Development | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), $"nach CreateUpdateCommandTerminalState");

            updateCmd.Parameters.AddRange(this.CreateSqlParametersTerminalState(terminalStateEntry));

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Development | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), $"NACH CreateUpdateCommandTerminalState");

            return updateCmd;
        }


        /// <summary>
        /// Builds the 19 parameters used by both the insert and the update. Binding is by name, so
        /// every name here must match a placeholder in both statement texts.
        /// </summary>
        private SqlParameter[] CreateSqlParametersTerminalState(TerminalStatesEntry terminalStateEntry)
        {
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Development | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), $"VOR CreateSqlParametersTerminalState");

            List<SqlParameter> sqlParameters = new List<SqlParameter>();

            sqlParameters.Add(new SqlParameter("@deviceId", terminalStateEntry.DeviceId));
            sqlParameters.Add(new SqlParameter("@connStates", terminalStateEntry.ConnStates));
            sqlParameters.Add(new SqlParameter("@connTests", terminalStateEntry.ConnTests));
            sqlParameters.Add(new SqlParameter("@connLastOk", terminalStateEntry.ConnLastOk));
            sqlParameters.Add(new SqlParameter("@connLastErr",terminalStateEntry.ConnLastErr));
            sqlParameters.Add(new SqlParameter("@connQosPercent", terminalStateEntry.ConnQoSPercent));

            // An empty or whitespace-only message is stored as DBNull. Otherwise Remove(150) keeps
            // only the first 150 characters. For example, a 180-character message is stored as its
            // first 150 characters, while "   " becomes NULL. Non-empty values are not trimmed.
            if (string.IsNullOrWhiteSpace(terminalStateEntry.LastErrorMessage))
            {
                sqlParameters.Add(new SqlParameter("@lastErrorMessage", DBNull.Value));
            }
            else
            {
                sqlParameters.Add(new SqlParameter("@lastErrorMessage", (terminalStateEntry.LastErrorMessage.Length > 150) ? terminalStateEntry.LastErrorMessage.Remove(150) : terminalStateEntry.LastErrorMessage));
            }

            sqlParameters.Add(new SqlParameter("@teGetLastCompleteOk", terminalStateEntry.TEGetLastCompleteOk));

            // OpMode follows the same rule, with a limit of 200 characters.
            if (string.IsNullOrWhiteSpace(terminalStateEntry.OpMode))
            {
                sqlParameters.Add(new SqlParameter("@opMode", DBNull.Value));
            }
            else
            {
                sqlParameters.Add(new SqlParameter("@opMode", (terminalStateEntry.OpMode.Length > 200) ? terminalStateEntry.OpMode.Remove(200) : terminalStateEntry.OpMode));
            }

            sqlParameters.Add(new SqlParameter("@lastGetOpModeOk", terminalStateEntry.LastGetOpModeOk));

            // The limit here is 15, so a 20-character serial number keeps only its first 15
            // characters, and a blank one is stored as NULL.
            if (string.IsNullOrWhiteSpace(terminalStateEntry.SerialNumberOpMode))
            {
                sqlParameters.Add(new SqlParameter("@serialNumberOpMode", DBNull.Value));
            }
            else
            {
                sqlParameters.Add(new SqlParameter("@serialNumberOpMode", (terminalStateEntry.SerialNumberOpMode.Length > 15) ? terminalStateEntry.SerialNumberOpMode.Remove(15) : terminalStateEntry.SerialNumberOpMode));
            }

            sqlParameters.Add(new SqlParameter("@hwDefLastCompleteOk", terminalStateEntry.HWDefLastCompleteOk));
            sqlParameters.Add(new SqlParameter("@setTimeLastCompleteOk", terminalStateEntry.SetTimeLastCompleteOk));
            sqlParameters.Add(new SqlParameter("@resetLastCompleteOk", terminalStateEntry.ResetLastCompleteOk));
            sqlParameters.Add(new SqlParameter("@isLicensed", terminalStateEntry.IsLicensed));
            sqlParameters.Add(new SqlParameter("@syncLastOk", terminalStateEntry.SyncLastOk));
            sqlParameters.Add(new SqlParameter("@lastTermBoot", terminalStateEntry.LastTermBoot));
            sqlParameters.Add(new SqlParameter("@lastRamInit", terminalStateEntry.LastRamInit));

            // Host follows the same blank-to-NULL rule and is cut to 200 characters.
            if (string.IsNullOrWhiteSpace(terminalStateEntry.Host))
            {
                sqlParameters.Add(new SqlParameter("@host", DBNull.Value));
            }
            else
            {
                sqlParameters.Add(new SqlParameter("@host", (terminalStateEntry.Host.Length > 200) ? terminalStateEntry.Host.Remove(200) : terminalStateEntry.Host));
            }

            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Development | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), $"NACH CreateSqlParametersTerminalState");

            return sqlParameters.ToArray();
        }


        #endregion
    }
}
