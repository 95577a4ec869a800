/*
 * Auto-property record tying a DeviceId and SelectListName to SelectListEntryText, AnzeigeName,
 * IconId, SortierungSpalte and BuchungType. The three ints default to 0 and the strings to null.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class MappingSelectListEntryBuchungaktionEntry
    {
        public Int32 DeviceId { get; set; }
        public string SelectListName { get; set; }
        public string SelectListEntryText { get; set; }
        public string AnzeigeName { get; set; }
        public string IconId { get; set; }
        public Int32 SortierungSpalte { get; set; }
        public Int32 BuchungType { get; set; }
    }
}
