/*
 * Declares an empty class whose only member is a no-op constructor.
 */
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

using TService;

namespace RENBETIX.TService.TerminalLayer.Models.Teletime
{
    class TTSDLL
    {
        public TTSDLL()
        { }

    }




}
