/*
 * Loads the area-time records linked to one entrance and turns each into an AreaTimeModel. Each
 * model also gets the time intervals of the time zone that its record points to. The result is
 * logged as a debug count and returned as an array in repository order.
 */
using AutoMapper;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using System;
using System.Collections.Generic;
using TService;

namespace RENBETIX.TService.BusinessLayer.Service
{

    public class AreaTimeService : IAreaTimeService
    {
        private IAreaTimeRepository _AreaTimeRepository;
        private ITimeZoneService _TimeZoneService;
        private IMapper _Mapper;

        /// <summary>
        /// All three dependencies are checked before any field is set, so a null argument fails
        /// fast with the parameter's name.
        /// </summary>
        public AreaTimeService(IMapper mapper, IAreaTimeRepository areaTimeRepository, ITimeZoneService timeZoneService)
        {
            if (mapper == null) { throw new ArgumentNullException("mapper"); }
            if (areaTimeRepository == null) { throw new ArgumentNullException("areaTimeRepository"); }
            if (timeZoneService == null) { throw new ArgumentNullException("timeZoneService"); }

            _Mapper = mapper;
            _AreaTimeRepository = areaTimeRepository;
            _TimeZoneService = timeZoneService;
        }

        public AreaTimeModel[] GetAllByEntranceId(int entranceId)
        {
            List<AreaTimeModel> areaTimeModels = new List<AreaTimeModel>();

            AreaTimeEntry[] areaTimesEntries = _AreaTimeRepository.GetAllByEntranceId(entranceId);
            foreach (AreaTimeEntry areaTimeEntry in areaTimesEntries)
            {
                AreaTimeModel areaTimeModel = _Mapper.Map<AreaTimeModel>(areaTimeEntry);
                // The time-zone service is called once per entry, so N area times cost N interval
                // lookups. The assignment replaces whatever TimeIntervals value the mapper
                // produced.
                areaTimeModel.TimeIntervals = _TimeZoneService.GetAllIntervalsForTimeZone(areaTimeEntry.RefTimeZoneId);
                areaTimeModels.Add(areaTimeModel);
            }
            // Logging happens after the loop, so the count is final. An empty repository result
            // gives an empty array and a logged count of 0.
            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"), 
                string.Format("{0} AreaTimes für EntranceId '{1}'", areaTimeModels.Count, entranceId));
            return areaTimeModels.ToArray();
        }
    }
}
