/*
 * Lazily builds one process-wide AppConfig that opens the executable's configuration file and
 * loads its `System` section as SystemConfig. Refresh reopens the file and replaces both the
 * Configuration and the SystemConfig objects, so references taken earlier keep the old values.
 * Save writes the open Configuration and then calls Refresh.
 */
using System;
using System.Configuration;
using NLog;

namespace AlarmsAgent.Common.Config
{
    public sealed class AppConfig
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Marked volatile so that a thread passing the unlocked null check sees a fully built
        /// instance.
        /// </summary>
        private static volatile AppConfig _instance = null;
        private static object _syncRoot = new Object();

        private Configuration _configuration;

        public SystemConfig SystemConfig { get { return _systemConfig; } }
        
        private SystemConfig _systemConfig;

        private AppConfig() { Refresh(); }

        public void Refresh()
        {
            String nameOfConfigSection = null;
            try
            {
                _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                nameOfConfigSection = "System";
                _systemConfig = (SystemConfig)_configuration.GetSection(nameOfConfigSection);
                // A missing section makes GetSection return null, which is turned into an
                // exception here. A section of another type fails the cast instead.
                if (_systemConfig == null) { throw new ConfigurationErrorsException("Null configuration section: " + nameOfConfigSection); }

                _systemConfig.LogValues();
            }
            catch (Exception e)
            {
                log.Fatal(e, String.Format("Error getting configuration section: '{0}'", nameOfConfigSection));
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
                            // A failing constructor leaves _instance null, so the next access
                            // tries the load again.
                            try { _instance = new AppConfig(); }
                            catch (Exception e)
                            {
                                log.Fatal(e, "Configuration error");
                                throw;
                            }
                        }
                    }
                }
                return _instance;
            }
        }

        public void Save()
        {
            try
            {
                // Errors here, including those from the Refresh call, are logged and not rethrown.
                _configuration.Save(ConfigurationSaveMode.Minimal);
                log.Info("Saving new configuration settings");

                Refresh();
            }
            catch (Exception e) { log.Error(e, "Configuration save error"); }
        }
    }
}
