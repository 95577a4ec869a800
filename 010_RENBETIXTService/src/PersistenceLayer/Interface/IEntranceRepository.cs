namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface IEntranceRepository
    {
        /// <summary>
        /// Gets all entrances for the specified terminal.
        /// </summary>
        EntranceEntry[] GetAllByTerminalId(int terminalDeviceId);

        /// <summary>
        /// Gets all entrances for the specified area zone.
        /// </summary>
        EntranceEntry[] GetAllByAreaZoneId(int areaZoneId);
    }
}
