/*
 * Guid-keyed auto-property record pairing a DeviceId and SourceKeyName with
 * DestinationTEColumnName. IsSelectList defaults to false.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class MappingTEExtendedEntry
    {
        public Guid Id { get; set; }
        public int DeviceId { get; set; }
        public string SourceKeyName { get; set; }
        public string DestinationTEColumnName { get; set; }
        public bool IsSelectList { get; set; }
    }
}
