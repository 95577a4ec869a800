using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using TService;
using RENBETIX.TService.Interfaces;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.BusinessLayer.Types;
using RENBETIX.Utils.Shared;

namespace RENBETIX.TService.TerminalLayer.Models.Access
{
    public class ACXDatagrammer : TSDatagrammer
    {

        public ACXDatagrammer()
            : base()
        {
            _DeviceProtocol = TSTerminalProtocols.ACX.ToString();
        }

        public ACXDatagrammer(TSDeviceData devData)
            : this()
        {
            DeviceData = devData;
        }

        #region Abstract Member
        // Build Card Befehl
        public override string BuildCard(DataRow card, string firmwareVersion, Teletype teletyp, out string id)
        {
            id = string.Empty;
            string sRet = "";
            int zeitlimit = 0;
            string cardcode = card["CardCode"].ToString().Trim().ToUpper();
           string beschr;
            if (!card.IsNull("Description"))
            {
                beschr = card["Description"].ToString().Trim();
            }
            else
            {
                beschr = card["CardCode"].ToString().Trim().ToUpper();
            }

            //nicht vergessen Wanderkarte!
            if (!card.IsNull("PermAccessRepeat") && Convert.ToInt32(card["PermAccessRepeat"]) == 1)
            {
                beschr = "@S0@" + beschr;
            }
            beschr = Replace(beschr);
            if (beschr.Length > 19)
            {
                sRet = sRet + beschr.Remove(19) + " ";
            }
            else
            {
                sRet = sRet + beschr + " ";
            }

            //Identifikationsnummer
            if (cardcode.Length > 10)
            {
                id = cardcode.Remove(10);
            }
            else
            {
                id = cardcode;
            }
            sRet = sRet + id + " ";

            // Zeitlimit zB "00 00 00-00:00:00"
            if (!card.IsNull("ValidityNow"))
            {
                zeitlimit = Convert.ToInt32(card["ValidityNow"]);
            }
            if (zeitlimit == 0) //nicht in Verwendung
            {
                sRet = sRet + "0 ";
            }
            else //zB DTAB
            {
                //Name des Profils
                string sAccPrName = card["AccessProfile"].ToString().Trim();
                if (sAccPrName.Length > 11)
                {
                    sRet = sRet + sAccPrName.Remove(11) + " ";
                }
                else
                {
                    sRet = sRet + sAccPrName + " ";
                }
            }


            //Wochentage | Zugriffsprofile | Aufenthaltsbereich | Stoerung/Voralarm/Reset
            sRet = sRet + "1 ";


            //Aufenthaltsbereiche
            sRet += "1 ";

            //Stoerungs-Voralarm-Interesse
            sRet = sRet + "AAAA";

            return (sRet);
        }

        protected override void ParseTE(string buf)
        {
            TEClear();
            if (buf.Equals(""))
                return;
            //special responses

            string[] noanswer = new string[1];
            noanswer[0] = "keine Antwort";
            foreach (string keys in noanswer)
            {
                if (buf.IndexOf(keys) != -1)
                {
                    TE.TECardCode = keys;
                    return;
                }
            }

            // Regulärer Ausdruck zum Parsen der Event-Buffer TE 1 | TE 0/0/0/pass
            Regex rxTE = new Regex(@"^(?<TEventTime>[\d|.]{19}).(?<TECardCode>[\d|\w|Taster]{5,10})\s(?<TEAufdruck>.{1,19})\s(?<TEBFlag>[\d]{1,4})");
            try
            {
                Match mTE = rxTE.Match(buf); //fehlerhaftes Datenpaket

                TE.TECardCode = mTE.Groups["TECardCode"].ToString().Trim(); //Name des Users/Benutzers
                TE.TEPIN = "";
                int bitflags = int.Parse(mTE.Groups["TEBFlag"].ToString().Trim());
                int TET = 256; //Ereignistyp nicht definiert
                int TST = 0;

                //BitFlags Bit0: Tuer1 gesetzt,  Bit1: Tuer2 gesetzt,   Bit2: Tuer3 gesetzt,  Bit3: IdLeser 1 ist gesetzt,  Bit4: IdLeser 2 ist gesetzt,
                //Bit5: bei Fehlzutritt ist gesetzt,  Bit7: bei Technischer Alarm ist gesetzt.
                //Bit6: bei Zutritt ist gesetzt, Bit8: Kommando Oeffnen, Bit9: Kommando Gesperrt, Bit10: Kommando Entsperren
                //Bit11: Vorzeitiges Entsperren, Bit 12: Vorzeitiges sperren.

                if ((bitflags & 0x0001) > 0)
                    TE.DoorNo = 1;
                if ((bitflags & 0x0002) > 0)
                    TE.DoorNo = 2;
                if ((bitflags & 0x0004) > 0)
                    TE.DoorNo = 3;
                if ((bitflags & 0x0008) > 0)
                    TE.ReaderNo = 1;
                if ((bitflags & 0x0010) > 0)
                    TE.ReaderNo = 2;
                if (bitflags < 0x0020)
                    TST = TEVENT_TYPE.tDEFAULT.GetHashCode(); //access
                if (TE.TECardCode.Equals("Taster"))
                    TST = TEVENT_TYPE.tOUTBUTTON.GetHashCode(); //request to exit
                if ((bitflags & 0x0040) > 0)
                    TST = TEVENT_TYPE.tFAKEOUTDENY.GetHashCode(); //Door monitoring - door expected to be closed
                if ((bitflags & 0x0080) > 0)
                    TST = TEVENT_TYPE.tFAKEIN.GetHashCode(); //Door monitoring - door expected to be opened
                if ((bitflags & 0x0100) > 0)
                {
                    TST = TEVENT_TYPE.tDOOR_OPENED.GetHashCode(); //started opening
                    TET |= 1024;
                }
                if ((bitflags & 0x0400) > 0)
                {
                    TST = TEVENT_TYPE.tDOOR_LOCKED.GetHashCode(); //closed
                    TET |= 1024;
                }
                if ((bitflags & 0x0020) > 0)
                {
                    TST = TEVENT_TYPE.tDOOR_OPENED_INVALID.GetHashCode(); //opened prematurely
                    TET |= 1024;
                }
                if ((bitflags & 0x0800) > 0)
                {
                    TST = TEVENT_TYPE.tDOOR_BLOCKED_INVALID.GetHashCode(); //closed prematurely
                    TET |= 2048;
                }
                if ((bitflags & 0x0200) > 0)
                {
                    TST = TEVENT_TYPE.tDOOR_BLOCKED.GetHashCode(); // blocked
                    TET |= 2048;
                }
                TE.TEventType = TET;
                TE.TESubType = TST;
                TE.TEventTime = DateTime.ParseExact(mTE.Groups["TEventTime"].ToString(), "yyyy.MM.dd.HH.mm.ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);

                TE.TEParX = "";
                TE.TEParFG = "";
            }
            catch (Exception e)
            {
                e.Data.Add("buf", buf);
                throw;
            }
        }

        public override string BuildDeviceData(DataTable dt)
        {
            string sRet = "";
            int count = 0;
            int logMode = 0;
            BitArray bitops = new BitArray(16);
            string dDesc = "";


            foreach (DataRow row in dt.Rows)
            {
                count++;
                int doorno = (int)row["DoorNo"];

                switch (doorno)
                {
                    case 1:
                        bitops.Set(0, true); // AC 1 ist vorhanden
                        if (!row.IsNull("DoorOpeningMode") && ((int)row["DoorOpeningMode"] == (int)TDOORLOCKMODE.dmZK))
                            bitops.Set(12, true);
                        bitops.Set(14, true);
                        break;
                    case 2:
                        bitops.Set(1, true); // AC 2 ist vorhanden
                        if (!row.IsNull("DoorOpeningMode") && ((int)row["DoorOpeningMode"] == (int)TDOORLOCKMODE.dmZK))
                            bitops.Set(13, true);
                        bitops.Set(14, true);
                        break;
                    case 3:
                        if (!((string)row["DeviceType"]).Equals(TSDeviceTypes.AC10.ToString()))
                        {
                            bitops.Set(2, true);
                            if (!row.IsNull("DoorOpeningMode"))
                            {
                                if ((int)row["DoorOpeningMode"] == (int)TDOORLOCKMODE.dmZK)
                                    bitops.Set(14, true);
                                else
                                    bitops.Set(14, false);
                            }
                            else
                                bitops.Set(14, true);
                        }
                        break;
                }
                if (!row.IsNull("EventLogMode"))
                    logMode = (int)row["EventLogMode"];
                else
                    logMode = (int)TEVENTLOGMODE.normal;
                dDesc = "";
                if (!row.IsNull("DoorDesc"))
                    dDesc = ((string)row["DoorDesc"]).Trim();
                else
                    dDesc = "Tuer " + ((int)row["DoorNo"]).ToString();

                dDesc = Replace(dDesc); //automatische Umsetzung von Umlauten und Sonderzeichen
                if (dDesc.Length > 15)
                    dDesc = dDesc.Substring(0, 15);
                sRet = sRet + " " + dDesc;
            }

            if ((logMode & (int)TEVENTLOGMODE.alarms) > 0)
                bitops.Set(6, true);
            if ((logMode & (int)TEVENTLOGMODE.includes) > 0)
                bitops.Set(7, true);

            if ((count == 1))
                sRet += " Meldekontakt";

            sRet = BitArray2Int64(bitops).ToString() + sRet;
            return sRet;
        }

        public override System.Collections.ArrayList BuildAccessProfile(DataTable dt)
        {
            string sCMD = "";
            int RelInNr = 0;
            int AccProfileId = -1;
            string last = "start";
            System.Collections.ArrayList sl = new System.Collections.ArrayList();
            //Array der DOOR-Nrs von 0-6 initialisieren. An der Zeitzone das Bit an der Door-Pos setzen und das eben erzeugte Bitarray in String mit AccessID-Nr
            //wandeln.
            BitArray doorArr = new BitArray(7);

            foreach (DataRow dataRow in dt.Rows)
            {
                if (AccProfileId != (int)dataRow["AccessProfileID"])
                {
                    if (AccProfileId != -1)
                    {
                        if (!last.Equals("start"))
                            sCMD += (BitArray2Int64(doorArr)).ToString() + "},";
                        sCMD = sCMD.Remove(sCMD.LastIndexOf(","));
                        sl.Add(sCMD);
                    }
                    AccProfileId = (int)dataRow["AccessProfileID"];

                    sCMD = AccProfileId.ToString().Trim(); //Achtung führende bzw folgende Leerzeichen vermeiden!
                    sCMD += " " + RelInNr.ToString() + " ";
                    RelInNr++;

                    doorArr = new BitArray(7); //neue Tuer: doorbit löschen 
                    last = "start";
                }
                string validtimeline = GenTimelines(dataRow, false);
                if (!validtimeline.Equals(last))
                {
                    if (!last.Equals("start"))
                    {
                        sCMD += (BitArray2Int64(doorArr)).ToString() + "},";
                        doorArr = new BitArray(7); //doorbit löschen
                    }

                    sCMD += validtimeline;
                    last = validtimeline;
                }
                if ((int)dataRow["ReaderNo"] == 1)
                {
                    switch ((int)dataRow["DoorNo"])
                    {
                        case 1:
                            doorArr.Set(0, true); //Door 1
                            break;
                        case 2:
                            doorArr.Set(1, true); //Door 2
                            break;
                        case 3:
                            doorArr.Set(2, true); //Door 3
                            break;
                    }
                }

                // Vormerken je Tür und Durchlauf der dataRows [zwei Leser]
                if ((int)dataRow["ReaderNo"] == 2)
                {
                    switch ((int)dataRow["DoorNo"])
                    {
                        case 1:
                            doorArr.Set(4, true); //Reader 2 Door1
                            break;
                        case 2:
                            doorArr.Set(5, true); //Reader 2 Door2
                            break;
                        case 3:
                            doorArr.Set(6, true); //Reader 2 Door3
                            break;
                    }
                }
                if (RelInNr > 63) //max Anzahl der ACProfiles per Definition  mehr als 63 wird aber in der Regel im IdService selektiert
                    break;
            }

            sCMD += (BitArray2Int64(doorArr)).ToString() + "},";
            sCMD = sCMD.Remove(sCMD.LastIndexOf(",")); //Beistrich an letzter Stelle entfernen						
            sl.Add(sCMD);

            return sl;
        }


        //Genare Profile {0.0.S.Y.100.0}
        //PT ACTiL20Profiles ::=	
        //SEQUENCE  (SIZE (1..62)) OF
        //	SEQUENCE 
        //	{	validTimeline		BYTE,		
        //          -- Zeit- und Kalenderbeschreibung
        //		day				INTEGER (0..255),
        //		day				INTEGER (0..255),
        //		unblockFrom		BYTE,
        //		unblockUntil		BYTE,
        //		monitoringFrom		BYTE,
        //		monitoringUntil	BYTE,
        //		rights			INTEGER (0..255),
        //		rights			INTEGER (0..255),
        //		rights			INTEGER (0..255),
        //		rights			INTEGER (0..255),
        //		monitoring		INTEGER (0..255)
        //	}

        //³B.
        //{0.0.S.Y.100.0},
        //{W.3.2.R.11.1},
        //{2.G.O.C.0.1},
        //{8.F.?.?.0.5},
        //{H.0.?.?.0.A}
        //(Zugriffsrecht: Mo. bis Freitag: 00:00-15:00 Uhr, Mo. bis So. 08:50-12:20 Uhr; An 
        //Feiertagen ist das Zugriffsrecht von 09:00 - 12 Uhr und 16 - 17:30 Uhr erlaubt). 
        //Bei unseren Profilbeschreibungen sind die weiteren ACTiL-Objekte zu berücksichtigen (Tür, 
        //Id-Leser, Leserentsperrung) für alle Objekte soll das Profil gelten, 0 wird kein Recht zugeordnet,
        //D.h. kein Recht für Id-Leser und Türen

        //Erster Block
        //Bit: D0=1 Tür1 UA erlaubt | D1=2 Tür2 UA 
        //Zweiter Block
        //Bit; D0-D2=7 mögliche Monitoringdauer (1,2,4,8,15,30,60)
        //Dritter Block
        //Bit: D0-D1=3 UA Tag; D2-D4 UA Zeit 4(0)-225(31) Sek
        //Vierter Block
        //alle Tage außer Freitag
        //Bit. D0 erster Tag muss man _Immer_ angeben ansonsten gilt das Profil nicht D1-D4 alle anderen Bit's egal
        //Wenn Intervall über Tage geht dann muss das entsprechende Bit gesetzt werden
        //Fünfter Block
        //alle anderen Tage
        //Bit D2 Zweiter Tag!!! muss man _Immer_ angeben ansonsten gilt das Profil nicht
        //Unblocked für IdLeser2 = Max(Zeit aus ersten Block,Zeit aus Fünften Block) zB max(3 oder 20)		
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Correctness", "FNT004:Missing reference to base method.", Justification = "<Pending>")]
        public override System.Collections.ArrayList BuildDoorProfile(DataTable dt)
        {
            string sCMD = "";
            int bit = 0;
            int DoorNo = 0;
            string last = "start";
            System.Collections.ArrayList doorList = new System.Collections.ArrayList();

            foreach (DataRow dataRow in dt.Rows)
            {
                string sUBT = "30"; //default monitoringtime
                string sUnbT = "5";//default unblockingtime
                string sDMonitoringMode = Convert.ToString(dataRow["DeviceType"]).Trim();

                if (DoorNo != Convert.ToInt32(dataRow["DoorNo"]))
                {
                    if (DoorNo != 0)
                    {
                        for (; bit < 6; bit++)  //in einem Block gibt es nur 6 Timeintervalle (Zeitverkettung) 
                            sCMD += "{A.A.A.A.0.0},";

                        sCMD = sCMD.Remove(sCMD.LastIndexOf(",")); //Beistrich an letzter Stelle entfernen						
                        doorList.Add(sCMD);
                        sCMD = string.Empty;
                        bit = 0;
                        DoorNo = 0;
                        last = "start";
                    }

                    DoorNo = Convert.ToInt32(dataRow["DoorNo"]);

                    if (DoorNo == 1)
                        sCMD = "0 ";
                    if (DoorNo == 2)
                        sCMD = "1 ";
                    if (DoorNo > 2)
                    {
                        if (sDMonitoringMode.Equals(TSDeviceTypes.AC20.ToString()))
                            sCMD = "2 ";
                    }

                    if (!dataRow.IsNull("MonitoringTime"))
                        sUBT = Convert.ToString(dataRow["MonitoringTime"]);

                    if (!dataRow.IsNull("UnblockingTime"))
                        sUnbT = Convert.ToString(dataRow["UnblockingTime"]);

                    sCMD += sUBT + " ";
                    sCMD += sUnbT + " ";// timelines start at position 1 bis 6

                }
                else
                {  // wir müssen auch zwischen den Blöcken aufpassen
                    if (bit >= 6) continue;  // nicht mehr als 6 unterstützt
                }

                if (!dataRow.IsNull("UnlockingTimeZone") | !dataRow.IsNull("LockingTimeZone"))        //wenn zeitl Rigelung dann
                {
                    String validtimeline = GenTimelines(dataRow, true) + "0},";
                    if (!validtimeline.Equals(last))
                    {
                        sCMD += validtimeline;
                        last = validtimeline;
                        bit++;
                    }
                }
            }

            for (; bit < 6; bit++)  //in einem Block gibt es nur 6 Timeintervalle (Zeitverkettung) 
                sCMD += "{A.A.A.A.0.0},";

            sCMD = sCMD.Remove(sCMD.LastIndexOf(",")); //Beistrich an letzter Stelle entfernen						
            doorList.Add(sCMD);

            return doorList;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Correctness", "FNT004:Missing reference to base method.", Justification = "<Pending>")]
        public override System.Collections.ArrayList BuildHolidayProfile(System.Data.DataTable dt, int refYear)
        {
            string sCMD = "";
            System.Collections.ArrayList hl = new System.Collections.ArrayList();

            DateTime dtRefDate = new DateTime(refYear - 1, 12, 31); // wir haben Feiertage ab 01.01. also Referenztag ist 31.12 des Vorjahres


            // An Access dürfen jeweils ein bis zu 62 Feiertage gesendet werden daher müssen wir allfällige Feiertage im Block aufteilen. Daher muss auch ein unter SICOpt zusammengefügtes Kommando (zB GTZ#FD....) aufgeteilt werden 
            long dayRecNum;
            DateTime dtHoliday;
            int fd = 0;
            int blockNum = 0;
            sCMD = blockNum.ToString();//Anzahl der Feiertage im 1. Block
            if (dt != null && dt.Rows.Count != 0)
            {
                for (int strNum = 0; strNum < dt.Rows.Count; strNum++)
                {

                    DataRow dataRow = dt.Rows[strNum];
                    dtHoliday = Convert.ToDateTime(dataRow["HolidayDate"]);
                    dayRecNum = Convert.ToInt64(dataRow["DayType"]);
                    BitHolidays bhol = (BitHolidays)0;
                    if (dayRecNum == 128)
                        bhol |= BitHolidays.HolidayAll;
                    if (dayRecNum == 256)
                        bhol |= BitHolidays.HolidayHalf;
                    if (dayRecNum == 512)
                        bhol |= BitHolidays.Special1;
                    if (dayRecNum == 1024)
                        bhol |= BitHolidays.Special2;
                    fd = dtHoliday.Subtract(dtRefDate).Days;
                    sCMD = sCMD + " " + ((BitHolidays)(fd + (int)bhol)).ToString();

                    if (((strNum + 1) % 62) == 0) //ein Block darf maximal 62 Feiertage aufnehmen
                    {
                        sCMD = sCMD + " " + 16383.ToString(); //Terminator 3FFF=16383
                        hl.Add(sCMD);
                        blockNum++;
                        sCMD = blockNum.ToString();
                    }
                }
                if (sCMD.Length > 2)
                {
                    sCMD = sCMD + " " + 16383.ToString(); //Terminator 3FFF=16383
                    hl.Add(sCMD);
                }

            }
            else
            { //es gibt keine Feiertage dann einen Block 0 und Terminator
                sCMD = sCMD + " " + 16383.ToString(); //Terminator 3FFF=16383
                hl.Add(sCMD);
            }
            return hl;
        }

        #endregion

        private string GenTimelines(DataRow row, bool doorprofile)
        {
            int ii = Convert.ToInt32('A');

            string sTimeFrom = Convert.ToString(row["Timefrom"]).Trim();
            if (string.IsNullOrEmpty(sTimeFrom))
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + row["TimeZoneId"].ToString().Trim() +
                    " IntervalId=" + Convert.ToInt32(row["TimeIntervalId"]).ToString() +
                    " Keine TimeFrom im Intervall angegeben. Parametrierung prüfen?!", DeviceData.DeviceID, _DeviceProtocol.ToString());
                sTimeFrom = "00:00:00";
            }
            int iindex = sTimeFrom.IndexOf(':');
            if (iindex < 0)
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + row["TimeZoneId"].ToString().Trim() +
                    " IntervalId=" + Convert.ToInt32(row["TimeIntervalId"]).ToString() +
                    " Falsches TimeFrom-Format gefunden. ':' erwartet. ", DeviceData.DeviceID, _DeviceProtocol.ToString());
                sTimeFrom = "00:00:00";
                iindex = sTimeFrom.IndexOf(':');
            }

            string sVonhh = sTimeFrom.Substring(0, iindex);
            string sVonmm = "";
            int ilastindex = sTimeFrom.IndexOf(':', iindex + 1);
            if (ilastindex > 0)
                sVonmm = sTimeFrom.Substring(iindex + 1, ilastindex - iindex - 1);
            else sVonmm = sTimeFrom.Substring(iindex + 1);

            string sTimeTo = Convert.ToString(row["Timeto"]).Trim();
            if (string.IsNullOrEmpty(sTimeTo))
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + row["TimeZoneId"].ToString().Trim() +
                    " IntervalId=" + Convert.ToInt32(row["TimeIntervalId"]).ToString() +
                    " Keine TimeTo im Intervall angegeben. Parametrierung prüfen?!", DeviceData.DeviceID, _DeviceProtocol.ToString());
                sTimeTo = "00:00:00";
            }
            iindex = sTimeTo.IndexOf(':');
            if (iindex < 0)
            {
                DeviceData.SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sSendList"), "Zeitzone Id=" + row["TimeZoneId"].ToString().Trim() +
                    " IntervalId=" + Convert.ToInt32(row["TimeIntervalId"]).ToString() +
                    " Falsches TimeTo-Format gefunden. ':' erwartet. ", DeviceData.DeviceID, _DeviceProtocol.ToString());
                sTimeTo = "00:00:00";
                iindex = sTimeTo.IndexOf(':');
            }
            string sBishh = sTimeTo.Substring(0, iindex);
            string sBismm = "";
            ilastindex = sTimeTo.IndexOf(':', iindex + 1);
            if (ilastindex > 0)
                sBismm = sTimeTo.Substring(iindex + 1, ilastindex - iindex - 1);
            else sBismm = sTimeTo.Substring(iindex + 1);
            char tbegh = Convert.ToChar(ii + Convert.ToInt32(sVonhh));
            char tbegm = Convert.ToChar(ii + Convert.ToInt32(sVonmm));
            char tendh = Convert.ToChar(ii + Convert.ToInt32(sBishh));
            char tendm = Convert.ToChar(ii + Convert.ToInt32(sBismm));
            if (sBishh.Equals("23") && sBismm.Equals("59"))
            {
                tendh = 'Y'; //>Y == chr(89)<
                tendm = 'A';
            }
            //break bzws. nur end in from-to berücksichtigen
            string sCMD = "{" + tbegh + "." + tbegm + "." + tendh + "." + tendm + ".";

            //Neue Syntax {day days (+2048 UAleartterm + 4095 SAlertterm)}

            int days = 0;
            if (!doorprofile)
                days = 4096; //zur Selektion für AC-Profil

            if (!row.IsNull("DayList"))
            {
                int DayBit = (int)row["DayList"];
                if (DayBit != 0)
                {
                    for (int i = 0; i < 11; i++)
                    {
                        if ((DayBit & (1 << i)) > 0)
                        {
                            switch (i)
                            {
                                case 0:
                                    days |= 64;
                                    continue;
                                case 7:
                                    days |= 256;
                                    continue;
                                case 8:
                                    days |= 128;
                                    continue;
                                case 9:
                                case 10:
                                    days |= (1 << i);
                                    continue;
                                default:
                                    days |= (1 << (i - 1));
                                    continue;
                            }
                        }
                    }
                    if (doorprofile)
                    {
                        if (!row.IsNull("UnlockingTimeZone")) //Terminierung UARelease
                            days = days | 2048;
                        if (!row.IsNull("LockingTimeZone")) //Terminierung Sperre
                            days = days | 4096;
                    }
                }
            }
            sCMD += days.ToString().Trim() + ".";
            return sCMD;
        }

        private static string Replace(string sVal)
        {
            sVal = sVal.Replace("ä", "ae");
            sVal = sVal.Replace("ö", "oe");
            sVal = sVal.Replace("ü", "ue");
            sVal = sVal.Replace("Ä", "Ae");
            sVal = sVal.Replace("Ö", "Oe");
            sVal = sVal.Replace("Ü", "Ue");
            sVal = sVal.Replace("ß", "ss");
            char[] cArray = sVal.ToCharArray();
            sVal = string.Empty;
            foreach (char cVal in cArray)
                if (cVal >= 127)
                    sVal += "_"; //andere Sonderzeichen also ~,^,*,... die auf # auf dem Access nicht darstellen lassen werden durch __ ersetzt
                else if (cVal == ' ')                    
                    sVal += "§"; // Leerschläge werden durch den Access nicht behandelt also einfach ersetzt                
                else
                   sVal += ((string)cVal.ToString());             

            return sVal;
        }

    }


}
