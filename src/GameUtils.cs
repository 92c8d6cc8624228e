using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Static helpers shared by the game scripts: scene lookups by name, PlayerPrefs dates, colour and
/// texture conversions, easing and a few editor-only switches.
/// </summary>
public static class GameUtils {

    public static bool isEditorLeftShift {
        get { return Application.isEditor && Input.GetKey(KeyCode.LeftShift); }
    }

    public static bool isEditorLeftControl {
        get { return Application.isEditor && Input.GetKey(KeyCode.LeftControl); }
    }

    // Lets a method end early without the compiler flagging the rest as unreachable.
    public static bool True() {
        return true;
    }

    /// <summary>
    /// Searches the whole "Canvas" hierarchy, inactive objects included.
    /// </summary>
    public static Transform FindInCanvas(string name) {
        GameObject canvas = GameObject.Find("Canvas");
        return canvas == null ? null : FindDeepChild(canvas.transform, name);
    }

    /// <summary>
    /// Breadth-first search of the descendants (inactive included) for the first one with that
    /// name. Returns null when there is none.
    /// </summary>
    public static Transform FindDeepChild(Transform parent, string name) {
        var queue = new Queue<Transform>();
        queue.Enqueue(parent);
        while (queue.Count > 0) {
            Transform t = queue.Dequeue();
            foreach (Transform child in t) {
                if (child.name == name) return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }

    public static GameObject FindDeepChild(GameObject parent, string name) {
        Transform t = FindDeepChild(parent.transform, name);
        return t == null ? null : t.gameObject;
    }

    public static Transform DeepChild(Transform parent, string name) {
        return FindDeepChild(parent, name);
    }

    public static GameObject DeepChild(GameObject parent, string name) {
        return FindDeepChild(parent, name);
    }

    public static T DeepChild<T>(Transform parent, string name) where T : Component {
        Transform t = FindDeepChild(parent, name);
        return t == null ? null : t.GetComponent<T>();
    }

    public static T DeepChild<T>(GameObject parent, string name) where T : Component {
        return DeepChild<T>(parent.transform, name);
    }

    /// <summary>
    /// All descendants (inactive included) with that name, in depth-first order.
    /// </summary>
    public static List<Transform> FindDeepChildren(Transform parent, string name) {
        var result = new List<Transform>();
        foreach (Transform child in parent) {
            if (child.name == name) result.Add(child);
            result.AddRange(FindDeepChildren(child, name));
        }
        return result;
    }

    public static List<T> FindDeepChildren<T>(Transform parent) where T : Component {
        return parent.GetComponentsInChildren<T>(true).ToList();
    }

    public static void SafeDestroy(GameObject obj) {
        if (obj != null) UnityEngine.Object.Destroy(obj);
    }

    // Shows or hides a UI group, and with it whether it takes touches.
    public static void Enable(CanvasGroup group, bool enable) {
        group.alpha = enable ? 1f : 0f;
        group.interactable = enable;
        group.blocksRaycasts = enable;
    }

    // Only the given world coordinates change.
    public static void SetWorldPosVals(Transform t, float? x = null, float? y = null, float? z = null) {
        Vector3 p = t.position;
        t.position = new Vector3(x ?? p.x, y ?? p.y, z ?? p.z);
    }

    public static string ClearNewlines(string s) {
        return s == null ? null : s.Replace("\r", string.Empty).Replace("\n", string.Empty);
    }

    /// <summary>
    /// Reads a local file through WWW, which also reaches streaming assets packed in the APK, and
    /// returns when it is done. Check error before using text or bytes.
    /// </summary>
    public static WWW ReadFromFile(string path) {
        WWW www = new WWW(path.Contains("://") ? path : "file://" + path);
        while (!www.isDone) System.Threading.Thread.Sleep(1);
        return www;
    }

    // Dates are kept as the string of DateTime.ToBinary, which keeps the kind (UTC or local).
    public static DateTime GetPrefsDate(string key, DateTime defaultValue) {
        long bin;
        if (!long.TryParse(PlayerPrefs.GetString(key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out bin)) {
            return defaultValue;
        }
        return DateTime.FromBinary(bin);
    }

    public static void SetPrefsDate(string key, DateTime date) {
        PlayerPrefs.SetString(key, date.ToBinary().ToString(CultureInfo.InvariantCulture));
    }

    // Hue, saturation and value, each 0..1.
    public static float[] GetColorHSV(Color c) {
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        return new float[] { h, s, v };
    }

    /// <summary>
    /// A CPU-readable copy of any texture (a GPU-only texture cannot be read with GetPixels).
    /// </summary>
    public static Texture2D TextureToReadable(Texture tex) {
        RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0);
        Graphics.Blit(tex, rt);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D result = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        result.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
        result.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        return result;
    }

    // Base64 that can stand in URLs and file names: '+' and '/' become '-' and '_', no padding.
    public static string Base64UriSafeEncode(byte[] bytes) {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static void Shuffle<T>(IList<T> list) {
        for (int i = list.Count - 1; i > 0; i--) {
            int j = UnityEngine.Random.Range(0, i + 1);
            T tmp = list[i];
            list[i] = list[j];
            list[j] = tmp;
        }
    }

    public static void DelayedActionInvoke(MonoBehaviour host, Action action, float delay) {
        host.StartCoroutine(DelayedActionCR(action, delay));
    }

    static IEnumerator DelayedActionCR(Action action, float delay) {
        yield return new WaitForSeconds(delay);
        action();
    }

    /// <summary>Fades a canvas group in, holds it shown, then fades it out (the panels' pop-up).</summary>
    public static IEnumerator FadeInHoldOut(CanvasGroup cg, float fadeTime, float holdTime) {
        for (float t = 0; t < fadeTime; t += Time.deltaTime) {
            cg.alpha = t / fadeTime;
            yield return null;
        }
        cg.alpha = 1;
        yield return new WaitForSeconds(holdTime);
        for (float t = 0; t < fadeTime; t += Time.deltaTime) {
            cg.alpha = 1 - t / fadeTime;
            yield return null;
        }
    }

    /// <summary>
    /// Logistic S-curve of steepness k centred at c, rescaled so that x = 0 gives 0 and x = 1
    /// gives 1; x is clamped to 0..1. A centre outside 0..1 leaves only one bend of the curve.
    /// </summary>
    public static float EaseSigmoid(float x, float k, float c) {
        x = Mathf.Clamp01(x);
        Func<float, float> s = v => 1f / (1f + Mathf.Exp(-k * (v - c)));
        float s0 = s(0f), s1 = s(1f);
        return (s(x) - s0) / (s1 - s0);
    }

    // The scene is only marked modified in the Unity editor, so edited quest data gets saved
    // with it; a player has no scene asset to mark.
    public static void SetCurrentSceneDirty() {
    }
}

// ColorizeSlime imports the first namespace, GachaManager and GachaInfoPanel the second; the helpers they use are the global ones above.
namespace Com.Renveto.Slime.Utils { }
namespace User { }
