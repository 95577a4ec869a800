// Helpers of the TService for the file-based (stick) terminals: key/value files, CRC of the event
// files, file access that reports errors instead of throwing. Terminal files are ASCII, as the
// readers in the terminal classes read them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RENBETIX.Misc
{
    /// <summary>Connection kinds of terminals, stored as int in the terminal's connectionType.</summary>
    public static class ConnectionTypes
    {
        /// <summary>Data exchanged as files by the host (TSTerminalConnectionTypes.File).</summary>
        public const int HostStandardFileProg = 16;
    }

    /// <summary>Jobs ("letters") the TService writes to a terminal.</summary>
    public enum TSLetters
    {
        /// <summary>Write the data-interface files (base data) of a stick terminal.</summary>
        Datenschnittstelle = global::TService.TSSetHardwareDefToDeviceActions.CopyHardwareParaToTerminal
    }

    public static class TSHelper
    {
        public static long ticksOfMillisecond => TimeSpan.TicksPerMillisecond;

        private static readonly Encoding _FileEncoding = Encoding.ASCII;

        public static string Base64Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty));

        public static string ByteArrayToString(byte[] data) => data == null ? null : _FileEncoding.GetString(data);

        /// <summary>Adds the key or sets its value.</summary>
        public static void UpdateKeyValue(ref Dictionary<string, string> dictionary, string key, string value)
        {
            if (dictionary == null) dictionary = new Dictionary<string, string>();
            dictionary[key] = value;
        }

        /// <summary>The values that are not null, in order; with <paramref name="appendSeparator"/> each followed by <paramref name="separator"/>.</summary>
        public static string DictionaryValuesToString(Dictionary<string, string> dictionary, bool appendSeparator, string separator = "")
        {
            return Join(dictionary?.Where(p => p.Value != null).Select(p => p.Value), appendSeparator, separator);
        }

        public static byte[] DictionaryValuesToByteArray(Dictionary<string, string> dictionary, bool appendSeparator, string separator) =>
            _FileEncoding.GetBytes(DictionaryValuesToString(dictionary, appendSeparator, separator));

        /// <summary>The keys in order; with <paramref name="appendSeparator"/> each followed by <paramref name="separator"/>.</summary>
        public static byte[] DictionaryKeysToByteArray(Dictionary<string, string> dictionary, bool appendSeparator, string separator) =>
            _FileEncoding.GetBytes(Join(dictionary?.Keys, appendSeparator, separator));

        private static string Join(IEnumerable<string> items, bool appendSeparator, string separator)
        {
            var sb = new StringBuilder();
            foreach (var item in items ?? Enumerable.Empty<string>())
            {
                sb.Append(item);
                if (appendSeparator) sb.Append(separator);
            }
            return sb.ToString();
        }

        /// <summary>Continues the CRC-16/CCITT (polynomial 0x1021, MSB first) in <paramref name="crc"/> over the ASCII bytes of <paramref name="data"/>.</summary>
        public static void Crc16std(string data, ref ushort crc)
        {
            foreach (byte b in _FileEncoding.GetBytes(data ?? string.Empty))
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
        }

        public static string CrcToAsciiHex(ushort crc, int digits) => crc.ToString("X" + digits);

        /// <summary>True when <paramref name="crcHex"/> is the hex text of <paramref name="crc"/>.</summary>
        public static bool CompareCrc(ushort crc, string crcHex) =>
            ushort.TryParse(crcHex?.Trim(), System.Globalization.NumberStyles.HexNumber, null, out ushort read) && read == crc;

        public static string ReadFromFile(FileInfo file, out Exception exception)
        {
            exception = null;
            try
            {
                return File.ReadAllText(file.FullName, _FileEncoding);
            }
            catch (Exception ex)
            {
                exception = ex;
                return string.Empty;
            }
        }

        public static bool WriteDataToFile(FileInfo file, string data, out Exception exception)
        {
            exception = null;
            try
            {
                file.Directory?.Create();
                File.WriteAllText(file.FullName, data ?? string.Empty, _FileEncoding);
                file.Refresh();
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public static void DeleteFile(FileInfo file, out Exception exception)
        {
            exception = null;
            try
            {
                if (file != null && File.Exists(file.FullName))
                    file.Delete();
                file?.Refresh();
            }
            catch (Exception ex)
            {
                exception = ex;
            }
        }
    }
}
