/*
 * Plain settable record that ties a device id to a select-list name and its AnzeigeName.
 */
namespace RENBETIX.TService.BusinessLayer.Interface
{
    public class MappingSelectListsModel
    {
        public int DeviceId { get; set; }
        public string SelectListName { get; set; }
        public string AnzeigeName { get; set; }
    }
}
