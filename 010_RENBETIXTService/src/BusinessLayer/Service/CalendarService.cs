/*
 * Fetches one calendar record by id and maps it to a CalendarModel through AutoMapper. It writes a
 * debug log entry before reading the repository.
 */
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using System;
using TService;

namespace RENBETIX.TService.BusinessLayer.Service
{

    public class CalendarService : ICalendarService
    {
        private ICalendarRepository _CalendarRepository;
        private AutoMapper.IMapper _Mapper;

        /// <summary>
        /// The mapper is checked and stored before the repository is checked, so a null repository
        /// still throws ArgumentNullException.
        /// </summary>
        public CalendarService(AutoMapper.IMapper mapper, ICalendarRepository calendarRepository)
        {
            if (mapper == null)
            {
                throw new System.ArgumentNullException("mapper");
            }
            _Mapper = mapper;
            if (calendarRepository == null)
            {
                throw new ArgumentNullException("calendarRepository");
            }
            _CalendarRepository = calendarRepository;
        }

        public CalendarModel Get(int calendarId)
        {
            // The log entry is written before the repository call, so it appears even when the
            // lookup then throws.
            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"),
                $"Hole CalendarId '{calendarId}'");
            CalendarEntry calendarEntry = _CalendarRepository.Get(calendarId);
            CalendarModel timeModel = _Mapper.Map<CalendarModel>(calendarEntry);
            return timeModel;
        }
    }
}
