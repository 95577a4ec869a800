/*
 * Mutable record for one holiday, the element type of CalendarEntry.Holidays. It holds an id, an
 * integer DayType, a nullable date, a description and a nullable timestamp, with no checks on any
 * value.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class HolidayEntry
    {
        private int _HolidayId;
        /// <summary>
        /// Plain int that carries no meaning inside this class. An unassigned instance reads 0.
        /// </summary>
        private int _DayType;
        /// <summary>
        /// Nullable, so an entry can exist without a date. Readers must check HasValue before using
        /// it.
        /// </summary>
        private DateTime? _HolidayDate;
        private String _Description;
        private DateTime? _LastTSUpdate;

        public int HolidayId
        {
            get
            {
                return _HolidayId; 
            }
            set
            {
                _HolidayId = value; 
            }
        }

        public int DayType
        {
            get
            {
                return _DayType;
            }
            set
            {
                _DayType = value;
            }
        }

        public DateTime? HolidayDate
        {
            get
            {
                return _HolidayDate;
            }
            set
            {
                _HolidayDate = value;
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
    }
}
