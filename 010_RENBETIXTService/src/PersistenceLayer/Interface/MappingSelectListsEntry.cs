/*
 * Auto-property record pairing a DeviceId with SelectListName and AnzeigeName. Both strings
 * default to null.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class MappingSelectListsEntry
    {
        public Int32 DeviceId { get; set; }
        public String SelectListName { get; set; }
        public String AnzeigeName { get; set; }
    }
}
