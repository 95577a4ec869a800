namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface ISelectListRepository
    {
        /// <summary>
        /// Holt eine Auswahlliste nach Id.
        /// </summary>
        /// <param name="selectListId">Id</param>
        SelectListEntry Get(int selectListId);

        /// <summary>
        /// Holt alle Auswahllisten in der Liste IDTERMINAL von der eine TE gelesen wird.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        SelectListEntry[] GetAllForTerminal(int deviceId);

        /// <summary>
        /// Holt eine Auswahlliste nach Namen.
        /// </summary>
        /// <param name="selectListName">Name</param>
        SelectListEntry GetByName(string selectListName);
    }
}
