/*
 * Writes paired trace lines at the start and end of a method, naming the method without the caller
 * passing its name.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace RENBETIX.Extensions.Logging.Extensions
{
    /// <summary>
    /// Trace-Ausgaben beim Betreten und Verlassen einer Methode
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// CallerMemberName makes the compiler pass the calling member, so a call inside GetJwt
        /// logs "Enter GetJwt".
        /// </summary>
        public static void LogTraceEnter(this ILogger logger, [CallerMemberName] string memberName = "")
        {
            logger.LogTrace($"Enter {memberName}");
        }

        public static void LogTraceLeave(this ILogger logger, [CallerMemberName] string memberName = "")
        {
            logger.LogTrace($"Leave {memberName}");
        }
    }
}
