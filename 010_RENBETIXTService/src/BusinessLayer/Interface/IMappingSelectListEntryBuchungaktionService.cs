namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface IMappingSelectListEntryBuchungaktionService
    {
        /// <summary>
        /// Holt alle Mappings der Auswahllisteneinträge auf die Buchungsaktionen.
        /// </summary>
        MappingSelectListEntryBuchungaktionModel[] GetAll();
    }
}
