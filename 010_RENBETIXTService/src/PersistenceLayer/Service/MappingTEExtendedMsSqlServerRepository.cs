using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using RENBETIX.TService.PersistenceLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using TService;

namespace RENBETIX.TService.PersistenceLayer.Service
{
	/// <summary>
	/// Die Klasse kapselt die Datenbankmethoden auf die Entität <c>MappingTEExtended</c> der MSSql(Express oder Full)-Datenbank.
	/// </summary>
	public class MappingTEExtendedMsSqlServerRepository : IMappingTEExtendedRepository
	{
		#region Methoden

		/// <summary>
		/// Lädt alle vorhandenen <see cref="MappingTEExtendedEntry"/>-Eigenschaftsobjekte der Datenbank.
		/// </summary>
		/// <returns>Alle vorhandenen <see cref="MappingTEExtendedEntry"/>-Eigenschaftsobjekte in der Datenbank</returns>
		public MappingTEExtendedEntry[] GetAll()
		{
			List<MappingTEExtendedEntry> entries = new List<MappingTEExtendedEntry>();
			using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				try
				{
										using (SqlCommand sqlCmd = new SqlCommand())
					{
						sqlCmd.Connection = sqlConn;
						sqlCmd.CommandType = System.Data.CommandType.Text;
						sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
						sqlCmd.CommandText = @"SELECT * FROM MappingTEExtended";

						sqlConn.Open();

						using (SqlDataReader dataReader = sqlCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
						{
							while (dataReader.Read())
							{
								MappingTEExtendedEntry selectListMappingEntry = ReadMappingTEExtendedDataRow(dataReader);
								entries.Add(selectListMappingEntry);
							}
						}
					}
				}
				catch (Exception ex)
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), String.Format("MappingTEExtendedMsSqlServerRepository.GetAll {0}", ex));
				}
			}

			return entries.ToArray();
		}


		#region Hilfsmethoden

		/// <summary>
		/// Erzeugt ein <see cref="MappingTEExtendedEntry" />-Objekt anhand des aktuell zu ladenden Zeilen in der Datenstruktur <see cref="SqlDataReader" />.
		/// </summary>
		/// <param name="dataReader">Die <see cref="SqlDataReader"/>-Datenstruktur mit den zu ladenden Zeilen</param>
		/// <returns>Liefert die einen <see cref="MappingTEExtendedEntry" /> zurück.</returns>
		private MappingTEExtendedEntry ReadMappingTEExtendedDataRow(SqlDataReader dataReader)
		{
			MappingTEExtendedEntry selectListMappingEntry = new MappingTEExtendedEntry()
			{
				Id = dataReader.GetSafeGuid("Id"),
				DeviceId = dataReader.GetSafeInt32("DeviceId"),
				SourceKeyName = dataReader.GetSafeStringOrNull("SourceKeyName"),
				DestinationTEColumnName = dataReader.GetSafeStringOrNull("DestinationTEColumnName"),
				IsSelectList = dataReader.GetSafeBoolean("IsSelectList")
			};

			return selectListMappingEntry;
		}

		#endregion

		#endregion
	}
}
