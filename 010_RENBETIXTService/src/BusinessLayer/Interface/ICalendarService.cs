namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface ICalendarService
    {
        /// <summary>
        /// Holt einen Kalender.
        /// </summary>
        /// <param name="calendarId">Id des Kalenders</param>
        CalendarModel Get(int calendarId);
    }
}
