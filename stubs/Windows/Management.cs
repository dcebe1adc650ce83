// Stand-in for System.Management (WMI; the package works on Windows only and is left out of the compile, see
// Directory.Build.targets). A namespace is a folder of <state>/wmi: root\cimv2 is wmi/ itself, any other namespace
// wmi/<its path> (root\Microsoft\SqlServer\ComputerManagement13 is wmi/root/Microsoft/SqlServer/ComputerManagement13);
// the instances of a class are <namespace folder>/<Class>.json, a JSON array of objects of property name -> value,
// and the __namespace instances of a namespace are its subfolders. A query is
// "SELECT <properties or *> FROM <Class> [WHERE <Property> = <value> [AND ...]]"; "meta_class WHERE __Class = 'X'"
// finds the class X. The methods the callers invoke change the instance in its file (WmiMethods.cs).

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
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

        public ManagementException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ConnectionOptions
    {
    }

    public class EnumerationOptions
    {
    }

    public class ObjectGetOptions
    {
        public bool UseAmendedQualifiers { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
            : this(path, null)
        {
        }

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

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        /// <summary>The namespace scripts and queries use when they name none.</summary>
        public static ManagementPath DefaultPath { get; } = new ManagementPath(@"\\.\root\cimv2");

        public string Path { get; }

        /// <summary>The class of an object path such as Win32_NetworkAdapter.DeviceID='1', or the path itself.</summary>
        public string ClassName
        {
            get { return Path.Split('.')[0]; }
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

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string query)
            : base(query)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Condition = new Regex(@"^\s*(?<property>\w+)\s*=\s*(?<value>'(?:[^'\\]|\\.)*'|\S+)\s*$");

        private readonly string _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(string query)
            : this(ManagementPath.DefaultPath.Path, query)
        {
        }

        public ManagementObjectSearcher(string scope, string query)
        {
            _scope = scope;
            _query = new ObjectQuery(query);
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
            : this(scope, query, null)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            _scope = scope?.Path ?? ManagementPath.DefaultPath.Path;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Select.Match(_query.QueryString ?? "");
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string className = match.Groups["class"].Value;
            List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
            if (match.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match condition = Condition.Match(part);
                    if (!condition.Success)
                    {
                        throw new ManagementException("Invalid query");
                    }
                    conditions.Add(new KeyValuePair<string, string>(condition.Groups["property"].Value, Literal(condition.Groups["value"].Value)));
                }
            }

            if (className.Equals("meta_class", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObjectCollection(WmiStore.ClassNames(_scope)
                    .Where(name => conditions.All(c => c.Key == "__Class" && name.Equals(c.Value, StringComparison.OrdinalIgnoreCase)))
                    .Select(name => new ManagementClass(_scope, name, null)));
            }
            string[] properties = match.Groups["properties"].Value.Split(',').Select(p => p.Trim()).ToArray();
            return new ManagementObjectCollection(WmiStore.Instances(_scope, className)
                .Where(instance => conditions.All(c => instance.TryGetValue(c.Key, out object value) && WmiStore.Same(value, c.Value)))
                .Select(instance => new ManagementObject(_scope, className,
                    instance.Where(p => properties.Contains("*") || properties.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                        .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase))));
        }

        public void Dispose()
        {
        }

        /// <summary>A WQL literal as text: 'a\'b' is a'b, True and 1 stay as they are.</summary>
        private static string Literal(string value)
        {
            return value.StartsWith("'") ? Regex.Replace(value.Substring(1, value.Length - 2), @"\\(.)", "$1") : value;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects)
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

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class QualifierData
    {
        internal QualifierData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class MethodData
    {
        internal MethodData(string name, IEnumerable<QualifierData> qualifiers)
        {
            Name = name;
            Qualifiers = qualifiers.ToList();
        }

        public string Name { get; }

        public IEnumerable Qualifiers { get; }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            PropertyValues = properties;
        }

        internal Dictionary<string, object> PropertyValues { get; set; }

        /// <exception cref="ManagementException">The class has no such property (or the query did not select it).</exception>
        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public IEnumerable Properties
        {
            get { return PropertyValues.Select(p => new PropertyData(p.Key, p.Value)).ToList(); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!PropertyValues.TryGetValue(propertyName, out value))
            {
                throw new ManagementException("Not found");
            }
            return value;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private static readonly Regex ObjectPath = new Regex(@"^(?<class>\w+)\.(?<key>\w+)=(?<value>'[^']*'|""[^""]*""|\S+)$");

        private readonly string _scope;

        internal ManagementObject(string scope, string className, Dictionary<string, object> properties)
            : base(properties)
        {
            _scope = scope;
            Path = new ManagementPath(className);
        }

        /// <summary>The instance an object path such as Win32_NetworkAdapterConfiguration.Index='1' names.</summary>
        /// <exception cref="ManagementException">No instance has that key ("Not found").</exception>
        public ManagementObject(string scopeString, string pathString, ObjectGetOptions options)
            : base(null)
        {
            Match match = ObjectPath.Match(pathString ?? "");
            if (!match.Success)
            {
                throw new ManagementException("Invalid object path");
            }
            _scope = scopeString;
            Key = new KeyValuePair<string, string>(match.Groups["key"].Value, match.Groups["value"].Value.Trim('\'', '"'));
            Path = new ManagementPath(match.Groups["class"].Value);
            PropertyValues = WmiStore.Instances(_scope, Path.ClassName)
                .FirstOrDefault(instance => instance.TryGetValue(Key.Key, out object value) && WmiStore.Same(value, Key.Value))
                ?? throw new ManagementException("Not found");
        }

        public ManagementPath Path { get; }

        private KeyValuePair<string, string> Key { get; }

        /// <summary>Runs the method on the instance and stores what it changed; the method's return value.</summary>
        /// <exception cref="ManagementException">The class has no such method.</exception>
        public object InvokeMethod(string methodName, object[] args)
        {
            return WmiStore.Invoke(_scope, Path.ClassName, Key, methodName, args ?? new object[0]);
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string _scope;

        public ManagementClass(string scope, string className, ObjectGetOptions options)
            : base(scope, className, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["__Class"] = className })
        {
            _scope = scope;
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : this(scope.Path, path.Path, options)
        {
        }

        /// <summary>The class's methods with their return value tables (the ValueMap and Values qualifiers).</summary>
        public IEnumerable Methods
        {
            get { return WmiMethods.Describe(Path.ClassName); }
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(WmiStore.Instances(_scope, Path.ClassName)
                .Select(instance => new ManagementObject(_scope, Path.ClassName, instance)));
        }
    }

    /// <summary>The instances of the classes in the state folder.</summary>
    internal static class WmiStore
    {
        /// <summary>The folder of a namespace path such as \\.\root\cimv2 or root\Microsoft\SqlServer (names compare without case).</summary>
        public static string Folder(string scope)
        {
            string[] parts = Regex.Replace(scope ?? "", @"^\\\\[^\\]+\\", "").Split('\\', StringSplitOptions.RemoveEmptyEntries);
            string folder = HostState.PathOf("wmi");
            if (parts.Length == 2 && parts[0].Equals("root", StringComparison.OrdinalIgnoreCase) && parts[1].Equals("cimv2", StringComparison.OrdinalIgnoreCase))
            {
                return folder;
            }
            foreach (string part in parts)
            {
                string existing = Directory.Exists(folder) ? Directory.GetDirectories(folder).FirstOrDefault(sub => Path.GetFileName(sub).Equals(part, StringComparison.OrdinalIgnoreCase)) : null;
                folder = existing ?? Path.Combine(folder, part);
            }
            return folder;
        }

        public static IEnumerable<string> ClassNames(string scope)
        {
            string folder = Folder(scope);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").Select(Path.GetFileNameWithoutExtension) : Enumerable.Empty<string>();
        }

        public static List<Dictionary<string, object>> Instances(string scope, string className)
        {
            if (className.Equals("__namespace", StringComparison.OrdinalIgnoreCase))
            {
                string folder = Folder(scope);
                return (Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
                    .Select(sub => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["Name"] = Path.GetFileName(sub) }).ToList();
            }
            return Read(scope, className).Select(instance => instance.ToDictionary(p => p.Key, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Whether a property value equals a WQL literal: numbers and booleans by value, text without case.</summary>
        public static bool Same(object value, string literal)
        {
            return string.Equals(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase);
        }

        public static object Invoke(string scope, string className, KeyValuePair<string, string> key, string methodName, object[] args)
        {
            lock (HostState.Lock)
            {
                List<Dictionary<string, JsonElement>> instances = Read(scope, className);
                Dictionary<string, JsonElement> instance = instances.FirstOrDefault(i => i.TryGetValue(key.Key, out JsonElement value) && Same(ToValue(value), key.Value))
                    ?? throw new ManagementException("Not found");
                Dictionary<string, object> values = instance.ToDictionary(p => p.Key, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase);
                uint result = WmiMethods.Invoke(className, methodName, values, args);
                instance.Clear();
                foreach (KeyValuePair<string, object> value in values)
                {
                    instance[value.Key] = JsonSerializer.SerializeToElement(value.Value);
                }
                HostState.WriteJson(FilePath(scope, className), instances);
                return result;
            }
        }

        private static string FilePath(string scope, string className)
        {
            return Path.Combine(Folder(scope), className + ".json");
        }

        private static List<Dictionary<string, JsonElement>> Read(string scope, string className)
        {
            return HostState.ReadJson<List<Dictionary<string, JsonElement>>>(FilePath(scope, className))
                .Select(instance => new Dictionary<string, JsonElement>(instance, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>JSON as WMI types it: a whole number is a uint32 (else a double), an array of text a string[].</summary>
        private static object ToValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String: return value.GetString();
                case JsonValueKind.Number: return value.TryGetUInt32(out uint number) ? number : (object)value.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Array:
                    object[] items = value.EnumerateArray().Select(ToValue).ToArray();
                    return items.All(item => item is string) ? items.Cast<string>().ToArray()
                        : items.All(item => item is uint) ? items.Cast<uint>().ToArray() : (object)items;
                default: return null;
            }
        }
    }
}
