/*
 * Mutable record of one card's presence: a CardCode, a nullable PresenceState and RefAreaZoneId,
 * each with its own DateTimeOffset? change time, plus a nullable LastDeviceId and a non-nullable
 * PresenceSourceType. The change times keep their UTC offset, unlike the DateTime presence fields
 * in IdCardEntry.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class PresenceEntry
    {
        private string _CardCode;
        private DateTimeOffset? _LastPresenceChange;
        /// <summary>
        /// Declared int? and exposed as Int32?, which are the same type, so the property adds no
        /// conversion.
        /// </summary>
        private int? _PresenceState;
        private int? _RefAreaZoneId;
        private DateTimeOffset? _LastAreaZoneChange;

        public int? LastDeviceId { get; set; }

        /// <summary>
        /// Plain int with no nullable form, so an unset source type reads 0.
        /// </summary>
        public int PresenceSourceType { get; set; }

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

        public DateTimeOffset? LastPresenceChange
        {
            get
            {
                return _LastPresenceChange;
            }
            set
            {
                _LastPresenceChange = value;
            }
        }

        public Int32? PresenceState
        {
            get
            {
                return _PresenceState;
            }
            set
            {
                _PresenceState = value;
            }
        }

        public Int32? RefAreaZoneId
        {
            get
            {
                return _RefAreaZoneId;
            }
            set
            {
                _RefAreaZoneId = value;
            }
        }

        public DateTimeOffset? LastAreaZoneChange
        {
            get
            {
                return _LastAreaZoneChange;
            }
            set
            {
                _LastAreaZoneChange = value;
            }
        }
    }
}
