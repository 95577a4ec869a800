/*
 * Wraps the identity-medium endpoints of IdentMediumApiClient in a synchronous facade that checks
 * arguments before each call. Either constructor builds the single IdentMediumApiClient held in
 * _Client. The newer one takes its base URL from the HttpClient; the Obsolete one takes it from an
 * explicit Uri and also sets a token and the IsJwt flag. Each public method validates its input,
 * makes one call on _Client and, where the service returns a collection, copies it into an array
 * with ToArray. The class holds no other state, so once it is constructed its methods can be
 * called in any order.
 */
using System;
using System.Linq;
using System.Net.Http;
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;

namespace IdentityManagement.Client
{
    public class IdentMediumClient
    {
        /// <summary>
        /// Assigned once in a constructor and readonly afterwards; every request of this instance
        /// goes through it.
        /// </summary>
        private readonly IdentMediumApiClient _Client;

        #region Constructor
        /// <summary>
        /// ActivatorUtilities picks this constructor when the class is created through dependency
        /// injection. The HttpClient must have BaseAddress set, because its ToString result becomes
        /// the API base URL and a null BaseAddress would throw NullReferenceException here.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public IdentMediumClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));

            // Runs before the API client is created, so whatever this extension does to httpClient
            // is already applied when BaseAddress is read below.
            serviceProvider.CustomizeHttpClient<IdentMediumClient, IIdentityManagementHttpClientBuilder>(httpClient);

            _Client = new IdentMediumApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        /// <summary>
        /// Skips the service provider: the base URL comes from connectionIdentityManagementService,
        /// and the token and IsJwt flag are set directly on the API client. A null, empty or
        /// whitespace token is rejected.
        /// </summary>
        [Obsolete("Use Constructor with HttpClient instead")]
        public IdentMediumClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null) throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            if (string.IsNullOrWhiteSpace(authenticationToken)) throw new ArgumentNullException(nameof(authenticationToken));

            _Client = new IdentMediumApiClient(httpClient) { AuthenticationToken = authenticationToken, IsJwt = isJWT, BaseUrl = connectionIdentityManagementService.ToString() };
        }
        #endregion Constructor

        public IdentMediumModel[] GetAllForPerson(Guid personId)
        {
            // An empty Guid counts as a missing argument and is reported with
            // ArgumentNullException rather than ArgumentException.
            if (Guid.Empty == personId) throw new ArgumentNullException(nameof(personId));

            var result = _Client.GetAllForPerson(personId);
            // ToArray copies the returned collection into a new array before it is handed to the
            // caller.
            return result.ToArray();
        }

        /// <summary>
        /// Liefert alle Transponderdaten der Person.
        /// </summary>
        /// <param name="personToken">Login-Name der Person (ggf. ohne Mandantenzusatz).</param>
        public IdentMediumModel[] GetTransponderForPersonByPersonToken(string personToken)
        {
            if (string.IsNullOrWhiteSpace(personToken)) throw new ArgumentNullException(nameof(personToken));

            var result = _Client.GetTransponderForPersonByPersonToken(personToken);
            return result.ToArray();
        }

        public IdentMediumModel Add(IdentMediumModel identMediumModel)
        {
            if (identMediumModel == null) throw new ArgumentNullException(nameof(identMediumModel));

            var result = _Client.Add(identMediumModel);
            return result;
        }
        public void Assign(Guid personId, Guid[] ids, EnumIdentMediumType identMediumType)
        {
            if (personId == Guid.Empty) throw new ArgumentNullException(nameof(personId));
            if (ids == null) throw new ArgumentNullException(nameof(ids));

            // The enum is sent as its name through ToString; a value with no named member would go
            // out as its number instead. ids is only checked for null, so an empty array is still
            // sent.
            _Client.Assign(personId, ids, identMediumType.ToString());
        }

        public void Remove(Guid[] ids)
        {
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            _Client.Remove(ids);
        }

        public string[] GetAllEnumIdentMediumType()
        {
            string[] result = _Client.GetAllEnumIdentMediumType().ToArray();
            return result;
        }

        /// <summary>
        /// Picks one of two endpoints: ExistsIdentMediumDataExcludeId when excludedId is set,
        /// otherwise ExistsIdentMediumData. identMediumType is not checked and is forwarded as
        /// given.
        /// </summary>
        [Obsolete("Use " + nameof(ExistsIdentMediumDataV2))]
        public bool ExistsIdentMediumData(string identMediumData, string identMediumType, Guid? excludedId = null)
        {
            if (string.IsNullOrWhiteSpace(identMediumData)) throw new ArgumentNullException(nameof(identMediumData));

            if (excludedId.HasValue)
            {
                // HasValue is already true here, so GetValueOrDefault returns the actual Guid.
                var excludedIdValue = excludedId.GetValueOrDefault();
                return _Client.ExistsIdentMediumDataExcludeId(identMediumData, identMediumType, excludedIdValue);
            }

            return _Client.ExistsIdentMediumData(identMediumData, identMediumType);
        }

        /// <summary>
        /// Sends all three values in one IdmRequestExistsIdentMediumData body. A null excludedId
        /// stays null in ExcludedId; it does not switch to a different endpoint.
        /// </summary>
        public bool ExistsIdentMediumDataV2(string identMediumData, string identMediumType, Guid? excludedId = null)
        {
            if (string.IsNullOrWhiteSpace(identMediumData)) throw new ArgumentNullException(nameof(identMediumData));

            var idmRequestExistsIdentMediumData = new IdmRequestExistsIdentMediumData
            {
                IdentMediumData = identMediumData,
                IdentMediumType = identMediumType,
                ExcludedId = excludedId
            };

            return _Client.ExistsIdentMediumDataV2(idmRequestExistsIdentMediumData);
        }

        /// <summary>
        /// Liefert die Ausweiskarten mit Userroles, die der Mandant zugeordnet haben darf sprich Identmedium mit Personen ohne Kind-Mandanten
        /// </summary>
        public IdentMediumModel[] GetAllAssignedUsersForCurrentMandant()
        {
            // Takes no arguments, and this class passes nothing that names the Mandant; the result
            // is copied into an array.
            return _Client.GetAllAssignedUsersForCurrentMandant().ToArray();
        }

        /// <summary>
        /// Liefert die Idents mit Personen, derden zugehörige Mandant im current Mandanten Subset ist.
        /// </summary>
        public IdentMediumModel[] GetAllAssignedTranspondersForCurrentMandant()
        {
            return _Client.GetAllAssignedTranspondersForCurrentMandant().ToArray();
        }
        /// <summary>
        /// Erstellen eine Identmedienlöschantrag.
        /// </summary>
        public void RemoveTransponder(string transponderCodierung)
        {
            if (string.IsNullOrWhiteSpace(transponderCodierung)) throw new ArgumentNullException(nameof(transponderCodierung));
            _Client.RemoveTransponder(transponderCodierung);
        }
        /// <summary>
        /// Liefert das Identmedium anhand von Ident-ID.
        /// </summary>
        public IdentMediumModel GetById(Guid identmediumId)
        {
            if (Guid.Empty == identmediumId) throw new ArgumentNullException(nameof(identmediumId));

            return _Client.GetById(identmediumId);
        }

        /// <summary>
        /// Returns the model the API client hands back, not the instance passed in.
        /// </summary>
        public IdentMediumModel Edit(IdentMediumModel identMediumModel)
        {
            if (identMediumModel == null) throw new ArgumentNullException(nameof(identMediumModel));

            return _Client.Edit(identMediumModel);
        }
    }
}
