/*
 * Translates between the service's data and the ITX terminal's fixed-width text telegrams. ParseTE
 * reads an incoming booking or status line into the inherited TE structure, and
 * TtsTeStructToItxTeDatagram writes a TEStruct back in the same column layout. BuildCard turns one
 * card DataRow into a single card record. BuildDeviceData assembles the base-data telegrams (-s,
 * -f, -w, -p, -t and the -i configuration line) from a DataSet, using GenAccessProfile and
 * GenTimeProfile for time windows and getTimeOut for one-character timeouts. In BuildDeviceData an
 * empty or unparsable firmware version passes every firmware check, so all version-dependent
 * settings are sent.
 */
using System;
using System.Data;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using TService;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using RENBETIX.TService.BusinessLayer.Service;


namespace RENBETIX.TService.TerminalLayer.Models.Time
{
    /// <summary>
    /// Relies on the base TSDatagrammer for TE, DeviceData, ErrorMessage and GetPresence; the
    /// members here format or parse strings and write log entries through DeviceData.SysEnv.
    /// </summary>
    public class ITXDatagrammer : TSDatagrammer
    {

        /// <summary>
        /// Collects the counts and flag bytes that BuildDeviceData gathers while building the other
        /// sections; they are only written into the -i line at the end, so every section must be
        /// generated before that line. The default Cardlen of 10 is replaced by the terminal row's
        /// CardCodeLen.
        /// </summary>
        private class I_Parameter
        {
            public int Cardlen = 10;
            public int InfoCount = 0;
            public int FgCount = 0;
            public int HolidayCount = 0;
            public int ProfileCount = 0;
            public byte DoorOpenFlags = 0;
            public byte ParityFlags = 0;
            public byte ExtendedFlags = 0;
        }

        /// <summary>
        /// Bit values added into I_Parameter.DoorOpenFlags; ComeGoKeyDefault (16) is added when K
        /// or G time zones are sent, the other bits come from the terminal's DoorOpenMode.
        /// </summary>
        [Flags]
        private enum ITXDoorFlags
        {
            WithComeKey = 1,
            WithGoKey = 2,
            With2Reader = 4,
            WithoutKeyDisabled = 8,
            ComeGoKeyDefault = 16
        }

        /// <summary>
        /// Bit values added into I_Parameter.ParityFlags from the error, balance display, PIN mode,
        /// PIN length and dialog text settings of the terminal row.
        /// </summary>
        [Flags]
        private enum ITXParityFlags
        {
            WarningOnSequenceError = 1,
            ShowSaldoWhenComing = 2,
            PinDigit4 = 4,
            PinDigitCRC = 8,
            PinOnlyWithKey = 16,
            WithAlternativeText = 32
        }

        /// <summary>
        /// Each member is the character '0' plus the number of seconds in its name, so ':' (ASCII
        /// 58) is 10 s and 'N' (78) is 30 s; getTimeOut picks one of these for values it cannot
        /// send as a single digit.
        /// </summary>
        private enum ITXTimeOuts
        {
            Default5sec = (int)'5',
            TimeOut10sec = (int)':',
            TimeOut11sec = (int)';',
            TimeOut12sec = (int)'<',
            TimeOut13sec = (int)'=',
            TimeOut14sec = (int)'>',
            TimeOut15sec = (int)'?',
            TimeOut16sec = (int)'@',
            TimeOut17sec = (int)'A',
            TimeOut18sec = (int)'B',
            TimeOut19sec = (int)'C',
            TimeOut20sec = (int)'D',
            TimeOut25sec = (int)'I',
            TimeOut30sec = (int)'N'
        }

        /// <summary>
        /// Bit values added into I_Parameter.ExtendedFlags from the summer time, key assignment and
        /// event log settings of the terminal row.
        /// </summary>
        [Flags]
        private enum ITXExtendedFlags
        {
            ChangeComeKeyGoKey = 1,
            FgOnly1Digit = 2,
            NoSummerTimeChange = 4,
            ExtendedAccess = 8,
            LogAllCards = 16,
        }

        ///<summary>
        /// Konstruktor
        ///</summary>
        public ITXDatagrammer() : base()
        {
            // The protocol name stored here is passed as the last argument of every log call in
            // this class.
            _DeviceProtocol = TSTerminalProtocols.ITX.ToString();
        }



        ///<summary>
        /// Konstruktor
        ///</summary>
        /// <param name="devData">Terminaldaten</param>
        public ITXDatagrammer(TSDeviceData devData) : this()
        {
            // DeviceData supplies SysEnv for logging, the DeviceID and the InfoSelectList table
            // read by BuildCard; GenAccessProfile and the key part of BuildCard use it without a
            // null check, so it must be set before they run.
            DeviceData = devData;
        }

        /// <summary>
        /// Parst ein TE-Telegramm
        /// </summary>
        /// <param name="strTETelegram">TE-Telegramm</param>
        protected override void ParseTE(string strTETelegram)
        {
            // TE is reset first, then the line is handled as either a terminal status line,
            // recognised by a marker found anywhere in the text, or a booking line with fixed
            // columns. All parse failures reach the caller as exceptions.
            TEClear();

            // A null or empty telegram is rejected before any parsing; TE has already been cleared
            // at this point.
            if (string.IsNullOrEmpty(strTETelegram))
                throw new Exception("TE-Telegramm ist leer. Telegramm kann nicht geparst werden. Buffer=" + strTETelegram);

            // Markers are compared case-insensitively in array order and the first hit decides;
            // 'Term boot' and 'Term reset' both fall into the 'Term' branch below.
            string[] sRTFaultInfo = { "Term boot", "keine Antwort", "TIMI", "CRC:", "RTC",  "Term reset", "RAM Init", "Test Komm", "F:" };

            for (int i = 0; i < sRTFaultInfo.Length; i++)
            {
                // <Befehl _String><Anzeige _RealTimeFaultInfo_> <CR_LF>. 
                if (strTETelegram.IndexOf(sRTFaultInfo[i], StringComparison.OrdinalIgnoreCase) != -1)
                {

                    // Every status line starts with a cleared card code; 'keine Antwort', 'TIMI'
                    // and 'CRC:' only return with that cleared TE, while the other markers also
                    // read card code and time below.
                    TE.TECardCode = "";

                    if ((sRTFaultInfo[i].IndexOf("Term", StringComparison.OrdinalIgnoreCase) != -1) ||
                        (sRTFaultInfo[i].IndexOf("RAM", StringComparison.OrdinalIgnoreCase) != -1) ||
                        (sRTFaultInfo[i].IndexOf("Test", StringComparison.OrdinalIgnoreCase) != -1) ||
                        (sRTFaultInfo[i].IndexOf("RTC", StringComparison.OrdinalIgnoreCase) != -1) ||               // liefert RTC-Time
                        (sRTFaultInfo[i].IndexOf("F:", StringComparison.OrdinalIgnoreCase) != -1)
                        )
                    {
                        // Status lines carry the booking layout's first two columns, so the first
                        // 22 characters are taken as card code and the following digits as event
                        // time. If the pattern does not match, the time group is empty and
                        // ParseExact on it throws a FormatException.
                        Regex regEx = new Regex(@"^(?<TECardCode>.{22})(?<TEventTime>\d{12}|\d{4}-\d{2}-\d{2}[T|t]\d{2}:\d{2}:\d{2})");
                        Match m = regEx.Match(strTETelegram);
                        TE.TECardCode = m.Groups["TECardCode"].ToString().Trim();
                        string st = m.Groups["TEventTime"].ToString();
                        //Die Telegramme haben zwei verschiedene Format:
                        //Datum und Zeit: 1601112030 bzw. 2016-01-11T20:30:00
                        if (st.Contains("-"))
                        {

                            TE.TEventTime = DateTime.ParseExact(st, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                        }
                        else
                        {
                            // The compact 12-digit form has minute resolution, so the seconds of
                            // TEventTime are zero here.
                            TE.TEventTime = DateTime.ParseExact(st, "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                        }
                    }
                    // RTC lines are parsed first so TE holds the reported time, and are then
                    // reported to the caller as an exception; every other marker returns normally.
                    if (sRTFaultInfo[i].IndexOf("RTC", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        throw new Exception("Fehler in TE-Telegramm. Terminalfehler. Buffer=" + strTETelegram);
                    }

                    return;
                }
            }

            // !!! "?" ist durch den ITX als Minuszeichen deklariert da 0xFF/255/- in TimeServe ist !!!
            Regex regExp = new Regex(@"^(?<TECardCode>[\s|0-9|a-f|A-F]{22})(?<TEventTime>\d{12}|\d{4}-\d{2}-\d{2}[T|t]\d{2}:\d{2}:\d{2})(?<TEventType>[\w|\s]{1})(?<TEParX>[\w|\s|,|.|-]{9})(?<TEParFG>[\w|\s]{2})(?<TEReader>[\w|\s]{0,1})");

            // The booking pattern is anchored at the start: a 22-char card code of blanks or hex
            // digits, the time in either form, one event-type char, 9 chars of extended data, a
            // 2-char FG and an optional reader char. Text after these columns is ignored.
            try
            {
                Match match = regExp.Match(strTETelegram);
                TE.TECardCode = match.Groups["TECardCode"].ToString().Trim();
                // A non-matching telegram leaves all groups empty, so an empty card code is what
                // shows the pattern failed; it is turned into an exception here.
                if (TE.TECardCode.Equals(""))
                    throw new Exception("leerer CardCode nach Parsen");
                int oTEtype = (Convert.ToChar(match.Groups["TEventType"].ToString()));
                TE.TEventType = (int)getTEventType(oTEtype);
                // Any type carrying the ESign bit gets the ESign subtype; all other types are time
                // transactions.
                if ((TE.TEventType & (int)TEventTypes.ESign) > 0)
                    TE.TESubType = (int)TESubTypes.ESignESign;
                else
                    TE.TESubType = (int)TESubTypes.TimeTransaction;

                // getTEventType maps 'A' to 'D' to the same types as '1', '2', '4' and '8'; for
                // these four the card-code text is also stored as TEPIN, for all others TEPIN is
                // emptied.
                if ((oTEtype == 'A') || (oTEtype == 'B') || (oTEtype == 'C') || (oTEtype == 'D'))
                    TE.TEPIN = TE.TECardCode;
                else
                    TE.TEPIN = "";

                string std = match.Groups["TEventTime"].ToString();
                if (std.Contains("-"))
                    TE.TEventTime = DateTime.ParseExact(std, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                else
                    TE.TEventTime = DateTime.ParseExact(std, "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                // Trimming drops the blank padding of the fixed 9-char field, so an all-blank
                // field becomes an empty string.
                TE.Extended1 = match.Groups["TEParX"].ToString().Trim();            // durch Komma getrennt
                TE.TEParFG = match.Groups["TEParFG"].ToString().Trim();

                // The door is fixed to 1; the optional last column only tells reader 1 (absent or
                // blank) from reader 2 (any other char).
                TE.DoorNo = 1;
                string oTReader = match.Groups["TEReader"].ToString().Trim();
                if (oTReader.Equals(""))
                    TE.ReaderNo = 1;
                else
                    TE.ReaderNo = 2;
            }
            catch (Exception ex)
            {
                // The raw line is attached to the exception's Data under 'buf', and the bare throw
                // keeps the original exception and its stack trace.
                ex.Data.Add("buf", strTETelegram);
                throw;
            }
        }

        /// <summary>
        /// Returns one card record and, through id, the identifier it starts with: the upper-cased
        /// PIN for CardWithPin, otherwise the upper-cased card code. Fields follow in fixed order:
        /// id padded to 22, four blanks, 12-char account time, one validation char, 35 key chars,
        /// one official-key char, one permission char, four access chars and the event log mode,
        /// normally 81 characters.
        /// </summary>
        public override string BuildCard(DataRow card, string firmwareVersion, Teletype teletype, out string id)
        {
            string cData = string.Empty;
            id = string.Empty;
            string pin = string.Empty;

            // A DBNull PIN leaves the empty string, which with CardWithPin makes the whole record
            // empty.
            if (!card.IsNull("PIN"))
            {
                pin = card["PIN"].ToString().Trim().ToUpper();
            }

            switch (teletype)
            {
                case Teletype.CardWithPin:
                    {
                        id = pin.Trim();
                        break;
                    }
                case Teletype.CardWithCardcode:
                // Every teletype other than CardWithPin uses the CardCode column, read without a
                // null check.
                default:
                    {
                        id = card["CardCode"].ToString().Trim().ToUpper();
                        break;
                    }
            }

            // Without an identifier no record is built: the method returns an empty string and id
            // stays blank, so a caller can test either.
            if (string.IsNullOrWhiteSpace(id))
                return cData;

            cData += id.PadRight(22);

            cData += string.Empty.PadRight(4);
            // Only a value whose runtime type is DateTime is written, as yyyyMMddHHmm; DBNull or
            // any other type gives twelve '0' characters.
            if (!card.IsNull("AccountTime") && card["AccountTime"].GetType().Name == "DateTime")
                cData += ((DateTime)card["AccountTime"]).ToString("yyyyMMddHHmm");
            else
                cData += new string('0', 12);


            int blocked = 0;
            // Only the exact value 1 counts as blocked; any other number behaves as not blocked in
            // every check below.
            if (!card.IsNull("Blocked") && Convert.ToInt32(card["Blocked"]) == 1)
            {
                blocked = Convert.ToInt32(card["Blocked"]);
            }

            // MTA ID 7: übernimmt letzten Zeitvalidierungszustand / dummy wert
            string validationState = "0";

            //ab Firmware 2.6 wird der Zeitvalidierungszustand aus der Präsenzliste geholt
            if (!string.IsNullOrEmpty(firmwareVersion) && TSTerminal.ConvertFirmwareVersion(firmwareVersion) >= new Version(2, 6))
            {
                // From firmware 2.6 the default becomes a blank instead of '0'; an empty firmware
                // string keeps '0'. The presence checks below may still replace it.
                validationState = " ";
            }

            // Blocking wins: 'x' stays because the presence checks are skipped, the
            // ValidityInLastSetting step only touches a blank value and the device list step
            // requires an unblocked card.
            if (blocked == 1)
            {
                //Sperre überschreibt den Zeitvalidierungszustand
                validationState = "x";
            }
            else
            {
                // GetPresence comes from the base class. Both bit groups are tested in turn, so
                // when allowed and not-allowed bits are both present the second assignment leaves
                // '2'.
                int aPresence = GetPresence(card);

                //Zulässig
                if ((aPresence & ((int)TSPresences.WorkTimeAllowed | (int)TSPresences.OvertimeAllowed | (int)TSPresences.BreakTimeAllowed)) > 0)
                {
                    validationState = "1";
                }
                //Nicht zulässig
                if ((aPresence & ((int)TSPresences.WorkTimeNotAllowed | (int)TSPresences.OvertimeNotAllowed | (int)TSPresences.BreakTimeNotAllowed)) > 0)
                {
                    validationState = "2";
                }
            }

            //Zeitvalidierungszustand soll nie 0 sein, da nach Firmwareupdate für den Bereich ausgefiltert wird!
            // s. xdd-313629 Zulässige Buchungen werden nicht erkannt # Kommentare
            if (string.IsNullOrWhiteSpace(validationState) &&
                !card.IsNull("ValidityInLastSetting") && Convert.ToInt32(card["ValidityInLastSetting"]) == 0)
            {
                // Reached only while the value is still blank, i.e. firmware 2.6 or newer with no
                // presence bits, and ValidityInLastSetting is 0: it becomes '0' again, and a blank
                // once more from firmware 4.1.
                validationState = "0";

                if (!string.IsNullOrEmpty(firmwareVersion) && TSTerminal.ConvertFirmwareVersion(firmwareVersion) >= new Version(4, 1))
                {
                    validationState = " ";
                }
            }

            //Ausnahme: Unbestimmt = zulässig für ausgewählte Terminals
            //xdd-443271 Zulässigkeit 'unbestimmt' für ausgewählte Terminals unterstützen
            //Ausnahme soll nur dann greifen, wenn die Karte nicht blockiert ist => Validityzustand wird von Sperre überschrieben und bleibt 'x'.
            if (blocked != 1 && DeviceData != null && !string.IsNullOrWhiteSpace(DeviceData.SysEnv.ITXDisableSendPresenceState))
            {
                // The setting is a list split on ';' or ','; an entry '0' applies to every
                // terminal, otherwise only an entry equal to this DeviceID does. Example: '3; 7'
                // on DeviceID 7 sends a blank, overriding '0', '1' or '2'.
                var deviceIds = DeviceData.SysEnv.ITXDisableSendPresenceState.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var id2 in deviceIds)
                {
                    if (id2.Trim().Equals("0") || id2.Trim().Equals(DeviceData.DeviceID.ToString()))
                    {
                        validationState = " ";
                        break;
                    }
                }
            }
            cData += validationState;

            // 35 Stempelkeyschlüssel
            string keys = new string('*', 35);

            // Projektkeys aus Infotabelle generieren (jeweils 7 Dig, linksbündig, rest mit Leerzeichen aufgefüllt)
            // Keys ungültig, wenn Karte gesperrt oder kein aktuelles Recht -> Param: PermKeyInfo "nein"=0, "ja"=1
            if (!card.IsNull("PermKeyInfo")                                 // permission
                && blocked != 1
                && card["CardCode"].ToString().Contains("?") == false
                && card["PermKeyInfo"].ToString() == "1")
            {
                // Keys stay as 35 '*' unless PermKeyInfo is '1', the card is not blocked and its
                // card code has no '?'. Otherwise each of up to five info rows takes one 7-char
                // slot from Account1 to Account5. Example: three info rows give 3 x 7 chars plus
                // 14 blanks.
                DataTable infoSelectList = DeviceData.DeviceDataSet.Tables["InfoSelectList"];
                keys = string.Empty;
                for (int i = 0; i < infoSelectList.Rows.Count && i < 5; i++)                // max 5 Infokeys
                {
                    string strInfoKey = string.Empty;
                    string strAccount = "Account" + (i + 1).ToString();
                    if (!card.IsNull(strAccount))
                    {
                        string t = Convert.ToString(card[strAccount]).Trim();
                        if (!String.IsNullOrEmpty(t))
                        {
                            strInfoKey = card[strAccount].ToString().Trim();
                        }
                    }
                    // PadRight followed by Substring keeps exactly 7 chars: 'A12' becomes 'A12'
                    // with four blanks, a 9-char value loses its last two.
                    keys += strInfoKey.PadRight(7).Substring(0, 7);
                }
                // Unused slots are filled with blanks; with five or more info rows this adds
                // nothing, so the field is 35 chars for any row count.
                keys += new string(' ', (5 - Math.Min(infoSelectList.Rows.Count, 5)) * 7);
            }
            cData += keys;

            // 1 offizield key true/false
            string ok = "x";
            // '0' marks the official key as permitted, 'x' as not permitted, also when the column
            // is DBNull.
            if (!card.IsNull("PermKeyOfficial") && card["PermKeyOfficial"].ToString() == "1")
            {
                ok = "0";
            }
            cData += ok;

            // 1
            int o = 0;
            // Sonderkeys (0)
            if (!card.IsNull("PermKeySel") && card["PermKeySel"].ToString() == "1")
                o += 1;

            // Projektkeys (1)
            if (!card.IsNull("PermProject"))
            {
                // PermProject is shifted above bit 0, so PermKeySel 1 with PermProject 1 gives 3,
                // sent as '0'+3 = '3'; sums above 9 continue past the digits, e.g. 10 gives ':'.
                int t = Convert.ToInt32(card["PermProject"]);
                if (t != 0)
                    o += t << 1;
            }
            cData += System.Convert.ToChar(o + 48).ToString();


            // 4  AccessProfile  Zutrittsprüfung 1..5
            // 0: F2 Zutritt nein
            // 1: F2 Zutritt ja
            // 2-5: direktes Zutrittsprofil
            if (blocked == 1)
            {
                // A blocked card always gets 'nein', whatever AccessProfile holds.
                cData += "nein";
            }
            else
            {
                string r = string.Empty;
                if (!card.IsNull("AccessProfile"))
                {
                    r = card["AccessProfile"].ToString().Trim();
                }

                // AccessProfile '0' or missing means no access and '1' the 'y' marker padded to
                // four chars; any other value takes the profile number from Profile1 instead.
                if (r == "0" || r.Equals(""))
                {
                    cData += "nein";
                }
                else if (r == "1")
                {
                    cData += "y   ";
                }
                else
                {
                    // Im ITX sind die Zutrittsprofile nur von 1-8 nummeriert
                    string strProfileAdd = card["Profile1"].ToString().Trim();
                    if (strProfileAdd.Equals(""))
                    {
                        cData += "nein";
                    }
                    else
                    {
                        // Profile1 is left-padded to two digits and followed by two blanks, e.g.
                        // '3' becomes '03' plus two blanks; a DBNull Profile1 reads as empty and
                        // gives 'nein'.
                        cData += strProfileAdd.PadLeft(2, '0') + "  ";
                    }
                }
            }

            //Parameter an den Bereich übergeben, ob Buchungsprotokoll geschrieben werden soll
            int evLogMode = 0;
            // A missing EventLogMode sends 0; the value is written as its decimal digits, one char
            // for 0 to 9.
            if (!card.IsNull("EventLogMode"))
                evLogMode = Convert.ToInt32(card["EventLogMode"]);
            cData += Convert.ToString(evLogMode).Trim().PadLeft(1, '0');
            return cData;
        }


        /// <summary>
        /// Rufen das parameter des Empfangsblock (bzw Terminals); Erzeugen di teilnehmercode;
        /// Den Empfangsblock bauen.
        /// </summary>
        /// <param name="ds">da parameter des Empfangsblock spechert</param>
        /// <param name="firmwareVersion">Die Version des Terminals</param>
        public override ArrayList BuildDeviceData(DataSet ds, string firmwareVersion)
        {
            // The list is returned in sending order. Index 0 starts as the 'Datenfehler'
            // placeholder and is replaced by the -i line only after all other sections are built.
            // An exception stops the build, leaves the placeholder and the sections built so far
            // in the list, and sets ErrorMessage instead of throwing. ErrorMessage is cleared
            // first because the PinMode checks may set it without stopping the build.
            ErrorMessage = "";
            ArrayList strTeleList = new ArrayList();

            strTeleList.Add("Datenfehler");
            I_Parameter iP = new I_Parameter();
            string strItxTelegram = "";

            int iOItxFWVersionMinor = 0; // z.b. 4
            int iOItxFWVersionBuild = 0; // z.b. xxx.5.xxx
            if (!string.IsNullOrEmpty(firmwareVersion))
            {
                try
                {
                    // The version is split on dots, index 1 read as minor and index 3 as build:
                    // 'x.4.y.3' gives minor 4, build 3. Fewer than four parts or a non-number part
                    // throws into the catch.
                    string[] firmwareVersioItems = firmwareVersion.Split('.');
                    iOItxFWVersionMinor = Convert.ToInt32(firmwareVersioItems[1]);
                    iOItxFWVersionBuild = Convert.ToInt32(firmwareVersioItems[3]);
                }
                catch (Exception ex)
                {
                    // Version hat falsches Format (also ungültig).
                    try
                    {
                        // Log schreiben. Version wird verworfen
                        DeviceData?.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Format der Firmware-Version ungültig. FirmwareVersion=" + firmwareVersion + "; " + ex.ToString()
                            , DeviceData.DeviceID,
                            _DeviceProtocol.ToString());
                    }
                    catch
                    {
                    }
                    // With the version discarded, every firmware check below passes through its
                    // IsNullOrEmpty branch, so a malformed string enables all version-dependent
                    // settings; a minor parsed before the failure stays set.
                    firmwareVersion = null;
                }
            }

            #region Telegramm generieren

            try
            {
                // Rows[0] of Terminals holds the terminal settings; each table named here must
                // exist in the DataSet, otherwise the first access to it throws and the catch
                // records the error.
                DataRow terminalRow = ds.Tables["Terminals"].Rows[0];

                DataTable oTeiInfo = ds.Tables["InfoSelectList"];
                DataTable oTeiFg = ds.Tables["FGSelectList"];
                DataTable oTeiAccessProfiles = ds.Tables["AccessProfiles"];
                DataTable oTkTimeZones = ds.Tables["KTimeZones"];
                DataTable oTgTimeZones = ds.Tables["GTimeZones"];
                DataTable oTeiHolidays = ds.Tables["Holidays"];
                DataTable oTeiDoorsReaders = ds.Tables["DoorsReaders"];

                //-s Informationstexte
                strItxTelegram = "-s\r\n";

                // Each info text becomes one line of exactly 8 chars, cut or blank-padded, and is
                // counted for the -i line.
                foreach (DataRow oRowInfo in oTeiInfo.Rows)
                {

                    string strInfo = Convert.ToString(oRowInfo["EntryText"]).Trim();
                    if (strInfo.Length > 8)
                    {
                        strInfo = strInfo.Substring(0, 8);
                    }

                    strItxTelegram += strInfo.PadRight(8, ' ') + "\r\n";
                    iP.InfoCount++;
                }

                if (oTeiInfo.Rows.Count == 0)               // maintenance (wird dann sonst nicht gezählt...)
                    iP.InfoCount = 0;

                // Unlike the later sections, -s is added even without rows, then holding only its
                // header.
                strTeleList.Add(strItxTelegram);

                //-f Sonderfunktionstexte
                strItxTelegram = "-f\r\n";

                // Each FG entry gets a two-char code from EntryKey, or from its running row number
                // when the key is DBNull or blank: the third row without key gives '03'.
                foreach (DataRow oRowFg in oTeiFg.Rows)
                {
                    iP.FgCount++;
                    string strFg = "";
                    if (!oRowFg.IsNull("EntryKey"))
                    {
                        string t = Convert.ToString(oRowFg["EntryKey"]).Trim();
                        if (!t.Equals(""))
                        {
                            strFg = t;
                        }
                        else
                        {
                            strFg = iP.FgCount.ToString().Trim();
                        }
                    }
                    else
                    {
                        strFg = iP.FgCount.ToString().Trim();
                    }
                    // Padding happens before cutting, so '5' becomes '05' and '123' becomes '12'.
                    strFg = strFg.PadLeft(2, '0');
                    if (strFg.Length > 2)
                    {
                        strFg = strFg.Substring(0, 2);
                    }

                    strFg += " ";

                    // Code, a blank and the text are cut to 16 chars and blank-padded: key '5'
                    // with text 'Dienst' gives '05 Dienst' plus seven blanks.
                    strFg += Convert.ToString(oRowFg["EntryText"]).TrimEnd();

                    if (strFg.Length > 16)
                    {
                        strFg = strFg.Substring(0, 16);
                    }

                    strItxTelegram += strFg.PadRight(16, ' ') + "\r\n";
                }


                // The -f section is only added when there are FG rows; FgCount is still written
                // into the -i line, as '00' in that case.
                if (oTeiFg.Rows.Count != 0)               // maintenance
                    strTeleList.Add(strItxTelegram);

                //--- Überschneidender Gutsatz - sendet die ZutrittsProfile und Zeitprofile (durch Komma getrennt)
                // -w Zugriffsberechtigungen und Uhren
                strItxTelegram = "-w\r\n";

                // Access profile lines come first in the -w section; GenAccessProfile returns an
                // empty string for rows it cannot use, and those are neither appended nor counted
                // in ProfileCount.
                foreach (DataRow oAccessProfileRow in oTeiAccessProfiles.Rows)
                {
                    string strProfile = GenAccessProfile(oAccessProfileRow, strTeleList);       // wegen Errorlog rein envention
                    if (!string.IsNullOrEmpty(strProfile))
                    {
                        strItxTelegram += strProfile;
                        iP.ProfileCount++;
                    }
                }

                //-p Pausenklingelprofile bzw. Zeitprofile
                if ((oTkTimeZones.Rows.Count > 0) || (oTgTimeZones.Rows.Count > 0))
                {

                    // When either K or G zones exist, both lines are written, K first and a
                    // missing table as nine zero windows, so two profiles follow the access
                    // profiles in a fixed order.
                    if (oTkTimeZones.Rows.Count > 0)
                    {
                        strItxTelegram += GenTimeProfile(oTkTimeZones);
                    }
                    else
                    {
                        strItxTelegram += GenTimeProfile(null);
                    }
                    iP.ProfileCount++;

                    if (oTgTimeZones.Rows.Count > 0)
                    {
                        strItxTelegram += GenTimeProfile(oTgTimeZones);
                    }
                    else
                    {
                        strItxTelegram += GenTimeProfile(null);
                    }
                    iP.ProfileCount++;

                    // Adds ComeGoKeyDefault (16) to the door flags whenever these two time profile
                    // lines are sent.
                    iP.DoorOpenFlags += 16;
                }
                // The header '-w' with CR LF is 4 chars, so the section is only added when at
                // least one profile line was appended.
                if (strItxTelegram.Length > 4)      // Zugriffsberechtigungen und Uhren und Pausenklingelprofile
                {
                    strTeleList.Add(strItxTelegram);
                }

                //PTimezones zuerst aufbereiten, damit wir genaue Anzahl der Pausenklingelprofile haben
                DataTable oTeiPTimes = ds.Tables["PTimeZones"];
                // Accepts hour 00 to 23 and minute 00 to 59 with optional seconds and optional
                // colons; '?' is also accepted in the hour positions.
                string timeRegEx = @"^((?<Std>([0-1\?]{1}[0-9\?]{1})|([2\?]{1}[0-3\?]{1}))[:]?(?<Min>([0-5]{1}\d{1}))([:]?[0-5]{1}\d{1})?)$";

                // Ring durations in seconds: values above 30 are cut to 30, and a missing or
                // unparsable duration uses 5.
                int secondsMax = 30;
                int secondsDefault = 5;

                //-p Angaben Pausenklingelprofile
                strItxTelegram = "-p\r\n";

                // Each usable row adds one line of HHMM, two digits of seconds and four hex digits
                // of day bits. Rows with an empty or invalid start time are skipped; other
                // failures are logged and the loop goes on with the next row.
                foreach (DataRow row in oTeiPTimes.Rows)
                {
                    try
                    {
                        string timeFrom = Convert.ToString(row["Timefrom"]).Trim();
                        string timeTo = Convert.ToString(row["Timeto"]).Trim();
                        // DayList is converted before the empty check, so a DBNull there throws
                        // and is logged through the catch even for a row without a start time.
                        int DayList = Convert.ToInt32(row["DayList"]);

                        if (string.IsNullOrWhiteSpace(timeFrom))
                            continue;

                        // Digits without colons get them inserted at positions 2 and 5: '0730'
                        // becomes '07:30', '073015' becomes '07:30:15'.
                        if (timeFrom.IndexOf(":") < 0)
                        {
                            if (timeFrom.Length > 2)
                                timeFrom = timeFrom.Insert(2, ":");
                            if (timeFrom.Length > 5)
                                timeFrom = timeFrom.Insert(5, ":");
                        }

                        TimeSpan dur;

                        Match match = Regex.Match(timeFrom, timeRegEx);
                        if (match.Success)
                        {
                            // Only hour and minute are sent, so seconds in the start time are
                            // dropped: '07:30:15' writes '0730'.
                            strItxTelegram += match.Groups["Std"]?.ToString();
                            strItxTelegram += match.Groups["Min"]?.ToString();
                        }
                        else
                        {
                            if (DeviceData != null)
                            {
                                // log schreiben. Wert wird verworfen
                                DeviceData?.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Ungültige Eingabezeichenfolge TimeFrom."
                                    , DeviceData.DeviceID,
                                    _DeviceProtocol.ToString());
                            }
                            continue;
                        }

                        // Timeto is read as a duration, not as an end time: '00:00:12' gives 12
                        // seconds, while '00:10' parses as ten minutes and is cut to 30 seconds
                        // below.
                        if (!string.IsNullOrWhiteSpace(timeTo))
                        {
                            if (timeTo.IndexOf(":") < 0)
                            {
                                if (timeTo.Length > 2)
                                    timeTo = timeTo.Insert(2, ":");
                                if (timeTo.Length > 5)
                                    timeTo = timeTo.Insert(5, ":");
                            }
                            if (!TimeSpan.TryParse(timeTo, CultureInfo.InvariantCulture, out dur))
                                dur = new TimeSpan(0, 0, secondsDefault);
                        }
                        else
                            dur = new TimeSpan(0, 0, secondsDefault);

                        if (dur.TotalSeconds > secondsMax)
                            dur = new TimeSpan(0, 0, secondsMax);

                        // Convert.ToInt64 rounds TotalSeconds, and D2 writes at least two digits:
                        // 12 s gives '12', 5 s gives '05'.
                        strItxTelegram += string.Format("{0:D2}", Convert.ToInt64(dur.TotalSeconds));

                        TSDayTypes erlaubteDays = TSDayTypes.Sunday | TSDayTypes.Monday | TSDayTypes.Tuesday | TSDayTypes.Wednesday | TSDayTypes.Thursday | TSDayTypes.Friday | TSDayTypes.Saturday | TSDayTypes.Holiday1 | TSDayTypes.Holiday2;
                        // Bits outside the seven weekdays and two holiday types are removed before
                        // the mask is written as four upper-case hex digits; a masked value of 62
                        // becomes '003E'.
                        int checkedDays = (DayList & (int)erlaubteDays);
                        strItxTelegram += string.Format("{0:X4}", checkedDays);

                        strItxTelegram += "\r\n";
                    }
                    catch (Exception ex1)
                    {
                        try
                        {
                            if (DeviceData != null)
                            {
                                // items in log schreiben. Wert wird verworfen
                                DeviceData?.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Erzeuge Pausenklingel-Telegramm; " + ex1.ToString()
                                    , DeviceData.DeviceID,
                                    _DeviceProtocol.ToString());
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // The -p section is added whenever the table has rows, even if every row was
                // skipped and only the header remains.
                if (oTeiPTimes.Rows.Count != 0)               // maintenance
                    strTeleList.Add(strItxTelegram);

                //-t Feiertagsliste
                strItxTelegram = "-t\r\n";

                foreach (DataRow oRowHolidays in oTeiHolidays.Rows)
                {
                    // Each holiday is written as its yyMMdd date followed by '1', one line per
                    // row, and counted for the -i line.
                    DateTime dt = Convert.ToDateTime(oRowHolidays["HoliDayDate"]);
                    strItxTelegram += dt.ToString("yyMMdd") + "1\r\n";      // Feiertage - einzige und einzigschichtig
                    iP.HolidayCount++;
                }

                if (oTeiHolidays.Rows.Count != 0)               // maintenance
                    strTeleList.Add(strItxTelegram);

                // Konfigurationsdaten
                iP.Cardlen = (int)terminalRow["CardCodeLen"];

                // Come/go or go keys imply reader 1, so WithIDCardReader1 is set for them before
                // the reader check; the key flags and NoKeyForDoorOpen are only mapped when reader
                // 1 is set.
                if (!terminalRow.IsNull("DoorOpenMode"))
                {
                    TSDoorOpenModes doorOpenMode = (TSDoorOpenModes)Convert.ToInt32(terminalRow["DoorOpenMode"]);
                    if (((int)doorOpenMode & (int)TSDoorOpenModes.WithComeGoKeys) > 0 || ((int)doorOpenMode & (int)TSDoorOpenModes.WithGoKey) > 0)
                    {
                        doorOpenMode |= TSDoorOpenModes.WithIDCardReader1;
                    }
                    if (((int)doorOpenMode & (int)TSDoorOpenModes.WithIDCardReader1) > 0)
                    {
                        // Kommt-Taste
                        if (((int)doorOpenMode & (int)TSDoorOpenModes.WithComeGoKeys) > 0)
                        {
                            iP.DoorOpenFlags += (int)ITXDoorFlags.WithComeKey;
                        }


                        // Geh-Taste
                        if (((int)doorOpenMode & (int)TSDoorOpenModes.WithGoKey) > 0)
                        {
                            iP.DoorOpenFlags += (int)ITXDoorFlags.WithGoKey;
                        }

                        // Keine Taste gedrückt => türöffner wird nicht geschaltet
                        if (((int)doorOpenMode & (int)TSDoorOpenModes.NoKeyForDoorOpen) > 0)
                        {
                            iP.DoorOpenFlags += (int)ITXDoorFlags.WithoutKeyDisabled;
                        }
                    }
                }

                // Only the buzzer bit of HandlingErrorMode is mapped; other bits are ignored.
                if (!terminalRow.IsNull("HandlingErrorMode"))
                {
                    TSHandlingErrorModes handlingErrorMode = (TSHandlingErrorModes)Convert.ToInt32(terminalRow["HandlingErrorMode"]);
                    if (((int)handlingErrorMode & (int)TSHandlingErrorModes.SoundingBuzzAsErrorHint) > 0)
                    {
                        iP.ParityFlags += (int)ITXParityFlags.WarningOnSequenceError;
                    }
                }

                // Only the ShowBalance bit of InfoDisplayMode is mapped, to ShowSaldoWhenComing.
                if (!terminalRow.IsNull("InfoDisplayMode"))
                {
                    TSInfoDisplayModes infoDisplayMode = (TSInfoDisplayModes)Convert.ToInt32(terminalRow["InfoDisplayMode"]);
                    if (((int)infoDisplayMode & (int)TSInfoDisplayModes.ShowBalance) > 0)
                    {
                        iP.ParityFlags += (int)ITXParityFlags.ShowSaldoWhenComing;
                    }
                }

                // X1 collects the three PIN length bits as 1, 2 and 4, X2 the two pincode bits as
                // 1 and 2. Only X1 = 4 is accepted; X2 0, 1 or 2 then adds PinDigit4, PinDigitCRC
                // or both. Example: FourCRCForPin with UseTwoPincodeMSB gives X1 4, X2 2 and adds
                // 12. Other combinations set ErrorMessage but the build continues.
                if (!terminalRow.IsNull("PinMode"))
                {
                    TSPINModes pinMode = (TSPINModes)Convert.ToInt32(terminalRow["PinMode"]);
                    string iOPParam = "";

                    // Stellt PIN an/aus? Logik bei ITX: Pin - ja/nein + Mode Pin + Mode CRC
                    int X1 = 0;
                    if (((int)pinMode & (int)TSPINModes.TwoPinChipsAsPin) > 0) X1 += 1;
                    if (((int)pinMode & (int)TSPINModes.SixCRCForPin) > 0) X1 += 2;
                    if (((int)pinMode & (int)TSPINModes.FourCRCForPin) > 0) X1 += 4;
                    int X2 = 0;
                    if (((int)pinMode & (int)TSPINModes.UseTwoPincodeLSB) > 0) X2 += 1;
                    if (((int)pinMode & (int)TSPINModes.UseTwoPincodeMSB) > 0) X2 += 2;
                    if (X1 != 0)
                    {
                        if (X1 == 4)
                        {
                            if (X2 == 0)
                                iP.ParityFlags += (int)ITXParityFlags.PinDigit4;
                            else if (X2 == 1)
                                iP.ParityFlags += (int)ITXParityFlags.PinDigitCRC;
                            else if (X2 == 2)
                                iP.ParityFlags += ((int)ITXParityFlags.PinDigit4 + (int)ITXParityFlags.PinDigitCRC);
                            else
                                ErrorMessage = "PinMode ungültig: ungültige CRC-Länge. Zulässige Werte:0,1,2";

                        }
                        else
                            ErrorMessage = "PinMode ungültig: ungültige PIN-Länge. Zulässige Werte:0,4";
                    }

                    // PinOnlyWithKey is added when PinMode contains the Disabled or the
                    // UseAlwaysCRC bit.
                    if (iOPParam.Equals("") && ((int)pinMode & (int)(TSPINModes.Disabled | TSPINModes.UseAlwaysCRC)) > 0)
                    {
                        iP.ParityFlags += (int)ITXParityFlags.PinOnlyWithKey;
                    }
                }

                // PinLen 4, 5 or 6 adds the same bits as the X2 mapping above, but only from
                // firmware 4.1 or without a version; other lengths add nothing.
                if (!terminalRow.IsNull("PinLen"))
                {
                    // M2261 ITX Fw 4.1
                    if ((iOItxFWVersionMinor == 4 && iOItxFWVersionBuild >= 1)
                        || (iOItxFWVersionMinor > 4)
                        || (string.IsNullOrEmpty(firmwareVersion)))
                    {

                        switch (Convert.ToInt32(terminalRow["PinLen"]))
                        {
                            case 4: iP.ParityFlags += (int)ITXParityFlags.PinDigit4; break;
                            case 5: iP.ParityFlags += (int)ITXParityFlags.PinDigitCRC; break;
                            case 6: iP.ParityFlags += ((int)ITXParityFlags.PinDigit4 + (int)ITXParityFlags.PinDigitCRC); break;
                        }
                    }
                }

                if (!terminalRow.IsNull("DialogTextMode"))
                {
                    TSDialogTextModes dialogTextMode = (TSDialogTextModes)Convert.ToInt32(terminalRow["DialogTextMode"]);
                    if (((int)dialogTextMode & (int)TSDialogTextModes.ActiveTextControl) > 0)
                    {
                        iP.ParityFlags += (int)ITXParityFlags.WithAlternativeText;
                    }
                }

                // Only a stored 0 sets NoSummerTimeChange; any other value leaves the bit clear.
                if (!terminalRow.IsNull("SummerTimeChangeMode"))
                {
                    int sumTimeChange = Convert.ToInt32(terminalRow["SummerTimeChangeMode"]);
                    if (sumTimeChange == 0)
                    {
                        iP.ExtendedFlags += (int)ITXExtendedFlags.NoSummerTimeChange;
                    }
                }

                // Bit 0 of KeyAssignmentMode swaps the come and go keys; other bits are ignored.
                if (!terminalRow.IsNull("KeyAssignmentMode"))
                {
                    int keyAssignment = Convert.ToInt32(terminalRow["KeyAssignmentMode"]);
                    if ((keyAssignment & 1) > 0)        //Gehen/Kommen Taste change
                    {
                        iP.ExtendedFlags += (int)ITXExtendedFlags.ChangeComeKeyGoKey;
                    }
                }



                // Bit 0 enables ExtendedAccess from firmware 2.5 and bit 3 LogAllCards from minor
                // 4 with any build; both also pass without a version.
                if (!terminalRow.IsNull("EventLogMode"))
                {
                    int evLogMode = Convert.ToInt32(terminalRow["EventLogMode"]);
                    // M1048 ITX Fw 2.5
                    if ((iOItxFWVersionMinor == 2 && iOItxFWVersionBuild >= 5) || (iOItxFWVersionMinor > 2) || (string.IsNullOrEmpty(firmwareVersion)))
                    {
                        if ((evLogMode & 1) > 0)        // Bit0: Log Extended Access - nur in ITX Fw > 2.5
                        {
                            iP.ExtendedFlags += (int)ITXExtendedFlags.ExtendedAccess;
                        }
                    }

                    //ITXExtendedFlags.LogAllCards um zu schauen, ob bei einem unbekannten Terminal auch die TEs von unbekannten Karten geloggt werden sollen
                    if (iOItxFWVersionMinor >= 4 || (string.IsNullOrEmpty(firmwareVersion)))
                    {
                        if ((evLogMode & 8) > 0)        // Bit3: Log All Cards - nur in ITX Fw > 4 
                        {
                            iP.ExtendedFlags += (int)ITXExtendedFlags.LogAllCards;
                        }
                    }
                }

                // BookOkTO and ResetTO both default to '5' and are only changed from firmware 2.6;
                // getTimeOut maps the stored seconds, e.g. 12 to '<'.
                char BookOkTO = '5';       // ITXTimeOuts.Default5sec
                // M1048 ITX Fw 2.6
                if ((iOItxFWVersionMinor == 2 && iOItxFWVersionBuild >= 6) || (iOItxFWVersionMinor > 2) || (string.IsNullOrEmpty(firmwareVersion)))
                {
                    if (!terminalRow.IsNull("BookOkTimeOut"))
                    {
                        int bookOkTimeOut = Convert.ToInt32(terminalRow["bookOkTimeOut"]);
                        BookOkTO = getTimeOut(bookOkTimeOut);
                    }
                }

                char ResetTO = '5';
                // M1048; ITX Fw 2.6
                if ((iOItxFWVersionMinor == 2 && iOItxFWVersionBuild >= 6) || (iOItxFWVersionMinor > 2) || (string.IsNullOrEmpty(firmwareVersion)))
                {
                    // Only the first DoorsReaders row supplies the reset time; without rows the
                    // default '5' stays.
                    if (oTeiDoorsReaders.Rows.Count > 0)
                    {
                        DataRow oRowDoor = oTeiDoorsReaders.Rows[0];
                        if (!oRowDoor.IsNull("UnblockingTime"))
                        {
                            int ResetTimeOut = Convert.ToInt32(oRowDoor["UnblockingTime"]);
                            ResetTO = getTimeOut(ResetTimeOut);
                        }
                    }
                }

                // Only 1 is kept; any other stored value is sent as 0.
                int LogOrder = 0;
                // M1324; ITX Fw 2.7
                if ((iOItxFWVersionMinor == 2 && iOItxFWVersionBuild >= 7) || (iOItxFWVersionMinor > 2) || (string.IsNullOrEmpty(firmwareVersion)))
                {
                    if (!terminalRow.IsNull("BookLogicalOrder"))
                    {
                        LogOrder = Convert.ToInt32(terminalRow["bookLogicalOrder"]);
                        if (LogOrder != 1)
                        {
                            LogOrder = 0;
                        }
                    }
                }

                // Stays blank before firmware 4.1 or without a stored value; otherwise one digit,
                // with values outside 0 to 9 sent as 5.
                string ExtInpTO = " ";
                // M1443; ITX Fw 4.1
                if ((iOItxFWVersionMinor == 4 && iOItxFWVersionBuild >= 1) || (iOItxFWVersionMinor > 4) || (string.IsNullOrEmpty(firmwareVersion)))
                {
                    if (!terminalRow.IsNull("ShowExternalInputTimeOut"))
                    {
                        int tout = Convert.ToInt32(terminalRow["ShowExternalInputTimeOut"]);
                        if (tout < 0 || tout > 9)
                            tout = 5;
                        ExtInpTO = tout.ToString();
                    }
                }

                // getTimeOut would turn 0 into '5', so a stored 0 is sent as a blank instead.
                char BookBreakTO = ' ';
                // M1444; ITX Fw 4.3
                if ((iOItxFWVersionMinor == 4 && iOItxFWVersionBuild >= 3) || (iOItxFWVersionMinor > 4) || (string.IsNullOrEmpty(firmwareVersion)))
                {
                    if (!terminalRow.IsNull("BookLockTimeOut"))
                    {
                        int tout = Convert.ToInt32(terminalRow["BookLockTimeOut"]);
                        BookBreakTO = getTimeOut(tout);
                        if (tout == 0)
                            BookBreakTO = ' ';
                    }
                }
                // 'S' only when BookSecondsEnabled is 1 and the firmware is minor 4 with build 6
                // or more, minor 6 with build 4 or more, a minor above 6 or no version; otherwise
                // a blank.
                string BookSeconds = " ";
                // M466; ITX Fw4.6 und / oder 6.4
                if (!terminalRow.IsNull("BookSecondsEnabled"))
                {
                    if ((iOItxFWVersionMinor == 4 && iOItxFWVersionBuild >= 6) || (iOItxFWVersionMinor == 6 && iOItxFWVersionBuild >= 4) || (iOItxFWVersionMinor > 6) || (string.IsNullOrEmpty(firmwareVersion)))
                    {
                        int val = Convert.ToInt32(terminalRow["BookSecondsEnabled"]);
                        if (val == 1)
                        {
                            BookSeconds = "S";
                        }
                    }
                }

                // -i Configuration
                strItxTelegram = "-i\r\n";
                // The -i line has fixed widths: card length and the four counts as two digits
                // each, then three flag chars and six one-char settings. Example: card length 10,
                // 3 infos, no FG, 2 holidays and 4 profiles start the line with '1003000204'. A
                // count of 100 or more widens the line, since PadLeft does not cut.
                strItxTelegram += Convert.ToString(iP.Cardlen).Trim().PadLeft(2, '0');
                strItxTelegram += Convert.ToString(iP.InfoCount).Trim().PadLeft(2, '0');
                strItxTelegram += Convert.ToString(iP.FgCount).Trim().PadLeft(2, '0');
                strItxTelegram += Convert.ToString(iP.HolidayCount).Trim().PadLeft(2, '0');
                strItxTelegram += Convert.ToString(iP.ProfileCount).Trim().PadLeft(2, '0');

                // Each flag byte is sent as '0' plus its value, so DoorOpenFlags 1+2+16 = 19
                // becomes 'C'; strBin is reused for the next two flags.
                byte[] strBin = Encoding.ASCII.GetBytes(new char[1] { (char)((int)'0' + iP.DoorOpenFlags) });
                strItxTelegram += Encoding.ASCII.GetString(strBin);

                strBin[0] = (byte)((int)'0' + iP.ParityFlags);
                strItxTelegram += Encoding.ASCII.GetString(strBin);

                strBin[0] = (byte)((int)'0' + iP.ExtendedFlags);
                strItxTelegram += Encoding.ASCII.GetString(strBin);

                strItxTelegram += BookOkTO.ToString();
                strItxTelegram += ResetTO.ToString();
                strItxTelegram += LogOrder.ToString();
                strItxTelegram += ExtInpTO;
                strItxTelegram += BookBreakTO.ToString();
                strItxTelegram += BookSeconds;
                // Writing index 0 last means a failure anywhere above leaves 'Datenfehler' at the
                // front of the list.
                strTeleList[0] = strItxTelegram + "\r\n";


                #endregion Telegramm generieren
            }
            catch (Exception ex)
            {
                // Holds the full exception text; the partly built list is still returned.
                ErrorMessage = "Datenfehler \r\n" + ex.ToString();
            }
            return strTeleList;
        }

        /// <summary>
        /// Maps seconds to the one-char timeout: 1 to 9 are the digit itself, 10 to 19 have their
        /// own chars, 20 to 30 fall into the 20, 25 and 30 s steps, anything above 30 is 30 s, and
        /// 0 or negatives stay 5 s. Example: 24 lies in 23 to 27 and gives 'I' (25 s).
        /// </summary>
        protected static char getTimeOut(int tsTimeOut)
        {
            char ret = System.Convert.ToChar(ITXTimeOuts.Default5sec);

            if ((tsTimeOut >= 1) && (tsTimeOut <= 9))
            {
                // Converting a one-char string returns that char, so 7 gives '7'.
                ret = System.Convert.ToChar(tsTimeOut.ToString());
            }
            else
                if (tsTimeOut > 30)
                {
                    ret = System.Convert.ToChar(ITXTimeOuts.TimeOut30sec);  // Zeitüberschreitung bei 30 Sekunden
                }
                else
                    switch (tsTimeOut)
                    {
                        case 10:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut10sec);
                            break;
                        case 11:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut11sec);
                            break;
                        case 12:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut12sec);
                            break;
                        case 13:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut13sec);
                            break;
                        case 14:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut14sec);
                            break;
                        case 15:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut15sec);
                            break;
                        case 16:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut16sec);
                            break;
                        case 17:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut17sec);
                            break;
                        case 18:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut18sec);
                            break;
                        case 19:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut19sec);
                            break;
                        case 20:
                        case 21:
                        case 22:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut20sec);
                            break;
                        case 23:
                        case 24:
                        case 25:
                        case 26:
                        case 27:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut25sec);
                            break;
                        case 28:
                        case 29:
                        case 30:
                            ret = System.Convert.ToChar(ITXTimeOuts.TimeOut30sec);
                            break;
                    }
            return ret;
        }

        /// <summary>
        /// Rebuilds a booking line in the column layout ParseTE reads: card code padded to 22,
        /// 12-digit time, one type char, nine blanks in place of the extended data, a two-char FG
        /// and a blank reader column, so the re-sent line parses as reader 1.
        /// </summary>
        public static string TtsTeStructToItxTeDatagram(TEStruct te)
        {

            string strDatagramm = string.Empty;
            char strTeType = '0';

            // Bei Re-Send: Fehlermeldung CardCode bzw PinCode führt zur nicht korrekten Übertragung vom CardCode in TE-Telegram 
            // CardCode = Pincode + Pin muss auseinander genommen werden

            if (te.TECardCode.Contains("Pincode"))
            {
                // A card code containing 'Pincode' has the PIN appended before padding; a result
                // longer than 22 is not cut.
                strDatagramm = (te.TECardCode.Trim() + ((string.IsNullOrEmpty(te.TEPIN)) ? "" : te.TEPIN.Trim())).PadRight(22);
            }
            else
            {
                strDatagramm = te.TECardCode.Trim().PadRight(22);
            }

            // The pattern produces only digits in the order yyyyMMddHHmm, the same compact form
            // ParseTE accepts.
            strDatagramm += te.TEventTime.ToString("yyyyMMddHHmm", CultureInfo.CreateSpecificCulture("de-DE"));

            // Only the come and go types are mapped back, with break bookings sent as plain come
            // or go; every other type, including access bookings, is sent as Other.
            switch (te.TEventType)
            {
                case (int)TEventTypes.ComeNoTimestamp:
                    strTeType = System.Convert.ToChar(ITXTEventTypes.Come);
                    break;
                case (int)TEventTypes.ComeOfficiallyNoTimestamp:
                    strTeType = System.Convert.ToChar(ITXTEventTypes.ComeOfficially);
                    break;
                case (int)TEventTypes.GoNoTimestamp:
                    strTeType = System.Convert.ToChar(ITXTEventTypes.Go);
                    break;
                case (int)TEventTypes.GoOfficiallyNoTimestamp:
                    strTeType = System.Convert.ToChar(ITXTEventTypes.GoOfficially);
                    break;
                case (int)TEventTypes.ComeAfterBreak:
                    strTeType = System.Convert.ToChar(ITXTEventTypes.Come);
                    break;
                case (int)TEventTypes.GoIntoBreak:
                    strTeType = System.Convert.ToChar(ITXTEventTypes.Go);
                    break;
                default:
                    strTeType = System.Convert.ToChar(ITXTEventTypes.Other);
                    break;
            }
            strDatagramm += strTeType.ToString().Trim();
            strDatagramm += " ".PadRight(9);
            strDatagramm += te.TEParFG.Trim().PadRight(2);
            strDatagramm += " ";

            return strDatagramm;
        }


        /// <summary>
        /// Erzeugt die Zeitfenster eines Zutrittsprofils für alle Tagestypen.
        ///</summary>
        ///<param name="row">Die DataRow mit dem Zeitintervall des Zutrittsprofils</param>
        ///<param name="teleList">die Liste mit zu übertragenden Base-Data</param>
        ///<returns>Die Zeitfenster des Profils als Telegrammzeile, bei ungültigen Angaben leer</returns>
        private string GenAccessProfile(DataRow row, ArrayList teleList)
        {
            // Returns one line of nine 8-char windows HHMMHHMM, one per binary digit of DayList,
            // or an empty string after logging when both times are missing or a time lacks ':'. A
            // null row gives nine zero windows. A single missing time is logged and replaced by
            // 00:00:00.
            string cTeiPrivList = "";
            if (row == null)
            {
                for (int n = 1; n <= 9; n++)
                {
                    cTeiPrivList += "00000000";
                }
                return cTeiPrivList + "\r\n";
            }

            string cTeiPriv = "";
            int iTimeZone = 0;
            string strHour60From = Convert.ToString(row["Timefrom"]).Trim();       // Timefrom "hh:mm:ss"
            string strHour60To = Convert.ToString(row["Timeto"]).Trim();        // Timeto "hh:mm:ss"
            iTimeZone = Convert.ToInt32(row["DayList"]);

            if (string.IsNullOrEmpty(strHour60From) && string.IsNullOrEmpty(strHour60To))
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + row["TimeZoneId"].ToString().Trim() + " Keine TimeFrom und TimeTo im Intervall angegeben. Parametrierung prüfen?!"
                                    , DeviceData.DeviceID,
                                    _DeviceProtocol.ToString());
                return cTeiPrivList;
            }

            if (string.IsNullOrEmpty(strHour60From))
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + row["TimeZoneId"].ToString().Trim() + " Keine TimeFrom im Intervall angegeben. Parametrierung prüfen?!"
                                    , DeviceData.DeviceID,
                                    _DeviceProtocol.ToString());
                strHour60From = "00:00:00";
            }

            if (string.IsNullOrEmpty(strHour60To))

            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + row["TimeZoneId"].ToString().Trim() + " Keine TimeTo im Intervall angegeben. Parametrierung prüfen?!"
                                    , DeviceData.DeviceID,
                                    _DeviceProtocol.ToString());
                strHour60To = "00:00:00";
            }

            int i = strHour60From.IndexOf(':');
            if (i < 0)
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + row["TimeZoneId"].ToString().Trim() + " Falsches Zeitformat in TimeFrom. ':' fehlt. Parametrierung prüfen?!"
                                , DeviceData.DeviceID,
                                _DeviceProtocol.ToString());
                return cTeiPrivList;
            }
            // The hour is the text before the first ':', the minute the text up to a second ':' or
            // to the end; seconds are ignored, so '8:5:00' gives hour '8' and minute '5'.
            string strStundeFrom = strHour60From.Substring(0, i);
            string strMinuteFrom = "";
            int sec = strHour60From.IndexOf(':', i + 1);
            if (sec > 0)
            {
                strMinuteFrom = strHour60From.Substring(i + 1, sec - i - 1);
            }
            else
            {
                strMinuteFrom = strHour60From.Substring(i + 1);
            }

            i = strHour60To.IndexOf(':');
            if (i < 0)
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + row["TimeZoneId"].ToString().Trim() + " Falsches Zeitformat in TimeTo. ':' fehlt. Parametrierung prüfen?!"
                                , DeviceData.DeviceID,
                                _DeviceProtocol.ToString());
                return cTeiPrivList;
            }

            string strStundeTo = strHour60To.Substring(0, i);
            string strMinuteTo = "";
            sec = strHour60To.IndexOf(':', i + 1);
            if (sec > 0)
            {
                strMinuteTo = strHour60To.Substring(i + 1, sec - i - 1);
            }
            else
            {
                strMinuteTo = strHour60To.Substring(i + 1);
            }

            // Padding turns '8' and '5' into '08' and '05'; longer parts are kept unchanged.
            string strHour = strStundeFrom.PadLeft(2, '0');
            string strMinute = strMinuteFrom.PadLeft(2, '0');

            string strHour60 = strStundeTo.PadLeft(2, '0');
            string strMinute60 = strMinuteTo.PadLeft(2, '0');

            sec = 0;
            // DayList is written in binary and read from its last digit, so bit 0 fills the first
            // window. Example: DayList 6 is '110', giving a zero window, then the time window
            // twice, then six more zero windows.
            string mask = System.Convert.ToString(iTimeZone, 2);
            sec = mask.Length - 1;
            while (sec >= 0)
            {
                if (mask.Substring(sec, 1).Equals("1"))
                    cTeiPriv = cTeiPriv + strHour + strMinute + strHour60 + strMinute60;
                else
                    cTeiPriv += "00000000";
                sec--;
            }

            // Pads to nine windows when the binary form is shorter; DayList 0 gives the single
            // digit '0' and therefore nine zero windows.
            sec = mask.Length;
            while (sec < 9)
            {
                cTeiPriv += "00000000";
                sec++;
            }

            cTeiPrivList = cTeiPrivList + cTeiPriv + "\r\n";
            return cTeiPrivList;
        }


        /// <summary>
        ///     Erzeugt ein Zeitprofil mit den Zeitfenstern für alle Tagestypen
        /// </summary>
        /// <param name="table">Zeitzonen des Profils oder null für ein leeres Profil</param>
        /// <returns>
        ///     Die Zeitfenster (z.b. "08001630" für 8 Uhr 00 Minute bis 16 Uhr 30 Minute) je Tagestyp als Telegrammzeile
        /// </returns>
        private string GenTimeProfile(DataTable table)
        {
            // Builds one line of nine HHMMHHMM windows in the fixed order Sunday to Saturday,
            // Holiday1, Holiday2; a null table gives nine zero windows, as GenAccessProfile does
            // for a null row.
            string cTeiPrivList = string.Empty;
            if (table == null)
            {
                for (int i = 1; i <= 9; i++)
                {
                    cTeiPrivList += "00000000";
                }

                return cTeiPrivList + "\r\n";
            }

            //             | oSo  | oMo  | oDi  | oMi  | oDo  | oFr   | oSa  |oFe1|oFe2|
            // Begin Std.    6      8      8      8      8      8      0     0    0 
            // Begin Min.    0      0      0      0      0      0      0     0    0
            // Ende Std.     23     16     16     16     16     16     0     0     0 
            // Ende Min.     59     30     30     30     30     30     0     0     0 

            string strHour60From = string.Empty;        // Timefrom zb "7:0" "6:20"
            string strHour60To = string.Empty;        // Timeto zb "13:0" "16:30"

            // Die jeweiligen Profile in einem Dictionary-Objekt halten; Defaulsetzung erfolget dann in der ersten Foreach-Schleife
            Dictionary<TSDayTypes, string> dayTypesDictionary = new Dictionary<TSDayTypes, string>();
            // Rows with an empty Timefrom are skipped and a missing Timeto becomes 00:00:00. For
            // each day type set in DayList the first row naming it wins; later rows for the same
            // day are ignored.
            foreach (DataRow row in table.Rows)
            {
                // Timefrom "hh:mm:ss"
                strHour60From = Convert.ToString(row["Timefrom"]).Trim();
                // Timeto "hh:mm:ss"
                strHour60To = Convert.ToString(row["Timeto"]).Trim();

                if (!string.IsNullOrEmpty(strHour60From))
                {
                    // Digits without a colon get one at position 2: '0730' reads as hour '07' and
                    // minute '30', while '7:0' pads to '0700'.
                    if (strHour60From.IndexOf(':') < 0 && strHour60From.Length > 2)
                        strHour60From = strHour60From.Insert(2, ":");
                    int i = strHour60From.IndexOf(':');
                    string strHourFrom = strHour60From.Substring(0, i);
                    string strMinuteFrom = "";
                    int sec = strHour60From.IndexOf(':', i + 1);
                    if (sec > 0)
                    {
                        strMinuteFrom = strHour60From.Substring(i + 1, sec - i - 1);
                    }
                    else
                    {
                        strMinuteFrom = strHour60From.Substring(i + 1);
                    }

                    if (string.IsNullOrEmpty(strHour60To))
                        strHour60To = "00:00:00";
                    if (strHour60To.IndexOf(':') < 0 && strHour60To.Length > 2)
                        strHour60To = strHour60To.Insert(2, ":");
                    i = strHour60To.IndexOf(':');
                    string strHourTo = strHour60To.Substring(0, i);
                    string strMinuteTo = "";
                    sec = strHour60To.IndexOf(':', i + 1);
                    if (sec > 0)
                    {
                        strMinuteTo = strHour60To.Substring(i + 1, sec - i - 1);
                    }
                    else
                    {
                        strMinuteTo = strHour60To.Substring(i + 1);
                    }

                    string strHour = strHourFrom.PadLeft(2, '0');
                    string strMinute = strMinuteFrom.PadLeft(2, '0');
                    string strHour60 = strHourTo.PadLeft(2, '0');
                    string strMinute60 = strMinuteTo.PadLeft(2, '0');

                    TSDayTypes dayList = (TSDayTypes)Convert.ToInt32(row["DayList"]);

                    // GetValues walks every TSDayTypes member, and HasFlag is true when all of
                    // that member's bits are set in DayList.
                    foreach (TSDayTypes day in (TSDayTypes[])Enum.GetValues(typeof(TSDayTypes)))
                    {
                        if (dayList.HasFlag(day))
                        {
                            string time = strHour + strMinute + strHour60 + strMinute60;
                            if (!dayTypesDictionary.ContainsKey(day))
                            {
                                dayTypesDictionary.Add(day, time);
                            }
                        }
                    }
                }
            }

            //Diese Schleife füllt das Dictionary auch mit 0-Werten.
            //Sonst verschieben sich die Tage, wenn in der PTimeZone ein Kennzeichner
            //fehlt. Dadurch kamen "0000" und "2211" zusammen.
            foreach (TSDayTypes day in (TSDayTypes[])Enum.GetValues(typeof(TSDayTypes)))
            {
                // Day types no row named get a zero window, so each of the nine positions below is
                // filled and later days keep their place.
                if (!dayTypesDictionary.ContainsKey(day))
                {
                    dayTypesDictionary.Add(day, "00000000");
                }
            }

            // The output order is fixed by this list, not by the enum or by the rows, which keeps
            // Sunday first and Holiday2 last.
            string timeString = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}",
                dayTypesDictionary[TSDayTypes.Sunday],
                dayTypesDictionary[TSDayTypes.Monday],
                dayTypesDictionary[TSDayTypes.Tuesday],
                dayTypesDictionary[TSDayTypes.Wednesday],
                dayTypesDictionary[TSDayTypes.Thursday],
                dayTypesDictionary[TSDayTypes.Friday],
                dayTypesDictionary[TSDayTypes.Saturday],
                dayTypesDictionary[TSDayTypes.Holiday1],
                dayTypesDictionary[TSDayTypes.Holiday2]);


            cTeiPrivList = cTeiPrivList + timeString + "\r\n";
            return cTeiPrivList;
        }

        /// <summary>
        /// Wandelt den Buchungstyp des ITX in den Buchungstyp des TService um
        /// </summary>
        /// <param name="itxEventType">Buchungstyp des ITX</param>
        /// <returns>Buchungstyp</returns>
        private TEventTypes getTEventType(int itxEventType)
        {
            // Digits '1', '2', '4', '8' and letters 'A' to 'D' map to the same four come and go
            // types; 'F' to 'M' and 'V' to 'Y' add AccessControl to one of them, '0' and 'E' are
            // plain AccessControl, and blank, 'Z' or any other char give Other.
            switch (itxEventType)
            {
                case ' ':
                    return TEventTypes.Other;
                case '0':
                    return TEventTypes.AccessControl;
                case '1':
                    return TEventTypes.Come;
                case '2':
                    return TEventTypes.Go;
                case '4':
                    return TEventTypes.ComeOfficially;
                case '8':
                    return TEventTypes.GoOfficially;
                case 'A':
                    return TEventTypes.Come;
                case 'B':
                    return TEventTypes.Go;
                case 'C':
                    return TEventTypes.ComeOfficially;
                case 'D':
                    return TEventTypes.GoOfficially;
                case 'E':
                    return TEventTypes.AccessControl;
                case 'F':
                    return TEventTypes.Come | TEventTypes.AccessControl;
                case 'G':
                    return TEventTypes.Go | TEventTypes.AccessControl;
                case 'I':
                    return TEventTypes.ComeOfficially | TEventTypes.AccessControl;
                case 'M':
                    return TEventTypes.GoOfficially | TEventTypes.AccessControl;
                case 'V':
                    return TEventTypes.Come | TEventTypes.AccessControl;
                case 'W':
                    return TEventTypes.Go | TEventTypes.AccessControl;
                case 'X':
                    return TEventTypes.ComeOfficially | TEventTypes.AccessControl;
                case 'Y':
                    return TEventTypes.GoOfficially | TEventTypes.AccessControl;
                case 'Z':
                default:
                    return TEventTypes.Other;
            }
        }

    }
}
