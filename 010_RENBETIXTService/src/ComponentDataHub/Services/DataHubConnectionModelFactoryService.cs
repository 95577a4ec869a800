/*
 * Creates a DataHubConnectionModel from a TerminalAuthenticationModel and rejects null with
 * ArgumentNullException. DataHubConnectionLegacyService calls it when a terminal first gets a
 * connection and again when its connection type changes.
 */
using RENBETIX.Extensions.Signing.RSA.Abstracts.Interfaces;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.ComponentDataHub.Interfaces;
using RENBETIX.TService.ComponentDataHub.Interfaces.Models;
using System;

namespace RENBETIX.TService.ComponentDataHub.Services
{
    public class DataHubConnectionModelFactoryService : IDataHubConnectionModelFactoryService
    {
        public DataHubConnectionModel Create(TerminalAuthenticationModel terminalAuthenticationModel)
        {
            if (terminalAuthenticationModel == null) throw new ArgumentNullException(nameof(terminalAuthenticationModel));

            return new DataHubConnectionModel(terminalAuthenticationModel);
        }
    }
}
