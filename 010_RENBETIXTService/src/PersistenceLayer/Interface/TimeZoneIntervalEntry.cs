/*
 * Carries one time interval of a time zone record as plain data: start and end times kept as
 * strings, a DayList integer, the interval's own id, the id and name of the zone it refers to, and
 * an optional last-update timestamp. Properties only read and write their fields, with no parsing
 * or checks.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{   
    public class TimeZoneIntervalEntry
    {
        /// <summary>
        /// The ids and DayList are non-nullable int, so an unset record reads 0 for each.
        /// </summary>
        int _TimeIntervalId = default(int);
        /// <summary>
        /// Nullable, so an interval that was never stamped stays null rather than
        /// DateTime.MinValue.
        /// </summary>
        DateTime? _LastTSUpdate = default(DateTime?);
        /// <summary>
        /// Times are text; nothing here parses them or checks that TimeFrom comes before TimeTo.
        /// </summary>
        string _TimeFrom = default(string);
        string _TimeTo = default(string);
        int _DayList = default(int);
        int _RefTimeZoneId = default(int);

        /// <summary>
        /// Auto-property kept beside RefTimeZoneId; nothing here keeps the name and the id
        /// consistent.
        /// </summary>
        public string RefNameZeitzone { get; set; }
        public int TimeIntervalId
        {
            get
            {
                return this._TimeIntervalId;
            }
            set
            {
                this._TimeIntervalId = value;
            }
        }

        public DateTime? LastTSUpdate
        {
            get
            {
                return this._LastTSUpdate;
            }
            set
            {
                this._LastTSUpdate = value;
            }
        }

        public string TimeFrom
        {
            get
            {
                return this._TimeFrom;
            }
            set
            {
                this._TimeFrom = value;
            }
        }

        public string TimeTo
        {
            get
            {
                return this._TimeTo;
            }
            set
            {
                this._TimeTo = value;
            }
        }

        /// <summary>
        /// Stored as given; this class does not interpret or limit the integer.
        /// </summary>
        public int DayList
        {
            get
            {
                return this._DayList;
            }
            set
            {
                this._DayList = value;
            }
        }

        public int RefTimeZoneId
        {
            get
            {
                return this._RefTimeZoneId;
            }
            set
            {
                this._RefTimeZoneId = value;
            }
        }
    }
}
