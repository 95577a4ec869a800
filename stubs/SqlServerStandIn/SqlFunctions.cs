// Stand-in for Microsoft SQL Server: T-SQL scalar functions and value conversions registered on the SQLite connection
// (DATEADD, DATEDIFF, DATEPART, CONVERT with styles, CAST, POWER with integer semantics, CHARINDEX, LIKE with [...] / [^...] character classes, TSQL collation).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class SqlFunctions
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy",
        };

        public static string Fmt(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);

        public static bool TryDate(object v, out DateTime d)
        {
            d = default;
            switch (v)
            {
                case null or DBNull: return false;
                case DateTime dt: d = dt; return true;
                case long l: d = new DateTime(1900, 1, 1).AddDays(l); return true;
                case double x: d = new DateTime(1900, 1, 1).AddDays(x); return true;
                case string s:
                    s = s.Trim();
                    return DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.None, out d) || DateTime.TryParse(s, Inv, DateTimeStyles.None, out d);
            }
            return false;
        }

        static DateTime Date(object v) => TryDate(v, out var d) ? d
            : throw new SqliteException("Conversion failed when converting date and/or time from character string.", 1);

        static bool Null(object v) => v is null or DBNull;

        static string Part(object p) => (p as string ?? "").ToLowerInvariant() switch
        {
            "yy" or "yyyy" or "year" => "y", "qq" or "q" or "quarter" => "q", "mm" or "m" or "month" => "m",
            "dd" or "d" or "day" or "dy" or "y" or "dayofyear" => "d", "wk" or "ww" or "week" => "w", "dw" or "weekday" => "dw",
            "hh" or "hour" => "h", "mi" or "n" or "minute" => "n", "ss" or "s" or "second" => "s", "ms" or "millisecond" => "ms",
            var x => x,
        };

        public static object DateAdd(object part, object n, object d)
        {
            if (Null(n) || Null(d)) return null;
            var v = Date(d); var k = Convert.ToDouble(n, Inv); int i = (int)k;
            // The result is a formatted string, not a datetime value as in SQL Server; weekday
            // (dw) and units finer than milliseconds throw here, while SQL Server adds days for
            // weekday and accepts microsecond and nanosecond.
            return Fmt(Part(part) switch
            {
                "y" => v.AddYears(i), "q" => v.AddMonths(3 * i), "m" => v.AddMonths(i), "d" => v.AddDays(i), "w" => v.AddDays(7 * i),
                "h" => v.AddHours(i), "n" => v.AddMinutes(i), "s" => v.AddSeconds(i), "ms" => v.AddMilliseconds(i),
                _ => throw new SqliteException($"'{part}' is not a recognized dateadd option.", 1),
            });
        }

        /// <summary>CONVERT(type, value, style) / CAST(value AS type) on SQLite values.</summary>
        public static object Convert_(object type, object v, object style)
        {
            if (Null(v)) return null;
            var t = ((string)type).ToLowerInvariant().Replace(" ", "");
            int len = 0;
            int p = t.IndexOf('(');
            if (p >= 0) { int.TryParse(t.Substring(p + 1).TrimEnd(')').Split(',')[0], out len); t = t.Substring(0, p); }
            int st = Null(style) ? 0 : Convert.ToInt32(style, Inv);
            switch (t)
            {
                case "datetime": case "smalldatetime": case "date": case "datetime2":
                    if (v is string s0 && st != 0)
                    {
                        var s = s0.Trim();
                        var f = st switch { 104 => new[] { "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm" }, 103 => new[] { "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss" }, 112 => new[] { "yyyyMMdd" }, _ => DateFormats };
                        if (DateTime.TryParseExact(s, f, Inv, DateTimeStyles.None, out var d1)) return Fmt(t == "date" ? d1.Date : d1);
                    }
                    var d = Date(v);
                    return Fmt(t == "date" ? d.Date : d);
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext":
                    {
                        string s;
                        // Styles other than the seven listed fall back to yyyy-MM-dd HH:mm:ss.fff
                        // here, unlike SQL Server, where for example style 101 gives MM/dd/yyyy.
                        if (st != 0 && v is string ds && DateTime.TryParseExact(ds, DateFormats, Inv, DateTimeStyles.None, out var dv))
                            s = dv.ToString(st switch
                            {
                                104 => "dd.MM.yyyy", 103 => "dd/MM/yyyy", 112 => "yyyyMMdd", 108 => "HH:mm:ss", 120 => "yyyy-MM-dd HH:mm:ss",
                                121 => "yyyy-MM-dd HH:mm:ss.fff", 126 => "yyyy-MM-ddTHH:mm:ss.fff", _ => "yyyy-MM-dd HH:mm:ss.fff",
                            }, Inv);
                        else s = v switch { double x => x.ToString("0.################", Inv), byte[] b => Encoding.UTF8.GetString(b), _ => Convert.ToString(v, Inv) };
                        if (len == 0 && (t == "char" || t == "varchar" || t == "nchar" || t == "nvarchar")) len = 30;
                        if (len > 0 && s.Length > len) s = s.Substring(0, len);
                        if ((t == "char" || t == "nchar") && s.Length < len) s = s.PadRight(len);
                        return s;
                    }
                case "int": case "bigint": case "smallint": case "tinyint":
                    if (v is string si) return long.TryParse(si.Trim(), NumberStyles.Integer, Inv, out var l) ? l
                        : throw new SqliteException($"Conversion failed when converting the varchar value '{si}' to data type {t}.", 1);
                    return v is double dd ? (long)Math.Truncate(dd) : Convert.ToInt64(v, Inv);
                case "bit":
                    // Any string other than true or 1 gives 0 here; SQL Server gives 1 for other
                    // nonzero numeric strings and fails on non-numeric text other than true or
                    // false.
                    if (v is string sb) return sb.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || sb.Trim() == "1" ? 1L : 0L;
                    return Convert.ToDouble(v, Inv) != 0 ? 1L : 0L;
                case "float": case "real": case "decimal": case "numeric": case "money":
                    var r = Convert.ToDouble(v is string sd ? sd.Trim() : v, Inv);
                    if (t is "decimal" or "numeric" && p >= 0) { var sc = ((string)type).Split(',', ')'); if (sc.Length > 2 && int.TryParse(sc[1], out var scale)) r = Math.Round(r, scale); }
                    return r;
                default:
                    return v;
            }
        }

        public static object Power(object b, object e)
        {
            if (Null(b) || Null(e)) return null;
            if (b is long lb && e is long le)
            {
                if (le < 0) return lb == 1 ? 1L : 0L;
                long r = 1;
                for (long i = 0; i < le; i++) r = checked(r * lb);
                return r;
            }
            return Math.Pow(Convert.ToDouble(b, Inv), Convert.ToDouble(e, Inv));
        }

        /// <summary>T-SQL LIKE (SQLite calls like(pattern, value)): % and _ wildcards and [...] / [^...] character classes, case-insensitive.</summary>
        public static object Like(string pattern, string value)
        {
            if (pattern == null || value == null) return null;
            var re = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                int close = pattern[i] == '[' ? pattern.IndexOf(']', i + 1) : -1;
                if (pattern[i] == '%') re.Append(".*");
                else if (pattern[i] == '_') re.Append('.');
                else if (close > i + 1) { re.Append('[').Append(pattern, i + 1, close - i - 1).Append(']'); i = close; }
                else re.Append(Regex.Escape(pattern[i].ToString()));
            }
            return Regex.IsMatch(value, re.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline) ? 1L : 0L;
        }

        public static void Register(SqliteConnection c)
        {
            c.CreateFunction<string, string, object>("like", Like, true);
            // Compares ordinally ignoring case, with trailing spaces dropped; SQL Server's
            // case-insensitive collations order by linguistic rules, so the order of punctuation
            // and accented letters can differ.
            c.CreateCollation("TSQL", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
            c.CreateFunction<object, object, object, object>("tsql_dateadd", DateAdd, true);
            c.CreateFunction<object, object, object>("tsql_convert", (t, v) => Convert_(t, v, null), true);
            c.CreateFunction<object, object, object, object>("tsql_convert", Convert_, true);
            c.CreateFunction<object, object, object>("tsql_cast", (v, t) => Convert_(t, v, null), true);
            c.CreateFunction<object, object, object>("power", Power, true);
            c.CreateFunction("tsql_newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        }
    }
}
