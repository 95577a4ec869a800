/*
 * Looks up area zones for the business layer by delegating to an injected repository. Entrance
 * queries map repository results to AreaZoneModel arrays through AutoMapper and write a debug log
 * entry with the count, while the entrance count passes straight through.
 */
using AutoMapper;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;

namespace RENBETIX.TService.BusinessLayer.Service
{
    public class AreaZoneService : IAreaZoneService
    {
        private IAreaZoneRepository _AreaZoneRepository;
        private IMapper _Mapper;

        public AreaZoneService(IMapper mapper, IAreaZoneRepository areaZoneRepository)
        {
            // Null dependencies are rejected at construction, so later calls can rely on both
            // fields being set.
            _Mapper = mapper ?? throw new System.ArgumentNullException(nameof(mapper));
            _AreaZoneRepository = areaZoneRepository ?? throw new System.ArgumentNullException(nameof(areaZoneRepository));
        }

        public AreaZoneModel[] GetAllForEntrance(int entranceId)
        {
            var AreaZones = _AreaZoneRepository.GetAllForEntrance(entranceId);
            var Result = _Mapper.Map<AreaZoneModel[]>(AreaZones);
            // The message records how many zones were mapped, for example "3 AreaZones for
            // EntranceId 7".
            TSEnvironment.DbLogger.LogEvent(TSLogCategories.Businesslayer | TSLogCategories.Debug, TSEnvironment.ResMgr.GetString("sDebug"), $"{Result.Length} AreaZones for EntranceId {entranceId}");
            return Result;
        }

        public int CountEntrance(int areaZoneid)
        {
            // No mapping or logging here; the repository's count is returned as is.
            return _AreaZoneRepository.CountEntrances(areaZoneid);
        }
    }
}
