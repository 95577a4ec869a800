/*
 * Auto-property record for a DeviceId and ConnectionUrl plus two nullable DateTimeOffset values
 * that read null until set.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class TerminalStateDataHubsEntry
    {
        public int DeviceId { get; set; }
        public string ConnectionUrl { get; set; }
        public DateTimeOffset? TELastMaxSendedDataHub { get; set; }
        public DateTimeOffset? LastSendMessage { get; set; }
    }
}
