using System;
using System.Configuration;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using TeamsSbaConfig.Model;
using NLog;
using ValidationAttribute = System.ComponentModel.DataAnnotations.ValidationAttribute;

namespace TeamsSbaConfig.Config
{
    /// <summary>
    /// Base class for .NET configuration sections with verbose reporting. 
    /// Uses reflection to provide validation of public properties according to their
    /// type and optional validation attributes of their getter properties.
    /// </summary>
    public class CustomConfigurationSection : ConfigurationSection
    {
        // Singleton logger for the class.
        // Derived classes configuration verfication (LogValues)
        // relies on the logger, so create first thing. Pre-constructed & lazy created static members
        // must not refer to other static members prior to construction here.
        protected static Logger log = LogManager.GetCurrentClassLogger();

        // Convenience
        protected Dictionary<String, System.Configuration.ConfigurationValidatorBase> _validatorsDict;

        // Reflection for get/setting configuration data
        protected BindingFlags _reflectionFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public;

        /// <summary>
        /// Used by GetConfigurableNonPublicPropeties; DeclaredOnly excludes properties inherited
        /// from base classes.
        /// </summary>
        protected BindingFlags _reflectionNonPublicflags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic;

        public CustomConfigurationSection()
        {
            // Iterate through our configurable properties with custom annotation used to
            // validate values when user attempts to set them from user interfaces
            _validatorsDict = new Dictionary<string, System.Configuration.ConfigurationValidatorBase>();
            // Unlike the lookups below, this includes inherited public properties, because no
            // binding flags are passed.
            PropertyInfo[] configurableProperites = GetType().GetProperties();
            foreach (var property in configurableProperites)
            {
                var validatorAttribute = Attribute.GetCustomAttribute(
                    property, typeof(ConfigurationValidatorAttribute))
                    as ConfigurationValidatorAttribute;

                if (validatorAttribute != null)
                {
                    // Add throws on a duplicate name, for instance when a property hides a base
                    // property with the same name.
                    _validatorsDict.Add(property.Name, validatorAttribute.ValidatorInstance);
                }
            }
        }

        /// <summary>
        /// Returns non-obsolete properties from the section
        /// </summary>
        public PropertyInfo[] GetConfigurablePropeties()
        {
            // DeclaredOnly limits the result to the concrete section class, which excludes
            // ConfigurationSection's own members.
            PropertyInfo[] propertyInfos = GetType().GetProperties(_reflectionFlags);
            List<PropertyInfo> results = new List<PropertyInfo>(propertyInfos.Length);
            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                ObsoleteAttribute obsolete = Attribute.GetCustomAttribute(propertyInfo, typeof(ObsoleteAttribute)) as ObsoleteAttribute;
                if (obsolete == null) results.Add(propertyInfo);
            };
            return results.ToArray();
        }

        /// <summary>
        /// Get non-public properties of this class which are not attributed with ObsoleteAttribute
        /// </summary>
        public PropertyInfo[] GetConfigurableNonPublicPropeties()
        {
            PropertyInfo[] propertyInfos = GetType().GetProperties(_reflectionNonPublicflags);
            List<PropertyInfo> results = new List<PropertyInfo>(propertyInfos.Length);
            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                ObsoleteAttribute obsolete = Attribute.GetCustomAttribute(propertyInfo, typeof(ObsoleteAttribute)) as ObsoleteAttribute;
                if (obsolete == null) results.Add(propertyInfo);
            };
            return results.ToArray();
        }

        /// <summary>
        /// Get a single public property of this class
        /// </summary>
        public PropertyInfo GetConfigurablePropety(string name)
        {
            // Returns null when the name is not a public property declared on this class.
            return GetType().GetProperty(name, _reflectionFlags);
        }

        /// <summary>
        /// Get the value of a single public property of this section.
        /// </summary>
        public Object GetValue(string name)
        {
            // An unknown name gives a null PropertyInfo and so a NullReferenceException.
            return GetType().GetProperty(name, _reflectionFlags).GetValue(this, null);
        }

        /// <summary>
        /// Set the value of a single public property of this section
        /// </summary>
        public void SetValue(string name, Object value)
        {
            // Same rule as GetValue; no validator runs here, so callers should call Validate
            // first.
            GetType().GetProperty(name, _reflectionFlags).SetValue(this, value, null);
        }
        /// <summary>
        /// Sets a single (public system class) property of the (possibly derived) system section from the underlying config file
        /// </summary>
        /// <param name="property">The name of the property of the SystemConfig or derived classes to set</param>
        /// <param name="value">The value (String, Bool, Primitive)to convert to its type and set</param>
        public void SetSingleSystemConfigData(string property, object value)
        {
            // This value is never read below; the value is set on this instance.
            SystemConfig systemConfig = AppConfig.Instance.SystemConfig;
            try
            {
                // First get the property info of the custom ref class property to set
                PropertyInfo pInfo = GetType().GetProperty(property);

                // Without binding flags the lookup also finds inherited public properties, unlike
                // SetValue.
                if (pInfo == null) throw new ArgumentException(String.Format("invalid property: '{0}' of section '{1}'", property, "System"));
                
                // The value is a string, but we have to 'convert' values to an object of the current
                // type of the property (if get value is called we have to return an object reference)
                Object convertedValue;
                if (pInfo.PropertyType.IsEnum)
                {
                    // Enum.Parse accepts numbers, e.g. "7", so IsDefined rejects values that are
                    // not declared in the enum.
                    convertedValue = Enum.Parse(pInfo.PropertyType, value.ToString());
                    if (!Enum.IsDefined(pInfo.PropertyType, convertedValue)) 
                        throw new ArgumentException(String.Format("Cannot convert '{0}' to '{1}'", value, pInfo.PropertyType.Name));
                }
                else
                {
                    // A null value throws here for value types, and the logging call below would
                    // also fail on null.
                    convertedValue = Convert.ChangeType(value, pInfo.PropertyType);
                }
                // Set the property to its new converted value
                pInfo.SetValue(this, convertedValue, null);
                // The raw input is logged, not the converted value.
                log.Info("SetConfigData: setting {0}.{1}={2}", "System", property, value.ToString());
            }
            catch (Exception ex)
            {
                log.Warn(ex, "SetConfigData error");
                throw;
            }
        }

        /// <summary>
        /// Returns null when the property is missing or has no ConfigurationProperty attribute.
        /// </summary>
        public virtual object GetDefaultValue(string propertyName)
        {
            PropertyInfo pInfo = GetType().GetProperty(propertyName);
            if (pInfo != null)
            {
                var propertyAttribute = Attribute.GetCustomAttribute(pInfo, typeof(ConfigurationPropertyAttribute)) as ConfigurationPropertyAttribute;
                if (propertyAttribute != null) return propertyAttribute.DefaultValue;
            }
            return null;
        }
        /// <summary>
        /// Find the validator of a property matching specified getter 'name' and invoke 
        /// it's Validate method passing the specified value
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        public void Validate(string propertyName, object value)
        {
            // If the custom validation attribute is present on property specified by propertyName,
            // perform the check, else do nothing.
            ConfigurationValidatorBase validator;
            // Properties with no validator attribute accept any value without a check.
            if (_validatorsDict.TryGetValue(propertyName, out validator)) validator.Validate(value);
        }

        /// <summary>
        /// Log all of the config file values, using debug level for defaults and info level
        /// for values which override the defaults
        /// </summary>
        public void LogValues()
        {
            // Values that came from the file are logged at Info only when they differ from the
            // default, so an explicit value equal to the default is not logged.
            String section = SectionInformation.Name;
            PropertyInformationCollection propertyInformationCollection = ElementInformation.Properties;
            log.Debug("Configuration section: '{0}' source: '{1}'", section, ElementInformation.Source);
            foreach (PropertyInformation propertyInformation in propertyInformationCollection)
            {
                // Get as strings to prevent surprise exceptions from type cast errors
                // when I later get values as objects. Report intention to use the default
                // in all cases - helps catch errors during config (after config tested).
                string name = propertyInformation.Name;
                object propertyValue = propertyInformation.Value;
                if (propertyInformation.ValueOrigin == PropertyValueOrigin.Default)
                {
                    log.Debug("'{0}.{1}'='{2}' (default value)", section, name, propertyValue);
                }
                else
                {
                    // Equals is called on the value itself, so a null value from the file would
                    // throw here.
                    if (!propertyInformation.Value.Equals(propertyInformation.DefaultValue))
                    {
                        log.Info("'{0}.{1}'='{2}' (overriding default value '{3}')", section, name, propertyValue, propertyInformation.DefaultValue);
                    }
                }
            }
        }
    }
}
