using System;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// One slime of the gallery: a premade slime of the slime list, or a saved user slime, whose name
/// is the file name Slimer.InitSlimeAndSave writes: "__user_{uuid}" for a created slime and
/// "__user_ad_{level:D5}_{uuid}" for a slime won in a quest.
/// </summary>
public class SlimeUIElement {

    const string USER_PREFIX = "__user_";
    const string AD_PREFIX = "ad_";
    const string PURCHASE_KEY = "SlimePurchase.";

    /// <summary>Marks a row cell that holds a button instead of a slime.</summary>
    public static readonly SlimeUIElement EmptyElement = new SlimeUIElement(string.Empty, 0, string.Empty, string.Empty, false, false);

    public readonly string name;
    /// <summary>The uuid of a saved user slime, as in its name; empty for premade slimes.</summary>
    public readonly string uuid;
    public readonly string suffix;
    public readonly string sku;
    public readonly bool skuOn;
    readonly int cost;
    readonly bool fileExists;

    public SlimeUIElement(string name, int cost, string suffix, string sku, bool fileExists, bool skuOn) {
        this.name = name;
        this.cost = cost;
        this.suffix = suffix;
        this.sku = sku;
        this.fileExists = fileExists;
        this.skuOn = skuOn;

        string label;
        bool isAd;
        string id = SplitName(name, out label, out isAd);
        uuid = id != null && DecodeUriSafe(id) != null ? id : string.Empty;
    }

    /// <summary>Credits to unlock; 0 for free and user slimes.</summary>
    public int Cost {
        get { return cost; }
    }

    public bool IsPurchased {
        get { return cost <= 0 || PlayerPrefs.GetInt(PURCHASE_KEY + name, 0) == 1; }
    }

    /// <summary>True when the credits are enough to buy it.</summary>
    public bool IsAvailable(int credits) {
        return credits >= cost;
    }

    /// <summary>Only a slime saved on this device (a user slime, or a recoloured premade one) can be deleted.</summary>
    public bool IsDeleteable {
        get { return fileExists; }
    }

    public void Purchase(bool saveNow) {
        PlayerPrefs.SetInt(PURCHASE_KEY + name, 1);
        if (saveNow) PlayerPrefs.Save();
    }

    /// <summary>
    /// Splits a saved user slime's name into its parts; false for any other name (premade slimes,
    /// also when saved with a custom colour). humanName is the label before the uuid (the quest
    /// level of a won slime), isAd marks a won slime. The names written here carry no creator or
    /// sku, and all are made on this device, so those come back empty and isFriend false.
    /// </summary>
    public static bool ParseName(string name, out byte[] uuidBytes, out string humanName, out bool isFriend, out bool isAd, out string creatorName, out string sku) {
        creatorName = sku = string.Empty;
        isFriend = false;
        string id = SplitName(name, out humanName, out isAd);
        uuidBytes = id == null ? null : DecodeUriSafe(id);
        return uuidBytes != null;
    }

    // The uuid part of a user slime's name, or null for other names.
    static string SplitName(string name, out string label, out bool isAd) {
        label = string.Empty;
        isAd = false;
        if (name == null || !name.StartsWith(USER_PREFIX)) return null;
        string rest = name.Substring(USER_PREFIX.Length);
        if (rest.StartsWith(AD_PREFIX)) {
            isAd = true;
            rest = rest.Substring(AD_PREFIX.Length);
            Match m = Regex.Match(rest, @"^(\d+)_");
            if (m.Success) {
                label = m.Groups[1].Value;
                rest = rest.Substring(m.Length);
            }
        }
        return rest;
    }

    // The reverse of GameUtils.Base64UriSafeEncode; null when s is not such a string.
    static byte[] DecodeUriSafe(string s) {
        if (s.Length == 0 || s.Length % 4 == 1 || !Regex.IsMatch(s, "^[A-Za-z0-9_-]+$")) return null;
        return Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
