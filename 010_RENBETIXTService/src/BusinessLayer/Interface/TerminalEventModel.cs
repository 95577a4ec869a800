/*
 * Holds one terminal event: card, event type and subtype, event time, device references, and
 * reader, door and I/O numbers. It also keeps the raw text and parse time, six extended strings
 * plus a list of extended values, an optional photo, a position and an external token. Every
 * member is a plain get/set with no logic, and reference and nullable members start as null.
 */
using System;
using System.Collections.Generic;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    using global::TService;

    public class TerminalEventModel
    {
        public TerminalEventModel()
        {

        }

        private int _TEventId;
        public int TEventId
        {
            get { return _TEventId; }
            set { _TEventId = value; }
        }

        private string _CardCode;
        public string CardCode
        {
            get { return _CardCode; }
            set { _CardCode = value; }
        }

        /// <summary>
        /// To test this value with PresenceHelper.IsPresence, the enum is cast to int; a value of 0
        /// or below then returns false.
        /// </summary>
        private TEventTypes _TEventType;
        public TEventTypes TEventType
        {
            get { return _TEventType; }
            set { _TEventType = value; }
        }

        /// <summary>
        /// DateTimeOffset keeps the offset of the event time, while TEGetTime below is a plain
        /// DateTime without one.
        /// </summary>
        private DateTimeOffset _TEventTime;
        public DateTimeOffset TEventTime
        {
            get { return _TEventTime; }
            set { _TEventTime = value; }
        }

        private DateTime _TEGetTime;
        public DateTime TEGetTime
        {
            get { return _TEGetTime; }
            set { _TEGetTime = value; }
        }

        /// <summary>
        /// Non-nullable, whereas RefEventDeviceId below is int? and may be null, so the two can
        /// differ or one can be missing.
        /// </summary>
        private int _RefDeviceId;
        public int RefDeviceId
        {
            get { return _RefDeviceId; }
            set { _RefDeviceId = value; }
        }

        /// <summary>
        /// An enum, so it reads its zero value until set.
        /// </summary>
        private TEStorageStates _TEStorageState;
        public TEStorageStates TEStorageState
        {
            get { return _TEStorageState; }
            set { _TEStorageState = value; }
        }

        private int? _RefEventDeviceId;
        public int? RefEventDeviceId
        {
            get { return _RefEventDeviceId; }
            set { _RefEventDeviceId = value; }
        }

        private string _Pin;
        public string Pin
        {
            get { return _Pin; }
            set { _Pin = value; }
        }

        private TESubTypes? _TESubType;
        public TESubTypes? TESubType
        {
            get { return _TESubType; }
            set { _TESubType = value; }
        }

        private string _TEParFG;
        public string TEParFG
        {
            get { return _TEParFG; }
            set { _TEParFG = value; }
        }

        private int? _ReaderNo;
        public int? ReaderNo
        {
            get { return _ReaderNo; }
            set { _ReaderNo = value; }
        }

        private int? _DoorNo;
        public int ?DoorNo
        {
            get { return _DoorNo; }
            set { _DoorNo = value; }
        }

        /// <summary>
        /// Raw text kept alongside the parsed fields; TEParseTime below stays null until set.
        /// </summary>
        private string _UnparsedTE;
        public string UnparsedTE
        {
            get { return _UnparsedTE; }
            set { _UnparsedTE = value; }
        }

        private int? _InputOutputNo;
        public int? InputOutputNo
        {
            get { return _InputOutputNo; }
            set { _InputOutputNo = value; }
        }

        private DateTime? _TEParseTime;
        public DateTime? TEParseTime
        {
            get { return _TEParseTime; }
            set { _TEParseTime = value; }
        }

        private int? _RefEntranceId;
        public int? RefEntranceId
        {
            get { return _RefEntranceId; }
            set { _RefEntranceId = value; }
        }

        private string _Extended1;
        public string Extended1
        {
            get { return _Extended1; }
            set { _Extended1 = value; }
        }

        private string _Extended2;
        public string Extended2
        {
            get { return _Extended2; }
            set { _Extended2 = value; }
        }

        private string _Extended3;
        public string Extended3
        {
            get { return _Extended3; }
            set { _Extended3 = value; }
        }

        private string _Extended4;
        public string Extended4
        {
            get { return _Extended4; }
            set { _Extended4 = value; }
        }

        private string _Extended5;
        public string Extended5
        {
            get { return _Extended5; }
            set { _Extended5 = value; }
        }

        private string _Extended6;
        public string Extended6
        {
            get { return _Extended6; }
            set { _Extended6 = value; }
        }

        /// <summary>
        /// Held as base64 text, which is about a third larger than the binary it encodes; for
        /// example, 3000 bytes become 4000 characters.
        /// </summary>
        public string PhotoVerificationBase64 { get; set; }

        /// <summary>
        /// Latitude and Longitude are each nullable on their own, so one can be set without the
        /// other.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        /// <summary>
        /// Null until assigned, so code that iterates it needs a null check.
        /// </summary>
        public List<TerminalEventExtendedModel> ExtendedValues { get; set; }

        public string ExternalToken { get; set; }
    }
}
