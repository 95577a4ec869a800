using TService;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface ITerminalRepository
    {
        /// <summary>
        /// Holt ein Terminal nach Id.
        /// </summary>
        /// <param name="deviceId">Id</param>
        TerminalEntry Get(int deviceId);

        /// <summary>
        /// Holt alle Terminals.
        /// </summary>
        TerminalEntry[] GetAll();

        /// <summary>
        /// Holt alle Ankopplungsgeräte für ein Terminal.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        HardwareEntry[] GetAllSubHardware(int deviceId);

        /// <summary>
        /// Holt alle aktuelle Terminal Authentication.
        /// </summary>
        TerminalAuthenticationEntry[] GetAllActualTerminalAuthentication();

        /// <summary>
        /// Holt die aktuellste Terminal Authentication zum Terminal.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        TerminalAuthenticationEntry GetActualTerminalAuthentication(int deviceId);

        /// <summary>
        /// Holt aktuelles Terminals eines bestimmten TERMINALTYPE.
        /// </summary>
        /// <param name="tSDeviceTypes">Geräteart</param>
        TerminalEntry[] GetAllByDeviceType(TSDeviceTypes tSDeviceTypes);

        /// <summary>
        /// Löschen der TerminalAuthentication zu einem Terminal.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        void DeleteTerminalAuthentication(int deviceId);
    }
}
