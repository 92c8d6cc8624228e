using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using DeadMosquito.AndroidGoodies;
using Lean;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The user's actions, one a line (see README "Start"): frames, taps on controls (call), the finger,
/// pause and resume, a tapped notification, and looking at the scene (show, png).
/// </summary>
public static class Actions {
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Runs one action; returns what it prints besides the game's log (show output, errors).</summary>
    public static string Run(string line) {
        List<string> t = Split(line);
        if (t.Count == 0 || t[0].StartsWith("#")) return string.Empty;
        try {
            switch (t[0]) {
                case "frames": Host.Frames(int.Parse(t[1], CI)); return string.Empty;
                case "show": return Show(Find(t[1]).transform, 0, new StringBuilder()).ToString();
                case "png": return Png(Find(t[1]), t[2]);
                case "call":
                    int dot = t[1].LastIndexOf('.');
                    Call(t[1].Substring(0, dot), t[1].Substring(dot + 1), t.Skip(2).ToList());
                    break;
                case "touch": LeanTouch.HostDown(float.Parse(t[1], CI), float.Parse(t[2], CI)); break;
                case "release": LeanTouch.HostUp(); break;
                case "drag": Drag(Find(t[1]), new Vector2(float.Parse(t[2], CI), float.Parse(t[3], CI))); break;
                case "tap": ExecuteEvents.Execute(FindOrNull(t[1]) ?? Shows(t[1]), new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler); break;
                case "pick": Tastybits.NativeGallery.NativeGalleryController.PickedFile = t.Count > 1 ? t[1] : null; break;
                case "pause": Host.Pause(true); break;
                case "resume": Host.Pause(false); break;
                case "notification":
                    AGNotificationManager.HostOpenedViaNotification(new Dictionary<string, string> { { "id", t[1] }, { "type", t[2] }, { "param", t[3] }, { "uniqueID", Guid.NewGuid().ToString("N") } });
                    Host.Pause(false);
                    break;
                default: return "error: unknown action: " + line.Trim() + "\n";
            }
        } catch (TargetInvocationException e) {
            // The game's own exception, as Unity logs one thrown in a control's handler.
            Debug.LogException(e.InnerException);
        } catch (Exception e) {
            return "error: " + line.Trim() + ": " + e.Message + "\n";
        }
        Host.Frame();
        return string.Empty;
    }

    // No raycaster: the drag goes to the named object's handlers, begun, moved once by the delta, ended.
    static void Drag(GameObject go, Vector2 delta) {
        var e = new PointerEventData(EventSystem.current) { delta = delta };
        ExecuteEvents.Execute(go, e, ExecuteEvents.beginDragHandler);
        ExecuteEvents.Execute(go, e, ExecuteEvents.dragHandler);
        ExecuteEvents.Execute(go, e, ExecuteEvents.endDragHandler);
    }

    static List<string> Split(string line) {
        var list = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line.Trim() + " ") {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (c == ' ' && !quoted) { if (any) list.Add(sb.ToString()); sb.Clear(); any = false; }
            else { sb.Append(c); any = true; }
        }
        return list;
    }

    /// <summary>A scene object by name, the active one first; null when none.</summary>
    public static GameObject FindOrNull(string name) {
        List<GameObject> all = Host.AllObjects.ToList();
        var scene = new HashSet<GameObject>(all);
        return all.Where(g => g.name == name && scene.Contains(g.transform.root.gameObject)).OrderBy(g => !g.activeInHierarchy).FirstOrDefault();
    }

    static GameObject Find(string name) {
        return FindOrNull(name) ?? throw new ArgumentException("no object " + name);
    }

    // The nearest object that takes taps at or above a shown text (a gallery cell by its slime's name).
    static GameObject Shows(string text) {
        Component clickable = Host.AllObjects.Where(g => g.activeInHierarchy && g.GetComponent<Text>()?.text == text)
            .Select(g => g.GetComponentInParent<IPointerClickHandler>() as Component).FirstOrDefault(c => c != null);
        return clickable?.gameObject ?? throw new ArgumentException("no object or text " + text);
    }

    /// <summary>
    /// Calls the method of the scene's component of that type (or a static one) whose parameters
    /// take the arguments: literals, scene object names, or slime names for a SlimeUIElement.
    /// </summary>
    public static object Call(string typeName, string method, IList<string> args) {
        Type type = new[] { typeof(Slimer).Assembly, typeof(GameObject).Assembly }.SelectMany(a => a.GetTypes()).FirstOrDefault(x => x.Name == typeName)
            ?? throw new ArgumentException("no type " + typeName);
        foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Where(x => x.Name == method)) {
            ParameterInfo[] ps = m.GetParameters();
            if (args.Count > ps.Length || args.Count < ps.Count(p => !p.IsOptional)) continue;
            object[] values = ps.Select(p => p.DefaultValue).ToArray();
            bool ok = true;
            for (int i = 0; i < args.Count && ok; i++) ok = Convert(args[i], ps[i].ParameterType, out values[i]);
            if (!ok) continue;
            object target = null;
            if (!m.IsStatic) {
                target = Host.AllObjects.Where(g => g.transform.parent == null).SelectMany(g => g.GetComponentsInChildren<Component>(true))
                    .Where(type.IsInstanceOfType).OrderBy(c => !c.gameObject.activeInHierarchy).FirstOrDefault()
                    ?? throw new ArgumentException("no " + typeName + " in the scene");
            }
            return m.Invoke(target, values);
        }
        throw new ArgumentException("no " + typeName + "." + method + " taking (" + string.Join(", ", args) + ")");
    }

    static bool Convert(string s, Type t, out object value) {
        value = null;
        try {
            if (t == typeof(string)) value = s;
            else if (t.IsEnum) value = Enum.Parse(t, s, true);
            else if (t.IsPrimitive) value = System.Convert.ChangeType(s, t, CI);
            else if (t == typeof(SlimeUIElement)) value = SlimeGallery.Instance.SlimeNameToElement(s);
            else if (t == typeof(GameObject)) value = FindOrNull(s);
            else if (typeof(Component).IsAssignableFrom(t)) value = FindOrNull(s)?.GetComponent(t);
        } catch (FormatException) {
        } catch (ArgumentException) {
        }
        return value != null;
    }

    // Names with (off) when inactive and (hidden) when faded out, texts, slider values, toggles that are on, colours and a
    // renderer's material colour and texture; children top to bottom.
    static StringBuilder Show(Transform t, int depth, StringBuilder sb) {
        sb.Append(' ', depth * 2).Append(t.name);
        if (!t.gameObject.activeSelf) sb.Append(" (off)");
        foreach (Component c in t.GetComponents<Component>()) {
            if (c is Text text) sb.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            else if (c is Slider slider) sb.Append(" value=").Append(slider.value.ToString("0.###", CI));
            else if (c is Toggle toggle) sb.Append(toggle.isOn ? " (on)" : string.Empty);
            else if (c is CanvasGroup cg && cg.alpha == 0) sb.Append(" (hidden)");
            else if (c is Graphic g) sb.Append(Hex(g.color));
            // A renderer's material colour (a deco's); the slime's texture: its name and the colour at its
            // centre tell which slime is on screen.
            else if (c is Renderer r && r.sharedMaterial != null) {
                sb.Append(Hex(r.sharedMaterial.color));
                if (r.sharedMaterial.mainTexture is Texture2D tex) sb.Append(" texture=").Append(tex.name).Append(Hex(tex.GetPixel(tex.width / 2, tex.height / 2)));
            }
        }
        sb.Append('\n');
        foreach (Transform child in t.Cast<Transform>().OrderByDescending(c => c.localPosition.y)) Show(child, depth + 1, sb);
        return sb;
    }

    static string Hex(Color c) {
        return " #" + string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => Mathf.RoundToInt(Mathf.Clamp01(v) * 255).ToString("X2")));
    }

    static string Png(GameObject go, string file) {
        Renderer r = go.GetComponent<Renderer>();
        RawImage raw = go.GetComponent<RawImage>();
        var tex = (r != null && r.sharedMaterial != null ? r.sharedMaterial.mainTexture : raw != null ? raw.texture : null) as Texture2D
            ?? throw new ArgumentException(go.name + " shows no texture");
        File.WriteAllBytes(file, tex.EncodeToPNG());
        return "wrote " + file + "\n";
    }
}
