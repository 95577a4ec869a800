/*
 * Contract for fetching the full list of known endpoints as the client model, with cancellation
 * support.
 */
using IdentityManagement.Client.Models.KnownEndpoints;
using System.Threading;
using System.Threading.Tasks;

namespace IdentityManagement.Client.Interfaces.Clients
{
    public interface IKnownEndpointsApiClient
    {
        Task<KnownEndpointsGetAllResponseApiClientModel> GetAllAsync(CancellationToken cancellationToken);
    }
}
