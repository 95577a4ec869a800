/*
 * Plain data holder with only settable auto-properties and no logic or checks; it ties a device id
 * and select-list name to one entry's text, icon id, sort column and BuchungsTypeEnum value.
 */
using RENBETIX.Extensions.ZW.Abstracts.Enums;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public class MappingSelectListEntryBuchungaktionModel
    {
        public int DeviceId { get; set; }
        public string SelectListName { get; set; }
        public string SelectListEntryText { get; set; }
        public string AnzeigeName { get; set; }
        public string IconId { get; set; }
        public int SortierungSpalte { get; set; }
        public BuchungsTypeEnum BuchungType { get; set; }
    }
}
