/*
 * Keeps one record per terminal device and data hub connection URL in the TerminalStateDataHubs
 * table, holding TELastMaxSendedDataHub and the time of the last sent message. A row whose
 * ConnectionUrl is the placeholder "Initial" counts as a match for any URL, and the first Edit
 * made through a real URL rewrites the row to that URL. The two Update methods are the entry
 * points: each reads the row with Get, then either inserts it through Add or moves the stored time
 * forward and writes it through Edit. Unlike the area zone repository, database errors here are
 * logged and reported as null or false instead of being rethrown.
 */
using System;

using System.Data;
using System.Data.SqlClient;

using RENBETIX.Extensions;

using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.Extensions;
using RENBETIX.TService.PersistenceLayer.Interface;

using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
	public class TerminalStateDataHubsMsSqlServerRepository : ITerminalStateDataHubsRepository
	{
		/// <summary>
		/// Placeholder URL value. Get and Edit accept a row holding it as a match for any requested
		/// URL.
		/// </summary>
		private readonly string _UrlInitialValue = "Initial";

		/// <summary>
		/// Returns the first row the reader yields for the device with either the given URL or the
		/// placeholder. With no ORDER BY, the server decides which comes first when both exist.
		/// Returns null both when nothing matches and when the query fails, so callers can't tell
		/// the two apart.
		/// </summary>
		public TerminalStateDataHubsEntry Get(int deviceId, string dataHubConnectionUrl)
		{
			// Whitespace-only URLs are rejected as well, and both cases raise
			// ArgumentNullException.
			if (String.IsNullOrWhiteSpace(dataHubConnectionUrl))
			{
				throw new ArgumentNullException(nameof(dataHubConnectionUrl));
			}

			using (SqlConnection tsSqlConnection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				try
				{
					using (SqlCommand sqlCommand = new SqlCommand())
					{
						sqlCommand.Connection = tsSqlConnection;
						sqlCommand.CommandType = CommandType.Text;
						sqlCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
						sqlCommand.CommandText = "SELECT * FROM TerminalStateDataHubs WHERE"
							+ " DeviceId = @deviceId AND (ConnectionUrl = @DataHubUri OR Connectionurl = @InitialUri)";
						sqlCommand.Parameters.Add(new SqlParameter("@deviceId", deviceId));
						sqlCommand.Parameters.Add(new SqlParameter("@DataHubUri", dataHubConnectionUrl));
						sqlCommand.Parameters.Add(new SqlParameter("@InitialUri", _UrlInitialValue));

						tsSqlConnection.Open();
						using (SqlDataReader dataReader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection))
						{
							if (dataReader.Read())
							{
								TerminalStateDataHubsEntry terminalStateDataHubsEntry = new TerminalStateDataHubsEntry
								{
									DeviceId = dataReader.GetSafeInt32("DeviceId"),
									ConnectionUrl = dataReader.GetSafeStringOrNull("ConnectionUrl"),
									TELastMaxSendedDataHub = dataReader.GetSafeDateTimeOffsetOrNull("TELastMaxSendedDataHub"),
									LastSendMessage = dataReader.GetSafeDateTimeOffsetOrNull("LastSendMessage")
								};
								return terminalStateDataHubsEntry;
							}
						}
					}
				}
				catch (Exception ex)
				{
					// The exception is swallowed after logging, and execution falls through to
					// return null.
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), string.Format("{0}", ex), deviceId);
				}
			}

			return null;
		}

		/// <summary>
		/// Inserts the entry and returns it with defaults filled in, or returns null if the insert
		/// failed.
		/// </summary>
		public TerminalStateDataHubsEntry Add(TerminalStateDataHubsEntry entry)
		{
			if (entry == null)
			{
				throw new ArgumentNullException(nameof(entry));
			}

			try
			{
				// A new row without a send time starts at the current local time. A missing
				// LastSendMessage becomes MinValue, which any later real time compares greater
				// than in the Update methods.
				if (!entry.TELastMaxSendedDataHub.HasValue)
				{
					entry.TELastMaxSendedDataHub = DateTimeOffset.Now;
				}
				if (!entry.LastSendMessage.HasValue)
				{
					entry.LastSendMessage = DateTimeOffset.MinValue;
				}

				// The same debug line is written before and after the insert, so a first line
				// without its second shows the command did not complete.
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalStateDataHubs Add '{0}' TELastMaxSendedDataHub {1} LastSendMessage {2}", entry.ConnectionUrl, entry.TELastMaxSendedDataHub, entry.LastSendMessage), entry.DeviceId);

				using (SqlConnection tsSqlConnection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
				{
					string sqlCommandText = "INSERT INTO TerminalStateDataHubs (DeviceId, Connectionurl, TELastMaxSendedDataHub, LastSendMessage)" +
					 "    VALUES (@DeviceID, @DataHubUri, @TELastMaxSendedDataHub, @LastSendMessage); ";

					using (SqlCommand sqlCommand = new SqlCommand(sqlCommandText, tsSqlConnection))
					{
						sqlCommand.CommandType = CommandType.Text;
						sqlCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
						sqlCommand.Parameters.Add(new SqlParameter("@DeviceID", entry.DeviceId));
						sqlCommand.Parameters.Add(new SqlParameter("@DataHubUri", entry.ConnectionUrl));
						// The explicit SqlDbType fixes the parameter type instead of leaving it to
						// be inferred from the boxed value.
						sqlCommand.Parameters.Add(new SqlParameter("@TELastMaxSendedDataHub", SqlDbType.DateTimeOffset) { Value = entry.TELastMaxSendedDataHub });
						sqlCommand.Parameters.Add(new SqlParameter("@LastSendMessage", SqlDbType.DateTimeOffset) { Value = entry.LastSendMessage });

						tsSqlConnection.Open();
						sqlCommand.ExecuteNonQuery();
					}

					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalStateDataHubs Add '{0}' TELastMaxSendedDataHub {1} LastSendMessage {2}", entry.ConnectionUrl, entry.TELastMaxSendedDataHub, entry.LastSendMessage), entry.DeviceId);
				}
			}
			catch (Exception ex)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), string.Format("TerminalStateDataHubs Add {0}", ex), entry.DeviceId);
				// Returning null instead of rethrowing is how a failure reaches
				// UpdateTELastMaxSendedDataHub and UpdateLastSendMessage.
				entry = null;
			}

			return entry;
		}

		/// <summary>
		/// Updates every row for the device whose URL equals entry.ConnectionUrl or the
		/// placeholder, writing both times and the URL. Returns the entry, or null on failure. The
		/// count of affected rows is not checked, so the entry is returned even when zero rows
		/// matched.
		/// </summary>
		public TerminalStateDataHubsEntry Edit(TerminalStateDataHubsEntry entry)
		{
			if (entry == null)
			{
				throw new ArgumentNullException(nameof(entry));
			}

			try
			{
				// Unlike in Add, a missing TELastMaxSendedDataHub becomes MinValue here, not the
				// current time.
				if (!entry.TELastMaxSendedDataHub.HasValue)
				{
					entry.TELastMaxSendedDataHub = DateTimeOffset.MinValue;
				}
				if (!entry.LastSendMessage.HasValue)
				{
					entry.LastSendMessage = DateTimeOffset.MinValue;
				}

				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalStateDataHubs Edit '{0}' TELastMaxSendedDataHub {1}  LastSendMessage {2}", entry.ConnectionUrl, entry.TELastMaxSendedDataHub, entry.LastSendMessage), entry.DeviceId);

				using (SqlConnection tsSqlConnection = new SqlConnection(TSEnvironment.DataStorageConnectionString))
				{
					// @DataHubUri serves as both the new value and a match key. A placeholder row
					// therefore gets its real URL here, and a row that already carries that URL
					// keeps it.
					string sqlCommandText = "UPDATE TerminalStateDataHubs "
						+ "SET TELastMaxSendedDataHub = @TELastMaxSendedDataHub, "
						+ "     LastSendMessage        = @LastSendMessage, "
						+ "     ConnectionUrl          = @DataHubUri "
						+ "WHERE DeviceId = @DeviceID AND (ConnectionUrl = @DataHubUri OR Connectionurl = @InitialUri);";

					using (SqlCommand sqlCommand = new SqlCommand(sqlCommandText, tsSqlConnection))
					{
						sqlCommand.CommandType = CommandType.Text;
						sqlCommand.CommandTimeout = TSEnvironment.SqlCommandTimeout;
						sqlCommand.Parameters.Add(new SqlParameter("@DeviceID", entry.DeviceId));
						sqlCommand.Parameters.Add(new SqlParameter("@DataHubUri", entry.ConnectionUrl));
						sqlCommand.Parameters.Add(new SqlParameter("@TELastMaxSendedDataHub", SqlDbType.DateTimeOffset) { Value = entry.TELastMaxSendedDataHub });
						sqlCommand.Parameters.Add(new SqlParameter("@LastSendMessage", SqlDbType.DateTimeOffset) { Value = entry.LastSendMessage });
						sqlCommand.Parameters.Add(new SqlParameter("@InitialUri", _UrlInitialValue));

						tsSqlConnection.Open();
						sqlCommand.ExecuteNonQuery();
					}

					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("TerminalStateDataHubs Edit '{0}' TELastMaxSendedDataHub {1} LastSendMessage {2}", entry.ConnectionUrl, entry.TELastMaxSendedDataHub, entry.LastSendMessage), entry.DeviceId);
				}
			}
			catch (Exception ex)
			{
				TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), string.Format("TerminalStateDataHubs Edit {0}", ex), entry.DeviceId);
				entry = null;
			}

			return entry;
		}

		/// <summary>
		/// Records the newest send time for a device and URL. Returns false only when Add or Edit
		/// reported a failure.
		/// </summary>
		public bool UpdateTELastMaxSendedDataHub(int deviceId, string dataHubConnectionUrl, DateTimeOffset teLastMaxSendedDataHub)
		{
			if (String.IsNullOrWhiteSpace(dataHubConnectionUrl))
			{
				throw new ArgumentNullException(nameof(dataHubConnectionUrl));
			}

			// Null also results from a failed read inside Get, in which case an insert is
			// attempted.
			TerminalStateDataHubsEntry entry = Get(deviceId, dataHubConnectionUrl);

			if (entry == null)
			{
				// Neuer Datensatz wird angelegt
				entry = new TerminalStateDataHubsEntry()
				{
					DeviceId = deviceId,
					ConnectionUrl = dataHubConnectionUrl,
					TELastMaxSendedDataHub = teLastMaxSendedDataHub
				};

				// LastSendMessage is left unset, so Add stores MinValue for it.
				entry = Add(entry);
			}
			else
			{
				// Neue Datum größer als bisher gespeicherter => Datum aktualisieren

				if ((entry.TELastMaxSendedDataHub ?? DateTimeOffset.MinValue).CompareTo(teLastMaxSendedDataHub) < 0)
				{
					// Example: with 10:00 stored, an argument of 09:00 leaves 10:00 in place and
					// 11:00 replaces it. A stored null counts as MinValue, so any later argument
					// replaces it.
					entry.TELastMaxSendedDataHub = teLastMaxSendedDataHub;
				}

				// Setzt Connectionurl auf Endpoint 
				entry.ConnectionUrl = dataHubConnectionUrl;
				// Edit runs even when the time did not advance, so the placeholder URL is still
				// replaced and LastSendMessage is written back unchanged.
				entry = Edit(entry);
			}

			return (entry != null);
		}

		/// <summary>
		/// Works like UpdateTELastMaxSendedDataHub but for LastSendMessage. The other timestamp is
		/// carried over unchanged from the row that was read.
		/// </summary>
		public bool UpdateLastSendMessage(int deviceId, string dataHubConnectionUrl, DateTimeOffset lastSendMessageTime)
		{
			if (String.IsNullOrWhiteSpace(dataHubConnectionUrl))
			{
				throw new ArgumentNullException(nameof(dataHubConnectionUrl));
			}

			TerminalStateDataHubsEntry entry = Get(deviceId, dataHubConnectionUrl);

			if (entry == null)
			{
				// Neuer Datensatz wird angelegt
				entry = new TerminalStateDataHubsEntry()
				{
					DeviceId = deviceId,
					ConnectionUrl = dataHubConnectionUrl,
					LastSendMessage = lastSendMessageTime
				};

				// TELastMaxSendedDataHub is left unset, so Add stores the current time for it.
				entry = Add(entry);
			}
			else
			{
				// Neue Datum größer als bisher gespeicherter => Datum aktualisieren

				if ((entry.LastSendMessage ?? DateTimeOffset.MinValue).CompareTo(lastSendMessageTime) < 0)
				{
					// The stored time never moves backwards, and an equal time also leaves it
					// unchanged.
					entry.LastSendMessage = lastSendMessageTime;
				}

				// Setzt Connectionurl auf Endpoint 
				entry.ConnectionUrl = dataHubConnectionUrl;

				// A null result from Edit, meaning the update failed, makes this method return
				// false.
				entry = Edit(entry);
			}

			return (entry != null);
		}
	}
}
