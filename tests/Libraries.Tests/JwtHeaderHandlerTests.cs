/*
 * Checks that AppAuthenticationMessageHandler, placed in front of a capturing inner handler,
 * copies the JWT from its cached-JWT source into the request's Jwt header.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;
using RENBETIX.Extensions.HttpClient.Handlers;
using Xunit;

namespace Libraries.Tests
{
    public class JwtHeaderHandlerTests
    {
        private class CachedJwt : IApplicationAuthenticationGetCachedJwtHandler
        {
            /// <summary>
            /// Fixed value, so the header can be compared exactly.
            /// </summary>
            public string GetCachedJwt() => "app.jwt.value";
        }

        private class Capture : HttpMessageHandler
        {
            public HttpRequestMessage Request;

            /// <summary>
            /// Keeps the request and answers 200 without any network, so the test sees the headers
            /// as they left the handler chain.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Request = request;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
            }
        }

        [Fact]
        public async Task AppAuthenticationHandler_PutsCachedJwtIntoJwtHeader()
        {
            var capture = new Capture();
            using (var invoker = new HttpMessageInvoker(new AppAuthenticationMessageHandler(new CachedJwt()) { InnerHandler = capture }))
            {
                await invoker.SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/x"), CancellationToken.None);
            }

            // Single also checks that exactly one Jwt value was added.
            Assert.Equal("app.jwt.value", capture.Request.Headers.GetValues("Jwt").Single());
        }
    }
}
