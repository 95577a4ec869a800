/*
 * Mutable record for one terminal event, in two layers. The first is a core of non-nullable
 * values: TEventId, TEventType, TEventTime, TEGetTime and RefDeviceId, plus the CardCode string.
 * The second is a set of optional members: a nullable event-device reference, sub-type, storage
 * state, reader, door and input/output numbers, a nullable parse time, raw and parsed text fields,
 * six Extended slots, coordinates, a photo string and an ExternalToken. Unset core numbers read 0
 * and unset core times read DateTime.MinValue, while the optional members read null. Nothing
 * checks or derives one member from another.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class TerminalEventEntry
    {
        /// <summary>
        /// These six fields form the core of the record. Only CardCode among them can be null.
        /// </summary>
        private int _TEventId;
        private string _CardCode;
        private int _TEventType;
        /// <summary>
        /// TEventTime and TEGetTime are non-nullable, so an event built without them carries
        /// DateTime.MinValue. Nothing checks their order against each other.
        /// </summary>
        private DateTime _TEventTime;
        private DateTime _TEGetTime;
        /// <summary>
        /// RefDeviceId is a required int, while RefEventDeviceId below is nullable, so an event
        /// always has a value for the first but may lack the second.
        /// </summary>
        private int _RefDeviceId;

        /// <summary>
        /// Optional members from here on are nullable or strings. Their declaration order differs
        /// from the property order, which has no effect.
        /// </summary>
        private Int32? _TEStorageState;
        private Int32? _RefEventDeviceId;
        private String _Pin;
        private Int32? _TESubType;
        private String _TEParFG;
        private Int32? _ReaderNo;
        private Int32? _DoorNo;
        /// <summary>
        /// Raw event text kept as given. Nothing in the class parses it into the other members, and
        /// TEParseTime is not set automatically when it changes.
        /// </summary>
        private String _UnparsedTE;

        
        /// <summary>
        /// String auto-property that is neither decoded nor length-checked by this class, so any
        /// text is kept as given.
        /// </summary>
        public string PhotoVerificationBase64 { get; set; }

        private Int32? _InputOutputNo;
        /// <summary>
        /// Nullable, unlike TEventTime and TEGetTime, so null can stand for an event whose text was
        /// not parsed.
        /// </summary>
        private DateTime? _TEParseTime;
        /// <summary>
        /// Six fixed string slots. Per-event name/value pairs of any count can instead be held as
        /// TerminalEventExtendedEntry rows sharing the same integer TEventId.
        /// </summary>
        private String _Extended1;
        private String _Extended2;
        private String _Extended3;
        private String _Extended4;
        private String _Extended5;
        private String _Extended6;

        /// <summary>
        /// Latitude and Longitude are independent nullable doubles, so one can be set without the
        /// other. No range is enforced; for example, a latitude of 200 is stored unchanged.
        /// </summary>
        public Double? Latitude { get; set; }
        public Double? Longitude { get; set; }

        /// <summary>
        /// String auto-property with no backing field, defaulting to null.
        /// </summary>
        public string ExternalToken { get; set; }

        public int TEventId
        {
            get
            {
                return _TEventId;
            }
            set
            {
                _TEventId = value;
            }
        }

        public string CardCode
        {
            get
            {
                return _CardCode; 
            }
            set
            {
                _CardCode = value; 
            }
        }

        public int TEventType
        {
            get
            {
                return _TEventType; 
            }
            set
            {
                _TEventType = value; 
            }
        }

        public DateTime TEventTime
        {
            get
            {
                return _TEventTime;
            }
            set
            {
                _TEventTime = value;
            }
        }

        public DateTime TEGetTime
        {
            get
            {
                return _TEGetTime;
            }
            set
            {
                _TEGetTime = value;
            }
        }

        public int RefDeviceId
        {
            get
            {
                return _RefDeviceId; 
            }
            set
            {
                _RefDeviceId = value; 
            }
        }

        public Int32? RefEventDeviceId
        {
            get
            {
                return _RefEventDeviceId;
            }
            set
            {
                _RefEventDeviceId = value;
            }
        }

        public String Pin
        {
            get
            {
                return _Pin;
            }
            set
            {
                _Pin = value;
            }
        }

        public Int32? TESubType
        {
            get
            {
                return _TESubType;
            }
            set
            {
                _TESubType = value;
            }
        }

        public Int32? TEStorageState
        {
            get
            {
                return _TEStorageState;
            }
            set
            {
                _TEStorageState = value;
            }
        }

        public String TEParFG
        {
            get
            {
                return _TEParFG;
            }
            set
            {
                _TEParFG = value;
            }
        }

        public Int32? ReaderNo
        {
            get
            {
                return _ReaderNo;
            }
            set
            {
                _ReaderNo = value;
            }
        }

        public Int32? DoorNo
        {
            get
            {
                return _DoorNo;
            }
            set
            {
                _DoorNo = value;
            }
        }

        public String UnparsedTE
        {
            get
            {
                return _UnparsedTE;
            }
            set
            {
                _UnparsedTE = value;
            }
        }

        public Int32? InputOutputNo
        {
            get
            {
                return _InputOutputNo;
            }
            set
            {
                _InputOutputNo = value;
            }
        }

        public DateTime? TEParseTime
        {
            get
            {
                return _TEParseTime;
            }
            set
            {
                _TEParseTime = value;
            }
        }

        public String Extended1
        {
            get
            {
                return _Extended1;
            }
            set
            {
                _Extended1 = value;
            }
        }

        public String Extended2
        {
            get
            {
                return _Extended2;
            }
            set
            {
                _Extended2 = value;
            }
        }

        public String Extended3
        {
            get
            {
                return _Extended3;
            }
            set
            {
                _Extended3 = value;
            }
        }

        public String Extended4
        {
            get
            {
                return _Extended4;
            }
            set
            {
                _Extended4 = value;
            }
        }

        public String Extended5
        {
            get
            {
                return _Extended5;
            }
            set
            {
                _Extended5 = value;
            }
        }

        public String Extended6
        {
            get
            {
                return _Extended6;
            }
            set
            {
                _Extended6 = value;
            }
        }
    }
}
