/*
 * Wraps an IdentityManagementClient and looks up the services registered for a tenant in a given
 * category. It checks that both lookup values are non-blank, calls the client, logs the number of
 * results and returns them. The client is fixed at construction and must not be null.
 */
using System;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using IdentityManagement.Client;
using IdentityManagement.Service.NSwag;

namespace RENBETIX.TService.ComponentDataHub.Services.ClientServices
{
    public class IdentityManagementClientService : IIdentityManagementClientService
    {
        private readonly IdentityManagementClient _IdentityManagementClient;

        public IdentityManagementClientService(IdentityManagementClient idmClient)
        {
            this._IdentityManagementClient = idmClient ?? throw new ArgumentNullException(nameof(idmClient));
        }

      

        /// <summary>
        /// Returns null when the client returns null. An empty array is passed through unchanged,
        /// so callers must handle both cases.
        /// </summary>
        public IdmServiceModel[] GetServicesByCategoryForMandantV2(string mandantToken, string category)
        {
            if (this._IdentityManagementClient == null)
            {
                throw new ArgumentNullException(nameof(this._IdentityManagementClient));
            }

            if (string.IsNullOrWhiteSpace(mandantToken))
            {
                throw new ArgumentNullException(nameof(mandantToken));
            }
            if (string.IsNullOrWhiteSpace(category))
            {
                throw new ArgumentNullException(nameof(category));
            }

      
            // The client takes category before tenant token, the reverse of this method's order,
            // and false is passed as its third argument.
            IdmServiceModel[] idmServiceModels = this._IdentityManagementClient.GetServicesByCategoryForMandantV2(category, mandantToken, false);

            // The count is empty in the log when the result is null.
            TSEnvironment.DbLogger.LogEvent(global::TService.TSLogCategories.Businesslayer | global::TService.TSLogCategories.Debug, nameof(IdentityManagementClientService), $"GetServicesByCategoryForMandant category '{category}' MandantToken '{mandantToken}' ResultCount '{idmServiceModels?.Length}'");

            if (idmServiceModels == null)
            {
                return null;
            }

            return idmServiceModels;
        }

    }
}
