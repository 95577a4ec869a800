namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface ITimeZoneRepository
    {
        /// <summary>
        /// Holt alle Timeintervalle für eine Zeitzone.
        /// </summary>
        /// <param name="timezoneId">TIMEZONEID</param>
        TimeZoneIntervalEntry[] GetAllIntervalsForTimeZone(int timezoneId);
    }
}
