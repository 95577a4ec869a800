namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface IEntranceService
    {
        /// <summary>
        /// Gets all entrances for the specified terminal.
        /// </summary>
        EntranceModel[] GetAllByTerminalId(int terminalDeviceId);

        /// <summary>
        /// Gets all entrances for the specified area zone.
        /// </summary>
        EntranceModel[] GetAllByAreaZoneId(int areaZoneId);
    }
}
