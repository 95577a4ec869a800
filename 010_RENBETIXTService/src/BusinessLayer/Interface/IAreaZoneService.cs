namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface IAreaZoneService
    {
        /// <summary>
        /// Gets all AreaZones for the specified terminal.
        /// </summary>
        AreaZoneModel[] GetAllForEntrance(int entranceId);

        /// <summary>
        /// Den Counter für eine Areazone um 1 erhöhen oder erniedrigen.
        /// </summary>
        /// <param name="areaZoneid">AreaZoneID - Primärschlüssel</param>
        int CountEntrance(int areaZoneid);
    }
}
