/*
 * Loads select-list mappings from the repository, converts them to models with AutoMapper, and
 * works out which ones apply to one device. GetAllForDeviceId builds on GetAll. It keeps the
 * device's own entries, then adds entries with DeviceId 0 as defaults, but only for select-list
 * names the device does not already have. When the repository returns null, the error is logged
 * and null is passed back through both methods.
 */
using AutoMapper;
using RENBETIX.TService.BusinessLayer;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENBETIX.TService.BusinessLayer.Service
{
    public class MappingSelectListsService : IMappingSelectListsService
    {
        private readonly IMappingSelectListsRepository _MappingSelectListsRepository;
        private readonly IMapper _Mapper;

        public MappingSelectListsService(IMapper mapper, IMappingSelectListsRepository mappingSelectlistsRepository)
        {
            _Mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            // A null repository makes construction fail with an ArgumentException whose message is
            // the parameter name.
            _MappingSelectListsRepository = mappingSelectlistsRepository ?? throw new ArgumentException(nameof(mappingSelectlistsRepository));
        }

        public MappingSelectListsModel[] GetAll()
        {
            PersistenceLayer.Interface.MappingSelectListsEntry[] mappings = _MappingSelectListsRepository.GetAll();

            // Only a null array counts as not found; an empty array is still mapped and comes back
            // as an empty model array.
            if (mappings == null)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sError"), $"MappingSelectListsService.GetAll not found");
                return null;
            }
            else
            {
                return _Mapper.Map<MappingSelectListsModel[]>(mappings);
            }
        }

        public MappingSelectListsModel[] GetAllForDeviceId(Int32 deviceId)
        {
            MappingSelectListsModel[] mappings = GetAll();

            // A null here has already been logged by GetAll, so this path writes a second error
            // entry that carries the device id.
            if (mappings == null)
            {
                TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Error | global::TService.TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sError"), $"MappingSelectListsService.GetAllForDeviceId '{deviceId}' not found");
                return null;
            }
            else
            {
                List<MappingSelectListsModel> selectListMappings = mappings.Where(m => m.DeviceId == deviceId).ToList();
                // Names are compared with default string equality, so case matters, and every
                // unmatched default is kept. Example: device 5 has name A, and defaults exist for
                // A and B; the result is device 5's A followed by the default B.
                List<MappingSelectListsModel> defaultMappings = mappings.Where(m => m.DeviceId == 0 && !selectListMappings.Select(u => u.SelectListName).Contains(m.SelectListName)).ToList();
                selectListMappings.AddRange(defaultMappings);
                
                return selectListMappings.ToArray();
            }
        }
    }
}
