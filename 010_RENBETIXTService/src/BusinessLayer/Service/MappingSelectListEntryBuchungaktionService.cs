/*
 * Reads all select-list entries for booking actions from the repository and turns them into model
 * objects with AutoMapper. A missing repository result is logged as a business-layer error and
 * handed back to the caller as null. Both dependencies are injected through the constructor, and a
 * null dependency stops construction.
 */
using System;
using AutoMapper;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;

namespace RENBETIX.TService.BusinessLayer.Service
{
    public class MappingSelectListEntryBuchungaktionService : IMappingSelectListEntryBuchungaktionService
    {
        private readonly IMappingSelectListEntryBuchungaktionRepository _MappingBuchungaktionRepository;
        private readonly IMapper _Mapper;

        public MappingSelectListEntryBuchungaktionService(IMapper mapper, IMappingSelectListEntryBuchungaktionRepository mappingSelectListEntryBuchungaktionRepository)
        {
            this._Mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this._MappingBuchungaktionRepository = mappingSelectListEntryBuchungaktionRepository ?? throw new ArgumentException(nameof(mappingSelectListEntryBuchungaktionRepository));
        }

        /// <summary>
        /// Callers must handle a null return, which happens only when the repository itself returns
        /// null.
        /// </summary>
        public MappingSelectListEntryBuchungaktionModel[] GetAll()
        {
            MappingSelectListEntryBuchungaktionEntry[] mappingSelectListEntryBuchungaktionEntries = this._MappingBuchungaktionRepository.GetAll();

            // Only null counts as not found; an empty array skips this branch and maps to an empty
            // model array.
            if (mappingSelectListEntryBuchungaktionEntries == null)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer, TSEnvironment.ResMgr.GetString("sError"), $"{nameof(MappingSelectListEntryBuchungaktionService)}.{nameof(GetAll)} not found");
                return null;
            }

            // AutoMapper maps the array element by element, so the result has one model per
            // repository entry.
            MappingSelectListEntryBuchungaktionModel[] result = this._Mapper.Map<MappingSelectListEntryBuchungaktionModel[]>(mappingSelectListEntryBuchungaktionEntries);

            return result;
        }
    }
}
