/*
 * Reads per-terminal settings from the configuration section named terminalSettingConfigs, where
 * each entry is keyed by a terminal's serial number, and returns one of two optional schema
 * version strings for a given terminal. TerminalSettingElement describes one entry,
 * TerminalSettingConfigsSection exposes the collection of entries, and the static TerminalSettings
 * class loads the section once and answers lookups. Both lookups follow the same path: reject a
 * blank serial number, fetch the entry through the collection indexer, then turn a blank or
 * missing version into null.
 */
using System.Configuration;

namespace RENBETIX.TService.Configuration
{
    public class TerminalSettingElement : ConfigurationElement
    {
        /// <summary>
        /// IsKey makes the serial number the identity of an entry within the collection, and
        /// IsRequired makes the configuration system reject an element that omits it.
        /// </summary>
        [ConfigurationProperty("serialNumber", IsRequired = true, IsKey = true)]
        public string SerialNumber
        {
            get { return (string)this["serialNumber"]; }
            set { this["serialNumber"] = value; }
        }

        /// <summary>
        /// Optional attribute; when it is absent or blank, the lookup below returns null rather
        /// than an empty string.
        /// </summary>
        [ConfigurationProperty("berechtigungsprofilSchemaVersion", IsRequired = false)]
        public string BerechtigungsprofilSchemaVersion
        {
            get { return (string)this["berechtigungsprofilSchemaVersion"]; }
            set { this["berechtigungsprofilSchemaVersion"] = value; }
        }

        [ConfigurationProperty("zeiterfassungsprofilSchemaVersion", IsRequired = false)]
        public string ZeiterfassungsprofilSchemaVersion
        {
            get { return (string)this["zeiterfassungsprofilSchemaVersion"]; }
            set { this["zeiterfassungsprofilSchemaVersion"] = value; }
        }
    }

    public class TerminalSettingConfigsSection : ConfigurationSection
    {
        [ConfigurationProperty("terminalSettings")]
        public TerminalSettingElementCollection TerminalSettings => (TerminalSettingElementCollection)this["terminalSettings"];
    }

    public class TerminalSettings
    {
        /// <summary>
        /// Loaded once, when the class is first used; the as cast leaves it null when the section
        /// is missing or of another type, so the readers below go through null-conditional access.
        /// </summary>
        public static TerminalSettingConfigsSection _Config = ConfigurationManager.GetSection("terminalSettingConfigs") as TerminalSettingConfigsSection;

        public static TerminalSettingElementCollection GetAllTerminalSettings()
        {
            // Gives null instead of throwing when the section could not be loaded.
            return _Config?.TerminalSettings;
        }

        public static string GetBerechtigungsprofilSchemaVersion(string serialNumber)
        {
            // A blank key returns at once, so no lookup is attempted.
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return null;
            }

            // If the section is missing or the indexer gives no entry for, say, serial 1234, the
            // chain yields null, and an empty or whitespace attribute is turned into null on the
            // next line, so callers get either a non-blank version or null.
            string version = GetAllTerminalSettings()?[serialNumber]?.BerechtigungsprofilSchemaVersion;
            return !string.IsNullOrWhiteSpace(version) ? version : null;
        }
        public static string GetZeiterfassungsprofilSchemaVersion(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return null;
            }

            // Same path as the lookup above, reading the other attribute of the same entry.
            string version = GetAllTerminalSettings()?[serialNumber]?.ZeiterfassungsprofilSchemaVersion;
            return !string.IsNullOrWhiteSpace(version) ? version : null;
        }
    }
}
