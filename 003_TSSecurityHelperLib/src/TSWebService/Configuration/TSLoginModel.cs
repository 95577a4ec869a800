/*
 * One login entry with required Username and Password attributes. Username is its key in the
 * collection, and a missing attribute fails when the section loads.
 */
using System.Configuration;

namespace TS.SecurityHelperLib.TSWebService.Configuration
{
    public class TSLoginModel : ConfigurationElement
    {
        [ConfigurationProperty("Username", IsRequired = true, IsKey = true)]
        public string Username
        {
            get { return (string)this["Username"]; }
            set { this["Username"] = value; }
        }

        [ConfigurationProperty("Password", IsRequired = true, IsKey = false)]
        public string Password
        {
            get { return (string)this["Password"]; }
            set { this["Password"] = value; }
        }
    }
}
