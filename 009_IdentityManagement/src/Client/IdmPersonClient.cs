/*
 * Wraps the person endpoints of PersonApiClient: creating, editing, looking up and deleting
 * persons, setting state flags, and setting or clearing a picture. Construction mirrors the other
 * clients. Either the dependency-injected HttpClient supplies the base URL, or an explicit Uri and
 * token are given. Each public method checks its inputs where it checks any, makes one call on
 * _Client and returns the result. GetAll, GetAllPersonExtendend and Delete copy their collections
 * into arrays. Lookups go by Guid, person token, external token or first and last name.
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
    public class IdmPersonClient
    {
        /// <summary>
        /// Assigned once in a constructor and readonly afterwards; all person requests of this
        /// instance use it.
        /// </summary>
        private readonly PersonApiClient _Client;

        #region Constructor
        /// <summary>
        /// Chosen by ActivatorUtilities under dependency injection. BaseAddress must be set on
        /// httpClient, since calling ToString on a null value would throw NullReferenceException.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public IdmPersonClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));

            // Runs before the API client is built, so any change to httpClient is already in
            // effect when BaseAddress is read.
            serviceProvider.CustomizeHttpClient<IdmPersonClient, IIdentityManagementHttpClientBuilder>(httpClient);

            _Client = new PersonApiClient(httpClient)
            {
                BaseUrl = httpClient.BaseAddress.ToString()
            };
        }

        /// <summary>
        /// Sets the base URL from the Uri and the token and IsJwt flag on the API client directly;
        /// a blank token is rejected.
        /// </summary>
        [Obsolete("Use Constructor with HttpClient instead")]
        public IdmPersonClient(Uri connectionIdentityManagementService, HttpClient httpClient, string authenticationToken, bool isJWT)
        {
            if (connectionIdentityManagementService == null) throw new ArgumentNullException(nameof(connectionIdentityManagementService));
            if (string.IsNullOrWhiteSpace(authenticationToken)) throw new ArgumentNullException(nameof(authenticationToken));

            _Client = new PersonApiClient(httpClient) { AuthenticationToken = authenticationToken, IsJwt = isJWT, BaseUrl = connectionIdentityManagementService.ToString() };
        }
        #endregion Constructor

        public PersonModel Add(PersonModel addPersonModel)
        {
            if (addPersonModel == null) throw new ArgumentNullException(nameof(addPersonModel));

            var result = _Client.Add(addPersonModel);
            return result;
        }

        public PersonModel Edit(PersonModel editPersonModel)
        {
            if (editPersonModel == null) throw new ArgumentNullException(nameof(editPersonModel));

            var result = _Client.Edit(editPersonModel);
            return result;
        }
        /// <summary>
        /// Returns nothing, unlike Edit above, which returns the model the API client hands back.
        /// </summary>
        public void EditExternalToken(PersonModel editPersonModel)
        {
            if (editPersonModel == null) throw new ArgumentNullException(nameof(editPersonModel));

            _Client.EditExternalToken(editPersonModel);
        }
        /// <summary>
        /// Liefert alle Personenlisten für den aktuellen Mandanten.
        /// </summary>
        /// <returns>Timestamp, wird bei Add, Edit und Delete entsprechend gesetzt!</returns>
        public PersonModel[] GetAll()
        {
            var result = _Client.GetAll();
            return result.ToArray();
        }

        public PersonModel GetById(Guid id)
        {
            // An empty Guid is reported with ArgumentNullException before any call is made.
            if (Guid.Empty == id) throw new ArgumentNullException(nameof(id));

            return _Client.GetById(id);
        }

        public PersonModel GetByToken(string personToken)
        {
            if (string.IsNullOrWhiteSpace(personToken)) throw new ArgumentNullException(nameof(personToken));
            return _Client.GetByToken(personToken);
        }

        /// <summary>
        /// Liefert alle Personenlisten für den aktuellen Mandanten.
        /// </summary>
        /// <returns>Timestamp, wird bei Add, Edit und Delete entsprechend gesetzt!</returns>
        public PersonExtendedModel[] GetAllPersonExtendend()
        {
            PersonExtendedModel[] result = _Client.GetAllPersonExtendend().ToArray();
            return result;
        }

        /// <summary>
        /// Neither name is checked, so null or blank values are forwarded to the API client as
        /// given.
        /// </summary>
        public PersonModel GetByFullName(string vorname, string nachname)
        {
            var result = _Client.GetByFullName(vorname, nachname);
            return result;
        }

        public PersonModel GetByExternalToken(string externalToken)
        {
            if (string.IsNullOrWhiteSpace(externalToken)) throw new ArgumentNullException(nameof(externalToken));

            PersonModel result = _Client.GetByExternalToken(externalToken);
            return result;
        }


        /// <summary>
        /// Both SetActive methods take a person token and a flag and differ only in the endpoint
        /// they call; the token must not be blank.
        /// </summary>
        public void SetActiveInZWState(string personenToken, bool active)
        {
            if (string.IsNullOrWhiteSpace(personenToken)) throw new ArgumentNullException(nameof(personenToken));
            _Client.SetActiveInZWState(personenToken, active);
        }

        public void SetActiveInZKState(string personenToken, bool active)
        {
            if (string.IsNullOrWhiteSpace(personenToken)) throw new ArgumentNullException(nameof(personenToken));
            _Client.SetActiveInZKState(personenToken, active);
        }


        public string[] Delete(string personenToken)
        {
            if (string.IsNullOrWhiteSpace(personenToken)) throw new ArgumentNullException(nameof(personenToken));

            var response = _Client.Delete(personenToken);
            return response.ToArray();
        }

        public void SetBild(PersonImageUploadModel personImageUploadModel)
        {
            // Only the upload model is null-checked; its contents are forwarded unchanged.
            // UnsetBild below needs just the person token.
            if (personImageUploadModel == null) throw new ArgumentNullException(nameof(personImageUploadModel));

            _Client.SetBild(personImageUploadModel);
        }

        public void UnsetBild(string personToken)
        {
            if (string.IsNullOrWhiteSpace(personToken)) throw new ArgumentNullException(nameof(personToken));

            _Client.UnsetBild(personToken);
        }

        public PersonCreateDataModel GetCreateData()
        {
            var result = _Client.GetCreateData();
            return result;
        }

        public PersonModel AddGastausweis(Guid transponderId)
        {
            // An empty transponder id is rejected before the call; the returned PersonModel is
            // passed back unchanged.
            if (Guid.Empty == transponderId) throw new ArgumentNullException(nameof(transponderId));

            var result = _Client.AddGastausweis(transponderId);
            return result;
        }

        public PersonGetAllVertreterResponseApiModel GetAllVertreter(string personToken)
        {
            // personToken is forwarded without a check, and the response model is returned as is.
            var result = _Client.GetAllVertreter(personToken);
            return result;
        }
    }
}
