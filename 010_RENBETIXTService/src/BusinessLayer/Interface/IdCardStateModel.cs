/*
 * Records, for one card code and one device id, the state of what was last sent: send time, the
 * card's update time and validity at that setting, and the sent data. Alongside these it holds the
 * current validity, an update effect mode and a send flag. It is a plain get/set record with no
 * logic.
 */
using System;
using TService;

// ReSharper disable once CheckNamespace
namespace RENBETIX.TService.BusinessLayer.Interface
{
    public class IdCardStateModel
    {
        public IdCardStateModel()
        {

        }

        private string _RefIdCardCode;
        public string RefIdCardCode
        {
            get { return _RefIdCardCode; }
            set { _RefIdCardCode = value; }
        }

        /// <summary>
        /// Not nullable, so an unset device id reads as 0.
        /// </summary>
        private int _RefDeviceId;
        public int RefDeviceId
        {
            get { return _RefDeviceId; }
            set { _RefDeviceId = value; }
        }

        private DateTime _LastSendTime;
        public DateTime LastSendTime
        {
            get { return _LastSendTime; }
            set { _LastSendTime = value; }
        }

        /// <summary>
        /// Non-nullable, so it reads DateTime.MinValue until set, whereas IdCardModel.LastTSUpdate
        /// can be null.
        /// </summary>
        private DateTime _LastTSUpdateInLastSetting;
        public DateTime LastTSUpdateInLastSetting
        {
            get { return _LastTSUpdateInLastSetting; }
            set { _LastTSUpdateInLastSetting = value; }
        }

        /// <summary>
        /// Kept apart from ValidityInLastSetting below; comparing the two shows whether validity
        /// differs between now and the last setting.
        /// </summary>
        private bool _ValidityNow;
        public bool ValidityNow
        {
            get { return _ValidityNow; }
            set { _ValidityNow = value; }
        }

        private bool _ValidityInLastSetting;
        public bool ValidityInLastSetting
        {
            get { return _ValidityInLastSetting; }
            set { _ValidityInLastSetting = value; }
        }

        private TSUpdateEffectModes _UpdateEffectMode;
        public TSUpdateEffectModes UpdateEffectMode
        {
            get { return _UpdateEffectMode; }
            set { _UpdateEffectMode = value; }
        }

        private string _LastSendData;
        public string LastSendData
        {
            get { return _LastSendData; }
            set { _LastSendData = value; }
        }

        private bool _ToSendNow;
        public bool ToSendNow
        {
            get { return _ToSendNow; }
            set { _ToSendNow = value; }
        }
    }
}
