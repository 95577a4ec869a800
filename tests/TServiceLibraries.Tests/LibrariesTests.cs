// The TService's DataHub client against the DataHub service (008) in the test host, the RSA signing
// of profile documents and the ZE profile XML, all from the sources in 010_RENBETIXTService/src/Libraries.
using System.Security.Cryptography;
using System.Text;
using DataHub.Client;
using DataHub.Service.NSwag;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RENBETIX.Extensions.Signing.RSA.Services;
using RENBETIX.Extensions.ZEProfil.Services;
using Xunit;

namespace TServiceLibraries.Tests
{
    public class DataHubHost : WebApplicationFactory<DataHub.Service.Program>
    {
        public const string Secret = "tservice-test-secret";
        private readonly WebApplication _Idm = IdentityManagementStandIn.Program.Build(new[]
            { "--Urls=http://127.0.0.1:0", "--DataFile=services.json", "--AuthenticationServiceUrl=http://127.0.0.1:5101/" });

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            _Idm.StartAsync().GetAwaiter().GetResult();
            builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:DataHubSqlite"] = $"Data Source={Path.Combine(Path.GetTempPath(), $"tservice-datahub-{Guid.NewGuid():N}.db")}",
                ["IdentityManagementServiceConnection"] = _Idm.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/",
                ["AuthSecret"] = Secret
            }));
        }

        public override async ValueTask DisposeAsync()
        {
            await base.DisposeAsync();
            await _Idm.DisposeAsync();
        }

        public DataHubV2Client Client(string secret) => new DataHubV2Client(Server.BaseAddress, CreateClient(), secret, false);
    }

    public class DataHubV2ClientTests : IClassFixture<DataHubHost>
    {
        private readonly DataHubHost _Host;
        public DataHubV2ClientTests(DataHubHost host) => _Host = host;

        [Fact]
        public void SendEvents_WithAuthSecret_EventCanBeReadBackByTag()
        {
            var mandant = Guid.NewGuid().ToString();
            var client = _Host.Client(DataHubHost.Secret);

            client.SendEvents("SN-1://TS", "BuchungModel", new List<DataHubSendEventsDataModel>
                { new DataHubSendEventsDataModel { Data = "{\"Typ\":1}", Tag = "person-1", TimeStamp = DateTimeOffset.UtcNow } }, mandant);
            var events = client.GetEvents("BuchungModel", mandantToken: mandant, tags: new List<string> { "person-1" });

            var stored = Assert.Single(events);
            Assert.Equal("SN-1://TS", stored.IdentityToken);
            Assert.Equal("{\"Typ\":1}", stored.Data);
        }

        [Fact]
        public void GetMessages_WithWrongSecret_ThrowsApiException401()
        {
            var ex = Assert.Throws<ApiException>(() => _Host.Client("wrong").GetMessages("SN-1", "DCFCheckConn", DateTime.UtcNow, "DefaultMandantToken", true));
            Assert.Equal(401, ex.StatusCode);
        }
    }

    public class ProfileDocumentTests
    {
        [Fact]
        public void VerifyBuffer_SignedDocument_IsValidUntilChanged()
        {
            using var rsa = RSA.Create(2048);
            var signed = RSASigningService.SignBuffer(rsa.ToXmlString(true), Encoding.UTF8.GetBytes("<ZEProfil />"));

            var result = RSASigningService.VerifyBuffer(rsa.ToXmlString(false), signed);
            Assert.True(result.Status);
            Assert.Equal("<ZEProfil />", Encoding.UTF8.GetString(result.BufferSign));

            signed[signed.Length - 2] ^= 1;
            Assert.False(RSASigningService.VerifyBuffer(rsa.ToXmlString(false), signed).Status);
        }

        [Fact]
        public void Load_CustomProfileWithDuplicateAction_FailsWithError()
        {
            const string xml = "<ZEProfil><Version>2.0</Version><ZEBuchungAktionList>"
                + "<ZEBuchungAktionModel><Name>Kommen</Name><Type>9</Type></ZEBuchungAktionModel>"
                + "<ZEBuchungAktionModel><Name>Kommen</Name><Type>10</Type></ZEBuchungAktionModel>"
                + "</ZEBuchungAktionList></ZEProfil>";

            var loaded = ProfilService.Load(Encoding.UTF8.GetBytes(xml), true);

            Assert.False(loaded.IsSuccess);
            Assert.Contains(loaded.Messages, m => m.Code == "ZE03");
            Assert.Equal(new Version(2, 0), loaded.ZEProfil.Version);
        }
    }
}
