/*
 * Configures the syslog logging target only when syslogEnabled is set in the system configuration,
 * leaving logging unchanged otherwise.
 */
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
        static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static void InitSyslogTarget()
        {
            if (AppConfig.Instance.SystemConfig.syslogEnabled)
            {
                ConfigureSyslogTarget();
            }
        }
    }
}
