// Stand-in for Unity's engine: Resources and TextAsset. An asset is the file under
// Application.dataPath + "/Resources/" with the given path and any extension; text files give a
// TextAsset, images a Texture2D or Sprite, and placeholder files an AudioClip, Material or a
// GameObject (a prefab, outside the scene, with the components its text names) named after the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        // A UTF-8 byte order mark is not part of the text.
        public string text => new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');
        public override string ToString() { return text; }
    }

    public sealed class ResourceRequest : AsyncOperation
    {
        internal ResourceRequest(Object asset) { this.asset = asset; isDone = true; }
        public Object asset { get; }
    }

    public static class Resources
    {
        static readonly string[] textExt = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml", ".fnt" };
        static readonly string[] imageExt = { ".png", ".jpg", ".jpeg", ".tga", ".bmp", ".psd", ".gif" };
        static readonly string[] audioExt = { ".wav", ".mp3", ".ogg", ".aif", ".aiff" };
        // As in Unity, loading the same asset again gives the same object.
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        static Resources() { Host.Reset += loaded.Clear; }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path, Type systemTypeInstance)
        {
            var file = Find(path);
            if (file == null) return null;
            var key = file + "|" + systemTypeInstance.FullName;
            if (!loaded.TryGetValue(key, out var asset) || asset == null) loaded[key] = asset = Make(file, systemTypeInstance);
            return asset;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var key = "builtin:" + path + "|" + typeof(T).FullName;
            if (!loaded.TryGetValue(key, out var asset)) loaded[key] = asset = (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(path);
            return (T)asset;
        }

        public static AsyncOperation UnloadUnusedAssets() { return new ResourceRequest(null); }

        static string Find(string path)
        {
            var full = Path.Combine(Application.dataPath, "Resources", path.Replace('\\', '/'));
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var stem = Path.GetFileName(full);
            return Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta") && Path.GetFileNameWithoutExtension(f) == stem)
                .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        static Object Make(string file, Type t)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var bytes = File.ReadAllBytes(file);
            if (t == typeof(Object))
                t = textExt.Contains(ext) ? typeof(TextAsset) : imageExt.Contains(ext) ? typeof(Texture2D) : audioExt.Contains(ext) ? typeof(AudioClip)
                    : ext == ".mat" ? typeof(Material) : ext == ".prefab" ? typeof(GameObject) : typeof(TextAsset);
            Object o;
            if (t == typeof(TextAsset)) o = new TextAsset(bytes);
            else if (t == typeof(Texture2D) || t == typeof(Texture) || t == typeof(Sprite))
            {
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(bytes)) return null;
                tex.name = name;
                o = t == typeof(Sprite) ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : tex;
            }
            else if (t == typeof(AudioClip)) o = AudioClip.FromBytes(name, bytes);
            else if (t == typeof(Material)) o = new Material(Shader.Find("Standard"));
            else if (t == typeof(GameObject))
            {
                var go = new GameObject(name);
                // A placeholder prefab's text names its components, e.g. "MeshFilter MeshRenderer".
                foreach (var type in Encoding.UTF8.GetString(bytes).Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    go.AddComponent(typeof(Object).Assembly.GetType("UnityEngine." + type, true));
                // A prefab is not part of the scene: only its Instantiate'd copies are.
                Host.MakeAsset(go);
                o = go;
            }
            else if (!t.IsAbstract && typeof(Object).IsAssignableFrom(t) && !typeof(Component).IsAssignableFrom(t)) o = (Object)Activator.CreateInstance(t, true);
            else return null;
            o.name = name;
            return o;
        }
    }
}
