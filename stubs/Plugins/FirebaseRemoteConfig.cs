// Stand-in for Firebase Remote Config (Firebase.RemoteConfig). There is no Firebase server: a fetch
// reads `remote-config.json` (a flat JSON object) in Application.persistentDataPath, and
// ActivateFetched makes those values the ones GetValue answers. A key with no value is empty, with
// Source StaticValue, so the caller can use its own default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase.RemoteConfig
{
    public enum ValueSource { StaticValue, DefaultValue, RemoteValue }

    public struct ConfigValue
    {
        readonly string value;

        internal ConfigValue(string value, ValueSource source)
        {
            this.value = value;
            Source = source;
        }

        public ValueSource Source { get; }
        public string StringValue { get { return value ?? string.Empty; } }

        public bool BooleanValue
        {
            get
            {
                switch (StringValue.Trim().ToLowerInvariant())
                {
                    case "1": case "true": case "t": case "yes": case "y": case "on": return true;
                    case "": case "0": case "false": case "f": case "no": case "n": case "off": return false;
                    default: throw new FormatException("Remote config value is not a boolean: " + value);
                }
            }
        }

        public long LongValue { get { return StringValue.Length == 0 ? 0 : long.Parse(StringValue, CultureInfo.InvariantCulture); } }
        public double DoubleValue { get { return StringValue.Length == 0 ? 0 : double.Parse(StringValue, CultureInfo.InvariantCulture); } }
    }

    public static class FirebaseRemoteConfig
    {
        public const string FILE_NAME = "remote-config.json";

        static Dictionary<string, string> fetched, active = new Dictionary<string, string>();

        static FirebaseRemoteConfig()
        {
            Host.Reset += () => { fetched = null; active = new Dictionary<string, string>(); };
        }

        public static ConfigValue GetValue(string key)
        {
            string v;
            return active.TryGetValue(key, out v) ? new ConfigValue(v, ValueSource.RemoteValue) : new ConfigValue(null, ValueSource.StaticValue);
        }

        /// <summary>Reads the config file; the task fails when there is none or it is not a JSON object.</summary>

        public static Task FetchAsync(TimeSpan cacheExpiration)
        {
            string path = Path.Combine(Application.persistentDataPath, FILE_NAME);
            try
            {
                var values = new Dictionary<string, string>();
                using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    foreach (var p in doc.RootElement.EnumerateObject())
                        values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
                }
                fetched = values;
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(new Exception("Remote config fetch failed: " + e.Message, e));
            }
        }

        /// <summary>Makes the last fetched values active; false when nothing new was fetched.</summary>
        public static bool ActivateFetched()
        {
            if (fetched == null) return false;
            active = fetched;
            fetched = null;
            return true;
        }
    }
}
