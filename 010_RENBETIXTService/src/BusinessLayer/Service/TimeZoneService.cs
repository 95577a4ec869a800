/*
 * Reads the intervals of one time zone from the repository, maps them to business models with
 * AutoMapper and logs how many were found.
 */
using System;
using AutoMapper;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;

namespace RENBETIX.TService.BusinessLayer.Service
{
    /// <summary>
    /// Holds no state beyond its two injected dependencies, both of which are required at
    /// construction.
    /// </summary>
    public class TimeZoneService : ITimeZoneService
    {
        #region Fields

        /// <summary>
        /// Repository 'Timezone'.
        /// </summary>
        private ITimeZoneRepository _TimeZoneRepository;
		
		/// <summary>
        /// AutoMapper
        /// </summary>
        private IMapper _Mapper;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialisiert eine neue Instanz von <see cref="TimeZoneService"/>.
        /// </summary>
        /// <param name="mapper">AutoMapper Instanz.</param>
        /// <param name="timeZoneRepository">Repository 'Timezone'.</param>
        public TimeZoneService(IMapper mapper, ITimeZoneRepository timeZoneRepository)
        {
            _Mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _TimeZoneRepository = timeZoneRepository ?? throw new ArgumentNullException(nameof(timeZoneRepository));
        }

        #endregion

        public TimeZoneIntervalModel[] GetAllIntervalsForTimeZone(int timezoneId)
        {
            // Which intervals belong to the zone, and their order, is decided by the repository;
            // this method only maps them.
            TimeZoneIntervalEntry[] timeZoneIntervalEntries = _TimeZoneRepository.GetAllIntervalsForTimeZone(timezoneId);
            TimeZoneIntervalModel[] timeZoneIntervalModels = _Mapper.Map<TimeZoneIntervalModel[]>(timeZoneIntervalEntries);

            // Logged at debug level on every call, including when the zone has no intervals.
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sDebug"), string.Format("{0} Zeitintervalle für Zeitzone '{1}'", timeZoneIntervalModels.Length, timezoneId));
            return timeZoneIntervalModels;
        }
    }
}
