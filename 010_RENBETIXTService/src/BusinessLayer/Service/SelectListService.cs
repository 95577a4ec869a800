/*
 * Reads select lists from the select-list repository and turns the stored entries into
 * SelectListModel objects through AutoMapper. Single lookups by id return null when nothing is
 * stored. Terminal and name lookups log an error first and then return null.
 * GetAllListEntryForMappings builds on Get and keeps only the entries whose text matches one of
 * the given mappings.
 */
namespace RENBETIX.TService.BusinessLayer.Service
{
    using AutoMapper;
    using RENBETIX.TService.BusinessLayer.Interface;
    using RENBETIX.TService.PersistenceLayer.Interface;
    using Extensions;
    using System;
    using System.Linq;
    using global::TService;

    /// <summary>
    /// SelectListService
    /// </summary>
    public class SelectListService : ISelectListService
    {
        /// <summary>
        /// Source of the stored select-list entries. Every lookup in this class starts here.
        /// </summary>
        private readonly ISelectListRepository _SelectListRepository;

        /// <summary>
        /// Converts SelectListEntry into SelectListModel, both for a single list and for arrays.
        /// </summary>
        private readonly IMapper _Mapper;

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectListService"/> class.
        /// </summary>
        /// <param name="mapper">The mapper.</param>
        /// <param name="selectlistRepository">The selectlist repository.</param>
        /// <exception cref="ArgumentNullException">mapper</exception>
        /// <exception cref="ArgumentException">selectlistRepository</exception>
        public SelectListService(IMapper mapper, ISelectListRepository selectlistRepository)
        {
            // Both dependencies are checked once here, so later methods use the fields without
            // null checks.
            this._Mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this._SelectListRepository = selectlistRepository ?? throw new ArgumentException(nameof(selectlistRepository));
        }

        /// <summary>
        /// Gets the specified select list identifier.
        /// </summary>
        /// <param name="selectListId">The select list identifier.</param>
        /// <returns></returns>
        /// <exception cref="Extensions.TSCoreException">$DbSelectListRepository Select Error: #0# SelectListId#04#invalid</exception>
        public SelectListModel Get(int selectListId)
        {
            // Per the documented exception, an invalid id can make the repository throw
            // TSCoreException, which is not caught here.
            var selectList = this._SelectListRepository.Get(selectListId);

            // A missing entry becomes a null model, not an exception.
            var result = this.SelectListEntryToSelectListModel(selectList);

            return result;
        }

        public SelectListModel[] GetAllForTerminal(int deviceId)
        {
            var selectList = this._SelectListRepository.GetAllForTerminal(deviceId);

            // A null result is logged as an error with the device id, and the caller gets null
            // instead of an empty array.
            if (selectList == null)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sError"), string.Format("SelectLists for DeviceId {0} not found", deviceId));
                return null;
            }

            // The whole array is mapped in one Map call.
            var result = this._Mapper.Map<SelectListModel[]>(selectList);

            return result;
        }


        public SelectListModel GetByName(string selectListName)
        {
            // Empty or whitespace-only names are rejected before any repository call, with the
            // same exception type as null.
            if (string.IsNullOrWhiteSpace(selectListName))
                throw new ArgumentNullException(nameof(selectListName));

            SelectListEntry selectList = _SelectListRepository.GetByName(selectListName);

            if (selectList == null)
            {
                TSEnvironment.DbLogger.LogEvent(TSLogCategories.Error | TSLogCategories.Businesslayer,
                    TSEnvironment.ResMgr.GetString("sError"), "SelectLists for SelectListName " + selectListName + " not found");
                return null;
            }

            var result = _Mapper.Map<SelectListModel>(selectList);
            return result;
        }

        /// <summary>
        /// SelectListEntryToSelectListModel
        /// </summary>
        /// <param name="selectListEntry"></param>
        /// <returns></returns>
        private SelectListModel SelectListEntryToSelectListModel(SelectListEntry selectListEntry)
        {
            if (selectListEntry == null)
            {
                return null;
            }

            // Only called with a non-null entry, because of the check above.
            SelectListModel result = this._Mapper.Map<SelectListModel>(selectListEntry);

            return result;
        }

        /// <summary>
        /// Get all list entry this are answers
        /// </summary>
        /// <param name="selectListId">Selectlist Id</param>
        /// <param name="listEntryBuchungaktionMappings">Answers</param>
        /// <returns>all answer</returns>
        public SelectListEntriesModel[] GetAllListEntryForMappings(
            int selectListId,
            MappingSelectListEntryBuchungaktionModel[] listEntryBuchungaktionMappings)
        {
            // When the list is missing or has no entries, the method returns null instead of an
            // empty array.
            SelectListModel selectListModel = this.Get(selectListId);
            if (selectListModel?.Entries == null)
            {
                return null;
            }

            // Treating null mappings as an empty array makes the filter below return an empty
            // array, not throw.
            if (listEntryBuchungaktionMappings == null)
            {
                listEntryBuchungaktionMappings =
                    Array.Empty<MappingSelectListEntryBuchungaktionModel>();
            }

            // Keeps an entry when its EntryText equals, case-sensitively, the SelectListEntryText
            // of any mapping. For example, entries "A", "B", "C" with mapping texts "B", "X" give
            // [B]. Duplicate mappings add no extra results, and entry order is kept.
            var result = selectListModel.Entries
                .Where(e =>
                    listEntryBuchungaktionMappings
                        .Select(s => s.SelectListEntryText)
                        .Contains(e.EntryText))
                .ToArray();

            return result;
        }
    }
}
