/*
 * Mutable record for one select list: an id, a description, a Name, a nullable ListType and
 * timestamp, and an array of SelectListEntriesEntry. As with CalendarEntry and its holidays, the
 * list keeps no copy of its entries; both accessors pass the array reference straight through.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class SelectListEntry
    {
        private int _SelectListId;
        private string _Description;
        private string _Name;
        private int? _ListType;
        private DateTime? _LastTSUpdate;
        /// <summary>
        /// Null until assigned, so code iterating Entries on a newly created list must check for
        /// null first. An empty array is a separate, non-null state.
        /// </summary>
        private SelectListEntriesEntry[] _Entries;

        public int SelectListId
        {
            get
            {
                return _SelectListId;
            }
            set
            {
                _SelectListId = value;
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

        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        public int? ListType
        {
            get
            {
                return _ListType;
            }
            set
            {
                _ListType = value;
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

        public SelectListEntriesEntry[] Entries
        {
            get
            {
                return _Entries;
            }
            set
            {
                _Entries = value;
            }
        }
    }
}
