/*
 * Holds one ID card's data as a mutable record. Each property is a plain get/set, most over a
 * private backing field, with no checks or logic. PropertyCompareHelper.Compare can diff two
 * instances over all public properties except LastTSUpdate. FieldDefinitions assigns update effect
 * modes to IDCards columns such as ValidFromDate, Pin, Account1 and GPresenceState.
 */
using System;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    using RENBETIX.TService.Attributes;
    using global::TService;

    public class IdCardModel
    {
        /// <summary>
        /// Sets nothing, so strings and nullable members start as null, bools as false and the two
        /// validity dates as DateTime.MinValue.
        /// </summary>
        public IdCardModel()
        {
        }

        private string _CardCode;
        public string CardCode
        {
            get { return _CardCode; }
            set { _CardCode = value; }
        }

        /// <summary>
        /// Compare checks this with object.Equals, so two lists with the same groups count as equal
        /// only if TSTGroupList's own Equals says so.
        /// </summary>
        private TSTGroupList _EnabledTGroups;
        public TSTGroupList EnabledTGroups
        {
            get { return _EnabledTGroups; }
            set { _EnabledTGroups = value; }
        }

        private string _Description;
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        private bool _Disabled;
        public bool Disabled
        {
            get { return _Disabled; }
            set { _Disabled = value; }
        }

        /// <summary>
        /// ValidFromDate and ValidToDate are not nullable, so an unset date reads as
        /// DateTime.MinValue instead of null.
        /// </summary>
        private DateTime _ValidFromDate;
        public DateTime ValidFromDate
        {
            get { return _ValidFromDate; }
            set { _ValidFromDate = value; }
        }

        private DateTime _ValidToDate;
        public DateTime ValidToDate
        {
            get { return _ValidToDate; }
            set { _ValidToDate = value; }
        }

        /// <summary>
        /// Compare reads properties only, so this attribute on the field has no effect there. The
        /// one on the property below is what leaves LastTSUpdate out of every diff.
        /// </summary>
        [IgnorePropertyCompare]
        private DateTime? _LastTSUpdate;
        [IgnorePropertyCompare]
        public DateTime? LastTSUpdate
        {
            get { return _LastTSUpdate; }
            set { _LastTSUpdate = value; }
        }

        /// <summary>
        /// Null and any number differ under Compare; for example, a change from null to 5 gives one
        /// result entry.
        /// </summary>
        private int? _RefIdAccessProfile;
        public int? RefIdAccessProfile
        {
            get { return _RefIdAccessProfile; }
            set { _RefIdAccessProfile = value; }
        }

        /// <summary>
        /// An auto-property with no backing field; Compare reads it like every other public
        /// property.
        /// </summary>
        public int? RefIdLockProfile { get; set; }

        private string _UId;
        public string UId
        {
            get { return _UId; }
            set { _UId = value; }
        }

        private int? _Type;
        public int? Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        private string _Pin;
        public string Pin
        {
            get { return _Pin; }
            set { _Pin = value; }
        }

        private string _PinMenace;
        public string PinMenace
        {
            get { return _PinMenace; }
            set { _PinMenace = value; }
        }

        /// <summary>
        /// FieldDefinitions maps AccountTime to None, while Account1 to Account5 below map to
        /// AccountInfo.
        /// </summary>
        private DateTime? _AccountTime;
        public DateTime? AccountTime
        {
            get { return _AccountTime; }
            set { _AccountTime = value; }
        }

        private string _Account1;
        public string Account1
        {
            get { return _Account1; }
            set { _Account1 = value; }
        }

        private string _Account2;
        public string Account2
        {
            get { return _Account2; }
            set { _Account2 = value; }
        }

        private string _Account3;
        public string Account3
        {
            get { return _Account3; }
            set { _Account3 = value; }
        }

        private string _Account4;
        public string Account4
        {
            get { return _Account4; }
            set { _Account4 = value; }
        }

        private string _Account5;
        public string Account5
        {
            get { return _Account5; }
            set { _Account5 = value; }
        }

        /// <summary>
        /// PermKeyInfo, PermKeyOfficial and PermKeySel are each listed with Validity in
        /// FieldDefinitions.
        /// </summary>
        private bool _PermKeyInfo;
        public bool PermKeyInfo
        {
            get { return _PermKeyInfo; }
            set { _PermKeyInfo = value; }
        }

        private bool _PermKeyOfficial;
        public bool PermKeyOfficial
        {
            get { return _PermKeyOfficial; }
            set { _PermKeyOfficial = value; }
        }

        private bool _PermKeySel;
        public bool PermKeySel
        {
            get { return _PermKeySel; }
            set { _PermKeySel = value; }
        }

        private bool _PermProject;
        public bool PermProject
        {
            get { return _PermProject; }
            set { _PermProject = value; }
        }

        private bool _PermExtended;
        public bool PermExtended
        {
            get { return _PermExtended; }
            set { _PermExtended = value; }
        }

        /// <summary>
        /// Nullable, so null stays distinct from every TEventTypes value; FieldDefinitions maps
        /// this and GLastPresenceChange to Presence.
        /// </summary>
        private TEventTypes? _GPresenceState;
        public TEventTypes? GPresenceState
        {
            get { return _GPresenceState; }
            set { _GPresenceState = value; }
        }

        private DateTime? _GLastPresenceChange;
        public DateTime? GLastPresenceChange
        {
            get { return _GLastPresenceChange; }
            set { _GLastPresenceChange = value; }
        }

        /// <summary>
        /// GLastAreaZoneChange and GAreaZone have no entry in FieldDefinitions, unlike the two
        /// presence fields above.
        /// </summary>
        private DateTime? _GLastAreaZoneChange;
        public DateTime? GLastAreaZoneChange
        {
            get { return _GLastAreaZoneChange; }
            set { _GLastAreaZoneChange = value; }
        }

        private int? _GAreaZone;
        public int? GAreaZone
        {
            get { return _GAreaZone; }
            set { _GAreaZone = value; }
        }

        private string _PersonToken;
        public string PersonToken
        {
            get { return _PersonToken; }
            set { _PersonToken = value; }
        }

        private bool _PermAccessRepeat;
        public bool PermAccessRepeat
        {
            get { return _PermAccessRepeat; }
            set { _PermAccessRepeat = value; }
        }

        /// <summary>
        /// PermGpsTracking and PermBookManual are nullable, unlike the other permission flags. Null
        /// and false are therefore separate values, and Compare reports a change between them.
        /// </summary>
        public bool? PermGpsTracking { get; set; }

        public bool? PermBookManual { get; set; }
    }
}
