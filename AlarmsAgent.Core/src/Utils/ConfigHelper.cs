using AlarmsAgent.Common.Config;
using RestModel.Response;
using System.Collections.Generic;
using System.Reflection;

namespace AlarmsAgent.Core.Utils
{
    /// <summary>
    /// Lists the values of a configuration section under the property names that PUT
    /// api/config/system takes.
    /// </summary>
    public class ConfigHelper
    {
        public List<ConfigItem> GetConfigItems(CustomConfigurationSection section)
        {
            List<ConfigItem> items = new List<ConfigItem>();

            foreach (PropertyInfo property in section.GetConfigurablePropeties())
            {
                items.Add(new ConfigItem
                {
                    Name = property.Name,
                    Value = section.GetValue(property.Name)?.ToString(),
                    DefaultValue = section.GetDefaultValue(property.Name)?.ToString()
                });
            }

            return items;
        }
    }
}
