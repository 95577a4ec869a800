/*
 * Loads the time intervals that belong to one time zone from SQL Server. Each TimeZoneIntervals
 * row is joined with its TimeZones row so that the zone's Description travels with it. The public
 * method runs the query on its own connection and passes each row to a private mapper, collecting
 * the results into an array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Resources;

using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Interface;


using Newtonsoft.Json;

using StructuredFilesLogging;

using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    public class TimeZoneMsSqlServerRepository : ITimeZoneRepository
    {
        #region Interface Members

        /// <summary>
        /// Returns every interval for timezoneId; an unknown id gives an empty array, not null. The
        /// query has no ORDER BY, so rows come in whatever order the server returns them. Errors
        /// are logged together with the id and rethrown with throw;, which keeps the original stack
        /// trace.
        /// </summary>
        public TimeZoneIntervalEntry[] GetAllIntervalsForTimeZone(int timezoneId)
        {
            List<TimeZoneIntervalEntry> timeZoneIntervalEntries = new List<TimeZoneIntervalEntry>();

            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand readCmd = new SqlCommand())
                    {
                        readCmd.Connection     = sqlConn;
                        readCmd.CommandType    = CommandType.Text;
                        readCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;

                        // The comma join with i.TimeZoneId = z.TimeZoneId acts as an inner join.
                        // The alias RefNameZeitzone must match the column name the mapper reads.
                        readCmd.CommandText = "SELECT i.*, z.Description AS RefNameZeitzone FROM TimeZoneIntervals i, TimeZones z WHERE i.TimeZoneId = z.TimeZoneId AND z.TimeZoneId = @timezoneId";
                        readCmd.Parameters.Add(new SqlParameter("@timezoneId", timezoneId));

                        sqlConn.Open();
                        using (SqlDataReader dataReader = readCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                        {
                            while (dataReader.Read())
                            {
                                timeZoneIntervalEntries.Add(ReadTimeZoneIntervalDataRow(dataReader));
                            }
                        }
                    } // readCmd
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer,
                                                    TSEnvironment.ResMgr.GetString("sException"),
                                                    $"TimeZoneId '{timezoneId}' {ex}");
                    throw;
                }
            } // sqlConn

            return timeZoneIntervalEntries.ToArray();
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Maps the current row by column name. RefTimeZoneId is filled from the interval's
        /// TimeZoneId column, and RefNameZeitzone from the alias in the query.
        /// </summary>
        private TimeZoneIntervalEntry ReadTimeZoneIntervalDataRow(SqlDataReader dataReader)
        {
            TimeZoneIntervalEntry timeZoneIntervalEntry = new TimeZoneIntervalEntry()
                {
                    TimeIntervalId  = dataReader.GetSafeInt32("TimeIntervalId"),
                    DayList         = dataReader.GetSafeInt32("DayList"),
                    RefTimeZoneId   = dataReader.GetSafeInt32("TimeZoneId"),
                    TimeFrom        = dataReader.GetSafeStringOrNull("TimeFrom"),
                    TimeTo          = dataReader.GetSafeStringOrNull("TimeTo"),
                    LastTSUpdate    = dataReader.GetSafeDateTimeOrNull("LastTSUpdate"),
                    RefNameZeitzone = dataReader.GetSafeStringOrNull("RefNameZeitzone")
                };

            return timeZoneIntervalEntry;
        }

        #endregion
    }
}
