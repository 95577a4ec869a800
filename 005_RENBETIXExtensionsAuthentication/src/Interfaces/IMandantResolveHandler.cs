using System;

namespace RENBETIX.Extensions.Authentication.Abstracts.Interfaces
{
    /// <summary>
    /// Interface, mit dem ein anderes Projekt die Mandantenermittlung durchführen kann.
    /// </summary>
    public interface IMandantResolveHandler
    {
        /// <summary>
        /// Löst den Mandanten anhand des Mandantentokens auf
        /// </summary>
        Guid? Resolve(String mandantToken);
    }
}
