using System;
using System.Threading.Tasks;
using Firebase.RemoteConfig;
using UnityEngine;

/// <summary>
/// Remote config reads with the caller's default for keys the config does not hold. A fetch is
/// started by the first read (or by Fetch); once it completes its values are activated and
/// RemoteConfigUpdateAction is raised, so readers can pick up the new values.
/// </summary>
public static class FirebaseHelper {
    public static event Action RemoteConfigUpdateAction;

    private static Task fetch;
    private static bool started;

    public static void Fetch() {
        started = true;
        fetch = FirebaseRemoteConfig.FetchAsync(TimeSpan.Zero);
        Poll();
    }

    // A fetch may finish on another frame, so every read checks for it.
    private static void Poll() {
        if(fetch == null || !fetch.IsCompleted) return;
        Task done = fetch;
        fetch = null;
        if(done.IsFaulted) {
            Debug.LogWarning("Remote config not fetched: " + done.Exception.GetBaseException().Message);
        } else if(FirebaseRemoteConfig.ActivateFetched() && RemoteConfigUpdateAction != null) {
            RemoteConfigUpdateAction();
        }
    }

    private static bool TryGet(string key, out ConfigValue value) {
        if(!started) Fetch(); else Poll();
        value = FirebaseRemoteConfig.GetValue(key);
        return value.Source != ValueSource.StaticValue;
    }

    public static string GetString(string key, string def) {
        ConfigValue v;
        return TryGet(key, out v) ? v.StringValue : def;
    }

    public static bool GetBool(string key, bool def) {
        ConfigValue v;
        return TryGet(key, out v) ? v.BooleanValue : def;
    }

    public static int GetInt(string key, int def) {
        ConfigValue v;
        return TryGet(key, out v) ? (int)v.LongValue : def;
    }

    public static float GetFloat(string key, float def) {
        ConfigValue v;
        return TryGet(key, out v) ? (float)v.DoubleValue : def;
    }
}
