/*
 * Holds the authenticated caller as an IPrincipal whose values are set once by the constructor and
 * are read-only afterwards. The constructor copies the token, Mandant and display values as given.
 * AuthPrincipalType then decides whether the user name or the device name is kept and which one
 * names the GenericIdentity. The Mandant expiry is turned into a nullable local time.
 */
using RENBETIX.Extensions.Authentication.Abstracts.Enums;
using System;
using System.Security.Principal;

namespace RENBETIX.Extensions.Authentication.Abstracts.Models
{
    /// <summary>
    /// HLK-AuthPrincipalModel
    /// </summary>
    public class AuthPrincipalModel : IPrincipal
    {
        public IIdentity Identity { get; private set; }

        #region Nutzer-Daten

        public string IdentityToken { get; private set; }

        public string UserName { get; private set; }

        public string MandantToken { get; private set; }

        #endregion

        #region Authentifizierung

        public String JWTToken { get; private set; }

        public String JWTClaimAuthSessionToken { get; private set; }

        public String JWTClaimAuthToken { get; private set; }

        #endregion

        #region Mandant

        public Guid RefIdMandant { get; private set; }
        
        public bool IsSysAdmin { get; private set; }
        
        #endregion

        #region Anzeigedaten

        public string AnzeigeUserName { get; private set; }

        public string MandantKurzname { get; private set; }

        public DateTime? MandantAblaufDatum { get; private set; }

        #endregion

        #region Device

        public String DeviceName { get; private set; }

        #endregion

        /// <summary>
        /// Legt fest, ob der Nutzer sich oder MAT authentifiziert hat
        /// </summary>
        public AuthPrincipalTypeEnum AuthPrincipalType { get; private set; }

        public AuthPrincipalModel(String jwt, String authSessionToken, String authToken, String identityToken, String userName, String anzeigeUserName, string mandantToken, 
            String mandantKurzname, Guid refIdMandant, DateTime mandantAblaufDatum, string deviceName, AuthPrincipalTypeEnum authPrincipalType, bool isSysAdmin = false)
        {
            this.JWTToken = jwt;
            this.JWTClaimAuthSessionToken = authSessionToken;
            this.JWTClaimAuthToken = authToken;
            this.IdentityToken = identityToken;
            this.AnzeigeUserName = anzeigeUserName;
            this.MandantKurzname = mandantKurzname;
            this.MandantToken = mandantToken;
            this.RefIdMandant = refIdMandant;
            this.IsSysAdmin = isSysAdmin;
            this.AuthPrincipalType = authPrincipalType;

            // Only the User type keeps userName, and DeviceName is cleared so a user principal
            // carries no device name.
            if (this.AuthPrincipalType == AuthPrincipalTypeEnum.User)
            {
                this.UserName = userName;
                this.DeviceName = null;

                this.Identity = new GenericIdentity(userName);
            }
            else if(this.AuthPrincipalType == AuthPrincipalTypeEnum.MAT)
            {
                this.UserName = null;
                this.DeviceName = deviceName;

                this.Identity = new GenericIdentity(deviceName);
            }
            else
            {
                // Application and Device set neither UserName nor DeviceName, so both stay null.
                // The identity name falls back from userName to deviceName to an empty string,
                // because GenericIdentity rejects null. For example, a null userName with
                // deviceName "D1" gives the identity name "D1".
                this.Identity = new GenericIdentity(userName ?? deviceName ?? String.Empty);
            }

            // DateTime.MinValue, which is also default(DateTime), marks a missing expiry and
            // becomes null.
            if(mandantAblaufDatum == DateTime.MinValue)
            {
                this.MandantAblaufDatum = null;
            }
            else
            {
                // ToLocalTime shifts a Utc or Unspecified value to server local time and returns a
                // Local value unchanged.
                this.MandantAblaufDatum = mandantAblaufDatum.ToLocalTime();
            }
        }

        /// <summary>
        /// Role checks are not supported: every call throws NotSupportedException.
        /// </summary>
        public bool IsInRole(string role)
        {
            throw new NotSupportedException();
        }
    }
}
