namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface IMappingSelectListEntryBuchungaktionRepository
    {
        /// <summary>
        /// Holt alle Mappings.
        /// </summary>
        MappingSelectListEntryBuchungaktionEntry[] GetAll();
    }
}
