using System;

namespace RENBETIX.Extensions.Authentication.Abstracts.Interfaces
{
    /// <summary>
    /// Interface zum Resolven des SigningKeys
    /// </summary>
    public interface IPublicSigningKeyGetHandler
    {
        /// <summary>
        /// Liefert den Public-Key
        /// </summary>
        String GetSigningKey();
    }
}
