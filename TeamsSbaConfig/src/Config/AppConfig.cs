/*
 * Loads this executable's configuration file, exposes its "System" section as a SystemConfig, and
 * writes edits back to the file. Instance creates the single AppConfig on first use, under a lock.
 * Its constructor calls Refresh, which reopens the file and reads the section, logging and
 * rethrowing any failure. Save writes the file and then calls Refresh.
 */
using System;
using System.Configuration;
using NLog;
using TeamsSbaConfig.WebServer.Authentication;
using TeamsSbaConfig.Controllers;

namespace TeamsSbaConfig.Config
{
    sealed class AppConfig
    {
        static private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Marked volatile so that the unlocked null check in Instance sees a fully constructed
        /// object published by another thread.
        /// </summary>
        private static volatile AppConfig _instance = null;
        private static object _syncRoot = new object();

        private System.Configuration.Configuration _configuration;

        private SystemConfig _systemConfig;
        public SystemConfig SystemConfig
        {
            get { return _systemConfig; }
        }

        #region Lifetime

        private AppConfig()
        {
            Refresh();
        }

        /// <summary>
        /// Refreshes the configuration sections.
        /// </summary>
        public void Refresh()
        {
            _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string sectionName = null;
            try
            {
                sectionName = "System";
                // GetSection returns null for a missing section rather than throwing, so the check
                // below turns that case into an exception.
                _systemConfig = (SystemConfig)_configuration.GetSection(sectionName);
                if (_systemConfig == null)
                {
                    throw new ConfigurationErrorsException("Null configuration section: " + sectionName);
                }

                _systemConfig.LogValues();
            }
            catch (Exception ex)
            {
                log.Fatal(ex, "Error getting configuration section: '{0}'", sectionName);
                throw;
            }
        }
        #endregion
        #region Singleton

        public static AppConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance while this one waited.
                        if (_instance == null)
                        {

                            try
                            {
                                // If the constructor throws, _instance stays null, so the next
                                // access to Instance tries again.
                                _instance = new AppConfig();
                            }
                            catch (Exception ex)
                            {
                                log.Fatal(ex, "Configuration error");
                                throw;
                            }
                        }
                     }
                }
  
                return _instance;
            }
        }
         #endregion
        /// <summary>
        /// Save to the underlying config file for this executable,
        /// then reload the configuration sections.
        /// </summary>
        public void Save()
        {
            try
            {
                // Minimal mode writes only modified values. Refresh then replaces _configuration
                // and _systemConfig with new objects, so callers holding the old SystemConfig keep
                // the object from before the save.
                _configuration.Save(ConfigurationSaveMode.Minimal); log.Info("Saving new configuration settings"); Refresh();
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so callers can tell that the save failed.
                log.Error(ex, "Configuration save error");
                throw;
            }
        }
    }
}
