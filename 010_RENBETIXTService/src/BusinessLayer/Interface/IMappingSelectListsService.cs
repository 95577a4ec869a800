namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface IMappingSelectListsService
    {
        /// <summary>
        /// Holt alle Mappings für die Auswahllisten.
        /// </summary>
        MappingSelectListsModel[] GetAll();

        /// <summary>
        /// Holt alle Mappings für die Auswahllisten mit der Geraeteangabe. (GERAETEANGABE -> TERMINAL.cs -> REFIDSCHEMA -> Schema.cs -> REFIDSELECTLIST)
        /// Ist im Mapping der Schema-Bezug leer, dann wird das Mapping als MASTER-Mapping angenohmen.
        /// </summary>
        /// <param name="deviceId">DeviceId des Terminals</param>
        MappingSelectListsModel[] GetAllForDeviceId(int deviceId);
    }
}
