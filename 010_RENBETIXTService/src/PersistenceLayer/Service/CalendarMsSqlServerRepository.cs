/*
 * Loads one calendar and its holidays from SQL Server. Get runs two queries on one connection. The
 * first reads the calendar row; only if one was found does the second read the holidays linked
 * through calendarHoliday and attach them as the calendar's Holidays array. The two private
 * readers map a row to a CalendarEntry or a HolidayEntry by column name. Errors are logged with
 * the calendar id and rethrown.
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
    public class CalendarMsSqlServerRepository : RENBETIX.TService.PersistenceLayer.Interface.ICalendarRepository
    {
        /// <summary>
        /// Gibt einen bestimmten Kalendar zurück.
        /// </summary>
        public CalendarEntry Get(int calendarId)
        {
            // Stays null when no calendar row matches, which is what the caller receives for an
            // unknown id; the holiday query is then skipped.
            CalendarEntry result = null;
            using (SqlConnection dbConnection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    // Kalender ermitteln
                    using (SqlCommand dbCommand = new SqlCommand())
                    {
                        dbCommand.Connection = dbConnection;
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        dbCommand.CommandText = "SELECT * FROM calendars WHERE CalendarId = @calendarId";
                        dbCommand.Parameters.Add(new SqlParameter("@calendarId", calendarId));
                        dbConnection.Open();
                        using (SqlDataReader dbReader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            // Only the first row is read; any further rows with the same
                            // CalendarId are ignored.
                            if (dbReader.Read())
                            {
                                result = ReadCalendarDataRow(dbReader);
                            }
                        }
                    }

                    // Wenn Kalender gefunden wurde, anschließende den einzelnen Feiertage
                    if (result != null)
                    {
                        List<HolidayEntry> holidays = new List<HolidayEntry>();
                        using (SqlCommand dbCommand = new SqlCommand())
                        {
                            dbCommand.Connection = dbConnection;
                            dbCommand.CommandType = CommandType.Text;
                            dbCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                            // Holidays are found through the calendarHoliday link table, and h.*
                            // returns only the holiday columns that ReadHolidayDataRow reads by
                            // name.
                            dbCommand.CommandText = "SELECT h.* FROM holidays h, calendarHoliday ch WHERE ch.HolidayId = h.HolidayId " +
                                " AND ch.CalendarID = @calendarId";
                            dbCommand.Parameters.Add(new SqlParameter("@calendarId", calendarId));
                            // The connection has to be opened again because disposing the first
                            // reader closed it through CommandBehavior.CloseConnection; calling
                            // Open on a connection that is still open would throw.
                            dbConnection.Open();
                            using (SqlDataReader dbReader = dbCommand.ExecuteReader(CommandBehavior.CloseConnection))
                            {
                                while (dbReader.Read())
                                {
                                    holidays.Add(ReadHolidayDataRow(dbReader));
                                }
                            }
                        }
                        // A found calendar always gets an array here, empty if no holidays are
                        // linked, so Holidays is set whenever Get returns a calendar.
                        result.Holidays = holidays.ToArray();
                    }
                }
                catch (Exception exc)
                {
                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), $"CalendarId '{calendarId}' {exc}");
                    throw;
                }
            }
            return result;
        }


        /// <summary>
        /// SELECT * returns every calendar column, but only CalendarId, Description and
        /// LastTSUpdate are mapped; the other columns are ignored.
        /// </summary>
        private CalendarEntry ReadCalendarDataRow(SqlDataReader dataReader)
        {
            CalendarEntry result = new CalendarEntry();
            result.CalendarId = dataReader.GetSafeInt32("CalendarId");
            result.Description = dataReader.GetSafeStringOrNull("Description");
            result.LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate");

            return result;
        }

        /// <summary>
        /// The column names read here must exist among the h.* columns, for example HolidayID and
        /// DayType; a name the query does not return makes the read fail inside Get's try block,
        /// where it is logged and rethrown.
        /// </summary>
        private HolidayEntry ReadHolidayDataRow(SqlDataReader dataReader)
        {
            HolidayEntry result = new HolidayEntry();
            result.HolidayId = dataReader.GetSafeInt32("HolidayID");
            result.DayType = dataReader.GetSafeInt32("DayType");
            result.HolidayDate = dataReader.GetSafeDateTimeOrNull("HolidayDate");
            result.Description = dataReader.GetSafeStringOrNull("Description");
            result.LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate");

            return result;
        }
    }
}
