/*
 * Authenticates a device connection for data exchange along one of two paths picked by the
 * connection's IsIdm flag. On the IDM path a MAT secret and mandant token are exchanged for a JWT,
 * which is later validated and refreshed when it nears expiry. On the direct path a non-JWT
 * principal is built from the device secret and proven by one test message query against the first
 * data hub. TryAuthenticate is the only public entry point: it locks the connection model, delays
 * retries while no token is held, and turns every failure into false after clearing the
 * connection's authentication. Both paths reload the data hub service list and web app URL into
 * the shared connection model whenever a new principal is stored.
 */
using RENBETIX.Extensions.Authentication.Abstracts.Models;
using RENBETIX.Extensions.Authentication.Extensions;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using AuthPrincipalModel = RENBETIX.TService.ComponentDataHub.Interfaces.Models.AuthPrincipalModel;
using RENBETIX.TService.Configuration;
using RENBETIX.Extensions.Authentication.Abstracts.Exceptions;
using System.Security.Principal;
using System;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Collections.Generic;
using IdentityManagement.Service.NSwag;
using StaffInfoSource = RENBETIX.TService.Interface.BusinessObject.StaffInfoSource;
using System.Diagnostics;
using RENBETIX.TService.PersistenceLayer.Interface;
using TService;
using Unity;

namespace RENBETIX.TService.ComponentDataHub.Services
{
    /// <summary>
    /// Keeps no per-device state of its own; every result, token and timestamp is written back into
    /// the DataHubConnectionModel passed in, so one instance can serve many connections.
    /// </summary>
    public class DeviceAuthenticationV2Service : IDeviceAuthenticationV2Service
    {
        #region private fields

        /// <summary>
        /// Waiting time in hours between authentication attempts while a connection holds no auth
        /// token; TryAuthenticate compares it against LastAuthenticate.
        /// </summary>
        private static readonly int _AuthenticateMATHours = 1;

        /// <summary>
        /// Builds the data hub client that CheckDirectDataHubConnection uses for its test query.
        /// </summary>
        private readonly IIdentityManagementClientFactoryService _ClientFactoryService;

        /// <summary>
        /// Supplies the data hub service list and web app entry that UpdateDataHubServices and
        /// UpdateDataHubWebApp store on the connection.
        /// </summary>
        private readonly IDataHubUrlResolverService _DataHubUrlResolverService;

        /// <summary>
        /// Used only by UnregisterDeviceFromIdm to delete the terminal's authentication by device
        /// id.
        /// </summary>
        private readonly ITerminalService _TerminalService;

        #endregion private fields

        /// <summary>
        /// All three dependencies are required; a null argument fails construction at once instead
        /// of failing later during authentication.
        /// </summary>
        public DeviceAuthenticationV2Service(IIdentityManagementClientFactoryService idmClientFactoryService, IDataHubUrlResolverService dataHubUrlResolverService, ITerminalService terminalService)
        {
            _ClientFactoryService = idmClientFactoryService ?? throw new ArgumentNullException(nameof(idmClientFactoryService));
            _DataHubUrlResolverService = dataHubUrlResolverService ?? throw new ArgumentNullException(nameof(dataHubUrlResolverService));
            _TerminalService = terminalService ?? throw new ArgumentNullException(nameof(terminalService));
        }

        #region IDeviceAuthenticationService

        /// <summary>
        /// Liefert true, wenn alle Bedingungen für eine Berechtigung für Datenkommunikation vorliegen.
        /// </summary>
        public bool TryAuthenticate(DataHubConnectionModel dataHubConnectionModel)
        {
            // A null model is the only input that escapes as an exception; once inside the try
            // block every failure is logged and reported as false.
            if (dataHubConnectionModel == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnectionModel));
            }
            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnectionModel.SerialNumber }' ...", dataHubConnectionModel.DeviceId);
            // Locking on the model itself means concurrent calls for the same connection run one
            // after another, so token, timestamp and service list are never written by two threads
            // at once.
            lock (dataHubConnectionModel)
            {
                try
                {
                    #region Parameterprüfung
                    // A blank serial number is thrown inside the try, so it ends in the general
                    // catch, clears the authentication and returns false.
                    if (string.IsNullOrWhiteSpace(dataHubConnectionModel.SerialNumber))
                    {
                        throw new ArgumentNullException(nameof(dataHubConnectionModel.SerialNumber));
                    }

                    if (string.IsNullOrWhiteSpace(dataHubConnectionModel.AuthPrincipalModel?.AuthToken))
                    {
                        DateTimeOffset dTLastTry = dataHubConnectionModel.LastAuthenticate;
                        // Retry throttle that applies only while no token is held. Example:
                        // LastAuthenticate 10:30, now 11:00, cutoff 11:00 minus 1 h = 10:00; 10:30
                        // is later than the cutoff, so the call returns false and logs 11:30 as
                        // the next attempt. A connection that already has a token is never
                        // throttled here.
                        if (dTLastTry.CompareTo(DateTimeOffset.Now.AddHours(-1 * _AuthenticateMATHours)) > 0)
                        {
                            // innerhalb der nächsten Versuchszeiten
                            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Message | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $@"SerialNumber '{ dataHubConnectionModel.SerialNumber }' not authenticated. 
                                Naechster Authentifizierungsversuch '{ dTLastTry.AddHours(_AuthenticateMATHours) }'", dataHubConnectionModel.DeviceId);
                            return false;
                        }
                    }
                    #endregion

                    // The flag decides the path for the whole call; each Init method checks it
                    // again and throws if it does not match.
                    if (dataHubConnectionModel.IsIdm)
                    {
                        AuthenticateIdm(dataHubConnectionModel);
                    }
                    else
                    {
                        AuthenticateDirectDataHub(dataHubConnectionModel);
                    }

                    TSEnvironment.DbLogger.LogEvent(TSLogCategories.Debug | TSLogCategories.Businesslayer, nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnectionModel.SerialNumber }' authenticated.", dataHubConnectionModel.DeviceId);
                    // True means the chosen path finished without an exception; any failure below
                    // jumps to a catch and ends in the false at the end.
                    return true;
                }
                catch (MATUnauthorizedAccessException ex)
                {
                    // Raised by InitIdmAuthentication when the MAT exchange returns no response or
                    // no JWT; it carries the MATExists, MATIsActive and IsMaintenance values from
                    // that response.
                    TSEnvironment.DbLogger.LogEvent((TSLogCategories.Error | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnectionModel.SerialNumber }': { ex }", dataHubConnectionModel.DeviceId);

                    if (dataHubConnectionModel.IsIdm)
                    {
                        // The device is unregistered only when the response said explicitly that
                        // the MAT does not exist; a null or true MATExists, an inactive MAT or
                        // maintenance only clear the authentication, so the next attempt follows
                        // the retry throttle.
                        if (ex.MATExists.HasValue)
                        {
                            if (!ex.MATExists.Value)
                            {
                                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Message | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"Es wurde in cloudtime kein MandantAccessToken (MAT) gefunden." +
                                    $" Das Terminal wird von cloudtime abgemeldet und es findet keine weitere Kommunikation statt. SerialNumber '{ dataHubConnectionModel.SerialNumber }' MandantToken '{dataHubConnectionModel.MandantToken}'", dataHubConnectionModel.DeviceId);
                                // UnregisterDeviceFromIdm catches its own exceptions, so
                                // DeleteAuthentication below still runs even if unregistering
                                // fails.
                                UnregisterDeviceFromIdm(dataHubConnectionModel);
                            }
                        }
                    }

                    // Clearing the authentication leaves the token blank, so the next
                    // TryAuthenticate falls under the hourly throttle and, once it has passed,
                    // starts a fresh initial authentication.
                    dataHubConnectionModel.DeleteAuthentication();
                }
                catch (Exception ex)
                {
                    // Catches everything else, including invalid or wrong-version JWTs, failed
                    // refreshes and a failed direct-hub check, and handles them all the same way:
                    // clear and return false.
                    dataHubConnectionModel.DeleteAuthentication();
                    TSEnvironment.DbLogger.LogEvent((TSLogCategories.Error | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnectionModel.SerialNumber }': { ex }", dataHubConnectionModel.DeviceId);
                }
                // Reached only after one of the two catch blocks has run.
                return false;
            }
        }

        #endregion IDeviceAuthenticationService

        #region IDM
        
        #region AuthenticateIdm

        /// <summary>
        /// Requests a new JWT when none is held, then validates the current one. An Invalid result
        /// throws; Expired or RefreshRequired swaps in a refreshed token and reloads the hub data;
        /// otherwise only the token's presence and version are checked.
        /// </summary>
        private void AuthenticateIdm(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' AuthenticateIdm ...", dataHubConnection.DeviceId);

            // After the initial exchange succeeds, the new JWT goes through the same validation
            // below in this call.
            if (string.IsNullOrWhiteSpace(dataHubConnection.AuthPrincipalModel?.AuthToken))
            {
                // zunächst initialer versuch
                InitIdmAuthentication(dataHubConnection);
            }

            // The client service is stored only by InitIdmAuthentication, so a connection that
            // holds a token but was never initialised here fails at this point.
            if (dataHubConnection.AuthenticationClientService == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection.AuthenticationClientService));
            }

            // AuthPrincipalModel is non-null here, because its AuthToken passed the blank check
            // above or was just set by InitIdmAuthentication.
            var jwtValidationResult = dataHubConnection.AuthenticationClientService.ValidateJWT(dataHubConnection.AuthPrincipalModel.AuthToken);
            // Only Invalid is rejected at once; Expired and RefreshRequired go on to the refresh
            // branch, and every other result goes to the version check.
            if (jwtValidationResult.ValidationResult == RENBETIX.Extensions.Authentication.Abstracts.Enums.JWTValidationResultEnum.Invalid)
            {
                throw new UnauthorizedAccessException("JWT invalid");
            }

            var jwtSecurityToken = jwtValidationResult.ValidatedToken;
            // the validator (JWTTokenValidateHandler) reports an expired or soon expiring JWT as RefreshRequired
            if (jwtValidationResult.ValidationResult == RENBETIX.Extensions.Authentication.Abstracts.Enums.JWTValidationResultEnum.Expired
                || jwtValidationResult.ValidationResult == RENBETIX.Extensions.Authentication.Abstracts.Enums.JWTValidationResultEnum.RefreshRequired)
            {
                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Message | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' JWT expired!", dataHubConnection.DeviceId);
                // The refresh exchanges the current token for a new one; a blank answer throws and
                // TryAuthenticate clears the authentication.
                string refreshedJwt = dataHubConnection.AuthenticationClientService.RefreshJWTTokenV2(dataHubConnection.AuthPrincipalModel.AuthToken);
                if (string.IsNullOrWhiteSpace(refreshedJwt))
                {
                    throw new UnauthorizedAccessException("Refreshed JWT is null");
                }

                // Only the token returned by this second validation is checked below, for null and
                // for its version.
                jwtValidationResult = dataHubConnection.AuthenticationClientService.ValidateJWT(refreshedJwt);
                jwtSecurityToken = jwtValidationResult.ValidatedToken;

                if (jwtSecurityToken == null)
                {
                    throw new ArgumentNullException(nameof(jwtSecurityToken));
                }

                if (!jwtSecurityToken.CheckJWTVersion())
                {
                    throw new UnauthorizedAccessException("JWT invalid. refreshed jwt version not correct.");
                }

                AuthPrincipalModel authPrincipalModel = CreateAuthPrincipalModelFromJWT(refreshedJwt, dataHubConnection);

                if (authPrincipalModel == null)
                {
                    throw new ArgumentNullException(nameof(authPrincipalModel));
                }

                // The principal is rebuilt from the refreshed JWT so that its mandant token comes
                // from the new token's claims and not from the old principal.
                dataHubConnection.AuthPrincipalModel = authPrincipalModel;
                // Only the refresh branch and the Init methods update the timestamp; a token that
                // validates without a refresh leaves LastAuthenticate unchanged.
                dataHubConnection.UpdateLastAuthenticate();
                UpdateDataHubServices(dataHubConnection);
                UpdateDataHubWebApp(dataHubConnection);
                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Message | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' JWT refreshed", dataHubConnection.DeviceId);
                // Returns early so that the version check in the else branch, which reads the old
                // token, does not run after a refresh.
                return;
            }
            else
            {
                // A result that is neither Invalid nor needs a refresh must still carry a parsed
                // token of the expected version.
                if (jwtSecurityToken == null)
                {
                    throw new ArgumentNullException(nameof(jwtSecurityToken));
                }

                if (!jwtSecurityToken.CheckJWTVersion())
                {
                    throw new UnauthorizedAccessException("JWT invalid. jwt version not correct.");
                }
            }

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' AuthenticateIdm JWT valid", dataHubConnection.DeviceId);
        }

        /// <summary>
        /// Exchanges the device's MAT secret and mandant token for a JWT through a
        /// container-resolved authentication client, then stores the principal and the client on
        /// the connection and reloads the hub data.
        /// </summary>
        private void InitIdmAuthentication(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' InitIdmAuthentication ...", dataHubConnection.DeviceId);
            // The finally block stamps LastAuthenticate on success and on every failure, which is
            // what arms the hourly retry throttle in TryAuthenticate.
            try
            {
                // Guards against being reached for a direct data hub connection.
                if (!dataHubConnection.IsIdm)
                {
                    throw new InvalidOperationException($"InitIdmAuthentication SerialNumber '{ dataHubConnection.SerialNumber }' is not registered for IDM.");
                }

                // On the IDM path the device's auth secret is the MAT secret passed to the
                // exchange.
                string mat = dataHubConnection.DeviceAuthSecret;
                if (string.IsNullOrWhiteSpace(mat))
                {
                    throw new ArgumentNullException(nameof(mat));
                }

                string mandantToken = dataHubConnection.MandantToken;
                if (string.IsNullOrWhiteSpace(mandantToken))
                {
                    throw new ArgumentNullException(nameof(mandantToken));
                }

                // A client is resolved from the Unity container on each initial authentication;
                // only a successful run stores it on the connection for later validation and
                // refresh.
                var authenticationClientService = UnityConfig.GetConfiguredContainer().Resolve<IAuthenticationClientService>();
                if (authenticationClientService == null)
                {
                    throw new ArgumentNullException(nameof(authenticationClientService));
                }

                // A null response is turned into a MATUnauthorizedAccessException without MAT
                // details, so TryAuthenticate does not unregister the device for it.
                var responseAuthenticateMAT = authenticationClientService.AuthenticateMATV3(mandantAccessTokenSecret: mat, mandantToken: mandantToken);
                if (responseAuthenticateMAT == null)
                {
                    throw new MATUnauthorizedAccessException("MAT unauthorized. responseAuthenticateMAT null");
                }

                // A response without a JWT is treated as refused access; its status flags travel
                // in the exception to TryAuthenticate, which decides whether to unregister.
                if (string.IsNullOrWhiteSpace(responseAuthenticateMAT.Jwt))
                {
                    TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"MAT unauthorized. {responseAuthenticateMAT.Message} MATExists '{responseAuthenticateMAT.MATExists}' " +
                        $"MATIsActive '{responseAuthenticateMAT.MATIsActive}' IsMaintenance '{responseAuthenticateMAT.IsMaintenance}'", dataHubConnection.DeviceId);
                    throw new MATUnauthorizedAccessException(responseAuthenticateMAT.Message, responseAuthenticateMAT.MATExists, responseAuthenticateMAT.MATIsActive, responseAuthenticateMAT.IsMaintenance);
                }

                AuthPrincipalModel authPrincipalModel = CreateAuthPrincipalModelFromJWT(responseAuthenticateMAT.Jwt, dataHubConnection);

                if (authPrincipalModel == null)
                {
                    throw new ArgumentNullException(nameof(authPrincipalModel));
                }

                // The principal and the client service are assigned before the hub lookups below,
                // which receive the updated connection model.
                dataHubConnection.AuthPrincipalModel = authPrincipalModel;
                dataHubConnection.AuthenticationClientService = authenticationClientService;
                UpdateDataHubServices(dataHubConnection);
                UpdateDataHubWebApp(dataHubConnection);
                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Message | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' authenticated successfully", dataHubConnection.DeviceId);
            }
            finally
            {
                // Runs before any exception leaves this method, so even a refused exchange delays
                // the next attempt by _AuthenticateMATHours.
                dataHubConnection.UpdateLastAuthenticate();
                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $@"SerialNumber '{ dataHubConnection.SerialNumber }' { nameof(InitIdmAuthentication) } 
                                        _LastAuthenticate { dataHubConnection.LastAuthenticate }", dataHubConnection.DeviceId);
            }
        }
        #endregion

        #endregion IDM
        
        #region Direct DataHub

        #region AuthenticateDirectDataHub

        /// <summary>
        /// Builds a principal only when no token is held; an existing principal is not checked
        /// again, and the timestamp is renewed on every call that gets this far.
        /// </summary>
        private void AuthenticateDirectDataHub(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' AuthenticateDirectDataHub ...", dataHubConnection.DeviceId);

            // The direct path has no expiry handling, so a stored token stays in use until
            // DeleteAuthentication clears it after a failure.
            if (string.IsNullOrWhiteSpace(dataHubConnection.AuthPrincipalModel?.AuthToken))
            {
                // zunächst initialer versuch
                InitDirectDataHubAuthentication(dataHubConnection);
            }

            // Running on every successful call keeps LastAuthenticate current even when no new
            // authentication happened.
            dataHubConnection.UpdateLastAuthenticate();
            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' AuthenticateDirectDataHub AuthToken valid", dataHubConnection.DeviceId);
        }

        /// <summary>
        /// Builds a non-JWT principal from the device secret, reloads the hub data and proves it
        /// with one test query. If the query fails, an exception is thrown, which TryAuthenticate
        /// turns into cleared authentication and false.
        /// </summary>
        private void InitDirectDataHubAuthentication(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' InitDirectDataHubAuthentication ...", dataHubConnection.DeviceId);
            try
            {
                // The mirror of the IsIdm guard in InitIdmAuthentication.
                if (dataHubConnection.IsIdm)
                {
                    throw new InvalidOperationException($"InitDirectDataHubAuthentication SerialNumber '{ dataHubConnection.SerialNumber }' is not registered for DirectDataHub.");
                }

                // The secret checked here is the one CreateAuthPrincipalModelForDirectDataHub
                // sends later as the auth token.
                string mat = dataHubConnection.DeviceAuthSecret;
                if (string.IsNullOrWhiteSpace(mat))
                {
                    throw new ArgumentNullException(nameof(mat));
                }

                string mandantToken = dataHubConnection.MandantToken;
                if (string.IsNullOrWhiteSpace(mandantToken))
                {
                    throw new ArgumentNullException(nameof(mandantToken));
                }

                // The mandant token is taken straight from the connection here, while the IDM path
                // reads it from the JWT claims.
                AuthPrincipalModel authPrincipalModel = CreateAuthPrincipalModelForDirectDataHub(dataHubConnection);

                if (authPrincipalModel == null)
                {
                    throw new ArgumentNullException(nameof(authPrincipalModel));
                }

                // Must be set before the check below, which throws if the principal is null and
                // sends its token and identity name to the hub.
                dataHubConnection.AuthPrincipalModel = authPrincipalModel;

                // The check below reads DataHubServices and uses its first entry, so the list has
                // to be reloaded first.
                UpdateDataHubServices(dataHubConnection);
                UpdateDataHubWebApp(dataHubConnection);

                // The check catches its own errors and returns false, so this throw is what makes
                // TryAuthenticate clear the authentication.
                if (!CheckDirectDataHubConnection(dataHubConnection))
                {
                    throw new Exception("CheckDirectDataHubConnection failed");
                }

                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Message | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' authenticated successfully", dataHubConnection.DeviceId);
            }
            finally
            {
                dataHubConnection.UpdateLastAuthenticate();
                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $@"SerialNumber '{ dataHubConnection.SerialNumber }' { nameof(InitDirectDataHubAuthentication) } 
                                        _LastAuthenticate { dataHubConnection.LastAuthenticate }", dataHubConnection.DeviceId);
            }
        }

        #endregion

        #endregion Direct DataHub

        #region AuthPrincipalModel

        /// <summary>
        /// Decodes the JWT only to take its mandant token claim; the serial number comes from the
        /// connection. Parsing does not validate the signature, and a malformed string throws from
        /// ReadJwtToken.
        /// </summary>
        private AuthPrincipalModel CreateAuthPrincipalModelFromJWT(string matJWTToken, DataHubConnectionModel dataHubConnection)
        {
            if (string.IsNullOrWhiteSpace(matJWTToken))
            {
                throw new ArgumentNullException(nameof(matJWTToken));
            }

            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' CreateAuthPrincipalModelFromJWT ...", dataHubConnection.DeviceId);

            // The principal is keyed by the connection's serial number, so a blank one is refused
            // before the token is parsed.
            if (string.IsNullOrWhiteSpace(dataHubConnection.SerialNumber))
            {
                throw new ArgumentNullException($"{ nameof(CreateAuthPrincipalModelFromJWT) }: { nameof(dataHubConnection.SerialNumber) } null or empty");
            }

            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
            // JwtSecurityTokenHandler.ReadJwtToken only decodes the token; validation happens
            // separately through ValidateJWT in AuthenticateIdm.
            JwtSecurityToken jwtSecurityToken = handler.ReadJwtToken(matJWTToken);

            if (jwtSecurityToken == null)
            {
                throw new ArgumentNullException($"{ nameof(CreateAuthPrincipalModelFromJWT) }: JWT-Authentication failed. jwtSecurityToken null");
            }

            // A token without a mandant token claim is refused, so a principal never carries a
            // blank mandant token.
            AuthenticationModel jwtClaimAuthToken = jwtSecurityToken.GetAuthenticationModel();
            if (string.IsNullOrWhiteSpace(jwtClaimAuthToken?.MandantToken))
            {
                throw new ArgumentNullException($"{ nameof(CreateAuthPrincipalModelFromJWT) }: JWT-Authentication failed. jwtClaimAuthToken null or empty");
            }

            bool isJWT = true;
            // The raw JWT string becomes the auth token, and IsJWT true tells the data hub client
            // factory which kind of token it is.
            AuthPrincipalModel authPrincipalModel = new AuthPrincipalModel(matJWTToken, isJWT, dataHubConnection.SerialNumber, jwtClaimAuthToken.MandantToken);
            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $@"SerialNumber '{ dataHubConnection.SerialNumber }' { nameof(CreateAuthPrincipalModelFromJWT) } 
                                   AuthPrincipalModel created. MandantToken '{ jwtClaimAuthToken.MandantToken }'", dataHubConnection.DeviceId);
            return authPrincipalModel;
        }

        /// <summary>
        /// Builds the direct-hub principal entirely from connection fields: the device secret
        /// becomes the token, marked as non-JWT, with the stored serial number and mandant token.
        /// </summary>
        private AuthPrincipalModel CreateAuthPrincipalModelForDirectDataHub(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }

            if (string.IsNullOrWhiteSpace(dataHubConnection.SerialNumber))
            {
                throw new ArgumentNullException($"{ nameof(CreateAuthPrincipalModelForDirectDataHub) }: { nameof(dataHubConnection.SerialNumber) } null or empty");
            }

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnection.SerialNumber }' CreateAuthPrincipalModelForDirectDataHub ...", dataHubConnection.DeviceId);

            if (string.IsNullOrWhiteSpace(dataHubConnection.MandantToken))
            {
                throw new ArgumentNullException($"{ nameof(CreateAuthPrincipalModelForDirectDataHub) }: { nameof(dataHubConnection.MandantToken) } null or empty");
            }

            bool isJWT = false;
            // DeviceAuthSecret is not checked here; its blank check happens in
            // InitDirectDataHubAuthentication before this call.
            AuthPrincipalModel authPrincipalModel = new AuthPrincipalModel(dataHubConnection.DeviceAuthSecret, isJWT, dataHubConnection.SerialNumber, dataHubConnection.MandantToken);
            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $@"SerialNumber '{ dataHubConnection.SerialNumber }' { nameof(CreateAuthPrincipalModelForDirectDataHub) } 
                                   AuthPrincipalModel created. MandantToken '{ dataHubConnection.MandantToken }'", dataHubConnection.DeviceId);
            return authPrincipalModel;
        }

        #endregion AuthPrincipalModel

        /// <summary>
        /// Proves the direct-hub credentials by querying the first listed data hub for the latest
        /// messages of a fixed type. Null arguments throw, but every other failure is logged and
        /// returned as false.
        /// </summary>
        private bool CheckDirectDataHubConnection(DataHubConnectionModel dataHubConnection)
        {
            if (dataHubConnection == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection));
            }
            if (dataHubConnection.AuthPrincipalModel == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnection.AuthPrincipalModel));
            }

            try
            {
                // Throwing inside the try means an IDM connection only yields false here instead
                // of an exception.
                if (dataHubConnection.IsIdm)
                {
                    throw new Exception("DeviceAuthenticationService.CheckDirectDataHubConnection. Device is not registered for DirectDataHub.");

                }

                var dataHubServices = dataHubConnection.DataHubServices;
                // Null or empty lists return false, which InitDirectDataHubAuthentication turns
                // into an exception.
                if (dataHubServices == null || dataHubServices.Length == 0)
                {
                    TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), "DeviceAuthenticationService", $"CheckDirectDataHubConnection No DataHubs found.", dataHubConnection.DeviceId);
                    return false;
                }

                // Only the first hub is tried; other entries in the list are never contacted by
                // this check.
                IdmServiceModel dataHubService = dataHubServices.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(dataHubService?.ConnectionUrl))
                {
                    TSEnvironment.DbLogger.LogEvent((TSLogCategories.Error | TSLogCategories.Businesslayer), "DeviceAuthenticationService", $"CheckDirectDataHubConnection Authentication failed. dataHubService null", dataHubConnection.DeviceId);
                    return false;
                }

                string sMessageType = "DCFCheckConn";
                // Starting the query at the current UTC time means it is expected to find few or
                // no messages; only whether the authenticated call completes counts.
                DateTime dtSince = DateTime.UtcNow;
                string jwtUsername = dataHubConnection.AuthPrincipalModel.Identity.Name;

                // The client is built with the principal's token and IsJWT flag, so the hub
                // receives the device secret as a non-JWT credential.
                var dataHubV2Client = _ClientFactoryService.CreateDataHubV2Client(dataHubService.ConnectionUrl, dataHubConnection.AuthPrincipalModel.AuthToken, dataHubConnection.AuthPrincipalModel.IsJWT);
                if (dataHubV2Client == null)
                {
                    TSEnvironment.DbLogger.LogEvent((TSLogCategories.Error | TSLogCategories.Businesslayer), "DeviceAuthenticationService", $"CheckDirectDataHubConnection Authentication failed. dataHubV2Client null", dataHubConnection.DeviceId);
                    return false;
                }

                // The returned list is not examined; reaching the next line without an exception
                // is what counts as success.
                List<DataHub.Service.NSwag.DataModel> Messages = dataHubV2Client.GetMessages(fromIdentityToken: jwtUsername, messageType: sMessageType, messageFrom: dtSince, mandantToken: dataHubConnection.AuthPrincipalModel.MandantToken, latestOnly: true);
                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), "DeviceAuthenticationService", $"CheckDirectDataHubConnectionAuthentication ok. dataHubService '{ dataHubService.ConnectionUrl }'", dataHubConnection.DeviceId);
                return true;
            }
            catch (Exception ex)
            {
                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Exception | TSLogCategories.Businesslayer), TSEnvironment.ResMgr.GetString("sException"), $"{ nameof(CheckDirectDataHubConnection) } { ex }", dataHubConnection.DeviceId);
            }
            // Reached only after the catch has logged an exception.
            return false;
        }

        #region IdmService

        /// <summary>
        /// Replaces the connection's hub list with whatever the resolver returns; a null result is
        /// stored as is and logged as an empty count.
        /// </summary>
        private void UpdateDataHubServices(DataHubConnectionModel dataHubConnectionModel)
        {
            if (dataHubConnectionModel == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnectionModel));
            }

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $@"SerialNumber '{ dataHubConnectionModel.SerialNumber }' { nameof(UpdateDataHubServices) } ...", dataHubConnectionModel.DeviceId);

            // The resolver receives the whole connection model, so any principal set just before
            // this call is already in place.
            var dataHubServices = _DataHubUrlResolverService.GetDataHubServices(dataHubConnectionModel);
            dataHubConnectionModel.DataHubServices = dataHubServices;

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $@"SerialNumber '{ dataHubConnectionModel.SerialNumber }' { nameof(UpdateDataHubServices) } '{ dataHubServices?.Length }' DataHubs", dataHubConnectionModel.DeviceId);
        }

        /// <summary>
        /// Stores the resolver's web app entry on the connection; a null entry is stored and logged
        /// with an empty URL.
        /// </summary>
        private void UpdateDataHubWebApp(DataHubConnectionModel dataHubConnectionModel)
        {
            if (dataHubConnectionModel == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnectionModel));
            }

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnectionModel.SerialNumber }' UpdateDataHubWebApp ...", dataHubConnectionModel.DeviceId);

            var dataHubWebApp = _DataHubUrlResolverService.GetDataHubWebApp(dataHubConnectionModel);
            dataHubConnectionModel.DataHubWebApp = dataHubWebApp;

            TSEnvironment.DbLogger.LogEvent((TSLogCategories.Debug | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"SerialNumber '{ dataHubConnectionModel.SerialNumber }' UpdateDataHubWebApp DataHubWebApp-Url: '{ dataHubWebApp?.ConnectionUrl }'", dataHubConnectionModel.DeviceId);
        }

        #endregion

        #region Deregistrierung im IDM

        /// <summary>
        /// Deletes the terminal's authentication by device id when the exchange reported that the
        /// MAT no longer exists. Errors are logged, not rethrown, so the calling catch block in
        /// TryAuthenticate can finish.
        /// </summary>
        private void UnregisterDeviceFromIdm(DataHubConnectionModel dataHubConnectionModel)
        {
            if (dataHubConnectionModel == null)
            {
                throw new ArgumentNullException(nameof(dataHubConnectionModel));
            }

            try
            {
                // Keyed only by DeviceId; the serial number and mandant token appear just in the
                // log text.
                _TerminalService.DeleteTerminalAuthentication(dataHubConnectionModel.DeviceId);
                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Message | TSLogCategories.Businesslayer), nameof(DeviceAuthenticationV2Service), $"Das Terminal wurde automatisch von cloudtime deregistriert. SerialNumber '{ dataHubConnectionModel.SerialNumber }' MandantToken '{dataHubConnectionModel.MandantToken}'", dataHubConnectionModel.DeviceId);
            }
            catch (Exception ex)
            {
                // Swallowed so that an unregister failure cannot skip the DeleteAuthentication
                // call that follows in TryAuthenticate.
                TSEnvironment.DbLogger.LogEvent((TSLogCategories.Exception | TSLogCategories.Businesslayer), TSEnvironment.ResMgr.GetString("sException"), $"{ nameof(UnregisterDeviceFromIdm) } { ex }", dataHubConnectionModel.DeviceId);
            }
        }
        #endregion Deregistrierung im IDM
    }
}
