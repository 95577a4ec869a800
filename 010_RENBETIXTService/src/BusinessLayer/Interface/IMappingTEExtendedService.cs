namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface IMappingTEExtendedService
    {
        /// <summary>
        /// Holt alle Mappings für die extendeded Buchungsdaten.
        /// </summary>
        MappingTEExtendedModel[] GetAll();

        /// <summary>
        /// Holt alle Mappings für die extendeded Buchungsdaten mit der Geraeteangabe. (GERAETEANGABE -> TERMINAL.cs -> REFIDSCHEMA -> Schema.cs -> REFIDSELECTLIST)
        /// Ist im Mapping der Schema-Bezug leer, dann wird das Mapping als MASTER-Mapping angenohmen.
        /// </summary>
        /// <param name="deviceId">DeviceId des Terminals</param>
        MappingTEExtendedModel[] GetAllForDeviceId(int deviceId);
    }
}
