/*
 * Holds no settings. Its constructor and Dispose do nothing, and PowerShellHost only requires a
 * non-null instance.
 */
using System;
using NLog;

namespace TeamsSbaConfig.PowerShellHosting
{
    public class PowerShellHostSettings : IDisposable
    {
        #region members
        private static readonly Logger log = NLog.LogManager.GetCurrentClassLogger();
        #endregion members

        public PowerShellHostSettings()
        {
        }

        public void Dispose()
        {
        }
    }
}
