namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface IMappingTEExtendedRepository
    {
        /// <summary>
        /// Holt alle Mappings für die extendeded Buchungsdaten.
        /// </summary>
        MappingTEExtendedEntry[] GetAll();
    }
}
