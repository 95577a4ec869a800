/*
 * Mutable record for one area zone: an integer id, a description, and two nullable values, a
 * timestamp and LockCode, that stay null until set. No member checks or changes what it stores.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class AreaZoneEntry
    {
        private int _AreaZoneId;
        private String _Description;
        private DateTime? _LastTSUpdate;

        /// <summary>
        /// Auto-property with no backing field, unlike the other members. Null and 0 are distinct
        /// states here.
        /// </summary>
        public Int32? LockCode { get; set; }

        public int AreaZoneId
        {
            get
            {
                return _AreaZoneId;
            }
            set
            {
                _AreaZoneId = value;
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
