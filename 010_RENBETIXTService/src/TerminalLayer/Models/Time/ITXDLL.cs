using System;
using System.Web;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;




namespace RENBETIX.TService.TerminalLayer.Models.Time
{
    /// <summary>
    /// Zusammenfassung für Zugriffsdll
    /// </summary>
    public class ITXDLL
    {
        [DllImport("ITX_KOMM\\ITX_KOMM.DLL", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _OpenKomm(byte[] para, int typ, int log);
        [DllImport("ITX_KOMM\\ITX_KOMM.DLL", CallingConvention = CallingConvention.Cdecl)]
        private static extern long _GetLastErrorMessageDotNet(byte[] resultBuffer);
        [DllImport("ITX_KOMM\\ITX_KOMM.DLL", CallingConvention = CallingConvention.Cdecl)]
        private static extern void _SetParameter(int handle, int timeoutMilliSec);
        [DllImport("ITX_KOMM\\ITX_KOMM.DLL", EntryPoint = "_SetPing", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetPing(int pingType);
        [DllImport("ITX_KOMM\\ITX_KOMM.DLL", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _CloseKommunikation(int handle);
        [DllImport("ITX_KOMM\\ITX_KOMM.DLL", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _SendeOrder(int handle, int adresse485, int command, byte[] buffer, int maxAttempts);
        [DllImport("ITX_KOMM\\ITX_KOMM.DLL", EntryPoint = "_SetTeleBlockSize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetTeleBlockSize(int blockSize);
        [DllImport("ITX_KOMM\\ITX_KOMM.DLL", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _SetLogDirectory(byte[] dirName);



        private static char[] _machWeg = new char[1];
        public ITXDLL()
        { }

        /// <summary>
        /// Verbindung zu ITX-Masterstick erstellen   
        /// </summary>
        /// <param name="para">IP/com Schnittstelle</param>
        /// <param name="typ">Typ der Schnittstelle</param>
        /// <param name="log">Logging aktivieren/deaktivieren</param>
        /// <returns>Netzwerkhandle</returns>
        public static int OpenKomm(string para, ITXPortType typ, ITXLogMode log)
        {
            UTF8Encoding utf = new UTF8Encoding();
            byte[] bpara = utf.GetBytes(para + "\0");
            int iret = -100;

            try
            {
                iret = _OpenKomm(bpara, (int)typ, (int)log);
            }
            catch (Exception ex)
            {
                throw new Exception("OpenKomm(Para='" + para.Trim() + "', " + typ.ToString() + ", " + log.ToString() +
                                    " ret=" + iret.ToString() + ex.ToString(), ex);
            }

            return iret;
        }

        /// <summary>
        /// Verbindung zu ITX-Masterstick schließen   
        /// </summary>
        /// <param name="handle">Netzwerkhandle aktuelle Verbindung  </param>
        /// <returns>Rückgabewert</returns>
        public static int CloseKommunikation(int handle)
        {
            return (_CloseKommunikation(handle));
        }

        /// <summary>
        /// Letzte Fehlermeldung abholen   
        /// </summary>
        /// <returns>Fehlertext</returns>
        /// <remarks>String wird erst mit beim ersten Fehler vorhanden sein</remarks>
        public static string GetLastErrorMessage()
        {
            string retVal = String.Empty;
            Byte[] result = new Byte[4096];   // Legt die Größe des Datenempfangsbuffers fest
            try
            {
                _GetLastErrorMessageDotNet(result);
                retVal = System.Text.Encoding.GetEncoding(28591).GetString(result);
                retVal = retVal.Trim(_machWeg);
            }
            catch (Exception ex)
            {
                throw new Exception("GetLastErrorMessage()", ex);
            }
            if (!string.IsNullOrWhiteSpace(retVal))
                return retVal;

            //liefert einen leeren String wenn kein gültige Fehlermeldung gefunden wird
            return String.Empty;
        }

        /// <summary>
        /// per DLL kommunizieren   
        /// </summary>
        /// <param name="handle">Netzwerkhandle</param>
        /// <param name="adresse485">Adresse RS485-Bus</param>
        /// <param name="command">ITX-Protokollbefehl</param>
        /// <param name="buffer">Puffer für alle Ein-/Ausgabedaten</param>
        /// <param name="maxAttempts">max. Anzahl von Sendeversuchen </param>
        /// <returns></returns>
        /// <remarks>Hier kommt die eigentlich Kommunikation.</remarks>
        public static int SendeOrder(int handle, int adresse485, int command, ref string buffer, int maxAttempts)
        {
            byte[] buf = new byte[1024];
            byte[] bufferTmp = System.Text.Encoding.GetEncoding(28591).GetBytes(buffer);

            //Die Informationen werden in ein byte-Puffer kopiert
            for (int i = 0; i < bufferTmp.Length; i++)
                buf[i] = bufferTmp[i];

            //Ziel ist die Kommunikation anzustossen (möglicherweise Fehlschlag) und den 
            //Puffer mit den Informationen für die Auswertung zu versorgen.

            //Kommunikation anstossen, darüber reagiert das Gerät
            int iret = -100;
            try
            {
                iret = _SendeOrder(handle, adresse485, command, buf, maxAttempts);
            }
            catch (Exception ex)
            {
                throw new Exception("SendeOrder(handle=" + handle.ToString()
                    + ", adress485=" + adresse485.ToString()
                    + ", Command=" + command.ToString("x2")
                    + " maxAttempts=" + maxAttempts.ToString() + ")", ex);
            }

            //Rückgabewerte in bufferTmp von byte[] in String mit gleichem Encoding wandeln
            buffer = Encoding.GetEncoding(28591).GetString(buf);

            return iret;
        }


        /// <summary>
        /// Setzt den Timeout der Verbindung. Bei handle &lt; 0 wird nichts ausgeführt.
        /// </summary>
        /// <param name="handle">Netzwerkhandle</param>
        /// <param name="timeoutMilliSec"> Warte in MS</param>
        public static void SetParameter(int handle, int timeoutMilliSec)
        {
            try
            {
                if (handle >= 0)
                    _SetParameter(handle, timeoutMilliSec);
            }
            catch (Exception ex)
            {
                throw new Exception("SetParameter(" + handle.ToString() + ", " + timeoutMilliSec.ToString() + ") ", ex);
            }
        }

        /// <summary>
        /// Setzt den Log-Datei-Dierktory
        /// </summary>
        /// <param name="dirName">Pfad</param>
        /// <returns>Debug-Dateinummer </returns>
        public static int SetLogDirectory(string dirName)
        {
            UTF8Encoding utf = new UTF8Encoding();
            byte[] bdir = utf.GetBytes(dirName + "\0");
            int iret = -100;

            try
            {
                iret = _SetLogDirectory(bdir);
            }
            catch (Exception ex)
            {
                throw new Exception("_SetLogDirectory " + dirName, ex);
            }

            return iret;
        }
    }
}
