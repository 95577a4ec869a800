/*
 * Describes a select list header with its id, name, description, list type and last update time.
 * Its entries are held as SelectListEntriesModel objects.
 */
using System;
using TService;

// ReSharper disable once CheckNamespace
namespace RENBETIX.TService.BusinessLayer.Interface
{
    public class SelectListModel
    {
        private int _SelectListId;
        public int SelectListId
        {
            get { return _SelectListId; }
            set { _SelectListId = value; }
        }

        private string _Description;
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private TSListTypes _ListType;
        public TSListTypes ListType
        {
            get { return _ListType; }
            set { _ListType = value; }
        }

        /// <summary>
        /// Non-nullable, so DateTime.MinValue until set; each entry also carries its own
        /// LastTSUpdate.
        /// </summary>
        private DateTime _LastTSUpdate;
        public DateTime LastTSUpdate
        {
            get { return _LastTSUpdate; }
            set { _LastTSUpdate = value; }
        }

        /// <summary>
        /// Null until assigned. The array keeps whatever order it was given, and the entries'
        /// OrderKey values are not applied here.
        /// </summary>
        private SelectListEntriesModel[] _Entries;
        public SelectListEntriesModel[] Entries
        {
            get { return _Entries; }
            set { _Entries = value; }
        }

    }
}
