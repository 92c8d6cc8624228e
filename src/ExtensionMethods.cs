using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class ExtensionMethods {

    /// <summary>
    /// Every descendant with that name, at any depth; inactive ones only when includeInactive.
    /// </summary>
    public static Transform[] FindChildrenWithName(this Transform parent, string name, bool includeInactive) {
        return parent.GetComponentsInChildren<Transform>(includeInactive).Where(t => t != parent && t.name == name).ToArray();
    }

    // Moves in x and y only; z stays.
    public static void SetPosXY(this Transform t, Vector3 pos) {
        t.position = new Vector3(pos.x, pos.y, t.position.z);
    }

    public static void SetAlpha(this Image image, float alpha) {
        Color c = image.color;
        c.a = alpha;
        image.color = c;
    }

    // "RRGGBB", upper case, no '#'.
    public static string ToHexString(this Color c) {
        Color32 c32 = c;
        return c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2");
    }

    // True for a non-empty string of ASCII letters and digits only.
    public static bool IsAlphaNum(this string s) {
        return !string.IsNullOrEmpty(s) && s.All(ch => (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'));
    }

    /// <summary>
    /// The asset name of an object: the "(Clone)" and " (Instance)" that Unity appends to copies
    /// are removed.
    /// </summary>
    public static string CleanObjName(this string name) {
        return name.Replace("(Clone)", string.Empty).Replace(" (Instance)", string.Empty).Trim();
    }

    // Empty entries are skipped, so an empty string gives an empty list.
    public static List<int> SplitToInts(this string s, char separator) {
        return s.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x.Trim())).ToList();
    }

    public static string Join<T>(string separator, IEnumerable<T> values) {
        return string.Join(separator, values.Select(v => v.ToString()).ToArray());
    }
}
