/*
 * Describes one time interval: the name in RefNameZeitzone, an id, the last update time, start and
 * end times held as strings, and the day types it applies to.
 */
using System;
using TService;

// ReSharper disable once CheckNamespace
namespace RENBETIX.TService.BusinessLayer.Interface
{
    public class TimeZoneIntervalModel
    {
        public string RefNameZeitzone { get; set; }

        private int _TimeIntervalId;
        public int TimeIntervalId
        {
            get { return _TimeIntervalId; }
            set { _TimeIntervalId = value; }
        }

        private DateTime _LastTSUpdate;
        public DateTime LastTSUpdate
        {
            get { return _LastTSUpdate; }
            set { _LastTSUpdate = value; }
        }

        /// <summary>
        /// TimeFrom and TimeTo are stored as text with no parsing or format check, so nothing here
        /// ensures TimeFrom comes before TimeTo.
        /// </summary>
        private string _TimeFrom;
        public string TimeFrom
        {
            get { return _TimeFrom; }
            set { _TimeFrom = value; }
        }

        private string _TimeTo;
        public string TimeTo
        {
            get { return _TimeTo; }
            set { _TimeTo = value; }
        }

        private TSDayTypes _DayList;
        public TSDayTypes DayList
        {
            get { return _DayList; }
            set { _DayList = value; }
        }

    }
}
