/*
 * Registers the signing-key fetcher and the JWT validator as singletons, so the key and validation
 * parameters are cached for the container's lifetime.
 */
using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;
using RENBETIX.Extensions.Authentication.Handlers;
using Microsoft.Extensions.DependencyInjection;

namespace RENBETIX.Extensions.Authentication.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// PublicSigningKeyGetHandler needs an AuthenticationClient registered elsewhere; it is
        /// resolved only on the first key fetch. The container disposes the IDisposable validator
        /// when the provider is disposed.
        /// </summary>
        public static IServiceCollection AddCTIJWTValidation(this IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<IPublicSigningKeyGetHandler, PublicSigningKeyGetHandler>();
            serviceCollection.AddSingleton<IJWTTokenValidateHandler, JWTTokenValidateHandler>();
            return serviceCollection;
        }
    }
}
