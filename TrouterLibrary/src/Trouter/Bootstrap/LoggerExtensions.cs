/*
 * Logs a legacy-path hit as an Information event whose state is three named key/value pairs, and
 * skips all work, including building the array, when that level is off.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace TrouterLibrary.Trouter.Bootstrap
{
    internal static class LoggerExtensions
    {
        private static readonly EventId _legacyPathHitEventId = new EventId(0, "LegacyPathHit");

        public static void LegacyPathHit(this ILogger logger, string pathName, string requestPath, string trouterClientHeader)
        {
            if (!logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            var state = new[]
            {
                new KeyValuePair<string, object>("pathName", pathName),
                new KeyValuePair<string, object>("requestPath", requestPath),
                new KeyValuePair<string, object>("trouterClientHeader", trouterClientHeader),
            };

            // The formatter returns an empty string, so the entry has no message text; only event
            // id 0 and the three state values describe it.
            logger.Log(LogLevel.Information, _legacyPathHitEventId, state, null, (s, e) => string.Empty);
        }
    }
}
