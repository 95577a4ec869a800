/*
 * Holds one terminal's settings as a plain data record with no logic of its own, adding these
 * members to what it inherits from HardwareEntry. Each property reads and writes its value as
 * given, so ranges and meanings depend on whoever fills or reads the record. The int and string
 * members start at 0 or null. The many int? members start at null, so a value that was never set
 * stays distinguishable from one set to 0. LockWriteMode and ExternalToken are auto-properties
 * without an explicit backing field; every other property wraps one of the fields declared below.
 */
namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class TerminalEntry : HardwareEntry
    {
        /// <summary>
        /// Each default(...) initialiser gives the value the runtime would assign anyway: null for
        /// string and int?, 0 for int.
        /// </summary>
        private string _Protocol = default(string);
        /// <summary>
        /// TGroup and ConnectionType are non-nullable, so an unset record reads as 0 rather than as
        /// missing.
        /// </summary>
        private int _TGroup = default(int);
        private int _ConnectionType = default(int);
        private string _DeviceAddress = default(string);
        private string _SerialNumber = default(string);
        private string _SerialPortPara = default(string);
        private string _ConnectionPara = default(string);
        private string _IPAddress = default(string);
        /// <summary>
        /// From here on the integer fields are int?, so code that copies them should keep the
        /// nullability; converting to int would turn "not set" into 0.
        /// </summary>
        private int? _Disabled = default(int?);
        private int? _RefIdInfoSelectList = default(int?);
        private int? _RefIdFGSelectList = default(int?);
        private int? _RefIdGoKeyDefaultTimeZone = default(int?);
        private int? _RefIdComeKeyDefaultTimeZone = default(int?);
        private int? _RefIdCalendar = default(int?);
        private int? _HandlingErrorMode = default(int?);
        private int? _KeylessEventRecordingMode = default(int?);
        private int? _PinMode = default(int?);
        private int? _PinLen = default(int?);
        private int? _PinPos = default(int?);
        private int? _DoorOpenMode = default(int?);
        private int? _SummerTimeChangeMode = default(int?);
        private int? _KeyAssignmentMode = default(int?);
        private int? _DialogTextMode = default(int?);
        private int? _InfoDisplayMode = default(int?);
        private int? _PocketCheckMode = default(int?);
        private int? _CardCodeLen = default(int?);
        private int? _CardCodePos = default(int?);
        private int? _GlobalTimeZone = default(int?);
        private int? _DeviceLogMode = default(int?);
        private int? _EventLogMode = default(int?);
        private int? _BookOkTimeOut = default(int?);
        private int? _BookLogicalOrder = default(int?);
        private int? _ShowExternalInputTime = default(int?);
        private int? _AccessControl = default(int?);
        private int? _BookLockTimeOut = default(int?);
        private int? _BookSecondsEnabled = default(int?);
        private int? _RefIdRelayswitchTimeZone = default(int?);
        /// <summary>
        /// MandantToken has a backing field like the rest, while ExternalToken at the end of the
        /// class does not.
        /// </summary>
        private string _MandantToken = default(string);

        /// <summary>
        /// Auto-property with no explicit field; it starts at null like the other int? members.
        /// </summary>
        public int? LockWriteMode { get; set; }
        /// <summary>
        /// The setter assigns without checks, so null, empty or any text passes through unchanged.
        /// </summary>
        public string Protocol
        {
            get
            {
                return this._Protocol;
            }
            set
            {
                this._Protocol = value;
            }
        }

        /// <summary>
        /// Because the type is int, a stored 0 cannot be told apart from a TGroup that was never
        /// set.
        /// </summary>
        public int TGroup
        {
            get
            {
                return this._TGroup;
            }
            set
            {
                this._TGroup = value;
            }
        }

        /// <summary>
        /// Same as TGroup: a plain int that reads 0 until it is assigned.
        /// </summary>
        public int ConnectionType
        {
            get
            {
                return this._ConnectionType;
            }
            set
            {
                this._ConnectionType = value;
            }
        }

        /// <summary>
        /// Kept as free text; nothing here parses it or checks its format.
        /// </summary>
        public string IPAddress
        {
            get
            {
                return this._IPAddress;
            }
            set
            {
                this._IPAddress = value;
            }
        }
        /// <summary>
        /// Stored independently of IPAddress; setting one does not change or check the other.
        /// </summary>
        public string DeviceAddress
        {
            get
            {
                return this._DeviceAddress;
            }
            set
            {
                this._DeviceAddress = value;
            }
        }

        /// <summary>
        /// Kept as a single string; this class does not split or interpret its contents.
        /// </summary>
        public string SerialPortPara
        {
            get
            {
                return this._SerialPortPara;
            }
            set
            {
                this._SerialPortPara = value;
            }
        }
        /// <summary>
        /// Like SerialPortPara, an opaque string carried unchanged.
        /// </summary>
        public string ConnectionPara
        {
            get
            {
                return this._ConnectionPara;
            }
            set
            {
                this._ConnectionPara = value;
            }
        }

        /// <summary>
        /// An int? rather than a bool, so it can hold null, 0 or any other integer exactly as
        /// assigned.
        /// </summary>
        public int? Disabled
        {
            get
            {
                return this._Disabled;
            }
            set
            {
                this._Disabled = value;
            }
        }

        /// <summary>
        /// The RefId members hold nullable integers; null means no value, and nothing here checks
        /// that the referenced id exists.
        /// </summary>
        public int? RefIdInfoSelectList
        {
            get
            {
                return this._RefIdInfoSelectList;
            }
            set
            {
                this._RefIdInfoSelectList = value;
            }
        }

        public int? RefIdFGSelectList
        {
            get
            {
                return this._RefIdFGSelectList;
            }
            set
            {
                this._RefIdFGSelectList = value;
            }
        }

        /// <summary>
        /// The Go and Come key time zone references are separate fields; setting one leaves the
        /// other unchanged.
        /// </summary>
        public int? RefIdGoKeyDefaultTimeZone
        {
            get
            {
                return this._RefIdGoKeyDefaultTimeZone;
            }
            set
            {
                this._RefIdGoKeyDefaultTimeZone = value;
            }
        }

        public int? RefIdComeKeyDefaultTimeZone
        {
            get
            {
                return this._RefIdComeKeyDefaultTimeZone;
            }
            set
            {
                this._RefIdComeKeyDefaultTimeZone = value;
            }
        }

        public int? RefIdCalendar
        {
            get
            {
                return this._RefIdCalendar;
            }
            set
            {
                this._RefIdCalendar = value;
            }
        }

        /// <summary>
        /// The Mode members are nullable integers with no range check here; any int or null is
        /// stored as given.
        /// </summary>
        public int? HandlingErrorMode
        {
            get
            {
                return this._HandlingErrorMode;
            }
            set
            {
                this._HandlingErrorMode = value;
            }
        }

        public int? KeylessEventRecordingMode
        {
            get
            {
                return this._KeylessEventRecordingMode;
            }
            set
            {
                this._KeylessEventRecordingMode = value;
            }
        }

        public int? PinMode
        {
            get
            {
                return this._PinMode;
            }
            set
            {
                this._PinMode = value;
            }
        }

        /// <summary>
        /// PinLen and PinPos are stored separately, and this class sets no relation between them.
        /// </summary>
        public int? PinLen
        {
            get
            {
                return this._PinLen;
            }
            set
            {
                this._PinLen = value;
            }
        }

        public int? PinPos
        {
            get
            {
                return this._PinPos;
            }
            set
            {
                this._PinPos = value;
            }
        }

        public int? DoorOpenMode
        {
            get
            {
                return this._DoorOpenMode;
            }
            set
            {
                this._DoorOpenMode = value;
            }
        }

        public int? SummerTimeChangeMode
        {
            get
            {
                return this._SummerTimeChangeMode;
            }
            set
            {
                this._SummerTimeChangeMode = value;
            }
        }

        public int? KeyAssignmentMode
        {
            get
            {
                return this._KeyAssignmentMode;
            }
            set
            {
                this._KeyAssignmentMode = value;
            }
        }

        public int? DialogTextMode
        {
            get
            {
                return this._DialogTextMode;
            }
            set
            {
                this._DialogTextMode = value;
            }
        }

        public int? InfoDisplayMode
        {
            get
            {
                return this._InfoDisplayMode;
            }
            set
            {
                this._InfoDisplayMode = value;
            }
        }

        public int? PocketCheckMode
        {
            get
            {
                return this._PocketCheckMode;
            }
            set
            {
                this._PocketCheckMode = value;
            }
        }

        /// <summary>
        /// CardCodeLen and CardCodePos, like the pin pair, are independent values with no combined
        /// check.
        /// </summary>
        public int? CardCodeLen
        {
            get
            {
                return this._CardCodeLen;
            }
            set
            {
                this._CardCodeLen = value;
            }
        }

        public int? CardCodePos
        {
            get
            {
                return this._CardCodePos;
            }
            set
            {
                this._CardCodePos = value;
            }
        }

        /// <summary>
        /// Like the other int? members, null until assigned.
        /// </summary>
        public int? GlobalTimeZone
        {
            get
            {
                return this._GlobalTimeZone;
            }
            set
            {
                this._GlobalTimeZone = value;
            }
        }

        public int? DeviceLogMode
        {
            get
            {
                return this._DeviceLogMode;
            }
            set
            {
                this._DeviceLogMode = value;
            }
        }

        public int? EventLogMode
        {
            get
            {
                return this._EventLogMode;
            }
            set
            {
                this._EventLogMode = value;
            }
        }

        /// <summary>
        /// The unit of this timeout is not fixed here; the number is carried exactly as set.
        /// </summary>
        public int? BookOkTimeOut
        {
            get
            {
                return this._BookOkTimeOut;
            }
            set
            {
                this._BookOkTimeOut = value;
            }
        }

        public int? BookLogicalOrder
        {
            get
            {
                return this._BookLogicalOrder;
            }
            set
            {
                this._BookLogicalOrder = value;
            }
        }

        public int? ShowExternalInputTime
        {
            get
            {
                return this._ShowExternalInputTime;
            }
            set
            {
                this._ShowExternalInputTime = value;
            }
        }

        public int? AccessControl
        {
            get
            {
                return this._AccessControl;
            }
            set
            {
                this._AccessControl = value;
            }
        }

        /// <summary>
        /// Separate from BookOkTimeOut; the two timeouts are stored without any ordering between
        /// them.
        /// </summary>
        public int? BookLockTimeOut
        {
            get
            {
                return this._BookLockTimeOut;
            }
            set
            {
                this._BookLockTimeOut = value;
            }
        }

        public int? BookSecondsEnabled
        {
            get
            {
                return this._BookSecondsEnabled;
            }
            set
            {
                this._BookSecondsEnabled = value;
            }
        }

        /// <summary>
        /// Nullable like the other RefId members, so an absent reference stays null rather than 0.
        /// </summary>
        public int? RefIdRelayswitchTimeZone
        {
            get
            {
                return this._RefIdRelayswitchTimeZone;
            }
            set
            {
                this._RefIdRelayswitchTimeZone = value;
            }
        }
        /// <summary>
        /// Stored exactly as set, with no trimming; the TerminalSettings lookups take a serial
        /// number string and return null for a blank one without searching.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return this._SerialNumber;
            }
            set
            {
                this._SerialNumber = value;
            }
        }

        /// <summary>
        /// Plain text carried unchanged, starting at null.
        /// </summary>
        public string MandantToken
        {
            get
            {
                return this._MandantToken;
            }
            set
            {
                this._MandantToken = value;
            }
        }

        /// <summary>
        /// Auto-property with no explicit field; it starts at null and is never set by this class.
        /// </summary>
        public string ExternalToken { get; set; }
    }
}
