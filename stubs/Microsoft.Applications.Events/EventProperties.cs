// Stand-in for Microsoft.Applications.Events.EventProperties / PiiKind (telemetry event SDK): a named event with typed, PII-tagged properties.
using System;
using System.Collections.Generic;

namespace Microsoft.Applications.Events
{
    /// <summary>How a property value identifies a person; the sender scrubs or hashes by it.</summary>
    public enum PiiKind
    {
        None,
        IPv4Address,
        IPv6Address,
        Identity,
    }

    /// <summary>One property value of an event with its PII kind.</summary>
    public readonly struct EventProperty
    {
        public EventProperty(object value, PiiKind piiKind)
        {
            Value = value;
            PiiKind = piiKind;
        }

        public object Value { get; }

        public PiiKind PiiKind { get; }
    }

    /// <summary>A telemetry event: its name and its properties.</summary>
    public class EventProperties
    {
        private readonly Dictionary<string, EventProperty> _properties = new Dictionary<string, EventProperty>(StringComparer.Ordinal);

        public EventProperties()
        {
        }

        public EventProperties(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public IReadOnlyDictionary<string, EventProperty> Properties
        {
            get { return _properties; }
        }

        /// <summary>Sets (or replaces) a property.</summary>
        public void SetProperty(string name, object value, PiiKind piiKind = PiiKind.None)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A property needs a name.", nameof(name));
            }
            _properties[name] = new EventProperty(value, piiKind);
        }
    }
}
