using System;
using System.Configuration;
using NLog;

namespace PublicOvocConnectorService.Config
{
    /// <summary>
    /// Process-wide holder for the exe configuration file and its "System" section.
    /// </summary>
    internal sealed class AppConfig
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private static volatile AppConfig _instance = null;
        private static object _syncRoot = new object();

        private Configuration _configuration;

        private SystemConfig _systemConfig;
        public SystemConfig SystemConfig { get { return _systemConfig; } }

        private AppConfig()
        {
            Refresh();
        }

        /// <summary>
        /// Reopens the exe configuration from disk; a missing "System" section is logged and
        /// rethrown.
        /// </summary>
        public void Refresh()
        {
            string sectionName = "System";
            try
            {
                _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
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
                            _instance = new AppConfig();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Writes the changed values to the file, then reads it again, which replaces SystemConfig.
        /// </summary>
        public void Save()
        {
            try
            {
                _configuration.Save(ConfigurationSaveMode.Minimal);
                log.Info("Saving new configuration settings");
                Refresh();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Configuration save error");
                throw;
            }
        }
    }
}
