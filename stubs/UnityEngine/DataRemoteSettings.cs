// Stand-in for Unity's engine: RemoteSettings with no server. The values are the flat JSON object
// in remote-config.json in Application.persistentDataPath; a key that is absent (or of another
// kind) gives the caller's default. As the real service does once at start-up, it raises Updated
// on the first frame, and again on ForceUpdate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class RemoteSettings
    {
        public delegate void UpdatedEventHandler();
        public static event UpdatedEventHandler Updated;

        static Dictionary<string, JsonElement> values;
        static bool fetched;

        static RemoteSettings()
        {
            Host.Reset += () => { values = null; fetched = false; Updated = null; };
            Host.BeforeUpdate += () => { if (!fetched) ForceUpdate(); };
        }

        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, JsonElement>();
                var file = Path.Combine(Application.persistentDataPath, "remote-config.json");
                if (File.Exists(file))
                {
                    try
                    {
                        using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
                            foreach (var p in doc.RootElement.EnumerateObject()) values[p.Name] = p.Value.Clone();
                    }
                    catch (Exception e) { Debug.LogWarning("remote-config.json: " + e.Message); }
                }
                return values;
            }
        }

        public static void ForceUpdate()
        {
            fetched = true;
            values = null;
            Updated?.Invoke();
        }


        public static bool GetBool(string key, bool defaultValue = false)
        {
            if (!Values.TryGetValue(key, out var v)) return defaultValue;
            if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) return v.GetBoolean();
            return v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b) ? b : defaultValue;
        }
    }
}
