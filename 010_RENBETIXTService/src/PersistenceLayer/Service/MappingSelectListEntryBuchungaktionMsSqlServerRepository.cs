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
	/// Die Klasse kapselt die Datenbankmethoden auf die Entität <c>MappingSelectListEntryBuchungaktion</c> der MSSql(Express oder Full)-Datenbank.
	/// </summary>
	public class MappingSelectListEntryBuchungaktionMsSqlServerRepository : IMappingSelectListEntryBuchungaktionRepository
	{
		#region Methoden

		/// <summary>
		/// Lädt alle vorhandenen <see cref="MappingSelectListEntryBuchungaktionEntry"/>-Eigenschaftsobjekte der Datenbank.
		/// </summary>
		/// <returns>Alle vorhandenen <see cref="MappingSelectListEntryBuchungaktionEntry"/>-Eigenschaftsobjekte in der Datenbank</returns>
		public MappingSelectListEntryBuchungaktionEntry[] GetAll()
		{
			List<MappingSelectListEntryBuchungaktionEntry> entries = new List<MappingSelectListEntryBuchungaktionEntry>();
			using (SqlConnection sqlConn = new SqlConnection(TSEnvironment.DataStorageConnectionString))
			{
				try
				{
										using (SqlCommand sqlCmd = new SqlCommand())
					{
						sqlCmd.Connection = sqlConn;
						sqlCmd.CommandType = System.Data.CommandType.Text;
						sqlCmd.CommandTimeout = TSEnvironment.SqlCommandTimeout;
						sqlCmd.CommandText = @"SELECT * FROM MappingSelectListEntryBuchungaktion";

						sqlConn.Open();

						using (SqlDataReader dataReader = sqlCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
						{
							while (dataReader.Read())
							{
								MappingSelectListEntryBuchungaktionEntry selectListMappingEntry = ReadSelectListMappingDataRow(dataReader);
								entries.Add(selectListMappingEntry);
							}
						}
					}
				}
				catch (Exception ex)
				{
					TSEnvironment.DbLogger.LogEvent(TSLogCategories.Exception | TSLogCategories.Persistencelayer, TSEnvironment.ResMgr.GetString("sException"), String.Format("MappingSelectListEntryBuchungaktionMsSqlServerRepository.GetAll {0}", ex));
					throw;
				}
			}

			return entries.ToArray();
		}


		#region Hilfsmethoden

		/// <summary>
		/// Erzeugt ein <see cref="MappingSelectListEntryBuchungaktionEntry" />-Objekt anhand des aktuell zu ladenden Zeilen in der Datenstruktur <see cref="SqlDataReader" />.
		/// </summary>
		/// <param name="dataReader">Die <see cref="SqlDataReader"/>-Datenstruktur mit den zu ladenden Zeilen</param>
		/// <returns>Liefert die einen <see cref="MappingSelectListEntryBuchungaktionEntry" /> zurück.</returns>
		private MappingSelectListEntryBuchungaktionEntry ReadSelectListMappingDataRow(SqlDataReader dataReader)
		{
			MappingSelectListEntryBuchungaktionEntry SelectListMappingEntry = new MappingSelectListEntryBuchungaktionEntry()
			{
				DeviceId = dataReader.GetSafeInt32("DeviceId"),
				SelectListName = dataReader.GetSafeStringOrNull("SelectListName"),
				AnzeigeName = dataReader.GetSafeStringOrNull("AnzeigeName"),
				BuchungType = dataReader.GetSafeInt32("BuchungType"),
				IconId = dataReader.GetSafeStringOrNull("IconId"),
				SelectListEntryText = dataReader.GetSafeStringOrNull("SelectListEntryText"),
				SortierungSpalte = dataReader.GetSafeInt32("SortierungSpalte")
			};

			return SelectListMappingEntry;
		}

		#endregion

		#endregion
	}
}
