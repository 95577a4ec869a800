/*
 * Calls the authentication service synchronously over an injected HttpClient. The constructor lets
 * the registered IAuthenticationHttpClientBuilder set the base address and refuses a client that
 * is left without one. Each public method hands Send a relative action, an optional JSON body and
 * a flag. Send builds the request, blocks on the response, and either turns the body into the
 * result type or throws HttpRequestException.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using Authentication.Client.Interfaces;
using Authentication.Service.NSwag;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RENBETIX.Extensions.ClientCore.Extensions;

namespace Authentication.Client
{
    /// <summary>
    /// Client des Authentication-Service (api/Authentication/*). Die Basisadresse setzt der registrierte <see cref="IAuthenticationHttpClientBuilder"/>.
    /// </summary>
    public class AuthenticationClient
    {
        /// <summary>
        /// Joined onto the base address for every action and also used as the prefix of error
        /// messages.
        /// </summary>
        private const string RoutePrefix = "api/Authentication/";

        /// <summary>
        /// Aufrufende Anwendung; Name und Version gehen als User-Agent an den Service
        /// </summary>
        public static Assembly EntryAssembly { get; set; }

        private readonly HttpClient _HttpClient;

        /// <summary>
        /// Tells ActivatorUtilities to use this constructor when it builds the typed client.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public AuthenticationClient(HttpClient httpClient, IServiceProvider serviceProvider)
        {
            _HttpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));

            // Must come before the null check below, because the builder is what sets BaseAddress;
            // it also has to run before the first request, after which HttpClient no longer
            // accepts property changes.
            serviceProvider.CustomizeHttpClient<AuthenticationClient, IAuthenticationHttpClientBuilder>(httpClient);
            if (_HttpClient.BaseAddress == null) throw new ArgumentNullException(nameof(httpClient.BaseAddress));
        }

        /// <summary>
        /// Öffentlicher Schlüssel (RSA-XML), mit dem der Service die JWTs signiert
        /// </summary>
        public string GetValidationCert()
        {
            // Sends no body and does not tolerate 401, so any non-success status throws.
            return Send<string>(HttpMethod.Get, "GetValidationCert", null, false);
        }

        /// <summary>
        /// Meldet einen MandantAccessToken (MAT) an. Eine Ablehnung (401) mit Antwort-Body kommt als Antwort ohne Jwt zurück.
        /// </summary>
        public AuthenticationResponseAuthenticateMAT AuthenticateMATV3(string mandantAccessTokenSecret, string mandantToken)
        {
            // Newtonsoft serializes this anonymous object using these property names as the JSON
            // keys.
            var body = new { MandantAccessTokenSecret = mandantAccessTokenSecret, MandantToken = mandantToken };
            // The only call that passes true, so a refused MAT whose 401 carries a body comes back
            // as a result instead of an exception.
            return Send<AuthenticationResponseAuthenticateMAT>(HttpMethod.Post, "AuthenticateMATV3", body, true);
        }

        /// <summary>
        /// Stellt zu einem (auch abgelaufenen) JWT ein neues aus
        /// </summary>
        public string RefreshJWTTokenV2(string jwtToken)
        {
            // Sends the token as {"Jwt": ...}; the answer is read as a string.
            return Send<string>(HttpMethod.Post, "RefreshJWTTokenV2", new { Jwt = jwtToken }, false);
        }

        public bool IsAuthenticationTokenValid(string authenticationToken)
        {
            // A null token becomes an empty parameter; EscapeDataString keeps characters such as +
            // & = in the token from breaking the query.
            return Send<bool>(HttpMethod.Get, "IsAuthenticationTokenValid?authenticationToken=" + Uri.EscapeDataString(authenticationToken ?? string.Empty), null, false);
        }

        /// <summary>
        /// With bodyOnUnauthorized, a 401 whose body is not blank goes on to deserialization; every
        /// other non-success status throws.
        /// </summary>
        private T Send<T>(HttpMethod method, string action, object body, bool bodyOnUnauthorized)
        {
            // Forcing one trailing slash keeps the base path: a base path /svc becomes /svc/ and
            // resolves to /svc/api/Authentication/GetValidationCert, whereas without the slash the
            // segment svc would be replaced.
            var baseUrl = _HttpClient.BaseAddress.ToString().TrimEnd('/') + "/";
            using (var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl), RoutePrefix + action)))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // EntryAssembly is static, so one setting applies to every instance; when it is
                // unset, no User-Agent is sent.
                var entryName = EntryAssembly?.GetName();
                // TryParseAdd skips a value that is not a valid product token instead of throwing.
                if (entryName != null) request.Headers.UserAgent.TryParseAdd($"{entryName.Name}/{entryName.Version}");
                if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                // Blocks the calling thread until the response arrives; the request and the
                // response are disposed when Send returns or throws.
                using (var response = _HttpClient.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // The body is read before the status is checked, so a 401 can be judged by
                    // whether it has content.
                    var content = response.Content == null ? null : response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    bool readBody = response.IsSuccessStatusCode || (bodyOnUnauthorized && response.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrWhiteSpace(content));
                    if (!readBody)
                    {
                        // Splitting at ? keeps the query, and with it the token of
                        // IsAuthenticationTokenValid, out of the message.
                        throw new HttpRequestException($"{RoutePrefix}{action.Split('?')[0]}: {(int)response.StatusCode} {response.ReasonPhrase}");
                    }

                    // a plain-text answer (no JSON string) is taken as it is
                    if (typeof(T) == typeof(string) && content != null && !content.TrimStart().StartsWith("\""))
                    {
                        // Reached only when T is string and the body does not open with a quote;
                        // for example, an RSA-XML key starting with < is returned unchanged.
                        return (T)(object)content;
                    }
                    // JSON strings lose their quotes here, so "\"abc\"" gives abc, and a body of
                    // true gives the bool of IsAuthenticationTokenValid.
                    return JsonConvert.DeserializeObject<T>(content);
                }
            }
        }
    }
}
