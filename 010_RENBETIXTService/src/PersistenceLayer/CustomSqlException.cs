using System;
using System.Data.SqlClient;

namespace RENBETIX.TService.PersistenceLayer
{
	/// <summary>
	/// Die Klasse kapselt die SQL-Exception und gibt noch spezielle Informationen zu einem SQLStatement aus.
	/// </summary>
	public class CustomSqlException : Exception
	{
		#region Konstruktoren

		/// <summary>
		/// Standardkonstruktor
		/// </summary>
		public CustomSqlException() { }

		/// <summary>
		/// Konstruktor mit Angabe einer Exceptionmessage.
		/// </summary>
		/// <param name="message">Die Message mit der die Exception arbeiten soll.</param>
		public CustomSqlException(String message) : base(message) { }

		/// <summary>
		/// Konstruktor mit Angabe einer Exceptionmessage und einer weiteren Exception.
		/// </summary>
		/// <param name="message">Die Message mit der die Exception arbeiten soll.</param>
		/// <param name="innerException">Die Exception welche sich intern als weitere Exception befindet.</param>
		public CustomSqlException(String message, SqlException innerException) : base(message, innerException) { }

		#endregion
	}
}
