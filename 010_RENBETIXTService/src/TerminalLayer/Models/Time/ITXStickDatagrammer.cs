/*
 * Turns one line of the stick's error log into the inherited Log entry. After LogClear, empty
 * lines and separator lines containing "===" are left cleared; any other line has its first 19
 * characters read as a dd.MM.yyyy HH:mm:ss timestamp, and the message is taken from the rest.
 */
using System;
using RENBETIX.TService.BusinessLayer.Service;
using System.Globalization;
using RENBETIX.TService.TerminalLayer.Datagrammer;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models.Time
{
    internal class ITXStickDatagrammer : ITXDatagrammer
    {
        // Konstruktor
        public ITXStickDatagrammer()
        {
            _DeviceProtocol = TSTerminalProtocols.ITX.ToString();
        }


        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="devData"></param>
        public ITXStickDatagrammer(TSDeviceData devData)
            : this()
        {
            DeviceData = devData;
        }

        /// <summary>
        /// Zerlegung von einem einzelnen Telegramm des Stick-ErrorLogs
        /// </summary>
        /// <param name="buf">einzelne Zeile des ErrorLogs</param>
        public override void ParseLog(string buf)
        {
            LogClear();
            if (String.IsNullOrEmpty(buf))
                return;

            if (buf.Contains("==="))
                return;

            try
            {
                Log.LogTime = DateTime.ParseExact(buf.Substring(0, 19), "dd.MM.yyyy HH:mm:ss",
                                              CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

                // Text after "Erfolg!" becomes a Message entry and text after "Fehler!" an Error
                // entry; 7 is the marker length. Any other line keeps the category LogClear set
                // and takes its text from index 20, just past the timestamp and one separator.
                Int32 pos = buf.IndexOf("Erfolg!", StringComparison.OrdinalIgnoreCase);

                if (pos != -1)
                {
                    Log.LogCategory = TSLogCategories.Message;
                    Log.LogMessage = buf.Substring(pos + 7).Trim();
                }
                else
                {
                    pos = buf.IndexOf("Fehler!", StringComparison.OrdinalIgnoreCase);
                    if (pos != -1)
                    {
                        Log.LogCategory = TSLogCategories.Error;
                        Log.LogMessage = buf.Substring(pos + 7).Trim();
                    }
                    else
                    {
                        Log.LogMessage = buf.Substring(20).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // A line that is too short or has an invalid timestamp throws, and the exception
                // is rethrown with the line stored under the key "buf".
                ex.Data.Add("buf", buf);
                throw;
            }
        }
    }
}
