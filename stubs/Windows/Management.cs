// Stand-in for System.Management (WMI queries; the package works on Windows only and is left out of the
// compile, see Directory.Build.targets). The instances of a WMI class are <state>/wmi/<Class>.json, a JSON array
// of objects of property name -> value; a query is "SELECT <properties or *> FROM <Class>".

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
        }

        public string Path { get; }

        public bool IsConnected { get; private set; }

        /// <summary>Only the local computer's namespaces can be reached.</summary>
        public void Connect()
        {
            Match server = Regex.Match(Path ?? "", @"^\\\\([^\\]+)\\");
            if (server.Success && server.Groups[1].Value != "." && !server.Groups[1].Value.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                && !server.Groups[1].Value.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Runtime.InteropServices.COMException("The RPC server is unavailable.");
            }
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)\s*$", RegexOptions.IgnoreCase);

        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Select.Match(_query.QueryString ?? "");
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string[] properties = match.Groups["properties"].Value.Split(',').Select(p => p.Trim()).ToArray();
            var instances = HostState.ReadJson<List<Dictionary<string, JsonElement>>>(HostState.PathOf("wmi", match.Groups["class"].Value + ".json"));
            return new ManagementObjectCollection(instances.Select(instance => new ManagementObject(
                instance.Where(p => properties.Contains("*") || properties.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Key, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase))));
        }

        public void Dispose()
        {
        }

        private static object ToValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String: return value.GetString();
                case JsonValueKind.Number: return value.TryGetUInt32(out uint number) ? number : (object)value.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Array: return value.EnumerateArray().Select(ToValue).ToArray();
                default: return null;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects.ToList();
        }

        public int Count
        {
            get { return _objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <exception cref="ManagementException">The class has no such property (or the query did not select it).</exception>
        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found");
                }
                return value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties)
            : base(properties)
        {
        }
    }
}
