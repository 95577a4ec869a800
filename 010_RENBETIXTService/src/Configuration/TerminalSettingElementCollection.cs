/*
 * Holds TerminalSettingElement entries from a configuration section, keyed by serial number and
 * reachable by position or key.
 */
using System.Configuration;

namespace RENBETIX.TService.Configuration {
    [ConfigurationCollection(typeof(TerminalSettingElement))]
    public class TerminalSettingElementCollection: ConfigurationElementCollection {
        public TerminalSettingElement this[int index] {
            get { return (TerminalSettingElement)BaseGet(index); }
            set {
                // Removes any element already at this index so the new one replaces it instead of
                // shifting it along.
                if (BaseGet(index) != null) {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }
        /// <summary>
        /// The lookup string is matched against SerialNumber, the key returned by GetElementKey.
        /// </summary>
        public new TerminalSettingElement this[string Name] {
            get { return (TerminalSettingElement)BaseGet(Name); }
        }
        protected override ConfigurationElement CreateNewElement() {
            return new TerminalSettingElement();
        }
        protected override object GetElementKey(ConfigurationElement element) {
            return ((TerminalSettingElement)element).SerialNumber;
        }
    }
}
