using System;

namespace Authentication.Client.Models
{
    /// <summary>
    /// Konfiguration des <see cref="AuthenticationClient"/>
    /// </summary>
    public class AuthenticationClientConfigurationModel
    {
        public Uri AuthenticationServiceUrl { get; set; }
    }
}
