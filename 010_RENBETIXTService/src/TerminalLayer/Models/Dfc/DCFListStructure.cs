/*
 * Plain data holders describing a list and its fields. Fields sit in a dictionary keyed by
 * integer, kept in ascending key order.
 */
using System.Collections.Generic;

namespace RENBETIX.TService.TerminalLayer.Models.Dfc
{
    public class ListStruct
    {
        public global::TService.TSStructureTypes ListType;
        public string ListName = "";
        public int ListPos = -1;
        /// <summary>
        /// Enumeration follows ascending key order; calling Add with an existing key throws, while
        /// the indexer overwrites.
        /// </summary>
        public SortedDictionary<int, FieldStruct> ListFields = new SortedDictionary<int, FieldStruct>();
    }

    public class FieldStruct
    {
        public int FieldPos = -1;
        public string FieldName = "";
        public int FieldType = -1;
        public int FieldLen = -1;
    }
}
