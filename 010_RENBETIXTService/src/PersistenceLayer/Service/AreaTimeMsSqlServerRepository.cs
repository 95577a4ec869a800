/*
 * Reads from SQL Server the area and time-zone assignments that apply at one entrance, and maps
 * each row to an AreaTimeEntry. GetAllByEntranceId opens its own connection for each call and runs
 * one parameterized join. It hands each reader row to ReadAreaTimeDataRow. Failures are logged
 * with the entrance id and then rethrown.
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
    public class AreaTimeMsSqlServerRepository : RENBETIX.TService.PersistenceLayer.Interface.IAreaTimeRepository
    {
        /// <summary>
        /// Gibt alle vorhanden Bereiche/Zonenzeiten an einem Bereichszugang zurück.
        /// </summary>
        public AreaTimeEntry[] GetAllByEntranceId(int entranceId)
        {
            // Rows are collected in a list and converted at the end, so an entrance with no
            // matching rows yields an empty array rather than null.
            List<AreaTimeEntry> result = new List<AreaTimeEntry>();
            using (SqlConnection dbConnection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand dbCommand = new SqlCommand())
                    {
                        dbCommand.Connection = dbConnection;
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        // The join runs from the entrance through EnteredAreaZonesEntrances to its
                        // area zones, then to those zones' AreaTimes and their access profile
                        // descriptions. There is no DISTINCT, so every matching combination
                        // produces its own row.
                        dbCommand.CommandText = "SELECT at.AccessProfileId, at.AreaZoneId, at.TimeZoneId, ap.Description AS AccessProfileDescription " +
                            " FROM AreaTimes at, AccessProfiles ap, AreaZones az, EnteredAreaZonesEntrances eaz " +
                            " WHERE at.AccessProfileId = ap.AccessProfileId  " +
                            " AND at.AreaZoneId = az.AreaZoneId  " +
                            " AND az.AreaZoneId = eaz.AreaZoneId  " +
                            " AND eaz.EntranceId = @entranceId";
                        dbCommand.Parameters.Add(new SqlParameter("@entranceId", entranceId));
                        dbConnection.Open();
                        // CloseConnection makes disposing the reader close the connection as well;
                        // the outer using still disposes the connection if ExecuteReader throws.
                        using (SqlDataReader dbReader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            while (dbReader.Read())
                            {
                                result.Add(ReadAreaTimeDataRow(dbReader));
                            }

                        }
                    }

                }
                catch (Exception exc)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"EntranceId '{entranceId}' {exc}");
                    // The bare throw rethrows the original exception with its stack trace, so the
                    // caller still sees the failure after it has been logged.
                    throw;
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Column names must match the names the query selects: the profile text is read from the
        /// AccessProfileDescription alias, not from Description.
        /// </summary>
        private AreaTimeEntry ReadAreaTimeDataRow(SqlDataReader dataReader)
        {
            AreaTimeEntry result = new AreaTimeEntry()
            {
                RefAccessProfileId = dataReader.GetSafeInt32("AccessProfileId"),
                RefDescriptionAccessProfile = dataReader.GetSafeStringOrNull("AccessProfileDescription"),
                RefAreaZoneId = dataReader.GetSafeInt32("AreaZoneId"),
                RefTimeZoneId = dataReader.GetSafeInt32("TimeZoneId"),
            };
            return result;
        }
    }
}
