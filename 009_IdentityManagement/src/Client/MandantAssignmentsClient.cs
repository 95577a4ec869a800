/*
 * Reads Mandant assignments through MandantAssignmentsApiClient, either without naming a Mandant
 * or for a given mandantToken. The client is built only from an explicit Uri, token and JWT flag.
 * Neither method checks its arguments, and the includeEingeschraenktZuordenbareUserroles flag is
 * passed through unchanged.
 */
using System;
using System.Net.Http;
using IdentityManagement.Service.NSwag;

namespace IdentityManagement.Client
{
    public class MandantAssignmentsClient
    {
        private readonly MandantAssignmentsApiClient _Client;

        public MandantAssignmentsClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (string.IsNullOrWhiteSpace(authenticationToken)) throw new ArgumentNullException(nameof(authenticationToken));
            if (connectionIdentityManagementService == null) throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            _Client = new MandantAssignmentsApiClient(httpClient) { AuthenticationToken = authenticationToken, IsJwt = isJWT, BaseUrl = connectionIdentityManagementService.ToString() };
        }

        public MandantAssignmentsModel GetAssignments(bool includeEingeschraenktZuordenbareUserroles)
        {
            return _Client.GetAssignments(includeEingeschraenktZuordenbareUserroles);
        }
        /// <summary>
        /// Nur in elektronischer_schliessplan_IdentManager, geht über Inputparam
        /// </summary>
        public MandantAssignmentsModel GetAssignmentsForMandant(string mandantToken, bool includeEingeschraenktZuordenbareUserroles)
        {
            // mandantToken is forwarded without a null or blank check.
            return _Client.GetAssignmentsForMandant(mandantToken, includeEingeschraenktZuordenbareUserroles);
        }
    }
}
