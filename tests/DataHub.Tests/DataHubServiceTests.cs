// Runs the DataHub service (008) in the test host on its own SQLite file, migrated at start, with
// the authentication and identity-management stand-ins (stubs/) on free loopback ports, and calls
// its actions over HTTP and SignalR with the AuthToken secret or a stand-in JWT.
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataHub.Tests
{
    /// <summary>
    /// Test host for the DataHub service, plus two real Kestrel apps for authentication and
    /// identity management. Both apps bind to port 0, so each gets a free loopback port. The
    /// authentication app is built when the factory is constructed but only started in
    /// ConfigureWebHost.
    /// </summary>
    public class DataHubFactory : WebApplicationFactory<DataHub.Service.Program>
    {
        /// <summary>
        /// Secret becomes the service's AuthSecret and is what tests send as AuthToken. Mandant is
        /// the mandant token both MAT entries of the authentication app belong to, and the JWT
        /// tests use it.
        /// </summary>
        public const string Secret = "test-secret", Mandant = "M1";
        /// <summary>
        /// Arguments give a unique key file under the temp folder and two active MAT entries with
        /// different tokens and secrets. The JWT test below expects CleanUp to be forbidden for
        /// entry 0's JWT and allowed for entry 1's.
        /// </summary>
        public readonly WebApplication Auth = AuthenticationStandIn.Program.Build(new[]
        {
            "--Urls=http://127.0.0.1:0", $"--KeyFile={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")}",
            "--Mats:0:Token=SN1", "--Mats:0:Secret=DevSecret", $"--Mats:0:MandantToken={Mandant}", "--Mats:0:IsActive=true",
            "--Mats:1:Token=Script.MAT.System", "--Mats:1:Secret=SysSecret", $"--Mats:1:MandantToken={Mandant}", "--Mats:1:IsActive=true"
        });
        /// <summary>
        /// Created in ConfigureWebHost and not as a field initializer, because its arguments need
        /// the authentication app's bound address, which exists only after that app has started.
        /// </summary>
        private WebApplication _Idm;

        public static string Address(WebApplication app) => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";

        /// <summary>
        /// Both helper apps must be running here, before the service's configuration is fixed,
        /// because their addresses go into it.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Blocks, because ConfigureWebHost is synchronous. Address(Auth) in the next lines
            // needs the app to be started.
            Auth.StartAsync().GetAwaiter().GetResult();
            var services = Path.GetTempFileName();
            // One-entry JSON array that registers the authentication service at the authentication
            // app's address. The identity-management app reads it through --DataFile.
            File.WriteAllText(services, $"[{{\"ServiceToken\":\"Authentication.Service.v1\",\"ConnectionUrl\":\"{Address(Auth)}\",\"IsActive\":true}}]");
            _Idm = IdentityManagementStandIn.Program.Build(new[] { "--Urls=http://127.0.0.1:0", $"--DataFile={services}", $"--AuthenticationServiceUrl={Address(Auth)}" });
            _Idm.StartAsync().GetAwaiter().GetResult();
            // New database path per factory, so separate test runs never share stored events or
            // messages.
            var db = Path.Combine(Path.GetTempPath(), $"datahub-test-{Guid.NewGuid():N}.db");
            builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:DataHubSqlite"] = $"Data Source={db}",
                ["IdentityManagementServiceConnection"] = Address(_Idm),
                ["AuthSecret"] = Secret
            }));
        }

        /// <summary>
        /// Stops the service first, then the identity-management app, then the authentication app.
        /// This is the reverse of start order, so the service is gone before the apps it calls.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await base.DisposeAsync();
            await _Idm.DisposeAsync();
            await Auth.DisposeAsync();
        }
    }

    public class DataHubServiceTests : IClassFixture<DataHubFactory>
    {
        private readonly DataHubFactory _Factory;
        private readonly HttpClient _Client;
        /// <summary>
        /// xUnit builds a new instance per test, so each test writes and reads under its own
        /// mandant even though the database is shared.
        /// </summary>
        private readonly string _Mandant = Guid.NewGuid().ToString();

        public DataHubServiceTests(DataHubFactory factory)
        {
            _Factory = factory;
            _Client = factory.CreateClient();
            // The default client sends the secret in the header. Tests that need no credential or
            // a different one create their own client.
            _Client.DefaultRequestHeaders.Add("AuthToken", DataHubFactory.Secret);
        }

        /// <summary>
        /// Fails with the action, status and body text when the status differs from expected.
        /// Returns parsed JSON only for a JSON response, so a 204 with no body yields null.
        /// </summary>
        private async Task<JToken> Post(string action, object body, HttpStatusCode expected = HttpStatusCode.OK, HttpClient client = null)
        {
            var response = await (client ?? _Client).PostAsJsonAsync($"api/{action}", body);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(expected == response.StatusCode, $"{action}: {response.StatusCode} {text}");
            return response.Content.Headers.ContentType?.MediaType == "application/json" ? JToken.Parse(text) : null;
        }

        [Fact]
        public async Task HealthCheck_AnswersWithoutToken()
        {
            // A new client without the AuthToken header, so the health check is shown to need
            // none.
            var response = await _Factory.CreateClient().GetStringAsync("api/health/check");
            Assert.Equal("Healthy", response);
        }

        [Fact]
        public async Task V2_SendEvents_GetEvents_NotifiesJoinedGroup()
        {
            // Routes the SignalR client through the in-memory test server's handler. Long polling
            // is forced because it uses plain HTTP requests, which that handler can carry.
            var hub = new HubConnectionBuilder()
                .WithUrl(new Uri(_Factory.Server.BaseAddress, "notificationHub"), o =>
                {
                    o.HttpMessageHandlerFactory = _ => _Factory.Server.CreateHandler();
                    o.Transports = HttpTransportType.LongPolling;
                    o.Headers["AuthToken"] = DataHubFactory.Secret;
                })
                .Build();
            // Completed by the first BuchungModel message. TrySetResult ignores any later ones.
            var notified = new TaskCompletionSource<System.Text.Json.JsonElement>();
            hub.On<System.Text.Json.JsonElement>("BuchungModel", n => notified.TrySetResult(n));
            await hub.StartAsync();
            // The group name is mandant/event type/tag. The SendEvents below uses the same three
            // values, so the test expects it to notify this group.
            await hub.InvokeAsync("AddConnectionToGroup", $"{_Mandant}/BuchungModel/P1");

            await Post("DataHubV2/SendEvents", new
            {
                FromIdentityToken = "SN1://TS", EventType = "BuchungModel", MandantToken = _Mandant,
                EventData = new[] { new { Data = "{\"Typ\":1}", Tag = "P1", TimeStamp = DateTimeOffset.UtcNow } }
            });

            // Exactly one event is expected, because the mandant is new to this test.
            var events = await Post("DataHubV2/GetEvents", new { EventType = "BuchungModel", MandantToken = _Mandant, Tags = new[] { "P1" } });
            Assert.Equal("{\"Typ\":1}", (string)Assert.Single(events)["Data"]);
            Assert.Equal("SN1://TS", (string)events[0]["IdentityToken"]);
            // Fetching the listed Id on its own shows that the stored record kept the mandant.
            var byId = await Post("DataHubV2/GetEventById", new { Id = (Guid)events[0]["Id"] });
            Assert.Equal(_Mandant, (string)byId["MandantToken"]);

            // WaitAsync throws TimeoutException after 10 seconds, which fails the test. The
            // payload's property names arrive in lower case, hence "tags".
            var notification = await notified.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("P1", Assert.Single(notification.GetProperty("tags").EnumerateArray()).GetString());
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task V2_SendEventsWithoutMandant_IsAccepted()
        {
            // No MandantToken and an empty EventData array; the only check is the 200 status.
            await Post("DataHubV2/SendEvents", new { FromIdentityToken = "a", EventType = "T", EventData = new object[0] });
        }

        [Fact]
        public async Task V2_Messages_AndStatistik()
        {
            await Post("DataHubV2/SendMessages", new { ToIdentityToken = "dev2", MessageType = "DCFCheckConn", MandantToken = _Mandant, MessageData = new[] { new { Data = "hello" } } });

            // FromIdentityToken "dev2" matches the ToIdentityToken used when sending above.
            var messages = await Post("DataHubV2/GetMessages", new { FromIdentityToken = "dev2", MessageType = "DCFCheckConn", MandantToken = _Mandant });
            var id = (Guid)Assert.Single(messages)["Id"];
            Assert.Equal("hello", (string)(await Post("DataHubV2/GetMessage", new { Id = id, MandantToken = _Mandant }))["Data"]);
            // The same Id under another mandant answers 204 with no body, so a message is only
            // readable under its own mandant.
            await Post("DataHubV2/GetMessage", new { Id = id, MandantToken = "other" }, HttpStatusCode.NoContent);

            // The window runs from one hour before now to one hour after, which covers the message
            // just sent. Exactly one send of that type is expected.
            var statistik = await Post("DataHubV2/GetStatistik", new { MandantToken = _Mandant, SendedEarliest = DateTimeOffset.UtcNow.AddHours(-1), SendedLatest = DateTimeOffset.UtcNow.AddHours(1) });
            Assert.Contains(statistik, s => (string)s["Type"] == "DCFCheckConn" && (int)s["SendedNumberinInterval"] == 1);
        }

        [Fact]
        public async Task V2_WithoutOrWrongToken_Is401_AndCleanUpNeedsScriptMATSystem()
        {
            var anonymous = _Factory.CreateClient();
            // First with no AuthToken header, then with a wrong one; both must be 401.
            await Post("DataHubV2/GetEvents", new { EventType = "T" }, HttpStatusCode.Unauthorized, anonymous);
            anonymous.DefaultRequestHeaders.Add("AuthToken", "wrong");
            await Post("DataHubV2/GetEvents", new { EventType = "T" }, HttpStatusCode.Unauthorized, anonymous);
            // Even with the correct shared secret, CleanUp answers 401. The JWT test below shows
            // 403 for a device JWT and 200 for the system MAT's JWT.
            await Post("DataHubV2/CleanUp", new { }, HttpStatusCode.Unauthorized);
        }

        [Fact]
        public async Task V1_TokenInBody_SendAndGet_AndErrorPaths()
        {
            var anonymous = _Factory.CreateClient();
            // Version 1 route: the credential travels in the body, and the client has no header.
            // SendEventV2 answers 204.
            await Post("DataHub/SendEventV2", new { AuthToken = DataHubFactory.Secret, MandantToken = _Mandant, FromIdentityToken = "dev1", EventType = "HeartbeatModel", EventData = "{}" }, HttpStatusCode.NoContent, anonymous);
            // EventFrom at DateTime.MinValue, so no time bound excludes the event.
            var events = await Post("DataHub/GetAllEventsV5", new { AuthToken = DataHubFactory.Secret, MandantToken = _Mandant, EventType = "HeartbeatModel", EventFrom = DateTime.MinValue }, client: anonymous);
            Assert.Equal("dev1", (string)Assert.Single(events)["IdentityToken"]);

            // A wrong body token gives 401. A MessageToken that does not parse as a GUID gives
            // 400.
            await Post("DataHub/GetAllEventsV5", new { AuthToken = "wrong", MandantToken = _Mandant, EventType = "HeartbeatModel" }, HttpStatusCode.Unauthorized, anonymous);
            await Post("DataHub/GetMessage", new { AuthToken = DataHubFactory.Secret, MessageToken = "no-guid", MandantToken = _Mandant }, HttpStatusCode.BadRequest, anonymous);
        }

        /// <summary>
        /// Calls AuthenticateMATV3 over real HTTP, since the authentication app runs on Kestrel and
        /// not on the test server. Returns a test-server client that sends the reply's Jwt field in
        /// a "Jwt" header instead of AuthToken.
        /// </summary>
        private async Task<HttpClient> JwtClient(string matSecret)
        {
            var response = await new HttpClient().PostAsJsonAsync(new Uri(new Uri(DataHubFactory.Address(_Factory.Auth)), "api/Authentication/AuthenticateMATV3"),
                new { MandantAccessTokenSecret = matSecret, MandantToken = DataHubFactory.Mandant });
            var client = _Factory.CreateClient();
            client.DefaultRequestHeaders.Add("Jwt", (string)JToken.Parse(await response.Content.ReadAsStringAsync())["Jwt"]);
            return client;
        }

        [Fact]
        public async Task V2_WithJwt_SendAndGet_CleanUpOnlyForScriptMATSystem()
        {
            var device = await JwtClient("DevSecret");
            await Post("DataHubV2/SendEvents", new { FromIdentityToken = "SN1", EventType = "HeartbeatModel", MandantToken = DataHubFactory.Mandant, EventData = new[] { new { Data = "jwt" } } }, client: device);
            // IdentityToken SN1 together with LatestOnly narrows the result to the event this test
            // just sent.
            var events = await Post("DataHubV2/GetEvents", new { EventType = "HeartbeatModel", MandantToken = DataHubFactory.Mandant, IdentityToken = "SN1", LatestOnly = true }, client: device);
            Assert.Equal("jwt", (string)Assert.Single(events)["Data"]);

            // The device's JWT is authenticated but not allowed CleanUp, so 403. The system MAT's
            // JWT gets 200.
            await Post("DataHubV2/CleanUp", new { }, HttpStatusCode.Forbidden, device);
            await Post("DataHubV2/CleanUp", new { }, client: await JwtClient("SysSecret"));
        }
    }
}
