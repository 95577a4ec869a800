namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface IAreaTimeService
    {
        /// <summary>
        /// Holt alle Areazeiten zur EntranceId.
        /// </summary>
        /// <param name="entranceId">Entranceid</param>
        AreaTimeModel[] GetAllByEntranceId(int entranceId);
    }
}
