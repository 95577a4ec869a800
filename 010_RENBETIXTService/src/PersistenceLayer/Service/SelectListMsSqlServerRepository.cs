/*
 * Loads select lists and their ordered entries from SQL Server, either by numeric ID, by name, or
 * as every list assigned to one device. Each lookup opens its own connection and reads the list's
 * header row first; only when that row exists does a second join query fetch the entries, on the
 * same connection object. Two private helpers map reader rows to objects and are shared by all
 * lookups. Database failures are logged through TSEnvironment.DbLogger and then rethrown. The
 * device lookup first collects list IDs and then calls Get once per ID.
 */
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Interface;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    /// <summary>
    /// Implements ISelectListRepository with plain parameterized SQL text commands; it holds no
    /// state, so every call reads the connection string and timeout from TSEnvironment.
    /// </summary>
    public class SelectListMsSqlServerRepository : ISelectListRepository
    {
        /// <summary>
        /// Returns the list with the given ID and its entries, or null when no SelectLists row
        /// matches.
        /// </summary>
        public SelectListEntry Get(int selectListId)
        {

            // Stays null when the header query finds no row, which also skips the entries query.
            SelectListEntry dbselectlistData = null;
            using (SqlConnection connection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.Text;
                        command.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        // SelectListId is taken to be unique, so only the first row read is used.
                        command.CommandText = "SELECT * FROM SelectLists WHERE SelectListId = @selectListId";
                        command.Parameters.Add(new SqlParameter("@selectListId", selectListId));

                        // The connection is opened just before executing, so the connection
                        // constructor and command setup cannot fail on an open handle.
                        connection.Open();
                        // CloseConnection closes the connection when this reader is disposed,
                        // which is why the connection must be opened again before the second
                        // query.
                        using (SqlDataReader dataReader = command.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            if (dataReader.Read() == true)
                            {
                                dbselectlistData = ReadSelectListDataRow(dataReader);
                            }
                        }
                    }
                    // The entries are only loaded for an existing list; a missing list returns
                    // null rather than an object with an empty Entries array.
                    if (dbselectlistData != null)
                    {
                        List<SelectListEntriesEntry> entriesentries = new List<SelectListEntriesEntry>();
                        using (SqlCommand command = new SqlCommand())
                        {
                            command.Connection = connection;
                            command.CommandType = CommandType.Text;
                            command.CommandTimeout = TSEnvironment.SqlCommandTimeout;

                            // Entries link to lists through the SelectListsSelectListEntries join
                            // table and are sorted by OrderKey ascending; in SQL Server, rows with
                            // a NULL OrderKey sort first.
                            command.CommandText = "SELECT e.* FROM SelectLists l, SelectListsSelectListEntries sl, SelectListEntries e " +
                                "  WHERE e.SelectListEntryID = sl.SelectListEntryID " +
                                "    AND sl.SelectListID = l.SelectListID " +
                                "    AND l.SelectListID = @selectListId " +
                                "  ORDER BY e.OrderKey ASC";
                            command.Parameters.Add(new SqlParameter("@selectListId", selectListId));

                            // This reopens the connection that the first reader closed; without it
                            // ExecuteReader would throw on a closed connection.
                            connection.Open();
                            using (SqlDataReader dataReader = command.ExecuteReader(CommandBehavior.CloseConnection))
                            {
                                while (dataReader.Read() == true)
                                {
                                    entriesentries.Add(ReadSelectListEntriesDataRow(dataReader));
                                }
                            }
                        }
                        // A list with no linked entries gets an empty array here, not null.
                        dbselectlistData.Entries = entriesentries.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // The list ID and the full exception text are logged under the exception and
                    // persistence-layer categories before rethrowing.
                    TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"),
                        string.Format("SelectListId '{0}' {1}",
                        selectListId, ex));
                    // A bare throw keeps the original stack trace for callers.
                    throw;
                }//gems:noTranslation
            }
            return dbselectlistData;
        }

        /// <summary>
        /// Same two-step load as Get, but finds the header row by its Name column; the entries
        /// query then uses the ID read from that row.
        /// </summary>
        public SelectListEntry GetByName(string selectListName)
        {
            // Null, empty and whitespace-only names are rejected before any database access, and
            // this exception is not logged because it is thrown outside the try.
            if (string.IsNullOrWhiteSpace(selectListName))
            {
                throw new ArgumentNullException(nameof(selectListName));
            }
            SelectListEntry dbselectlistData = null;
            using (SqlConnection connection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.Text;
                        command.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        // TOP 1 limits the result to a single row when names repeat, and no ORDER
                        // BY decides which row that is.
                        command.CommandText = "SELECT TOP 1 * FROM SelectLists WHERE [Name] = @selectListName";
                        command.Parameters.Add(new SqlParameter("@selectListName", selectListName));

                        connection.Open();
                        using (SqlDataReader dataReader = command.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            if (dataReader.Read() == true)
                            {
                                dbselectlistData = ReadSelectListDataRow(dataReader);
                            }
                        }
                    }
                    if (dbselectlistData != null)
                    {
                        List<SelectListEntriesEntry> entriesentries = new List<SelectListEntriesEntry>();
                        using (SqlCommand command = new SqlCommand())
                        {
                            command.Connection = connection;
                            command.CommandType = CommandType.Text;
                            command.CommandTimeout = TSEnvironment.SqlCommandTimeout;

                            command.CommandText = "SELECT e.* FROM SelectLists l, SelectListsSelectListEntries sl, SelectListEntries e " +
                                "  WHERE e.SelectListEntryID = sl.SelectListEntryID " +
                                "    AND sl.SelectListID = l.SelectListID " +
                                "    AND l.SelectListID = @selectListId " +
                                "  ORDER BY e.OrderKey ASC";
                            // The entries are keyed by the ID found in the header row, because
                            // only the name was passed in.
                            command.Parameters.Add(new SqlParameter("@selectListId", dbselectlistData.SelectListId));

                            // Reopened for the same reason as in Get, since the first reader
                            // closed the connection on dispose.
                            connection.Open();
                            using (SqlDataReader dataReader = command.ExecuteReader(CommandBehavior.CloseConnection))
                            {
                                while (dataReader.Read() == true)
                                {
                                    entriesentries.Add(ReadSelectListEntriesDataRow(dataReader));
                                }
                            }
                        }
                        dbselectlistData.Entries = entriesentries.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"),
                        string.Format("SelectListId '{0}' {1}",
                        selectListName, ex));
                    throw;
                }//gems:noTranslation
            }
            return dbselectlistData;
        }

        /// <summary>
        /// Returns every list linked to the device in SelectListsTerminals; an unknown device gives
        /// an empty array, never null.
        /// </summary>
        public SelectListEntry[] GetAllForTerminal(int deviceId)
        {
            List<SelectListEntry> selectListsData = new List<SelectListEntry>();
            // IDs are buffered first so the device query's connection is released before Get opens
            // one connection per list.
            List<int> selectListIds = new List<int>();
            using (SqlConnection connection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
            {
                try
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        command.Connection = connection;
                        command.CommandType = CommandType.Text;
                        command.CommandTimeout = TSEnvironment.SqlCommandTimeout;
                        command.CommandText = "SELECT SelectListID FROM SelectListsTerminals WHERE DeviceId = @deviceId";
                        command.Parameters.Add(new SqlParameter("@deviceId", deviceId));

                        connection.Open();
                        using (SqlDataReader dataReader = command.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            while (dataReader.Read() == true)
                            {
                                // Each linked ID is kept as read, so if one ID appears twice the
                                // loop below loads that list twice.
                                var selectListId = dataReader.GetSafeInt32("SelectListID");
                                selectListIds.Add(selectListId);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Exception | global::TService.TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"),
                        string.Format("GetAllForTerminal DeviceId '{0}' {1}",
                        deviceId, ex));
                    // A failure in the ID query is logged with the device ID and rethrown;
                    // failures inside the later Get calls are logged by Get itself.
                    throw;
                }//gems:noTranslation
            }

            // Get list for list ID
            foreach (var id in selectListIds)
            {
                // Each call runs two queries on a new connection, so a device with 5 lists costs 1
                // + 5 × 2 = 11 queries.
                var selectListEntry = Get(id);
                // Get returns null for an ID with no SelectLists row, for example a stale link,
                // and such IDs are silently dropped.
                if (selectListEntry != null)
                {
                    selectListsData.Add(selectListEntry);
                }
            }

            // The order follows the rows returned by the ID query, which has no ORDER BY.
            return selectListsData.ToArray();
        }

        #region Private helper

        /// <summary>
        /// Reads out a SelectList Definition
        /// </summary>
        /// <param name="dataReader">the dataReader containing the values</param>
        /// <returns>the entry</returns>
        private SelectListEntry ReadSelectListDataRow(SqlDataReader dataReader)
        {
            // Reads only the header columns of the current row; Entries is left unset here and
            // filled in by the caller.
            SelectListEntry selectlistEntry = new SelectListEntry();

            selectlistEntry.SelectListId = dataReader.GetSafeInt32("SelectListId");
            selectlistEntry.Description = dataReader.GetSafeStringOrNull("Description");
            selectlistEntry.LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate");
            selectlistEntry.Name = dataReader.GetSafeStringOrNull("Name");
            selectlistEntry.ListType = dataReader.GetSafeInt32OrNull("ListType");

            return selectlistEntry;
        }

        /// <summary>
        /// Reads out a SelectListEntries Definition
        /// </summary>
        /// <param name="dataReader">the dataReader containing the values</param>
        /// <returns>the entry</returns>
        private SelectListEntriesEntry ReadSelectListEntriesDataRow(SqlDataReader dataReader)
        {
            // Maps one row of the entries query; Disabled is read as a nullable integer rather
            // than a boolean.
            SelectListEntriesEntry selectlistEntry = new SelectListEntriesEntry
            {
                SelectListEntryId = dataReader.GetSafeInt32("SelectListEntryID"),
                EntryKey = dataReader.GetSafeStringOrNull("EntryKey"),
                EntryText = dataReader.GetSafeStringOrNull("EntryText"),
                OrderKey = dataReader.GetSafeInt32OrNull("OrderKey"),
                ValidToDate = dataReader.GetSafeDateTimeOrNull("ValidToDate"),
                EntryType = dataReader.GetSafeInt32OrNull("EntryType"),
                Disabled = dataReader.GetSafeInt32OrNull("Disabled"),
                LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate")
            };
            return selectlistEntry;
        }
        #endregion Private helper
    }
}
