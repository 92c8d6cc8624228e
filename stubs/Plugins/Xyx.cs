// Stand-in for the publisher's cross-promotion service (Wb / Wb.Extend): XyxManager serves the items
// listed in `xyx-items.json` (a JSON array of objects with "icon" and "adShowUrl") in
// Application.persistentDataPath, to every push key. Items in use are taken out of a key's queue and
// handed back after; exposure and click reports are logged.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;
using Wb.Extend;

namespace Wb.Extend
{
    public class XYXItem
    {
        public string icon;
        public string adShowUrl;
    }
}

namespace Wb
{
    public class XyxManager : MonoBehaviour
    {
        public const string FILE_NAME = "xyx-items.json";

        static XyxManager instance;

        List<XYXItem> items;
        readonly Dictionary<string, List<int>> enabled = new Dictionary<string, List<int>>();

        public static XyxManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<XyxManager>();
                    if (instance == null) instance = new GameObject("XyxManager").AddComponent<XyxManager>();
                }
                return instance;
            }
        }

        List<XYXItem> Items
        {
            get
            {
                if (items == null)
                {
                    items = new List<XYXItem>();
                    string path = Path.Combine(Application.persistentDataPath, FILE_NAME);
                    if (File.Exists(path))
                    {
                        using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
                        {
                            foreach (var e in doc.RootElement.EnumerateArray())
                                items.Add(new XYXItem { icon = Field(e, "icon"), adShowUrl = Field(e, "adShowUrl") });
                        }
                    }
                }
                return items;
            }
        }

        static string Field(JsonElement e, string name)
        {
            JsonElement v;
            return e.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : string.Empty;
        }

        List<int> Queue(string pushKey)
        {
            List<int> q;
            if (!enabled.TryGetValue(pushKey, out q))
            {
                q = new List<int>();
                for (int i = 0; i < Items.Count; i++) q.Add(i);
                enabled[pushKey] = q;
            }
            return q;
        }

        /// <summary>Takes the next enabled item of the key out of its queue; -1 when there is none.</summary>
        public int GetEnablePushIndex(string pushKey)
        {
            var q = Queue(pushKey);
            if (q.Count == 0) return -1;
            int index = q[0];
            q.RemoveAt(0);
            return index;
        }

        public void PushToEnablePushData(int index, string pushKey)
        {
            var q = Queue(pushKey);
            if (index >= 0 && index < Items.Count && !q.Contains(index)) q.Add(index);
        }

        public XYXItem GetPushData(int index, string pushKey)
        {
            return index >= 0 && index < Items.Count ? Items[index] : null;
        }

        public void Exposure(string adShowUrl, string icon)
        {
            Debug.Log("Xyx exposure: " + icon + " " + adShowUrl);
        }

        public void handleClick(XYXItem item)
        {
            Debug.Log("Xyx click: " + item.icon + " " + item.adShowUrl);
        }
    }
}
