/*
 * Reads security-role data for the current Mandant and rebuilds the standard user roles, both
 * through SecurityroleApiClient. The constructor configures that client once with the service URL,
 * token and JWT flag. GetAllUserroleSecurityrolesForCurrentMandant takes no value to validate, and
 * ReBuildStandardUserRolesForMandant does not check its id, so both call the API client directly.
 */
using IdentityManagement.Service.NSwag;
using System;
using System.Linq;
using System.Net.Http;

namespace IdentityManagement.Client
{
    public class SecurityRoleClient
    {
        private readonly SecurityroleApiClient _Client;

        public SecurityRoleClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null)
            {
                throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            }
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            _Client = new SecurityroleApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        public UserroleSecurityroleModel[] GetAllUserroleSecurityrolesForCurrentMandant()
        {
            var retValue = this._Client.GetAllUserroleSecurityrolesForCurrentMandant();

            // Copies the returned collection into an array; a null result would make ToArray throw
            // ArgumentNullException.
            return retValue.ToArray();
        }

        public void ReBuildStandardUserRolesForMandant(Guid mandandId)
        {
            // mandandId is forwarded without a Guid.Empty check.
            this._Client.ReBuildStandardUserRolesForMandant(mandandId);
        }
    }
}
