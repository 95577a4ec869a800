/*
 * Exposes the tsSecurityConfigSection section from the web configuration, read once and cached in
 * a static field. Its login list sits under tsLoginCollection and uses add, clear and remove
 * elements.
 */
using System.Configuration;
using System.Web.Configuration;

namespace TS.SecurityHelperLib.TSWebService.Configuration
{
    public class TSSecurityConfigSection : ConfigurationSection
    {
        private static TSSecurityConfigSection _Current;

        public static TSSecurityConfigSection Current
        {
            get
            {
                // If the section is absent, GetSection returns null, so the read is tried again on
                // every access.
                if (_Current == null)
                    _Current = (TSSecurityConfigSection)WebConfigurationManager.GetSection("tsSecurityConfigSection");

                return _Current;
            }
        }

        [ConfigurationProperty("tsLoginCollection", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(TSLoginCollection), AddItemName = "add", ClearItemsName = "clear", RemoveItemName = "remove")]
        public TSLoginCollection TSLoginCollection
        {
            get { return (TSLoginCollection)this["tsLoginCollection"]; }
        }
    }
}
