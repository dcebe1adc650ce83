using System.Configuration;
using NLog;

namespace PublicOvocConnectorService.Config
{
    /// <summary>
    /// Base of the configuration sections: logs where a section comes from and the values that
    /// differ from their defaults.
    /// </summary>
    public class CustomConfigurationSection : ConfigurationSection
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public void LogValues()
        {
            string sectionName = SectionInformation.Name;
            log.Debug("Configuration section: '{0}' source: '{1}'", sectionName, ElementInformation.Source);
            foreach (PropertyInformation prop in ElementInformation.Properties)
            {
                if (prop.ValueOrigin == PropertyValueOrigin.Default)
                {
                    log.Debug("'{0}.{1}'='{2}' (default value)", sectionName, prop.Name, prop.Value);
                }
                else if (!Equals(prop.Value, prop.DefaultValue))
                {
                    log.Info("'{0}.{1}'='{2}' (overriding default value '{3}')", sectionName, prop.Name, prop.Value, prop.DefaultValue);
                }
            }
        }
    }
}
