namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface ISelectListService
    {
        /// <summary>
        /// Holt eine Auswahlliste nach Id.
        /// </summary>
        /// <param name="selectListId">Id</param>
        SelectListModel Get(int selectListId);

        /// <summary>
        /// Holt alle Auswahllisteneinträge auf die Buchungsaktionen für ein Mapping gemapped sind.
        /// </summary>
        /// <param name="selectListId">Id</param>
        /// <param name="listEntryBuchungaktionMappings">Auswahllisteneinträge auf die Buchungsaktionen</param>
        SelectListEntriesModel[] GetAllListEntryForMappings(int selectListId, MappingSelectListEntryBuchungaktionModel[] listEntryBuchungaktionMappings);

        /// <summary>
        /// Holt alle Auswahllisten in der Liste IDTERMINAL von der eine TE gelesen wird.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        SelectListModel[] GetAllForTerminal(int deviceId);

        /// <summary>
        /// Holt eine Auswahlliste nach Namen.
        /// </summary>
        /// <param name="selectListName">Name</param>
        SelectListModel GetByName(string selectListName);
    }
}
