namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface IAreaZoneRepository
    {
        /// <summary>
        /// Gets all AreaZones for the specified terminal.
        /// </summary>
        AreaZoneEntry[] GetAllForEntrance(int entranceId);

        /// <summary>
        /// Den Counter für eine Areazone um 1 erhöhen oder erniedrigen.
        /// </summary>
        /// <param name="areaZoneId">AreaZoneID - Primärschlüssel</param>
        int CountEntrances(int areaZoneId);
    }
}
