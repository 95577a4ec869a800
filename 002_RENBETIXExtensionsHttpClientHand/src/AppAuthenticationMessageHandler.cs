/*
 * Adds a custom "Jwt" header to each outgoing HttpClient request, with the value taken from a
 * cached application token source, then passes the request to the next handler in the pipeline.
 */
using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RENBETIX.Extensions.HttpClient.Handlers
{
    public class AppAuthenticationMessageHandler : DelegatingHandler
    {
        private readonly IApplicationAuthenticationGetCachedJwtHandler _AppAuthenticationCachedJwtHandler;

        public AppAuthenticationMessageHandler(IApplicationAuthenticationGetCachedJwtHandler appAuthenticationGetCachedJwtHandler)
        {
            _AppAuthenticationCachedJwtHandler = appAuthenticationGetCachedJwtHandler 
                ?? throw new System.ArgumentNullException(nameof(appAuthenticationGetCachedJwtHandler));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token is read on every send, so each request carries whatever the cache holds at
            // that moment.
            var jwt = _AppAuthenticationCachedJwtHandler.GetCachedJwt();

            // Add appends rather than replaces, so a request that already has a Jwt header is sent
            // with both values.
            request.Headers.Add("Jwt", jwt);

            return await base
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
