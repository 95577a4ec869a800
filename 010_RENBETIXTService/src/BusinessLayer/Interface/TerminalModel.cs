/*
 * Describes a terminal on top of HardwareBaseModel: connection type and parameters, protocol,
 * terminal group, serial number and several optional operating modes. It also holds the calendar,
 * sub-hardware, IP address, booking timeouts and order, default time zones, select-list references
 * and an external token. It is a plain get/set record with no logic.
 */
using System;
using TService;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public class TerminalModel : HardwareBaseModel
    {
        public TerminalModel()
        {
            
        }

        private TSTerminalConnectionTypes _ConnectionType;
        public TSTerminalConnectionTypes ConnectionType
        {
            get { return _ConnectionType; }
            set { _ConnectionType = value; }
        }

        public string ConnectionPara { get; set; }
        
        private TSTerminalProtocols _Protocol;
        public TSTerminalProtocols Protocol
        {
            get { return _Protocol; }
            set { _Protocol = value; }
        }

        /// <summary>
        /// Marked Obsolete, so any code that reads or writes it gets a compiler warning;
        /// TerminalAuthenticationModel carries its own MandantToken.
        /// </summary>
        [Obsolete]
        public string MandantToken { get; set; }

        private TSTGroup _TGroup;
        public TSTGroup TGroup
        {
            get { return _TGroup; }
            set { _TGroup = value; }
        }

        private string _SerialNumber;
        public string SerialNumber
        {
            get { return _SerialNumber; }
            set { _SerialNumber = value; }
        }

        /// <summary>
        /// The four mode settings are nullable, so null stays distinct from every enum value.
        /// </summary>
        public TSLockWriteModes? LockWriteMode { get; set; }
        public TSDoorOpenModes? DoorOpenMode { get; set; }
        public TSHandlingErrorModes? HandlingErrorMode { get; set; }
        public TSEventLogModes? EventLogMode { get; set; }

        private bool _Disabled;
        public bool Disabled
        {
            get { return _Disabled; }
            set { _Disabled = value; }
        }

        /// <summary>
        /// Not nullable, unlike the other RefId members, so an unset calendar id reads as 0.
        /// </summary>
        private int _RefIdCalendar;
        public int RefIdCalendar
        {
            get { return _RefIdCalendar; }
            set { _RefIdCalendar = value; }
        }


        /// <summary>
        /// Typed as the base class, so it can hold TerminalModel instances as well as other
        /// HardwareBaseModel objects; null until assigned.
        /// </summary>
        public HardwareBaseModel[] SubHardware { get; set; }

        private string _IPAddress;
        public string IPAddress
        {
            get { return _IPAddress; }
            set { _IPAddress = value; }
        }


        /// <summary>
        /// Nullable ints with no unit or range checked here.
        /// </summary>
        public int? BookLockTimeout { get; set; }
        public int? BookOkTimeout { get; set; }
        public int? BookLogicalOrder { get; set; }
        public int? RefIdComeKeyDefaultTimeZone { get; set; }
        public int? RefIdGoKeyDefaultTimeZone { get; set; }

        /// <summary>
        /// Three states: null, true and false.
        /// </summary>
        private bool? _TerminalEventSecondsEnabled;
        public bool? TerminalEventSecondsEnabled
        {
            get { return _TerminalEventSecondsEnabled; }
            set { _TerminalEventSecondsEnabled = value; }
        }

        private int? _RefIdInfoSelectList;
        public int? RefIdInfoSelectList
        {
            get { return _RefIdInfoSelectList; }
            set { _RefIdInfoSelectList = value; }
        }

        private int? _RefIdFGSelectList;
        public int? RefIdFGSelectList
        {
            get { return _RefIdFGSelectList; }
            set { _RefIdFGSelectList = value; }
        }

        public string ExternalToken { get; set; }
    }

}
