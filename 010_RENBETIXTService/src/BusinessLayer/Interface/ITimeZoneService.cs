namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface ITimeZoneService
    {
        /// <summary>
        /// Holt alle Timeintervalle für eine Zeitzone.
        /// </summary>
        /// <param name="timezoneId">TIMEZONEID</param>
        TimeZoneIntervalModel[] GetAllIntervalsForTimeZone(int timezoneId);
    }
}
