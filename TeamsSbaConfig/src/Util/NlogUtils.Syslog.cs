using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using TeamsSbaConfig.Config;

namespace TeamsSbaConfig.Util
{
    static partial class NlogUtils
    {
        private const string SyslogTargetName = "syslog";

        /// <summary>
        /// Sends the log (Info and above) to syslogServer:syslogPort over UDP as syslog messages when
        /// syslogEnabled is set, and stops sending when it is not; the rest of the logging
        /// configuration is kept.
        /// </summary>
        public static void ConfigureSyslogTarget()
        {
            SystemConfig config = AppConfig.Instance.SystemConfig;
            LoggingConfiguration logging = LogManager.Configuration ?? new LoggingConfiguration();
            logging.RemoveTarget(SyslogTargetName);

            if (config.syslogEnabled)
            {
                var syslog = new NetworkTarget(SyslogTargetName + "_udp")
                {
                    Address = $"udp://{config.syslogServer}:{config.syslogPort}",
                    Layout = new SyslogLayout { Rfc5424 = true }
                };
                logging.AddRule(LogLevel.Info, LogLevel.Fatal, new AsyncTargetWrapper(SyslogTargetName, syslog));
            }

            LogManager.Configuration = logging;
            log.Info("Syslog {0}", config.syslogEnabled ? $"sent to {config.syslogServer}:{config.syslogPort}" : "disabled");
        }
    }
}
