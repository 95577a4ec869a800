/*
 * Name/value row carrying an integer TEventId of the same type as TerminalEventEntry.TEventId;
 * both strings default to null.
 */
namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class TerminalEventExtendedEntry
    {
        public int TEventId { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
    }
}
