/*
 * Mutable record of per-device state for one card, combining a string card reference and an
 * integer device id with send bookkeeping: the last send time and data, a pending-send flag, and
 * validity values for now and for the last setting. Apart from the id, every member is nullable or
 * a reference type except _LastTSUpdateInLastSetting. No member checks consistency between the
 * "now" and "last setting" values.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class IdCardStateEntry
    {
        /// <summary>
        /// Typed as string, the same type as IdCardEntry.CardCode, so the two compare as text with
        /// no conversion.
        /// </summary>
        private string _RefIdCardCode;
        private int _RefDeviceId;
        private DateTime? _LastSendTime;
        /// <summary>
        /// The only non-nullable time in this class. An unset value reads as DateTime.MinValue
        /// rather than null, so code testing for "never set" must compare against that value.
        /// </summary>
        private DateTime _LastTSUpdateInLastSetting;
        /// <summary>
        /// ValidityNow and ValidityInLastSetting are paired nullable integers. This class never
        /// compares them; any difference has to be computed by the caller.
        /// </summary>
        private Int32? _ValidityNow;
        private Int32? _ValidityInLastSetting;
        private Int32? _UpdateEffectMode;
        /// <summary>
        /// A nullable integer rather than a bool, so null, 0 and other numbers are all possible.
        /// </summary>
        private Int32? _ToSendNow;
        private string _LastSendData;
       
        public string RefIdCardCode
        {
            get
            {
                return _RefIdCardCode; 
            }
            set
            {
                _RefIdCardCode = value; 
            }
        }

        public int RefDeviceId
        {
            // Written in compact one-line accessors but behaves exactly like the expanded ones
            // around it.
            get { return _RefDeviceId; }
            set { _RefDeviceId = value; }
        }

        public DateTime? LastSendTime 
        { 
            get
            {
                return _LastSendTime; 
            }
            set
            {
                _LastSendTime = value; 
            }
        }

        public DateTime LastTSUpdateInLastSetting
        {
            get
            {
                return _LastTSUpdateInLastSetting; 
            }
            set
            { 
                _LastTSUpdateInLastSetting = value;
            }
        }

        public Int32? ValidityNow
        {
            get
            {
                return _ValidityNow; 
            }
            set
            {
                _ValidityNow = value; 
            }
        }

        public Int32? ValidityInLastSetting
        {
            get
            {
                return _ValidityInLastSetting; 
            }
            set
            {
                _ValidityInLastSetting = value; 
            }
        }

        public Int32? UpdateEffectMode
        {
            get
            {
                return _UpdateEffectMode;
            }
            set
            {
                _UpdateEffectMode = value; 
            }
        }

        public String LastSendData
        {
            get
            {
                return _LastSendData; 
            }
            set
            {
                _LastSendData = value; 
            }
        }

        public Int32? ToSendNow
        {
            get
            {
                return _ToSendNow; 
            }
            set
            {
                _ToSendNow = value; 
            }
        }
    }
}
