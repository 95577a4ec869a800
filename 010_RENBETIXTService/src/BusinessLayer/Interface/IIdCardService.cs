using TService;

namespace RENBETIX.TService.BusinessLayer.Interface
{
    public interface IIdCardService
    {
        /// <summary>
        /// Holt alle für ein Terminal gültigen Codekarten (nach Datum IDCARDSTATE.DATEFROM und IDCARDSTATE.DATETO)
        /// ohne den Status zu berücksichtigen.
        /// </summary>
        /// <param name="terminalGroup">Terminalgruppe</param>
        IdCardModel[] GetAllValidForTerminalGroup(TSTGroup terminalGroup);

        /// <summary>
        /// Holt den Zustand einer Codekarte für ein Terminal.
        /// </summary>
        /// <param name="deviceId">Terminalgeräteid</param>
        /// <param name="cardCode">Cardcode zur suchen</param>
        IdCardStateModel GetIdCardState(int deviceId, string cardCode);

        /// <summary>
        /// Setzt den Zustand einer Codekarte, fürs Terminal zum nächsten Terminaldurchlauf
        /// </summary>
        /// <param name="editIdCardStateModel">Zu editierender Codekartenzustand</param>
        IdCardStateModel EditIdCardState(IdCardStateModel editIdCardStateModel);

        /// <summary>
        /// Setzt den Zustand aller Codekarte, fürs Terminal zum nächsten Terminaldurchlauf
        /// auf 'Neu'.
        /// </summary>
        int ResetAllIdCardStatesForTerminal(int devicedId);

        /// <summary>
        /// Updates the presence of the IDCard of a terminal event.
        /// </summary>
        /// <param name="terminalEventModel">IdCard and Terminalmodelle for searching form an IDCard.</param>
        void UpdatePresence(TerminalEventModel terminalEventModel, PresenceSourceType? presenceSource = null);

        /// <summary>
        /// Returns a instance of <see cref="IdCardModel"/> of the database for the cardcode.
        /// </summary>
        /// <param name="cardcode">The cardcode of the <see cref="IdCardModel"/>.</param>
        /// <param name="noWarning">A boolean value indicating whether to warn in the logs when the card code does not exist. Default to false.</param>
        IdCardModel Get(string cardcode, bool noWarning = false);

        /// <summary>
        /// Returns a instance of <see cref="IdCardModel"/> of the database for the pin value.
        /// </summary>
        /// <param name="pin">The pin value to search the <see cref="IdCardModel"/>.</param>
        /// <param name="noWarning">A boolean value indicating whether to warn in the logs when the pin code does not exist. Default to false.</param>
        IdCardModel GetByPin(string pin, bool noWarning = false);

        /// <summary>
        /// Get the ID Card by identmedium.
        /// </summary>
        /// <param name="identmediumKey">Identmedium key.</param>
        /// <param name="noWarning">Not logged errors.</param>
        /// <returns>Returns a ID Card or null.</returns>
        IdCardModel GetByIdentmedium(string identmediumKey, bool noWarning = false);

        /// <summary>
        /// Add a new or update a instance of the <see cref="IdCardModel"/>
        /// to/in the database.
        /// </summary>
        IdCardModel AddOrEdit(IdCardModel editIdCardModel);

        /// <summary>
        /// Edit a instance of the <see cref="IdCardModel"/> in the database.
        /// </summary>
        /// <param name="editIdCardModel">The instance of <see cref="IdCardModel"/> to edit.</param>
        /// <returns>Returns the edited instance of <see cref="IdCardModel"/>.</returns>
        IdCardModel Edit(IdCardModel editIdCardModel);

        /// <summary>
        /// Adds a new instance of the <see cref="IdCardModel"/> to the database.
        /// </summary>
        /// <param name="idCardModel">The instance of <see cref="IdCardModel"/> to add.</param>
        /// <returns>Returns the new added instance of <see cref="IdCardModel"/>.</returns>
        IdCardModel Add(IdCardModel idCardModel);

        /// <summary>
        /// Processes the by the parameter passed <see cref="IdCardModel"/> and
        /// searches for an existing <see cref="IdCardEntry"/> in the database for the cardcode value.
        /// If a database entry an information (logfile) was written. If not
        /// the passed value was written into the database.
        /// </summary>
        /// <param name="idCardModel">An isntance of the <see cref="IdCardModel"/>.</param>
        IdCardModel ProcessIdCard(IdCardModel idCardModel);

        /// <summary>
        /// Returns all <see cref="IdCardModel"/> of the database for the tsPersonToken.
        /// </summary>
        /// <param name="personToken">The person token to search the <see cref="IdCardModel"/>.</param>
        IdCardModel[] GetAllForPersonToken(string personToken);

        /// <summary>
        /// Creates an default instance of the <see cref="IdCardModel"/>.
        /// </summary>
        IdCardModel CreateDefaultIdCardModel();
    }
}
