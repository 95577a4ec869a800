/*
 * Describes one entry of a select list: id, display text, key, sort key, an optional end date,
 * last update time, an entry type and a disabled flag. SelectListModel holds these in its Entries
 * array.
 */
using System;
using TService;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public class SelectListEntriesModel
    {
        private int _SelectListEntryId;
        public int SelectListEntryId
        {
            get { return _SelectListEntryId; }
            set { _SelectListEntryId = value; }
        }

        private string _EntryText;
        public string EntryText
        {
            get { return _EntryText; }
            set { _EntryText = value; }
        }

        private string _EntryKey;
        public string EntryKey
        {
            get { return _EntryKey; }
            set { _EntryKey = value; }
        }

        /// <summary>
        /// Nothing here sorts by OrderKey; it is only stored with the entry.
        /// </summary>
        private int _OrderKey;
        public int OrderKey
        {
            get { return _OrderKey; }
            set { _OrderKey = value; }
        }

        /// <summary>
        /// Nullable, so an entry can lack an end date, while LastTSUpdate below is never null and
        /// reads DateTime.MinValue when unset.
        /// </summary>
        private DateTime? _ValidToDate;
        public DateTime? ValidToDate
        {
            get { return _ValidToDate; }
            set { _ValidToDate = value; }
        }

        private DateTime _LastTSUpdate;
        public DateTime LastTSUpdate
        {
            get { return _LastTSUpdate; }
            set { _LastTSUpdate = value; }
        }

        private TSTimeUnit _EntryType;
        public TSTimeUnit EntryType
        {
            get { return _EntryType; }
            set { _EntryType = value; }
        }

        private bool _Disabled;
        public bool Disabled
        {
            get { return _Disabled; }
            set { _Disabled = value; }
        }
    }
}
