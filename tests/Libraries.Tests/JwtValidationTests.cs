/*
 * Checks how the JWT validator rates tokens signed inside the test. The constructor serves the
 * public half of a per-instance RSA key from an HttpListener on a free loopback port. It then
 * registers the authentication client with that address and the JWT validation services. Each
 * theory row signs a token with chosen expiry, using either that key or a foreign one, and
 * compares the validation result and the auto-logout flag. xUnit creates one instance per row, so
 * each row gets its own key, listener and provider, released in Dispose.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Authentication.Client.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using RENBETIX.Extensions.Authentication.Abstracts.Enums;
using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;
using RENBETIX.Extensions.Authentication.Extensions;
using Xunit;

namespace Libraries.Tests
{
    /// <summary>
    /// 007's validator fetches the key through 006's AuthenticationClient from an in-test listener that answers GetValidationCert.
    /// </summary>
    public class JwtValidationTests : IDisposable
    {
        /// <summary>
        /// The public part is served to the validator; the private part signs the tokens meant to
        /// pass the signature check.
        /// </summary>
        private readonly RSACryptoServiceProvider _ServiceKey = new RSACryptoServiceProvider(2048);
        private readonly HttpListener _Listener = new HttpListener();
        private readonly ServiceProvider _Provider;

        public JwtValidationTests()
        {
            // Binding port 0 yields a free port number. The probe is stopped so HttpListener can
            // take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();

            _Listener.Prefixes.Add(url);
            _Listener.Start();
            Task.Run(async () =>
            {
                while (_Listener.IsListening)
                {
                    var context = await _Listener.GetContextAsync();
                    // The certificate path gets 200 with the key's public XML wrapped in quotes as
                    // a JSON string. Every other path gets 404 with an empty body.
                    bool isCert = context.Request.Url.AbsolutePath == "/api/Authentication/GetValidationCert";
                    context.Response.StatusCode = isCert ? 200 : 404;
                    var body = Encoding.UTF8.GetBytes(isCert ? "\"" + _ServiceKey.ToXmlString(false) + "\"" : "");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            var services = new ServiceCollection().AddLogging();
            services.AddRENBETIXAuthenticationClient((sp, options) => options.AuthenticationServiceUrl = new Uri(url));
            services.AddCTIJWTValidation();
            _Provider = services.BuildServiceProvider();
        }

        /// <summary>
        /// Rows: 120 minutes left is Valid, but 30 minutes left is already RefreshRequired. A token
        /// expired 30 days ago is RefreshRequired with auto-logout. A foreign signature is Invalid.
        /// </summary>
        [Theory]
        [InlineData(120, false, JWTValidationResultEnum.Valid)]
        [InlineData(30, false, JWTValidationResultEnum.RefreshRequired)]
        [InlineData(-30 * 24 * 60, false, JWTValidationResultEnum.RefreshRequired)]
        [InlineData(120, true, JWTValidationResultEnum.Invalid)]
        public void Validate_ReportsByExpiryAndSignature(int minutesLeft, bool foreignKey, JWTValidationResultEnum expected)
        {
            using (var foreign = new RSACryptoServiceProvider(2048))
            {
                // notBefore is expires minus max(minutesLeft, 0) minus 60 minutes. For 120 that
                // gives now minus 60 minutes. For minus 43200 it lies an hour before expiry, so
                // the whole lifetime is in the past.
                var expires = DateTime.UtcNow.AddMinutes(minutesLeft);
                var jwt = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("test", null, new[] { new Claim("Version", "5") },
                    expires.AddMinutes(-Math.Max(minutesLeft, 0) - 60), expires, new SigningCredentials(new RsaSecurityKey(foreignKey ? foreign : _ServiceKey), SecurityAlgorithms.RsaSha256)));

                var result = _Provider.GetRequiredService<IJWTTokenValidateHandler>().Validate(jwt);

                Assert.Equal(expected, result.ValidationResult);
                // Auto-logout is expected only when the token expired more than 29 days ago, which
                // among these rows is the 30-day case.
                Assert.Equal(minutesLeft < -29 * 24 * 60, result.AutoLogoutRequired);
            }
        }

        public void Dispose()
        {
            _Provider.Dispose();
            // Closing the listener makes IsListening false, which ends the serving loop's
            // condition.
            _Listener.Close();
            _ServiceKey.Dispose();
        }
    }
}
