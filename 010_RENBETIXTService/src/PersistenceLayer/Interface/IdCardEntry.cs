/*
 * Mutable record for one card. It gathers CardCode, a validity window, profile references, PIN
 * strings, an account time with five account strings, permission values, four G-prefixed presence
 * values and a PersonToken. Nearly every non-string member is nullable, so null is the unset
 * state. The exception is EnabledTGroups, which reads 0 when unset, while the strings read null.
 * Nothing enforces relations between members; for example, it is never checked that ValidFromDate
 * comes before ValidToDate. Every accessor stores and returns its value unchanged.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class IdCardEntry
    {
        private string _CardCode;
        /// <summary>
        /// The only non-nullable number in the class. It is declared Int64 here and long on the
        /// property, which are the same 64-bit type, so an unset card reads 0 rather than null.
        /// </summary>
        private Int64 _EnabledTGroups;
        private string _Description;
        /// <summary>
        /// Held as a nullable integer, not a bool, so callers compare numbers, and null is a
        /// separate third state.
        /// </summary>
        private Int32? _Disabled;
        /// <summary>
        /// Both bounds are nullable and independent. An open-ended window (either side null) or an
        /// inverted one (from later than to) is stored as given.
        /// </summary>
        private DateTime? _ValidFromDate;
        private DateTime? _ValidToDate;
        private DateTime? _LastTSUpdate;
        /// <summary>
        /// Two separate nullable references. Either, both or neither may be set.
        /// </summary>
        private Int32? _RefIdAccessProfile;
        private Int32? _RefIdLockProfile;
        private string _UId;
        private Int32? _Type;
        /// <summary>
        /// Pin and PinMenace are kept as plain strings exactly as assigned. The class applies no
        /// format or length rule to either.
        /// </summary>
        private string _Pin;
        private string _PinMenace;
        /// <summary>
        /// AccountTime is a nullable DateTime. It sits beside five separate account strings rather
        /// than a collection, so code handling all accounts must name Account1 through Account5 one
        /// by one.
        /// </summary>
        private DateTime? _AccountTime;
        private string _Account1;
        private string _Account2;
        private string _Account3;
        private string _Account4;
        private string _Account5;
        /// <summary>
        /// The six Perm* values below are nullable integers, not bools, so each has null plus any
        /// number as possible states.
        /// </summary>
        private Int32? _PermKeyInfo;
        private Int32? _PermKeyOfficial;
        private Int32? _PermKeySel;
        private Int32? _PermProject;
        private Int32? _PermExtended;
        private Int32? _PermAccessRepeat;
        /// <summary>
        /// Two state/timestamp pairs: GPresenceState with GLastPresenceChange, and GAreaZone with
        /// GLastAreaZoneChange. Nothing keeps a pair in step, so a state can change while its
        /// timestamp stays as it was. These are DateTime?, whereas PresenceEntry holds its change
        /// times as DateTimeOffset?, so moving a value from there into here needs an explicit step
        /// such as taking its DateTime.
        /// </summary>
        private Int32? _GPresenceState;
        private DateTime? _GLastPresenceChange;
        private Int32? _GAreaZone;
        private DateTime? _GLastAreaZoneChange;

        /// <summary>
        /// Unlike the integer Perm* members, these two are nullable bools, so code reading
        /// permissions must handle both kinds of type.
        /// </summary>
        public bool? PermGpsTracking { get; set; }
        public bool? PermBookManual { get; set; }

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

        public long EnabledTGroups
        {
            get
            {
                return _EnabledTGroups;
            }
            set
            {
                _EnabledTGroups = value;
            }
        }

        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                _Description = value;
            }
        }

        public Int32? Disabled
        {
            get
            {
                return _Disabled;
            }
            set
            {
                _Disabled = value;
            }
        }

        public DateTime? ValidFromDate
        {
            get
            {
                return _ValidFromDate;
            }
            set
            {
                _ValidFromDate = value;
            }
        }

        public DateTime? ValidToDate
        {
            get
            {
                return _ValidToDate;
            }
            set
            {
                _ValidToDate = value;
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

        public Int32? RefIdAccessProfile
        {
            get
            {
                return _RefIdAccessProfile;
            }
            set
            {
                _RefIdAccessProfile = value;
            }
        }

        public Int32? RefIdLockProfile
        {
            get
            {
                return _RefIdLockProfile;
            }
            set
            {
                _RefIdLockProfile = value;
            }
        }

        public string UId
        {
            get
            {
                return _UId;
            }
            set
            {
                _UId = value;
            }
        }

        public Int32? Type
        {
            get
            {
                return _Type;
            }
            set
            {
                _Type = value;
            }
        }

        public string Pin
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

        public string PinMenace
        {
            get
            {
                return _PinMenace;
            }
            set
            {
                _PinMenace = value;
            }
        }

        public DateTime? AccountTime
        {
            get
            {
                return _AccountTime;
            }
            set
            {
                _AccountTime = value;
            }
        }

        public string Account1
        {
            get
            {
                return _Account1;
            }
            set
            {
                _Account1 = value;
            }
        }

        public string Account2
        {
            get
            {
                return _Account2;
            }
            set
            {
                _Account2 = value;
            }
        }

        public string Account3
        {
            get
            {
                return _Account3;
            }
            set
            {
                _Account3 = value;
            }
        }

        public string Account4
        {
            get
            {
                return _Account4;
            }
            set
            {
                _Account4 = value;
            }
        }

        public string Account5
        {
            get
            {
                return _Account5;
            }
            set
            {
                _Account5 = value;
            }
        }

        public Int32? PermKeyInfo
        {
            get
            {
                return _PermKeyInfo;
            }
            set
            {
                _PermKeyInfo = value;
            }
        }

        public Int32? PermKeyOfficial
        {
            get
            {
                return _PermKeyOfficial;
            }
            set
            {
                _PermKeyOfficial = value;
            }
        }

        public Int32? PermKeySel
        {
            get
            {
                return _PermKeySel;
            }
            set
            {
                _PermKeySel = value;
            }
        }

        public Int32? PermProject
        {
            get
            {
                return _PermProject;
            }
            set
            {
                _PermProject = value;
            }
        }

        public Int32? PermExtended
        {
            get
            {
                return _PermExtended;
            }
            set
            {
                _PermExtended = value;
            }
        }

        public Int32? PermAccessRepeat
        {
            get
            {
                return _PermAccessRepeat;
            }
            set
            {
                _PermAccessRepeat = value;
            }
        }

        public Int32? GPresenceState
        {
            get
            {
                return _GPresenceState;
            }
            set
            {
                _GPresenceState = value;
            }
        }

        public DateTime? GLastPresenceChange
        {
            get
            {
                return _GLastPresenceChange;
            }
            set
            {
                _GLastPresenceChange = value;
            }
        }

        public Int32? GAreaZone
        {
            get
            {
                return _GAreaZone;
            }
            set
            {
                _GAreaZone = value;
            }
        }

        public DateTime? GLastAreaZoneChange
        {
            get
            {
                return _GLastAreaZoneChange;
            }
            set
            {
                _GLastAreaZoneChange = value;
            }
        }

        /// <summary>
        /// String auto-property declared last; it defaults to null and has no backing field.
        /// </summary>
        public string PersonToken { get; set; }


    }
}
