/*
 * Reads area zones from SQL Server: one query lists the zones linked to an entrance through the
 * EnteredAreaZonesEntrances table, and another counts how many such links a zone has. Each public
 * method opens its own connection from TSEnvironment settings and runs one parameterised command.
 * On any failure it logs the exception with the id it was called with and rethrows it, so callers
 * still see the original error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using RENBETIX.Extensions;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.Extensions;
using RENBETIX.TService.PersistenceLayer.Interface;

using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
	public class AreaZoneMsSqlServerRepository : IAreaZoneRepository
	{
		/// <summary>
		/// Returns an empty array, not null, when the entrance has no linked zones. The query has
		/// no ORDER BY, so the order of the entries is whatever the server returns.
		/// </summary>
		public AreaZoneEntry[] GetAllForEntrance(int entranceId)
		{
			List<AreaZoneEntry> entries = new List<AreaZoneEntry>();

			using (SqlConnection tsSqlConnection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				try
				{
					using (SqlCommand sqlCommand = new SqlCommand())
					{
						sqlCommand.Connection = tsSqlConnection;
						sqlCommand.CommandType = CommandType.Text;
						sqlCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
						// Implicit inner join on AreaZoneId: a zone appears once per matching link
						// row, so duplicate links for the same entrance yield duplicate entries.
						sqlCommand.CommandText = ""
							+ "SELECT * "
							+ "FROM AreaZones az, EnteredAreaZonesEntrances eaz  "
							+ "WHERE az.AreaZoneId = eaz.AreaZoneId   "
							+ "AND eaz.EntranceId = @entranceId";
						sqlCommand.Parameters.Add(new SqlParameter("@entranceId", entranceId));

						tsSqlConnection.Open();
						// CloseConnection closes the connection as soon as the reader is disposed,
						// ahead of the outer using block.
						using (SqlDataReader dataReader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection))
						{
							while (dataReader.Read())
							{
								entries.Add(ReadAreaZoneDataRow(dataReader));
							}
						}
					}
				}
				catch (Exception ex)
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), string.Format("EntranceId '{0}' {1}", entranceId, ex));
					throw;
				}
			}

			return entries.ToArray();
		}

		/// <summary>
		/// Counts the link rows for a zone. A zone with no links gives 0, because COUNT(*) always
		/// returns exactly one row.
		/// </summary>
		public int CountEntrances(int areaZoneId)
		{
			int number = 0;

			using (SqlConnection tsSqlConnection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				try
				{
					using (SqlCommand sqlCommand = new SqlCommand())
					{
						sqlCommand.Connection = tsSqlConnection;
						sqlCommand.CommandType = CommandType.Text;
						sqlCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
						sqlCommand.CommandText = ""
							+ "SELECT COUNT(*) "
							+ "FROM EnteredAreaZonesEntrances eaz  "
							+ "WHERE eaz.AreaZoneId = @areazoneId";
						sqlCommand.Parameters.Add(new SqlParameter("@areazoneId", areaZoneId));

						tsSqlConnection.Open();
						// COUNT(*) yields an SQL int, so the unboxing cast to int matches the
						// returned type.
						number = (int)sqlCommand.ExecuteScalar();
					}
				}
				catch (Exception ex)
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), string.Format("AreaZoneId '{0}' {1}", areaZoneId, ex));
					throw;
				}
			}

			return number;
		}

		/// <summary>
		/// Copies four named columns of the current reader row into a new entry; any other columns
		/// the SELECT returns are ignored.
		/// </summary>
		private AreaZoneEntry ReadAreaZoneDataRow(SqlDataReader dataReader)
		{
			AreaZoneEntry entry = new AreaZoneEntry
			{
				AreaZoneId = dataReader.GetSafeInt32("AreaZoneId"),
				Description = dataReader.GetSafeStringOrNull("Description"),
				LockCode = dataReader.GetSafeInt32OrNull("LockCode"),
				LastTSUpdate = dataReader.GetSafeDateTimeOrNull("LastTSUpdate")
			};
			return entry;
		}
	}
}
