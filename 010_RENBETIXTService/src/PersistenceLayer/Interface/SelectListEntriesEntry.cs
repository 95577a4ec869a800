/*
 * Mutable record for one element of SelectListEntry.Entries. It holds an integer id, EntryText and
 * EntryKey strings, and nullable OrderKey, ValidToDate, LastTSUpdate, EntryType and Disabled
 * values. Apart from the id, every number and date can be null, so code that sorts by OrderKey or
 * filters by ValidToDate or Disabled must decide how to treat null. Each accessor stores and
 * returns its value unchanged.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class SelectListEntriesEntry
    {
        private int _SelectListEntryId;
        private string _EntryText;
        private string _EntryKey;
        /// <summary>
        /// Nullable ordering key. Duplicates are not prevented, so two entries may share one
        /// OrderKey.
        /// </summary>
        private int? _OrderKey;
        private DateTime? _ValidToDate;
        private DateTime? _LastTSUpdate;

        /// <summary>
        /// Nullable&lt;int&gt; is the same type as int?, so this field and the EntryType property
        /// match exactly.
        /// </summary>
        private Nullable<int> _EntryType;

        /// <summary>
        /// Declared Int32? but exposed as int?, again the same type. It is held as a number rather
        /// than a bool.
        /// </summary>
        private Int32? _Disabled;

        public int SelectListEntryId
        {
            get
            {
                return _SelectListEntryId;
            }
            set
            {
                _SelectListEntryId = value;
            }
        }

        public String EntryText
        {
            get
            {
                return _EntryText; 
            }
            set
            {
                _EntryText = value; 
            }
        }

        public String EntryKey
        {
            get
            {
                return _EntryKey; 
            }
            set
            {
                _EntryKey = value; 
            }
        }

        public int? OrderKey
        {
            get
            {
                return _OrderKey; 
            }
            set
            {
                _OrderKey = value; 
            }
        }

        public DateTime? ValidToDate
        {
            get
            {
                return _ValidToDate; 
            }
            set
            {
                _ValidToDate = value; 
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

        public int? EntryType
        {
            get
            {
                return _EntryType;
            }
            set
            {
                _EntryType = value;
            }
        }

        public int? Disabled
        {
            get
            {
                return _Disabled;
            }
            set
            {
                _Disabled = value;
            }
        }
    }
}
