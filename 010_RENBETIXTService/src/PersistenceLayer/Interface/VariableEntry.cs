/*
 * Guid-keyed Key/Value string pair; IsSecure defaults to false and changes nothing inside this
 * class.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class VariableEntry
    {
        public Guid Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public bool IsSecure { get; set; }
    }
}
