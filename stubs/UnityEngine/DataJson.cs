// Stand-in for Unity's engine: JsonUtility, over System.Text.Json, with Unity's rules: the fields
// that are public or [SerializeField] (not static, readonly or [NonSerialized]) of [Serializable]
// classes and structs, lists and arrays of them, and the engine's own structs (Vector3, Color...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            var obj = New(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                Fill(doc.RootElement, objectToOverwrite);
            }
        }

        static object New(Type t)
        {
            return t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // Serialized fields, base class first, leaving out the engine's own fields of components.
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var ty = t; ty != null && ty != typeof(object) && !(ty.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(ty)); ty = ty.BaseType) chain.Insert(0, ty);
            foreach (var ty in chain)
                foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Supported(f.FieldType, true))
                        yield return f;
        }

        static Type Element(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        static bool Supported(Type t, bool allowList)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            var e = Element(t);
            if (e != null) return allowList && Supported(e, false);
            // Fields that hold engine objects are left out entirely in this stub, while Unity's
            // JsonUtility writes them as an instance ID.
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || t.IsValueType && t.Namespace == "UnityEngine";
        }

        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(char)) w.WriteNumberValue((char)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(v));
            else if (Element(t) is Type e)
            {
                w.WriteStartArray();
                if (v != null) foreach (var x in (IEnumerable)v) WriteValue(w, x, e);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? New(t));
        }

        static void Fill(JsonElement e, object obj)
        {
            foreach (var f in Fields(obj.GetType()))
                if (e.TryGetProperty(f.Name, out var v)) f.SetValue(obj, Read(v, f.FieldType, f.GetValue(obj)));
        }

        static object Read(JsonElement e, Type t, object existing)
        {
            var k = e.ValueKind;
            if (t == typeof(string)) return k == JsonValueKind.String ? e.GetString() : k == JsonValueKind.Null ? null : e.GetRawText();
            if (t == typeof(bool)) return k == JsonValueKind.True || k == JsonValueKind.Number && e.GetDouble() != 0;
            if (t.IsEnum)
            {
                if (k == JsonValueKind.String) return Enum.TryParse(t, e.GetString(), out var en) ? en : existing;
                return k == JsonValueKind.Number ? Enum.ToObject(t, e.TryGetInt64(out var l) ? l : (long)e.GetDouble()) : existing;
            }
            if (t.IsPrimitive)
            {
                if (k != JsonValueKind.Number) return existing;
                if (t == typeof(float)) return (float)e.GetDouble();
                if (t == typeof(double)) return e.GetDouble();
                if (t == typeof(ulong)) return e.GetUInt64();
                if (t == typeof(char)) return (char)e.GetInt32();
                return Convert.ChangeType(e.TryGetInt64(out var n) ? n : (long)e.GetDouble(), t);
            }
            if (Element(t) is Type et)
            {
                if (k != JsonValueKind.Array) return existing;
                var items = new List<object>();
                foreach (var x in e.EnumerateArray()) items.Add(Read(x, et, Supported(et, false) && !et.IsPrimitive && et != typeof(string) && !et.IsEnum ? New(et) : (et.IsValueType ? Activator.CreateInstance(et) : null)));
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    return a;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in items) list.Add(x);
                return list;
            }
            if (k != JsonValueKind.Object) return existing;
            var obj = existing ?? New(t);
            Fill(e, obj);
            return obj;
        }
    }
}
