/*
 * Holds plain data models for terminal resources: area times, calendars with holidays, entrances,
 * and door or card-reader hardware. Each one exposes private or protected backing fields through
 * get/set properties that do no checks. Entrances combine area times, area zones and time-zone
 * interval arrays, and calendars combine holidays. Both hardware models inherit device identity,
 * types, description and update time from HardwareBaseModel. Array properties return and store the
 * array reference itself, so a caller that changes the elements changes the model.
 */
using System;
using TService;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public class AreaTimeModel
    {
        private int _RefAccessProfileId;
        private string _RefDescriptionAccessProfile;
        /// <summary>
        /// Stays null until it is set; the getter hands out the stored array, not a copy.
        /// </summary>
        private TimeZoneIntervalModel[] _TimeIntervals;
        private int _RefAreaZoneId;

        public int RefAccessProfileId
        {
            get { return _RefAccessProfileId; }
            set { _RefAccessProfileId = value; }
        }
        public string RefDescriptionAccessProfile
        {
            get { return _RefDescriptionAccessProfile; }
            set { _RefDescriptionAccessProfile = value; }
        }
        public TimeZoneIntervalModel[] TimeIntervals
        {
            get { return _TimeIntervals; }
            set { _TimeIntervals = value; }
        }
        public int RefAreaZoneId
        {
            get { return _RefAreaZoneId; }
            set { _RefAreaZoneId = value; }
        }
    }

    public class CalendarModel
    {
        private int _CalendarId;
        private string _Description;
        /// <summary>
        /// Not nullable, so a calendar that was never given a value reports DateTime.MinValue,
        /// unlike AreaZoneModel, whose LastTSUpdate can be null.
        /// </summary>
        private DateTime _LastTSUpdate;

        /// <summary>
        /// Has no access modifier, so it is private like the other backing fields; it stays null
        /// until Holidays is set.
        /// </summary>
        HolidayModel[] _Holidays;

        public int CalendarId
        {
            get { return _CalendarId; }
            set { _CalendarId = value; }
        }
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        public DateTime LastTSUpdate
        {
            get { return _LastTSUpdate; }
            set { _LastTSUpdate = value; }
        }
        public HolidayModel[] Holidays
        {
            get { return _Holidays; }
            set { _Holidays = value; }
        }
    }

    public class EntranceModel
    {
        private int _EntranceId;
        private DateTime _LastTSUpdate;
        private string _Description;
        private int _RefReaderDeviceId;
        private int _RefDoorDeviceId;
        /// <summary>
        /// Lock and unlock intervals share one element type; only the array an interval sits in
        /// marks it as a lock or unlock time.
        /// </summary>
        private TimeZoneIntervalModel[] _LockTimeZones;
        private TimeZoneIntervalModel[] _UnLockTimeZones;
        private AreaTimeModel[] _AreaTimes;

 

        /// <summary>
        /// Nullable, so "no code" (null) can be told apart from a code of 0.
        /// </summary>
        public Nullable<int> LockCode
        {
            get;
            set;
        }

        /// <summary>
        /// AreaZones and AreaTimes are separate arrays, and nothing in this class links an entry in
        /// one to an entry in the other.
        /// </summary>
        public AreaZoneModel[] AreaZones
        {
            get;
            set;
        }
        public int EntranceId
        {
            get { return _EntranceId; }
            set { _EntranceId = value; }
        }
        public DateTime LastTSUpdate
        {
            get { return _LastTSUpdate; }
            set { _LastTSUpdate = value; }
        }
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        public int RefReaderDeviceId
        {
            get { return _RefReaderDeviceId; }
            set { _RefReaderDeviceId = value; }
        }
        public int RefDoorDeviceId
        {
            get { return _RefDoorDeviceId; }
            set { _RefDoorDeviceId = value; }
        }

        public TimeZoneIntervalModel[] UnLockTimeZones
        {
            get { return _UnLockTimeZones; }
            set { _UnLockTimeZones = value; }
        }

        public TimeZoneIntervalModel[] LockTimeZones
        {
            get { return _LockTimeZones; }
            set { _LockTimeZones = value; }
        }

        public AreaTimeModel[] AreaTimes
        {
            get { return _AreaTimes; }
            set { _AreaTimes = value; }
        }
    }

    /// <summary>
    /// Adds only a connection number and an optional unblocking time to the shared hardware fields.
    /// </summary>
    public class HardwareDoorModel : HardwareBaseModel
    {
        private int _ConnectionNo;

        /// <summary>
        /// Nullable, so an unset time stays null rather than reading as 0.
        /// </summary>
        public int? UnblockingTime
        {
            get;
            set;
        }
        public int ConnectionNo
        {
            get { return _ConnectionNo; }
            set { _ConnectionNo = value; }
        }
    }

    /// <summary>
    /// Declares its own ConnectionNo, the same as HardwareDoorModel does, so code holding a
    /// HardwareBaseModel must cast to reach it.
    /// </summary>
    public class HardwareCardReaderModel : HardwareBaseModel
    {
        private int _ConnectionNo;

        public int ConnectionNo
        {
            get { return _ConnectionNo; }
            set { _ConnectionNo = value; }
        }
    }

    /// <summary>
    /// Abstract, so only the door or card-reader models can be created.
    /// </summary>
    public abstract class HardwareBaseModel
    {
        /// <summary>
        /// Protected, so derived classes may write the device id, base type and update time
        /// directly, without the setters.
        /// </summary>
        protected int _DeviceId;
        protected TSDeviceBaseTypes _DeviceBaseType;
        protected DateTime _LastTSUpdate;
        /// <summary>
        /// Private, so derived classes reach the description and device type only through the
        /// public properties.
        /// </summary>
        private string _Description;
        private TSDeviceTypes _DeviceType;

        public int DeviceId
        {
            get { return _DeviceId; }
            set { _DeviceId = value; }
        }
        public TSDeviceBaseTypes DeviceBaseType
        {
            get { return _DeviceBaseType; }
            set { _DeviceBaseType = value; }
        }
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        public TSDeviceTypes DeviceType
        {
            get { return _DeviceType; }
            set { _DeviceType = value; }
        }
        public DateTime LastTSUpdate
        {
            get { return _LastTSUpdate; }
            set { _LastTSUpdate = value; }
        }
    }

    /// <summary>
    /// One calendar entry that pairs a date with a TSDayTypes value; HolidayDate is a full
    /// DateTime, so any time part is stored as given.
    /// </summary>
    public class HolidayModel
    {
        private int _HolidayId;
        private TSDayTypes _DayType;
        private DateTime _HolidayDate;
        private string _Description;
        private DateTime _LastTSUpdate;

        public int HolidayId
        {
            get { return _HolidayId; }
            set { _HolidayId = value; }
        }
        public TSDayTypes DayType
        {
            get { return _DayType; }
            set { _DayType = value; }
        }
        public DateTime HolidayDate
        {
            get { return _HolidayDate; }
            set { _HolidayDate = value; }
        }
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        public DateTime LastTSUpdate
        {
            get { return _LastTSUpdate; }
            set { _LastTSUpdate = value; }
        }
    }
}
