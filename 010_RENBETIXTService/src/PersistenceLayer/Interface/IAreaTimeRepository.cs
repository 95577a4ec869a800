namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface IAreaTimeRepository
    {
        /// <summary>
        /// Holt alle Areazeiten zur EntranceId.
        /// </summary>
        /// <param name="entranceId">Entranceid</param>
        AreaTimeEntry[] GetAllByEntranceId(int entranceId);
    }
}
