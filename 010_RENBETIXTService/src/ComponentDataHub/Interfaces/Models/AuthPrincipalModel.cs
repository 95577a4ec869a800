/*
 * Holds an authentication token, whether that token is a JWT, a tenant token and an optional user
 * identity, and exposes them as an IPrincipal. All values are set once in the constructor and
 * cannot be changed afterwards.
 */
using System;
using System.Security.Principal;

namespace RENBETIX.TService.ComponentDataHub.Interfaces.Models
{
    public class AuthPrincipalModel : IPrincipal
    {
        /// <summary>
        /// A blank authToken throws. mandantToken is stored as given, even when null or blank.
        /// </summary>
        public AuthPrincipalModel(string authToken, bool isJwt, string userName, string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }
            this.IsJWT = isJwt;
            this.AuthToken = authToken;

            this.MandantToken = mandantToken;

            // When userName is null, Identity stays null. Callers reading Identity.Name must
            // handle that case.
            if (userName != null)
            {
                this.Identity = new GenericIdentity(userName);
            }
        }

        public bool IsJWT
        {
            get;
            private set;
        }

        public string AuthToken
        {
            get;
            private set;
        }

        public string MandantToken
        {
            get;
            private set;
        }

        public IIdentity Identity
        {
            get;
            private set;
        }

        public bool IsInRole(string role)
        {
            return true;
        }
    }
}
