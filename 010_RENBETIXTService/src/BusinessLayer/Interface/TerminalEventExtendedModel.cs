namespace RENBETIX.TService.BusinessLayer.Interface
{
    /// <summary>
    /// Class for extended MappingTE functions
    /// </summary>
    public class TerminalEventExtendedModel
    {
        public int TEventId { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
    }
}
