using RENBETIX.Extensions.Authentication.Abstracts.Enums;
using System;

namespace RENBETIX.Extensions.Authentication.Abstracts.Models
{
    public class AuthenticationModel
    {
        /// <summary>
        /// Keyfield, wenn vorhanden
        /// </summary>
        public String Key { get; set; }

        /// <summary>
        /// Authentisisierung als User oder als Device (keine Userpermissions)
        /// </summary>
        public AuthPrincipalTypeEnum AuthPrincipalType { get; set; }

        /// <summary>
        /// Mandantentoken des authentifizierten Nutzers
        /// </summary>
        public String MandantToken { get; set; }

        /// <summary>
        /// Der Mandantenkurzname
        /// </summary>
        public String MandantKurzname { get; set; }

        /// <summary>
        /// Das Ablaudatum eines temporären Mandanten
        /// </summary>
        public DateTime MandantAblaufDatum { get; set; }

        /// <summary>
        /// Provider kennzeichnet den Login-Provider. "RENBETIX", etc.
        /// </summary>
        public String ProviderType { get; set; }

        /// <summary>
        /// Nachname des Users
        /// </summary>
        public String LastName { get; set; }

        /// <summary>
        /// Vorname des Users
        /// </summary>
        public String FirstName { get; set; }

        /// <summary>
        /// Der vom Auth-Provider vergebene und eindeutige Identity-Token
        /// Das AuthCenter unterscheidet 2 Authentifizierungsfmodi! RENBETIX und Interntgration!
        /// </summary>
        public String IdentityToken { get; set; }

        /// <summary>
        /// Benutzername unter welchem Authentifiziert wird. Ist der eigentliche Login-Name.
        /// Optionales Feld. 
        /// </summary>
        public String UserName { get; set; }

        /// <summary>
        /// Anzeigename des authentifizierten Users. Optional
        /// </summary>
        public String UserAnzeigename { get; set; }

        /// <summary>
        /// EMail-Adresse des authentifizierten Users
        /// Optional.
        /// </summary>
        public String EMail { get; set; }

        /// <summary>
        /// Legt fest, ob der Benutzer ein Systemadmin ist
        /// </summary>
        public bool IsSysAdmin { get; set; }

        #region Datenbank-Token

        /// <summary>
        /// Letzte Änderung
        /// </summary>
        public DateTime LastChange { get; set; }

        /// <summary>
        /// Letzter Modifizierer HLKService
        /// </summary>
        public String LastModifier { get; set; }

        /// <summary>
        /// Kommentarfeld für Aktualisierung in der Tabelle
        /// </summary>
        public String Comment { get; set; }

        /// <summary>
        /// Legt fest, welchem Authentifizierungstyp der Nutzer angehört
        /// </summary>
        public Int32 AuthenticationType { get; set; }

        public String AuthToken { get; set; }

        #endregion

        #region JWT Felder
        
        /// <summary>
        /// Enthält den Security_Token des authentifizierten Nutzers
        /// </summary>
        public String AuthSessionToken { get; set; }

        /// <summary>
        /// Name des Datafox-Device
        /// </summary>
        public String DeviceName { get; set; }

        /// <summary>
        /// Version des JWT-Formats
        /// </summary>
        public Int32 Version { get; set; }

        #endregion
    }
}
