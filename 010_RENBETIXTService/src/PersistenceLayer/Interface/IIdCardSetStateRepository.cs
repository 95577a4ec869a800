using TService;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface IIdCardSetStateRepository
    {
        /// <summary>
        /// Holt ein SetIdCardState nach Terminal und CardCode.
        /// </summary>
        /// <param name="deviceId">Terminalgeräteid</param>
        /// <param name="cardCode">Cardcode zur suchen</param>
        IdCardStateEntry Get(int deviceId, string cardCode);

        /// <summary>
        /// Adds a new instance of the <see cref="IdCardStateEntry"/> into the database.
        /// </summary>
        /// <param name="addEntry">Data for adding.</param>
        IdCardStateEntry Add(IdCardStateEntry addEntry);

        /// <summary>
        /// Updates only the SETEFFEKTIVDATUM field for an existing record, identified by CARDCODE and IDTERMINAL.
        /// </summary>
        /// <param name="editEntry"></param>
        IdCardStateEntry Edit(IdCardStateEntry editEntry);

        /// <summary>
        /// Updates all idcardstates for all devices on given cardcode and update mode
        /// effect to "new, try to send".
        /// </summary>
        /// <param name="cardcode">Cardcode for updating.</param>
        /// <param name="updateEffectMode">Update effect mode for idcardstate update.</param>
        int UpdateIdCardStatesForAllTerminals(string cardcode, TSUpdateEffectModes updateEffectMode);

        /// <summary>
        /// Den Zustand aller Codekarte, fürs Terminal zum nächsten Terminaldurchlauf
        /// auf 'Senden' setzen.
        /// </summary>
        int ResetAllIdCardStatesForTerminal(int deviceId);
    }
}
