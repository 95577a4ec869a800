using TService;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public interface IIdCardRepository
    {
        /// <summary>
        /// Gibt eine Liste von Codekarten zu einer TerminalGruppe zurück.
        /// </summary>
        /// <param name="terminalGroup">TerminalGruppe</param>
        IdCardEntry[] GetAllForTerminalGroup(TSTGroup terminalGroup);

        /// <summary>
        /// Gibt eine Liste von Codekarten zu einem PersonToken zurück.
        /// </summary>
        /// <param name="personToken">PersonToken</param>
        IdCardEntry[] GetAllForPersonToken(string personToken);

        /// <summary>
        /// Gibt einen Datensatz von Codekarten zu einem Cardcode zurück.
        /// </summary>
        /// <param name="cardcode">Cardcode</param>
        IdCardEntry Get(string cardcode);

        /// <summary>
        /// Gives a dataset of the specific pin.
        /// </summary>
        /// <param name="pin">The pin on the card for searching the data set.</param>
        IdCardEntry GetByPin(string pin);
        
        /// <summary>
        /// Adds a new instance of the <see cref="IdCardEntry"/>
        /// into the database.
        /// </summary>
        /// <param name="addEntry">The instance of the <see cref="IdCardEntry"/>
        /// the will be added.</param>
        /// <returns>Returns the new added instance of <see cref="IdCardEntry"/>.</returns>
        IdCardEntry Add(IdCardEntry addEntry);

        /// <summary>
        /// Edits an instance of the <see cref="IdCardEntry"/>.
        /// </summary>
        /// <param name="editEntry">The instance of the <see cref="IdCardEntry"/>
        /// the will be edited.</param>
        /// <returns>Returns the edited instance of <see cref="IdCardEntry"/>.</returns>
        IdCardEntry Edit(IdCardEntry editEntry);
    }
}
