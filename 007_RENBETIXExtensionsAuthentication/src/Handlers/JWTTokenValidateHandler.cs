/*
 * Validates JWT strings against an RSA public key fetched lazily from IPublicSigningKeyGetHandler.
 * Each token is classified as Valid, RefreshRequired or Invalid, with an auto-logout flag for
 * tokens long expired. One lock serializes validation, lazy set-up of the key and validation
 * parameters, and Dispose. Validate turns any internal exception into an Invalid result. Every
 * non-valid outcome additionally logs the token's claims.
 */
using RENBETIX.Extensions.Logging.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;
using RENBETIX.Extensions.Authentication.Abstracts.Models;
using RENBETIX.Extensions.Authentication.Abstracts.Enums;
using RENBETIX.Extensions.Authentication.Extensions;
using System.Text;

namespace RENBETIX.Extensions.Authentication.Handlers
{
    public class JWTTokenValidateHandler : IJWTTokenValidateHandler, IDisposable
    {
        private readonly ILogger<JWTTokenValidateHandler> _Logger;
        private readonly IPublicSigningKeyGetHandler _PublicSigningKeyGetHandler;

        /// <summary>
        /// Shared by ValidateInternal and Dispose so parameters are never cleared while a token is
        /// being validated.
        /// </summary>
        private object _lockObj = new object();
        /// <summary>
        /// The RSA provider backs the RsaSecurityKey inside _TokenValidationParameters, so the two
        /// are always created and discarded together.
        /// </summary>
        private RSACryptoServiceProvider _RsaCryptoServiceProvider;
        private TokenValidationParameters _TokenValidationParameters;

        /// <summary>
        /// Tokens expired for more than this many days are flagged for automatic logout.
        /// </summary>
        private readonly int _AutoLogoutDays = 29;
        /// <summary>
        /// Tokens with this many minutes or fewer of validity left are reported as RefreshRequired.
        /// </summary>
        private readonly int _RefreshBeforeExpireMinutes = 60;

        public JWTTokenValidateHandler(ILogger<JWTTokenValidateHandler> logger,
                                        IPublicSigningKeyGetHandler publicSigningKeyGetHandler)
        {
            _Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _PublicSigningKeyGetHandler = publicSigningKeyGetHandler ?? throw new ArgumentNullException(nameof(publicSigningKeyGetHandler));
        }

        /// <summary>
        /// validiert ein JWT und checkt einmalig beim ersten Aufruf die Validation-Cert an
        /// </summary>
        /// <param name="jwt"></param>
        /// <returns></returns>
        public JWTValidationResult Validate(string jwt)
        {
            _Logger.LogTraceEnter();

            // Thrown before the try block, so empty input escapes to the caller instead of
            // becoming an Invalid result.
            if (string.IsNullOrWhiteSpace(jwt)) { throw new ArgumentNullException(nameof(jwt)); }

            try
            {
                // Any failure below, including a failed key fetch or a bad signature, is logged
                // and mapped to Invalid.
                return ValidateInternal(jwt);
            }
            catch (Exception ex)
            {
                var ErrMessage = "Error while executing.";
                _Logger.LogError(ex, ErrMessage);

                JWTValidationResult result = new JWTValidationResult();
                result.ValidationResult = JWTValidationResultEnum.Invalid;

                return result;
            }
            finally
            {
                _Logger.LogTraceLeave();
            }
        }

        private JWTValidationResult ValidateInternal(string jwt)
        {
            lock (_lockObj)
            {
                InitIfRequired();

                var tokenHandler = new JwtSecurityTokenHandler() as ISecurityTokenValidator;

                // Only the text before the first comma is validated, and empty pieces are dropped.
                // For example, "abc,def" validates "abc" and logs a warning.
                string[] splitJwt = jwt.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (splitJwt.Length == 0)
                {
                    // Reached only when the string consists solely of commas. Validate turns this
                    // exception into Invalid.
                    throw new NullReferenceException(nameof(splitJwt));
                }
                else if (splitJwt.Length > 1)
                {
                    _Logger.LogWarning("JWT not well formed. use splitted jwt");
                }

                //Sometimes there exists more then only the JWT in the header (invalid header for JWT validation)
                jwt = splitJwt[0];

                JWTValidationResult result;
                try
                {
                    // Checks signature and lifetime and requires an expiration. Issuer and
                    // audience are not checked.
                    tokenHandler.ValidateToken(jwt, _TokenValidationParameters, out var validatedToken);
                    var validatedJwtToken = validatedToken as JwtSecurityToken;
                    result = new JWTValidationResult
                    {
                        ValidatedToken = validatedJwtToken
                    };

                    // A token that is still valid but close to expiry is reported as
                    // RefreshRequired so the client renews early.
                    if (IsRefreshRequired(validatedJwtToken))
                    {
                        //Refresh required
                        result.ValidationResult = JWTValidationResultEnum.RefreshRequired;
                    }
                    else
                    {
                        //Token is valid
                        result.ValidationResult = JWTValidationResultEnum.Valid;
                    }
                }
                catch (SecurityTokenExpiredException expiredException)
                {
                    // Example: a token that expired 30 days ago gives 30 > 29, so auto-logout is
                    // set. One that expired exactly 29 days ago gives no auto-logout.
                    TimeSpan timeSpan = DateTime.UtcNow - expiredException.Expires;
                    bool AutoLogoutRequired = (timeSpan.TotalDays > _AutoLogoutDays);

                    result = new JWTValidationResult
                    {
                        //Refresh required
                        ValidationResult = JWTValidationResultEnum.RefreshRequired,
                        AutoLogoutRequired = AutoLogoutRequired
                    };
                }
                catch (SecurityTokenMalformedException expiredException)
                {
                    _Logger.LogError(expiredException, "Malformed token.");

                    result = new JWTValidationResult
                    {
                        //Token ist invalid
                        ValidationResult = JWTValidationResultEnum.Invalid
                    };
                }
                catch (Exception)
                {
                    // Other validation failures, such as a bad signature, propagate to Validate,
                    // which returns Invalid.
                    throw;
                }

                // ValidatedToken stays null for every non-valid result. For malformed tokens,
                // LogDetails' own parse fails and is caught there.
                if (result.ValidationResult != JWTValidationResultEnum.Valid) LogDetails(jwt, result.ValidationResult);
                return result;
            }
        }

        private void InitIfRequired()
        {
            // Runs under _lockObj, so the key is fetched once. After Dispose clears the
            // parameters, the next Validate rebuilds them.
            if (_TokenValidationParameters != null) return;

            var publicKeyXmlString = _PublicSigningKeyGetHandler.GetSigningKey();
            // An empty key throws here, and Validate reports the token as Invalid.
            if (string.IsNullOrWhiteSpace(publicKeyXmlString)) { throw new ArgumentNullException(nameof(publicKeyXmlString)); }

            // Releases a provider left from an earlier initialization before replacing it.
            _RsaCryptoServiceProvider?.Dispose();
            _RsaCryptoServiceProvider = new RSACryptoServiceProvider();
            _RsaCryptoServiceProvider.FromXmlString(publicKeyXmlString);

            _TokenValidationParameters = new TokenValidationParameters
            {
                ValidateAudience = false,
                ValidateIssuer = false,
                RequireExpirationTime = true,
                RequireSignedTokens = true,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new RsaSecurityKey(_RsaCryptoServiceProvider)
            };

            _Logger.LogDebug($"{nameof(JWTTokenValidateHandler)}.{nameof(InitIfRequired)}");
        }

        /// <summary>
        /// Clears the parameters before disposing the provider they wrap, so a later Validate
        /// re-initializes rather than using a disposed key.
        /// </summary>
        public void Dispose()
        {
            lock (_lockObj)
            {
                _TokenValidationParameters = null;
                if (_RsaCryptoServiceProvider != null)
                {
                    _RsaCryptoServiceProvider.Dispose();
                    _RsaCryptoServiceProvider = null;
                }
            }
        }

        private bool IsRefreshRequired(JwtSecurityToken validatedToken)
        {
            // Reached only for a validated token. The exception propagates to Validate, which
            // reports Invalid.
            if (validatedToken.ValidTo <= DateTime.MinValue)
            {
                throw new ArgumentOutOfRangeException($"{nameof(JwtSecurityToken)}.{nameof(validatedToken.ValidTo)} contain unexpected Value: DateTime.MinValue");
            }

            var RestTime = validatedToken.ValidTo - DateTime.UtcNow;

            // Example: 45 minutes left gives 45 <= 60, which is true; 2 hours left gives 120,
            // which is false. An already past ValidTo also yields true.
            return (RestTime.TotalMinutes <= _RefreshBeforeExpireMinutes);
        }

        private void LogDetails(string jwt, JWTValidationResultEnum validationResult)
        {
            try
            {
                // Parses the raw string without validation, only to read claims for the log
                // message.
                var token = new JwtSecurityToken(jwt);

                // May throw on missing claims or return null for versions below 4. Either way the
                // catch below logs the failure instead of letting it escape.
                AuthenticationModel authEntity = token.GetAuthenticationModel();

                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"Invalid JWT Details:");
                sb.AppendLine($" - IdentityToken: {authEntity.IdentityToken}");
                sb.AppendLine($" - Username: {authEntity.UserName}");
                sb.AppendLine($" - DeviceName: {authEntity.DeviceName}");
                sb.AppendLine($" - Mandant: {authEntity.MandantToken}");
                sb.AppendLine($" - Mandantablaufdatum: {authEntity.MandantAblaufDatum}");
                sb.AppendLine($" - Tokengültigkeit (UTC): {token.ValidTo}");
                sb.AppendLine($" - Ungültigkeitsgrund: {validationResult.ToString()}");

                _Logger.LogWarning(sb.ToString());
            }
            catch (Exception ex)
            {
                _Logger.LogError(ex, "Cannot log details for invalid token.");
            }
        }
    }
}
