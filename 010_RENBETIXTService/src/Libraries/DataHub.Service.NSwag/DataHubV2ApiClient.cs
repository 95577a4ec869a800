// Client of the DataHub service's V2 API (the generated client the tree lacks). Every operation is
// POST {BaseUrl}api/DataHubV2/<Operation> with the request as JSON body and the result as JSON; the
// token goes in header "Jwt" (IsJwt) or "AuthToken", the headers the service's two schemes read.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DataHub.Service.NSwag
{
    /// <summary>A call answered with a status code other than 2xx.</summary>
    public class ApiException : Exception
    {
        /// <summary>
        /// Numeric HTTP status of the failed response, e.g. 401 or 500.
        /// </summary>
        public int StatusCode { get; }

        public string Response { get; }

        /// <summary>
        /// The base message gets the status and the full response body appended, so a logged
        /// exception shows what the server returned.
        /// </summary>
        public ApiException(string message, int statusCode, string response)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + response)
        {
            StatusCode = statusCode;
            Response = response;
        }
    }

    public partial class DataHubV2ApiClient
    {
        /// <summary>
        /// Supplied by the caller and never disposed here, so its lifetime belongs to whoever
        /// created it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private string _baseUrl = "";

        public DataHubV2ApiClient(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public string BaseUrl
        {
            get { return _baseUrl; }
            // Null stays null; any other value gets a trailing "/" when it lacks one, e.g. "x"
            // becomes "x/", so PostAsync can append "api/DataHubV2/..." directly.
            set { _baseUrl = value == null || value.EndsWith("/") ? value : value + "/"; }
        }

        public string AuthenticationToken { get; set; }

        public bool IsJwt { get; set; }

        /// <summary>
        /// Runs the async call on the thread pool and blocks on it, so the awaits inside do not try
        /// to resume on a synchronization context the blocked caller is holding.
        /// </summary>
        private T Post<T>(string operation, object request)
        {
            return Task.Run(() => PostAsync<T>(operation, request)).GetAwaiter().GetResult();
        }

        private async Task<T> PostAsync<T>(string operation, object request)
        {
            using (var message = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "api/DataHubV2/" + operation))
            {
                // The request object is serialized with Newtonsoft defaults, so null properties
                // are sent as JSON nulls.
                message.Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                if (!string.IsNullOrWhiteSpace(AuthenticationToken))
                {
                    // TryAddWithoutValidation puts the token in as-is, without the header value
                    // parsing that Add would apply.
                    message.Headers.TryAddWithoutValidation(IsJwt ? "Jwt" : "AuthToken", AuthenticationToken);
                }

                using (var response = await _httpClient.SendAsync(message).ConfigureAwait(false))
                {
                    // The body is read before the status check so a failing call can carry the
                    // server's text in ApiException.
                    var text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new ApiException("The HTTP status code of the response was not expected (" + (int)response.StatusCode + ").", (int)response.StatusCode, text);
                    }

                    // An empty or whitespace body returns default(T), which is null here;
                    // SendMessages and SendEvents request object and discard the result.
                    return string.IsNullOrWhiteSpace(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
                }
            }
        }

        public ICollection<DataModel> GetMessages(DataHubV2RequestGetMessages request) => Post<ICollection<DataModel>>("GetMessages", request);
        public void SendMessages(DataHubV2RequestSendMessages request) => Post<object>("SendMessages", request);
        public ICollection<DataModel> GetEvents(DataHubV2RequestGetEvents request) => Post<ICollection<DataModel>>("GetEvents", request);
        public void SendEvents(DataHubV2RequestSendEvents request) => Post<object>("SendEvents", request);
    }
}
