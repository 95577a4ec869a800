/*
 * Adds the same "Jwt" header as the application handler, but takes the token from an HTTP-context
 * JWT source, then passes the request down the pipeline.
 */
using RENBETIX.Extensions.HttpContext.Abstract.Interfaces;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RENBETIX.Extensions.HttpClient.Handlers
{
    public class AuthenticationMessageHandler : DelegatingHandler
    {
        private readonly IHttpContextGetJwtHandler _HttpContextGetJwtHandler;

        public AuthenticationMessageHandler(IHttpContextGetJwtHandler httpContextGetJwtHandler)
        {
            // A missing dependency fails when the handler is built, not on the first send.
            _HttpContextGetJwtHandler = httpContextGetJwtHandler ?? throw new System.ArgumentNullException(nameof(httpContextGetJwtHandler));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var jwt = _HttpContextGetJwtHandler.GetJwt();

            request.Headers.Add("Jwt", jwt);

            // ConfigureAwait(false) skips resuming on a captured synchronization context, since no
            // work follows the await.
            return await base
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
