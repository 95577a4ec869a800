/*
 * Converts between the terminal's record formats and the service's data model. ParseTE turns a
 * received booking buffer into the shared TE object, guided by field layouts in ListDefs. The
 * Build methods produce fixed-width, NUL-padded text records for cards, account info lines, list
 * entries and the base-data lists. BuildList for Reader fills three pieces of instance state: the
 * Reader/Action/Event tables in dsStructures, the TM-to-device map in tmList, and time zone ids in
 * timeZonesToGenerate. Later ZK bookings are decoded against the Reader table and tmList. A Time
 * list only contains zones collected by earlier Location and Reader builds on the same instance,
 * so that build order matters.
 */
using System;
using TService;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using RENBETIX.TService.BusinessLayer.Service;


namespace RENBETIX.TService.TerminalLayer.Models.Dfc
{
    /// <summary>
    /// Record codec for the DFC protocol, built on TSDatagrammer. Instance fields carry results
    /// from one BuildList call to later BuildList and ParseTE calls, so one instance should live
    /// across a whole base-data send and the bookings that follow it.
    /// </summary>
    class DFCDatagrammer : TSDatagrammer
    {
        /// <summary>
        /// Distinct time zone ids gathered by the Location case, BuildAction and BuildEvent, and
        /// read by the Time case. Ids are only ever added here and are cleared only in Dispose, so
        /// they accumulate across repeated builds on the same instance.
        /// </summary>
        List<int> timeZonesToGenerate;
        /// <summary>
        /// Holds the tables named Reader, Action and Event that the Reader build creates. Each
        /// build replaces a table of the same name, and getZKTEventType later reads the Reader
        /// table to map a TM back to an entrance.
        /// </summary>
        DataSet dsStructures = new DataSet();
        /// <summary>
        /// Maps a TM string (two-digit address plus one connection digit, e.g. "051") to a device
        /// id. It is rebuilt at the end of each Reader build and read by ParseTE for TE_ZK4
        /// records, where an empty map makes parsing fail.
        /// </summary>
        Dictionary<string, int> tmList;

        /// <summary>
        /// Sets the protocol name used in every log call and starts with an empty ListDefs and
        /// empty collections.
        /// </summary>
        public DFCDatagrammer()
        {
            _DeviceProtocol = TSTerminalProtocols.DFC.ToString();
            ListDefs.Clear();
            timeZonesToGenerate = new List<int>();
            tmList = new Dictionary<string, int>();
        }

        /// <summary>
        /// Chains to the parameterless constructor first so the collections exist before DeviceData
        /// is assigned.
        /// </summary>
        public DFCDatagrammer(TSDeviceData devData)
            : this()
        {
            DeviceData = devData;
        }

        /// <summary>
        /// Empties both collections and disposes the dataset with its generated tables, then lets
        /// the base class release its own resources.
        /// </summary>
        public override void Dispose()
        {
            timeZonesToGenerate.Clear();
            tmList.Clear();
            dsStructures.Dispose();
            base.Dispose();
        }
        /// <summary>
        /// Decodes one raw booking buffer into TE. Byte 0 is the record number, which selects the
        /// Event-type layout in ListDefs. The remaining bytes are consumed field by field in
        /// ListFields order, each field taking FieldLen bytes. Per-field results are then
        /// interpreted according to the layout name: TE_AE4 or TE_ZK4. Any exception gets the raw
        /// buffer attached under the key "buf" before it is rethrown to the caller.
        /// </summary>
        protected override void ParseTE(byte[] buf, DataTable structTable, params object[] para)
        {
            // TE is reset first, so any property that no field of the record sets keeps its
            // cleared default.
            TEClear();
            // Set while fields of a TE_ZK4 record are read; after the loop it switches on the
            // access-control post-processing that derives event type and subtype.
            bool is_ZK = false;
            // Zeitbuchung
            try
            {
                // A null buffer is rejected before anything else, and the catch below still
                // attaches it under "buf".
                if (buf == null)
                {
                    throw new Exception("DFCDatagrammer.ParseTE: null-Referenz auf Objekt Byte[] buf. Keine Daten für TE.");
                }

                byte[] EncodedData = buf;
                // Field data starts at index 1 because index 0 holds the record number used for
                // the layout lookup.
                int IterationPos = 1;
                string strExtracted = "";
                ListStruct actTE = null;

                // Satzbeschreibung suchen
                foreach (KeyValuePair<string, ListStruct> kvp in ListDefs)
                {
                    ListStruct temp = (ListStruct)kvp.Value;

                    // The first Event-type definition whose ListPos equals the record number wins.
                    // Enumeration order of ListDefs therefore decides between two layouts that
                    // share a number.
                    if (temp.ListType == TSStructureTypes.Event && temp.ListPos == EncodedData[0])
                    {
                        actTE = temp;
                        break;
                    }
                }

                // No matching layout means the buffer cannot be interpreted at all, so parsing
                // stops with an exception that names the record number.
                if (actTE == null)
                {
                    throw new Exception("DFCDatagrammer.ParseTE: Keine übereinstimmende Datensatzbeschreibung zwischen Terminal und TE. TE-Satznr=" + EncodedData[0].ToString() + ". TE-Parsen nicht möglich.");
                }

                // Carry values from the ZK fields to getZKTEventType: lastParsedTm receives the
                // numeric KENNUNG state code and lastUsedTm the TM text. If a record has no
                // KENNUNG, the -1 matches no case there, so the event type stays None. An empty TM
                // skips the entrance lookup.
                int lastParsedTm = -1;
                string lastUsedTm = string.Empty;
                // Felder einzeln durchparsen
                foreach (FieldStruct fieldTe in actTE.ListFields.Values)
                {
                    // Reset per field so a value from the previous field never carries over.
                    strExtracted = "";
                    switch (fieldTe.FieldType)
                    {
                        case (int)FieldDataTypes.Date:
                            // Each byte is written as its decimal value padded to two digits.
                            // Bytes 20, 24, 3, 15, 8, 30, 45 give "20240315083045". A 7-byte field
                            // therefore yields the 14 digits the TETIME patterns expect.
                            for (int i = IterationPos; i < IterationPos + fieldTe.FieldLen; i++)
                            {
                                strExtracted += EncodedData[i].ToString().PadLeft(2, '0');
                            }
                            break;

                        case (int)FieldDataTypes.Char:
                        case (int)FieldDataTypes.Integra:
                            // ExtractTEPart turns NUL bytes into tabs, which are removed here
                            // before trimming. NUL padding and surrounding blanks therefore
                            // vanish: bytes '1','2',0,0 give "12".
                            strExtracted = ExtractTEPart(EncodedData, IterationPos, fieldTe.FieldLen);
                            strExtracted = strExtracted.Replace("\t", "");
                            strExtracted = strExtracted.Trim();
                            break;

                        // Any field type other than Date, Char or Integra aborts parsing of the
                        // whole record.
                        default:
                            throw new Exception("DFCDatagrammer.ParseTE: Ungültiger FieldType=" + fieldTe.FieldType.ToString() + "; FieldName=" + fieldTe.FieldName);
                    }

                    // The position advances before the layout switch, so a field skipped with
                    // continue (ZM) has still consumed its bytes.
                    IterationPos = IterationPos + fieldTe.FieldLen;
                    // Enum.Parse throws when the layout name is not a DFCStructureNames member,
                    // which the catch turns into a rethrow with the buffer attached.
                    DFCStructureNames TEStructType = (DFCStructureNames)Enum.Parse(typeof(DFCStructureNames), actTE.ListName);
                    // Used to build the regex quantifiers below, e.g. FieldLen 10 gives "{1,10}".
                    string matchLength = fieldTe.FieldLen.ToString().Trim();
                    // Field names are compared in upper case, so layout definitions may use any
                    // casing for the known names.
                    string matchFieldName = fieldTe.FieldName.Trim().ToUpper();
                    string matchPattern = string.Empty;
                    string matchPatternLen = string.Empty;

                    switch (TEStructType)
                    {
                        case DFCStructureNames.TE_AE4:
                            switch (matchFieldName)
                            {
                                // Takes the leading hexadecimal run, of 1 to FieldLen characters,
                                // from the upper-cased text; the anchor ^ drops anything after the
                                // first non-matching character. With FieldLen 10, "00ab12xyz"
                                // becomes "00AB12".
                                case "CARDCODE":
                                    matchPattern = @"[\d|A-F]";
                                    matchPatternLen = "{1," + matchLength + "}";
                                    // The named group carries the field name, so the value is read
                                    // back by the same name it was built with.
                                    Regex regCc = new Regex(@"^(?<" + matchFieldName + ">" + matchPattern + matchPatternLen + ")");
                                    Match matchCc = regCc.Match(strExtracted.ToUpper());
                                    if (matchCc.Success)
                                    {
                                        TE.TECardCode = matchCc.Groups[matchFieldName].ToString().Trim();
                                    }
                                    else
                                    {
                                        // An empty or non-hex card code is fatal for AE4 records,
                                        // because the quantifier requires at least one character.
                                        throw new Exception("DFCDatagrammer.ParseTE: FieldName=" + matchFieldName + " konnte nicht geparst werden.");
                                    }
                                    break;

                                case "TETIME":
                                    matchPattern = @"\d";
                                    // Seconds are only kept when the first Terminals row has
                                    // BookSecondsEnabled equal to 1. Any error while reading that
                                    // flag leaves seconds off.
                                    bool useSeconds = false;

                                    try
                                    {
                                        if (DeviceData != null && DeviceData.DeviceDataSet.Tables.Contains("Terminals") && DeviceData.DeviceDataSet.Tables["Terminals"].Rows.Count > 0 && !DeviceData.DeviceDataSet.Tables["Terminals"].Rows[0].IsNull("BookSecondsEnabled") && Convert.ToInt32(DeviceData.DeviceDataSet.Tables["Terminals"].Rows[0]["BookSecondsEnabled"]) == 1)
                                        {
                                            useSeconds = true;
                                        }
                                    }
                                    catch { }

                                    // Format and digit count are chosen together so that the regex
                                    // and ParseExact always agree on length.
                                    string timeFormat = string.Empty;
                                    if (useSeconds)
                                    {
                                        matchPatternLen = "{14}";
                                        timeFormat = "yyyyMMddHHmmss";
                                    }
                                    else
                                    {
                                        // Nur die ersten 12 Stellen (bis Minute) sind gültig
                                        // Andernfalls wird der Datensatz nicht verarbeitet
                                        // Bei der zwölften Stelle beginnt die Sekunde
                                        strExtracted = strExtracted.Remove(strExtracted.Length - 2);

                                        // The two trailing characters were removed above, so
                                        // "20240315083045" becomes "202403150830" and is parsed
                                        // with yyyyMMddHHmm, giving a time with zero seconds. A
                                        // value shorter than two characters makes Remove throw.
                                        matchPatternLen = "{12}";
                                        timeFormat = "yyyyMMddHHmm";
                                    }

                                    Regex regTed = new Regex(@"^(?<" + matchFieldName + ">" + matchPattern + matchPatternLen + ")");
                                    Match matchTed = regTed.Match(strExtracted);
                                    if (matchTed.Success)
                                    {
                                        // ParseExact with the invariant culture rejects impossible
                                        // dates, such as month 13, with a FormatException that
                                        // aborts the record.
                                        TE.TEventTime = DateTime.ParseExact(matchTed.Groups[matchFieldName].ToString(),
                                            timeFormat,
                                            CultureInfo.InvariantCulture,
                                            DateTimeStyles.AdjustToUniversal);
                                    }
                                    else
                                    {
                                        throw new Exception("DFCDatagrammer.ParseTE: FieldName=" + fieldTe.FieldName + " konnte nicht geparst werden.");
                                    }
                                    break;

                                case "KENNUNG":
                                    // The matched text is converted to an integer and mapped by
                                    // getTEventType. For example "16" becomes BreakBegin, and an
                                    // unlisted number becomes Other.
                                    matchPattern = @"[\w|\s]";
                                    matchPatternLen = "{1," + fieldTe.FieldLen.ToString() + "}";
                                    Regex regKzKenn = new Regex(@"^(?<" + matchFieldName + ">" + matchPattern + matchPatternLen + ")");
                                    Match matchKzKenn = regKzKenn.Match(strExtracted);
                                    if (matchKzKenn.Success)
                                    {
                                        TE.TEventType = (int)getTEventType(Convert.ToInt32(matchKzKenn.Groups[matchFieldName].ToString()));
                                    }
                                    else
                                    {
                                        throw new Exception("DFCDatagrammer.ParseTE: FieldName=" + fieldTe.FieldName + " konnte nicht geparst werden.");
                                    }
                                    break;

                                case "TEPARFG":
                                    // The zero minimum makes an empty field succeed with an empty
                                    // string instead of failing.
                                    matchPattern = @"[\w|\s]";
                                    matchPatternLen = "{0," + fieldTe.FieldLen.ToString() + "}";
                                    Regex regTepar = new Regex(@"^(?<" + matchFieldName + ">" + matchPattern + matchPatternLen + ")");
                                    Match matchTepar = regTepar.Match(strExtracted);
                                    if (matchTepar.Success)
                                    {
                                        TE.TEParFG = matchTepar.Groups[matchFieldName].ToString().Trim();
                                    }
                                    else
                                    {
                                        throw new Exception("DFCDatagrammer.ParseTE: FieldName=" + fieldTe.FieldName + " konnte nicht geparst werden.");
                                    }
                                    break;
                                // The six extended fields take the text exactly as extracted. For
                                // Char and Integra fields this is already free of tabs and
                                // trimmed.
                                case "EXTENDED1":
                                    TE.Extended1 = strExtracted;
                                    break;
                                case "EXTENDED2":
                                    TE.Extended2 = strExtracted;
                                    break;
                                case "EXTENDED3":
                                    TE.Extended3 = strExtracted;
                                    break;
                                case "EXTENDED4":
                                    TE.Extended4 = strExtracted;
                                    break;
                                case "EXTENDED5":
                                    TE.Extended5 = strExtracted;
                                    break;
                                case "EXTENDED6":
                                    TE.Extended6 = strExtracted;
                                    break;
                                // Any other field is kept in TEExtended under its original
                                // FieldName, whereas the ZK branch keys by the upper-cased name.
                                default:
                                    TE.TEExtended[fieldTe.FieldName] = strExtracted;
                                    break;
                            }
                            // AE4 bookings are always attributed to this terminal's own device id.
                            // The id is set again after every field, so the value is the same at
                            // the end.
                            TE.TEDeviceId = DeviceData.DeviceID;
                            break;

                        case DFCStructureNames.TE_ZK4:
                            // ZK records select the post-processing after the loop and get their
                            // device id from the TM lookup instead of DeviceData.
                            is_ZK = true;

                            switch (matchFieldName)
                            {
                                case "ZM":
                                    // ZM carries nothing TE needs. continue moves straight to the
                                    // next field; its bytes were already consumed above.
                                    continue;

                                case "CARDCODE":
                                    matchPattern = @"[\d|A-F]";
                                    // Unlike AE4, zero characters are allowed, so a ZK record
                                    // without a card code parses with an empty TECardCode.
                                    matchPatternLen = "{0," + matchLength + "}";
                                    Regex regCcZK = new Regex(@"^(?<" + matchFieldName + ">" + matchPattern + matchPatternLen + ")");
                                    Match matchCcZK = regCcZK.Match(strExtracted.ToUpper());
                                    if (matchCcZK.Success)
                                    {
                                        TE.TECardCode = matchCcZK.Groups[matchFieldName].ToString().Trim();
                                    }
                                    else
                                    {
                                        throw new Exception("DFCDatagrammer.ParseTE: FieldName=" + matchFieldName + " konnte nicht geparst werden.");
                                    }
                                    break;

                                case "TETIME":
                                    matchPattern = @"\d";
                                    // ZK timestamps are always read with 14 digits, regardless of
                                    // the BookSecondsEnabled setting that AE4 uses.
                                    matchPatternLen = "{14}";
                                    Regex regTedZK = new Regex(@"^(?<" + matchFieldName + ">" + matchPattern + matchPatternLen + ")");
                                    Match matchTedZK = regTedZK.Match(strExtracted);
                                    if (matchTedZK.Success)
                                    {
                                        TE.TEventTime = DateTime.ParseExact(matchTedZK.Groups[matchFieldName].ToString(),
                                            "yyyyMMddHHmmss",
                                            CultureInfo.InvariantCulture,
                                            DateTimeStyles.AdjustToUniversal);
                                    }
                                    else
                                    {
                                        throw new Exception("DFCDatagrammer.ParseTE: FieldName=" + fieldTe.FieldName + " konnte nicht geparst werden.");
                                    }
                                    break;

                                case "KENNUNG":
                                    matchPattern = @"\d";
                                    matchPatternLen = "{1," + matchLength + "}";
                                    Regex regKennZK = new Regex(@"^(?<" + matchFieldName + ">" + matchPattern + matchPatternLen + ")");
                                    Match matchKennZK = regKennZK.Match(strExtracted);
                                    if (matchKennZK.Success)
                                    {
                                        // The state code is only stored here; getZKTEventType
                                        // turns it into type and subtype after all fields are
                                        // read.
                                        lastParsedTm = Convert.ToInt32(matchKennZK.Groups[matchFieldName].ToString());
                                    }
                                    else
                                    {
                                        throw new Exception("DFCDatagrammer.ParseTE: FieldName=" + matchFieldName + " konnte nicht geparst werden.");
                                    }
                                    break;

                                case "TM":
                                    matchPattern = @"\d";
                                    matchPatternLen = "{1," + matchLength + "}";
                                    Regex regTmZK = new Regex(@"^(?<" + matchFieldName + ">" + matchPattern + matchPatternLen + ")");
                                    Match matchTmZK = regTmZK.Match(strExtracted);
                                    if (matchTmZK.Success)
                                    {
                                        // An empty tmList means no Reader list was built on this
                                        // instance, so no TM can be resolved. This case is logged
                                        // and treated as a fatal parse error.
                                        if (tmList.Count > 0)
                                        {
                                            try
                                            {
                                                // lastUsedTm is set before the lookup, so
                                                // getZKTEventType still receives the TM when the
                                                // lookup fails.
                                                lastUsedTm = matchTmZK.Groups[matchFieldName].ToString().Trim();
                                                TE.TEDeviceId = tmList[lastUsedTm];
                                            }
                                            catch
                                            {
                                                // An unknown TM makes the dictionary indexer throw.
                                                // The record is then kept rather than dropped: door
                                                // and reader are zeroed, the TM is kept in
                                                // Extended1, and the device id is -1.
                                                // getZKTEventType uses that -1 to avoid logging the
                                                // same TM again.
                                                TE.DoorNo = 0;
                                                TE.ReaderNo = 0;
                                                TE.Extended1 = matchTmZK.Groups[matchFieldName].ToString().Trim();
                                                TE.TEDeviceId = -1;
                                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), "TE von unbekanntem Gerät empfangen. TM=" + matchTmZK.Groups[matchFieldName].ToString().Trim() + "; ", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                            }
                                        }
                                        else
                                        {
                                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), "Keine Moduldaten zum Parsen gefunden. " + matchFieldName, DeviceData.DeviceID, _DeviceProtocol.ToString());
                                            throw new Exception("DFCDatagrammer.ParseTE: FieldName=" + fieldTe.FieldName + " konnte nicht geparst werden. Fehlende Daten");
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("DFCDatagrammer.ParseTE: FieldName=" + matchFieldName + " konnte nicht geparst werden.");
                                    }
                                    break;
                                // Unknown ZK fields are stored under the upper-cased name.
                                default:
                                    TE.TEExtended[matchFieldName] = strExtracted;
                                    break;
                            }
                            break;
                        default:
                            // Layouts other than TE_AE4 and TE_ZK4 cannot be interpreted and abort
                            // parsing.
                            throw new Exception("DFCDatagrammer.ParseTE: Unbekannter StrukturName=" + TEStructType.ToString());
                    }
                }

                if (is_ZK)
                {
                    bool isPhgReader = false;
                    // The reader counts as Phg only when exactly one CardReaders row matches the
                    // device id and its ReaderType contains "Phg" in any casing. With TEDeviceId
                    // -1 no row matches, so the flag stays false.
                    DataRow[] drReader = DeviceData.DeviceDataSet.Tables["CardReaders"].Select("DeviceId = " + TE.TEDeviceId.ToString().Trim());
                    if (drReader.Length == 1 && !drReader[0].IsNull("ReaderType") && Convert.ToString(drReader[0]["ReaderType"]).IndexOf("Phg", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (!string.IsNullOrEmpty(Convert.ToString(drReader[0]["ReaderType"])))
                        {
                            isPhgReader = true;
                        }
                    }
                    // getZKTEventType sets TESubType and may replace TEDeviceId with the
                    // entrance's card reader or door. For that reason the subtype checks below
                    // come after it.
                    TE.TEventType = (int)getZKTEventType(lastParsedTm, lastUsedTm, isPhgReader);
                    // For these four subtype numbers the PIN field is marked as card-based. A
                    // KENNUNG state of 30 instead marks a pincode entry at the door.
                    if (TE.TESubType == 25 || TE.TESubType == 11 || TE.TESubType == 12 || TE.TESubType == 4)
                    {
                        TE.TEPIN = "Card";
                        if (lastParsedTm == 30)
                        {
                            TE.TECardCode = "Pincode";
                            TE.TEPIN = "Door";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The raw buffer travels with the exception so the caller can log or store the
                // failed record. throw keeps the original stack trace.
                e.Data.Add("buf", buf);
                throw;
            }
        }

        /// <summary>
        /// Builds one IDCards record from a card row. Fields are written in ListFields key order:
        /// Cardcode, Description and Pin are filled, and any other field becomes all NUL. Each
        /// value is cut to FieldLen - 1 characters and NUL-padded to exactly FieldLen, so at least
        /// one NUL ends every field. With FieldLen 8, "ABCDEF123" becomes "ABCDEF1\0". The out id
        /// receives the shortened, unpadded card code.
        /// </summary>
        public override string BuildCard(DataRow card, string firmwareVersion, Teletype teletype, out string id)
        {
            id = string.Empty;
            string strCard = "";
            // The card code is trimmed and upper-cased, so hex codes entered in lower case produce
            // the same record.
            string strCardcode = card["CardCode"].ToString().Trim().ToUpper();
            string strName;
            string strPin = "";

            // A card without a Description shows its card code as its name.
            if (!card.IsNull("Description"))
            {
                strName = card["Description"].ToString().Trim();
            }
            else
            {
                strName = card["CardCode"].ToString().Trim().ToUpper();
            }

            // A null or blank PIN leaves strPin empty, so the Pin field is written as FieldLen NUL
            // characters.
            if (!card.IsNull("PIN") && !string.IsNullOrWhiteSpace(card["PIN"].ToString()))
            {
                strPin = card["PIN"].ToString().Trim();
            }

            // The IDCards layout must exist in ListDefs; a missing entry makes the indexer throw.
            ListStruct lS = ListDefs[DFCStructureNames.IDCards.ToString()];
            foreach (KeyValuePair<int, FieldStruct> fKvp in lS.ListFields)
            {
                FieldStruct f = fKvp.Value;

                if (f.FieldName.Equals("Cardcode", StringComparison.OrdinalIgnoreCase))
                {
                    if (strCardcode.Length > (f.FieldLen - 1))
                    {
                        // Remove keeps the first FieldLen - 1 characters and reserves the last
                        // position for the terminating NUL.
                        strCardcode = strCardcode.Remove(f.FieldLen - 1);
                    }
                    id = strCardcode;
                    strCard += strCardcode.PadRight(f.FieldLen, '\0');
                }
                else if (f.FieldName.Equals("Description", StringComparison.OrdinalIgnoreCase))
                {
                    if (strName.Length > (f.FieldLen - 1))
                    {
                        strName = strName.Remove(f.FieldLen - 1);
                    }
                    strCard += strName.PadRight(f.FieldLen, '\0');
                }
                else if (f.FieldName.Equals("Pin", StringComparison.OrdinalIgnoreCase))
                {
                    if (strPin.Length > (f.FieldLen - 1))
                    {
                        strPin = strPin.Remove(f.FieldLen - 1);
                    }
                    strCard += strPin.PadRight(f.FieldLen, '\0');
                }
                else
                {
                    // Unhandled fields are still written at full width, so the offsets of later
                    // fields stay correct.
                    strCard += string.Empty.PadRight(f.FieldLen, '\0');
                }
            }

            return strCard;
        }

        /// <summary>
        /// Builds InfoSelectList records, one per text line, for a card. Each record has the card
        /// code, the line text and NUL-filled remaining fields, using the same FieldLen - 1
        /// truncation rule as BuildCard. lines returns how many records were concatenated into the
        /// result.
        /// </summary>
        public override string BuildAccountInfo(DataRow card, DataTable infoSelectList, out int lines)
        {
            string strInfoSelectRow = "";
            string strCardcode = card["CardCode"].ToString().Trim().ToUpper();
            string strAccountTime = "";
            bool noAccountTime = false, noInformations = false;
            lines = 0;
            List<string> accountInfoList = new List<string>();

            // noInformations becomes true only when PermKeyInfo is 1. Which text lines are sent
            // depends on this flag and on AccountTime.
            if (!card.IsNull("PermKeyInfo") && Convert.ToInt32(card["PermKeyInfo"]) == 1)
            {
                noInformations = true;
            }

            if (card.IsNull("AccountTime"))
            {
                // Without an account time a single fixed text is sent, and the account values are
                // skipped.
                strAccountTime = "keine Informationen";
                noAccountTime = true;
            }
            else
            {
                DateTime accTime = Convert.ToDateTime(card["AccountTime"]);
                // Uses the first two characters of the culture's long date plus the short date.
                // Under a German culture a Friday, 15 March 2024 gives "Fr, 15.03.2024".
                strAccountTime = accTime.ToString("D").Substring(0, 2) + ", " + accTime.ToShortDateString();
            }

            if (!noInformations)
            {
                // When PermKeyInfo is not 1, this fixed text replaces the time and becomes the
                // only line sent.
                strAccountTime = "keine Erlaubnis";
            }

            // Account values are listed only when PermKeyInfo is 1 and AccountTime is set. Every
            // other combination sends the single text chosen above.
            if (noAccountTime || !noInformations)
            {
                accountInfoList.Add(strAccountTime);
            }
            else
            {
                // At most five info rows are used. Row c pairs its EntryText with card column
                // Account(c+1), so the third row reads column Account3.
                for (int c = 0; c < infoSelectList.Rows.Count && c < 5; c++)
                {
                    string strAccountRowInfo = "";
                    string strAccountData = "Account" + (c + 1).ToString();
                    DataRow rAccount = infoSelectList.Rows[c];
                    string strRowName = Convert.ToString(rAccount["EntryText"]).Trim();

                    // Null or blank account values produce no line, so fewer than five lines, or
                    // none at all, can result.
                    if (!card.IsNull(strAccountData))
                    {
                        string strRowData = Convert.ToString(card[strAccountData]).Trim();
                        if (!strRowData.Equals(""))
                        {
                            // A line reads like "Saldo: 12,5 (Fr, 15.03.2024)". Lines longer than
                            // the AccountInfo field are cut below.
                            strAccountRowInfo = strRowName + ": " + Convert.ToString(card[strAccountData]).Trim() + " (" + strAccountTime + ")";
                            accountInfoList.Add(strAccountRowInfo);
                        }
                    }
                }
            }

            ListStruct lS = ListDefs[DFCStructureNames.InfoSelectList.ToString()];
            foreach (string strInsert in accountInfoList)
            {
                foreach (KeyValuePair<int, FieldStruct> fKvp in lS.ListFields)
                {
                    if (fKvp.Value.FieldName.Equals("Cardcode", StringComparison.OrdinalIgnoreCase))
                    {
                        if (strCardcode.Length > (fKvp.Value.FieldLen - 1))
                        {
                            strCardcode = strCardcode.Remove(fKvp.Value.FieldLen - 1);
                        }
                        // strCardcode is overwritten with its padded form. On the next line it is
                        // longer than FieldLen - 1, gets cut back and padded again, which
                        // reproduces the same field.
                        strCardcode = strCardcode.PadRight(fKvp.Value.FieldLen, '\0');
                        strInfoSelectRow += strCardcode;
                    }
                    else if (fKvp.Value.FieldName.Equals("AccountInfo", StringComparison.OrdinalIgnoreCase))
                    {
                        string strPushText = strInsert;
                        if (strPushText.Length > (fKvp.Value.FieldLen - 1))
                        {
                            strPushText = strPushText.Remove(fKvp.Value.FieldLen - 1);
                        }
                        strInfoSelectRow += strPushText.PadRight(fKvp.Value.FieldLen, '\0');
                    }
                    else
                    {
                        strInfoSelectRow += string.Empty.PadRight(fKvp.Value.FieldLen, '\0');
                    }
                }
            }

            // lines started at 0, so it equals the number of records in the returned string.
            lines = lines + accountInfoList.Count;
            return strInfoSelectRow;
        }

        /// <summary>
        /// Generiert einen Zeilendatensatz für die uebergebene Tabelle.
        /// </summary>
        /// <param name="r">Datenzeile</param>
        /// <param name="fields">gewünschtes Format</param>
        /// <param name="lineCount">die aktuelle Zeile (falls Schlüssel fehlt)</param>
        /// <returns>Datensatzstring</returns>
        public override string BuildListEntry(DataRow r, SortedDictionary<int, FieldStruct> fields, int lineCount)
        {
            // Every value follows the usual list rule: at most FieldLen - 1 characters plus NUL
            // padding to FieldLen. EntryKey, EntryText and CardCode are cast with (string), so
            // those columns must hold strings when they are not null.
            string listEntry = "";
            string key = lineCount.ToString();

            if (!r.IsNull("EntryKey"))
            {
                key = ((string)r["EntryKey"]).Trim();
            }

            // A row without EntryText still produces a readable entry, using this fixed text.
            string text = "keine Daten vorhanden";

            if (!r.IsNull("EntryText"))
            {
                text = ((string)r["EntryText"]).Trim();
            }

            string cardcode = string.Empty;

            if (!r.IsNull("CardCode"))
            {
                cardcode = ((string)r["CardCode"]).Trim();
            }

            // Fields are emitted in key order of the sorted dictionary, which fixes the byte
            // layout of the entry.
            foreach (KeyValuePair<int, FieldStruct> fKvp in fields)
            {
                if (fKvp.Value.FieldName.Equals("EntryKey", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Length > (fKvp.Value.FieldLen - 1))
                    {
                        key = key.Remove(fKvp.Value.FieldLen - 1);
                    }
                    listEntry += key.PadRight(fKvp.Value.FieldLen, '\0');
                }
                else if (fKvp.Value.FieldName.Equals("EntryText", StringComparison.OrdinalIgnoreCase))
                {
                    if (text.Length > (fKvp.Value.FieldLen - 1))
                    {
                        text = text.Remove(fKvp.Value.FieldLen - 1);
                    }
                    listEntry += text.PadRight(fKvp.Value.FieldLen, '\0');
                }
                else if (fKvp.Value.FieldName.Equals("CardCode", StringComparison.OrdinalIgnoreCase))
                {
                    if (cardcode.Length > (fKvp.Value.FieldLen - 1))
                    {
                        cardcode = cardcode.Remove(fKvp.Value.FieldLen - 1);
                    }
                    listEntry += cardcode.PadRight(fKvp.Value.FieldLen, '\0');
                }
                else
                {
                    // Unknown fields keep their width as NUL characters, so the positions of later
                    // fields do not shift.
                    listEntry += string.Empty.PadRight(fKvp.Value.FieldLen, '\0');
                }
            }

            return listEntry;
        }

        /// <summary>
        /// Resolves a list name to its structure and delegates to the overload. Enum.Parse throws
        /// for names outside DFCStructureNames, and such errors reach the caller unchanged.
        /// </summary>
        public override object BuildList(string listName, params object[] para)
        {
            object listTable = null;

            try
            {
                DFCStructureNames structureName = (DFCStructureNames)Enum.Parse(typeof(DFCStructureNames), listName);
                ListStruct selectedStructure = (ListStruct)DeviceData.GetStructureObject(structureName.ToString());
                listTable = BuildList(selectedStructure, para);
            }
            catch (Exception ex)
            {
                throw;
            }
            return listTable;
        }

        /// <summary>
        /// Builds the list records for one structure and returns a Hashtable keyed by
        /// DFCStructureNames, each value a List&lt;string&gt; of records. The Reader case adds
        /// three keys: Reader, Action and Event. Every other handled case adds a single key, and
        /// structure types without a case return an empty Hashtable. Records here use FieldLen + 1
        /// width per field.
        /// </summary>
        public override object BuildList(ListStruct lStructure, params object[] para)
        {
            Hashtable listenObjektesHashtable = new Hashtable();
            List<string> lReaders, lActions, lEvents;
            // Used by both the Time and the Holiday case. Only one case runs per call, so the list
            // always starts empty.
            List<string> lForHoliday = new List<string>();

            try
            {
                // Parameter:
                // para[0]:		Table mit. Zu übertragenden Daten
                DFCStructureNames LngStructuretype;
                // The TryParse result is ignored; a name that does not parse leaves the enum's
                // zero value.
                Enum.TryParse(lStructure.ListName, out LngStructuretype);

                DataTable dtReader;
                List<DataRow> dtReaderRows;
                int refAction, refLocation, refReader;

                switch (LngStructuretype)
                {
                    case DFCStructureNames.Reader:
                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Reader erzeugen", DeviceData.DeviceID, _DeviceProtocol.ToString());
                        #region lReader

                        // The table is named after the structure, which is how getZKTEventType and
                        // the entrance loop below find it again in dsStructures.
                        dtReader = new DataTable(lStructure.ListName);
                        dtReaderRows = new List<DataRow>();

                        try
                        {
                            // Holds only the ID column, which becomes the single primary key used
                            // by Rows.Find and Rows.Contains later in this case.
                            DataColumn[] keyBuilder = new DataColumn[1];

                            foreach (FieldStruct f in lStructure.ListFields.Values)
                            {
                                switch (f.FieldType)
                                {
                                    case (int)FieldDataTypes.Binary:
                                    case (int)FieldDataTypes.Integra:
                                        DataColumn d = new DataColumn(f.FieldName);

                                        if (f.FieldName.Equals("ID", StringComparison.OrdinalIgnoreCase) && lStructure.ListName.Equals(DFCStructureNames.Reader.ToString(), StringComparison.OrdinalIgnoreCase))
                                        {
                                            d.DataType = typeof(string);
                                            // The ID column is non-null and unique. A second
                                            // DeviceChilds row with the same DeviceId therefore
                                            // throws and aborts the Reader build.
                                            d.AllowDBNull = false;
                                            d.Unique = true;
                                            keyBuilder[0] = d;
                                        }

                                        if (f.FieldName.Equals("TM", StringComparison.OrdinalIgnoreCase) && lStructure.ListName.Equals(DFCStructureNames.Reader.ToString(), StringComparison.OrdinalIgnoreCase))
                                        {
                                            // TM stays text so that leading zeros survive, e.g.
                                            // "051" rather than 51.
                                            d.DataType = typeof(string);
                                        }
                                        else
                                        {
                                            d.DataType = typeof(Int64);
                                        }

                                        dtReader.Columns.Add(d);
                                        break;

                                    // Char fields become strings and Date fields DateTime. Other
                                    // field types get no column at all.
                                    case (int)FieldDataTypes.Char:
                                        dtReader.Columns.Add(f.FieldName, typeof(string));
                                        break;

                                    case (int)FieldDataTypes.Date:
                                        dtReader.Columns.Add(f.FieldName, typeof(DateTime));
                                        break;
                                }
                            }

                            if (lStructure.ListName.Equals(DFCStructureNames.Reader.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                dtReader.PrimaryKey = keyBuilder;
                            }

                            // A table left over from an earlier build is removed first, since
                            // adding a second table with the same name would throw.
                            if (dsStructures.Tables.Contains(dtReader.TableName))
                            {
                                dsStructures.Tables.Remove(dtReader.TableName);
                            }
                            dsStructures.Tables.Add(dtReader);
                        }
                        catch (Exception e)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Struktur Reader. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            throw new Exception("Struktur Reader", e);
                        }

                        DataTable dtAction;
                        ListStruct lActionStruct;
                        // Creates empty Action and Event tables whose primary key spans every
                        // column. These tables are filled by the entrance and no-entrance loops
                        // below.
                        dtAction = GenerateTableFromStructure(DFCStructureNames.Action, dsStructures, out lActionStruct);

                        DataTable dtEvent;
                        ListStruct lEventStruct;
                        dtEvent = GenerateTableFromStructure(DFCStructureNames.Event, dsStructures, out lEventStruct);

                        // Readertabelle erstellen
                        if (DeviceData.DeviceDataSet.Tables["DeviceChilds"] != null)
                        {
                            // All DeviceChilds rows are processed in one try block, so a single
                            // bad row aborts the whole Reader build with "Daten Reader".
                            try
                            {
                                if (DeviceData.DeviceDataSet.Tables["DeviceChilds"].Rows.Count == 0)
                                {
                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Keine angeschlossene Hardware gefunden (DeviceChilds).", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                }
                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Anzahl Datensätze DeviceChilds = " + DeviceData.DeviceDataSet.Tables["DeviceChilds"].Rows.Count.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());

                                foreach (DataRow rHardware in DeviceData.DeviceDataSet.Tables["DeviceChilds"].Rows)
                                {
                                    // Null for devices that are neither card readers, Phg
                                    // interfaces, closing devices nor Wavenet interfaces, and for
                                    // devices without a matching detail row.
                                    DataRow hwDetails = GetHardwareDetails(rHardware);

                                    DataRow rReader = dtReader.NewRow();
                                    rReader["Id"] = rHardware["DeviceId"];
                                    // Zm is always 1 for generated reader rows.
                                    rReader["Zm"] = 1;

                                    // "320" marks a row whose address could not be derived from
                                    // hardware details. Such a row is kept only at ParLevel 0.
                                    string strAntAbout = "320";
                                    if (hwDetails != null)
                                    {
                                        TSTerminalConnectionTypes hwConnType = TSTerminalConnectionTypes.Internal;
                                        if (!hwDetails.IsNull("ConnectionType"))
                                        {
                                            Int32 iConnType = Convert.ToInt32(hwDetails["ConnectionType"]);

                                            // Devices wired internally are left out completely. If
                                            // ConnectionType is null, hwConnType stays Internal,
                                            // but the device is not skipped and continues in the
                                            // non-RS232 branch.
                                            if (Enum.TryParse<TSTerminalConnectionTypes>(iConnType.ToString(), true, out hwConnType) && hwConnType == TSTerminalConnectionTypes.Internal)
                                            {
                                                // Wenn Leser angeschlossen aber nicht parametriert, dann wird dieser nun übersprungen.
                                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "ConnectionType intern. DeviceId=" + Convert.ToString(rHardware["DeviceId"]), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                                continue;
                                            }
                                        }

                                        if (hwConnType == TSTerminalConnectionTypes.RS232)
                                        {
                                            if (!hwDetails.IsNull("SubDeviceAdress"))
                                            {
                                                // The own address is padded to two digits, e.g. 5
                                                // becomes "05", or "00" when unset. It is replaced
                                                // below by the parent's address when there is a
                                                // parent module.
                                                strAntAbout = hwDetails["SubDeviceAdress"].ToString().Trim().PadLeft(2, '0');
                                            }
                                            else
                                            {
                                                strAntAbout = "00";
                                            }

                                            int parentId = 0;
                                            if (!rHardware.IsNull("Parent"))
                                            {
                                                parentId = Convert.ToInt32(rHardware["Parent"]);
                                            }

                                            // An RS232 device hung directly on the master only
                                            // logs an error and keeps its own address.
                                            if (parentId == DeviceData.DeviceID)
                                            {
                                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "RS232-Anschluss an Master nicht erlaubt. Parametrierung prüfen. DeviceId=" + Convert.ToString(rHardware["DeviceId"]), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                            }
                                            else
                                            {
                                                // parentRow[0] throws if the parent id is missing
                                                // from DeviceChilds; the catch below then aborts the
                                                // Reader build.
                                                DataRow[] parentRow = DeviceData.DeviceDataSet.Tables["DeviceChilds"].Select("DeviceId=" + parentId.ToString().Trim());
                                                DataRow parentDetails = GetHardwareDetails(parentRow[0]);

                                                if (parentDetails != null)
                                                {
                                                    if (!parentDetails.IsNull("SubDeviceAdress"))
                                                    {
                                                        strAntAbout = parentDetails["SubDeviceAdress"].ToString().Trim().PadLeft(2, '0');
                                                    }
                                                    else
                                                    {
                                                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Keine SubdeviceAdress des Parent=" + parentId.ToString() + " gefunden. DeviceId=" + Convert.ToString(rHardware["DeviceId"]), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                                    }
                                                }
                                                else
                                                {
                                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Keine Hardwaredetails für Parent=" + parentId.ToString() + " gefunden. DeviceId=" + Convert.ToString(rHardware["DeviceId"]), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (!hwDetails.IsNull("SubDeviceAdress"))
                                            {
                                                strAntAbout = hwDetails["SubDeviceAdress"].ToString().Trim().PadLeft(2, '0');
                                            }
                                            else
                                            {
                                                // Phg and Wavenet interfaces without an address are
                                                // skipped silently. Every other device without an
                                                // address is logged and skipped.
                                                if ((Convert.ToInt32(rHardware["DeviceBaseType"]) & (int)TSDeviceBaseTypes.PhgReaderInterface) != 0
                                                    || (Convert.ToInt32(rHardware["DeviceBaseType"]) & (int)TSDeviceBaseTypes.WavenetReaderInterface) != 0)
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Keine SubdeviceAdress. DeviceId=" + Convert.ToString(rHardware["DeviceId"]), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                                    continue;
                                                }
                                            }
                                        }

                                        // The third TM digit encodes the connection: address 5
                                        // over RS232 gives "051", and address 12 otherwise gives
                                        // "120".
                                        strAntAbout += hwConnType == TSTerminalConnectionTypes.RS232 ? "1" : "0";
                                    }

                                    rReader["Tm"] = strAntAbout;
                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Hinzufügen zu Readertabelle. TM= " + strAntAbout + ", Id=" + Convert.ToString(rReader["Id"]) + ", ParLevel=" + Convert.ToString(rHardware["ParLevel"]), DeviceData.DeviceID, _DeviceProtocol.ToString());

                                    // The master level, ParLevel 0, is always inserted at position
                                    // 0, even when it still has "320". Inserting at 0 each time
                                    // reverses the order of several ParLevel 0 rows.
                                    if (Convert.ToInt32(rHardware["ParLevel"]) == 0)
                                    {
                                        dtReader.Rows.InsertAt(rReader, 0);
                                    }
                                    else if (strAntAbout != "320")
                                    {
                                        dtReader.Rows.Add(rReader);
                                    }
                                }

                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Readertabelle generiert. Datensätze=" + dtReader.Rows.Count.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            }
                            catch (Exception e)
                            {
                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Daten Reader. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                throw new Exception("Daten Reader", e);
                            }
                        }
                        else
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Tabelle DeviceChilds nicht im Dataset gefunden.", DeviceData.DeviceID, _DeviceProtocol.ToString());
                        }

                        // Each ParentEntrances row links a reader and a door of one entrance. The
                        // loop turns these rows into actions or events and adjusts the Reader
                        // rows.
                        DataView dv = new DataView(DeviceData.DeviceDataSet.Tables["ParentEntrances"]);
                        refAction = 0;
                        // Counter for new action ids when the reader row has no action yet.
                        // refAction keeps the last id used, and the no-entrance sections continue
                        // from it.
                        int refActionCount = 0;

                        // Actions und Events bedienen
                        try
                        {
                            foreach (DataRowView rView in dv)
                            {
                                int actDoorId = Convert.ToInt32(rView["DoorId"]);
                                int actReaderId = Convert.ToInt32(rView["ReaderId"]);
                                TSTerminalConnectionTypes actReaderConnType = TSTerminalConnectionTypes.Internal;

                                if (!rView.Row.IsNull("ReaderConnType"))
                                {
                                    int iconn = Convert.ToInt32(rView["ReaderConnType"]);
                                    Enum.TryParse(iconn.ToString(), true, out actReaderConnType);
                                }

                                // parentId becomes the Reader-table id that gets the action,
                                // location and PIN. It starts at the reader and may move to the
                                // reader's parent or to the door below.
                                int parentId = Convert.ToInt32(rView["ReaderId"]);

                                // Wenn Leser keine Adresse hat, die Zeile löschen für alle Fälle
                                if (rView.Row.IsNull("ReaderAdress") || rView.Row.IsNull("ReaderConnType") || actReaderConnType == TSTerminalConnectionTypes.Internal)
                                {
                                    // An internal reader, or one without address or connection
                                    // type, gets no Reader row of its own. Its row is removed and
                                    // the entrance is attached to ReaderParent instead. This does
                                    // not happen when the connection type is RS232.
                                    if (actReaderConnType != TSTerminalConnectionTypes.RS232)
                                    {
                                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "CardReader=" + parentId.ToString() + " intern.", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                        DataRow hwRow = dtReader.Rows.Find(parentId);
                                        if (hwRow != null)
                                        {
                                            dtReader.Rows.Remove(hwRow);
                                            // AcceptChanges commits the removal so the row is
                                            // really gone from the table before the Find and
                                            // DataView lookups that follow.
                                            dtReader.AcceptChanges();
                                        }
                                        parentId = Convert.ToInt32(rView["ReaderParent"]);
                                        actReaderId = Convert.ToInt32(rView["ReaderParent"]);
                                    }
                                }

                                TSDeviceTypes actReaderType = TSDeviceTypes.ReaderTSTMR33L;

                                if (!rView.Row.IsNull("ReaderType"))
                                {
                                    Enum.TryParse(rView["ReaderType"].ToString(), true, out actReaderType);
                                }

                                if (!rView.Row.IsNull("ReaderAdress") && !rView.Row.IsNull("DoorAdress"))
                                {
                                    // The same-address rule only applies when the reader is not
                                    // connected over RS232.
                                    if (actReaderConnType != TSTerminalConnectionTypes.RS232)
                                    {
                                        // Wenn Reader und Tür die gleiche Adresse haben,
                                        // wurde davon ausgegangen, dass es sich hierbei um ein PHG-Gerät handelt und nur der Reader erzeugt.
                                        // HWM kann aber auch Doorfreigaben machen.
                                        // Wahrscheinlicher ist eine Doorfreigabe, daher wird nun das Relais bedient.
                                        if (Convert.ToInt32(rView["ReaderAdress"]) == Convert.ToInt32(rView["DoorAdress"]))
                                        {
                                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "CardReader = " + Convert.ToString(rView["ReaderId"]).Trim() + " und Door = " + Convert.ToString(rView["DoorId"]).Trim() + "mit gleicher Adresse.", DeviceData.DeviceID, _DeviceProtocol.ToString());

                                            if (actReaderType == TSDeviceTypes.ReaderPhg)
                                            {
                                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "ReaderType Phg. DeviceId=" + Convert.ToString(rView["ReaderId"]), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                            }

                                            // The reader row is dropped and the door takes over as
                                            // reader, action target and door. The action's
                                            // RefReader and the Reader row lookup then both use
                                            // DoorId.
                                            DataRow hwRow = dtReader.Rows.Find(Convert.ToInt32(rView["ReaderId"]));
                                            if (hwRow != null)
                                            {
                                                dtReader.Rows.Remove(hwRow);
                                                dtReader.AcceptChanges();
                                            }
                                            parentId = Convert.ToInt32(rView["DoorId"]);
                                            actReaderId = Convert.ToInt32(rView["DoorId"]);
                                            actDoorId = Convert.ToInt32(rView["DoorId"]);
                                        }
                                    }
                                }

                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Id für Reader ermittelt, generiere Action", DeviceData.DeviceID, _DeviceProtocol.ToString());

                                TSDeviceTypes actDoorType = TSDeviceTypes.DoorTSTMR33TM;

                                if (!rView.Row.IsNull("DoorType"))
                                {
                                    Enum.TryParse(rView["DoorType"].ToString(), true, out actDoorType);
                                }

                                TSTerminalConnectionTypes actDoorConnType = TSTerminalConnectionTypes.Internal;

                                if (!rView.Row.IsNull("DoorConnType"))
                                {
                                    int iconn = Convert.ToInt32(rView["DoorConnType"]);
                                    Enum.TryParse(iconn.ToString(), true, out actDoorConnType);
                                }

                                // Wenn Relais keine Adresse hat, die Zeile löschen für alle Fälle
                                if (rView.Row.IsNull("DoorAdress") || rView.Row.IsNull("DoorConnType") || actDoorConnType == TSTerminalConnectionTypes.Internal)
                                {
                                    // An internal door, or one without address or connection type,
                                    // loses its own Reader row. The action then switches its relay
                                    // target to DoorParent.
                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Door = " + actDoorId.ToString() + " Relais intern.", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                    DataRow hwRow = dtReader.Rows.Find(actDoorId);
                                    if (hwRow != null)
                                    {
                                        dtReader.Rows.Remove(hwRow);
                                        dtReader.AcceptChanges();
                                    }

                                    actDoorId = Convert.ToInt32(rView["DoorParent"]);
                                }

                                refLocation = 0;
                                refReader = 0;
                                // The general PIN is carried in refReader and written to
                                // PinGeneral. Convert.ToInt32 throws for a non-numeric PIN, which
                                // aborts the whole action loop.
                                if (!rView.Row.IsNull("Pin"))
                                {
                                    string strPin = rView["Pin"].ToString().Trim();
                                    if (!string.IsNullOrEmpty(strPin))
                                    {
                                        refReader = Convert.ToInt32(strPin);
                                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Generalpin für Id=" + parentId.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                    }
                                }

                                // The DataView searches the same table object as dtReader, so
                                // removals committed above are already reflected.
                                DataView actReaderHw = new DataView(dsStructures.Tables[DFCStructureNames.Reader.ToString()], "Id = " + parentId.ToString().Trim(), "", DataViewRowState.CurrentRows);
                                if (actReaderHw.Count < 1)
                                {
                                    // When no Reader row remains for the resolved id, the entrance
                                    // produces neither an action nor an event.
                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "ReaderId = " + parentId.ToString() + " nicht gefunden!", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                }
                                else
                                {
                                    if (actReaderHw.Count > 1)
                                    {
                                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "ReaderId = " + parentId.ToString() + " mehrfach gefunden! Dies führt möglicherweise zu Fehlverhalten", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                    }

                                    TSDeviceBaseTypes actReaderBaseType = TSDeviceBaseTypes.Unknown;
                                    Int32 iBaseType = Convert.ToInt32(rView["ReaderBaseType"]);
                                    Enum.TryParse(iBaseType.ToString(), true, out actReaderBaseType);

                                    // An action id already stored on the reader row is reused. If
                                    // two entrance rows resolve to reader 17, the first takes id 1
                                    // from the counter and stores it, and the second finds 1 and
                                    // reuses it. DI readers always take a new id.
                                    if (!actReaderHw[0].Row.IsNull("RefAction") && Convert.ToInt32(actReaderHw[0]["RefAction"]) != 0 && actReaderBaseType != TSDeviceBaseTypes.DI)
                                    {
                                        refAction = Convert.ToInt32(actReaderHw[0]["RefAction"]);
                                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "ActionId = " + refAction.ToString() + " gefunden.", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                    }
                                    else
                                    {
                                        refAction = ++refActionCount;
                                    }

                                    // BuildAction only creates the row; it is added below only if
                                    // it is new.
                                    DataRow rAction = BuildAction(dtAction, refAction, actDoorId, rView);
                                    // Every column is part of the Action primary key, so an action
                                    // equal in every field is added only once.
                                    if (!dtAction.Rows.Contains(rAction.ItemArray))
                                    {
                                        dtAction.Rows.Add(rAction);
                                    }

                                    // A normal reader gets its entrance, general PIN and action
                                    // written onto its Reader row. A DI reader instead gets an
                                    // Event that points at the action, and its Reader row is left
                                    // unchanged.
                                    if (actReaderBaseType != TSDeviceBaseTypes.DI)
                                    {
                                        refLocation = Convert.ToInt32(rView["EntranceId"]);
                                        actReaderHw[0]["RefLocation"] = refLocation;
                                        actReaderHw[0]["PinGeneral"] = refReader;
                                        actReaderHw[0]["RefAction"] = refAction;
                                    }
                                    else
                                    {
                                        DataRow rEvent = BuildEvent(dtEvent, refAction, actReaderId, rView);
                                        if (!dtEvent.Rows.Contains(rEvent.ItemArray))
                                        {
                                            dtEvent.Rows.Add(rEvent);
                                        }
                                    }
                                }
                            }
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Actions erzeugt. Anzahl=" + dtAction.Rows.Count.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                        }
                        catch (Exception e)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Daten Action. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            throw new Exception("Daten Action", e);
                        }

                        // Access-Ctrl. Hardware
                        try
                        {
                            // Doors without an entrance still need a Reader row and an Action.
                            // They are handled after the entrance loop so that existing Reader
                            // rows are found and reused.
                            if (DeviceData.DeviceDataSet.Tables.Contains("DeviceChildsDoorsNoEntrance"))
                            {
                                foreach (DataRow rAccessHardware in DeviceData.DeviceDataSet.Tables["DeviceChildsDoorsNoEntrance"].Rows)
                                {
                                    TSDeviceBaseTypes parBaseType = (TSDeviceBaseTypes)Enum.Parse(typeof(TSDeviceBaseTypes), Convert.ToInt32(rAccessHardware["DeviceBaseType"]).ToString());

                                    int parId = 0;
                                    if (rAccessHardware.IsNull("Parent"))
                                    {
                                        // Without a parent the device is its own anchor; otherwise
                                        // the parent is.
                                        parId = Convert.ToInt32(rAccessHardware["DeviceId"]);
                                    }
                                    else
                                    {
                                        parId = Convert.ToInt32(rAccessHardware["Parent"]);
                                    }

                                    int locationId = 0;
                                    string strTm = string.Empty;
                                    TSTerminalConnectionTypes conType = TSTerminalConnectionTypes.Internal;
                                    int relGbId = -1;

                                    // [0] throws when the Doors table has no row for the device.
                                    // The catch below only logs, so the remaining doors are
                                    // skipped while the Reader build continues.
                                    DataRowView dr = new DataView(DeviceData.DeviceDataSet.Tables["Doors"], "DeviceId=" + Convert.ToString(rAccessHardware["DeviceId"]), "", DataViewRowState.CurrentRows)[0];

                                    if (!dr.Row.IsNull("ConnectionType"))
                                    {
                                        Enum.TryParse(Convert.ToString(dr["ConnectionType"]), out conType);
                                    }

                                    // An internal relay is addressed through its parent module,
                                    // and a relay on a module by its own device id.
                                    if (conType == TSTerminalConnectionTypes.Internal)
                                    {
                                        relGbId = parId;
                                    }
                                    else // Relais am Modul
                                    {
                                        relGbId = Convert.ToInt32(dr["DeviceId"]);
                                    }

                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Aktion für DeviceId=" + relGbId.ToString() + " erzeugen.", DeviceData.DeviceID, _DeviceProtocol.ToString());

                                    // A Reader row is created only when none exists yet for that
                                    // id.
                                    if (!dtReader.Rows.Contains(relGbId))
                                    {
                                        if (!dr.Row.IsNull("SubDeviceAdress"))
                                        {
                                            locationId = Convert.ToInt32(dr["SubDeviceAdress"]);
                                        }
                                        else
                                        {
                                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Keinen Readersatz für DeviceId=" + relGbId.ToString() + " erzeugen, keine SubDeviceAdress. Action", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                            continue;
                                        }

                                        // A new row's TM is the two-digit address plus "0", e.g.
                                        // address 7 gives "070".
                                        strTm = locationId.ToString().Trim().PadLeft(2, '0');
                                        strTm += "0";

                                        DataRow rReader = dtReader.NewRow();
                                        rReader["Id"] = relGbId;
                                        rReader["Zm"] = 1;
                                        rReader["Tm"] = strTm;
                                        rReader["RefLocation"] = 0;
                                        rReader["RefAction"] = 0;
                                        rReader["PinGeneral"] = 0;

                                        dtReader.Rows.Add(rReader);
                                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "DeviceId=" + relGbId.ToString() + "zu Readerliste hinzugefügt." + relGbId.ToString().Trim(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                    }
                                    // ++refAction continues numbering from the last action id of
                                    // the entrance loop. PortOut is taken from the door's
                                    // ConnectionNo because the view comes from Doors.
                                    DataRow rAction = BuildAction(dtAction, ++refAction, relGbId, dr);
                                    if (!dtAction.Rows.Contains(rAction.ItemArray))
                                    {
                                        dtAction.Rows.Add(rAction);
                                    }
                                }
                            }
                            else
                            {
                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Tabelle DeviceChildsDoorsNoEntrance nicht im Dataset gefunden.", DeviceData.DeviceID, _DeviceProtocol.ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            // Failures in this section are only logged; the readers, actions and
                            // events already built are still sent.
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Doors ohne Entrances. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                        }

                        // Time-Ctrl. Hardware
                        try
                        {
                            // Card readers without an entrance are handled like the doors above,
                            // but they produce events instead of actions.
                            if (DeviceData.DeviceDataSet.Tables.Contains("DeviceChildsCardReadersNoEntrance"))
                            {
                                foreach (DataRow rAccessHardware in DeviceData.DeviceDataSet.Tables["DeviceChildsCardReadersNoEntrance"].Rows)
                                {
                                    TSDeviceBaseTypes parBaseType = (TSDeviceBaseTypes)Enum.Parse(typeof(TSDeviceBaseTypes), Convert.ToInt32(rAccessHardware["DeviceBaseType"]).ToString());

                                    int parId = 0;
                                    if (rAccessHardware.IsNull("Parent"))
                                    {
                                        parId = Convert.ToInt32(rAccessHardware["DeviceId"]);
                                    }
                                    else
                                    {
                                        parId = Convert.ToInt32(rAccessHardware["Parent"]);
                                    }

                                    int locationId = 0;
                                    string strTm = string.Empty;
                                    TSTerminalConnectionTypes conType = TSTerminalConnectionTypes.Internal;
                                    int trmGbId = -1;

                                    DataRowView dr = new DataView(DeviceData.DeviceDataSet.Tables["CardReaders"], "DeviceId=" + Convert.ToString(rAccessHardware["DeviceId"]), "", DataViewRowState.CurrentRows)[0];

                                    if (!dr.Row.IsNull("ConnectionType"))
                                    {
                                        Enum.TryParse(Convert.ToString(dr["ConnectionType"]), out conType);
                                    }

                                    if (conType == TSTerminalConnectionTypes.Internal)
                                    {
                                        // An internal reader is addressed through its parent
                                        // module, and a reader on a module by its own device id.
                                        trmGbId = parId;
                                    }
                                    else // Leser am Modul
                                    {
                                        trmGbId = Convert.ToInt32(dr["DeviceId"]);
                                    }

                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Event für DeviceId=" + trmGbId.ToString() + " erzeugen.", DeviceData.DeviceID, _DeviceProtocol.ToString());

                                    if (!dtReader.Rows.Contains(trmGbId))
                                    {
                                        if (!dr.Row.IsNull("SubDeviceAdress"))
                                        {
                                            locationId = Convert.ToInt32(dr["SubDeviceAdress"]);
                                        }
                                        else
                                        {
                                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Keinen Readersatz für DeviceId=" + trmGbId.ToString() + " erzeugen, keine SubDeviceAdress. Event", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                            continue;
                                        }

                                        strTm = locationId.ToString().Trim().PadLeft(2, '0');
                                        strTm += "0";

                                        DataRow rReader = dtReader.NewRow();
                                        rReader["Id"] = trmGbId;
                                        rReader["Zm"] = 1;
                                        rReader["Tm"] = strTm;
                                        rReader["RefLocation"] = 0;
                                        rReader["RefAction"] = 0;
                                        rReader["PinGeneral"] = 0;

                                        dtReader.Rows.Add(rReader);
                                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "DeviceId=" + trmGbId.ToString() + "zu Readerliste hinzugefügt." + trmGbId.ToString().Trim(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                    }

                                    // Ohne Event gibt es keinen Datensatz im TE.
                                    DataRow rEvent = BuildEvent(dtEvent, 0, trmGbId, dr);
                                    // Per the existing note, a reader needs an event to produce
                                    // bookings. The event carries action 0 and takes its PortIn
                                    // and time zone from the CardReaders row.
                                    if (!dtEvent.Rows.Contains(rEvent.ItemArray))
                                    {
                                        dtEvent.Rows.Add(rEvent);
                                    }
                                }
                            }
                            else
                            {
                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Tabelle DeviceChildsCardReadersNoEntrance nicht im Dataset gefunden.", DeviceData.DeviceID, _DeviceProtocol.ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "CardReader ohne Entrances. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                        }

                        // Tm-Liste für TE aufbauen
                        try
                        {
                            // The map is rebuilt only after all additions and removals, so it
                            // reflects the final Reader table. If two rows share a TM, the first
                            // in table order wins: "050" with ids 12 then 15 maps to 12.
                            tmList.Clear();
                            foreach (DataRow rTm in dtReader.Rows)
                            {
                                if (!tmList.ContainsKey(Convert.ToString(rTm["TM"])))
                                {
                                    tmList.Add(Convert.ToString(rTm["TM"]), Convert.ToInt32(rTm["Id"]));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "TM-Liste. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            throw new Exception("TM-Liste", e);
                        }

                        // The three tables are turned into records in their own layouts, and the
                        // Hashtable carries all three to the caller.
                        lReaders = BuildEntries(dtReader, lStructure);
                        listenObjektesHashtable.Add(DFCStructureNames.Reader, lReaders);
                        lActions = BuildEntries(dtAction, lActionStruct);
                        listenObjektesHashtable.Add(DFCStructureNames.Action, lActions);
                        lEvents = BuildEntries(dtEvent, lEventStruct);
                        listenObjektesHashtable.Add(DFCStructureNames.Event, lEvents);

                        #endregion
                        break;

                    case DFCStructureNames.Time:
                        #region lTime

                        // Reads the time intervals. Only zones collected earlier in
                        // timeZonesToGenerate are emitted, so a Time build before any Location or
                        // Reader build yields an empty list.
                        DataSet ds = DeviceData.GetAdditionalData(DFCStructureNames.Time);

                        // Zeitzonen generieren
                        try
                        {
                            foreach (int timeZone in timeZonesToGenerate)
                            {
                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Generiere Zeitzone = " + timeZone.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());

                                try
                                {
                                    // Selects all intervals of one zone; each interval becomes one
                                    // record.
                                    DataRow[] rows = ds.Tables[lStructure.ListName].Select("timezoneid = " + timeZone.ToString());

                                    foreach (DataRow rTimeInterval in rows)
                                    {
                                        // Every field is padded to FieldLen + 1 with NUL. Fields 0
                                        // to 3 are looked up by key, so the layout must define
                                        // those keys.
                                        string strTimeInterval = timeZone.ToString().Trim().PadRight(lStructure.ListFields[0].FieldLen + 1, '\0');
                                        // Bits 0x0002 to 0x0040 produce the digits 1 to 6, and bit
                                        // 0x0001 produces 7, always in that order. DayList 0x3E
                                        // gives "12345", and 0x41 gives "67".
                                        TSDayTypes actTimeIntervalDays = (TSDayTypes)Enum.Parse(typeof(TSDayTypes), Convert.ToInt32(rTimeInterval["DayList"]).ToString());
                                        string strDays = (((int)actTimeIntervalDays & 0x0002) > 0) ? "1" : "";
                                        strDays += (((int)actTimeIntervalDays & 0x0004) > 0) ? "2" : "";
                                        strDays += (((int)actTimeIntervalDays & 0x0008) > 0) ? "3" : "";
                                        strDays += (((int)actTimeIntervalDays & 0x0010) > 0) ? "4" : "";
                                        strDays += (((int)actTimeIntervalDays & 0x0020) > 0) ? "5" : "";
                                        strDays += (((int)actTimeIntervalDays & 0x0040) > 0) ? "6" : "";
                                        strDays += (((int)actTimeIntervalDays & 0x0001) > 0) ? "7" : "";

                                        if (string.IsNullOrEmpty(strDays))
                                        {
                                            // An interval with no day bits is still sent, with day
                                            // field "0".
                                            strDays = "0";
                                        }
                                        strTimeInterval += strDays.PadRight(lStructure.ListFields[1].FieldLen + 1, '\0');

                                        char[] splitChar = { ':' };
                                        string[] timeArr;

                                        string time = rTimeInterval["TimeFrom"].ToString().Trim();
                                        // An interval without TimeFrom is logged and produces no
                                        // record.
                                        if (string.IsNullOrEmpty(time))
                                        {
                                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + timeZone.ToString().Trim() + " IntervalId= " + Convert.ToInt32(rTimeInterval["TimeIntervalId"]).ToString() + " Keine TimeFrom im Intervall angegeben. Parametrierung prüfen?!", DeviceData.DeviceID, _DeviceProtocol.ToString());
                                        }
                                        else
                                        {
                                            // "8:30:00" splits to hour "08" and minute "30";
                                            // seconds are dropped. Without a colon the last two
                                            // characters are the minutes, so "830" gives "08:30".
                                            // Text shorter than two characters throws.
                                            if (time.Contains(":"))
                                            {
                                                timeArr = time.Split(splitChar);
                                                timeArr[0] = timeArr[0].PadLeft(2, '0');
                                            }
                                            else
                                            {
                                                timeArr = new string[2];

                                                // Sekunden werden hier nicht benötigt (momentan ;) )
                                                timeArr[1] = time.Substring(time.Length - 2);
                                                timeArr[0] = time.Remove(time.Length - 2).PadLeft(2, '0');
                                            }

                                            strTimeInterval += (timeArr[0] + ":" + timeArr[1]).PadRight(lStructure.ListFields[2].FieldLen + 1, '\0');

                                            time = rTimeInterval["TimeTo"].ToString().Trim();
                                            if (string.IsNullOrEmpty(time))
                                            {
                                                // A missing end time becomes "00:00".
                                                time = "00:00:00";
                                            }


                                            if (time.Contains(":"))
                                            {
                                                timeArr = time.Split(splitChar);
                                                timeArr[0] = timeArr[0].PadLeft(2, '0');
                                            }
                                            else
                                            {
                                                timeArr = new string[2];

                                                // Sekunden werden hier nicht benötigt (momentan ;) )
                                                timeArr[1] = time.Substring(time.Length - 2);
                                                timeArr[0] = time.Remove(time.Length - 2).PadLeft(2, '0');
                                            }

                                            strTimeInterval += (timeArr[0] + ":" + timeArr[1]).PadRight(lStructure.ListFields[3].FieldLen + 1, '\0');

                                            // strTimeInterval always holds at least the padded
                                            // zone id, so every interval that reaches this point
                                            // is added.
                                            if (!string.IsNullOrEmpty(strTimeInterval))
                                            {
                                                lForHoliday.Add(strTimeInterval);
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The catch is per zone: a failing interval skips the rest of
                                    // that zone, but other zones are still generated.
                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + timeZone.ToString().Trim() + " Fehler bei TimeInterval." + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                }
                            }

                            // The records are stored under the Time key even though the list
                            // variable is named for holidays.
                            listenObjektesHashtable.Add(LngStructuretype, lForHoliday);
                        }
                        catch (Exception e)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Time. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            throw new Exception("Time", e);
                        }
                        #endregion
                        break;

                    case DFCStructureNames.Location:
                        #region lLoc

                        // One record per AreaEntrances row: entrance id, access profile, access
                        // time zone and no-PIN time zone, each padded to FieldLen + 1.
                        List<string> lsLocs = new List<string>();

                        try
                        {
                            foreach (DataRow rArea in DeviceData.DeviceDataSet.Tables["AreaEntrances"].Rows)
                            {
                                int refLoc = Convert.ToInt32(rArea["EntranceId"]);
                                int refRest = Convert.ToInt32(rArea["AccessProfileId"]);

                                int refTimeZoneAccess = Convert.ToInt32(rArea["TimeZoneId"]);
                                // Without PIN handling the no-PIN zone equals the access zone.
                                int refTimeNoPin = refTimeZoneAccess;

                                // Terminal unterstützt nur 1 Pin-Gruppe pro Anlagenteil.
                                if (!rArea.IsNull("PinEnabled"))
                                {
                                    // With PinEnabled 1 the no-PIN zone comes from
                                    // TimeZoneIdNoPin, or is 0 when that is null. For example,
                                    // zone 3 with no TimeZoneIdNoPin gives the fields "3" and "0".
                                    int pinEnabled = Convert.ToInt32(rArea["PinEnabled"]);
                                    if (pinEnabled == 1)
                                    {
                                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Pin aktiviert.  Eingang=" + refLoc.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());

                                        if (!rArea.IsNull("TimeZoneIdNoPin"))
                                        {
                                            refTimeNoPin = Convert.ToInt32(rArea["TimeZoneIdNoPin"]);
                                        }
                                        else
                                        {
                                            refTimeNoPin = 0;  // Bedeutet immer kein Pin erfoderlich
                                        }
                                    }
                                }


                                // Zones used here are queued for the Time list; zone 0 is never
                                // queued. This is why Location has to be built before Time.
                                if (!timeZonesToGenerate.Contains(refTimeZoneAccess) && refTimeZoneAccess != 0)
                                {
                                    timeZonesToGenerate.Add(refTimeZoneAccess);
                                }
                                if (!timeZonesToGenerate.Contains(refTimeNoPin) && refTimeNoPin != 0)
                                {
                                    timeZonesToGenerate.Add(refTimeNoPin);
                                }

                                string strLoc = refLoc.ToString().Trim().PadRight(lStructure.ListFields[0].FieldLen + 1, '\0');
                                strLoc += refRest.ToString().Trim().PadRight(lStructure.ListFields[1].FieldLen + 1, '\0');
                                strLoc += refTimeZoneAccess.ToString().Trim().PadRight(lStructure.ListFields[2].FieldLen + 1, '\0');
                                strLoc += refTimeNoPin.ToString().Trim().PadRight(lStructure.ListFields[3].FieldLen + 1, '\0');

                                if (!string.IsNullOrEmpty(strLoc))
                                {
                                    lsLocs.Add(strLoc);
                                }
                            }

                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Location erzeugt. Anzahl=" + lsLocs.Count.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            listenObjektesHashtable.Add(LngStructuretype, lsLocs);
                        }
                        catch (Exception e)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Location. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            throw new Exception("Location", e);
                        }

                        #endregion
                        break;

                    case DFCStructureNames.Identification:
                        #region lId

                        List<string> lsIds = new List<string>();

                        try
                        {
                            // para[0] must be a DataTable of person rows; any other value throws
                            // and ends the case with "Identification".
                            DataTable personData = (DataTable)para[0];
                            foreach (DataRow rPerson in personData.Rows)
                            {
                                // The (string) cast throws for a null CardCode. It runs outside
                                // the per-card try, so it aborts the whole Identification list
                                // rather than one card.
                                string strCard = (string)rPerson["CardCode"];
                                try
                                {
                                    // Codes rejected by CheckCardCode are left out without a log
                                    // entry. Errors inside the inner try only skip that card.
                                    if (DeviceData.CheckCardCode(strCard))
                                    {
                                        string strId = BuildEntranceCardEntry(rPerson, lStructure);
                                        if (!string.IsNullOrEmpty(strId))
                                        {
                                            lsIds.Add(strId);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Fehler erzeugen Cardcode=" + strCard + "; " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                }
                            }
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Identication erzeugt. Anzahl=" + lsIds.Count.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            listenObjektesHashtable.Add(LngStructuretype, lsIds);
                        }
                        catch (Exception e)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Identification. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            throw new Exception("Identification", e);
                        }

                        #endregion
                        break;

                    case DFCStructureNames.Holiday:
                        #region lHl

                        try
                        {
                            // The holiday profile is built first; the Holidays table is then read
                            // from DeviceDataSet.
                            DeviceData.BuildHolidayProfile();

                            if (DeviceData.DeviceDataSet.Tables.Contains("Holidays"))
                            {
                                DataTable dtHoliday = DeviceData.DeviceDataSet.Tables["Holidays"];

                                foreach (DataRow rHoliday in dtHoliday.Rows)
                                {
                                    string strHoliday = string.Empty;
                                    try
                                    {
                                        // Dates are written as yyyy-MM-dd. The - in this custom
                                        // format is a literal, so the output does not depend on
                                        // culture separators.
                                        strHoliday = Convert.ToDateTime(rHoliday["HolidayDate"]).ToString("yyyy-MM-dd");

                                        // Normales Holiday
                                        int dayType = 0;
                                        int iOperation = 0;
                                        _ = Convert.ToInt32(rHoliday["Daytype"]) & 0x0100;

                                        // Each holiday is date, day type and operation, the last
                                        // two always "0", each padded to FieldLen + 1.
                                        string strHolidayComplete = strHoliday.PadRight(lStructure.ListFields[0].FieldLen + 1, '\0');
                                        strHolidayComplete += dayType.ToString().Trim().PadRight(lStructure.ListFields[1].FieldLen + 1, '\0');
                                        strHolidayComplete += iOperation.ToString().Trim().PadRight(lStructure.ListFields[2].FieldLen + 1, '\0');

                                        // A row that fails conversion is logged and skipped; the
                                        // other holidays are still sent.
                                        lForHoliday.Add(strHolidayComplete);
                                    }
                                    catch (Exception e)
                                    {
                                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Fehler erzeugen Day=" + strHoliday + "; " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                                    }
                                }
                                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Holiday erzeugt. Anzahl=" + lForHoliday.Count.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            }
                            // If no Holidays table exists, the key is added with an empty list.
                            listenObjektesHashtable.Add(LngStructuretype, lForHoliday);
                        }
                        catch (Exception e)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Holiday. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            throw new Exception("Holiday", e);
                        }

                        #endregion
                        break;

                    case DFCStructureNames.Event:
                        #region lEvent

                        List<string> lEvent = new List<string>();

                        try
                        {
                            // The Event structure sent on its own is always empty; real events
                            // come with the Reader build.
                            listenObjektesHashtable.Add(LngStructuretype, lEvent);
                        }
                        catch (Exception e)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Event. " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                            throw new Exception("Event", e);
                        }

                        #endregion
                        break;
                }
            }
            catch (Exception e)
            {
                throw;
            }

            return listenObjektesHashtable;
        }

        /// <summary>
        /// Finds the detail row for a DeviceChilds row by its DeviceBaseType bits. Card readers and
        /// Phg interfaces are looked up in CardReaders; closing devices and Wavenet interfaces in
        /// Doors. Returns the first match, or null when nothing matches or the type fits neither
        /// group.
        /// </summary>
        private DataRow GetHardwareDetails(DataRow hwRow)
        {
            DataRow[] AddHwInfos = null;

            // The card reader check comes first, so a type with bits from both groups is looked up
            // in CardReaders.
            if ((Convert.ToInt32(hwRow["DeviceBaseType"]) & (int)TSDeviceBaseTypes.CardReader) > 0 || (Convert.ToInt32(hwRow["DeviceBaseType"]) & (int)TSDeviceBaseTypes.PhgReaderInterface) > 0)
            {
                AddHwInfos = DeviceData.DeviceDataSet.Tables["CardReaders"].Select("DeviceId = " + Convert.ToString(hwRow["DeviceId"]));
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Cardreader = " + Convert.ToString(hwRow["DeviceId"]) + " in DeviceChilds gefunden", DeviceData.DeviceID, _DeviceProtocol.ToString());
            }
            else if ((Convert.ToInt32(hwRow["DeviceBaseType"]) & (int)TSDeviceBaseTypes.ClosingDevice) > 0 || (Convert.ToInt32(hwRow["DeviceBaseType"]) & (int)TSDeviceBaseTypes.WavenetReaderInterface) > 0)
            {
                AddHwInfos = DeviceData.DeviceDataSet.Tables["Doors"].Select("DeviceId = " + Convert.ToString(hwRow["DeviceId"]));
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Door " + Convert.ToString(hwRow["DeviceId"]) + " in DeviceChilds gefunden", DeviceData.DeviceID, _DeviceProtocol.ToString());
            }
            else
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Master " + Convert.ToString(hwRow["DeviceId"]) + " in DeviceChilds", DeviceData.DeviceID, _DeviceProtocol.ToString());
            }

            DataRow retVal = null;

            if (AddHwInfos != null && AddHwInfos.Length != 0)
            {
                retVal = AddHwInfos[0];
            }

            return retVal;
        }

        /// <summary>
        /// Creates, but does not add, an Action row for a reader or relay id. The entrance view's
        /// table decides the PortOut column: ConnectionNo for Doors rows, DoorNo for entrance rows.
        /// The unlocking time zone is recorded for the Time list.
        /// </summary>
        private DataRow BuildAction(DataTable tabAction, int refAction, int refReader, DataRowView entrance)
        {
            DataRow rAction = tabAction.NewRow();

            rAction["Id"] = refAction;
            rAction["RefReader"] = refReader;

            if (entrance.Row.Table.TableName.Equals("Doors", StringComparison.OrdinalIgnoreCase))
            {
                rAction["PortOut"] = entrance["ConnectionNo"];
            }
            else
            {   // from AreaEntrance
                rAction["PortOut"] = entrance["DoorNo"];
            }

            // Without UnblockingTime the default of 5 is used.
            int iElapse = 5;
            if (!entrance.Row.IsNull("UnblockingTime"))
            {
                iElapse = Convert.ToInt32(entrance["UnblockingTime"]);
            }

            // Elapse is five times the unblocking time: the default 5 gives 25, and 3 gives 15.
            rAction["Elapse"] = iElapse * 5;

            if (iElapse == 0)
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Tür = " + refReader.ToString() + " Freigabezeit = 0. Dauerfreigabe abhängig von Zeitzone.", DeviceData.DeviceID, _DeviceProtocol.ToString());
            }

            int refTime = 0;

            if (!entrance.Row.IsNull("UnLockingTimeZone"))
            {
                refTime = Convert.ToInt32(entrance["UnLockingTimeZone"]);
                // The unlocking zone is queued for the Time list. Unlike Location, a zone value of
                // 0 is queued here too.
                if (!timeZonesToGenerate.Contains(Convert.ToInt32(entrance["UnLockingTimeZone"])))
                {
                    timeZonesToGenerate.Add(Convert.ToInt32(entrance["UnLockingTimeZone"]));
                }

                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Tür = " + refReader.ToString() + " Freigabezeitzone=" + refTime.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
            }

            rAction["RefTime"] = refTime;

            return rAction;
        }

        /// <summary>
        /// Creates, but does not add, an Event row. When the view comes from CardReaders, PortIn
        /// and the zone come from ConnectionNo and TimeZoneId; otherwise they come from ReaderNo
        /// and ReaderTimeZone.
        /// </summary>
        private DataRow BuildEvent(DataTable tabEvent, int refAction, int refReader, DataRowView entrance)
        {
            DataRow rEvent = tabEvent.NewRow();

            //RefReader         Reader-Table Id
            //RefAction         Action Id
            //RefTime           Zeitplan ID
            //PortIn            Leserport
            string columnName = "TimeZoneId";

            rEvent["RefReader"] = refReader;
            rEvent["RefAction"] = refAction;

            if (entrance.Row.Table.TableName.Equals("CardReaders", StringComparison.OrdinalIgnoreCase))
            {
                columnName = "TimeZoneId";
                rEvent["PortIn"] = entrance["ConnectionNo"];
            }
            else
            { // from AreaEntrances
                columnName = "ReaderTimeZone";
                rEvent["PortIn"] = entrance["ReaderNo"];
            }

            // Zone 1 is the default when the chosen column is null. Because it is queued below,
            // zone 1 ends up in the Time list whenever such an event exists.
            int refTime = 1;

            if (!entrance.Row.IsNull(columnName))
            {
                refTime = Convert.ToInt32(entrance[columnName]);
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Eingangsüberwachung Reader = " + refReader.ToString() + " Zeitzone=" + refTime.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
            }

            // Every event's zone is queued, so the Time list covers all zones the events refer to.
            if (!timeZonesToGenerate.Contains(refTime))
            {
                timeZonesToGenerate.Add(refTime);
            }

            rEvent["RefTime"] = refTime;
            return rEvent;
        }

        /// <summary>
        /// Creates an empty table for a structure and registers it in dsStructures under the
        /// structure name. Every column becomes part of the primary key, which is what the
        /// Rows.Contains(ItemArray) duplicate checks in BuildList use.
        /// </summary>
        private DataTable GenerateTableFromStructure(DFCStructureNames listname, DataSet dsStructures, out ListStruct lStructure)
        {
            lStructure = (ListStruct)DeviceData.GetStructureObject(listname.ToString());
            DataTable retVal = new DataTable(lStructure.ListName);
            // Sized to the field count and filled by FieldPos, so FieldPos values must run from 0
            // to Count - 1 without gaps. Otherwise the indexer throws, or a null key entry makes
            // setting PrimaryKey fail; both are logged and wrapped.
            DataColumn[] keyBuilder = new DataColumn[lStructure.ListFields.Count];

            try
            {
                foreach (FieldStruct f in lStructure.ListFields.Values)
                {
                    DataColumn d = new DataColumn(f.FieldName);

                    switch (f.FieldType)
                    {
                        case (int)FieldDataTypes.Binary:
                        case (int)FieldDataTypes.Integra:
                            // Binary and Integra fields become Int64 columns, Char fields strings
                            // and Date fields DateTime. A column of any other type keeps the
                            // DataColumn default type.
                            d.DataType = typeof(Int64);
                            break;

                        case (int)FieldDataTypes.Char:
                            d.DataType = typeof(string);
                            break;

                        case (int)FieldDataTypes.Date:
                            d.DataType = typeof(DateTime);
                            break;
                    }

                    retVal.Columns.Add(d);
                    keyBuilder[f.FieldPos] = d;
                }
                retVal.PrimaryKey = keyBuilder;

                // An older table of the same name is replaced so that repeated builds do not throw
                // on the name.
                if (dsStructures.Tables.Contains(retVal.TableName))
                {
                    dsStructures.Tables.Remove(retVal.TableName);
                }
                dsStructures.Tables.Add(retVal);
            }
            catch (Exception e)
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendBaseData"), "Struktur " + listname.ToString() + ". " + e.ToString(), DeviceData.DeviceID, _DeviceProtocol.ToString());
                throw new Exception("Struktur " + listname.ToString(), e);
            }

            return retVal;
        }
        /// <summary>
        /// Returns a record of only NUL characters for the named structure, FieldLen + 1 per field.
        /// That width matches BuildEntries and the Time, Location and Identification records, while
        /// BuildCard, BuildAccountInfo and BuildListEntry fit the value plus terminator into
        /// FieldLen.
        /// </summary>
        public override string BuildEmptyListEntry(string listName, params object[] para)
        {
            string listEntry = string.Empty;
            ListStruct currStructure = (ListStruct)DeviceData.GetStructureObject(listName);

            SortedDictionary<int, FieldStruct> fields = currStructure.ListFields;
            for (int i = 0; i < fields.Values.Count; i++)
            {
                // Fields are read by keys 0 to Count - 1, so the layout's keys must be contiguous
                // from 0; a gap makes the indexer throw.
                FieldStruct f = fields[i];
                listEntry += string.Empty.PadRight(f.FieldLen + 1, '\0');
            }
            return listEntry;
        }

        /// <summary>
        /// Reverse lookup in tmList by a linear scan. Returns the first TM whose device id matches,
        /// or an empty string when none matches or no Reader list has been built on this instance.
        /// </summary>
        public string GetTmForDeviceId(int deviceId)
        {
            string retVal = string.Empty;
            foreach (KeyValuePair<string, int> kvp in tmList)
            {
                if (kvp.Value == deviceId)
                {
                    retVal = kvp.Key;
                    break;
                }
            }
            return retVal;
        }

        #region privat

        /// <summary>
        /// Turns each table row into one record, writing the fields in ListFields order. Each value
        /// is trimmed and NUL-padded to FieldLen + 1, and a null becomes "0". With FieldLen 3, the
        /// value 5 gives "5\0\0\0" and TM "051" gives "051\0". Values are not cut to length here.
        /// </summary>
        private List<string> BuildEntries(DataTable data, ListStruct lStructure)
        {
            List<string> result = new List<string>();

            foreach (DataRow row in data.Rows)
            {
                string entry = string.Empty;
                foreach (FieldStruct f in lStructure.ListFields.Values)
                {
                    if (row.IsNull(f.FieldName))
                    {
                        entry += "0".PadRight(f.FieldLen + 1, '\0');
                    }
                    else
                    {
                        entry += Convert.ToString(row[f.FieldName]).Trim().PadRight(f.FieldLen + 1, '\0');
                    }
                }
                result.Add(entry);
            }

            return result;
        }
        /// <summary>
        /// Builds one Identification record from a person row, with seven fields read by keys 0 to
        /// 6. These are card code, access profile, PIN, PinMenace, valid-from, valid-to and a
        /// validity code, each padded to FieldLen + 1. Defaults apply to null columns: profile 0,
        /// PIN "0", 2000-01-01 to 2099-12-31, validity 0.
        /// </summary>
        private string BuildEntranceCardEntry(DataRow card, ListStruct lStructure)
        {
            string strPin = "0";
            string strPinMenace = "0";
            Int32 iAccessProfile = 0;
            DateTime dateValidFrom = new DateTime(2000, 1, 1);
            DateTime dateValidTo = new DateTime(2099, 12, 31);
            int iValid = 0;

            string strCardcode = card["CardCode"].ToString().Trim().ToUpper();
            if (!card.IsNull("PIN") && !string.IsNullOrWhiteSpace(card["PIN"].ToString()))
            {
                strPin = card["PIN"].ToString().Trim();
                // A PIN starting with 0 is logged and replaced by "0", the same value as no PIN.
                if (strPin.StartsWith("0"))
                {
                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Ungültige Pin. Pin darf nicht mit 0 beginnen.", DeviceData.DeviceID, _DeviceProtocol.ToString());
                    strPin = "0";
                }
            }
            if (!card.IsNull("PinMenace"))
            {
                strPinMenace = card["PinMenace"].ToString().Trim();
            }
            if (!card.IsNull("AccessProfile"))
            {
                iAccessProfile = Convert.ToInt32(card["AccessProfile"]);
            }
            if (!card.IsNull("ValidFromDate"))
            {
                dateValidFrom = Convert.ToDateTime(card["ValidFromDate"]);
            }
            if (!card.IsNull("ValidToDate"))
            {
                dateValidTo = Convert.ToDateTime(card["ValidToDate"]);
            }
            // The card Type is evaluated only when ValidityNow is not null, so with a null
            // ValidityNow validity stays 0 whatever the Type is.
            if (!card.IsNull("ValidityNow"))
            {
                int iValidityNow = Convert.ToInt32(card["ValidityNow"]);
                if (iValidityNow == 1)
                {
                    iValid = 1;
                }

                if (!card.IsNull("Type"))
                {
                    TSCardTypes iMode = (TSCardTypes)Enum.Parse(typeof(TSCardTypes), Convert.ToInt32(card["Type"]).ToString());
                    // The Group flag is checked first and wins over the other flags. It forces
                    // profile 1 and sets validity 8 with SapCard or 9 without, so Group plus Guest
                    // is treated as Group.
                    if (((int)iMode & (int)TSCardTypes.Group) > 0)
                    {
                        iAccessProfile = 1;
                        if (((int)iMode & (int)TSCardTypes.SapCard) > 0)
                        {
                            iValid = 8;
                        }
                        else
                        {
                            iValid = 9;
                        }
                    }
                    else if (((int)iMode & (int)TSCardTypes.PinCode) > 0)
                    {
                        // A PinCode card without SapCard loses its PIN, and validity keeps the
                        // value from ValidityNow.
                        if (((int)iMode & (int)TSCardTypes.SapCard) <= 0)
                        {
                            strPin = "0";
                        }
                    }
                    else if (((int)iMode & (int)TSCardTypes.SapCard) > 0)
                    {
                        iValid = 3;
                    }
                    else if (((int)iMode & (int)TSCardTypes.Guest) > 0)
                    {
                        iValid = 2;
                    }
                }
            }

            // Profile 1 with plain validity 1 is raised to 9, the same value a Group card without
            // SapCard gets.
            if (iAccessProfile == 1 && iValid == 1)
            {
                iValid = 9;
            }

            //Datensatz aufbauen
            string strRetVal = "";

            FieldStruct f = lStructure.ListFields[0];
            // Here the card code may fill all FieldLen characters, because the field is FieldLen +
            // 1 wide. With FieldLen 8, "0123456789" becomes "01234567\0".
            if (strCardcode.Length > f.FieldLen)
            {
                strCardcode = strCardcode.Remove(f.FieldLen);
            }
            strRetVal = strCardcode.PadRight(f.FieldLen + 1, '\0');

            f = lStructure.ListFields[1];
            strRetVal += iAccessProfile.ToString().Trim().PadRight(f.FieldLen + 1, '\0');

            f = lStructure.ListFields[2];
            if (strPin.Length > f.FieldLen)
            {
                strPin = strPin.Remove(f.FieldLen);
            }
            strRetVal += strPin.PadRight(f.FieldLen + 1, '\0');

            f = lStructure.ListFields[3];
            if (strPinMenace.Length > f.FieldLen)
            {
                strPinMenace = strPinMenace.Remove(f.FieldLen);
            }
            strRetVal += strPinMenace.PadRight(f.FieldLen + 1, '\0');

            f = lStructure.ListFields[4];
            strRetVal += dateValidFrom.ToString("yyyy-MM-dd").PadRight(f.FieldLen + 1, '\0');

            f = lStructure.ListFields[5];
            strRetVal += dateValidTo.ToString("yyyy-MM-dd").PadRight(f.FieldLen + 1, '\0');

            f = lStructure.ListFields[6];
            strRetVal += iValid.ToString().Trim().PadRight(f.FieldLen + 1, '\0');

            return strRetVal;
        }
        /// <summary>
        /// Copies len bytes starting at startpos, replacing each NUL with a tab (0x09) so ParseTE
        /// can strip padding with Replace and Trim. It then decodes the bytes with code page 28591
        /// (ISO-8859-1), which maps each byte to exactly one character. A buffer shorter than
        /// startpos + len throws IndexOutOfRangeException.
        /// </summary>
        private string ExtractTEPart(byte[] encodedBytes, int startpos, int len)
        {
            string strExtracted = "";
            byte[] partialBytes;

            partialBytes = new byte[len];

            for (int i = startpos; i < startpos + len; i++)
            {
                if (encodedBytes[i] == 0x00)
                {
                    partialBytes[i - startpos] = 0x09;
                }
                else
                {
                    partialBytes[i - startpos] = encodedBytes[i];
                }
            }

            strExtracted = System.Text.Encoding.GetEncoding(28591).GetString(partialBytes);

            return strExtracted;
        }
        /// <summary>
        /// Maps the terminal's single-bit booking codes 1, 2, 4 and so on up to 0x4000 to
        /// TEventTypes. Combined bits and unknown values fall to Other: 3 gives Other, while 16
        /// gives BreakBegin.
        /// </summary>
        private TEventTypes getTEventType(int dfcEventType)
        {
            switch (dfcEventType)
            {
                case 1:
                    return TEventTypes.Come;

                case 2:
                    return TEventTypes.Go;

                case 4:
                    return TEventTypes.ComeOfficially;

                case 8:
                    return TEventTypes.GoOfficially;

                case 16:
                    return TEventTypes.BreakBegin;

                case 32:
                    return TEventTypes.BreakEnd;

                case 64:
                    return TEventTypes.InterruptionBegin;

                case 0x0080:
                    return TEventTypes.InterruptionEnd;

                case 0x0100:
                    return TEventTypes.AccessControl;

                case 0x0200:
                    return TEventTypes.DeviceEvent;

                case 0x0400:
                    return TEventTypes.Alarm;

                case 0x0800:
                    return TEventTypes.AlarmStatusTerminated;

                case 0x1000:           // alle Ereignisse, die nicht von einem Gerät oder Person ausgelöst wurden.
                    return TEventTypes.Other;

                case 0x2000:
                    return TEventTypes.BeginWithExtended;

                case 0x4000:
                    return TEventTypes.EndWithExtended;

                default:
                    return TEventTypes.Other;
            }
        }
        /// <summary>
        /// Anhand der Terminalereignisse und der Modulkonfiguration erzeugt diese Methode nachvollziehbare Ereignisse im TEAssistenten
        /// </summary>
        /// <param name="dfcZkStateType">Ergebnisparameter der Zugangskontrolle</param>
        /// <param name="sTm">Adresse/Id in DB des Zutrittspunktes</param>
        /// <param name="phgDevice">Typ des Kartenlesers wenn Door-Eintrag vorhanden ist.</param>
        private TEventTypes getZKTEventType(int dfcZkStateType, string sTm, bool phgDevice)
        {
            // Returns None for any state code without a case, including the -1 from a record
            // without KENNUNG; TESubType is then left untouched. sendRow stays null unless the TM
            // leads through the Reader table to an entrance, and without it no case changes
            // TEDeviceId.
            TEventTypes type = TEventTypes.None;
            DataRowView sendRow = null;
            if (!string.IsNullOrEmpty(sTm))
            {
                // Finds the Reader rows whose Tm equals the booking's TM in the table from the
                // last Reader build. If several match, the first is used after an error entry.
                DataView readerDataView = new DataView(dsStructures.Tables[DFCStructureNames.Reader.ToString()], "Tm = " + sTm, "", DataViewRowState.CurrentRows);
                if (readerDataView.Count > 0)
                {
                    if (readerDataView.Count > 1)
                    {
                        DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), "Doppelter TM-Eintrag gefunden. Türidentifikation nicht eindeutig möglich. TM=" + sTm + "; ", DeviceData.DeviceID, _DeviceProtocol.ToString());
                    }
                    // RefLocation is set only on reader rows that got an entrance during the
                    // Reader build. Rows added for devices without an entrance carry 0, which
                    // finds no entrance (unless one with id 0 exists) and is logged.
                    if (!readerDataView[0].Row.IsNull("RefLocation"))
                    {
                        DataView entrancesDataView = new DataView(DeviceData.DeviceDataSet.Tables["Entrances"], "EntranceId = " + readerDataView[0]["RefLocation"].ToString().Trim(), "", DataViewRowState.CurrentRows);
                        if (entrancesDataView.Count == 0)
                        {
                            DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), "Eingang RefLocation=" + readerDataView[0]["RefLocation"].ToString().Trim() + " für TM=" + sTm + " in Tabelle Entrances nicht gefunden.", DeviceData.DeviceID, _DeviceProtocol.ToString());
                        }
                        else
                        {
                            // The entrance row supplies the CardReader and Door ids that the cases
                            // below write into TEDeviceId.
                            sendRow = entrancesDataView[0];
                        }
                    }
                }
                else if (TE.TEDeviceId != -1)
                {
                    // An unknown TM was already logged in ParseTE, which set TEDeviceId to -1, so
                    // it is only reported here when the id is valid.
                    DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sParseTE"), "TM=" + sTm + "-Eintrag nicht gefunden. Türidentifikation nicht möglich.", DeviceData.DeviceID, _DeviceProtocol.ToString());
                }
            }

            switch (dfcZkStateType)
            {
                // Zeitzonen
                case 0:
                    {
                        // Codes 0 to 11 are time zone and entrance-count states; they never change
                        // TEDeviceId.
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.GlobalTimeActive;
                        break;
                    }
                case 3:
                case 4:
                case 9:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.GlobalTimeInactive;
                        break;
                    }
                // Maximale Zutritte
                case 5:
                // Codes 5 and 6 share one subtype, as do 7 and 8.
                case 6:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.EntrancesMin;
                        break;
                    }
                case 7:
                case 8:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.EntrancesMax;
                        break;
                    }
                case 10:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.EntrancesNull;
                        break;
                    }

                case 11:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.EntrancesUnlimited;
                        break;
                    }
                // Karte okay.
                case 20:
                // Card results from 20 to 35 report the entrance's card reader as the device when
                // the entrance was found.
                case 32:
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = (int)TESubTypes.AccessGranted;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 21:
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = (int)TESubTypes.EntranceAllow;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 22:
                case 23:
                case 24:
                case 25:
                    {
                        // Codes 22 to 25 all map to the same rejection subtype.
                        type = TEventTypes.AccessControl;
                        TE.TESubType = (int)TESubTypes.WayRejected;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 26:
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = (int)TESubTypes.PassbackAbort;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 27:
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = (int)TESubTypes.PassbackViolation;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 28: // ManualUnlock
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = (int)TESubTypes.ManualUnlock;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 29:
                case 30:
                case 33:
                    {
                        type = TEventTypes.AccessControl;
                        // Codes 29, 30 and 33 map to one subtype. ParseTE additionally treats
                        // state 30 as a pincode entry at the door.
                        TE.TESubType = (int)TESubTypes.AccessAllow;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 31:
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = (int)TESubTypes.WayRejectedSafe;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 34: // Pincode im Office Mode 
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = (int)TESubTypes.InvalidPinOfficeMode;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 35:
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = (int)TESubTypes.PassbackReset;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 100:
                    {
                        type = TEventTypes.AccessControl;
                        // Codes 100 to 103 set numeric subtypes directly instead of TESubTypes
                        // members, and they never change the device.
                        TE.TESubType = 33;
                        break;
                    }
                case 101:
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = 32;
                        break;
                    }
                case 102:
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = 38;
                        break;
                    }
                case 103:
                    {
                        type = TEventTypes.AccessControl;
                        TE.TESubType = 34;
                        break;
                    }

                // Lampen und Türen
                case 40:
                    {
                        // Codes 40 to 42 report door 1 and codes 43 to 45 door 2. DoorNo and
                        // InputOutputNo are set to the same number, and the device becomes the
                        // entrance's door.
                        TE.TESubType = (int)TESubTypes.LampOpenDoor;
                        type = TEventTypes.DeviceEvent;
                        TE.DoorNo = 1;
                        TE.InputOutputNo = 1;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                case 41:
                    {
                        TE.TESubType = (int)TESubTypes.LampWaitDoor;
                        type = TEventTypes.DeviceEvent;
                        TE.DoorNo = 1;
                        TE.InputOutputNo = 1;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                case 42:
                    {
                        TE.TESubType = (int)TESubTypes.LampKeyDoor;
                        type = TEventTypes.DeviceEvent;
                        TE.DoorNo = 1;
                        TE.InputOutputNo = 1;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                case 43:
                    {
                        TE.TESubType = (int)TESubTypes.LampOpenDoor;
                        type = TEventTypes.DeviceEvent;
                        TE.DoorNo = 2;
                        TE.InputOutputNo = 2;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                case 44:
                    {
                        TE.TESubType = (int)TESubTypes.LampWaitDoor;
                        type = TEventTypes.DeviceEvent;
                        TE.DoorNo = 2;
                        TE.InputOutputNo = 2;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                case 45:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.LampKeyDoor;
                        TE.DoorNo = 2;
                        TE.InputOutputNo = 2;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                // Relais 1
                case 60:
                    {
                        // Codes 60 to 63 report relay activity on outputs 1 and 2 of the
                        // entrance's door: even codes give RelayActive and odd codes
                        // RelayAutomatically.
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.RelayActive;
                        TE.InputOutputNo = 1;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                case 61:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.RelayAutomatically;
                        TE.InputOutputNo = 1;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                // Relais 2
                case 62:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.RelayActive;
                        TE.InputOutputNo = 2;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                case 63:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.RelayAutomatically;
                        TE.InputOutputNo = 2;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                case 64:
                    {
                        type = TEventTypes.DeviceEvent;
                        // On a Phg reader, codes 64 and 65 report the device going inactive or
                        // active. Otherwise they mean relay output 3 of the door.
                        if (phgDevice == true)
                        {
                            TE.TESubType = (int)TESubTypes.DeviceInactive;
                        }
                        else
                        {
                            TE.TESubType = (int)TESubTypes.RelayActive;
                            TE.InputOutputNo = 3;
                            if (sendRow != null)
                            {
                                TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                            }
                        }

                        break;
                    }
                case 65:
                    {
                        type = TEventTypes.DeviceEvent;
                        if (phgDevice == true)
                        {
                            TE.TESubType = (int)TESubTypes.DeviceActive;
                        }
                        else
                        {
                            TE.TESubType = (int)TESubTypes.RelayAutomatically;
                            TE.InputOutputNo = 3;
                            if (sendRow != null)
                            {
                                TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                            }
                        }
                        break;
                    }
                case 66:
                    {
                        type = TEventTypes.DeviceEvent;
                        // Codes 66 and 67 set and reset the unlocked state of the entrance's door.
                        TE.TESubType = (int)TESubTypes.DoorUnlockedSet;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                case 67:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.DoorUnlockedReset;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["Door"]);
                        }
                        break;
                    }
                //CardReader Relais 1
                case 70:
                    {
                        // Codes 70 to 73 mirror 60 to 63 but for the relays of the entrance's card
                        // reader, so the device becomes the CardReader id.
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.RelayActive;
                        TE.InputOutputNo = 1;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 71:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.RelayAutomatically;
                        TE.InputOutputNo = 1;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }

                        break;
                    }
                //CardReader Relais 2
                case 72:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.RelayActive;
                        TE.InputOutputNo = 2;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 73:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.RelayAutomatically;
                        TE.InputOutputNo = 2;
                        if (sendRow != null)
                        {
                            TE.TEDeviceId = Convert.ToInt32(sendRow["CardReader"]);
                        }
                        break;
                    }
                case 74:
                    {
                        type = TEventTypes.DeviceEvent;
                        // Codes 74 and 75 report device state without changing the device id.
                        TE.TESubType = (int)TESubTypes.DeviceInactive;
                        break;
                    }
                case 75:
                    {
                        type = TEventTypes.DeviceEvent;
                        TE.TESubType = (int)TESubTypes.DeviceActive;
                        break;
                    }
            }

            // The caller writes this value into TE.TEventType; TESubType, TEDeviceId and the door
            // and output numbers were already set here.
            return type;
        }

        #endregion
    }
}
