/*
 * Guid-keyed auto-property record. Both DateTimeOffset values are non-nullable, so unset ones read
 * as DateTimeOffset.MinValue.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class PresenceStateDataHubEntry
    {
        public Guid Id { get; set; }
        public DateTimeOffset S_LastChange { get; set; }
        public DateTimeOffset MaxLastPresenceChange { get; set; }
        public string MandantToken {  get; set; }
    }
} 
