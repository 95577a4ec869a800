/*
 * Looks up entrances in SQL Server: either all entrances wired to one terminal, or all entrances
 * that lead into one area zone. Both public methods open their own connection, run one
 * parameterized query and map each row through ReadEntranceDataRow. Each query returns the
 * entrance columns plus the door's UnLockingTimeZone. On failure they log the id and rethrow.
 */
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Interface;
using RENBETIX.Extensions.ClientCore.Abstracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    public class EntranceMsSqlServerRepository : RENBETIX.TService.PersistenceLayer.Interface.IEntranceRepository
    {

        /// <summary>
        /// Gibt alle Zugänge an einem Terminal zurück.
        /// </summary>
        public EntranceEntry[] GetAllByTerminalId(int terminalDeviceId)
        {
            List<EntranceEntry> result = new List<EntranceEntry>();
            using (SqlConnection dbConnection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand dbCommand = new SqlCommand())
                    {
                        dbCommand.Connection = dbConnection;
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;


                        // Subquery r holds the card readers and subquery d the doors whose
                        // hardware parent is the terminal. An entrance is returned only if both
                        // its door and its card reader sit under that terminal. For example, an
                        // entrance whose door is under the terminal but whose reader is under
                        // another device is left out. DISTINCT drops duplicate result rows.
                        dbCommand.CommandText = @"SELECT DISTINCT e.*, d.UnLockingTimeZone 
                            FROM entrances e, 
   
                                (SELECT cr.DeviceId FROM hardware hw, cardreaders cr
                                    WHERE hw.parent = @deviceId 
                                    AND hw.DeviceID = cr.DeviceID) r, 
     
                                (SELECT do.DeviceId, do.UnLockingTimeZone
                                    FROM hardware hw, doors do
                                    WHERE hw.parent = @deviceId 
                                     AND hw.DeviceID = do.DeviceID) d

                            WHERE e.Door = d.DeviceID
                                AND e.CardReader = r.DeviceID";

                        // This one parameter serves both uses of @deviceId in the two subqueries.
                        dbCommand.Parameters.Add(new SqlParameter("@deviceId", terminalDeviceId));
                        dbConnection.Open();
                        using (SqlDataReader dbReader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            while (dbReader.Read())
                            {
                                result.Add(ReadEntranceDataRow(dbReader));
                            }

                        }
                    }

                }
                catch (Exception exc)
                {
                    // Unlike the other lookups, this one also passes the device id to the logger
                    // as a separate argument, besides putting it in the message text.
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"DeviceId '{terminalDeviceId}' {exc}", terminalDeviceId);
                    throw;
                }
            }
            // An empty array is returned when no entrance has both its door and its reader under
            // the terminal.
            return result.ToArray();
        }

        /// <summary>
        /// Gibt alle Zugänge an einer Bereichszone zurück.
        /// </summary>
        public EntranceEntry[] GetAllByAreaZoneId(int areaZoneId)
        {
            List<EntranceEntry> result = new List<EntranceEntry>();
            using (SqlConnection dbConnection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand dbCommand = new SqlCommand())
                    {
                        dbCommand.Connection = dbConnection;
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        // Starts from the zone's rows in the EnteredAreaZonesEntrances link table,
                        // then joins each entrance and its door. DISTINCT makes an entrance that
                        // is linked to the zone more than once appear only once.
                        dbCommand.CommandText = "SELECT DISTINCT e.*, d.UnLockingTimeZone " +
                            "FROM EnteredAreaZonesEntrances ea, Entrances e, Doors d " +
                            " WHERE ea.AreaZoneId = @areaZoneId " +
                            " AND ea.EntranceID = e.EntranceID  " +
                            " AND e.Door = d.DeviceID";

                        dbCommand.Parameters.Add(new SqlParameter("@areaZoneId", areaZoneId));
                        dbConnection.Open();
                        using (SqlDataReader dbReader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            while (dbReader.Read())
                            {
                                result.Add(ReadEntranceDataRow(dbReader));
                            }

                        }
                    }

                }
                catch (Exception exc)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"AreaZoneId '{areaZoneId}' {exc}");
                    throw;
                }
            }
            // Returns an empty array when the zone has no linked entrances.
            return result.ToArray();
        }



        /// <summary>
        /// Both queries use this method, so each must return the entrance columns read here plus
        /// UnLockingTimeZone. The ids are read with GetSafeInt32, while the lock and unlock time
        /// zones and LockCode are read with GetSafeInt32OrNull.
        /// </summary>
        private EntranceEntry ReadEntranceDataRow(SqlDataReader dataReader)
        {
            EntranceEntry result = new EntranceEntry()
            {
                EntranceId = dataReader.GetSafeInt32("EntranceId"),
                Description = dataReader.GetSafeStringOrNull("Description"),
                RefDoorDeviceId = dataReader.GetSafeInt32("Door"),
                RefReaderDeviceId = dataReader.GetSafeInt32("CardReader"),
                RefLockTimeZoneId = dataReader.GetSafeInt32OrNull("LockingTimeZone"),
                RefUnLockTimeZoneId = dataReader.GetSafeInt32OrNull("UnLockingTimeZone"),
                LockCode = dataReader.GetSafeInt32OrNull("LockCode"),
                LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate"),
            };
            return result;
        }


    }
}
