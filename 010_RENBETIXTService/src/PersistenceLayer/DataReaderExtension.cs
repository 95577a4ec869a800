using System;
using System.Text;
using System.Data;

namespace RENBETIX.TService.PersistenceLayer
{
	/// <summary>
	/// Hilfsmethoden für die Verarbeitung eines <see cref="IDataReader"/> mit ExtensionMethoden.
	/// </summary>
	public static class DataReaderExtension
	{
		/// <summary>
		/// Prüft ob der Wert einer Zeichenkette <c>NULL</c> ist und liefert <c>NULL</c> oder die getrimmte Zeichenkette entsprechend zurück.
		/// </summary>
		/// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
		/// <param name="columnName">Spaltenname im Reader</param>
		/// <returns>Liefert <c>NULL</c> oder die getrimmte Zeichenkette entsprechend zurück.</returns>
		public static string GetSafeStringOrNull(this IDataReader reader, string columnName)
		{
			int ordinalPosition = reader.GetOrdinal(columnName);
			return (!reader.IsDBNull(ordinalPosition) ? reader.GetString(ordinalPosition).Trim() : null);
		}

		/// <summary>
		/// Prüft ob der Wert einer Datum Uhrzeit <c>NULL</c> ist und liefert <c>NULL</c> oder den Wert entsprechend zurück.
		/// </summary>
		/// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
		/// <param name="columnName">Spaltenname im Reader</param>
		/// <returns>Liefert <c>NULL</c> oder den Wert entsprechend zurück.</returns>
		public static DateTime? GetSafeDateTimeOrNull(this IDataReader reader, string columnName)
		{
			int ordinalPosition = reader.GetOrdinal(columnName);
			return (!reader.IsDBNull(ordinalPosition) ? reader.GetDateTime(ordinalPosition) : (DateTime?)null);
		}

		/// <summary>
		/// Liefert einen Datum-/Zeit-Wert mit Offset.
		/// </summary>
		/// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
		/// <param name="columnName">Spaltenname im Reader</param>
		/// <returns>Liefert den Datum-/Zeit-Wert mit Offset zurück.</returns>
		public static DateTimeOffset GetDateTimeOffset(this System.Data.SqlClient.SqlDataReader reader, string columnName)
		{
			int ordinalPosition = reader.GetOrdinal(columnName);
			return reader.GetDateTimeOffset(ordinalPosition);
		}

		/// <summary>
		/// Prüft ob der Wert einer Datum Uhrzeit <c>NULL</c> ist und liefert <c>NULL</c> oder den Wert entsprechend zurück.
		/// </summary>
		/// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
		/// <param name="columnName">Spaltenname im Reader</param>
		/// <returns>Liefert <c>NULL</c> oder den Wert entsprechend zurück.</returns>
		public static DateTimeOffset? GetSafeDateTimeOffsetOrNull(this System.Data.SqlClient.SqlDataReader reader, string columnName)
		{
			int ordinalPosition = reader.GetOrdinal(columnName);
			return (!reader.IsDBNull(ordinalPosition) ? reader.GetDateTimeOffset(ordinalPosition) : (DateTimeOffset?)null);
		}

		/// <summary>
		/// Liefert einen Datum-/Zeit-Wert.
		/// </summary>
		/// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
		/// <param name="columnName">Spaltenname im Reader</param>
		/// <returns>Liefert den Datum-/Zeit-Wert.</returns>
		public static DateTime GetDateTime(this IDataReader reader, string columnName)
		{
			int ordinalPosition = reader.GetOrdinal(columnName);
			return reader.GetDateTime(ordinalPosition);
		}

		/// <summary>
		/// Liefert einen ganzzahligen Wert (Int32) aus dem <see cref="IDataReader"/>.
		/// </summary>
		/// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
		/// <param name="columnName">Spaltenname im Reader</param>
		/// <returns>Liefert ein ganzzahligen Wert (Int32) zurück.</returns>
		public static int GetSafeInt32(this IDataReader reader, string columnName)
		{
			int ordinalPosition = reader.GetOrdinal(columnName);
			return (!reader.IsDBNull(ordinalPosition) ? reader.GetInt32(ordinalPosition) : 0);
		}
	    /// <summary>
	    /// Prüft ob der Wert einer Ganzzahl <c>NULL</c> ist und liefert <c>NULL</c> oder den Wert entsprechend zurück.
	    /// </summary>
	    /// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
	    /// <param name="columnName">Spaltenname im Reader</param>
	    /// <returns>Liefert <c>NULL</c> oder den Wert entsprechend zurück.</returns>
	    public static int? GetSafeInt32OrNull(this IDataReader reader, string columnName)
	    {
	        int ordinalPosition = reader.GetOrdinal(columnName);
	        return (!reader.IsDBNull(ordinalPosition) ? reader.GetInt32(ordinalPosition) : (int?)null);
	    }

	    /// <summary>
	    /// Liefert einen ganzzahligen Wert (Int64) aus dem <see cref="IDataReader"/>.
	    /// </summary>
	    /// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
	    /// <param name="columnName">Spaltenname im Reader</param>
	    /// <returns>Liefert ein ganzzahligen Wert (Int64) zurück.</returns>
	    public static Int64 GetSafeInt64(this IDataReader reader, string columnName)
		{
			int ordinalPosition = reader.GetOrdinal(columnName);
			return (!reader.IsDBNull(ordinalPosition) ? reader.GetInt64(ordinalPosition) : 0);
        }

	    /// <summary>
	    /// Liefert einen dezimalen Wert (decimal) aus dem <see cref="IDataReader"/>.
	    /// </summary>
	    /// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
	    /// <param name="columnName">Spaltenname im Reader</param>
	    /// <returns>Liefert ein dezimalen Wert (Decimal) zurück.</returns>
	    public static decimal? GetSafeDecimalOrNull(this IDataReader reader, string columnName)
	    {
            int ordinalPosition = reader.GetOrdinal(columnName);
            return (!reader.IsDBNull(ordinalPosition) ? reader.GetDecimal(ordinalPosition) : (decimal?)null);
        }

        /// <summary>
        /// Liefert einen dezimalen Wert (double) aus dem <see cref="IDataReader"/>.
        /// </summary>
        /// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
        /// <param name="columnName">Spaltenname im Reader</param>
        /// <returns>Liefert ein dezimalen Wert (Double) zurück.</returns>
        public static double? GetSafeDoubleOrNull(this IDataReader reader, string columnName)
	    {
	        int ordinalPosition = reader.GetOrdinal(columnName);
	        return (!reader.IsDBNull(ordinalPosition) ? reader.GetDouble(ordinalPosition) : (double?)null);
	    }

        /// <summary>
        ///  Liefert einen Guid-Wert aus dem <see cref="IDataReader"/>.
        /// </summary>
        /// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
        /// <param name="columnName">Spaltenname im Reader</param>
        /// <returns>Liefert ein Guid-Wert zurück.</returns>
        public static Guid GetSafeGuid(this IDataReader reader, string columnName)
		{
			int ordinalPosition = reader.GetOrdinal(columnName);
			return (!reader.IsDBNull(ordinalPosition) ? reader.GetGuid(ordinalPosition) : Guid.Empty);
		}

		/// <summary>
		/// Liefert einen boolsche Wert (bool) aus dem <see cref="IDataReader"/>.
		/// </summary>
		/// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
		/// <param name="columnName">Spaltenname im Reader</param>
		/// <returns>Liefert ein boolsche Wert (bool) zurück.</returns>
		public static bool GetSafeBoolean(this IDataReader reader, string columnName)
		{
			int ordinalPosition = reader.GetOrdinal(columnName);
			return (!reader.IsDBNull(ordinalPosition) ? reader.GetBoolean(ordinalPosition) : false);
		}
	    /// <summary>
	    /// Liefert einen boolschen Wert (bool) oder <c>NULL</c> aus dem <see cref="IDataReader"/>.
	    /// </summary>
	    /// <param name="reader">Ausgangsobjekt <see cref="IDataReader"/></param>
	    /// <param name="columnName">Spaltenname im Reader</param>
	    /// <returns>Liefert ein boolsche Wert (bool) oder <c>NULL</c> zurück.</returns>
	    public static bool? GetSafeBooleanOrNull(this IDataReader reader, string columnName)
	    {
	        int ordinalPosition = reader.GetOrdinal(columnName);
	        return (!reader.IsDBNull(ordinalPosition) ? reader.GetBoolean(ordinalPosition) : (bool?)null);
	    }
	}
}
