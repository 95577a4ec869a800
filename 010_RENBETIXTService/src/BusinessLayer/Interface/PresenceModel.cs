/*
 * Carries one card's presence data: the state code, its source type, the last device, and when
 * presence and area zone last changed.
 */
using System;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    using global::TService;

    public class PresenceModel
    {
        private string _CardCode;
        public string CardCode 
        { 
            get { return _CardCode; } 
            set { _CardCode = value; }
        }

        /// <summary>
        /// DateTimeOffset keeps the UTC offset, unlike IdCardModel's DateTime? presence timestamps.
        /// </summary>
        private DateTimeOffset _LastPresenceChange;

        public int? LastDeviceId { get; set; }

        public PresenceSourceType PresenceSourceType { get; set; }

        public DateTimeOffset LastPresenceChange 
        { 
            get { return _LastPresenceChange; } 
            set { _LastPresenceChange = value; }
        }

        private DateTimeOffset _LastAreaZoneChange;
        public DateTimeOffset LastAreaZoneChange
        {
            get { return _LastAreaZoneChange; }
            set { _LastAreaZoneChange = value; }
        }

        private int _RefAreaZoneId;
        public int RefAreaZoneId
        {
            get { return _RefAreaZoneId; }
            set { _RefAreaZoneId = value; }
        }

        /// <summary>
        /// A plain int, the type PresenceHelper.IsPresence takes; there 0 or any negative value
        /// counts as not presence.
        /// </summary>
        private int _PresenceState;
        public int PresenceState
        {
            get { return _PresenceState; }
            set { _PresenceState = value; }
        }



    }
}
