/*
 * Mutable record tying an integer DeviceId to a SerialNumber, DeviceAuthSecret, RefDeviceType
 * string, integer RefConnectionType, MandantToken and nullable timestamp. None of these values is
 * checked.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class TerminalAuthenticationEntry
    {
        private int _DeviceId;
        private string _MandantToken;
        private DateTime? _LastTSUpdate;

        public String SerialNumber { get; set; }
        /// <summary>
        /// Auto-property stored exactly as assigned; the class neither formats nor checks it.
        /// </summary>
        public String DeviceAuthSecret { get; set; }
        public String RefDeviceType { get; set; }
        /// <summary>
        /// RefConnectionType is a non-nullable int that reads 0 when unset, while RefDeviceType is
        /// a string that reads null.
        /// </summary>
        public int RefConnectionType { get; set; }

        public int DeviceId
        {
            get
            {
                return _DeviceId; 
            }
            set
            {
                _DeviceId = value; 
            }
        }

        public String MandantToken
        {
            get
            {
                return _MandantToken; 
            }
            set
            {
                _MandantToken = value; 
            }
        }

        public DateTime? LastTSUpdate
        {
            get
            {
                return _LastTSUpdate; 
            }
            set
            {
                _LastTSUpdate = value; 
            }
        }
    }
}
