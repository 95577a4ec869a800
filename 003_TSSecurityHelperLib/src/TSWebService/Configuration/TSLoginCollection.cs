/*
 * Config collection of login entries, each created as a TSLoginModel and keyed by its Username,
 * which remove entries match on.
 */
using System.Configuration;

namespace TS.SecurityHelperLib.TSWebService.Configuration
{
    public class TSLoginCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new TSLoginModel();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((TSLoginModel)element).Username;
        }
    }
}
