using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;

namespace DataHub.Service.BusinessLayer.Handler
{
    /// <summary>
    /// Mandant tokens are the mandant's id as text; a token that is no id resolves to null.
    /// </summary>
    public class MandantResolveHandler : IMandantResolveHandler
    {
        public Guid? Resolve(string mandantToken)
        {
            return Guid.TryParse(mandantToken, out var mandantId) ? mandantId : null;
        }
    }
}
