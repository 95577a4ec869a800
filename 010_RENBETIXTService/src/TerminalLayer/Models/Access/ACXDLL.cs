/*
 * Wraps the native ACX_KOMM.DLL communication library for the terminal layer. Private cdecl
 * imports are exposed through static methods that turn .NET strings into the byte buffers the
 * native side expects, and turn the results back into strings. A caller opens a serial or network
 * connection to get an integer handle. It passes that handle to SendeTele, WarteAufTele,
 * SetParameter and CloseKommunikation, and can read GetLastErrorMessage after a failure. An
 * exception from any wrapped native call is rethrown with the call's arguments in its message.
 * Telegram text uses code page 28591, while address and log-directory strings are sent as
 * NUL-terminated UTF-8.
 */
using System;

namespace RENBETIX.TService.TerminalLayer.Models.Access
{
	/// <summary>
	/// Zusammenfassung für ACXDLL.
	/// </summary>
	public class ACXDLL
	{
        /// <summary>
        /// The native side writes the last error text into the caller-supplied array;
        /// GetLastErrorMessage passes a 4096-byte array and decodes it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(@"ACX_KOMM\ACX_KOMM.DLL", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern System.Int64 _GetLastErrorMessageDotNet( [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] Byte[]  resultBuffer);
        
        [System.Runtime.InteropServices.DllImport(@"ACX_KOMM\ACX_KOMM.DLL", EntryPoint = "_SetParameter", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern void SetParameter(int  handle, int  timeoutMilliSec );

        [System.Runtime.InteropServices.DllImport(@"ACX_KOMM\ACX_KOMM.DLL", EntryPoint = "_CloseKommunikation", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int CloseKommunikation(int handle);

        [System.Runtime.InteropServices.DllImport(@"ACX_KOMM\ACX_KOMM.DLL", EntryPoint = "_SetPing", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern void SetPing(int pingType);

        /// <summary>
        /// rts and log arrive as the integer values of TSRtsMode and ACXLogMode, cast in
        /// OpenKommSer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(@"ACX_KOMM\ACX_KOMM.DLL", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int _OpenKommSer(int comPort, int baud, int rts, int log);

        [System.Runtime.InteropServices.DllImport(@"ACX_KOMM\ACX_KOMM.DLL", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern Int32 _OpenKommNet(Int32 ipPort, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]System.Byte[] ipAdress, Int32 log);

        /// <summary>
        /// buffer is marshalled as a pointer to the managed array, so the native side can read and
        /// overwrite it in place; SendeTele always passes exactly 1024 bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(@"ACX_KOMM\ACX_KOMM.DLL", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int _SendeTele(int handle, int  targetAdress, int senderAdress, int command, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] Byte[] buffer, int blockIdent);

        /// <summary>
        /// encodeAdress is a one-element array so the native side can write an address value back
        /// into it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(@"ACX_KOMM\ACX_KOMM.DLL", CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern int _WarteAufTele(int handle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] Int32[] encodeAdress, int senderAdress, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] Byte[] buffer, int maxAttempts);

        [System.Runtime.InteropServices.DllImport(@"ACX_KOMM\ACX_KOMM.DLL", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern Int32 _SetLogDirectory(Byte[] dirName);
 
		/// <summary>
		/// A one-element array whose only char is the default NUL; GetLastErrorMessage trims with
		/// it to strip the NUL padding of its zero-filled buffer.
		/// </summary>
		private static char[] _machWeg = new char[1];
		
		public ACXDLL()
		{
		}

		public static int OpenKommSer(int comPort, int baud, global::TService.TSRtsMode rts, ACXLogMode log)
        {
            // -100 is only the starting value; if the native call throws, this is the value that
            // appears in the exception text.
            int _ret = -100;
            try
            {
                _ret = _OpenKommSer(comPort, baud, (int)rts, (int)log);
            }
            catch (Exception ex)
            {
                throw new Exception("OpenKommSer(ComPort=" + comPort.ToString() + ", Baudrate=" + baud.ToString() +
                ", RTS=" + rts.ToString() + ", " + log.ToString() + " ret=" + _ret.ToString() + ex.ToString(), ex);
            }

            return _ret;
		}

        public static int OpenKommNet(int ipPort, ref string ipAdress, ACXLogMode log)
        {
            System.Text.UTF8Encoding encodeUTF8 = new System.Text.UTF8Encoding();
            // The appended NUL character terminates the string for the native side, which reads it
            // as a C string.
            byte[] encodedBytes = encodeUTF8.GetBytes(ipAdress + "\0");

            int _ret = -100;

            try
            {
                _ret = _OpenKommNet(ipPort, encodedBytes, (int)log);
            }
            catch (Exception ex)
            {
                throw new Exception("OpenKommNet(IPPort=" + ipPort.ToString() + ", IPAdresse=" + ipAdress +
                    ", " + log.ToString() + " ret=" + _ret.ToString() + ex.ToString(), ex);
            }

            return _ret;
        }

		public static int SendeTele(int handle, int  targetAdress, int senderAdress, int command, ref string buffer, int blockIdent)
		{
				
			// This is a fixed, zero-filled exchange buffer; the encoded input is copied to its
			// start, so the input must encode to at most 1024 bytes or the copy loop throws
			// IndexOutOfRangeException.
			byte[] data = new byte[1024];

			//char-Buffer nach byte[] konvertieren
			byte[] tmpBuffer = System.Text.Encoding.GetEncoding(28591).GetBytes(buffer);

			// Code page 28591 maps each char from 0 to 255 to exactly one byte, so string index i
			// and byte index i match.
			for(int i=0; i < tmpBuffer.Length; i++)
			{
				data[i] = tmpBuffer[i];
			}

			int ret = -100;
			
            try
            {
            	ret = _SendeTele(handle, targetAdress, senderAdress, command, data, blockIdent);
            }
            catch (Exception ex)
            {
                throw new Exception("SendeTele(handle=" + handle.ToString() + ", targetAdress=" + targetAdress.ToString() +
                    ", senderAdress=" + senderAdress.ToString() + ", Command=" + command.ToString("x2") + " blockIdent=" +
                    blockIdent.ToString() + ")", ex);
            }
            
			//byte[] nach char-Buffer konvertieren
			buffer = System.Text.Encoding.GetEncoding(28591).GetString(data);
			// buffer now holds all 1024 decoded bytes, so the caller gets a 1024-char string whose
			// unused tail is NUL characters.
			return ret;
		}

		public static int WarteAufTele(int handle, int senderAdress, int targetAdress, ref string buffer, int maxAttempts )
		{

			byte[] data = new byte[1024];

			//char-Buffer nach byte[] konvertieren
			byte[] tmpBuffer = System.Text.Encoding.GetEncoding(28591).GetBytes(buffer);

			for(int i=0; i < tmpBuffer.Length; i++)
			{
				data[i] = tmpBuffer[i];
			}

			// The wrapper's senderAdress travels in this array as the native encodeAdress
			// argument, and its targetAdress is passed as the native senderAdress argument.
			int[] tmpAdd = new int[1];
			tmpAdd.SetValue(senderAdress, 0);

			int ret = -100;

            try
            {
                ret = _WarteAufTele(handle, tmpAdd, targetAdress, data, maxAttempts);
            }
            catch (Exception ex)
            {
                throw new Exception("WarteAufTele(handle=" + handle.ToString() + ", senderAdress=" + senderAdress.ToString() +
                ", targetAdress=" + targetAdress.ToString() + " maxAttempts=" + maxAttempts.ToString() + ")", ex);
            }

			//byte[] nach char-Buffer konvertieren
			buffer = System.Text.Encoding.GetEncoding(28591).GetString(data);
			senderAdress = tmpAdd[0];
			return ret;
		}

		public static string GetLastErrorMessage()
		{
			string retMsg = string.Empty;
			
			// The array starts zeroed, so whatever the native side leaves unwritten becomes
			// trailing NULs, which the Trim below removes.
			Byte[] message = new Byte[4096];

            try
            {
                _GetLastErrorMessageDotNet(message);
                retMsg = System.Text.Encoding.GetEncoding(28591).GetString(message);
                retMsg = retMsg.Trim(_machWeg);
            }
            catch (Exception ex)
            {
                throw new Exception("GetLastErrorMessage()", ex);
            }

			// um die _ret Fehler besser sehen zu können
			if (!String.IsNullOrWhiteSpace(retMsg)) { return retMsg; }

			// Reached when the trimmed message is empty or consists only of whitespace.
			return string.Empty;
		}

        public static int SetLogDirectory(string dirName)
        {
            System.Text.UTF8Encoding encodeUTF8 = new System.Text.UTF8Encoding();
            // This uses the same NUL-terminated UTF-8 conversion as OpenKommNet.
            byte[] encodedBytes = encodeUTF8.GetBytes(dirName + "\0");
 
            int _ret = -100;

            try
            {
                _ret = _SetLogDirectory(encodedBytes);
            }
            catch (Exception ex)
            {
                throw new Exception("encodedBytes(" + dirName + ")", ex);
            }

            return _ret;            		
        }


	}
}
