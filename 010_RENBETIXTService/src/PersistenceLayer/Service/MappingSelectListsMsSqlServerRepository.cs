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
	/// Die Klasse kapselt die Datenbankmethoden auf die Entität <c>MappingSelectLists</c> der MSSql(Express oder Full)-Datenbank.
	/// </summary>
	public class MappingSelectListsMsSqlServerRepository : IMappingSelectListsRepository
	{
		#region Methoden

		/// <summary>
		/// Lädt alle vorhandenen <see cref="MappingSelectListsEntry"/>-Eigenschaftsobjekte der Datenbank.
		/// </summary>
		/// <returns>Alle vorhandenen <see cref="MappingSelectListsEntry"/>-Eigenschaftsobjekte in der Datenbank</returns>
		public MappingSelectListsEntry[] GetAll()
		{
			List<MappingSelectListsEntry> entries = new List<MappingSelectListsEntry>();
			using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				try
				{
										using (SqlCommand sqlCmd = new SqlCommand())
					{
						sqlCmd.Connection = sqlConn;
						sqlCmd.CommandType = System.Data.CommandType.Text;
						sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
						sqlCmd.CommandText = @"SELECT * FROM MappingSelectLists";

						sqlConn.Open();

						using (SqlDataReader dataReader = sqlCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
						{
							while (dataReader.Read())
							{
								MappingSelectListsEntry selectListMappingEntry = ReadSelectListMappingDataRow(dataReader);
								entries.Add(selectListMappingEntry);
							}
						}
					}
				}
				catch (Exception ex)
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), String.Format("MappingSelectListsMsSqlServerRepository.GetAll {0}", ex));
					throw;
				}
			}

			return entries.ToArray();
		}


		#region Hilfsmethoden

		/// <summary>
		/// Erzeugt ein <see cref="MappingSelectListsEntry" />-Objekt anhand des aktuell zu ladenden Zeilen in der Datenstruktur <see cref="SqlDataReader" />.
		/// </summary>
		/// <param name="dataReader">Die <see cref="SqlDataReader"/>-Datenstruktur mit den zu ladenden Zeilen</param>
		/// <returns>Liefert die einen <see cref="MappingSelectListsEntry" /> zurück.</returns>
		private MappingSelectListsEntry ReadSelectListMappingDataRow(SqlDataReader dataReader)
		{
			MappingSelectListsEntry SelectListMappingEntry = new MappingSelectListsEntry()
			{
				DeviceId = dataReader.GetSafeInt32("DeviceId"),
				SelectListName = dataReader.GetSafeStringOrNull("SelectListName"),
				AnzeigeName = dataReader.GetSafeStringOrNull("AnzeigeName")
			};

			return SelectListMappingEntry;
		}

		#endregion

		#endregion
	}
}
