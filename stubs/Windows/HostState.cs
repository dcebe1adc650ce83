// Stand-in support: the state folder shared by all the Windows host stand-ins.
// Layout of the state folder (WINDOWS_HOST_STATE if set, else <app folder>/WindowsHost):
//   services.json            JSON array of { ServiceName, DisplayName, Status, StartType, DependsOn: [names] }
//   eventlogs/<Log>.jsonl    one JSON object per line per entry of that log (Index, InstanceId, Level,
//                            EntryType, Source, Message, TimeGenerated, CategoryNumber, ReplacementStrings,
//                            UserName, UserSid, MachineName, Keywords, Task, Opcode); the set of logs is the files present
//   eventlogs/sources.json   JSON object mapping event source name -> log name
//   perfcounters.json        JSON array of { Category, Counter, Instance, Value, Help }
//   certificates/<StoreLocation>/<StoreName>/  certificate files (*.cer, *.crt, *.pem, *.pfx)
// A missing file means "empty". Enums are written as strings; property names match case-insensitively.

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace WindowsHost
{
    public static class HostState
    {
        public static readonly object Lock = new object();

        public static readonly JsonSerializerOptions JsonOptions = CreateOptions(true);

        public static readonly JsonSerializerOptions JsonLineOptions = CreateOptions(false);

        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE");
                return string.IsNullOrEmpty(folder) ? Path.Combine(AppContext.BaseDirectory, "WindowsHost") : folder;
            }
        }

        public static string PathOf(params string[] parts)
        {
            return Path.Combine(Folder, Path.Combine(parts));
        }

        public static T ReadJson<T>(string path) where T : new()
        {
            string text = ReadText(path);
            if (string.IsNullOrWhiteSpace(text))
            {
                return new T();
            }
            return JsonSerializer.Deserialize<T>(text, JsonOptions) ?? new T();
        }

        public static void WriteJson<T>(string path, T value)
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions));
                Retry(() => { File.Move(temp, path, true); return true; });
            }
        }

        public static string ReadText(string path)
        {
            return Retry(() => File.Exists(path) ? File.ReadAllText(path) : null);
        }

        public static string[] ReadLines(string path)
        {
            return Retry(() => File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
        }

        private static T Retry<T>(Func<T> action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return action();
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(20 * attempt);
                }
            }
        }

        private static JsonSerializerOptions CreateOptions(bool indented)
        {
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = indented,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            options.Converters.Add(new JsonStringEnumConverter());
            return options;
        }
    }
}
