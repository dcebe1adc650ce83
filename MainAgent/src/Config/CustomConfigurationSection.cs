/*
 * Base class for configuration sections that exposes their properties by name through reflection,
 * so callers can list, read, set, validate and log them. The constructor caches the validator
 * declared on each property. Validate looks a value up in that cache, while
 * SetSingleSystemConfigData converts a loosely typed value to the property's type and assigns it.
 * The property lists cover only members declared on the concrete section type and skip those
 * marked Obsolete. LogValues reports the loaded values, marking defaults and overrides.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using NLog;

namespace MainAgent.Config
{
    public class CustomConfigurationSection : ConfigurationSection
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        protected Dictionary<string, ConfigurationValidatorBase> _validatorsDict;

        protected BindingFlags _reflectionFlags =
            BindingFlags.Public
            | BindingFlags.Instance
            | BindingFlags.DeclaredOnly;

        protected BindingFlags _reflectionNonPublicflags =
            BindingFlags.NonPublic
            | BindingFlags.Instance
            | BindingFlags.DeclaredOnly;

        /// <summary>
        /// This runs for every derived section and uses this.GetType(), so it collects the
        /// validators of the concrete subclass. GetProperties() here uses the default flags, so
        /// inherited public properties are scanned too. A property without a
        /// ConfigurationValidatorAttribute gets no entry.
        /// </summary>
        public CustomConfigurationSection()
        {
            // collecting instances of custom validation attributes if exists
            _validatorsDict = new Dictionary<string, ConfigurationValidatorBase>();
            foreach (PropertyInfo property in this.GetType().GetProperties())
            {
                ConfigurationValidatorAttribute configurationValidatorAttribute =
                    Attribute.GetCustomAttribute(property, typeof(ConfigurationValidatorAttribute))
                    as ConfigurationValidatorAttribute;

                if (configurationValidatorAttribute != null)
                {
                    _validatorsDict.Add(
                        property.Name,
                        configurationValidatorAttribute.ValidatorInstance
                        );
                }
            }
        }

        public PropertyInfo[] GetConfigurablePropeties()
        {
            // DeclaredOnly limits the list to properties defined on the concrete section type
            // itself. Properties inherited from ConfigurationSection or from any intermediate base
            // are left out.
            PropertyInfo[] props = this.GetType().GetProperties(_reflectionFlags);
            // selecting all properties except the ones declared as 'Obsolete' (used mostly for inheritance)
            var result = new List<PropertyInfo>(props.Length);

            foreach (PropertyInfo prop in props)
            {
                if (Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute)) == null)
                {
                    result.Add(prop);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// returns the properties (including non public ones)
        /// excluding ones declared as 'obsolete'
        /// </summary>
        /// <returns></returns>
        public PropertyInfo[] GetConfigurableNonPublicPropeties()
        {
            // Same filtering as GetConfigurablePropeties, but over the non-public instance
            // properties declared on the concrete type.
            PropertyInfo[] props = this.GetType().GetProperties(_reflectionNonPublicflags);
            var result = new List<PropertyInfo>(props.Length);
            foreach (PropertyInfo prop in props)
            {
                if (Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute)) == null)
                {
                    result.Add(prop);
                }
            }

            return result.ToArray();
        }
        public PropertyInfo GetConfigurablePropety(string name)
        {
            return this.GetType().GetProperty(name, _reflectionFlags);
        }

        public object GetValue(string name)
        {
            // The name is looked up with the public, instance, declared-only flags, so GetValue
            // and SetValue reach only properties declared on the concrete type.
            return this.GetType().GetProperty(name, _reflectionFlags).GetValue(this, null);
        }

        public void SetValue(string name, object value)
        {
            this.GetType().GetProperty(name, _reflectionFlags).SetValue(this, value, null);
        }

        public void SetSingleSystemConfigData(string property, object value)
        {
            SystemConfig cfg = AppConfig.Instance.SystemConfig;
            try
            {
                // Unlike GetValue, this lookup uses the default binding flags, so inherited public
                // properties are accepted too.
                PropertyInfo prop = this.GetType().GetProperty(property);
                if (prop == null)
                {
                    throw new ArgumentException(
                        string.Format("invalid property: '{0}' of section '{1}'",
                        property, "System"));
                }

                object newValue;
                if (prop.PropertyType.IsEnum)
                {
                    // Enum.Parse accepts member names and numeric strings. A numeric string such
                    // as "7" parses even when no member has that value, so IsDefined catches it
                    // and an ArgumentException is thrown.
                    newValue = Enum.Parse(prop.PropertyType, value.ToString());
                    if (!Enum.IsDefined(prop.PropertyType, newValue))
                    {
                        throw new ArgumentException(
                            string.Format(@"Cannot convert '{0}' to '{1}'",
                            value.ToString(), prop.PropertyType.Name));
                    }
                }
                else
                {
                    // Other types go through Convert.ChangeType, so the string "30" becomes the
                    // int 30 for an int property. A value that cannot be converted throws, and the
                    // exception is logged as a warning and rethrown.
                    newValue = Convert.ChangeType(value, prop.PropertyType);
                }

                prop.SetValue(this, newValue, null);
                log.Info("SetConfigData: setting {0}.{1}={2}", "System", property, value.ToString());
            }
            catch (Exception ex)
            {
                log.Warn(ex, "SetConfigData error");
                throw;
            }
        }

        public virtual object GetDefaultValue(string propertyName)
        {
            // Returns the DefaultValue of the property's ConfigurationPropertyAttribute. It
            // returns null when the name matches no public property or when the property has no
            // such attribute. The method is virtual, so a section can supply its defaults another
            // way.
            PropertyInfo prop = this.GetType().GetProperty(propertyName);
            if (prop != null)
            {
                object attribute = Attribute.GetCustomAttribute(prop, typeof(ConfigurationPropertyAttribute));
                if (attribute != null)
                {
                    return ((ConfigurationPropertyAttribute)attribute).DefaultValue;
                }
            }

            return null;
        }

        public void Validate(string propertyName, object value)
        {
            ConfigurationValidatorBase validator = null;
            // A name with no cached validator passes without checks. A validator rejects a value
            // by throwing, and that exception reaches the caller.
            if (_validatorsDict.TryGetValue(propertyName, out validator))
            {
                validator.Validate(value);
            }
        }

        public void LogValues()
        {
            string sectionName = this.SectionInformation.Name;
            PropertyInformationCollection col = this.ElementInformation.Properties;

            log.Debug("Configuration section: '{0}' source: '{1}'", sectionName, this.ElementInformation.Source);
            foreach (PropertyInformation prop in col)
            {
                string name = prop.Name;
                object value = prop.Value;
                // Values still at their default are logged at Debug. Values that differ from the
                // default are logged at Info together with the default. Values set explicitly but
                // equal to the default are not logged at all.
                if (prop.ValueOrigin == PropertyValueOrigin.Default)
                {
                    log.Debug("'{0}.{1}'='{2}' (default value)", sectionName, name, value); 
                }
                else if (!prop.Value.Equals(prop.DefaultValue))
                {
                    log.Info("'{0}.{1}'='{2}' (overriding default value '{3}')", 
                        sectionName, name, value, prop.DefaultValue);
                }
            }
        }
    }
}
