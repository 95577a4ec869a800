/*
 * Loads extended TE mappings from the repository, converts them to models with AutoMapper, and
 * picks out the set that applies to a given device. GetAllForDeviceId calls GetAll and keeps the
 * device's own mappings. It then appends entries with DeviceId 0 as fallbacks, but only for source
 * key names the device has none for. If the repository returns null, error entries are logged and
 * null is returned.
 */
using AutoMapper;
using RENBETIX.TService.BusinessLayer;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.PersistenceLayer.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENBETIX.TService.BusinessLayer.Service
{
    public class MappingTEExtendedService : IMappingTEExtendedService
    {
        private readonly IMappingTEExtendedRepository _MappingTEExtendedRepository;
        private readonly IMapper _Mapper;

        public MappingTEExtendedService(IMapper mapper, IMappingTEExtendedRepository mappingTEExtendedRepository)
        {
            _Mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            // A null repository makes construction fail with an ArgumentException whose message is
            // the parameter name.
            _MappingTEExtendedRepository = mappingTEExtendedRepository ?? throw new ArgumentException(nameof(mappingTEExtendedRepository));
        }

        public MappingTEExtendedModel[] GetAll()
        {
            PersistenceLayer.Interface.MappingTEExtendedEntry[] mappings = _MappingTEExtendedRepository.GetAll();

            // Only a null array is treated as not found; an empty array maps to an empty model
            // array.
            if (mappings == null)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sError"), $"MappingTEExtendedService.GetAll not found");
                return null;
            }
            else
            {
                return _Mapper.Map<MappingTEExtendedModel[]>(mappings);
            }
        }

        public MappingTEExtendedModel[] GetAllForDeviceId(Int32 deviceId)
        {
            MappingTEExtendedModel[] mappings = GetAll();

            // GetAll has already logged this null, so a second error entry is written here with
            // the device id.
            if (mappings == null)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sError"), $"MappingTEExtendedService.GetAllForDeviceId '{deviceId}' not found");
                return null;
            }
            else
            {
                List<MappingTEExtendedModel> deviceMappings = mappings.Where(m => m.DeviceId == deviceId).ToList();
                // Keys are matched by SourceKeyName with case-sensitive default equality, and all
                // defaults for an unmatched key are kept. Example: device 7 owns key X, and
                // defaults exist for X and Y; the result is device 7's X, then the default Y.
                List<MappingTEExtendedModel> defaultMappings = mappings.Where(m => m.DeviceId == 0 && !deviceMappings.Select(u => u.SourceKeyName).Contains(m.SourceKeyName)).ToList();
                deviceMappings.AddRange(defaultMappings);
                
                return deviceMappings.ToArray();
            }
        }
    }
}
