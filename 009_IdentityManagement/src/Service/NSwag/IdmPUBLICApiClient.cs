// Client of the identity-management service's public API (the generated IdmPUBLICApiClient the
// tree lacks). Every operation is POST {BaseUrl}api/IdmPUBLIC/<Operation> with the request as
// JSON body and the result as JSON; the token goes in header "Jwt" (IsJwt) or "AuthToken".
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IdentityManagement.Service.NSwag
{
    /// <summary>A call answered with a status code other than 2xx.</summary>
    public class ApiException : Exception
    {
        /// <summary>
        /// HTTP status of the failed response as an integer, e.g. 404; the same number is also
        /// written into Message.
        /// </summary>
        public int StatusCode { get; }

        /// <summary>
        /// Raw body text of the failed response, empty when the response carried no content.
        /// </summary>
        public string Response { get; }

        /// <summary>
        /// Message becomes the given text followed by status and body, e.g. a 500 with body x gives
        /// text + "\n\nStatus: 500\nResponse: \nx".
        /// </summary>
        public ApiException(string message, int statusCode, string response)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + response)
        {
            StatusCode = statusCode;
            Response = response;
        }
    }

    public partial class IdmPUBLICApiClient
    {
        /// <summary>
        /// Supplied by the caller and never disposed here; only each call's request message and
        /// response are disposed.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// While BaseUrl stays empty, PostAsync builds a relative URI such as
        /// "api/IdmPUBLIC/GetMandant", which HttpClient resolves against its own BaseAddress.
        /// </summary>
        private string _baseUrl = "";

        public IdmPUBLICApiClient(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public string BaseUrl
        {
            get { return _baseUrl; }
            // Normalises to a trailing slash so the operation path can be appended directly: "svc"
            // and "svc/" both become "svc/", and null stays null.
            set { _baseUrl = value == null || value.EndsWith("/") ? value : value + "/"; }
        }

        /// <summary>
        /// Sent only when it is not null, empty or whitespace; otherwise the request goes out
        /// without any token header.
        /// </summary>
        public string AuthenticationToken { get; set; }

        /// <summary>
        /// Read at send time, so changing it switches the header name for every later call on this
        /// instance.
        /// </summary>
        public bool IsJwt { get; set; }

        /// <summary>
        /// Blocking wrapper used by the synchronous operations: PostAsync runs on the thread pool
        /// while the caller waits, and GetResult rethrows an ApiException as is rather than wrapped
        /// in an AggregateException.
        /// </summary>
        private T Post<T>(string operation, object request)
        {
            return Task.Run(() => PostAsync<T>(operation, request)).GetAwaiter().GetResult();
        }

        private async Task<T> PostAsync<T>(string operation, object request)
        {
            // BaseUrl plus path plus operation name, e.g. "svc/" + "api/IdmPUBLIC/" + "GetUser"
            // gives "svc/api/IdmPUBLIC/GetUser"; a null BaseUrl counts as empty in the
            // concatenation.
            using (var message = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "api/IdmPUBLIC/" + operation))
            {
                // A null request still sends an empty body typed as JSON; a string request goes
                // out as a JSON string literal, so abc is sent with quotes, and a List<string> as
                // a JSON array.
                message.Content = new StringContent(request == null ? "" : JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                if (!string.IsNullOrWhiteSpace(AuthenticationToken))
                {
                    // TryAddWithoutValidation adds the token as given without parsing it as a
                    // header value, and its bool result is not checked.
                    message.Headers.TryAddWithoutValidation(IsJwt ? "Jwt" : "AuthToken", AuthenticationToken);
                }

                // ConfigureAwait(false) lets the continuations run without the caller's context;
                // the response is disposed once its text has been read.
                using (var response = await _httpClient.SendAsync(message).ConfigureAwait(false))
                {
                    // The body is read before the status check so that a failed call can hand it
                    // to ApiException.
                    var text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // Any status outside 200–299 ends the call here, so no operation returns a
                        // result for a failed response.
                        throw new ApiException("The HTTP status code of the response was not expected (" + (int)response.StatusCode + ").", (int)response.StatusCode, text);
                    }

                    // An empty or whitespace body yields default(T): null for model and collection
                    // results, false for bool, null for bool?; any other text is deserialised with
                    // JsonConvert.
                    return string.IsNullOrWhiteSpace(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
                }
            }
        }

        /// <summary>
        /// Every operation below is a one-line call of Post or PostAsync with its operation name;
        /// the Async variants return PostAsync's task directly, the others block until the response
        /// is in.
        /// </summary>
        public IdmDeviceIdentityModel GetDeviceIdentity(IdmRequestGetDeviceIdentity request) => Post<IdmDeviceIdentityModel>("GetDeviceIdentity", request);
        public Task<IdmDeviceIdentityModel> GetDeviceIdentityAsync(IdmRequestGetDeviceIdentity request) => PostAsync<IdmDeviceIdentityModel>("GetDeviceIdentity", request);
        public IdmDeviceIdentityModel GetActualDeviceIdentityForDeviceToken(IdmRequestGetActualDeviceIdentityForDeviceToken request) => Post<IdmDeviceIdentityModel>("GetActualDeviceIdentityForDeviceToken", request);
        public IdmDeviceIdentityModel AddDeviceIdentity(IdmRequestAddDeviceIdentity request) => Post<IdmDeviceIdentityModel>("AddDeviceIdentity", request);
        public IdmDeviceIdentityModelV2 AddDeviceIdentityV2(IdmRequestAddDeviceIdentityV2 request) => Post<IdmDeviceIdentityModelV2>("AddDeviceIdentityV2", request);
        public IdmDeviceIdentityModelV2 AddMAT(IdmRequestAddMAT request) => Post<IdmDeviceIdentityModelV2>("AddMAT", request);
        public IdmDeviceIdentityModelV2 EditDeviceIdentityV2(IdmRequestEditDeviceIdentityV2 request) => Post<IdmDeviceIdentityModelV2>("EditDeviceIdentityV2", request);
        public IdmDeviceIdentityModelV2 EditMAT(IdmRequestEditMAT request) => Post<IdmDeviceIdentityModelV2>("EditMAT", request);
        /// <summary>
        /// Void operations post through Post&lt;object&gt; and drop whatever body comes back, yet
        /// still throw ApiException on a non-2xx answer.
        /// </summary>
        public void DeleteDeviceIdentityV2(IdmRequestDeleteDeviceIdentityV2 request) => Post<object>("DeleteDeviceIdentityV2", request);
        public void DeleteMAT(IdmRequestDeleteMAT request) => Post<object>("DeleteMAT", request);
        public void UpdateDeviceIdentityStateV2(IdmRequestUpdateDeviceIdentityStateV2 request) => Post<object>("UpdateDeviceIdentityStateV2", request);
        /// <summary>
        /// The string argument is the whole body, sent as a JSON string literal rather than inside
        /// an object.
        /// </summary>
        public ICollection<IdmUserIdentityModel> GetAllUserIdentitiesForMandant(string request) => Post<ICollection<IdmUserIdentityModel>>("GetAllUserIdentitiesForMandant", request);
        public Task<IdmUserModel> GetUserAsync(IdmRequestGetUserIdentity request) => PostAsync<IdmUserModel>("GetUser", request);
        public Task<IdmUserModel> GetUserByTokenAsync(IdmRequestGetUserByToken request) => PostAsync<IdmUserModel>("GetUserByToken", request);
        public Task<IdmUserPersonModel> GetUserWithPersonByTokenAsync(IdmRequestGetUserByToken request) => PostAsync<IdmUserPersonModel>("GetUserWithPersonByToken", request);
        public Task<ICollection<IdmUserPersonModel>> GetUsersWithPersonByTokensAsync(IdmRequestGetUsersWithPersonByTokens request) => PostAsync<ICollection<IdmUserPersonModel>>("GetUsersWithPersonByTokens", request);
        public Task<ICollection<IdmUserPersonModel>> GetUsersWithPersonBySecurityRolesAsync(IdmRequestGetUsersWithPersonBySecurityRoles request) => PostAsync<ICollection<IdmUserPersonModel>>("GetUsersWithPersonBySecurityRoles", request);
        public ICollection<IdmUserPersonModel> GetUsersWithPersonBySecurityRoles(IdmRequestGetUsersWithPersonBySecurityRoles request) => Post<ICollection<IdmUserPersonModel>>("GetUsersWithPersonBySecurityRoles", request);
        public IdmUserIdentityModel GetUserIdentity(IdmRequestGetUserIdentity request) => Post<IdmUserIdentityModel>("GetUserIdentity", request);
        public IdmUserIdentityModel GetUserIdentityV2(IdmRequestGetUserIdentity request) => Post<IdmUserIdentityModel>("GetUserIdentityV2", request);
        public IdmUserIdentityModel GetUserIdentityByToken(string request) => Post<IdmUserIdentityModel>("GetUserIdentityByToken", request);
        public Task<IdmUserIdentityModel> GetUserIdentityAsync(IdmRequestGetUserIdentity request) => PostAsync<IdmUserIdentityModel>("GetUserIdentity", request);
        public IdmUserIdentityModel GetUserIdentityWithNotActive(IdmRequestGetUserIdentity request) => Post<IdmUserIdentityModel>("GetUserIdentityWithNotActive", request);
        public IdmUserIdentityModel AddUserIdentity(IdmRequestAddUserIdentity request) => Post<IdmUserIdentityModel>("AddUserIdentity", request);
        public void UpdateOAuthClaims(IdmRequestUpdateOAuthClaims request) => Post<object>("UpdateOAuthClaims", request);
        public void UpdateUserIdentityState(IdmRequestUpdateUserIdentityState request) => Post<object>("UpdateUserIdentityState", request);
        /// <summary>
        /// Returns PostAsync's Task&lt;object&gt; as a plain Task, so the deserialised result is
        /// discarded when awaited.
        /// </summary>
        public Task UpdateUserIdentityStateAsync(IdmRequestUpdateUserIdentityState request) => PostAsync<object>("UpdateUserIdentityState", request);
        public void UpdateIdentity(IdmRequestUpdateIdentity request) => Post<object>("UpdateIdentity", request);
        /// <summary>
        /// With an empty response body this returns false, since default(bool) is false.
        /// </summary>
        public bool IsMandantTokenValid(IdmRequestIsMandantTokenValid request) => Post<bool>("IsMandantTokenValid", request);
        public string GetMandantName(IdmRequestGetMandantName request) => Post<string>("GetMandantName", request);
        public string GetMandantKurzname(IdmRequestGetMandantKurzname request) => Post<string>("GetMandantKurzname", request);
        public IdmServiceModel GetService(IdmRequestGetServiceModel request) => Post<IdmServiceModel>("GetService", request);
        public Task<ICollection<IdmServiceModel>> GetServicesAsync(IdmRequestGetServices request) => PostAsync<ICollection<IdmServiceModel>>("GetServices", request);
        public Task<IdmServiceModel> GetServiceAsync(IdmRequestGetServiceModel request) => PostAsync<IdmServiceModel>("GetService", request);
        public IdmServiceModel GetServiceForMandant(IdmRequestGetServiceForMandant request) => Post<IdmServiceModel>("GetServiceForMandant", request);
        public IdmServiceModel GetServiceForMandantV2(IdmRequestGetServiceForMandant request) => Post<IdmServiceModel>("GetServiceForMandantV2", request);
        /// <summary>
        /// Takes no argument and posts null, so the body is empty and only the token header, if
        /// set, goes with the request.
        /// </summary>
        public ICollection<IdmServiceModel> GetServicesForMandant() => Post<ICollection<IdmServiceModel>>("GetServicesForMandant", null);
        public Task<ICollection<IdmServiceModel>> GetServicesForMandantAsync() => PostAsync<ICollection<IdmServiceModel>>("GetServicesForMandant", null);
        public IdmServiceModel GetServiceByCategoryForMandant(IdmRequestGetServiceByCategoryForMandant request) => Post<IdmServiceModel>("GetServiceByCategoryForMandant", request);
        public IdmServiceModel GetServiceByCategoryForMandantV2(IdmRequestGetServiceByCategoryForMandant request) => Post<IdmServiceModel>("GetServiceByCategoryForMandantV2", request);
        public ICollection<IdmServiceModel> GetServicesByCategory(IdmRequestGetServiceByCategory request) => Post<ICollection<IdmServiceModel>>("GetServicesByCategory", request);
        public ICollection<IdmServiceModel> GetServicesByCategoryForMandant(IdmRequestGetServiceByCategoryForMandant request) => Post<ICollection<IdmServiceModel>>("GetServicesByCategoryForMandant", request);
        public ICollection<IdmServiceModel> GetServicesByCategoryForMandantV2(IdmRequestGetServiceByCategoryForMandant request) => Post<ICollection<IdmServiceModel>>("GetServicesByCategoryForMandantV2", request);
        public Task<ICollection<IdmServiceModel>> GetServicesByCategoryForMandantAsync(IdmRequestGetServiceByCategoryForMandant request) => PostAsync<ICollection<IdmServiceModel>>("GetServicesByCategoryForMandant", request);
        public ICollection<IdmPersonIdentityModel> GetActualPersonIdentitiesByUser(IdmRequestGetActualPersonIdentitiesByUser request) => Post<ICollection<IdmPersonIdentityModel>>("GetActualPersonIdentitiesByUser", request);
        public ICollection<IdmPersonIdentityModel> GetActualPersonIdentitiesByDevice(IdmRequestGetActualPersonIdentitiesByDevice request) => Post<ICollection<IdmPersonIdentityModel>>("GetActualPersonIdentitiesByDevice", request);
        public ICollection<IdmPersonIdentityModel> GetActualPersonIdentitiesByMAT(IdmRequestGetActualPersonIdentitiesByMAT request) => Post<ICollection<IdmPersonIdentityModel>>("GetActualPersonIdentitiesByMAT", request);
        public IdmPersonIdentityModel GetActualPersonIdentityForIdentmediumUser(IdmRequestGetActualPersonIdentityForIdentmediumUser request) => Post<IdmPersonIdentityModel>("GetActualPersonIdentityForIdentmediumUser", request);
        public string GetActualPersonTokenForIdentmediumPin(IdmRequestGetActualPersonTokenForIdentmediumPin request) => Post<string>("GetActualPersonTokenForIdentmediumPin", request);
        public string GetPersonTokenForIdentmediumTransponder(IdmRequestGetPersonTokenForIdentmediumTransponder request) => Post<string>("GetPersonTokenForIdentmediumTransponder", request);
        public IdmPersonModel GetPersonByToken(IdmRequestGetPersonByToken request) => Post<IdmPersonModel>("GetPersonByToken", request);
        public IdmPersonPersonengruppenModel GetPersonWithGruppenByToken(IdmRequestGetPersonByToken request) => Post<IdmPersonPersonengruppenModel>("GetPersonWithGruppenByToken", request);
        public ICollection<IdmPersonengruppeModel> GetPersonengruppenForPersonToken(IdmRequestGetPersonengruppenForPersonToken request) => Post<ICollection<IdmPersonengruppeModel>>("GetPersonengruppenForPersonToken", request);
        public ICollection<IdmPersonModel> GetActualPersonByUser(IdmRequestGetActualPersonByUser request) => Post<ICollection<IdmPersonModel>>("GetActualPersonByUser", request);
        public ICollection<IdmPersonModel> GetAllPersonenForMandant(IdmRequestGetAllPersonenForMandant request) => Post<ICollection<IdmPersonModel>>("GetAllPersonenForMandant", request);
        public ICollection<IdmPersonPersonengruppenModel> GetAllPersonenWithGruppenForMandant(string request) => Post<ICollection<IdmPersonPersonengruppenModel>>("GetAllPersonenWithGruppenForMandant", request);
        public ICollection<IdmDeviceIdentityModel> GetAllActualDeviceIdentitiesForMandant(IdmRequestGetAllActualDeviceIdentitiesForMandant request) => Post<ICollection<IdmDeviceIdentityModel>>("GetAllActualDeviceIdentitiesForMandant", request);
        public ICollection<IdmPersonIdentityModel> GetAllPersonIdentitiesForMandant(IdmRequestGetAllPersonIdentitiesForMandant request) => Post<ICollection<IdmPersonIdentityModel>>("GetAllPersonIdentitiesForMandant", request);
        public ICollection<IdmPersonIdentityModel> GetAllActualPersonIdentitiesForMandant(IdmRequestGetAllActualPersonIdentitiesForMandant request) => Post<ICollection<IdmPersonIdentityModel>>("GetAllActualPersonIdentitiesForMandant", request);
        public void ReBuildStandardUserRolesForMandant(IdmRequestReBuildStandardUserRolesForMandant request) => Post<object>("ReBuildStandardUserRolesForMandant", request);
        public IdmPersonIdentityModel GetActualPersonIdentityForPersonToken(IdmRequestGetActualPersonIdentityForPersonToken request) => Post<IdmPersonIdentityModel>("GetActualPersonIdentityForPersonToken", request);
        public ICollection<IdmMandantModel> GetAllMandanten() => Post<ICollection<IdmMandantModel>>("GetAllMandanten", null);
        public IdmMandantModel GetMandant(IdmRequestGetMandant request) => Post<IdmMandantModel>("GetMandant", request);
        public ICollection<IdmMandantModel> GetMandanten(IdmRequestGetMandanten request) => Post<ICollection<IdmMandantModel>>("GetMandanten", request);
        public ICollection<IdmPersonengruppeModel> GetAllPersonengruppenByUser(IdmRequestGetAllPersonengruppenByUser request) => Post<ICollection<IdmPersonengruppeModel>>("GetAllPersonengruppenByUser", request);
        public ICollection<IdmHolidayModel> GenerateAllHoliday(IdmRequestGenerateAllHoliday request) => Post<ICollection<IdmHolidayModel>>("GenerateAllHoliday", request);
        public IdmEinladungModel GetEinladungByToken(IdmRequestGetEinladungByToken request) => Post<IdmEinladungModel>("GetEinladungByToken", request);
        public IdmDeviceIdentityModelV2 GetDeviceIdentityByTokenV2(IdmRequestGetDeviceIdentityByTokenV2 request) => Post<IdmDeviceIdentityModelV2>("GetDeviceIdentityByTokenV2", request);
        public IdmDeviceIdentityModelV2 GetMATByToken(IdmRequestGetMATByToken request) => Post<IdmDeviceIdentityModelV2>("GetMATByToken", request);
        public IdmDeviceIdentityModelV2 GetDeviceIdentityV2(IdmRequestGetDeviceIdentityV2 request) => Post<IdmDeviceIdentityModelV2>("GetDeviceIdentityV2", request);
        /// <summary>
        /// Uses the same request type as GetDeviceIdentityV2 and differs from it only in the
        /// operation name posted.
        /// </summary>
        public IdmDeviceIdentityModelV2 GetDeviceIdentityV3(IdmRequestGetDeviceIdentityV2 request) => Post<IdmDeviceIdentityModelV2>("GetDeviceIdentityV3", request);
        public bool IsEinladungValid(IdmRequestIsEinladungValid request) => Post<bool>("IsEinladungValid", request);
        public ICollection<IdmEinladungModel> GetUserIdentitiesForNotAssignedLogins(IdmRequestGetUserIdentitiesForNotAssignedLogins request) => Post<ICollection<IdmEinladungModel>>("GetUserIdentitiesForNotAssignedLogins", request);
        public void SetEinladungAngenommen(IdmRequestSetEinladungAngenommen request) => Post<object>("SetEinladungAngenommen", request);
        public bool IsServiceAssignedToMandant(IdmRequestIsServiceAssignedToMandant request) => Post<bool>("IsServiceAssignedToMandant", request);
        public IdmVariableModel GetVariable(IdmRequestGetVariableValue request) => Post<IdmVariableModel>("GetVariable", request);
        public IDictionary<string, string> GetVariables(IdmRequestGetVariableValues request) => Post<IDictionary<string, string>>("GetVariables", request);
        /// <summary>
        /// A bool? result: null both when the body is empty and when the service answers with JSON
        /// null.
        /// </summary>
        public bool? UpdateUserIdentityAfterInvitationv2(IdmRequestEditUserIdentity request) => Post<bool?>("UpdateUserIdentityAfterInvitationv2", request);
        public IdmMATModel GetOrAddMATByExternalToken(IdmRequestGetOrAddMATByExternalToken request) => Post<IdmMATModel>("GetOrAddMATByExternalToken", request);
        public bool DisableMandant(string request) => Post<bool>("DisableMandant", request);
        public bool IsMandantActive(string request) => Post<bool>("IsMandantActive", request);
        /// <summary>
        /// The list is sent as a JSON array; the answer is read as a dictionary from each key to a
        /// collection of strings.
        /// </summary>
        public IDictionary<string, ICollection<string>> GetTranspondersForPersons(List<string> request) => Post<IDictionary<string, ICollection<string>>>("GetTranspondersForPersons", request);
        public IDictionary<string, ICollection<string>> GetUserTokensForPersons(List<string> request) => Post<IDictionary<string, ICollection<string>>>("GetUserTokensForPersons", request);
        public void AddScriptMATForMandant(string request) => Post<object>("AddScriptMATForMandant", request);
        public void AddScriptMATSystemForMandant(string request) => Post<object>("AddScriptMATSystemForMandant", request);
        public ICollection<IdmMandantModel> GetAllVorlageMandanten() => Post<ICollection<IdmMandantModel>>("GetAllVorlageMandanten", null);
        public ICollection<IdmPersonengruppeModel> GetAllPersonengruppenForMandant(string request) => Post<ICollection<IdmPersonengruppeModel>>("GetAllPersonengruppenForMandant", request);
        public IdmPersonengruppenSecurityRoleZuordnungModel GetPersonengruppenSecurityRoleZuordnungByUser(IdmRequestGetAllPersonengruppenByUser request) => Post<IdmPersonengruppenSecurityRoleZuordnungModel>("GetPersonengruppenSecurityRoleZuordnungByUser", request);
        public string AddExternalTokenForMAT(IdmRequestAddExternalTokenForMAT request) => Post<string>("AddExternalTokenForMAT", request);
        public void DeleteExternalTokenForMAT(IdmRequestDeleteExternalTokenForMAT request) => Post<object>("DeleteExternalTokenForMAT", request);
        public IdmPersonengruppeMATModel AddPersonengruppeMAT(IdmRequestAddPersonengruppeMAT request) => Post<IdmPersonengruppeMATModel>("AddPersonengruppeMAT", request);
        public void DeletePersonengruppeMAT(IdmRequestDeletePersonengruppeMAT request) => Post<object>("DeletePersonengruppeMAT", request);
        /// <summary>
        /// Like GetAllMandanten and GetAllVorlageMandanten, it sends no request object, so the body
        /// is empty.
        /// </summary>
        public ICollection<IdmPersonengruppeMATModel> GetAllPersonengruppeMAT() => Post<ICollection<IdmPersonengruppeMATModel>>("GetAllPersonengruppeMAT", null);
    }
}
