/*
 * Builds an HTTP client whose customisation step points it at the authentication service. The step
 * resolves the identity-management URL resolver from the Unity container, asks it for the
 * authentication service URL and stores that URL as the configuration's BaseAddress. A missing
 * resolver or a blank URL throws, so no configuration is returned without a base address.
 */
using System;
using Authentication.Client.Interfaces;
using RENBETIX.Extensions.ClientCore.Abstracts.HttpClientBuilder;
using RENBETIX.Extensions.ClientCore.Abstracts.Models;
using RENBETIX.Extensions.ClientCore.HttpClientBuilder;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.Configuration;
using Unity;

namespace TService.HttpClientBuilders
{
    internal class AuthenticationHttpClientBuilder : BaseHttpClientBuilder, IAuthenticationHttpClientBuilder
    {
        public AuthenticationHttpClientBuilder()
        {
            // The URL is looked up each time this function is invoked, not when the builder is
            // constructed.
            OnCustomizeFunc = (serviceProvider, Client, baseConfiguration) =>
                {
                    IIdentityManagementUrlResolverClientServiceV2? idmUrlResolverService = UnityConfig.GetConfiguredContainer().Resolve<IIdentityManagementUrlResolverClientServiceV2>();

                    if (idmUrlResolverService == null)
                    {
                        throw new ArgumentNullException(nameof(idmUrlResolverService));
                    }

                    string? authServiceUrl = idmUrlResolverService.GetServiceAuthenticationServiceUrl();

                    // A URL made only of whitespace counts as missing.
                    if (string.IsNullOrWhiteSpace(authServiceUrl))
                    {
                        throw new ArgumentNullException(nameof(authServiceUrl));
                    }

                    baseConfiguration.BaseAddress = authServiceUrl;

                    return baseConfiguration;
                }
            ;
        }
    }
}
