/*
 * Mutable record pairing a calendar's id, description and nullable timestamp with an array of
 * HolidayEntry objects. Nothing copies or validates, so a calendar and its holidays are joined
 * only through that array reference.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class CalendarEntry
    {
        private int _CalendarId;
        private String _Description;
        private DateTime? _LastTSUpdate;
        private HolidayEntry[] _Holidays;

        public int CalendarId
        {
            get
            {
                return _CalendarId;
            }
            set
            {
                _CalendarId = value;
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

        /// <summary>
        /// Both accessors pass the array reference straight through, so changes to its elements
        /// made through either side show up in this object. A null array and an empty one are
        /// different states.
        /// </summary>
        public HolidayEntry[] Holidays
        {
            get
            {
                return _Holidays; 
            }
            set
            {
                _Holidays = value; 
            }
        }
    }
}
