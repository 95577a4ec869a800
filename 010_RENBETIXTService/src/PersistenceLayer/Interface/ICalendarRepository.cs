namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface ICalendarRepository
    {
        /// <summary>
        /// Holt einen Kalende anhand der angegebenen Id.
        /// </summary>
        /// <param name="calendarId">Id</param>
        CalendarEntry Get(int calendarId);
    }
}
