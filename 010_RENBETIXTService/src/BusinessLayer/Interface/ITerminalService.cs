using System;
using TService;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface ITerminalService
    {
        /// <summary>
        /// Holt ein Terminal nach DEVICEID.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        TerminalModel Get(int deviceId);

        /// <summary>
        /// Holt das aktuelle Terminal nach DEVICEID.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        TerminalModel GetActual(int deviceId);

        /// <summary>
        /// Holt alle Terminals.
        /// </summary>
        TerminalModel[] GetAll();

        /// <summary>
        /// Holt alle Terminals eines bestimmten TERMINALTYPE.
        /// </summary>
        /// <param name="tsDeviceTypes">Geräteart</param>
        TerminalModel[] GetAllByDeviceType(TSDeviceTypes tsDeviceTypes);

        /// <summary>
        /// Holt den Zustand eines Terminals.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        TerminalStateModel GetTerminalState(int deviceId);

        /// <summary>
        /// Editiert den Zustand eines Terminals.
        /// </summary>
        /// <param name="editTerminalStateModel">Zu editierender Terminalzustand</param>
        TerminalStateModel EditTerminalState(TerminalStateModel editTerminalStateModel);

        /// <summary>
        /// Gets the latest send time stamp of all TERMINALEVENT sended to the data hub.
        /// </summary>
        DateTimeOffset GetTerminalStateTELastMaxSendedDataHub(int deviceId, Uri dataHubConnectionUri);

        /// <summary>
        /// Updates the latest send time stamp of all TERMINALEVENT sended to the data hub.
        /// </summary>
        bool UpdateTerminalStateTELastMaxSendedDataHub(int deviceId, DateTimeOffset lastMaxSendedDataHub, Uri dataHubConnectionUri);

        /// <summary>
        /// Updates the latest message time stamp sended to the data hub.
        /// </summary>
        bool UpdateTerminalStateLastSendMessageDataHub(int deviceId, DateTimeOffset lastSendMessage, Uri dataHubConnectionUri);

        /// <summary>
        /// Holt alle aktuelle Terminal Authentication.
        /// </summary>
        TerminalAuthenticationModel[] GetAllActualTerminalAuthentication();

        /// <summary>
        /// Holt die aktuellste Terminal Authentication zum Terminal.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        TerminalAuthenticationModel GetActualTerminalAuthentication(int deviceId);

        /// <summary>
        /// Erstellt eine Terminal Authentication für den DataHub.
        /// </summary>
        /// <param name="terminalModel">Terminal</param>
        TerminalAuthenticationModel CreateDataHubTSTerminalAuthentication(TerminalModel terminalModel);

        /// <summary>
        /// Löschen der TerminalAuthentication zu einem Terminal.
        /// </summary>
        /// <param name="deviceId">DEVICEID</param>
        void DeleteTerminalAuthentication(int deviceId);
    }
}
