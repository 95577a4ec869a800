/*
 * Exposes the Mandant endpoints of MandantApiClient as a facade that validates arguments and
 * forwards each call to one wrapped API client. The constructors set up _Client the same way the
 * other clients here do: either from a dependency-injected HttpClient or from an explicit Uri plus
 * token. Several operations exist twice. The older form, marked Obsolete, takes plain tokens or
 * ids; the V2 form takes a request model and returns a response model. Copy is the only method
 * that builds a request body itself, from its parameters, before sending it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;

namespace IdentityManagement.Client
{
    public class IdmMandantClient
    {
        /// <summary>
        /// Assigned once in a constructor and readonly afterwards; every Mandant request of this
        /// instance goes through it.
        /// </summary>
        private readonly MandantApiClient _Client;

        #region Constructor
        /// <summary>
        /// ActivatorUtilities prefers this constructor under dependency injection.
        /// httpClient.BaseAddress must be set, because its ToString result becomes the API base URL
        /// and a null value would throw NullReferenceException.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public IdmMandantClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));

            // Called before BaseAddress is read, so any change this extension makes to httpClient
            // is in place when the base URL is taken.
            serviceProvider.CustomizeHttpClient<IdmMandantClient, IIdentityManagementHttpClientBuilder>(httpClient);

            _Client = new MandantApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        /// <summary>
        /// Takes the base URL from the Uri and sets the token and IsJwt flag directly on the API
        /// client; a blank token is rejected.
        /// </summary>
        [Obsolete("Use constructor with httpClient instead")]
        public IdmMandantClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null) throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            if (string.IsNullOrWhiteSpace(authenticationToken)) throw new ArgumentNullException(nameof(authenticationToken));

            _Client = new MandantApiClient(httpClient) { AuthenticationToken = authenticationToken, IsJwt = isJWT, BaseUrl = connectionIdentityManagementService.ToString() };
        }
        #endregion Constructor

        #region Get
        /// <summary>
        /// String overload of Get. The Guid overload below calls GetById on the API client, so the
        /// two overloads differ in the endpoint they hit, not only in the argument type.
        /// </summary>
        [Obsolete]
        public MandantModel Get(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken)) throw new ArgumentNullException(nameof(mandantToken));


            var mandant = _Client.Get(mandantToken);
            return mandant;
        }

        /// <summary>
        /// Only the request object is null-checked; its contents are sent as they are.
        /// </summary>
        public MandantGetResponseApiModel GetV2(MandantGetRequestApiModel requestApiModel)
        {
            if (requestApiModel == null) throw new ArgumentNullException(nameof(requestApiModel));

            return _Client.GetV2(requestApiModel);
        }

        [Obsolete]
        public MandantModel Get(Guid mandantId)
        {
            // An empty Guid is rejected with ArgumentNullException before any request is made.
            if (Guid.Empty == mandantId) throw new ArgumentNullException(nameof(mandantId));

            var mandant = _Client.GetById(mandantId);
            return mandant;
        }

        public MandantGetByIdResponseApiModel GetByIdV2(MandantGetByIdRequestApiModel requestApiModel)
        {
            if (requestApiModel == null) throw new ArgumentNullException(nameof(requestApiModel));

            return _Client.GetByIdV2(requestApiModel);
        }

        public MandantModel[] GetAll()
        {
            var mandanten = _Client.GetAll();
            // Copied into a new array, unlike GetAllKindMandanten below.
            return mandanten.ToArray();
        }


        /// <summary>
        /// Returns the API client's collection directly without copying it, so its concrete type is
        /// whatever the API client produces.
        /// </summary>
        public System.Collections.Generic.ICollection<MandantModel> GetAllKindMandanten()
        {
            var mandant = _Client.GetAllKindMandanten();
            return mandant;
        }
        #endregion Get

        public MandantModel Add(MandantModel mandantModul)
        {
            if (mandantModul == null) throw new ArgumentNullException(nameof(mandantModul));

            var mandant = _Client.Add(mandantModul);
            return mandant;
        }

        /// <summary>
        /// Die HauptdatensatzVersion kann nicht unverändert bleiben, müssen vom Client geändert werden, sonst WirdNichtGeändert-Fehler!
        /// </summary>
        [Obsolete]
        public MandantModel Edit(MandantModel mandantModul)
        {
            if (mandantModul == null) throw new ArgumentNullException(nameof(mandantModul));

            var mandant = _Client.Edit(mandantModul);
            return mandant;
        }

        /// <summary>
        /// Die HauptdatensatzVersion muss vom Client gesetzt werden!
        /// </summary>
        public MandantEditResponseApiModel EditV2(MandantEditRequestApiModel requestApiModel)
        {
            if (requestApiModel == null) throw new ArgumentNullException(nameof(requestApiModel));

            // The request model is forwarded unchanged, so the version field has to be set by the
            // caller before this call.
            return _Client.EditV2(requestApiModel);
        }

        /// <summary>
        /// Die HauptdatensatzVersion muss vom Client gesetzt werden!
        /// </summary>
        public Task<MandantEditResponseApiModel> EditV2Async(MandantEditRequestApiModel requestApiModel, CancellationToken cancellationToken)
        {
            // The null check runs synchronously because the method is not async: a null request
            // throws at the call, not inside the returned task. cancellationToken is passed
            // straight through to the API client.
            if (requestApiModel == null) throw new ArgumentNullException(nameof(requestApiModel));

            return _Client.EditV2Async(requestApiModel, cancellationToken);
        }

        public string[] Delete(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken)) throw new ArgumentNullException(nameof(mandantToken));

            // The response is a collection of strings, copied into an array before it is returned.
            var response = _Client.Delete(mandantToken);
            return response.ToArray();
        }

        public MandantDeleteResponseApiModel DeleteV2(MandantDeleteRequestApiModel requestApiModel)
        {
            if (requestApiModel == null) throw new ArgumentNullException(nameof(requestApiModel));

            return _Client.DeleteV2(requestApiModel);
        }

        public bool Enable(Guid mandantId)
        {
            if (Guid.Empty == mandantId) throw new ArgumentNullException(nameof(mandantId));

            // The API client's boolean is returned unchanged; Disable below does the same against
            // the Disable endpoint.
            var response = _Client.Enable(mandantId);
            return response;
        }

        public bool Disable(Guid mandantId)
        {
            if (Guid.Empty == mandantId) throw new ArgumentNullException(nameof(mandantId));

            var response = _Client.Disable(mandantId);
            return response;
        }

        public bool ExistsMandantName(string mandantName)
        {
            if (string.IsNullOrWhiteSpace(mandantName)) throw new ArgumentNullException(nameof(mandantName));

            return _Client.ExistsMandantName(mandantName);
        }

        public string GenerateMandantToken(string mandantName)
        {
            // mandantName is forwarded without a null or blank check, unlike ExistsMandantName
            // above.
            string mandantToken = _Client.GenerateMandantToken(mandantName);
            return mandantToken;
        }

        /// <summary>
        /// Six string parameters are required and each is checked for null or whitespace: the
        /// source token, new token, name, short name, display pattern and token offset. comment and
        /// notiz may be null, and the nullable values may be empty; they go into the body as given.
        /// </summary>
        public void Copy(string mandantToken, string newMandantToken,
                                    string tokenOffset, String mandantName, String mandantKurzname, bool isActive,
                                    string personDisplayPattern,
                                    int? maxAnzahlPersonen, DateTime? ablaufDatum,
                                     string comment, bool isTestmandant, int? vertriebsstatus, string notiz, Guid? refIdParent)
        {
            if (string.IsNullOrWhiteSpace(mandantToken)) throw new ArgumentNullException(nameof(mandantToken));
            if (string.IsNullOrWhiteSpace(newMandantToken)) throw new ArgumentNullException(nameof(newMandantToken));
            if (string.IsNullOrWhiteSpace(mandantName)) throw new ArgumentNullException(nameof(mandantName));
            if (string.IsNullOrWhiteSpace(mandantKurzname)) throw new ArgumentNullException(nameof(mandantKurzname));
            if (string.IsNullOrWhiteSpace(personDisplayPattern)) throw new ArgumentNullException(nameof(personDisplayPattern));
            if (string.IsNullOrWhiteSpace(tokenOffset)) throw new ArgumentNullException(nameof(tokenOffset));

            // Each parameter is copied onto the like-named property of IdmRequestCopyMandant;
            // nothing is transformed or defaulted on the way.
            var body = new IdmRequestCopyMandant
            {
                IsActive = isActive,
                MandantKurzname = mandantKurzname,
                MandantName = mandantName,
                MandantToken = mandantToken,
                TokenOffset = tokenOffset,
                NewMandantToken = newMandantToken,
                PersonDisplayPattern = personDisplayPattern,
                AblaufDatum = ablaufDatum,
                Comment = comment,
                IsTestmandant = isTestmandant,
                MaxAnzahlPersonen = maxAnzahlPersonen,
                Notiz = notiz,
                Vertriebsstatus = vertriebsstatus,
                RefIdParent = refIdParent
            };

            _Client.Copy(body);
        }
    }
}
