// Stand-in for Microsoft.Win32.Registry / RegistryKey (the Windows registry; the framework's types throw on
// Linux and are left out of the compile, see Directory.Build.targets). The registry is <state>/registry.json:
// one JSON object whose names are full key paths ("HKEY_LOCAL_MACHINE\SOFTWARE\Vendor") and whose values are
// objects of value name -> value: a string is REG_SZ, a number REG_DWORD, an array of strings REG_MULTI_SZ.
// A key exists when its path or a path below it is listed. Names compare case-insensitively.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WindowsHost;

namespace Microsoft.Win32
{
    public enum RegistryValueKind
    {
        Unknown = 0,
        String = 1,
        ExpandString = 2,
        Binary = 3,
        DWord = 4,
        MultiString = 7,
        QWord = 11
    }

    public enum RegistryKeyPermissionCheck
    {
        Default = 0,
        ReadSubTree = 1,
        ReadWriteSubTree = 2
    }

    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", true);
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly bool _writable;

        internal RegistryKey(string name, bool writable)
        {
            Name = name;
            _writable = writable;
        }

        /// <summary>The full path, e.g. HKEY_LOCAL_MACHINE\SOFTWARE.</summary>
        public string Name { get; }

        private static string FilePath
        {
            get { return HostState.PathOf("registry.json"); }
        }

        /// <summary>The key below this one, or null when it doesn't exist.</summary>
        public RegistryKey OpenSubKey(string name, bool writable = false)
        {
            string path = Name + "\\" + name.Trim('\\');
            lock (HostState.Lock)
            {
                return Read().Keys.Any(key => IsAtOrBelow(key, path)) ? new RegistryKey(path, writable) : null;
            }
        }

        public RegistryKey CreateSubKey(string subkey, RegistryKeyPermissionCheck permissionCheck)
        {
            CheckWritable();
            string path = Name + "\\" + subkey.Trim('\\');
            Update(registry =>
            {
                if (!registry.Keys.Any(key => IsAtOrBelow(key, path)))
                {
                    registry[path] = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                }
            });
            return new RegistryKey(path, permissionCheck != RegistryKeyPermissionCheck.ReadSubTree);
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            CheckWritable();
            string path = Name + "\\" + subkey.Trim('\\');
            Update(registry =>
            {
                List<string> keys = registry.Keys.Where(key => IsAtOrBelow(key, path)).ToList();
                if (keys.Count == 0 && throwOnMissingSubKey)
                {
                    throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
                }
                keys.ForEach(key => registry.Remove(key));
            });
        }

        public string[] GetSubKeyNames()
        {
            string prefix = Name + "\\";
            lock (HostState.Lock)
            {
                return Read().Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(key => key.Substring(prefix.Length).Split('\\')[0])
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        public string[] GetValueNames()
        {
            lock (HostState.Lock)
            {
                return Values(Read())?.Keys.ToArray() ?? new string[0];
            }
        }

        /// <summary>A string, an int or a string[]; null when the value doesn't exist.</summary>
        public object GetValue(string name)
        {
            lock (HostState.Lock)
            {
                JsonElement value;
                Dictionary<string, JsonElement> values = Values(Read());
                if (values == null || !values.TryGetValue(name ?? "", out value))
                {
                    return null;
                }
                switch (value.ValueKind)
                {
                    case JsonValueKind.String: return value.GetString();
                    case JsonValueKind.Number: return value.TryGetInt32(out int dword) ? (object)dword : value.GetInt64();
                    case JsonValueKind.Array: return value.EnumerateArray().Select(item => item.GetString()).ToArray();
                    default: return null;
                }
            }
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            CheckWritable();
            object stored = valueKind == RegistryValueKind.DWord ? Convert.ToInt32(value)
                : valueKind == RegistryValueKind.QWord ? Convert.ToInt64(value)
                : valueKind == RegistryValueKind.MultiString ? ((IEnumerable<string>)value).ToArray()
                : (object)Convert.ToString(value);
            Update(registry =>
            {
                Dictionary<string, JsonElement> values = Values(registry);
                if (values == null)
                {
                    registry[Name] = values = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                }
                values[name ?? ""] = JsonSerializer.SerializeToElement(stored);
            });
        }

        public void DeleteValue(string name)
        {
            CheckWritable();
            Update(registry =>
            {
                Dictionary<string, JsonElement> values = Values(registry);
                if (values == null || !values.Remove(name ?? ""))
                {
                    throw new ArgumentException("No value exists with that name.");
                }
            });
        }

        public void Dispose()
        {
        }

        private void CheckWritable()
        {
            if (!_writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            }
        }

        private Dictionary<string, JsonElement> Values(Dictionary<string, Dictionary<string, JsonElement>> registry)
        {
            Dictionary<string, JsonElement> values;
            return registry.TryGetValue(Name, out values) ? values : null;
        }

        private static bool IsAtOrBelow(string key, string path)
        {
            return key.Equals(path, StringComparison.OrdinalIgnoreCase) || key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, Dictionary<string, JsonElement>> Read()
        {
            var registry = new Dictionary<string, Dictionary<string, JsonElement>>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in HostState.ReadJson<Dictionary<string, Dictionary<string, JsonElement>>>(FilePath))
            {
                registry[key.Key] = new Dictionary<string, JsonElement>(key.Value ?? new Dictionary<string, JsonElement>(), StringComparer.OrdinalIgnoreCase);
            }
            return registry;
        }

        private static void Update(Action<Dictionary<string, Dictionary<string, JsonElement>>> change)
        {
            lock (HostState.Lock)
            {
                Dictionary<string, Dictionary<string, JsonElement>> registry = Read();
                change(registry);
                HostState.WriteJson(FilePath, registry);
            }
        }
    }
}
