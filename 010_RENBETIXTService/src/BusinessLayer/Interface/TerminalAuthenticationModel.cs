/*
 * Carries a device's authentication data as plain get/set properties: serial number, a secret with
 * a flag for it, device and connection types, mandant token, device id and last update time.
 */
namespace RENBETIX.TService.BusinessLayer.Interface
{
    using System;
    using global::TService;

    public class TerminalAuthenticationModel
    {
        public string SerialNumber { get; set; }

        public string DeviceAuthSecret { get; set; }

        public bool IsAuthSecret { get; set; }

        public TSDeviceTypes RefDeviceType { get; set; }

        public TSTerminalConnectionTypes RefConnectionType { get; set; }

        private string _MandantToken;
        public string MandantToken
        {
            get { return _MandantToken; }
            set { _MandantToken = value; }
        }

        /// <summary>
        /// Not nullable, so 0 until set, while LastTSUpdate below reads DateTime.MinValue.
        /// </summary>
        private int _DeviceId;
        public int DeviceId
        {
            get { return _DeviceId; }
            set { _DeviceId = value; }
        }

        private DateTime _LastTSUpdate;
        public DateTime LastTSUpdate
        {
            get { return _LastTSUpdate; }
            set { _LastTSUpdate = value; }
        }

    }
}
