/*
 * Extends HardwareEntry with the same ConnectionNo and Connected pair as CardReaderEntry, plus
 * RefUnLockingTimeZoneId and UnblockingTime. All four are nullable, so unset values read as null.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class DoorEntry : HardwareEntry
    {
        private Int32? _ConnectionNo;
        private Int32? _Connected;
        private Int32? _RefUnLockingTimeZoneId;

        /// <summary>
        /// Declared as an auto-property, so unlike the other three it has no private field that
        /// code inside the class could use.
        /// </summary>
        public Int32? UnblockingTime { get; set; }

        public Int32? ConnectionNo
        {
            get
            {
                return _ConnectionNo;
            }
            set
            {
                _ConnectionNo = value;
            }
        }

        public Int32? Connected
        {
            get
            {
                return _Connected;
            }
            set
            {
                _Connected = value;
            }
        }

        public Int32? RefUnLockingTimeZoneId
        {
            get
            {
                return _RefUnLockingTimeZoneId;
            }
            set
            {
                _RefUnLockingTimeZoneId = value;
            }
        }
    }
}
