using System;

namespace Common.Config
{
    /// <summary>
    ///     An attribute marking that a property should be hooked up to a setting with a given name in the configuration.<br/>
    ///     The default configuration paths is the type name concatenated with the property name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationSettingAttribute : Attribute
    {
        /// <summary>
        ///     Name of the setting in the configuration.<br/>
        ///     If not provided, the type name concatenated with the property name is used.
        /// </summary>
        /// <example>Microsoft.Skype.ProductionDomain</example>
        public string ConfigName;
        
        /// <summary>
        ///     Name of the group to which this configuration setting belongs.<br/>
        ///     Each named group will be output under a single header in the populated setting
        ///     and the order followed corresponds to the type declaration order.
        /// </summary>
        /// <example>Ungrouped</example>
        /// <example>Service8 Parameters</example>
        /// <example>Nexus Parameters</example>
        /// <example>Packaging Parameters</example>
        public string Group = "Ungrouped";
        
        /// <summary>
        ///     Whether the configuration parameter is mutable.<br/>
        ///     Only mutable setting properties will be updated when a configuration update occurs.
        /// </summary>
        public bool Mutable;
        
        /// <summary>
        ///     Whether the configuration parameter value is secret.<br/>
        ///     Secret setting values will not be output when populating the setting to a stream or TextWriter.
        /// </summary>
        public bool Secret;
        
        /// <summary>
        ///     Set of valid values for this configuration parameter.<br/>
        ///     This will be set to a comma separated string by the populator.
        /// </summary>
        /// <example>Domain1.com,Domain2.com,Domain3.com,DOMAIN4</example>
        public string ValidValues;
    }
}
