/*
 * Reads terminals, their door and card-reader child hardware, and terminal authentication rows
 * from SQL Server, and deletes authentication rows. Each public method builds its own connection
 * from the environment's connection string, runs a parameterized text query (two for
 * sub-hardware), and turns each result row into an entry object through one of the private
 * Read...DataRow mappers. Failures are logged through the environment's database logger. Get,
 * GetAll and GetAllSubHardware then rethrow, while GetAllByDeviceType and both authentication
 * reads swallow the error and return what they had collected. DeleteTerminalAuthentication does
 * not log at all. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    /// <summary>
    /// Holds no fields, so every call is independent and creates and disposes its own connection
    /// and command.
    /// </summary>
    public class TerminalMsSqlServerRepository : ITerminalRepository
    {
        /// <summary>
        /// Returns the terminal with the given DeviceId together with its Hardware columns. Returns
        /// null when no Terminals row has a matching Hardware row. If several rows matched, only
        /// the first would be read.
        /// </summary>
        public TerminalEntry Get(int deviceId)
        {
            TerminalEntry rv = null;

            using (SqlConnection connection = new SqlConnection(BusinessLayer.Service.TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = connection;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = BusinessLayer.Service.TSEnvironment.SqlCommandTimeout;
                        // The comma join is an inner join, so a terminal with no Hardware row of
                        // the same DeviceId is never returned. DeviceBaseType and Parent are taken
                        // from Hardware, not from the Terminals table.
                        cmd.CommandText = "SELECT t.*, h.DeviceBaseType, h.Parent " +
                                          "  FROM Terminals t, Hardware h" +
                                          " WHERE t.DeviceId = h.DeviceId" +
                                          " AND t.DeviceId = @deviceId";

                        cmd.Parameters.Add(new SqlParameter("@deviceId", deviceId));

                        // The connection is opened only after the command is fully set up.
                        // CloseConnection makes disposing the reader close the connection, and the
                        // outer using disposes it again regardless.
                        connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                            if (reader.Read())
                                rv = this.ReadTerminalDataRow(reader);
                    }
                }
                catch (Exception ex)
                {
                    // String.Format with {0} calls ex.ToString(), so the logged text includes the
                    // stack trace; deviceId is passed along to tag the entry. The bare throw
                    // rethrows the original exception with its stack intact.
                    BusinessLayer.Service.TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sException"), String.Format("{0}", ex), deviceId);
                    throw;
                }
            }
            return rv;
        }

        /// <summary>
        /// Returns every terminal that has a matching Hardware row, in whatever order the server
        /// yields. Returns an empty array when there are none.
        /// </summary>
        public TerminalEntry[] GetAll()
        {
            List<TerminalEntry> rv = new List<TerminalEntry>();

            using (SqlConnection connection = new SqlConnection(BusinessLayer.Service.TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = connection;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = BusinessLayer.Service.TSEnvironment.SqlCommandTimeout;
                        cmd.CommandText = "SELECT t.*, h.DeviceBaseType, h.Parent " +
                                          "  FROM Terminals t, Hardware h" +
                                          " WHERE t.DeviceId = h.DeviceId";

                        connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                        {
                            while (reader.Read())
                            {
                                rv.Add(this.ReadTerminalDataRow(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    BusinessLayer.Service.TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sException"), String.Format("{0}", ex));
                    throw;
                }
            }
            // ToArray hands the caller a new array that is independent of the internal list.
            return rv.ToArray();
        }
        /// <summary>
        /// Returns the terminals whose DeviceType text matches the given enum value, joined with
        /// their Hardware columns.
        /// </summary>
        public TerminalEntry[] GetAllByDeviceType(TSDeviceTypes tSDeviceTypes)
        {
            List<TerminalEntry> rv = new List<TerminalEntry>();

            using (SqlConnection connection = new SqlConnection(BusinessLayer.Service.TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = connection;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = BusinessLayer.Service.TSEnvironment.SqlCommandTimeout;
                        cmd.CommandText = "SELECT t.*, h.DeviceBaseType, h.Parent " +
                                          "  FROM Terminals t, Hardware h" +
                                          " WHERE t.DeviceId = h.DeviceId " +
                                          "     AND t.DeviceType = @deviceType";

                        // ToString yields the enum member's name, not its number, so the
                        // DeviceType column must hold text equal to the member names for rows to
                        // match.
                        cmd.Parameters.Add(new SqlParameter("@deviceType", tSDeviceTypes.ToString()));

                        connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                        {
                            while (reader.Read())
                            {
                                rv.Add(this.ReadTerminalDataRow(reader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown. The caller gets whatever rows were read
                    // before the failure, possibly none, and cannot tell that from a genuinely
                    // empty result.
                    BusinessLayer.Service.TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sException"), String.Format("{0}", ex));
                }
            }
            return rv.ToArray();
        }

        /// <summary>
        /// Collects the children whose Hardware.Parent equals deviceId. Doors are read first from
        /// the Doors table, then card readers from CardReaders, into one HardwareEntry array.
        /// </summary>
        public HardwareEntry[] GetAllSubHardware(int deviceId)
        {
            List<HardwareEntry> rv = new List<HardwareEntry>();

            using (SqlConnection connection = new SqlConnection(BusinessLayer.Service.TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = connection;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = BusinessLayer.Service.TSEnvironment.SqlCommandTimeout;
                        // Doors joined to Hardware on DeviceId; the Parent filter picks only the
                        // direct children of the given device.
                        cmd.CommandText = "SELECT d.*, h.DeviceBaseType, h.Parent" +
                                          "  FROM Hardware h, Doors d" +
                                          " WHERE d.DeviceId = h.DeviceId" +
                                          " AND h.Parent = @parentId";

                        cmd.Parameters.Add(new SqlParameter("@parentId", deviceId));

                        connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                            while (reader.Read())
                                rv.Add(this.ReadDoorDataRow(reader));
                    }

                    // A second command reuses the same connection object for the card-reader
                    // query.
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = connection;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = BusinessLayer.Service.TSEnvironment.SqlCommandTimeout;
                        cmd.CommandText = "SELECT r.*, h.DeviceBaseType, h.Parent" +
                                          "  FROM Hardware h, CardReaders r" +
                                          " WHERE r.DeviceId = h.DeviceId" +
                                          " AND h.Parent = @parentId";

                        cmd.Parameters.Add(new SqlParameter("@parentId", deviceId));

                        // This second Open is required because disposing the first reader, opened
                        // with CloseConnection, closed the connection. Without reopening,
                        // ExecuteReader would fail on a closed connection.
                        connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                            while (reader.Read())
                                rv.Add(this.ReadCardReaderDataRow(reader));
                    }
                }
                catch (Exception ex)
                {
                    BusinessLayer.Service.TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sException"), String.Format("{0}", ex), deviceId);
                    throw;
                }
            }
            // Doors precede card readers in the array. Both lists are empty when the device has no
            // children or does not exist.
            return rv.ToArray();
        }
        /// <summary>
        /// Returns authentication rows for all enabled terminals. Each row carries the terminal's
        /// SerialNumber, DeviceType and ConnectionType, and only terminals with a Hardware row are
        /// included.
        /// </summary>
        public TerminalAuthenticationEntry[] GetAllActualTerminalAuthentication()
        {
            List<TerminalAuthenticationEntry> rv = new List<TerminalAuthenticationEntry>();
            // The try encloses creating the connection too, so every failure here is logged and
            // swallowed instead of reaching the caller.
            try
            {
                using (SqlConnection connection = new SqlConnection(BusinessLayer.Service.TSEnvironment.DataStorageConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = connection;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = BusinessLayer.Service.TSEnvironment.SqlCommandTimeout;
                        // ISNULL(t.Disabled,0) = 0 treats a NULL Disabled as enabled. Any nonzero
                        // value, for example 1, excludes the terminal.
                        cmd.CommandText = "SELECT ta.*, t.SerialNumber, t.DeviceType, t.ConnectionType " +
                                          "  FROM Terminals t, Hardware h, TerminalAuthentication ta" +
                                          " WHERE t.DeviceId = h.DeviceId AND t.DeviceId = ta.DeviceId " +
                                          "   AND ISNULL(t.Disabled,0) = 0";

                        connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                            while (reader.Read())
                                rv.Add(this.ReadTerminalAuthenticationDataRow(reader));
                    }
                }
            }
            catch (Exception ex)
            {
                BusinessLayer.Service.TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sException"), String.Format("{0}", ex));
            }
            // On failure this is the partial list read so far, or an empty array if the failure
            // came before any row was read.
            return rv.ToArray();
        }
        /// <summary>
        /// Returns the authentication row for one enabled terminal. Returns null when the terminal
        /// is missing, disabled, has no Hardware or TerminalAuthentication row, or when the query
        /// fails.
        /// </summary>
        public TerminalAuthenticationEntry GetActualTerminalAuthentication(int deviceId)
        {
            TerminalAuthenticationEntry rv = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(BusinessLayer.Service.TSEnvironment.DataStorageConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = connection;
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandTimeout = BusinessLayer.Service.TSEnvironment.SqlCommandTimeout;
                        cmd.CommandText = "SELECT ta.*, t.SerialNumber, t.DeviceType, t.ConnectionType " +
                                          "  FROM Terminals t, Hardware h, TerminalAuthentication ta" +
                                          " WHERE t.DeviceId = h.DeviceId AND t.DeviceId = ta.DeviceId " +
                                          "   AND t.DeviceId = @deviceId" +
                                          "   AND ISNULL(t.Disabled,0) = 0";
                        // The same filters as the all-terminals query apply, narrowed here to a
                        // single DeviceId.
                        cmd.Parameters.Add(new SqlParameter("@deviceId", deviceId));

                        connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                            if (reader.Read())
                                rv = this.ReadTerminalAuthenticationDataRow(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                BusinessLayer.Service.TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, BusinessLayer.Service.TSEnvironment.ResMgr.GetString("sException"), String.Format("{0}", ex));
            }

            // A null result can mean no row or a logged failure; callers cannot tell which.
            return rv;
        }

        /// <summary>
        /// Maps the current reader row to a TerminalEntry by column name, so the order of the t.*
        /// columns does not matter. Several property names differ from their columns: DeviceAddress
        /// reads DeviceAdress, IPAddress reads IPAdress, and the RefId properties read CalendarId,
        /// ComeKeyDefaultTimeZone, GoKeyDefaultTimeZone, FGSelectList and InfoSelectList. Renaming
        /// a column requires changing the matching string here.
        /// </summary>
        private TerminalEntry ReadTerminalDataRow(SqlDataReader dataReader)
        {
            TerminalEntry terminalRow = new TerminalEntry()
            {
                DeviceId = dataReader.GetSafeInt32("DeviceId"),
                BookLogicalOrder = dataReader.GetSafeInt32("BookLogicalOrder"),
                BookLockTimeOut = dataReader.GetSafeInt32OrNull("BookLockTimeOut"),
                BookOkTimeOut = dataReader.GetSafeInt32OrNull("BookOkTimeOut"),
                BookSecondsEnabled = dataReader.GetSafeInt32OrNull("BookSecondsEnabled"),
                ConnectionPara = dataReader.GetSafeStringOrNull("ConnectionPara"),
                ConnectionType = dataReader.GetSafeInt32("ConnectionType"),
                Description = dataReader.GetSafeStringOrNull("Description"),
                DeviceAddress = dataReader.GetSafeStringOrNull("DeviceAdress"),
                DeviceBaseType = dataReader.GetSafeInt32("DeviceBaseType"),
                DeviceType = dataReader.GetSafeStringOrNull("DeviceType"),
                Disabled = dataReader.GetSafeInt32OrNull("Disabled"),
                SerialNumber = dataReader.GetSafeStringOrNull("SerialNumber"),
                DoorOpenMode = dataReader.GetSafeInt32("DoorOpenMode"),
                EventLogMode = dataReader.GetSafeInt32OrNull("EventLogMode"),
                GlobalTimeZone = dataReader.GetSafeInt32("GlobalTimeZone"),
                HandlingErrorMode = dataReader.GetSafeInt32OrNull("HandlingErrorMode"),
                IPAddress = dataReader.GetSafeStringOrNull("IPAdress"),
                LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate"),
                Protocol = dataReader.GetSafeStringOrNull("Protocol"),
                RefIdCalendar = dataReader.GetSafeInt32OrNull("CalendarId"),
                RefIdComeKeyDefaultTimeZone = dataReader.GetSafeInt32OrNull("ComeKeyDefaultTimeZone"),
                RefIdGoKeyDefaultTimeZone = dataReader.GetSafeInt32OrNull("GoKeyDefaultTimeZone"),
                RefIdFGSelectList = dataReader.GetSafeInt32OrNull("FGSelectList"),
                RefIdInfoSelectList = dataReader.GetSafeInt32OrNull("InfoSelectList"),
                TGroup = dataReader.GetSafeInt32("TGroup"),
                MandantToken = dataReader.GetSafeStringOrNull("MandantToken"),
                LockWriteMode = dataReader.GetSafeInt32OrNull("LockWriteMode"),
                ExternalToken = dataReader.GetSafeStringOrNull("ExternalToken")
            };

            return terminalRow;
        }
        /// <summary>
        /// Maps a Doors row joined with Hardware. Parent from Hardware becomes RefParentDeviceId,
        /// and the DoorType column becomes DeviceType.
        /// </summary>
        private DoorEntry ReadDoorDataRow(SqlDataReader dataReader)
        {
            DoorEntry doorRow = new DoorEntry()
            {
                DeviceId = dataReader.GetSafeInt32("DeviceId"),
                DeviceBaseType = dataReader.GetSafeInt32("DeviceBaseType"),
                RefParentDeviceId = dataReader.GetSafeInt32OrNull("Parent"),
                LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate"),
                Connected = dataReader.GetSafeInt32OrNull("Connected"),
                ConnectionNo = dataReader.GetSafeInt32OrNull("ConnectionNo"),
                Description = dataReader.GetSafeStringOrNull("Description"),
                DeviceType = dataReader.GetSafeStringOrNull("DoorType"),
                RefUnLockingTimeZoneId = dataReader.GetSafeInt32OrNull("UnLockingTimeZone"),
                UnblockingTime = dataReader.GetSafeInt32OrNull("UnblockingTime")
            };

            return doorRow;
        }
        /// <summary>
        /// Maps a CardReaders row joined with Hardware in the same way as doors. The ReaderType
        /// column becomes DeviceType, and there are no unlocking fields.
        /// </summary>
        private CardReaderEntry ReadCardReaderDataRow(SqlDataReader dataReader)
        {
            CardReaderEntry cardReaderRow = new CardReaderEntry()
            {
                DeviceId = dataReader.GetSafeInt32("DeviceId"),
                DeviceBaseType = dataReader.GetSafeInt32("DeviceBaseType"),
                RefParentDeviceId = dataReader.GetSafeInt32OrNull("Parent"),
                LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate"),
                Connected = dataReader.GetSafeInt32OrNull("Connected"),
                ConnectionNo = dataReader.GetSafeInt32OrNull("ConnectionNo"),
                Description = dataReader.GetSafeStringOrNull("Description"),
                DeviceType = dataReader.GetSafeStringOrNull("ReaderType")
            };

            return cardReaderRow;
        }

        /// <summary>
        /// Combines TerminalAuthentication columns (DeviceId, MandantToken, LastTSUpdate,
        /// DeviceAuthSecret) with SerialNumber, DeviceType and ConnectionType selected from
        /// Terminals. DeviceType and ConnectionType land in the Ref-prefixed properties.
        /// </summary>
        private TerminalAuthenticationEntry ReadTerminalAuthenticationDataRow(SqlDataReader dataReader)
        {
            TerminalAuthenticationEntry terminalAuthenticationRow = new TerminalAuthenticationEntry()
            {
                DeviceId = dataReader.GetSafeInt32("DeviceId"),
                MandantToken = dataReader.GetSafeStringOrNull("MandantToken"),
                LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate"),
                SerialNumber = dataReader.GetSafeStringOrNull("SerialNumber"),
                DeviceAuthSecret = dataReader.GetSafeStringOrNull("DeviceAuthSecret"),
                RefDeviceType = dataReader.GetSafeStringOrNull("DeviceType"),
                RefConnectionType = dataReader.GetSafeInt32("ConnectionType"),
            };

            return terminalAuthenticationRow;
        }
        /// <summary>
        /// Deletes every TerminalAuthentication row for deviceId. There is no try/catch, so
        /// database errors reach the caller unlogged. A deviceId with no rows simply deletes
        /// nothing.
        /// </summary>
        public void DeleteTerminalAuthentication(int deviceId)
        {
            using (SqlConnection connection = new SqlConnection(BusinessLayer.Service.TSEnvironment.DataStorageConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = connection;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = BusinessLayer.Service.TSEnvironment.SqlCommandTimeout;
                    cmd.CommandText = "DELETE FROM TerminalAuthentication " +
                                      " WHERE DeviceId = @deviceId";
                    cmd.Parameters.Add(new SqlParameter("@deviceId", deviceId));

                    connection.Open();
                    // The affected-row count is discarded, so the caller cannot learn whether any
                    // row was removed.
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
