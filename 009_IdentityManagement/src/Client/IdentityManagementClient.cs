using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using RENBETIX.Extensions.ClientCore.Extensions;
using IdentityManagement.Client.Interfaces;
using IdentityManagement.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;

namespace IdentityManagement.Client
{
    public class IdentityManagementClient
    {
        private readonly IdmPUBLICApiClient _Client;

        /// <summary>
        /// Initialisiert einen Client für die Verwaltung von Benutzern, Geräten, Mandanten etc. 
        /// </summary>
        /// <param name="httpClient">Dieser httpClient muss die Basisadresse im Client enthalten.</param>
        [ActivatorUtilitiesConstructor]
        public IdentityManagementClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }

            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            serviceProvider.CustomizeHttpClient<IdentityManagementClient, IIdentityManagementHttpClientBuilder>(
                httpClient);

            _Client =
                new IdmPUBLICApiClient(httpClient)
                {
                    BaseUrl = httpClient.BaseAddress.ToString(),
                };
        }

        /// <summary>
        /// apiKey in ConnectionClaim, authenticationToken als Bearer-Token"
        /// </summary>
        [Obsolete("Use constructor with httpClient instead")]
        public IdentityManagementClient(Uri connectionIdentityManagementService, HttpClient httpClient,
            string authenticationToken, bool isJWT)
        {
            if (string.IsNullOrWhiteSpace(authenticationToken))
            {
                throw new ArgumentNullException(nameof(authenticationToken));
            }

            _Client = new IdmPUBLICApiClient(httpClient)
            {
                AuthenticationToken = authenticationToken,
                IsJwt = isJWT,
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        /// <summary>
        /// Als Bearer-Token muss von der tokenservice.ConnectionClientCredentials().access_token mitgesendet werden.
        /// </summary>
        public IdentityManagementClient(Uri connectionIdentityManagementService, HttpClient httpClient)
        {
            _Client = new IdmPUBLICApiClient(httpClient)
            {
                BaseUrl = connectionIdentityManagementService.ToString()
            };
        }

        #region GetDeviceIdentity

        /// <param name="authToken">DevicIdentity der abzufragt werden soll</param>
        [Obsolete("verwendet authToken. Use GetDeviceIdentityV3")]
        public IdmDeviceIdentityModel GetDeviceIdentity(string authToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetDeviceIdentity()
            {
                AuthToken = authToken
            };

            return _Client.GetDeviceIdentity(requestModel);
        }

        /// <param name="authToken">DevicIdentity der abzufragt werden soll</param>
        public Task<IdmDeviceIdentityModel> GetDeviceIdentityAsync(string authToken)
        {
            var requestModel = new IdmRequestGetDeviceIdentity()
            {
                AuthToken = authToken
            };

            return _Client.GetDeviceIdentityAsync(requestModel);
        }

        #endregion


        #region GetActualDeviceIdentityForDeviceToken
        /// <summary>
        /// ! Diese Funktion ignoriert das Ablaufdatum, deswegen nicht für Terminalsupport gedacht
        /// </summary>
        /// <returns>Es wird die Identity mit deviceToken und mit dem neusten AnmeldeDatumVon, wenn es mehr als eine gibt.</returns>
        public IdmDeviceIdentityModel GetActualDeviceIdentityForDeviceToken(string deviceToken)
        {
            if(string.IsNullOrWhiteSpace(deviceToken))
            {
                throw new ArgumentNullException(nameof(deviceToken));
            }
            var requestModel = new IdmRequestGetActualDeviceIdentityForDeviceToken()
            {
                DeviceToken = deviceToken
            };
            return _Client.GetActualDeviceIdentityForDeviceToken(requestModel);
        }
        #endregion


        #region AddDeviceIdentity

        /// <summary>
        /// Fügt eine neue Device-Identity (RAM-ID) hinzu. Devices: Panikbutton und verbundene Beeper.
        /// </summary>
        /// <param name="authToken">Ist für  Authentifizirung der Anfrage</param>
        /// <param name="serialNo">Muss gesetzt sein</param>
        /// <param name="deviceName">Default: serialNo wenn null</param>
        /// <param name="mandantToken">Default invalid wenn null</param>
        /// <param name="deviceType">Optinal</param>
        /// <param name="firmware">Optinal</param>
        public IdmDeviceIdentityModel AddDeviceIdentity(string authToken, string serialNo,
            string deviceName, string mandantToken, string deviceType, string firmware = "")
        {

            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            if (string.IsNullOrWhiteSpace(serialNo))
            {
                throw new ArgumentNullException(nameof(serialNo));
            }

            if (string.IsNullOrWhiteSpace(deviceName))
            {
                throw new ArgumentNullException(nameof(deviceName));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestAddDeviceIdentity()
            {
                AuthToken = authToken,
                SerialNo = serialNo,
                DeviceName = deviceName,
                MandantToken = mandantToken,
                DeviceType = deviceType,
                Firmware = firmware
            };

            return _Client.AddDeviceIdentity(requestModel);
        }

        #endregion

        #region AddDeviceIdentityV2 Use AddMAT

        /// <summary>
        /// us  AddMAT
        /// </summary>
        [Obsolete("Use AddMAT")]
        public IdmDeviceIdentityModelV2 AddDeviceIdentityV2(string accessToken, string deviceToken, string serialNo, string deviceName, string deviceType)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentNullException(nameof(accessToken));
            }

            if (string.IsNullOrWhiteSpace(deviceToken))
            {
                throw new ArgumentNullException(nameof(deviceToken));
            }

            if (string.IsNullOrWhiteSpace(serialNo))
            {
                throw new ArgumentNullException(nameof(serialNo));
            }

            if (string.IsNullOrWhiteSpace(deviceName))
            {
                throw new ArgumentNullException(nameof(deviceName));
            }

            if (string.IsNullOrWhiteSpace(deviceType))
            {
                throw new ArgumentNullException(nameof(deviceType));
            }

            var requestModel = new IdmRequestAddDeviceIdentityV2()
            {
                SerialNo = serialNo,
                DeviceName = deviceName,
                DeviceType = deviceType,
                DeviceToken = deviceToken,
                AccessToken = accessToken
            };
            return _Client.AddDeviceIdentityV2(requestModel);
        }

        /// <summary>
        /// addet eine neues MAT (Mobile Auth Token)
        /// </summary>
        /// <param name="accessToken">AccessToken für Authentifizirung</param>
        /// <param name="matToken">Muss gesetzt sein</param>
        /// <param name="matType">Muss gesetzt sein</param>
        /// <param name="externalToken">Optinal</param>
        /// <param name="description">Optinal</param>
        /// <param name="isTerminalMat">Optinal</param>
        public IdmDeviceIdentityModelV2 AddMAT(string accessToken, string matToken, string matType, string externalToken = null, string description = null, bool isTerminalMat = false)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentNullException(nameof(accessToken));
            }

            if (string.IsNullOrWhiteSpace(matToken))
            {
                throw new ArgumentNullException(nameof(matToken));
            }

            if (string.IsNullOrWhiteSpace(matType))
            {
                throw new ArgumentNullException(nameof(matType));
            }

            var requestModel = new IdmRequestAddMAT()
            {
                ExternalToken = externalToken,
                Description = description,
                MatType = matType,
                MatToken = matToken,
                AccessToken = accessToken,
                IsTerminalMat = isTerminalMat
            };
            return _Client.AddMAT(requestModel);
        }
        #endregion

        #region EditDeviceIdentityV2 Use EditMAT

        /// <summary>
        /// use EditMAT
        /// </summary>
        /// <param name="accessToken">verwendet</param>
        /// <param name="deviceToken">die zuupdatende DeviceIdentity DeviceToken</param>
        /// <param name="serialNo">optional: wenn null wird es nicht verändert</param>
        /// <param name="deviceType">optional: wenn null wird es nicht verändert</param>
        /// <param name="deviceName">optional: wenn null wird es nicht verändert (wird aber bei add deviceName mti serialNo default gesetzt)</param>
        [Obsolete("Use EditMAT")]
        public IdmDeviceIdentityModelV2 EditDeviceIdentityV2(string accessToken, string deviceToken, string serialNo = "", string deviceType = "", string deviceName = "")
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentNullException(nameof(accessToken));
            }

            if (string.IsNullOrWhiteSpace(deviceToken))
            {
                throw new ArgumentNullException(nameof(deviceToken));
            }

            var requestModel = new IdmRequestEditDeviceIdentityV2()
            {
                SerialNo = serialNo,
                DeviceName = deviceName,
                DeviceType = deviceType,
                DeviceToken = deviceToken,
                AccessToken = accessToken
            };
            return _Client.EditDeviceIdentityV2(requestModel);
        }

        /// <summary>
        /// Editiert ein MAT (Mobile Auth Token)
        /// </summary>
        /// <param name="accessToken">AccessToken für Authentifizirung</param>
        /// <param name="matType">Wenn angegeben ändere den MATType</param>
        /// <param name="externalToken">Wenn angegeben ältere das ExternalToken</param>
        /// <param name="description"> Wenn angegeben ändere die Description</param>
        public IdmDeviceIdentityModelV2 EditMAT(string accessToken, string matToken, string matType = null, string externalToken = null, string description = null)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentNullException(nameof(accessToken));
            }

            if (string.IsNullOrWhiteSpace(matToken))
            {
                throw new ArgumentNullException(nameof(matToken));
            }

            var requestModel = new IdmRequestEditMAT()
            {
                ExternalToken = externalToken,
                Description = description,
                MatType = matType,
                MatToken = matToken,
                AccessToken = accessToken
            };
            return _Client.EditMAT(requestModel);
        }
        #endregion

        #region DeleteDeviceIdentityV2 Use DeleteMAT

        /// <summary>
        /// user Delete GeatMatByToken
        /// </summary>
        /// <param name="deviceToken">Wird an der URL gesetzt.</param>
        [Obsolete("Use DeleteMAT")]
        public void DeleteDeviceIdentityV2(string deviceToken)
        {
            if (string.IsNullOrWhiteSpace(deviceToken))
            {
                throw new ArgumentNullException(nameof(deviceToken));
            }

            var requestModel = new IdmRequestDeleteDeviceIdentityV2()
            {
                DeviceToken = deviceToken
            };

            _Client.DeleteDeviceIdentityV2(requestModel);
        }

        /// <summary>
        /// löscht eine MAT (Mobile Auth Token)
        /// </summary>
        /// <param name="matToken">Wird an der URL gesetzt.</param>
        public void DeleteMAT(string matToken)
        {
            if (string.IsNullOrWhiteSpace(matToken))
            {
                throw new ArgumentNullException(nameof(matToken));
            }

            var requestModel = new IdmRequestDeleteMAT()
            {
                MatToken = matToken
            };

            _Client.DeleteMAT(requestModel);
        }
        #endregion

        #region UpdateDeviceIdentityStateV2

        /// <summary>
        /// Setzt den aktuellen Zustand eines Devices (Panikbutton, verbundene Beeper) Host: RENBETIX.Lok; Zustand: Verbunden.
        /// </summary>
        /// <param name="authToken">Is für Authentifizierung, muss im Body gleich sein wie in der URL.</param>
        /// <param name="hostAdress">Die Adresse des RAM-Server, zu der das Device period. Handshakes durchführt.</param>
        /// <param name="state">Der aktuelle Verbindungsstatus</param>
        /// <param name="firmware">Optional wenn null, wird Firmware nicht verändert</param>
        /// <param name="serialNo">Optional: wenn null wird es nciht verändert</param>
        /// <param name="deviceName">Optional: wenn null wird es nciht verändert</param>
        [Obsolete]
        public void UpdateDeviceIdentityStateV2(string authToken, string hostAdress, string state, string firmware = "", string serialNo = "", string deviceName = "", string deviceType = "")
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            if (string.IsNullOrWhiteSpace(hostAdress))
            {
                throw new ArgumentNullException(nameof(hostAdress));
            }

            if (string.IsNullOrWhiteSpace(state))
            {
                throw new ArgumentNullException(nameof(state));
            }

            var requestModel = new IdmRequestUpdateDeviceIdentityStateV2()
            {
                AuthToken = authToken,
                HostAdress = hostAdress,
                State = state,
                Firmware = firmware,
                SerialNo = serialNo,
                DeviceName = deviceName,
                DeviceType = deviceType
            };

            _Client.UpdateDeviceIdentityStateV2(requestModel);
        }

        #endregion

        #region GetAllUserIdentitiesForMandant

        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public List<IdmUserIdentityModel> GetAllUserIdentitiesForMandant(string mandantToken)
        {
            return _Client.GetAllUserIdentitiesForMandant(mandantToken).ToList();
        }

        #endregion

        #region GetUser

        /// <summary>
        /// Liefert die UserIdentity für das AuthToken. Ohne AuthenticationToken
        /// </summary>
        /// <param name="authToken">Für Authentifizierung anhand von Authentifizierungs DAtenbanktabelle</param>
        public Task<IdmUserModel> GetUserAsync(string authToken)
        {
            var requestModel = new IdmRequestGetUserIdentity()
            {
                AuthToken = authToken
            };

            return _Client.GetUserAsync(requestModel);
        }


        /// <summary>
        /// Liefert die UserIdentity für das AuthToken. Ohne AuthenticationToken
        /// </summary>
        /// <param name="userToken">Für Authentifizierung anhand von Authentifizierungs DAtenbanktabelle</param>
        public Task<IdmUserModel> GetUserByTokenAsync(string userToken)
        {
            var requestModel = new IdmRequestGetUserByToken()
            {
                UserToken = userToken
            };

            return _Client.GetUserByTokenAsync(requestModel);
        }


        /// <summary>
        /// Liefert die UserIdentity für den UserToken, inklusive der
        /// zugehorigen Person.
        /// </summary>
        /// <param name="userToken">Der Token, um den User zu identifizieren.</param>
        public Task<IdmUserPersonModel> GetUserWithPersonByTokenAsync(string userToken)
        {
            var requestModel = new IdmRequestGetUserByToken()
            {
                UserToken = userToken
            };

            return _Client.GetUserWithPersonByTokenAsync(requestModel);
        }
        #endregion


        #region GetUsersWithPersonByTokensAsync

        public async Task<List<IdmUserPersonModel>> GetUsersWithPersonByTokensAsync(string mandantToken, List<string> userTokens)
        {
            var requestModel = new IdmRequestGetUsersWithPersonByTokens
            {
                MandantToken = mandantToken,
                UserTokens = userTokens
            };
            return (await _Client.GetUsersWithPersonByTokensAsync(requestModel)).ToList();
        }



        #endregion

        #region GetUsersWithPersonBySecurityRollesAsync

        /// <summary>
        /// Liefert UserModels mit PersonModels zurück, die alle im Client übergebenen SecurityRolen für die PersonTokenForGruppen haben.
        /// </summary>
        public async Task<List<IdmUserPersonModel>> GetUsersWithPersonBySecurityRolesAsync(
            string mandantToken,
            List<string> securityRoleTokens,
            string personTokenForGroups,
            List<string> usergroupTokens = null)
        {
            var requestModel =
                new IdmRequestGetUsersWithPersonBySecurityRoles
                {
                    MandantToken = mandantToken,
                    SecurityRoles = securityRoleTokens,
                    PersonTokenForGroups = personTokenForGroups,
                    UsergroupTokens = usergroupTokens
                };

            return (await _Client.GetUsersWithPersonBySecurityRolesAsync(requestModel)).ToList();
        }

        /// <summary>
        /// Liefert UserModels mit PersonModels zurück, die alle im Client übergebenen SecurityRolen für die PersonTokenForGruppen haben.
        /// </summary>
        public ICollection<IdmUserPersonModel> GetUsersWithPersonBySecurityRoles(
            string mandantToken,
            List<string> securityRoleTokens,
            string personTokenForGroups,
            List<string> usergroupTokens = null)
        {
            if (mandantToken == null)
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel =
                new IdmRequestGetUsersWithPersonBySecurityRoles
                {
                    MandantToken = mandantToken,
                    SecurityRoles = securityRoleTokens,
                    PersonTokenForGroups = personTokenForGroups,
                    UsergroupTokens = usergroupTokens
                };

            return _Client.GetUsersWithPersonBySecurityRoles(requestModel);
        }

        #endregion

        #region GetUserIdentity

        /// <summary>
        /// Liefert die UserIdentity für das AuthToken. Ohne AuthenticationToken.
        /// </summary>
        /// <param name="authToken">Für Authentifizierung anhand von Authentifizierungs DAtenbanktabelle</param>
        [Obsolete]
        public IdmUserIdentityModel GetUserIdentity(string authToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetUserIdentity()
            {
                AuthToken = authToken
            };

            return _Client.GetUserIdentity(requestModel);
        }

        public IdmUserIdentityModel GetUserIdentityV2(string authToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetUserIdentity()
            {
                AuthToken = authToken
            };

            return _Client.GetUserIdentityV2(requestModel);
        }

        /// <summary>
        /// Liefert die UserIdentity für das userToken. 
        /// </summary>
        /// <param name="userToken">User Token des anzugheneden User</param>
        public IdmUserIdentityModel GetUserIdentityByToken(string userToken)
        {
            if (string.IsNullOrEmpty(userToken))
            {
                throw new ArgumentNullException(nameof(userToken));
            }

            return _Client.GetUserIdentityByToken(userToken);
        }

        /// <summary>
        /// Liefert die UserIdentity für das AuthToken. Ohne AuthenticationToken
        /// </summary>
        /// <param name="authToken">Für Authentifizierung anhand von Authentifizierungs DAtenbanktabelle</param>
        public async Task<IdmUserIdentityModel> GetUserIdentityAsync(string authToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetUserIdentity()
            {
                AuthToken = authToken
            };

            return await _Client.GetUserIdentityAsync(requestModel);
        }


        /// <summary>
        /// Liefert die UserIdentity für das AuthToken. Ohne AuthenticationToken und ohne Filter auf nicht-aktive Identitäten.
        /// </summary>
        /// <param name="authToken">Für Authentifizierung anhand von Authentifizierungs DAtenbanktabelle</param>
        public IdmUserIdentityModel GetUserIdentityWithNotActive(string authToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetUserIdentity()
            {
                AuthToken = authToken
            };

            return _Client.GetUserIdentityWithNotActive(requestModel);
        }

        #endregion


        #region AddUserIdentity

        /// <summary>
        /// Fügt eine neue User-Identity hinzu. Diese kann sich mittels des USernamen und Passwort oder über einen Windows/AD Username anmelden.
        /// </summary>
        /// <param name="authToken">Ist für  Authentifizirung der Anfrage</param>
        /// <param name="userName">username muss gesetzt sein</param>
        /// <param name="mandantToken">Muss gesetzt sein</param>
        /// <param name="providerType">0 für lokale Accounts, 1 für Windowsaccounts, 2 vom ADFS</param>
        public IdmUserIdentityModel AddUserIdentity(string authToken, string userName,
            string mandantToken, int authenticationType, string providerType, string name, string vorname, string eMail, bool isSysAdmin)
        {

            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestAddUserIdentity()
            {
                AuthToken = authToken,
                UserName = userName,
                MandantToken = mandantToken,
                AuthenticationType = authenticationType,
                ProviderType = providerType,
                Name = name,
                Vorname = vorname,
                EMail = eMail,
                IsSysAdmin = isSysAdmin
            };

            return _Client.AddUserIdentity(requestModel);
        }

        #endregion


        #region UpdateOAuthClaims

        public void UpdateOAuthClaims(string authToken, string name, string vorname, string email)
        {
            if (string.IsNullOrEmpty(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestUpdateOAuthClaims
            {
                AuthToken = authToken,
                Name = name,
                Vorname = vorname,
                Email = email
            };

            _Client.UpdateOAuthClaims(requestModel);
        }

        #endregion

        #region UpdateUserIdentity


        /// <summary>
        /// Diese Methode verwendet die Datenbank, nicht WCF. Aktualisiert den Zustand einer UserIdentity. Host: RENBETIX.Lok; Zustand: Angemeldet.
        /// </summary>
        /// <param name="authToken">Muss gesetzt sein</param>
        /// <param name="lastLogin">Wird mit 'DateTimeOffset.Now.ToUniversalTime()' gesetzt.</param>
        [System.Obsolete]
        public void UpdateUserIdentityState(string authToken, DateTime lastLogin, string clientInformation)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestUpdateUserIdentityState()
            {
                AuthToken = authToken,
                LastLogin = lastLogin.ToUniversalTime(),
                ClientInformation = clientInformation
            };

            _Client.UpdateUserIdentityState(requestModel);
        }


        /// <summary>
        /// Diese Methode verwendet die Datenbank, nicht WCF. Aktualisiert den Zustand einer UserIdentity. Host: RENBETIX.Lok; Zustand: Angemeldet.
        /// </summary>
        /// <param name="authToken">Muss gesetzt sein</param>
        /// <param name="lastLogin">Wird mit 'DateTimeOffset.Now.ToUniversalTime()' gesetzt.</param>
        [System.Obsolete]
        public async Task UpdateUserIdentityStateAsync(string authToken, DateTime lastLogin, string clientInformation)
        {
            var requestModel = new IdmRequestUpdateUserIdentityState()
            {
                AuthToken = authToken,
                LastLogin = lastLogin.ToUniversalTime(),
                ClientInformation = clientInformation
            };

            await _Client.UpdateUserIdentityStateAsync(requestModel);
        }




        /// <summary>
        /// RemoveId5501: UserStamp in Service.cs in falsche project mit WCF DB_User-Zugriff verschoben
        /// </summary>
        public void UpdateIdentity(string authTokenForIdentity, DateTime lastLogin)
        {
            if (string.IsNullOrWhiteSpace(authTokenForIdentity))
            {
                throw new ArgumentNullException(nameof(authTokenForIdentity));
            }

            var requestModel = new IdmRequestUpdateIdentity()
            {
                AuthTokenForIdentity = authTokenForIdentity,
                LastLogin = lastLogin.ToUniversalTime()
            };

            _Client.UpdateIdentity(requestModel);
        }

        #endregion


        #region GetMandant

        /// <summary>
        /// Prüft ob der Mandant mit mandantToken gültig ist.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public bool IsMandantTokenValid(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestIsMandantTokenValid()
            {
                MandantToken = mandantToken
            };
            return _Client.IsMandantTokenValid(requestModel);
        }

        /// <summary>
        /// Fragt den Mandantname anhand von mandantToken ab.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public string GetMandantName(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetMandantName()
            {
                MandantToken = mandantToken
            };

            return _Client.GetMandantName(requestModel);
        }

        /// <summary>
        /// Fragt den Mandantekurzname anhand von mandantToken ab.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public string GetMandantKurzname(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetMandantKurzname()
            {
                MandantToken = mandantToken
            };

            return _Client.GetMandantKurzname(requestModel);
        }

        #endregion


        #region GetService


        /// <summary>
        /// Liefert einen Service anhand des übergebenen Tokens.
        /// </summary>
        /// <param name="serviceToken">Muss gesetzt sein.</param>
        public IdmServiceModel GetService(string serviceToken)
        {
            if (string.IsNullOrWhiteSpace(serviceToken))
            {
                throw new ArgumentNullException(nameof(serviceToken));
            }

            var requestModel = new IdmRequestGetServiceModel()
            {
                ServiceToken = serviceToken
            };

            return _Client.GetService(requestModel);
        }


        /// <summary>
        /// Liefert die Services die zuden übergebenen Tokens gehören.
        /// </summary>
        /// <param name="serviceTokens">Muss gesetzt sein.</param>
        public async Task<IdmServiceModel[]> GetServicesAsync(string[] serviceTokens)
        {
            if (serviceTokens == null)
            {
                throw new ArgumentNullException(nameof(serviceTokens));
            }

            var requestModel = new IdmRequestGetServices()
            {
                ServiceTokens = serviceTokens
            };

            return (await _Client.GetServicesAsync(requestModel).ConfigureAwait(false)).ToArray();
        }


        /// <summary>
        /// Liefert einen Service anhand des übergebenen Tokens und gesetzem Mandanten.
        /// </summary>
        /// <param name="serviceToken">Muss gesetzt sein.</param>
        public async Task<IdmServiceModel> GetServiceAsync(string serviceToken)
        {
            if (string.IsNullOrWhiteSpace(serviceToken))
            {
                throw new ArgumentNullException(nameof(serviceToken));
            }

            var requestModel = new IdmRequestGetServiceModel()
            {
                ServiceToken = serviceToken
            };

            return await _Client.GetServiceAsync(requestModel);
        }

        /// <summary>
        /// Liefert einen Service anhand des übergebenen Tokens und gesetzem Mandanten.
        /// </summary>
        /// <param name="serviceToken">Muss gesetzt sein.</param>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        [Obsolete("verwendet authToken. Use GetServiceForMandantV2")]
        public IdmServiceModel GetServiceForMandant(string serviceToken, string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(serviceToken))
            {
                throw new ArgumentNullException(nameof(serviceToken));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetServiceForMandant()
            {
                ServiceToken = serviceToken,
                MandantToken = mandantToken
            };

            return _Client.GetServiceForMandant(requestModel);
        }

        public IdmServiceModel GetServiceForMandantV2(string serviceToken, string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(serviceToken))
            {
                throw new ArgumentNullException(nameof(serviceToken));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetServiceForMandant()
            {
                ServiceToken = serviceToken,
                MandantToken = mandantToken
            };

            return _Client.GetServiceForMandantV2(requestModel);
        }


        /// <summary>
        /// Liefert alle Services, die für den Mandant gesetzt sind.
        /// </summary>
        public IdmServiceModel[] GetServicesForMandant()
        {
            return _Client.GetServicesForMandant().ToArray();
        }

        /// <summary>
        /// Liefert alle Services, die für den Mandant gesetzt sind.
        /// </summary>
        public async Task<IdmServiceModel[]> GetServicesForMandantAsync()
        {
            return (await _Client.GetServicesForMandantAsync().ConfigureAwait(false)).ToArray();
        }


        #endregion


        #region GetServiceByCategoryForMandant
        /// <summary>
        /// Liefert den Service der Kategorie für den Mandant, ansonsten null
        /// </summary>
        /// <param name="serviceCategory">Muss gesetzt sein.</param>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        [Obsolete]
        public IdmServiceModel GetServiceByCategoryForMandant(string serviceCategory, string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(serviceCategory))
            {
                throw new ArgumentNullException(nameof(serviceCategory));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetServiceByCategoryForMandant()
            {
                ServiceCategory = serviceCategory,
                MandantToken = mandantToken
            };

            return _Client.GetServiceByCategoryForMandant(requestModel);
        }

        public IdmServiceModel GetServiceByCategoryForMandantV2(string serviceCategory, string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(serviceCategory))
            {
                throw new ArgumentNullException(nameof(serviceCategory));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetServiceByCategoryForMandant()
            {
                ServiceCategory = serviceCategory,
                MandantToken = mandantToken
            };

            return _Client.GetServiceByCategoryForMandantV2(requestModel);
        }

        #endregion

        #region GetServicesByCategory

        /// <summary>
        /// Liefert die Services der Kategorie.
        /// </summary>
        /// <param name="serviceCategory">Muss gesetzt sein.</param>
        public IdmServiceModel[] GetServicesByCategory(string serviceCategory)
        {
            if (string.IsNullOrWhiteSpace(serviceCategory))
            {
                throw new ArgumentNullException(nameof(serviceCategory));
            }

            var requestModel = new IdmRequestGetServiceByCategory()
            {
                ServiceCategory = serviceCategory
            };

            return _Client.GetServicesByCategory(requestModel).ToArray();
        }
        #endregion


        #region GetServicesByCategoryForMandant

        [Obsolete]
        public IdmServiceModel[] GetServicesByCategoryForMandant(string serviceCategory, string mandantToken, bool includeInactiveMandant = false)
        {
            if (string.IsNullOrWhiteSpace(serviceCategory))
            {
                throw new ArgumentNullException(nameof(serviceCategory));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetServiceByCategoryForMandant()
            {
                ServiceCategory = serviceCategory,
                MandantToken = mandantToken,
                IncludeInactiveMandant = includeInactiveMandant
            };

            return _Client.GetServicesByCategoryForMandant(requestModel).ToArray();
        }

        /// <summary>
        /// Liefert alle Services (Modelle), deren CategoryName dem Übergabeparameter entsprechen.
        /// </summary>
        public IdmServiceModel[] GetServicesByCategoryForMandantV2(string serviceCategory, string mandantToken, bool includeInactiveMandant = false)
        {
            if (string.IsNullOrWhiteSpace(serviceCategory))
            {
                throw new ArgumentNullException(nameof(serviceCategory));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetServiceByCategoryForMandant()
            {
                ServiceCategory = serviceCategory,
                MandantToken = mandantToken,
                IncludeInactiveMandant = includeInactiveMandant
            };

            return _Client.GetServicesByCategoryForMandantV2(requestModel).ToArray();
        }

        /// <summary>
        /// Liefert alle Services, deren CategoryName dem Übergabeparameter entsprechen.
        /// </summary>
        public async Task<List<IdmServiceModel>> GetServicesByCategoryForMandantAsync(string serviceCategory, string mandantToken, bool includeInactiveMandant = false)
        {
            if (string.IsNullOrWhiteSpace(serviceCategory))
            {
                throw new ArgumentNullException(nameof(serviceCategory));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetServiceByCategoryForMandant()
            {
                ServiceCategory = serviceCategory,
                MandantToken = mandantToken,
                IncludeInactiveMandant = includeInactiveMandant
            };

            return (await _Client.GetServicesByCategoryForMandantAsync(requestModel)).ToList();
        }


        #endregion


        #region GetPersonIdentities

        /// <summary>
        /// Abfrage ob diese UserIdentity eine gültige PersonIdentity hat.
        /// </summary>
        public IdmPersonIdentityModel[] GetActualPersonIdentitiesByUser(string authToken, string lizenzpaketUri = null)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetActualPersonIdentitiesByUser()
            {
                AuthToken = authToken,
                LizenzpaketUri = lizenzpaketUri
            };

            return _Client.GetActualPersonIdentitiesByUser(requestModel).ToArray();
        }

        /// <summary>
        /// Wenn der Beeper mit einer Identification versehen ist, liefert diese Funktion die gültigen Personen, ansonsten wird eine Fehlermeldung zurückgeliefert
        /// </summary>
        [Obsolete("ab DCF Firmware 3.x.x ZEProfil per DataHub. Use GetActualPersonIdentitiesByMAT")]
        public IdmPersonIdentityModel[] GetActualPersonIdentitiesByDevice(string authToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }


            var requestModel = new IdmRequestGetActualPersonIdentitiesByDevice()
            {
                AuthToken = authToken
            };

            return _Client.GetActualPersonIdentitiesByDevice(requestModel).ToArray();
        }

        /// <summary>
        /// Wenn der MAT mit einer Identification versehen ist, liefert diese Funktion die gültigen Personen, ansonsten wird eine Fehlermeldung zurückgeliefert
        /// </summary>
        public IdmPersonIdentityModel[] GetActualPersonIdentitiesByMAT(string matToken)
        {
            if (string.IsNullOrWhiteSpace(matToken))
            {
                throw new ArgumentNullException(nameof(matToken));
            }

            var requestModel = new IdmRequestGetActualPersonIdentitiesByMAT()
            {
                MatToken = matToken
            };

            return _Client.GetActualPersonIdentitiesByMAT(requestModel).ToArray();
        }

        /// <summary>
        /// Abfrage ob diese Identmedium-Identity eine gültige PersonIdentity hat.
        /// </summary>
        public IdmPersonIdentityModel GetActualPersonIdentityForIdentmediumUser(string authToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetActualPersonIdentityForIdentmediumUser()
            {
                AuthToken = authToken
            };

            return _Client.GetActualPersonIdentityForIdentmediumUser(requestModel);
        }
        #endregion


        #region GetActualPersonTokenForIdentmediumPin

        /// <summary>
        /// Abfrage ob diese Identmedium-Identity eine gültige PersonIdentity hat.
        /// </summary>
        /// <param name="pin">4-Zeichen Neuwert</param>
        public string GetActualPersonTokenForIdentmediumPin(string authToken, string pin)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            if (string.IsNullOrWhiteSpace(pin))
            {
                throw new ArgumentNullException(nameof(pin));
            }

            var requestModel = new IdmRequestGetActualPersonTokenForIdentmediumPin()
            {
                AuthToken = authToken,
                Pin = pin
            };

            return _Client.GetActualPersonTokenForIdentmediumPin(requestModel);
        }

        #endregion


        #region GetPersonTokenForIdentmediumTransponder

        /// <summary>
        /// Abfrage ob diese Identmedium-Identity eine gültige PersonIdentity hat.
        /// </summary>
        public string GetPersonTokenForIdentmediumTransponder(string mandantToken, string transponderData)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            if (string.IsNullOrWhiteSpace(transponderData))
            {
                throw new ArgumentNullException(nameof(transponderData));
            }

            var requestModel = new IdmRequestGetPersonTokenForIdentmediumTransponder()
            {
                MandantToken = mandantToken,
                TransponderData = transponderData
            };

            return _Client.GetPersonTokenForIdentmediumTransponder(requestModel);
        }

        #endregion


        #region Get/Add/Update/Delete Personen

        /// <summary>
        /// Abfrage der Person für den übergebenen personToken.
        /// </summary>
        /// <param name="personToken">Muss gesetzt sein.</param>
        public IdmPersonModel GetPersonByToken(string personToken)
        {
            if (string.IsNullOrWhiteSpace(personToken))
            {
                throw new ArgumentNullException(nameof(personToken));
            }

            var requestModel = new IdmRequestGetPersonByToken()
            {
                PersonToken = personToken
            };

            return _Client.GetPersonByToken(requestModel);
        }

        /// <summary>
        /// Abfrage der Person mit Personengruppenangaben für den übergebenen personToken.
        /// </summary>
        /// <param name="personToken">Muss gesetzt sein.</param>
        public IdmPersonPersonengruppenModel GetPersonWithGruppenByToken(string personToken)
        {

            var requestModel = new IdmRequestGetPersonByToken()
            {
                PersonToken = personToken
            };

            return _Client.GetPersonWithGruppenByToken(requestModel);
        }

        /// <summary>
        /// Abfrage der Personengruppen für den übergebenen personToken.
        /// </summary>
        /// <param name="personToken">Muss gesetzt sein.</param>
        public IdmPersonengruppeModel[] GetPersonengruppenForPersonToken(string personToken)
        {
            if (string.IsNullOrWhiteSpace(personToken))
            {
                throw new ArgumentNullException(nameof(personToken));
            }

            var requestModel = new IdmRequestGetPersonengruppenForPersonToken()
            {
                PersonToken = personToken
            };

            return _Client.GetPersonengruppenForPersonToken(requestModel).ToArray();
        }

        /// <summary>
        /// Liefert alle Personen, denen der User (authToken) im Mandant (authToken) die Rolle zugewiesen bekommen hat.
        /// </summary>
        /// <param name="authToken">Muss gesetzt sein.</param>
        /// <param name="securityRoleToken">Muss gesetzt sein.</param>
        public IdmPersonModel[] GetActualPersonByUser(string authToken, string securityRoleToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetActualPersonByUser()
            {
                AuthToken = authToken,
                SecurityRoleToken = securityRoleToken
            };

            return _Client.GetActualPersonByUser(requestModel).ToArray();
        }

        /// <summary>
        /// Liefert alle Personen, die für den Mandanten existieren.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public IdmPersonModel[] GetAllPersonenForMandant(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetAllPersonenForMandant()
            {
                MandantToken = mandantToken
            };

            return _Client.GetAllPersonenForMandant(requestModel).ToArray();
        }

        /// <summary>
        /// Liefert alle Personen, die für den Mandant existieren.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public List<IdmPersonPersonengruppenModel> GetAllPersonenWithGruppenForMandant(string mandantToken)
        {
            return _Client.GetAllPersonenWithGruppenForMandant(mandantToken).ToList();
        }


        #endregion


        #region Get/Add/Update/Delete Identities


        /// <summary>
        /// Liefert alle DeviceIdentities, deren letztes Anmeldedatum im Bereich anmeldeZeit von Jetzt liegt.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public IdmDeviceIdentityModel[] GetAllActualDeviceIdentitiesForMandant(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetAllActualDeviceIdentitiesForMandant()
            {
                MandantToken = mandantToken
            };

            return _Client.GetAllActualDeviceIdentitiesForMandant(requestModel).ToArray();
        }

        /// <summary>
        /// Liefert alle PersonIdentities, die zum Mandant gehören.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public IdmPersonIdentityModel[] GetAllPersonIdentitiesForMandant(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetAllPersonIdentitiesForMandant()
            {
                MandantToken = mandantToken
            };

            return _Client.GetAllPersonIdentitiesForMandant(requestModel).ToArray();
        }

        /// <summary>
        /// Liefert alle PersonIdentities, die zum Mandant gehören und gultig sind.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        /// <param name="lizenzpaketUri">Optional: Wenn gesetzt, werden nur die PersonIdentity's zurückgegeben, deren Lizenzpaket im Mandanten angelegt ist.</param>
        public IdmPersonIdentityModel[] GetAllActualPersonIdentitiesForMandant(string mandantToken,
            string lizenzpaketUri)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetAllActualPersonIdentitiesForMandant()
            {
                MandantToken = mandantToken,
                LizenzpaketUri = lizenzpaketUri
            };

            return _Client.GetAllActualPersonIdentitiesForMandant(requestModel).ToArray();
        }

        #endregion


        #region ReBuildStandardUserRolesForMandant

        /// <summary>
        /// Löscht für den Mandanten alle bestehenden UserRolen, Userroupen und DeviceRollen. Datenbank-Tabellserver.IDN.MandantStandardData.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein</param>
        public void ReBuildStandardUserRolesForMandant(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestReBuildStandardUserRolesForMandant()
            {
                MandantToken = mandantToken
            };

            _Client.ReBuildStandardUserRolesForMandant(requestModel);
        }

        #endregion


        #region GetActualPersonIdentityForPersonToken

        /// <summary>
        /// Bestimmt die Personenldentity der zum PersonToken gehört.
        /// </summary>
        public IdmPersonIdentityModel GetActualPersonIdentityForPersonToken(string personToken)
        {
            if (string.IsNullOrWhiteSpace(personToken))
            {
                throw new ArgumentNullException(nameof(personToken));
            }

            var requestModel = new IdmRequestGetActualPersonIdentityForPersonToken()
            {
                PersonToken = personToken
            };

            return _Client.GetActualPersonIdentityForPersonToken(requestModel);
        }
        #endregion


        #region GetMandanten

        /// <summary>
        /// Liefert eine Liste aller Mandanten.
        /// </summary>
        public IdmMandantModel[] GetAllMandanten()
        {
            return _Client.GetAllMandanten().ToArray();
        }

        /// <summary>
        /// Liefert den Mandant zu dem mandantToken
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public IdmMandantModel GetMandant(string mandantToken)
        {

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetMandant()
            {
                MandantToken = mandantToken
            };
            return _Client.GetMandant(requestModel);
        }

        /// <summary>
        /// Liefert eine Liste aller Mandanten zu den angegebenen Mandanten-Tokens.
        /// </summary>
        public IdmMandantModel[] GetMandanten(List<string> mandantToken)
        {
            if (mandantToken == null)
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetMandanten()
            {
                MandantToken = mandantToken
            };

            return _Client.GetMandanten(requestModel).ToArray();
        }

        #endregion


        #region GetPersonengruppen

        /// <param name="securityRoleToken">Wenn gesetzt, werden nur die Gruppen geliefert, deren SecurityRole gleich dem securityRoleToken sind. Sonst alle vorhandenen AppSecurityRoles.</param>
        /// <param name="authToken">Wenn gesetzt, werden nur die Gruppen geliefert, die dem User/Device zugeordnet sind. Sonst alle vorhandenen UserDeviceGroups.</param>
        public IdmPersonengruppeModel[] GetAllPersonengruppenByUser(string authToken, string securityRoleToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetAllPersonengruppenByUser()
            {
                AuthToken = authToken,
                SecurityRoleToken = securityRoleToken
            };

            return _Client.GetAllPersonengruppenByUser(requestModel).ToArray();
        }

        #endregion


        #region GetHoliday

        /// <summary>
        /// Bestimmt die Feiertage für das Jahr und das Land.
        /// </summary>
        /// <param name="land">Länder-Urn muss gesetzt sein</param>
        /// <param name="bundesland">Bundesländer-Urn ist optional gesetzt werden</param>
        public IdmHolidayModel[] GenerateAllHoliday(int jahr, string land, string bundesland = "")
        {
            if (string.IsNullOrWhiteSpace(land))
            {
                throw new ArgumentNullException(nameof(land));
            }

            var requestModel = new IdmRequestGenerateAllHoliday()
            {
                Jahr = jahr,
                Land = land,
                Bundesland = bundesland
            };

            return _Client.GenerateAllHoliday(requestModel).ToArray();
        }


        #endregion


        #region GetEinladungByToken

        /// <returns>Liefert die Einladung die durch das Token gegeben ist</returns>
        public IdmEinladungModel GetEinladungByToken(string einladungToken)
        {
            var requestModel = new IdmRequestGetEinladungByToken()
            {
                EinladungToken = einladungToken
            };

            return _Client.GetEinladungByToken(requestModel);
        }


        #endregion

        #region GetDeviceIdentityByToken

        /// <summary>
        /// Liefert die Device-Identity mit dem IdentityToken
        /// </summary>
        /// <param name="identityToken">Muss gesetzt sein.</param>
        /// <param name="includeNotActive">Gibt an ob nicht-aktive Identities berücksichtigt werden sollen.</param>
        [Obsolete("Use GetMATByToken")]
        public IdmDeviceIdentityModelV2 GetDeviceIdentityByTokenV2(string identityToken, bool includeNotActive)
        {
            if (string.IsNullOrWhiteSpace(identityToken))
            {
                throw new ArgumentNullException(nameof(identityToken));
            }

            var requestModel = new IdmRequestGetDeviceIdentityByTokenV2()
            {
                IdentityToken = identityToken,
                IncludeNotActive = includeNotActive
            };

            return _Client.GetDeviceIdentityByTokenV2(requestModel);
        }

        /// <summary>
        /// Liefert das MAT mit dem MatToken
        /// </summary>
        /// <param name="matToken">Muss gesetzt sein.</param>
        /// <param name="includeNotActive">Gibt an ob nicht-aktive Identities berücksichtigt werden sollen.</param>
        public IdmDeviceIdentityModelV2 GetMATByToken(string matToken, bool includeNotActive)
        {
            if (string.IsNullOrWhiteSpace(matToken))
            {
                throw new ArgumentNullException(nameof(matToken));
            }

            var requestModel = new IdmRequestGetMATByToken()
            {
                MatToken = matToken,
                IncludeNotActive = includeNotActive
            };

            return _Client.GetMATByToken(requestModel);
        }
        #endregion

        #region GetDeviceIdentityV2

        /// <summary>
        /// Liefert die Device-Identity zum übergebenen FK_Authentication
        /// </summary>
        /// <param name="authToken">Muss gesetzt sein</param>
        /// <param name="includeNotActive">Gibt an ob nicht-aktive Identities berücksichtigt werden sollen.</param>
        [Obsolete]
        public IdmDeviceIdentityModelV2 GetDeviceIdentityV2(string authToken, bool includeNotActive)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetDeviceIdentityV2()
            {
                AuthToken = authToken,
                IncludeNotActive = includeNotActive
            };

            return _Client.GetDeviceIdentityV2(requestModel);
        }

        public IdmDeviceIdentityModelV2 GetDeviceIdentityV3(string authToken, bool includeNotActive)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetDeviceIdentityV2()
            {
                AuthToken = authToken,
                IncludeNotActive = includeNotActive
            };

            return _Client.GetDeviceIdentityV3(requestModel);
        }
        #endregion


        #region IsEinladungValid

        /// <returns>true wenn die Einladung gültig ist, ansonsten false.</returns>
        public bool IsEinladungValid(string einladungToken)
        {
            if (string.IsNullOrWhiteSpace(einladungToken))
            {
                throw new ArgumentNullException(nameof(einladungToken));
            }

            var requestModel = new IdmRequestIsEinladungValid()
            {
                EinladungToken = einladungToken
            };

            return _Client.IsEinladungValid(requestModel);
        }

        /// <summary>
        /// Sucht aus der Menge der nicht zugeordneten Logins anhand von authenticationtype, providertype und username den passenden Login.
        /// </summary>
        /// <param name="username">Sopie man sich anmeldet (z.B. CN-*).</param>
        public IdmEinladungModel[] GetUserIdentitiesForNotAssignedLogins(int authenticationType, string providertype, string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            // remove ust in local case
            if (String.IsNullOrWhiteSpace(providertype))
            {
                providertype = String.Empty;
            }

            var requestModel = new IdmRequestGetUserIdentitiesForNotAssignedLogins()
            {
                AuthenticationType = authenticationType,
                ProviderType = providertype,
                Username = username
            };

            return _Client.GetUserIdentitiesForNotAssignedLogins(requestModel).ToArray();
        }


        #endregion

        #region SetEinladungAngenommen

        /// <summary>
        /// Markiert die Einladung (Token) als angenommen.
        /// </summary>
        /// <param name="einladungToken">Muss gesetzt sein</param>
        public void SetEinladungAngenommen(string einladungToken)
        {

            if (string.IsNullOrWhiteSpace(einladungToken))
            {
                throw new ArgumentNullException(nameof(einladungToken));
            }

            var requestModel = new IdmRequestSetEinladungAngenommen()
            {
                EinladungToken = einladungToken
            };

            _Client.SetEinladungAngenommen(requestModel);
        }


        #endregion


        #region AddServiceToMandant and RemoveServiceFromMandant

        public bool IsServiceAssignedToMandant(string serviceToken, string mandantToken)
        {
            var requestModel = new IdmRequestIsServiceAssignedToMandant()
            {
                ServiceToken = serviceToken,
                MandantToken = mandantToken
            };

            return _Client.IsServiceAssignedToMandant(requestModel);
        }

        #endregion

        #region GetVariable(s)
        /// <summary>
        /// Liefert eine Variable mit dem vorgegebenen Namen.
        /// </summary>
        /// <param name="variableName">Name der gewuenschten Variable.</param>
        /// <returns>Variable mit dem vorgegebenen Namen. Wenn eine Variable verschiedene Typen hat,
        /// wird nur der String-Wert geliefert.</returns>
        public IdmVariableModel GetVariable(string variableName)
        {
            if (string.IsNullOrWhiteSpace(variableName))
            {
                throw new ArgumentNullException(nameof(variableName));
            }

            var requestModel = new IdmRequestGetVariableValue()
            {
                VariableName = variableName
            };

            return _Client.GetVariable(requestModel);
        }


        /// <summary>
        /// Liefert den Wert fuer mehrere Variablen.
        /// </summary>
        /// <param name="variableNames">Name der gewuenschten Variable.</param>
        /// <returns>Wert fuer die gewuenschten Variablen. Nur String-Variablen sind abfragbar.</returns>
        public IDictionary<string, string> GetVariables(List<string> variableNames)
        {
            if (variableNames == null)
            {
                throw new ArgumentNullException(nameof(variableNames));
            }

            var requestModel = new IdmRequestGetVariableValues()
            {
                VariableNames = variableNames
            };

            return _Client.GetVariables(requestModel);
        }
        #endregion


        #region UpdateUserIdentityAfterInvitationV2

        /// <summary>
        /// Aktualisiert einen User anhand der Daten eines akzeptierten Einladung. Ergebnisparameter gibt an, ob der Datensatz in der Datenbank überscrieben wurde (Identityvorher inaktiv)
        /// </summary>
        /// <param name="authToken">Muss gesetzt sein.</param>
        /// <param name="userName">Entspricht dem Parameter DomainUser. Muss gesetzt sein.</param>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        /// <param name="providerType">Entspricht dem AuthenticationType</param>
        public bool? UpdateUserIdentityAfterInvitationV2(string authToken, string userName,
           string mandantToken, int authenticationType, string providerType, string name, string vorname, string eMail, bool isActive, string anzeigeUsername, string userToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (string.IsNullOrWhiteSpace(anzeigeUsername))
            {
                throw new ArgumentNullException(nameof(anzeigeUsername));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            if (string.IsNullOrWhiteSpace(userToken))
            {
                throw new ArgumentNullException(nameof(userToken));
            }

            var requestModel = new IdmRequestEditUserIdentity()
            {
                AuthToken = authToken,
                UserName = userName,
                MandantToken = mandantToken,
                AuthenticationType = authenticationType,
                ProviderType = providerType,
                Name = name,
                Vorname = vorname,
                EMail = eMail,
                IsActive = isActive,
                AnzeigeUsername = anzeigeUsername,
                UserToken = userToken
            };

            return _Client.UpdateUserIdentityAfterInvitationv2(requestModel);
        }
        #endregion


        #region GetMATByExternalToken

        /// <summary>
        /// veraltet use GetOrAddMATByExternalToken
        /// </summary>
        [Obsolete("Use GetOrAddMATByExternalToken")]
        public IdmMATModel GetMATByExternalToken(string externalToken)
        {
            if (string.IsNullOrWhiteSpace(externalToken))
            {
                throw new ArgumentNullException(nameof(externalToken));
            }

            throw new NotSupportedException("Use GetOrAddMATByExternalToken");
        }



        /// <summary>
        /// /// Liefert das MAT anhand der externalToken oder legt falls es nich existiert ein neues Device Identity an und fügt das MAT hinzu.
        /// </summary>
        /// <param name="externalToken">Muss gesetzt sein.</param>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public IdmMATModel GetOrAddMATByExternalToken(string externalToken, string mandantToken)
        {

            if (string.IsNullOrWhiteSpace(externalToken))
            {
                throw new ArgumentNullException(nameof(externalToken));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            var requestModel = new IdmRequestGetOrAddMATByExternalToken()
            {
                ExternalToken = externalToken,
                MandantToken = mandantToken
            };

            return _Client.GetOrAddMATByExternalToken(requestModel);
        }


        #endregion

        #region DisableMandant

        /// <summary>
        /// Deaktiviert den Mandanten und alle alle Personen, PersonenIdentitites, UserIdentities und DeviceIdentities in der Datenbank. Diese werden dann vom RENBETIX.Core bereinigt.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public bool DisableMandant(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            return _Client.DisableMandant(mandantToken);
        }


        #endregion

        #region IsMandantActive

        /// <summary>
        /// Prüft ob der aktuelle Mandant noch für diese MandantenName und Mandantennummer und Mandantengruppe existiert.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public bool IsMandantActive(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            return _Client.IsMandantActive(mandantToken);
        }


        #endregion

        #region GetPersonTransponders

        /// <summary>
        /// Liefert die Transponder-Data mit denen die Person prüfen kann. Die Person wird anhand von mandantToken, mandantName, mandantMandantennummer und mandantMandantenberater aufgefunden.
        /// Wenn PersonIdentity vorhanden ist, dann wird auf UserIdentity testet und token der UserIdentity zurückgeliefert
        /// </summary>
        /// <param name="personTokens">PersonenTokens. Muss gesetzt sein</param>
        public IDictionary<string, ICollection<string>> GetTranspondersForPersons(List<string> personTokens)
        {
            return _Client.GetTranspondersForPersons(personTokens);
        }

        #endregion

        #region GetUserTokensForPersons
        /// <summary>
        /// Liefert die UserTokens denen die Person zugeordnet ist. Die Person wird anhand von mandantToken, mandantName, mandantMandantennummer und mandantMandantenberater aufgefunden.
        /// Wenn PersonIdentity vorhanden ist, dann wird auf UserIdentity testet und token der UserIdentity zurückgeliefert
        /// </summary>
        /// <param name="personTokens">PersonenTokens. Muss gesetzt sein.</param>
        public IDictionary<string, ICollection<string>> GetUserTokensForPersons(List<string> personTokens)
        {
            if (personTokens == null)
            {
                throw new ArgumentNullException(nameof(personTokens));
            }

            return _Client.GetUserTokensForPersons(personTokens);
        }
        #endregion

        #region AddScriptMATForMandant
        public void AddScriptMATForMandant(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            _Client.AddScriptMATForMandant(mandantToken);
        }

        public void AddScriptMATSystemForMandant(string mandantToken)
        {
            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }

            _Client.AddScriptMATSystemForMandant(mandantToken);
        }

        #endregion

        #region GetAllVorlageMandanten
        /// <summary>
        /// Liefert alle Mandanten (als Vorlagen, nur für das DCF). Gefunden durch die DCF-UserRoleDataGroup.
        /// </summary>
        public List<IdmMandantModel> GetAllVorlageMandanten()
        {
            return _Client.GetAllVorlageMandanten().ToList();
        }
        #endregion

        #region GetAllPersonengruppenForMandant
        /// <summary>
        /// Liefert eine Collection aller vorhandenen Personengruppen.
        /// </summary>
        /// <param name="mandantToken">Muss gesetzt sein.</param>
        public ICollection<IdmPersonengruppeModel> GetAllPersonengruppenForMandant(string mandantToken)
        {
            return _Client.GetAllPersonengruppenForMandant(mandantToken);
        }


        #endregion

        #region AppSecurityRolen

        #region GetPersonengruppenSecurityRoleZuordnungByUser

        /// <summary>
        /// Liefert alle Kombinationen (als 1-1-Zuordnung) von Gruppen und SecurityRollen.
        /// </summary>
        /// <param name="securityRoleToken">Wenn gesetzt, werden nur die Gruppen geliefert, deren SecurityRole gleich dem securityRoleToken sind. Sonst alle vorhandenen AppSecurityRoles.</param>
        /// <param name="authToken">Wenn gesetzt, werden nur die Gruppen geliefert, die dem User zugeordnet sind. Sonst alle vorhandenen UserAppSecurityGroups.</param>
        public IdmPersonengruppenSecurityRoleZuordnungModel GetPersonengruppenSecurityRoleZuordnungByUser(string authToken, string securityRoleToken)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                throw new ArgumentNullException(nameof(authToken));
            }

            var requestModel = new IdmRequestGetAllPersonengruppenByUser()
            {
                AuthToken = authToken,
                SecurityRoleToken = securityRoleToken
            };

            return _Client.GetPersonengruppenSecurityRoleZuordnungByUser(requestModel);
        }


        #endregion
        #endregion

        #region MAT ExternalToken
        public string AddExternalTokenForMAT(string matToken, string externalToken, string matType, string description)
        {
            if (string.IsNullOrWhiteSpace(matToken))
            {
                throw new ArgumentNullException(nameof(matToken));
            }
            if (string.IsNullOrWhiteSpace(externalToken))
            {
                throw new ArgumentNullException(nameof(externalToken));
            }

            var requestModel = new IdmRequestAddExternalTokenForMAT()
            {
                ExternalToken = externalToken,
                MatToken = matToken,
                MatType = matType,
                Description = description
            };

            return _Client.AddExternalTokenForMAT(requestModel);
        }

        public void DeleteExternalTokenForMAT(string matToken)
        {
            if (string.IsNullOrWhiteSpace(matToken))
            {
                throw new ArgumentNullException(nameof(matToken));
            }

            var requestModel = new IdmRequestDeleteExternalTokenForMAT()
            {
                MatToken = matToken
            };

            _Client.DeleteExternalTokenForMAT(requestModel);
        }
        #endregion

        #region PersonengruppeMAT
        public IdmPersonengruppeMATModel AddPersonengruppeMAT(string personengruppeToken, string matToken)
        {
            if (string.IsNullOrWhiteSpace(personengruppeToken))
            {
                throw new ArgumentNullException(nameof(personengruppeToken));
            }

            if (string.IsNullOrWhiteSpace(matToken))
            {
                throw new ArgumentNullException(nameof(matToken));
            }

            var requestModel = new IdmRequestAddPersonengruppeMAT()
            {
                PersonengruppeToken = personengruppeToken,
                MatToken = matToken
            };

            return _Client.AddPersonengruppeMAT(requestModel);
        }

        public void DeletePersonengruppeMAT(string personengruppeToken, string matToken)
        {
            if (string.IsNullOrWhiteSpace(personengruppeToken))
            {
                throw new ArgumentNullException(nameof(personengruppeToken));
            }

            if (string.IsNullOrWhiteSpace(matToken))
            {
                throw new ArgumentNullException(nameof(matToken));
            }

            var requestModel = new IdmRequestDeletePersonengruppeMAT()
            {
                PersonengruppeToken = personengruppeToken,
                MatToken = matToken
            };

            _Client.DeletePersonengruppeMAT(requestModel);
        }

        public IdmPersonengruppeMATModel[] GetAllPersonengruppeMAT()
        {
            return _Client.GetAllPersonengruppeMAT().ToArray();
        }
        #endregion
    }
}
