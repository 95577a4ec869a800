/*
 * Mutable status record for one terminal, keyed by an integer DeviceId. It covers connection
 * counters and quality, last success and error times with a last error message, operating-mode
 * data, a licence flag, and completion times for several operations. Apart from DeviceId, every
 * member is nullable or a string, so a fresh instance reports null everywhere except DeviceId,
 * which reads 0. No member computes anything from another; for example, ConnQoSPercent is never
 * derived from ConnStates and ConnTests here, it only holds whatever value is assigned.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class TerminalStatesEntry
    {
        private int _DeviceId;
        /// <summary>
        /// ConnStates and ConnTests are Decimal? rather than integers, so they keep exact decimal
        /// digits and can be null independently.
        /// </summary>
        private Decimal? _ConnStates;
        private Decimal? _ConnTests;
        /// <summary>
        /// ConnLastOk and ConnLastErr are separate nullable times. Whichever is later is not
        /// tracked here; comparing them is left to the caller.
        /// </summary>
        private DateTime? _ConnLastOk;
        private DateTime? _ConnLastErr;
        /// <summary>
        /// A nullable integer with no clamp, so values outside 0 to 100 are stored as given.
        /// </summary>
        private Int32? _ConnQoSPercent;
        /// <summary>
        /// Kept independent of ConnLastErr; setting one does not update or clear the other.
        /// </summary>
        private String _LastErrorMessage;
        /// <summary>
        /// The *LastCompleteOk and *LastOk members, this one through SyncLastOk, each hold one
        /// nullable time and read null until a caller assigns them.
        /// </summary>
        private DateTime? _TEGetLastCompleteOk;
        /// <summary>
        /// OpMode, LastGetOpModeOk and SerialNumberOpMode form a trio; nothing keeps the three in
        /// step.
        /// </summary>
        private String _OpMode;
        private DateTime? _LastGetOpModeOk;
        private String _SerialNumberOpMode;
        private DateTime? _HWDefLastCompleteOk;
        private DateTime? _SetTimeLastCompleteOk;
        private DateTime? _ResetLastCompleteOk;
        /// <summary>
        /// Held as a nullable integer rather than a bool, so null, 0 and any other number are all
        /// distinct values.
        /// </summary>
        private Int32? _IsLicensed;
        private DateTime? _SyncLastOk;
        /// <summary>
        /// LastTermBoot and LastRamInit are plain nullable times that this class never updates on
        /// its own.
        /// </summary>
        private DateTime? _LastTermBoot;
        private DateTime? _LastRamInit;

        /// <summary>
        /// String auto-property declared apart from the private fields, defaulting to null.
        /// </summary>
        public string Host { get; set; }

        public int DeviceId
        {
            get
            {
                return _DeviceId; 
            }
            set
            {
                _DeviceId = value; 
            }
        }

        public Decimal? ConnStates
        {
            get
            {
                return _ConnStates; 
            }
            set
            {
                _ConnStates = value; 
            }
        }

        public Decimal? ConnTests
        {
            get
            {
                return _ConnTests; 
            }
            set
            {
                _ConnTests = value; 
            }
        }

        public DateTime? ConnLastOk
        {
            get
            {
                return _ConnLastOk; 
            }
            set
            {
                _ConnLastOk = value; 
            }
        }

        public DateTime? ConnLastErr
        {
            get
            {
                return _ConnLastErr; 
            }
            set
            {
                _ConnLastErr = value; 
            }
        }

        public Int32? ConnQoSPercent
        {
            get
            {
                return _ConnQoSPercent; 
            }
            set
            {
                _ConnQoSPercent = value; 
            }
        }

        public String LastErrorMessage
        {
            get
            {
                return _LastErrorMessage; 
            }
            set
            {
                _LastErrorMessage = value; 
            }
        }

        public DateTime? TEGetLastCompleteOk
        {
            get
            {
                return _TEGetLastCompleteOk; 
            }
            set
            {
                _TEGetLastCompleteOk = value; 
            }
        }

        public String OpMode
        {
            get
            {
                return _OpMode; 
            }
            set
            {
                _OpMode = value; 
            }
        }

        public DateTime? LastGetOpModeOk
        {
            get
            {
                return _LastGetOpModeOk; 
            }
            set
            {
                _LastGetOpModeOk = value; 
            }
        }

        public String SerialNumberOpMode
        {
            get
            {
                return _SerialNumberOpMode; 
            }
            set
            {
                _SerialNumberOpMode = value; 
            }
        }

        public DateTime? HWDefLastCompleteOk
        {
            get
            {
                return _HWDefLastCompleteOk; 
            }
            set
            {
                _HWDefLastCompleteOk = value; 
            }
        }

        public DateTime? SetTimeLastCompleteOk
        {
            get
            {
                return _SetTimeLastCompleteOk; 
            }
            set
            {
                _SetTimeLastCompleteOk = value; 
            }
        }

        public DateTime? ResetLastCompleteOk
        {
            get
            {
                return _ResetLastCompleteOk; 
            }
            set
            {
                _ResetLastCompleteOk = value; 
            }
        }

        public Int32? IsLicensed
        {
            get
            {
                return _IsLicensed; 
            }
            set
            {
                _IsLicensed = value; 
            }
        }

        public DateTime? SyncLastOk
        {
            get
            {
                return _SyncLastOk; 
            }
            set
            {
                _SyncLastOk = value; 
            }
        }

        public DateTime? LastTermBoot
        {
            get
            {
                return _LastTermBoot; 
            }
            set
            {
                _LastTermBoot = value; 
            }
        }

        public DateTime? LastRamInit
        {
            get
            {
                return _LastRamInit;
            }
            set
            {
                _LastRamInit = value; 
            }
        }
    }
}
