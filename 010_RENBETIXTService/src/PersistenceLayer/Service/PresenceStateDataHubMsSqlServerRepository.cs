using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using RENBETIX.TService.PersistenceLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
	/// <summary>
	/// Die Klasse kapselt die Datenbankmethoden auf die Entität <c>PresenceStateDataHub</c> der MSSql(Express oder Full)-Datenbank.
	/// </summary>
	public class PresenceStateDataHubMsSqlServerRepository : IPresenceStateDataHubRepository
	{
		/// <summary>
		/// Editiert ein <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt in der Datenbank.
		/// </summary>
		/// <param name="presenceStateEntry">Member <see cref="PresenceStateDataHubEntry"/> der in der Datenbank editiert werden soll</param>
		/// <returns>Das editierte <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt</returns>
		/// <exception cref="CustomSqlException">Sollte beim Bearbeiten ein Fehler auftreten kann diese Exception geworfen werden</exception>
		public PresenceStateDataHubEntry Edit(PresenceStateDataHubEntry presenceStateEntry)
		{
			if (presenceStateEntry == null)
			{
				throw new ArgumentNullException("presenceStateEntry");
			}

			using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				using (SqlCommand sqlCmd = CreateUpdateCommandMaxLastPresenceChange(sqlConn, presenceStateEntry))
				{
					sqlConn.Open();

					int iRcAffected = sqlCmd.ExecuteNonQuery();
					if (iRcAffected <= 0)
					{
						throw new CustomSqlException(String.Format("PresenceStateDataHubRepository.Edit'{0}'", presenceStateEntry.MaxLastPresenceChange));
					}
				}
			}
			return Get(presenceStateEntry.Id);
		}

		/// <summary>
		/// Lädt ein <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt anhand des übergebenen Mandanten-Tokens, wenn es nicht vorhanden ist wird es neu angelegt.
		/// </summary>
		/// <param name="mandantToken">Mandanten-Token welches geladen werden soll</param>
		/// <returns>Das geladene oder neu angelegte <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt</returns>
		public PresenceStateDataHubEntry GetByMandantToken(string mandantToken)
		{
			if (String.IsNullOrWhiteSpace(mandantToken))
			{
				throw new ArgumentNullException("mandantToken");
			}
			PresenceStateDataHubEntry presenceStateEntry = null;
			using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				using (SqlCommand sqlCmd = new SqlCommand())
				{
					sqlCmd.Connection = sqlConn;
					sqlCmd.CommandType = System.Data.CommandType.Text;
					sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
					sqlCmd.CommandText = @"SELECT * FROM PresenceStateDataHub WHERE MandantToken = @mandantToken";
					sqlCmd.Parameters.Add(new SqlParameter("@mandantToken", mandantToken));

					sqlConn.Open();

					using (SqlDataReader dataReader = sqlCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
					{
						if (dataReader.Read())
						{
							presenceStateEntry = ReadPresenceStateDataHubDataRow(dataReader);
						}
					}
				}
			}
			return presenceStateEntry == null ? CreateNew(mandantToken) : presenceStateEntry;
		}


		/// <summary>
		/// Erzeugt ein neues <see cref="PresenceStateDataHubEntry"/>-Objekt in der Datenbank - die Id wird generiert
		/// </summary>
		/// <param name="mandantToken">Mandanten-Token für welches der Eintrag angelegt werden soll</param>
		/// <returns>Das neu angelegte Member</returns>
		/// <exception cref="CustomSqlException">Sollte beim Speichern ein Fehler auftreten kann diese Exception geworfen werden</exception>
		private PresenceStateDataHubEntry CreateNew(string mandantToken)
		{
			if (String.IsNullOrWhiteSpace(mandantToken))
			{
				throw new ArgumentNullException("mandantToken");
			}
			PresenceStateDataHubEntry tSStateEntry = new PresenceStateDataHubEntry
			{
				Id = Guid.NewGuid(),
				MaxLastPresenceChange = DateTimeOffset.MinValue,
				MandantToken = mandantToken
			};
			return Add(tSStateEntry);
		}
		/// <summary>
		/// Fügt ein neues <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekte der Datenbank hinzu.
		/// </summary>
		/// <param name="presenceStateEntry">Member <see cref="PresenceStateDataHubEntry"/> der in der Datenbank eingefügt werden soll</param>
		/// <returns>Das eingefügte <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt</returns>
		/// <exception cref="CustomSqlException">Sollte beim Hinzufügen ein Fehler auftreten kann diese Exception geworfen werden</exception>
		private PresenceStateDataHubEntry Add(PresenceStateDataHubEntry presenceStateEntry)
		{
			if (presenceStateEntry == null)
			{
				throw new ArgumentNullException("presenceStateEntry");
			}

			using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				using (SqlCommand sqlCmd = CreateInsertCommandMaxLastPresenceChange(sqlConn, presenceStateEntry))
				{
					sqlConn.Open();

					int iRcAffected = sqlCmd.ExecuteNonQuery();
					if (iRcAffected <= 0)
					{
						throw new CustomSqlException(String.Format("PresenceStateDataHubRepository.Add'{0}'", presenceStateEntry.MaxLastPresenceChange));
					}
				}
			}

			return Get(presenceStateEntry.Id);
		}

		/// <summary>
		/// Lädt ein <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt anhand der übergebenen Id, wenn es nicht vorhanden ist wird <c>null</c> zurückgeliefert.
		/// </summary>
		/// <param name="id">Id (<see cref="Guid"/>) welche geladen werden soll</param>
		/// <returns>Das geladene <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt oder <c>null</c></returns>
		private PresenceStateDataHubEntry Get(Guid id)
		{
            using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				using (SqlCommand sqlCmd = new SqlCommand())
				{
					sqlCmd.Connection = sqlConn;
					sqlCmd.CommandType = System.Data.CommandType.Text;
					sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
					sqlCmd.CommandText = @"SELECT * FROM PresenceStateDataHub WHERE ID = @id";
					sqlCmd.Parameters.Add(new SqlParameter("@id", id));

					sqlConn.Open();

					using (SqlDataReader dataReader = sqlCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
					{
						if (dataReader.Read())
						{
							return ReadPresenceStateDataHubDataRow(dataReader);
						}
					}
				}
			}
			return null;
		}

	    #region Hilfsmethoden

		/// <summary>
		/// Erzeugt ein <see cref="PresenceStateDataHubEntry" />-Objekt anhand des aktuell zu ladenden Zeilen in der Datenstruktur <see cref="SqlDataReader" />.
		/// </summary>
		/// <param name="dataReader">Die <see cref="SqlDataReader"/>-Datenstruktur mit den zu ladenden Zeilen</param>
		/// <returns>Liefert die einen <see cref="PresenceStateDataHubEntry" /> zurück.</returns>
		private PresenceStateDataHubEntry ReadPresenceStateDataHubDataRow(SqlDataReader dataReader)
		{
			PresenceStateDataHubEntry presenceStateDataHubEntry = new PresenceStateDataHubEntry()
			{
				Id = dataReader.GetSafeGuid("ID"),
				S_LastChange = dataReader.GetSafeDateTimeOffsetOrNull("S_LastChange").Value,
				MaxLastPresenceChange = dataReader.GetSafeDateTimeOffsetOrNull("MaxLastPresenceChange").Value,
                MandantToken = dataReader.GetSafeStringOrNull("MandantToken")
			};

			return presenceStateDataHubEntry;
		}

		/// <summary>
		/// Erzeugt ein neues <see cref="SqlCommand"/>-Objekt aufgrund des übergebenen Member-Objektes.
		/// </summary>
		/// <param name="sqlConn">Aktuelle Datenbankverbindung die mit dem <see cref="SqlCommand"/> verwendet werden soll</param>
		/// <param name="presenceStateEntry">Zu verwendendes <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt</param>
		/// <returns>Das neue erzeugte <see cref="SqlCommand"/>-Objektes</returns>

		private SqlCommand CreateUpdateCommandMaxLastPresenceChange(SqlConnection sqlConn, PresenceStateDataHubEntry presenceStateEntry)
		{
			SqlCommand sqlCmd = new SqlCommand();
			sqlCmd.Connection = sqlConn;
			sqlCmd.CommandType = System.Data.CommandType.Text;
			sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
			sqlCmd.CommandText = "Update PresenceStateDataHub " +
	      "SET S_LastChange = @sLastChange, " +
             " MaxLastPresenceChange = @maxLastPresenceChange " +
            " WHERE ID = @id " +
			"   AND MaxLastPresenceChange < @maxLastPresenceChange;";

			sqlCmd.Parameters.AddRange(CreateSqlParametersPresenceState(presenceStateEntry));
			return sqlCmd;
		}
		/// <summary>
		/// Erzeugt ein neues <see cref="SqlCommand"/>-Objekt aufgrund des übergebenen Member-Objektes.
		/// </summary>
		/// <param name="sqlConn">Aktuelle Datenbankverbindung die mit dem <see cref="SqlCommand"/> verwendet werden soll</param>
		/// <param name="presenceStateEntry">Zu verwendendes <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt</param>
		/// <returns>Das neue erzeugte <see cref="SqlCommand"/>-Objektes</returns>
		private SqlCommand CreateInsertCommandMaxLastPresenceChange(SqlConnection sqlConn, PresenceStateDataHubEntry presenceStateEntry)
		{
			SqlCommand sqlCmd = new SqlCommand();
			sqlCmd.Connection = sqlConn;
			sqlCmd.CommandType = System.Data.CommandType.Text;
			sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
			sqlCmd.CommandText =
			@"INSERT INTO PresenceStateDataHub " +
			"(ID, S_LastChange, MaxLastPresenceChange, MandantToken) " +
			" VALUES " +
			"(@id, @sLastChange, @maxLastPresenceChange, @mandantToken);";

			sqlCmd.Parameters.AddRange(CreateSqlParametersPresenceState(presenceStateEntry));
			sqlCmd.Parameters.Add(new SqlParameter("@mandantToken", SqlDbType.VarChar) { Value = presenceStateEntry.MandantToken });
			return sqlCmd;
		}

        /// <summary>
        /// Erzeugt die benötigen Parameter-Eigenschaftsobjekte für ein Kommando anhand des Member-Eigenschaftsobjektes
        /// </summary>
        /// <param name="presenceStateEntry">Zu verwendendes <see cref="PresenceStateDataHubEntry"/>-Eigenschaftsobjekt</param>
        /// <returns>Die neue erzeugten Parameter-Eigenschaftsobjekte</returns>
        private SqlParameter[] CreateSqlParametersPresenceState(PresenceStateDataHubEntry presenceStateEntry)
        {
            List<SqlParameter> sqlPresenceState = new List<SqlParameter>();
            sqlPresenceState.Add(new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = presenceStateEntry.Id });
            sqlPresenceState.Add(new SqlParameter("@maxLastPresenceChange", SqlDbType.DateTimeOffset) { Value = presenceStateEntry.MaxLastPresenceChange });
            sqlPresenceState.Add(new SqlParameter("@sLastChange", SqlDbType.DateTimeOffset) { Value = DateTimeOffset.Now });
            return sqlPresenceState.ToArray(); ;
        }
    }

	#endregion
}
