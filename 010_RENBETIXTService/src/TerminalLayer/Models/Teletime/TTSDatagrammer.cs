/*
 * Builds and reads TTS protocol text lines on top of the base datagrammer. BuildAccountInfo turns
 * a card row into one comma-separated "Karte = PIN, ..." line with up to five account values. Each
 * account value is converted to a whole number according to the unit of the matching info-list
 * entry. ParseTE(string, int, int) matches an event telegram against a regular expression and
 * fills the inherited TE struct, translating TTS event codes through getTEventType. The protocol
 * name is set in the constructor; the overload with device data chains to it and then stores the
 * data.
 */
namespace RENBETIX.TService.TerminalLayer.Models.Teletime
{
    using System;
    using System.Data;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using global::TService;

    /// <summary>
    /// Datagrammklasse TTS mit allen Definitionen fuer Nachrichten und Methoden zum Senden und Empfangen
    /// </summary>
    public class TTSDatagrammer : TSDatagrammer
    {
        public TTSDatagrammer()
        {
            this._DeviceProtocol = TSTerminalProtocols.TTS.ToString();
        }

        public TTSDatagrammer(TSDeviceData devData)
            : this()
        {
            this.DeviceData = devData;
        }

        /// <summary>
        /// Always produces exactly one line, so lines ends as 1. Without account permission, the
        /// output is "Karte = 1234, 0, " followed by ten zero fields.
        /// </summary>
        public override string BuildAccountInfo(
            DataRow card,
            DataTable infoSelectList,
            out int lines)
        {
            string ret = "";
            // The card code serves only in the error message below.
            string cardCode = card["CardCode"].ToString().Trim().ToUpper();
            string pincode = "";
            string noValue = "0";
            lines = 0;

            if (!card.IsNull("PIN"))
            {
                pincode = card["PIN"].ToString().Trim();
            }
            // Throws if PIN is missing or blank.
            if (pincode.Equals(""))
            {
                throw new Exception("Kein Pincode für Cardcode=" + cardCode);
            }
            ret = "Karte = " + pincode + ", 0, ";

            if(
                (!card.IsNull("PermKeyInfo")) &&
                (Convert.ToInt32(card["PermKeyInfo"]) == 1))
            {
                // The filter "true" selects all rows; after sorting by OrderKey and EntryText, the
                // row at position i-1 defines the unit of column Account{i}.
                DataRow[] rows = infoSelectList.Select(
                    "true",
                    "OrderKey ASC, EntryText ASC");

                for (int i = 1; i <= 5; i++)
                {
                    string colname = "Account" + i.ToString().Trim();
                    string value = noValue;
                    if (!card.IsNull(colname))
                    {
                        value = card[colname].ToString().Trim();
                        if (!value.Equals(""))
                        {
                            TSTimeUnit type = TSTimeUnit.HourMinute;
                            // Accounts beyond the number of list rows, or rows with a null
                            // EntryType, are treated as hours:minutes.
                            if (i <= rows.Length)
                            {
                                DataRow row = rows[i - 1];
                                if (!row.IsNull("EntryType"))
                                {
                                    type = (TSTimeUnit)Convert.ToInt32(row["EntryType"]);
                                }
                            }
                            // "1:30", "1,30" and "1.30" all split into hour "1" and part "30"; a
                            // value without a separator, such as "45", is taken as minutes or
                            // fraction only.
                            char[] separator = new char[] { ',', '.', ':' };
                            string[] split = value.Split(separator);
                            int tempMin = 0;
                            string tempHour = string.Empty;
                            string tempMinute = string.Empty;
                            int sign = 1;

                            // The sign comes from the text itself because the hour part cannot
                            // carry it for "-0:30": int.Parse("-0") is 0, and the 30 minutes are
                            // still subtracted, which gives -30.
                            if(value.StartsWith("-"))
                            {
                                sign = -1;
                            }

                            if (split.Length < 2)
                            {
                                tempMinute = split[0].Trim();
                            }
                            else
                            {
                                tempHour= split[0].Trim();
                                tempMinute = split[1].Trim();
                            }

                            try
                            {
                                switch (type)
                                {
                                    // Day values become hundredths of a day, not minutes: "1,5"
                                    // becomes "1.5", and 1.5 * 100 gives 150 after truncation. A
                                    // colon still fails parsing and is wrapped below.
                                    case TSTimeUnit.Day:
                                        value = value.Replace(",", ".");
                                        tempMin = (int)(double.Parse(value, CultureInfo.InvariantCulture) * 100);
                                        break;
                                    // Example: "-1:30" gives -1 * 60 = -60 from the hour, then 30
                                    // is subtracted for -90.
                                    case TSTimeUnit.HourMinute:
                                        if(!string.IsNullOrEmpty(tempHour))
                                        {
                                            tempMin = int.Parse(tempHour)*60;
                                        }
                                        if(!string.IsNullOrEmpty(tempMinute))
                                        {
                                            int tempMinuteInt = Math.Abs(int.Parse(tempMinute));
                                            if(Math.Sign(sign)==-1)
                                            {
                                                tempMin -= tempMinuteInt;
                                            }
                                            else
                                            {
                                                tempMin += tempMinuteInt;
                                            }
                                        }
                                        break;
                                    // The part after the separator counts hundredths of an hour,
                                    // so "1.5" is padded to "50", and the result is 60 + 50 * 60 /
                                    // 100 = 90. "2.25" gives 120 + 15 = 135. An unsplit "50" is
                                    // not padded and gives 30.
                                    case TSTimeUnit.HourHundred:
                                        if(!string.IsNullOrEmpty(tempHour))
                                        {
                                            tempMin = int.Parse(tempHour)*60;
                                        }
                                        if(!string.IsNullOrEmpty(tempMinute))
                                        {
                                            double tempMinuteDbl = Math.Abs(double.Parse(split.Length < 2 ? tempMinute : tempMinute.PadRight(2, '0')));
                                            if(Math.Sign(sign)==-1)
                                            {
                                                // Math.Round with no mode rounds halves to the even
                                                // number, and the result is then truncated to int.
                                                tempMin -= (int)Math.Round(tempMinuteDbl * 60 / 100, 0);
                                            }
                                            else
                                            {
                                                tempMin += (int)Math.Round(tempMinuteDbl * 60 / 100, 0);
                                            }
                                        }
                                        break;
                                }
                            }
                            catch (Exception e)
                            {
                                // Wraps any parse or format failure, keeping the original as the
                                // inner exception.
                                throw new Exception("Fehler bei Account-Wert berechnen.", e);
                            }
                            value = tempMin.ToString();
                        }
                        else
                        {
                            // A value that is empty after trimming counts as 0, like a null
                            // column.
                            value = noValue;
                        }
                    }

                    ret = ret + value + ", ";
                }
            }
            else
            {
                ret += "0, 0, 0, 0, 0, ";
            }
            // Five zero fields always follow the account values.
            ret += "0, 0, 0, 0, 0";
            lines++;
            return ret;	
        }



        public override void ParseTE(string buf, int pinLen, int pinPos)
        {
            // Clearing first keeps fields of the previous telegram out of this event, including
            // the error path.
            this.TEClear();

            if (string.IsNullOrEmpty(buf.Trim()))
            {
                throw new Exception("TE-Telegramm ist leer. Telegramm kann nicht geparst werden. Buffer=" + buf);
            }

            // Expected layout: a PIN of 1–6 digits, then date d.M.yyyy and time H:m:s, one-digit
            // event type, one-digit FG parameter, three-digit server id, 1–2 digit reader number
            // and trailing free text, all separated by ", ".
            Regex parser6 = new Regex(@"^(?<TEPin>\d{1,6}),\s(?<TEventTime>\d{1,2}.\d{1,2}.\d{4},\s\d{1,2}:\d{1,2}:\d{1,2}),\s(?<TEventType>\d{1}),\s(?<TEParFG>\d{1}),\s(?<ServerID>\d{3}),\s(?<TEReaderNo>\d{1,2}),\s(?<TEExtended1>[\w|\s|\d]*)" );

            try
            {
                // A line that does not match yields empty groups, so int.Parse("") throws a
                // FormatException and ends in the catch below.
                System.Text.RegularExpressions.Match match = parser6.Match(buf);
                // TTS telegrams carry only a PIN, so the card code is the fixed text "PinCode" and
                // the PIN goes to TEPIN.
                TE.TECardCode = "PinCode";
                TE.TEPIN = match.Groups["TEPin"].ToString().Trim();
                int eventType = int.Parse(match.Groups["TEventType"].ToString().Trim());
                TE.TEventType = (int)this.getTEventType(eventType);
                string parFG = match.Groups["TEParFG"].ToString().Trim();
                // FG is kept only for raw codes 3 and 6, padded to two digits ("2" becomes "02");
                // for all other types it is empty.
                if (eventType == 3 || eventType == 6)
                {
                    TE.TEParFG = parFG.ToString().Trim().PadLeft(2, '0');
                }
                else
                {
                    TE.TEParFG = "";
                }
                TE.ReaderNo = int.Parse(match.Groups["TEReaderNo"].ToString().Trim());
                TE.Extended1 = match.Groups["TEExtended1"].ToString().Trim();
                // The single-letter format parts accept one or two digits, the same as the regular
                // expression allows.
                TE.TEventTime = DateTime.ParseExact(
                    match.Groups["TEventTime"].ToString().Trim(),
                    "d.M.yyyy, H:m:s",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal);
            }
            catch(Exception e)
            {
                // Attaches the raw telegram to the exception data; the rethrow keeps the original
                // stack trace.
                e.Data.Add("buf", buf);
                throw;
            }
        }

        /// <summary>
        /// The photo variants 3 and 6 map to plain Come and Go; 0, 7 and any other code become
        /// Other.
        /// </summary>
        private TEventTypes getTEventType(int ttsEventType)
        {
            switch (ttsEventType)
            {
                case 0://Fehler bei DATE oder TIME
                    return TEventTypes.Other;
                case 1://Kommen Abs
                    return TEventTypes.Come;
                case 2://Kommen Dienstl
                    return TEventTypes.ComeOfficially;
                case 3://Kommen Foto
                    return TEventTypes.Come;
                case 4://Gehen Abs
                    return TEventTypes.Go;
                case 5://Gehen Dienstl
                    return TEventTypes.GoOfficially;
                case 6://Gehen Foto
                    return TEventTypes.Go;
                case 8://Pausenbeginn
                    return TEventTypes.BreakBegin;
                case 9://Pausenende
                    return TEventTypes.BreakEnd;
                default:
                    return TEventTypes.Other;
            }
        }
    }
}
