using System;
using TService;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    /// <summary>
    /// Provides access for the CRUD methods with database tables for PRESENCE and all sub tables.
    /// </summary>
    public interface IPresenceRepository
    {
        /// <summary>
        /// Gets the presence by cardcode. It get only the maximum one presence record,
        /// depending from the ressource.
        /// </summary>
        /// <param name="cardCode">The cardcode to get the presence from.</param>
        /// <returns>Returns the presence value.</returns>
        PresenceEntry Get(string cardCode);
        
        /// <summary>
        /// Gets all presences from PRESENCE, joins the AREAZONE. Where IdCardValidTo or ValidTo is is greater then now.
        /// </summary>
        /// <param name="presenceSourceType">The source from the presence. Datahub or local.</param>
        /// <param name="maxLastPresenceChange">Returns the records by last change after this date and so on.</param>
        PresenceEntry[] GetAll(int? presenceSourceType, DateTimeOffset maxLastPresenceChange);
        
        /// <summary>
        /// Edits a presence in database by Cardcode.
        /// <para>
        /// This Method will not edit the area zone in the database.
        /// Therefor use the method <see cref="EditAreaZone"/> instead.
        /// </para>
        /// </summary>
        /// <param name="editPresenceEntry">The value that defines the area and zone to edit.</param>
        PresenceEntry Edit(PresenceEntry editPresenceEntry);

        /// <summary>
        /// Edits only area zone for a presence in database.
        /// </summary>
        /// <param name="editPresenceEntry">The value that defines the area and zone to edit.</param>
        PresenceEntry EditAreaZone(PresenceEntry editPresenceEntry);
        
        /// <summary>
        /// Adds a presence to the database.
        /// </summary>
        /// <param name="addPresenceEntry">The value that defines the presence to add.</param>
        PresenceEntry Add(PresenceEntry addPresenceEntry);
    }
}
