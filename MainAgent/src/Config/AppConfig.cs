/*
 * Loads the "System" section of the executable's configuration into one lazily created,
 * process-wide AppConfig and lets callers write edits back. Instance builds it once under a lock,
 * and the constructor calls Refresh. Refresh reopens the configuration file, casts the section to
 * SystemConfig and logs its values. Save writes the open Configuration to disk and then calls
 * Refresh, so SystemConfig is a new object afterwards and references taken earlier still point at
 * the old one.
 */
using System;
using System.Configuration;
using NLog;
using MainAgent.Extensions;

namespace MainAgent.Config
{
    internal sealed class AppConfig
    {
        private readonly static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// volatile makes sure the unlocked null check in Instance sees only a fully built object
        /// published by another thread.
        /// </summary>
        private static volatile AppConfig _instance = null;
        private static object _syncRoot = new object();

        private Configuration _configuration;

        private SystemConfig _systemConfig;
        public SystemConfig SystemConfig { get { return _systemConfig; } }

        private AppConfig() 
        {
            Refresh();
        }

        public void Refresh()
        {
            // The file is reopened on every call, so edits that were never saved on the previous
            // Configuration object are dropped and what is on disk is read.
            _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string sectionName = null;
            try
            {
                // This is set before GetSection so that the catch block can name the section that
                // failed.
                sectionName = "System";
                _systemConfig = (SystemConfig)_configuration.GetSection(sectionName);
                if (_systemConfig == null)
                {
                    throw new ConfigurationErrorsException("Null configuration section: " + sectionName);
                }

                _systemConfig.LogValues();

            }
            catch (Exception ex)
            {
                // Switching NLog default configuration exception handling. Regardless the value of 'throwExceptions' 
                // configuration attribute, an exception will be thrown to the caller
                log.FatalException(ex, "Error getting configuration section: '{0}'", new object[] { sectionName });
                throw;
            }
        }

        #region Singleton implementation

        public static AppConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                // If construction throws, _instance stays null and the next access
                                // tries the load again.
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

        public void Save()
        {

            try
            {
                // Minimal writes only the properties that differ from what was loaded. A failure
                // here or in the following Refresh is logged and rethrown.
                _configuration.Save(ConfigurationSaveMode.Minimal);
                log.Info("Saving new configuration settings");
                Refresh();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Configuration save error");
                throw; // maintain all error details for the caller whatever it is
            }

        }

    }
}
