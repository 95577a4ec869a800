/*
 * Mutable record for one entrance holding two integer device references, RefReaderDeviceId and
 * RefDoorDeviceId, next to nullable lock and unlock time-zone references, a nullable LockCode, a
 * description and a nullable timestamp. The device references are plain int, so an unset one reads
 * as 0 rather than null, while the time-zone references and LockCode can be left null. No member
 * validates any id or looks anything up.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class EntranceEntry
    {
        private int _EntranceId;
        /// <summary>
        /// Non-nullable, with 0 as the default, so code cannot tell an unassigned reference from
        /// one explicitly set to 0.
        /// </summary>
        private int _RefReaderDeviceId;
        private int _RefDoorDeviceId;
        private DateTime? _LastTSUpdate;
        private String _Description;
        /// <summary>
        /// Nullable pair: null means no value was given, a state a plain int could not express.
        /// </summary>
        private Int32? _RefLockTimeZoneId;
        private Int32? _RefUnLockTimeZoneId;

        public Int32? LockCode { get; set; }

        public int EntranceId
        {
            get
            {
                return _EntranceId;
            }
            set
            {
                _EntranceId = value;
            }
        }

        public int RefReaderDeviceId
        {
            get
            {
                return _RefReaderDeviceId;
            }
            set
            {
                _RefReaderDeviceId = value;
            }
        }

        public int RefDoorDeviceId
        {
            get
            {
                return _RefDoorDeviceId;
            }
            set
            {
                _RefDoorDeviceId = value;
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

        public String Description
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

        public Int32? RefLockTimeZoneId
        {
            get
            {
                return _RefLockTimeZoneId; 
            }
            set
            {
                _RefLockTimeZoneId = value; 
            }
        }

        public Int32? RefUnLockTimeZoneId
        {
            get
            {
                return _RefUnLockTimeZoneId; 
            }
            set
            {
                _RefUnLockTimeZoneId = value; 
            }
        }
    }
}
