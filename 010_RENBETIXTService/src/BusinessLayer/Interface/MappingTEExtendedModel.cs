/*
 * Plain settable record, keyed by Guid and device id, that pairs a source key name with a
 * destination column name and flags whether the mapping is a select list.
 */
using System;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    /// <summary>
    /// Class for extended MappingTE functions
    /// </summary>
    public class MappingTEExtendedModel
    {
        public Guid Id { get; set; }
        public int DeviceId { get; set; }
        public string SourceKeyName { get; set; }
        public string DestinationTEColumnName { get; set; }
        public bool IsSelectList { get; set; }
    }
}
