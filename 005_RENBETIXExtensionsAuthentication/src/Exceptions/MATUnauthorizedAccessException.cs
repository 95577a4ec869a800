using System;

namespace RENBETIX.Extensions.Authentication.Abstracts.Exceptions
{
    /// <summary>
    /// Anmeldung mit einem MandantAccessToken (MAT) abgelehnt; trägt die Angaben der Authentifizierungsantwort.
    /// </summary>
    public class MATUnauthorizedAccessException : UnauthorizedAccessException
    {
        public MATUnauthorizedAccessException(string message)
            : base(message)
        {
        }

        public MATUnauthorizedAccessException(string message, bool? matExists, bool? matIsActive, bool? isMaintenance)
            : base($"{message} MATExists '{matExists}' MATIsActive '{matIsActive}' IsMaintenance '{isMaintenance}'")
        {
            MATExists = matExists;
        }

        /// <summary>
        /// Gibt an, ob der MAT existiert (null: unbekannt)
        /// </summary>
        public bool? MATExists { get; }
    }
}
