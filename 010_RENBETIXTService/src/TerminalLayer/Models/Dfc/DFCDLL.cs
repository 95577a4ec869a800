/*
 * Wraps the native library DFCom\DFComDLL.dll in static methods that turn its integer return codes
 * into the DFCResult, DFCGetRecordResult and DFCAckRecordResult enums. Callers pass a channel
 * number, mostly a bus number, and usually a caller-owned int[] that the native side fills with a
 * detail error code. Text results come back through ref strings decoded from fixed byte buffers as
 * Latin-1, and they are set to "Fehler" when the call does not return Ok. A channel is opened with
 * OpenKomm and released with CloseKomm, and the record, description, list and table calls all name
 * that same channel. Most wrappers rethrow a managed exception from the native call, such as a
 * missing DLL or entry point, wrapped with their arguments in the message; ClearList and
 * ClearTimeboyList report Error instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RENBETIX.TService.TerminalLayer.Models.Dfc
{
    /// <summary>
    /// Holds no fields, so anything tied to a channel between calls, such as list buffers built
    /// before loading, lives on the native side and not in this class.
    /// </summary>
    internal class DFCDLL
    {
        #region DllImport
        /// <summary>
        /// Entry points use stdcall-decorated names, where the number after @ is the byte size of
        /// the arguments: six 4-byte ints give 24. The connection string arrives as pre-encoded
        /// bytes, so OpenKomm must supply its own NUL terminator.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCComOpenIV@24")]
        static extern int DFCComOpenIV(int iChannelNum, int iBusNum, int iType, byte[] szComString, int iComValue, int iComTimeOut);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCComClose@4")]
        static extern void DFCComClose(int iChannelNum);

        /// <summary>
        /// The native side writes at most iLength bytes of text into szText.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCGetErrorText@20")]
        static extern void DFCGetErrorText(int iChannelNum, int iError, int iLanguage, byte[] szText, int iLength);

        /// <summary>
        /// The single-element int arrays are passed as pointers, and the native side writes the
        /// error code and serial number into element 0. The error array comes before the serial
        /// array here, which is the reverse of the wrapper's parameter order.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCGetSeriennummer@16")]
        static extern int DFCGetSeriennummer(int iChannelNum, int iBusNum, int[] piError, int[] piSerialNum);

        /// <summary>
        /// pucDateTime is a raw byte buffer. GetTime allocates 7 bytes for it, and SetTime passes
        /// the caller's bytes through unchanged.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCComGetTime@12")]
        static extern int DFCComGetTime(int iChannelNum, int iBusNum, byte[] pucDateTime);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCComSetTime@12")]
        static extern int DFCComSetTime(int iChannelNum, int iBusNum, byte[] pucDateTime);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCCheckDevice@16")]
        static extern int DFCCheckDevice(int iChannelNum, int iBusNum, int[] piError, int iDevicePollRetry);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCGetVersionFirmware@16")]
        static extern int DFCGetVersionFirmware(int iChannelNum, int iBusNum, byte[] szVersion, int[] piError);

        /// <summary>
        /// The string parameters use the default DllImport marshalling, so they reach the native
        /// side as ANSI C strings, while the info text comes back in the byte array.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCGetInfo@28")]
        static extern int DFCGetInfo(int iChannelNum, int iBusNum, string name, string param, byte[] info, out int len, int[] piError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCGetOptionFirmware@20")]
        static extern int DFCGetOptionFirmware(int iChannelNum, int iBusNum, out int mask, out int options, int[] piError);

        /// <summary>
        /// Declared public, unlike most imports, so it can be called directly; the GetGlobVar
        /// wrapper uses it only for one fixed variable name.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCGetGlobVar@28")]
        public static extern int DFCGetGlobVar(int channelID, int iBusNum, string gvName, int typeGV,
                                                        byte[] valueGV, int valueLength, int[] piError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCCloseRelay@20")]
        static extern int DFCCloseRelay(int iChannelNum, int iBusNum, int iNum, int iTime, int[] iError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCGetRelayState@24")]
        static extern int DFCGetRelayState(int iChannelNum, int iBusNum, int iNum, out int piState,
                                                        out int piTime, int[] iError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCOpenRelay@16")]
        static extern int DFCOpenRelay(int iChannelNum, int iBusNum, int iNum, int[] iError);

        /// <summary>
        /// The record buffer is marshalled as a pointer to its first byte, and length is a
        /// one-element array that GetRecord seeds with the buffer capacity.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCReadRecord@20")]
        static extern int DFCReadRecord(int channelID, int deviceID,
                                                [MarshalAs(UnmanagedType.LPArray)] byte[] buf, int[] length, int[] err);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCQuitRecord@12")]
        static extern int DFCQuitRecord(int channelID, int deviceID, int[] err);

        /// <summary>
        /// The four data-description imports that follow are wrapped as LoadDataDescription,
        /// LoadDataCount, LoadDataRecord and LoadDataField. The wrappers pass record and field
        /// indexes through without any range checks.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCLoadDatensatzbeschreibung@12")]
        static extern int DFCLoadDatensatzbeschreibung(int iChannelNum, int iBusNum, int[] err);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCDatBCnt@4")]
        static extern int DFCDatBCnt(int iChannelNum);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCDatBDatensatz@16")]
        static extern int DFCDatBDatensatz(int iChannelNum, int iDataNum, byte[] szName, int[] piFieldCount);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCDatBFeld@24")]
        static extern int DFCDatBFeld(int iChannelNum, int iDataNum, int iField, byte[] szName, int[] piType, int[] piLength);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCClrListenBuffer@4")]
        static extern int DFCClrListenBuffer(int iChannelNum);

        /// <summary>
        /// The last argument is given as 0 by MakeList, and the list size is the byte length of the
        /// encoded data.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCMakeListe@24")]
        static extern int DFCMakeListe(int iChannelNum, int iListNum, int iLineCount, int iListSize, byte[] pucBuf, int iListMemSizeNum);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCLoadListen@12")]
        static extern int DFCLoadListen(int iChannelNum, int iBusNum, int[] piError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCLoadListenbeschreibung@12")]
        static extern int DFCLoadListenbeschreibung(int iChannelNum, int iBusNum, int[] err);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCListBCnt@4")]
        static extern int DFCListBCnt(int iChannelNum);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCListBDatensatz@20")]
        static extern int DFCListBDatensatz(int iChannelNum, int iDataNum, byte[] szName, int[] piFieldCount, int[] piVar);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCListBFeld@24")]
        static extern int DFCListBFeld(int iChannelNum, int iDataNum, int iField, byte[] szName, int[] piType, int[] piLength);

        /// <summary>
        /// The Entrance2 list functions are wrapped as EntranceMakeList, EntranceLoadList and
        /// EntranceClearList, and they take an explicit list number.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCMakeEntrance2List@24")]
        static extern int DFCMakeEntrance2List(int iChannelNum, int iListNum, int iLineCount, int iListSize, byte[] pucBuf, int[] piError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCLoadEntrance2List@16")]
        static extern int DFCLoadEntrance2List(int iChannelNum, int iBusNum, int iListNum, int[] piError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCClearEntrance2ListBuffer@8")]
        static extern int DFCClearEntrance2ListBuffer(int iChannelNum, int iListNum);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCEntrance2Identification@32")]
        static extern int DFCEntrance2Identification(int iChannelNum, int iBusNum, string tm, string id, string pin, byte[] pStatus, out int statusLen, int[] piError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCEntrance2OnlineAction@28")]
        static extern int DFCEntrance2OnlineAction(int iChannelNum, int iBusNum, string pTm, int mask, int type, int duration, int[] iError);

        /// <summary>
        /// The table open and close imports are public. The OpenTable wrapper always sends options
        /// 0 and an empty reserved string, and the handle it gets back must be passed to
        /// CloseTable.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCOpenTable@28")]
        public static extern int DFCOpenTable(int iChannelNum, int iBusNum, string name, int options, out int handle, string reserved, int[] iError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCCloseTable@16")]
        public static extern int DFCCloseTable(int iChannelNum, int iBusNum, int handle, int[] iError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCMakeTimeboyList@32")]
        static extern int DFCMakeTimeboyList(int iChannelNum, int iGroupId, int iListNum, int iLineCount, int iListSize, byte[] pucBuf, int flags, int[] iError);

        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCLoadTimeboyList@24")]
        static extern int DFCLoadTimeboyList(int iChannelNum, int iBusNum, int iGroupId, int iListNum, int iReserve, int[] iError);

        /// <summary>
        /// Returns void, so ClearTimeboyList can only detect failure through a managed exception.
        /// </summary>
        [DllImport("DFCom\\DFComDLL.dll", EntryPoint = "_DFCClearTimeboyListBuffer@12")]
        static extern void DFCClearTimeboyListBuffer(int iChannelNum, int iGroupId, int iListNum);
        #endregion

        #region Function definitions

        /// <summary>
        /// Opens a channel and returns the native result unchanged, cast to DFCResult. A non-Ok
        /// result does not throw, so callers must check for Ok before using the channel. If the
        /// call itself throws, the channel is closed and the exception is rethrown with all
        /// arguments except the timeout in its message.
        /// </summary>
        public static DFCResult OpenKomm(int channelNum, int busNum, int type, string para, int comValue, int comTimeOut)
        {
            UTF8Encoding encoder = new UTF8Encoding();
            // A byte[] gets no terminator from the marshaller, so one is appended. UTF-8 is used,
            // so "ab" becomes the 3 bytes 61 62 00, and each non-ASCII character takes several
            // bytes.
            byte[] buf = encoder.GetBytes(para + "\0");

            DFCResult retVal = DFCResult.Error;
            try
            {
                retVal = (DFCResult)DFCComOpenIV(channelNum, busNum, type, buf, comValue, comTimeOut);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                // Releases the channel number before the exception leaves, so a failed open does
                // not leave the native side holding it.
                DFCComClose(channelNum);
                throw new Exception("OpenKomm(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() +
                    "; Type=" + type.ToString() +
                    "; Para=" + para +
                    "; ComValue=" + comValue.ToString(), ex);
            }

            return retVal;
        }

        public static void CloseKomm(int channelNum)
        {
            DFCComClose(channelNum);
        }

        /// <summary>
        /// Asks for the text of error number errorNo with language argument 0 into a fresh 500-byte
        /// buffer, then decodes the whole buffer and strips every NUL. Because the buffer starts
        /// zeroed, the padding after the text disappears; for example "E" followed by 499 zero
        /// bytes gives "E".
        /// </summary>
        public static string GetErrorText(int channelNum, int errorNo)
        {
            byte[] buf = new byte[500];
            string stringBuf = "";

            try
            {
                DFCGetErrorText(channelNum, errorNo, 0, buf, buf.Length);
                // Code page 28591 is ISO-8859-1, which maps each byte to exactly one character, so
                // every byte value decodes without loss.
                stringBuf = Encoding.GetEncoding(28591).GetString(buf);
                stringBuf = stringBuf.Replace("\0", "");
            }
            catch (Exception ex)
            {
                stringBuf = "Exception";
                // Like OpenKomm, this closes the channel before rethrowing, so a failure while
                // fetching error text also ends the connection.
                DFCComClose(channelNum);
                throw new Exception("GetErrorText(ChannelNum=" + channelNum.ToString() +
                    "; ErrorNo=" + errorNo.ToString(), ex);
            }

            return stringBuf;
        }

        /// <summary>
        /// Passes the caller's arrays straight through and allocates none itself. The serial number
        /// and detail error code appear in element 0 of serialNo and error after the call.
        /// </summary>
        public static DFCResult GetSeriennummer(int channelNum, int busNum, ref int[] serialNo, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCGetSeriennummer(channelNum, busNum, error, serialNo);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("GetSeriennummer(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Reads 7 clock bytes and appends each one as a decimal number padded to at least two
        /// digits. The bytes 5, 12 and 0 append "051200", and seven bytes under 100 give 14
        /// characters.
        /// </summary>
        public static DFCResult GetTime(int channelNum, int busNum, ref string buffer)
        {
            DFCResult retVal = DFCResult.Error;
            byte[] clockBufNr = new byte[7];

            try
            {
                retVal = (DFCResult)DFCComGetTime(channelNum, busNum, clockBufNr);
                if (retVal == DFCResult.Ok)
                {
                    // The text is appended to whatever buffer already holds, so a caller that
                    // wants only the time must pass in an empty string.
                    for (int i = 0; i < (clockBufNr.Length); i++)
                    {
                        // A byte value of 100 or more produces three digits, which shifts every
                        // later field in the string.
                        buffer = buffer + clockBufNr[i].ToString().PadLeft(2, '0');
                    }
                }
                else
                {
                    // On a non-Ok result the buffer is replaced outright, so any prior content is
                    // lost as well.
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("GetTime(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Sends encodedBytes exactly as given. This method checks neither the length nor the
        /// layout of the bytes.
        /// </summary>
        public static DFCResult SetTime(int channelNum, int busNum, byte[] encodedBytes)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCComSetTime(channelNum, busNum, encodedBytes);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("SetTime(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Decodes the version text from a 250-byte buffer as Latin-1 and strips NULs. On a non-Ok
        /// result the caller's buffer becomes "Fehler" and error holds the detail code.
        /// </summary>
        public static DFCResult GetFirmwareVersion(int channelNum, int busNum, ref string buffer, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;
            byte[] arrFirmware = new byte[250];
            try
            {
                retVal = (DFCResult)DFCGetVersionFirmware(channelNum, busNum, arrFirmware, error);
                if (retVal == DFCResult.Ok)
                {
                    buffer = Encoding.GetEncoding(28591).GetString(arrFirmware).Replace("\0", "");
                }
                else
                {
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("GetFirmwareVersion(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// attempts is passed to the native side as its poll retry count, and the result is
        /// returned as-is.
        /// </summary>
        public static DFCResult CheckDevice(int channelNum, int busNum, ref int[] error, int attempts)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCCheckDevice(channelNum, busNum, error, attempts);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("CheckDevice(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Fetches the named info item with its parameter into a 250-byte buffer. The text is
        /// decoded from all 250 bytes with NULs removed, rather than from the length the native
        /// side reports.
        /// </summary>
        public static DFCResult GetInfo(int channelNum, int busNum,
            string infoName, string param, ref string buffer, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;
            byte[] infoBuff = new byte[250];
            int infoLen = infoBuff.Length;
            try
            {
                retVal = (DFCResult)DFCGetInfo(channelNum, busNum, infoName, param, infoBuff, out infoLen, error);
                if (retVal == DFCResult.Ok)
                {
                    buffer = Encoding.GetEncoding(28591).GetString(infoBuff).Replace("\0", "");
                }
                else
                {
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("GetInfo(ChannelNum=" + channelNum.ToString() +
                     "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// mask and options are out parameters filled directly by the native call, so they keep
        /// whatever the call writes even when the result is not Ok.
        /// </summary>
        public static DFCResult GetOptionFirmware(int channelNum, int busNum, out int mask, out int options, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCGetOptionFirmware(channelNum, busNum, out mask, out options, error);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("GetOptionFirmware(ChannelNum=" + channelNum.ToString() +
                     "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Always reads the global variable "ACCESS.MASTERID" with type code 2 into 250 bytes,
        /// telling the native side that capacity.
        /// </summary>
        public static DFCResult GetGlobVar(int channelNum, int busNum, ref string buffer, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;
            byte[] arrVar = new byte[250];
            string strGlobVar = "ACCESS.MASTERID";
            int lenght = arrVar.Length;
            // Clearing the buffer first means no stale text survives, whichever branch runs.
            buffer = string.Empty;
            try
            {
                retVal = (DFCResult)DFCGetGlobVar(channelNum, busNum, strGlobVar, 2, arrVar, lenght, error);
                if (retVal == DFCResult.Ok)
                {
                    buffer = Encoding.GetEncoding(28591).GetString(arrVar).Replace("\0", "");
                }
                else
                {
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("GetGlobVar(ChannelNum=" + channelNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// relayNo and seconds go to the native side unchanged. On return the buffer is empty for
        /// Ok and "Fehler" for any other result.
        /// </summary>
        public static DFCResult CloseRelay(int channelNum, int busNum, int relayNo, int seconds, ref string buffer, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;
            buffer = string.Empty;
            try
            {
                retVal = (DFCResult)DFCCloseRelay(channelNum, busNum, relayNo, seconds, error);
                if (retVal != DFCResult.Ok)
                {
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("CloseRelay(ChannelNum=" + channelNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Has the same buffer convention as CloseRelay: it stays empty on Ok and becomes "Fehler"
        /// otherwise.
        /// </summary>
        public static DFCResult OpenRelay(int channelNum, int busNum, int relayNo, ref string buffer, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;
            buffer = string.Empty;
            try
            {
                retVal = (DFCResult)DFCOpenRelay(channelNum, busNum, relayNo, error);
                if (retVal != DFCResult.Ok)
                {
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("OpenRelay(ChannelNum=" + channelNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// The native call assigns state and seconds directly through the out parameters, which
        /// satisfies C#'s definite-assignment rule for them.
        /// </summary>
        public static DFCResult GetRelayState(int channelNum, int busNum, int relayNo, out int state, out int seconds, ref string buffer, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;
            buffer = string.Empty;
            try
            {
                retVal = (DFCResult)DFCGetRelayState(channelNum, busNum, relayNo, out state, out seconds, error);
                if (retVal != DFCResult.Ok)
                {
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("GetRelayState(ChannelNum=" + channelNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// The capacity comes from the caller's buffer, so the caller decides the maximum record
        /// size. The record bytes are written into that same array, and the native code is returned
        /// as DFCGetRecordResult rather than DFCResult.
        /// </summary>
        public static DFCGetRecordResult GetRecord(int channelNum, int busNum, ref byte[] buffer, ref int[] error)
        {
            int BUFLEN = buffer.Length;
            DFCGetRecordResult retVal = DFCGetRecordResult.Error;
            // The DLL expects the length as a pointer, so it is wrapped in a one-element array
            // holding the capacity.
            int[] len = { BUFLEN };     /* Eingabe-Array fuer den Pufferspeicher   */

            try
            {
                retVal = (DFCGetRecordResult)DFCReadRecord(channelNum, busNum, buffer, len, error);
            }
            catch (Exception ex)
            {
                retVal = DFCGetRecordResult.Error;
                throw new Exception("GetRecord(ChannelNum=" + channelNum.ToString() +
                     "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Wraps the acknowledgement import DFCQuitRecord and returns its code as
        /// DFCAckRecordResult.
        /// </summary>
        public static DFCAckRecordResult SendAckRecord(int channelNum, int busNum, ref int[] error)
        {
            DFCAckRecordResult retVal = DFCAckRecordResult.Error;
            try
            {
                retVal = (DFCAckRecordResult)DFCQuitRecord(channelNum, busNum, error);
            }
            catch (Exception ex)
            {
                retVal = DFCAckRecordResult.Error;
                throw new Exception("SendAckRecord(ChannelNum=" + channelNum.ToString() +
                     "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Loads the data-record description on the native side, and the count, record and field
        /// calls below then read from it.
        /// </summary>
        public static DFCResult LoadDataDescription(int channelNum, int busNum, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCLoadDatensatzbeschreibung(channelNum, busNum, error);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("LoadDataDescription(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the native count as a plain int, not an enum. The -100 is only the value held
        /// before the call, because an exception is rethrown rather than returned.
        /// </summary>
        public static int LoadDataCount(int channelNum)
        {
            int retVal = -100;

            try
            {
                retVal = DFCDatBCnt(channelNum);
            }
            catch (Exception ex)
            {
                retVal = -100;
                throw new Exception("DFCDatBCnt(ChannelNum=" + channelNum.ToString(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// The parameter named listNum is sent as the data-record index, and the error message
        /// labels it DataNum. The listName and fieldCount buffers are supplied by the caller and
        /// filled by the native side.
        /// </summary>
        public static DFCResult LoadDataRecord(int channelNum, int listNum, ref byte[] listName, ref int[] fieldCount)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCDatBDatensatz(channelNum, listNum, listName, fieldCount);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("DFCDatBDatensatz(ChannelNum=" + channelNum.ToString() +
                    "; DataNum=" + listNum.ToString(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// Reads one field of one data record; fieldName, fieldType and fieldLen are
        /// caller-supplied buffers that receive the results.
        /// </summary>
        public static DFCResult LoadDataField(int channelNum, int listNum, int fieldNum, ref byte[] fieldName, ref int[] fieldType, ref int[] fieldLen)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCDatBFeld(channelNum, listNum, fieldNum, fieldName, fieldType, fieldLen);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("DFCDatBFeld(ChannelNum=" + channelNum.ToString() +
                    "; DataNum=" + listNum.ToString(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// Starts at Ok and ignores the native return value, so the result is Error only if the
        /// call throws, and that exception is swallowed.
        /// </summary>
        public static DFCResult ClearList(int channelNum)
        {
            DFCResult retVal = DFCResult.Ok;
            try
            {
                DFCClrListenBuffer(channelNum);
            }
            catch
            {
                retVal = DFCResult.Error;
            }

            return retVal;
        }

        /// <summary>
        /// Encodes listData as Latin-1 without adding a terminator and passes the byte count
        /// explicitly. "ab" sends 2 bytes with a list size of 2, and characters outside Latin-1 are
        /// encoded as '?'.
        /// </summary>
        public static DFCResult MakeList(int channelNum, int listNum, int lineCount, string listData)
        {
            DFCResult retVal = DFCResult.Error;

            byte[] buf = Encoding.GetEncoding(28591).GetBytes(listData);
            try
            {
                retVal = (DFCResult)DFCMakeListe(channelNum, listNum, lineCount, buf.Length, buf, 0);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("MakeList(ChannelNum=" + channelNum.ToString() +
                    "; ListNum=" + listNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Sends the list data built for this channel, with the detail code landing in element 0 of
        /// error.
        /// </summary>
        public static DFCResult LoadList(int channelNum, int busNum, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCLoadListen(channelNum, busNum, error);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("LoadList(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Loads the list description; LoadListCount, LoadListDataRecord and LoadListField then
        /// read from it.
        /// </summary>
        public static DFCResult LoadListDescription(int channelNum, int busNum, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCLoadListenbeschreibung(channelNum, busNum, error);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("LoadListDescription(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Behaves like LoadDataCount: the native count is returned directly, and -100 is only the
        /// value before the call.
        /// </summary>
        public static int LoadListCount(int channelNum)
        {
            int retVal = -100;

            try
            {
                retVal = DFCListBCnt(channelNum);

            }
            catch (Exception ex)
            {
                retVal = -100;
                throw new Exception("DFCListBCnt(ChannelNum=" + channelNum.ToString(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// The native side also fills a third one-element array with a per-record value, and this
        /// wrapper does not pass that value back to the caller.
        /// </summary>
        public static DFCResult LoadListDataRecord(int channelNum, int listNum, ref byte[] listName, ref int[] fieldCount)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                int[] variable = new int[1];
                retVal = (DFCResult)DFCListBDatensatz(channelNum, listNum, listName, fieldCount, variable);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("DFCListBDatensatz(ChannelNum=" + channelNum.ToString() +
                    "; DataNum=" + listNum.ToString(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// Reads one field of a list record into the caller's fieldName, fieldType and fieldLen
        /// buffers, passing listNum as the data index.
        /// </summary>
        public static DFCResult LoadListField(int channelNum, int listNum, int fieldNum, ref byte[] fieldName, ref int[] fieldType, ref int[] fieldLen)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCListBFeld(channelNum, listNum, fieldNum, fieldName, fieldType, fieldLen);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("DFCListBFeld(ChannelNum=" + channelNum.ToString() +
                    "; DataNum=" + listNum.ToString(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// Opens a named table with options 0 and an empty reserved string. The handle comes back
        /// through tableHandle, and on a non-Ok result the buffer becomes "Fehler".
        /// </summary>
        public static DFCResult OpenTable(int channelNum, int busNum, string listName, ref string buffer, out int tableHandle, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;
            buffer = string.Empty;
            try
            {
                retVal = (DFCResult)DFCOpenTable(channelNum, busNum, listName, 0, out tableHandle, "", error);
                if (retVal != DFCResult.Ok)
                {
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("OpenTable(ChannelNum=" + channelNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Closes the table identified by tableHandle and uses the same empty-or-"Fehler" buffer
        /// convention as OpenTable.
        /// </summary>
        public static DFCResult CloseTable(int channelNum, int busNum, int tableHandle, ref string buffer, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;
            buffer = string.Empty;
            try
            {
                retVal = (DFCResult)DFCCloseTable(channelNum, busNum, tableHandle, error);
                if (retVal != DFCResult.Ok)
                {
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("CloseTable(ChannelNum=" + channelNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Unlike ClearList, this uses the native return value and rethrows exceptions instead of
        /// swallowing them.
        /// </summary>
        public static DFCResult EntranceClearList(int channelNum, int listNum)
        {
            DFCResult retVal = DFCResult.Ok;
            try
            {
                retVal = (DFCResult)DFCClearEntrance2ListBuffer(channelNum, listNum);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("EntranceClearList(ChannelNum=" + channelNum.ToString(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// Encodes listData the same way as MakeList, as Latin-1 with an explicit length and no
        /// terminator. The detail code goes into element 0 of error.
        /// </summary>
        public static DFCResult EntranceMakeList(int channelNum, int listNum, int lineCount, string listData, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            byte[] buf = Encoding.GetEncoding(28591).GetBytes(listData);
            try
            {
                retVal = (DFCResult)DFCMakeEntrance2List(channelNum, listNum, lineCount, buf.Length, buf, error);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("EntranceMakeList(ChannelNum=" + channelNum.ToString() +
                    "; ListNum=" + listNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Sends the Entrance2 list with the given number on this channel and bus, and the list
        /// number appears in the error message.
        /// </summary>
        public static DFCResult EntranceLoadList(int channelNum, int busNum, int listNum, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCLoadEntrance2List(channelNum, busNum, listNum, error);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("EntranceLoadList(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() +
                    "; ListNum=" + listNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// tm, cardcode and pin go to the native side as ANSI strings. The status bytes, up to 250,
        /// are decoded as Latin-1 with NULs stripped, and the buffer becomes "Fehler" on a non-Ok
        /// result.
        /// </summary>
        public static DFCResult EntranceIdentification(int channelNum, int busNum, string tm, string cardcode, string pin, ref string buffer, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;
            buffer = string.Empty;
            byte[] arr = new byte[250];
            int infoLen = arr.Length;
            try
            {
                retVal = (DFCResult)DFCEntrance2Identification(channelNum, busNum, tm, cardcode, pin, arr, out infoLen, error);
                if (retVal == DFCResult.Ok)
                {
                    buffer = Encoding.GetEncoding(28591).GetString(arr).Replace("\0", "");
                }
                else
                {
                    buffer = "Fehler";
                }
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("EntranceIdentification(ChannelNum=" + channelNum.ToString() +
                     "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Passes mask, type and duration straight through, and adds tm to the exception message
        /// along with the channel and bus.
        /// </summary>
        public static DFCResult Entrance2OnlineAction(int channelNum, int busNum, string tm, int mask, int type, int duration, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCEntrance2OnlineAction(channelNum, busNum, tm, mask, type, duration, error);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("Entrance2OnlineAction(ChannelNum=" + channelNum.ToString() +
                     "; BusNum=" + busNum.ToString() +
                     "; TM=" + tm, ex);
            }

            return retVal;
        }

        /// <summary>
        /// The native call returns nothing, so Ok means only that no exception occurred. An
        /// exception is swallowed and reported as Error.
        /// </summary>
        public static DFCResult ClearTimeboyList(int channelNum, int groupId, int listNum)
        {
            DFCResult retVal = DFCResult.Ok;
            try
            {
                DFCClearTimeboyListBuffer(channelNum, groupId, listNum);
            }
            catch
            {
                retVal = DFCResult.Error;
            }

            return retVal;
        }

        /// <summary>
        /// Encodes listData as Latin-1 with an explicit length and always sends flags 0. The
        /// exception message spells the method name as MakeTimeBoyList.
        /// </summary>
        public static DFCResult MakeTimeboyList(int channelNum, int groupId, int listNum, int lineCount, string listData, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            byte[] buf = Encoding.GetEncoding(28591).GetBytes(listData);
            try
            {
                retVal = (DFCResult)DFCMakeTimeboyList(channelNum, groupId, listNum, lineCount, buf.Length, buf, 0, error);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("MakeTimeBoyList(ChannelNum=" + channelNum.ToString() +
                    "; ListNum=" + listNum.ToString() + ";", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Sends the timeboy list for this group and list number, always with 0 as the reserve
        /// argument.
        /// </summary>
        public static DFCResult LoadTimeboyList(int channelNum, int busNum, int groupId, int listNum, ref int[] error)
        {
            DFCResult retVal = DFCResult.Error;

            try
            {
                retVal = (DFCResult)DFCLoadTimeboyList(channelNum, busNum, groupId, listNum, 0, error);
            }
            catch (Exception ex)
            {
                retVal = DFCResult.Error;
                throw new Exception("LoadTimeboyList(ChannelNum=" + channelNum.ToString() +
                    "; BusNum=" + busNum.ToString() + ";", ex);
            }

            return retVal;
        }
        #endregion
    }
}
