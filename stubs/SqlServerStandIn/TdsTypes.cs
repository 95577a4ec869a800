// Stand-in for Microsoft SQL Server: TDS 7.x byte reading/writing and the TYPE_INFO codec
// (parameter and bulk-load values from the client, COLMETADATA/ROW values to the client).
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads and writes TDS primitives and converts between TYPE_INFO descriptions and .NET values.
    /// Incoming parameter or bulk-load bytes go through TdsType.Read and then ReadValue, which
    /// decodes them into objects. For result columns, For picks a type that WriteInfo and
    /// WriteValue then emit into a TdsWriter. Token buffers a body so that its USHORT length can be
    /// written in front of it.
    /// </summary>
    sealed class TdsReader
    {
        readonly byte[] b; public int Pos;
        public TdsReader(byte[] data, int pos = 0) { b = data; Pos = pos; }
        public bool More => Pos < b.Length;
        public byte Byte() => b[Pos++];
        public byte Peek() => b[Pos];
        public ushort UShort() { var v = BitConverter.ToUInt16(b, Pos); Pos += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(b, Pos); Pos += 4; return v; }
        public uint UInt() { var v = BitConverter.ToUInt32(b, Pos); Pos += 4; return v; }
        public ulong ULong() { var v = BitConverter.ToUInt64(b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var v = new byte[n]; Buffer.BlockCopy(b, Pos, v, 0, n); Pos += n; return v; }
        public string Chars(int n) { var s = Encoding.Unicode.GetString(b, Pos, n * 2); Pos += n * 2; return s; }
        public string BVarChar() => Chars(Byte());
        public string Rest() => Encoding.Unicode.GetString(b, Pos, b.Length - Pos);
        public long UIntN(int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)b[Pos + i] << (8 * i); Pos += n; return v; }
    }

    sealed class TdsWriter
    {
        public readonly MemoryStream Ms = new();
        public void Byte(int v) => Ms.WriteByte((byte)v);
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void Int(int v) => Ms.Write(BitConverter.GetBytes(v));
        public void Long(long v) => Ms.Write(BitConverter.GetBytes(v));
        public void Bytes(byte[] v) => Ms.Write(v);
        public void UIntN(long v, int n) { for (int i = 0; i < n; i++) Byte((int)(v >> (8 * i))); }
        public void BVarChar(string s) { s ??= ""; Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s ??= ""; UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void BVarByte(byte[] v) { Byte(v?.Length ?? 0); if (v != null) Bytes(v); }
        /// <summary>Token with a USHORT length in front of its body.</summary>
        public void Token(byte token, Action<TdsWriter> body)
        {
            var t = new TdsWriter(); body(t);
            Byte(token); UShort((int)t.Ms.Length); t.Ms.WriteTo(Ms);
        }
    }

    /// <summary>TYPE_INFO of one column or parameter.</summary>
    sealed class TdsType
    {
        public const byte INTN = 0x26, BITN = 0x68, FLTN = 0x6D, MONEYN = 0x6E, DATETIMN = 0x6F, DECIMALN = 0x6A, NUMERICN = 0x6C,
            GUID = 0x24, DATEN = 0x28, TIMEN = 0x29, DATETIME2N = 0x2A, DATETIMEOFFSETN = 0x2B,
            NVARCHAR = 0xE7, NCHAR = 0xEF, BIGVARCHAR = 0xA7, BIGCHAR = 0xAF, BIGVARBIN = 0xA5, BIGBINARY = 0xAD,
            TEXT = 0x23, NTEXT = 0x63, IMAGE = 0x22;
        /// <summary>
        /// Every NVARCHAR column is sent with this one fixed collation, whereas SQL Server sends
        /// each column's own collation in COLMETADATA.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly DateTime Base1900 = new(1900, 1, 1);

        public byte Type;
        public int Len;            // fixed/byte/ushort/long length; 0xFFFF = PLP for ushort-length types
        public byte Prec, Scale;
        public Encoding Enc = Encoding.Unicode;
        public bool Plp => Len == 0xFFFF && (Type is NVARCHAR or NCHAR or BIGVARCHAR or BIGCHAR or BIGVARBIN or BIGBINARY);
        bool LongLen => Type is TEXT or NTEXT or IMAGE;
        bool UShortLen => Type is NVARCHAR or NCHAR or BIGVARCHAR or BIGCHAR or BIGVARBIN or BIGBINARY;

        public static TdsType Read(TdsReader r)
        {
            var t = new TdsType { Type = r.Byte() };
            switch (t.Type)
            {
                case 0x30: t.Len = 1; break;   // INT1
                case 0x32: t.Len = 1; break;   // BIT
                case 0x34: t.Len = 2; break;   // INT2
                case 0x38: case 0x3A: case 0x3B: case 0x7A: t.Len = 4; break; // INT4, DATETIM4, FLT4, MONEY4
                case 0x3C: case 0x3D: case 0x3E: case 0x7F: t.Len = 8; break; // MONEY, DATETIME, FLT8, INT8
                case 0x1F: break;              // NULL
                case DATEN: break;
                case TIMEN: case DATETIME2N: case DATETIMEOFFSETN: t.Scale = r.Byte(); break;
                case DECIMALN: case NUMERICN: case 0x37: case 0x3F: t.Len = r.Byte(); t.Prec = r.Byte(); t.Scale = r.Byte(); break;
                case GUID: case INTN: case BITN: case FLTN: case MONEYN: case DATETIMN:
                case 0x25: case 0x2D: t.Len = r.Byte(); break; // legacy VARBINARY, BINARY
                case 0x27: case 0x2F: t.Len = r.Byte(); t.Enc = Enc1252(); break; // legacy VARCHAR, CHAR (no collation)
                case NVARCHAR: case NCHAR: t.Len = r.UShort(); t.Enc = Encoding.Unicode; r.Bytes(5); break;
                case BIGVARCHAR: case BIGCHAR: t.Len = r.UShort(); t.Enc = EncodingOf(r.Bytes(5)); break;
                case BIGVARBIN: case BIGBINARY: t.Len = r.UShort(); break;
                case TEXT: case NTEXT: t.Len = r.Int(); t.Enc = t.Type == NTEXT ? Encoding.Unicode : EncodingOf(r.Bytes(5)); if (t.Type == NTEXT) r.Bytes(5); break;
                case IMAGE: t.Len = r.Int(); break;
                default: throw new SqlEngineException(8009, $"The incoming tabular data stream (TDS) protocol stream is incorrect. Data type 0x{t.Type:X2} is unknown.");
            }
            return t;
        }

        static Encoding Enc1252() => Encoding.GetEncoding(1252);
        static Encoding EncodingOf(byte[] collation)
        {
            // Only the LCID bits choose the code page here, with 1252 as the fallback when that
            // fails. SQL Server also reads the sort ID in the fifth collation byte, which sets the
            // code page for SQL collations.
            int lcid = collation[0] | collation[1] << 8 | (collation[2] & 0x0F) << 16;
            try { return Encoding.GetEncoding(CultureInfo.GetCultureInfo(lcid).TextInfo.ANSICodePage); }
            catch { return Enc1252(); }
        }

        /// <summary>T-SQL type name for SqlParam.SqlType.</summary>
        public string SqlName()
        {
            string n(string s) => Plp ? s + "(max)" : $"{s}({(Type is NVARCHAR or NCHAR ? Len / 2 : Len)})";
            return Type switch
            {
                0x30 => "tinyint", 0x32 or BITN => "bit", 0x34 => "smallint", 0x38 => "int", 0x7F => "bigint",
                INTN => Len switch { 1 => "tinyint", 2 => "smallint", 8 => "bigint", _ => "int" },
                0x3A => "smalldatetime", 0x3D => "datetime", DATETIMN => Len == 4 ? "smalldatetime" : "datetime",
                0x3B => "real", 0x3E => "float", FLTN => Len == 4 ? "real" : "float",
                0x7A => "smallmoney", 0x3C => "money", MONEYN => Len == 4 ? "smallmoney" : "money",
                DECIMALN or NUMERICN or 0x37 or 0x3F => $"decimal({Prec},{Scale})",
                GUID => "uniqueidentifier", DATEN => "date", TIMEN => $"time({Scale})", DATETIME2N => $"datetime2({Scale})", DATETIMEOFFSETN => $"datetimeoffset({Scale})",
                NVARCHAR => n("nvarchar"), NCHAR => n("nchar"), BIGVARCHAR or 0x27 => n("varchar"), BIGCHAR or 0x2F => n("char"),
                BIGVARBIN or 0x25 => n("varbinary"), BIGBINARY or 0x2D => n("binary"),
                TEXT => "text", NTEXT => "ntext", IMAGE => "image", _ => "sql_variant",
            };
        }

        /// <summary>Reads one value (parameter or bulk ROW value; ROW text/image values carry a text pointer).</summary>
        public object ReadValue(TdsReader r, bool row)
        {
            if (Type == 0x1F) return DBNull.Value;
            byte[] data;
            if (Plp)
            {
                ulong total = r.ULong();
                if (total == ulong.MaxValue) return DBNull.Value;
                var ms = new MemoryStream();
                for (uint n; (n = r.UInt()) != 0;) ms.Write(r.Bytes((int)n));
                data = ms.ToArray();
            }
            else if (LongLen)
            {
                if (row) { int tp = r.Byte(); if (tp == 0) return DBNull.Value; r.Bytes(tp + 8); }
                int n = r.Int();
                if (n == -1) return DBNull.Value;
                data = r.Bytes(n);
            }
            else if (UShortLen)
            {
                int n = r.UShort();
                if (n == 0xFFFF) return DBNull.Value;
                data = r.Bytes(n);
            }
            else
            {
                int n = Type switch { 0x30 or 0x32 or 0x34 or 0x38 or 0x3A or 0x3B or 0x7A or 0x3C or 0x3D or 0x3E or 0x7F => Len, _ => r.Byte() };
                if (n == 0) return DBNull.Value;
                data = r.Bytes(n);
            }
            return Decode(data);
        }

        object Decode(byte[] d)
        {
            var r = new TdsReader(d);
            switch (Type)
            {
                case 0x30: case 0x34: case 0x38: case 0x7F: case INTN:
                    return d.Length switch { 1 => d[0], 2 => BitConverter.ToInt16(d), 4 => BitConverter.ToInt32(d), _ => (object)BitConverter.ToInt64(d) };
                case 0x32: case BITN: return d[0] != 0;
                case 0x3B: case 0x3E: case FLTN: return d.Length == 4 ? BitConverter.ToSingle(d) : BitConverter.ToDouble(d);
                case 0x3C: case 0x7A: case MONEYN:
                    return d.Length == 4 ? BitConverter.ToInt32(d) / 10000m : ((long)BitConverter.ToInt32(d, 0) << 32 | BitConverter.ToUInt32(d, 4)) / 10000m;
                case 0x3A: case 0x3D: case DATETIMN:
                    return d.Length == 4 ? Base1900.AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2))
                        : Base1900.AddDays(BitConverter.ToInt32(d, 0)).AddMilliseconds((int)(BitConverter.ToUInt32(d, 4) / 0.3 + 0.5));
                case DECIMALN: case NUMERICN: case 0x37: case 0x3F:
                    {
                        var mag = new BigInteger(d.AsSpan(1), isUnsigned: true);
                        var v = (decimal)mag / (decimal)BigInteger.Pow(10, Scale);
                        return d[0] == 1 ? v : -v;
                    }
                case GUID: return new Guid(d);
                case DATEN: return DateTime.MinValue.AddDays(r.UIntN(3));
                case TIMEN: return new TimeSpan(Time(r, d.Length));
                case DATETIME2N: { long t = Time(r, d.Length - 3); return new DateTime(DateTime.MinValue.AddDays(r.UIntN(3)).Ticks + t); }
                case DATETIMEOFFSETN:
                    {
                        long t = Time(r, d.Length - 5); var utc = DateTime.MinValue.AddDays(r.UIntN(3)).AddTicks(t);
                        var off = TimeSpan.FromMinutes(BitConverter.ToInt16(d, d.Length - 2));
                        return new DateTimeOffset(utc.Add(off).Ticks, off);
                    }
                case 0x25: case 0x2D: case BIGVARBIN: case BIGBINARY: case IMAGE: return d;
                default: return Enc.GetString(d);
            }
        }

        long Time(TdsReader r, int n) => r.UIntN(n) * (long)Math.Pow(10, 7 - Scale);

        // ------------------------------------------------------------------ output side

        /// <summary>TYPE_INFO sent to the client for a result column.</summary>
        public static TdsType For(SqlColumn c, List<object[]> rows, int i)
        {
            var t = ForNullable(c, rows, i);
            // like SQL Server, NOT NULL columns of fixed-size types go as INT4, BIT, FLT8, DATETIME ... (SqlClient reads them without length)
            if (!c.Nullable)
                t.Type = (t.Type, t.Len) switch
                {
                    (INTN, 1) => 0x30, (INTN, 2) => 0x34, (INTN, 4) => 0x38, (INTN, 8) => 0x7F, (BITN, _) => 0x32,
                    (FLTN, 4) => 0x3B, (FLTN, 8) => 0x3E, (MONEYN, 8) => 0x3C, (DATETIMN, 8) => 0x3D, _ => t.Type,
                };
            return t;
        }

        static TdsType ForNullable(SqlColumn c, List<object[]> rows, int i)
        {
            var name = c.SqlType?.ToLowerInvariant();
            // A column typed sql_variant, or with no type, is sent as the type of its first
            // non-null value, or as nvarchar if there is none. SQL Server sends sql_variant
            // columns as the SSVARIANT type.
            if (string.IsNullOrEmpty(name) || name == "sql_variant")
                name = rows?.Select(x => x[i]).FirstOrDefault(v => v != null && v is not DBNull) switch
                {
                    long => "bigint", int => "int", short => "smallint", byte => "tinyint", bool => "bit", double or float => "float",
                    decimal => "decimal", DateTime => "datetime", DateTimeOffset => "datetimeoffset", Guid => "uniqueidentifier", byte[] => "varbinary",
                    _ => "nvarchar",
                };
            switch (name)
            {
                case "int": return new TdsType { Type = INTN, Len = 4 };
                case "bigint": return new TdsType { Type = INTN, Len = 8 };
                case "smallint": return new TdsType { Type = INTN, Len = 2 };
                case "tinyint": return new TdsType { Type = INTN, Len = 1 };
                case "bit": return new TdsType { Type = BITN, Len = 1 };
                case "float": return new TdsType { Type = FLTN, Len = 8 };
                case "real": return new TdsType { Type = FLTN, Len = 4 };
                // smallmoney and smalldatetime go out here as 8-byte money and datetime, whereas
                // SQL Server sends them with length 4.
                case "money": case "smallmoney": return new TdsType { Type = MONEYN, Len = 8 };
                case "datetime": case "smalldatetime": return new TdsType { Type = DATETIMN, Len = 8 };
                case "date": return new TdsType { Type = DATEN };
                // time, datetime2 and datetimeoffset always go out with scale 7 and ignore the
                // column's declared scale, which SQL Server would send instead.
                case "time": return new TdsType { Type = TIMEN, Scale = 7 };
                case "datetime2": return new TdsType { Type = DATETIME2N, Scale = 7 };
                case "datetimeoffset": return new TdsType { Type = DATETIMEOFFSETN, Scale = 7 };
                case "uniqueidentifier": return new TdsType { Type = GUID, Len = 16 };
                case "decimal": case "numeric":
                    {
                        byte scale = c.Precision > 0 ? c.Scale
                            : (byte)(rows?.Select(x => x[i]).OfType<decimal>().Select(v => (int)v.Scale).DefaultIfEmpty(0).Max() ?? 0);
                        // Decimal values always use the 17-byte length, whereas SQL Server sizes
                        // it by precision as 5, 9, 13 or 17 bytes.
                        return new TdsType { Type = DECIMALN, Len = 17, Prec = c.Precision > 0 ? c.Precision : (byte)38, Scale = scale };
                    }
                // image, timestamp and rowversion all go out as varbinary here. SQL Server sends
                // image as IMAGE and timestamp or rowversion as binary(8).
                case "varbinary": case "binary": case "image": case "timestamp": case "rowversion":
                    return new TdsType { Type = BIGVARBIN, Len = c.MaxLength is > 0 and <= 8000 ? c.MaxLength : 0xFFFF };
                default:
                    // Every remaining type, including varchar, char, text and xml, is sent as
                    // nvarchar. SQL Server keeps varchar and char as single-byte types with their
                    // collation and sends xml as its own type.
                    return new TdsType { Type = NVARCHAR, Len = c.MaxLength is > 0 and <= 4000 ? c.MaxLength * 2 : 0xFFFF };
            }
        }

        bool Fixed => Type is 0x30 or 0x32 or 0x34 or 0x38 or 0x3B or 0x3C or 0x3D or 0x3E or 0x7F;
        byte Nullable => Type switch { 0x30 or 0x34 or 0x38 or 0x7F => INTN, 0x32 => BITN, 0x3B or 0x3E => FLTN, 0x3C => MONEYN, 0x3D => DATETIMN, _ => Type };
        void Pre(TdsWriter w, int n) { if (!Fixed) w.Byte(n); }
        void Null(TdsWriter w) { if (Fixed) w.Bytes(new byte[Len]); else w.Byte(0); }

        public void WriteInfo(TdsWriter w)
        {
            w.Byte(Type);
            if (Fixed) return;
            switch (Type)
            {
                case DATEN: break;
                case TIMEN: case DATETIME2N: case DATETIMEOFFSETN: w.Byte(Scale); break;
                case DECIMALN: w.Byte(Len); w.Byte(Prec); w.Byte(Scale); break;
                case NVARCHAR: w.UShort(Len); w.Bytes(Collation); break;
                case BIGVARBIN: w.UShort(Len); break;
                default: w.Byte(Len); break;
            }
        }

        public void WriteValue(TdsWriter w, object v)
        {
            bool nul = v == null || v is DBNull;
            switch (Nullable)
            {
                case INTN:
                    if (nul) { Null(w); break; }
                    long l = v is string s0 ? long.Parse(s0, Inv) : Convert.ToInt64(v, Inv);
                    if (Len == 1 && (l < 0 || l > 255) || Len == 2 && (l < short.MinValue || l > short.MaxValue) || Len == 4 && (l < int.MinValue || l > int.MaxValue))
                        throw new SqlEngineException(8115, $"Arithmetic overflow error converting expression to data type {SqlName()}.");
                    Pre(w, Len); w.UIntN(l, Len); break;
                case BITN:
                    if (nul) { Null(w); break; }
                    Pre(w, 1); w.Byte(v is string s1 ? (s1 == "1" || s1.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Convert.ToBoolean(v, Inv) ? 1 : 0); break;
                case FLTN:
                    if (nul) { Null(w); break; }
                    double dbl = Convert.ToDouble(v, Inv);
                    if (Len == 4) { Pre(w, 4); w.Bytes(BitConverter.GetBytes((float)dbl)); } else { Pre(w, 8); w.Bytes(BitConverter.GetBytes(dbl)); }
                    break;
                case MONEYN:
                    {
                        if (nul) { Null(w); break; }
                        long m = (long)decimal.Round(Convert.ToDecimal(v, Inv) * 10000m);
                        Pre(w, 8); w.Int((int)(m >> 32)); w.Int((int)m); break;
                    }
                case DECIMALN:
                    {
                        if (nul) { Null(w); break; }
                        var dec = decimal.Round(Convert.ToDecimal(v, Inv), Math.Min((int)Scale, 28), MidpointRounding.AwayFromZero);
                        var mag = BigInteger.Abs(new BigInteger(dec * (decimal)BigInteger.Pow(10, Math.Min((int)Scale, 28))) * BigInteger.Pow(10, Math.Max(0, Scale - 28)));
                        var bytes = mag.ToByteArray(isUnsigned: true);
                        w.Byte(17); w.Byte(dec < 0 ? 0 : 1); w.Bytes(bytes); w.Bytes(new byte[16 - bytes.Length]); break;
                    }
                case DATETIMN:
                    {
                        if (nul) { Null(w); break; }
                        var dt = AsDateTime(v);
                        int days = (dt.Date - Base1900).Days;
                        int ticks = (int)(dt.TimeOfDay.Ticks / (double)TimeSpan.TicksPerSecond * 300 + 0.5);
                        if (ticks >= 300 * 86400) { days++; ticks = 0; }
                        Pre(w, 8); w.Int(days); w.Int(ticks); break;
                    }
                case DATEN:
                    if (nul) { Null(w); break; }
                    w.Byte(3); w.UIntN(AsDateTime(v).Date.Ticks / TimeSpan.TicksPerDay, 3); break;
                case TIMEN:
                    if (nul) { Null(w); break; }
                    w.Byte(5); w.UIntN(v is TimeSpan ts ? ts.Ticks : AsDateTime(v).TimeOfDay.Ticks, 5); break;
                case DATETIME2N:
                    {
                        if (nul) { Null(w); break; }
                        var dt = AsDateTime(v);
                        w.Byte(8); w.UIntN(dt.TimeOfDay.Ticks, 5); w.UIntN(dt.Ticks / TimeSpan.TicksPerDay, 3); break;
                    }
                case DATETIMEOFFSETN:
                    {
                        if (nul) { Null(w); break; }
                        var dto = v is DateTimeOffset o ? o : v is string so ? DateTimeOffset.Parse(so, Inv) : new DateTimeOffset(AsDateTime(v));
                        var utc = dto.UtcDateTime;
                        w.Byte(10); w.UIntN(utc.TimeOfDay.Ticks, 5); w.UIntN(utc.Ticks / TimeSpan.TicksPerDay, 3); w.UShort((int)dto.Offset.TotalMinutes); break;
                    }
                case GUID:
                    if (nul) { Null(w); break; }
                    w.Byte(16); w.Bytes((v is Guid g ? g : v is byte[] gb ? new Guid(gb) : Guid.Parse(Convert.ToString(v, Inv))).ToByteArray()); break;
                case BIGVARBIN:
                    WriteBytes(w, nul ? null : v is byte[] bb ? bb : Encoding.UTF8.GetBytes(Convert.ToString(v, Inv))); break;
                default:
                    WriteBytes(w, nul ? null : Encoding.Unicode.GetBytes(v switch
                    {
                        string str => str,
                        DateTime dt => dt.ToString(dt.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fff", Inv),
                        bool bo => bo ? "1" : "0",
                        _ => Convert.ToString(v, Inv),
                    })); break;
            }
        }

        void WriteBytes(TdsWriter w, byte[] d)
        {
            if (!Plp) { if (d == null) w.UShort(0xFFFF); else { w.UShort(d.Length); w.Bytes(d); } return; }
            if (d == null) { w.Long(-1); return; }
            w.Long(d.Length);
            if (d.Length > 0) { w.Int(d.Length); w.Bytes(d); }
            w.Int(0);
        }

        static DateTime AsDateTime(object v) => v switch
        {
            DateTime d => d,
            DateTimeOffset o => o.DateTime,
            string s => DateTime.Parse(s, Inv),
            _ => throw new SqlEngineException(241, "Conversion failed when converting date and/or time from character string."),
        };
    }
}
