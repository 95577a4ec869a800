/*
 * Builds entrance models for a terminal device or an area zone. Each query fetches entrance
 * records from the repository and passes them through one shared conversion path. That path maps
 * each record and adds lock and unlock time-zone intervals, area times and area zones, each from
 * another service. Every query logs a debug count and returns an array in repository order.
 */
using AutoMapper;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using System;
using System.Collections.Generic;
using TService;

namespace RENBETIX.TService.BusinessLayer.Service
{

    public class EntranceService : IEntranceService
    {
        private IEntranceRepository _EntranceRepository;
        private ITimeZoneService _TimeZoneService;
        private IAreaTimeService _AreaTimeService;
        private IAreaZoneService _AreaZoneService;
        private IMapper _Mapper;

        /// <summary>
        /// A null mapper raises ArgumentNullException; the other four dependencies raise
        /// ArgumentException. ArgumentNullException derives from ArgumentException, so catching
        /// ArgumentException covers all five.
        /// </summary>
        public EntranceService(IMapper mapper, IEntranceRepository entranceRepository, ITimeZoneService timeZoneService, IAreaTimeService areaTimeService, IAreaZoneService areaZoneService)
        {
            if (mapper == null)
            {
                throw new System.ArgumentNullException("mapper");
            }
            _Mapper = mapper;
            if (entranceRepository == null)
            {
                throw new ArgumentException("entranceRepository");
            }
            _EntranceRepository = entranceRepository;
            if (timeZoneService == null)
            {
                throw new ArgumentException("timeZoneService");
            }
            _TimeZoneService = timeZoneService;
            if (areaTimeService == null)
            {
                throw new ArgumentException("areaTimeService");
            }
            _AreaTimeService = areaTimeService;
            if (areaZoneService == null)
            {
                throw new ArgumentException("areaZoneService");
            }
            _AreaZoneService = areaZoneService;
        }

        public EntranceModel[] GetAllByTerminalId(int terminalDeviceId)
        {
            EntranceEntry[] entranceEntrys = _EntranceRepository.GetAllByTerminalId(terminalDeviceId);
            List<EntranceModel> entranceModels = CreateEntranceModelListFromEntranceEntryList(entranceEntrys);
            // Unlike the other log calls here, this one passes the device id as an extra fourth
            // argument.
            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"), 
                string.Format("{0} Eingänge für DeviceId '{1}'", entranceModels.Count, terminalDeviceId), 
                terminalDeviceId);
            return entranceModels.ToArray();
        }

        public EntranceModel[] GetAllByAreaZoneId(int areaZoneId)
        {
            EntranceEntry[] entranceEntrys = _EntranceRepository.GetAllByAreaZoneId(areaZoneId);
            List<EntranceModel> entranceModels = CreateEntranceModelListFromEntranceEntryList(entranceEntrys);
            TSEnvironment.DbLogger.LogEvent(
                TSLogCategories.Debug | TSLogCategories.Businesslayer,
                TSEnvironment.ResMgr.GetString("sDebug"),
                string.Format("{0} Eingänge für AreaZoneId '{1}'", entranceModels.Count, areaZoneId));
            return entranceModels.ToArray();
        }

        /// <summary>
        /// Both public queries share this helper, which keeps repository order and converts one
        /// record at a time.
        /// </summary>
        private List<EntranceModel> CreateEntranceModelListFromEntranceEntryList(EntranceEntry[] entranceEntries)
        {
            List<EntranceModel> entranceModels = new List<EntranceModel>();
            foreach (EntranceEntry entranceEntry in entranceEntries)
            {
                entranceModels.Add(CreateEntranceModelFromEntranceEntry(entranceEntry));
            }
            return entranceModels;
        }

        /// <summary>
        /// Each entrance costs several service calls: up to two interval lookups, one area-time
        /// query and one area-zone query. The area-time query itself does one interval lookup per
        /// area time. For example, an entrance with both zone ids and 3 area times triggers 2 + 3
        /// interval lookups.
        /// </summary>
        private EntranceModel CreateEntranceModelFromEntranceEntry(EntranceEntry entranceEntry)
        {
            EntranceModel entranceModel = _Mapper.Map<EntranceModel>(entranceEntry);
            // A missing lock or unlock zone id yields an empty array rather than null, so callers
            // can iterate without null checks. Example: lock id 5 with no unlock id gives zone 5's
            // intervals and an empty UnLockTimeZones.
            if (entranceEntry.RefLockTimeZoneId.HasValue)
            {
                entranceModel.LockTimeZones = _TimeZoneService.GetAllIntervalsForTimeZone(entranceEntry.RefLockTimeZoneId.Value);
            }
            else
            {
                entranceModel.LockTimeZones = new TimeZoneIntervalModel[0];
            }
            if (entranceEntry.RefUnLockTimeZoneId.HasValue)
            {
                entranceModel.UnLockTimeZones = _TimeZoneService.GetAllIntervalsForTimeZone(entranceEntry.RefUnLockTimeZoneId.Value);
            }
            else
            {
                entranceModel.UnLockTimeZones = new TimeZoneIntervalModel[0];
            }
            // AreaTimeService writes its own debug log entry, so each entrance converted here adds
            // one more log entry.
            entranceModel.AreaTimes = _AreaTimeService.GetAllByEntranceId(entranceEntry.EntranceId);
            entranceModel.AreaZones = _AreaZoneService.GetAllForEntrance(entranceEntry.EntranceId);
            return entranceModel;
        }
    }
}
