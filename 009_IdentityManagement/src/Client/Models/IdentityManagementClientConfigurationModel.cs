/*
 * Holds the service URL that AddRENBETIXIdentityManagementClient turns into the HttpClient base
 * address.
 */
using System;

namespace IdentityManagement.Client.Models
{
    /// <summary>
    /// Options of AddRENBETIXIdentityManagementClient
    /// </summary>
    public class IdentityManagementClientConfigurationModel
    {
        public Uri IdentityManagementServiceUrl { get; set; }
    }
}
