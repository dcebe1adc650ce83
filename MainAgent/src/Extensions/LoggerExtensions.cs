using NLog;
using System;

namespace MainAgent.Extensions
{
    /// <summary>
    /// Logs an exception with a formatted message at the named level.
    /// </summary>
    public static class LoggerExtensions
    {
        public static void FatalException(this Logger log, Exception ex, string message, params object[] args)
        {
            log.Fatal(ex, message, args);
        }

        public static void WarnException(this Logger log, Exception ex, string message, params object[] args)
        {
            log.Warn(ex, message, args);
        }
    }
}
