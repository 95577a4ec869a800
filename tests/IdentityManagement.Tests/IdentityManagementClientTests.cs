using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using IdentityManagement.Client;
using IdentityManagement.Client.Extensions;
using IdentityManagement.Service.NSwag;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace IdentityManagement.Tests
{
    /// <summary>
    /// The identity-management stand-in on a free port with its own data file; the authentication
    /// service's key endpoint is played by a local app holding a test RSA key.
    /// </summary>
    public class IdmFixture : IAsyncLifetime
    {
        public RSA Key { get; } = RSA.Create(2048);
        public Uri IdmUrl { get; private set; }
        private WebApplication _auth, _idm;

        public async Task InitializeAsync()
        {
            _auth = WebApplication.Create(new[] { "--urls=http://127.0.0.1:0" });
            _auth.MapGet("/api/Authentication/GetValidationCert", () => Key.ToXmlString(false));
            await _auth.StartAsync();
            _idm = IdentityManagementStandIn.Program.Build(new[] { "--urls=http://127.0.0.1:0", "--AuthenticationServiceUrl=" + _auth.Urls.First() + "/" });
            await _idm.StartAsync();
            IdmUrl = new Uri(_idm.Urls.First() + "/");
        }

        public async Task DisposeAsync()
        {
            await _idm.StopAsync();
            await _auth.StopAsync();
        }

        public string Jwt(RSA key) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: new[] { new System.Security.Claims.Claim("MandantToken", "DefaultMandantToken") },
            expires: DateTime.UtcNow.AddHours(1),
            signingCredentials: new SigningCredentials(new RsaSecurityKey(key), SecurityAlgorithms.RsaSha256)));
    }

    public class IdentityManagementClientTests : IClassFixture<IdmFixture>
    {
        private readonly IdmFixture _fixture;

        public IdentityManagementClientTests(IdmFixture fixture) => _fixture = fixture;

        [Fact]
        public void GetService_WithoutToken_ReturnsAuthenticationServiceUrl()
        {
            var client = new IdentityManagementClient(_fixture.IdmUrl, new HttpClient());

            Assert.Equal("http://127.0.0.1:5101/", client.GetService("Authentication.Service.v1").ConnectionUrl);
        }

        [Fact]
        public void GetServicesByCategoryForMandantV2_WithJwt_ReturnsDataHubUrlsOfThatMandantOnly()
        {
#pragma warning disable CS0618 // the constructor 010 uses
            var client = new IdentityManagementClient(_fixture.IdmUrl, new HttpClient(), _fixture.Jwt(_fixture.Key), true);
#pragma warning restore CS0618

            var services = client.GetServicesByCategoryForMandantV2("DataHub.Default.Category", "DefaultMandantToken", false);

            Assert.Equal(new[] { "http://127.0.0.1:5100/" }, services.Select(s => s.ConnectionUrl));
            Assert.Empty(client.GetServicesByCategoryForMandantV2("DataHub.Default.Category", "OtherMandant", false));
        }

        [Fact]
        public void UnknownServiceOrMissingOrForeignJwt_ThrowsApiException()
        {
            var anonymous = new IdentityManagementClient(_fixture.IdmUrl, new HttpClient());
#pragma warning disable CS0618
            var foreign = new IdentityManagementClient(_fixture.IdmUrl, new HttpClient(), _fixture.Jwt(RSA.Create(2048)), true);
#pragma warning restore CS0618

            Assert.Equal(404, Assert.Throws<ApiException>(() => anonymous.GetService("Unknown.Service")).StatusCode);
            Assert.Equal(401, Assert.Throws<ApiException>(() => anonymous.GetServicesByCategoryForMandantV2("DataHub.WebApp", "DefaultMandantToken")).StatusCode);
            Assert.Equal(401, Assert.Throws<ApiException>(() => foreign.GetServicesByCategoryForMandantV2("DataHub.WebApp", "DefaultMandantToken")).StatusCode);
        }

        [Fact]
        public void AddRENBETIXIdentityManagementClient_AsDataHubRegistersIt_ClientUsesConfiguredUrl()
        {
            var services = new ServiceCollection();
            services.AddRENBETIXIdentityManagementClient(options => options.IdentityManagementServiceUrl = _fixture.IdmUrl);
            using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
            using var scope = provider.CreateScope();

            var client = scope.ServiceProvider.GetRequiredService<IdentityManagementClient>();

            Assert.Equal("http://127.0.0.1:5101/", client.GetService("Authentication.Service.v1").ConnectionUrl);
        }
    }
}
