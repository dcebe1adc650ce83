/*
 * Adds reflection helpers on top of ConfigurationSection so that derived sections such as
 * SystemConfig can be listed, read, written, validated and logged by property name. The
 * constructor gathers one validator for each property that carries a
 * ConfigurationValidatorAttribute, and Validate looks names up in that map. The listing and
 * get/set helpers use DeclaredOnly flags on the runtime type, so they see only properties declared
 * by the derived class, not ConfigurationSection's own. SetSingleSystemConfigData converts and
 * assigns a single value, and LogValues reports which properties differ from their defaults.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;

namespace AlarmsAgent.Common.Config
{
    public class CustomConfigurationSection : ConfigurationSection
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        protected Dictionary<String, ConfigurationValidatorBase> _validatorsDict;

        protected BindingFlags _reflectionFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
        protected BindingFlags _reflectionNonPublicflags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// GetProperties() has no DeclaredOnly flag here, so inherited public properties are
        /// scanned too. A property with two validator attributes makes GetCustomAttribute throw
        /// AmbiguousMatchException.
        /// </summary>
        public CustomConfigurationSection()
        {
            _validatorsDict = new Dictionary<string, ConfigurationValidatorBase>();
            PropertyInfo[] ppties = this.GetType().GetProperties();

            foreach (PropertyInfo pty in ppties)
            {
                ConfigurationValidatorAttribute attr = (ConfigurationValidatorAttribute)Attribute.GetCustomAttribute(pty, typeof(ConfigurationValidatorAttribute));

                if (attr != null)
                {
                    // For SystemConfig, this stores an IntegerValidator with bounds 1 to 10080
                    // under EventLogsInitCheckTimerMinutesInterval.
                    _validatorsDict.Add(pty.Name, attr.ValidatorInstance);
                }
            }
        }

        public PropertyInfo[] GetConfigurablePropeties()
        {
            PropertyInfo[] properties = this.GetType().GetProperties(_reflectionFlags);
            List<PropertyInfo> result = new List<PropertyInfo>(properties.Length);

            foreach (var prop in properties)
            {
                // Properties marked [Obsolete] are left out of the result.
                object attr = Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute));

                if (attr == null)
                {
                    result.Add(prop);
                }
            }

            return result.ToArray();
        }

        public PropertyInfo[] GetConfigurableNonPublicPropeties()
        {
            PropertyInfo[] properties = this.GetType().GetProperties(_reflectionNonPublicflags);
            List<PropertyInfo> result = new List<PropertyInfo>(properties.Length);

            foreach (var prop in properties)
            {
                object attr = Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute));

                if (attr == null)
                {
                    result.Add(prop);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// returns null if no such property
        /// </summary>
        public PropertyInfo GetConfigurablePropety(string name)
        {
            // Returns null for non-public or inherited properties as well, because the flags
            // require public instance members declared on the runtime type.
            return this.GetType().GetProperty(name, _reflectionFlags);
        }

        /// <summary>
        /// returns object representing the property value.
        /// </summary>
        public object GetValue(string name)
        {
            // The name must be a public property declared on the runtime type. Any other name
            // makes GetProperty return null, and the call then throws NullReferenceException.
            return this.GetType().GetProperty(name, _reflectionFlags).GetValue(this, null);
        }

        public void SetValue(string name, object value)
        {
            // Assigns with no conversion or validation, so value must already have the property's
            // type, for example an int for RestClientTimeoutMiliseconds. Otherwise SetValue throws
            // ArgumentException.
            this.GetType().GetProperty(name, _reflectionFlags).SetValue(this, value, null);
        }

        public void SetSingleSystemConfigData(string property, object value)
        {
            // Touches the singleton so that AppConfig is loaded, and any load error is thrown,
            // before anything is assigned.
            _ = AppConfig.Instance.SystemConfig;
            try
            {
                // Unlike the helpers above, this lookup uses default flags, so inherited public
                // properties are found as well.
                PropertyInfo pty = this.GetType().GetProperty(property);
                if (pty == null)
                {
                    throw new ArgumentException(String.Format("invalid property: '{0}' of section '{1}'", property, "System"));
                }

                object oVal;
                if (pty.PropertyType.IsEnum)
                {
                    // Enum.Parse accepts numeric strings: "7" parses even when no member has the
                    // value 7, which is why IsDefined is checked next. An unknown member name
                    // throws ArgumentException from Parse itself.
                    oVal = Enum.Parse(pty.PropertyType, value.ToString());
                    if (!Enum.IsDefined(pty.PropertyType, oVal))
                    {
                        throw new ArgumentException(String.Format("Cannot convert '{0}' to '{1}'", value.ToString(), pty.PropertyType.Name));
                    }
                }
                else
                {
                    // Convert.ChangeType turns, for example, the string "600" into the int 600 for
                    // an int property. Text that does not parse throws FormatException.
                    oVal = Convert.ChangeType(value, pty.PropertyType);
                }

                // The value stays in memory until the owning Configuration is saved, as
                // AppConfig.Save does.
                pty.SetValue(this, oVal, null);

                // The section name in the message is the literal "System", whatever section this
                // object is.
                log.Info("SetConfigData: setting {0}.{1}={2}", "System", property, value.ToString());
            }
            catch (Exception e)
            {
                // Every failure is logged as a warning and rethrown to the caller.
                log.Warn(e, "SetConfigData error");
                throw;
            }
        }

        /// <summary>
        /// Returns the DefaultValue of the property's ConfigurationProperty attribute, for example
        /// 20000 for RestClientTimeoutMiliseconds. An unknown property, or one without the
        /// attribute, gives null.
        /// </summary>
        public virtual object GetDefaultValue(string propertyName)
        {
            PropertyInfo pty = this.GetType().GetProperty(propertyName);
            if (pty != null)
            {
                ConfigurationPropertyAttribute attr = (ConfigurationPropertyAttribute)Attribute.GetCustomAttribute(pty, typeof(ConfigurationPropertyAttribute));
                if (attr != null)
                {
                    return attr.DefaultValue;
                }
            }
            return null;
        }

        public void Validate(String propertyName, object value)
        {
            ConfigurationValidatorBase validator;
            // A property without a validator passes with no check. For one with an
            // IntegerValidator, a value outside the bounds throws, for example 0 for
            // EventLogsInitCheckTimerMinutesInterval.
            if (_validatorsDict.TryGetValue(propertyName, out validator))
            {
                validator.Validate(value);
            }
        }

        public void LogValues()
        {
            try
            {
                string cfgName = this.SectionInformation.Name;
                var allProperties = this.ElementInformation.Properties;

                log.Debug("Configuration section: '{0}' source: '{1}'", cfgName, ElementInformation.Source);
                foreach (PropertyInformation prop in allProperties)
                {
                    string pName = prop.Name;
                    object currVal = prop.Value;

                    // Values taken from defaults are logged at Debug level only.
                    if (prop.ValueOrigin == PropertyValueOrigin.Default)
                    {
                        log.Debug("'{0}.{1}'='{2}' (default value)", cfgName, pName, currVal);
                    }
                    else
                    {
                        // check if we overriding default value
                        if (!prop.Value.Equals(prop.DefaultValue))
                        {
                            // A file value equal to the default logs nothing. For example,
                            // ultraCheckInterval=600 logs at Info with default '300', while
                            // ultraCheckInterval=300 logs nothing.
                            log.Info("'{0}.{1}'='{2}' (overriding default value '{3}')", cfgName, pName, currVal, prop.DefaultValue);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged as fatal and rethrown, so a failure here also aborts
                // Refresh.
                log.Fatal(e, "error in LogValues");
                throw;
            }
        }

    }
}
