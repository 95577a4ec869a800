namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface IMappingSelectListsRepository
    {
        /// <summary>
        /// Holt alle Mappings.
        /// </summary>
        MappingSelectListsEntry[] GetAll();
    }
}
