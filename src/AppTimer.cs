using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The parts of the app whose play time is measured.
/// </summary>
public enum TimerSection {
    paintTime,
    questTime,
    createTime
}

/// <summary>
/// Measures the time spent in each section this session. Starting a section ends the one before;
/// unscaled game time is used, so time in the background is not counted.
/// </summary>
public class AppTimer {
    private static AppTimer instance;
    public static AppTimer Instance {
        get { return instance ?? (instance = new AppTimer()); }
    }

    private readonly Dictionary<TimerSection, float> totals = new Dictionary<TimerSection, float>();
    private TimerSection? current;
    private float startTime;

    public void Start(TimerSection section) {
        Stop();
        current = section;
        startTime = Time.unscaledTime;
    }

    public void Stop() {
        if(current == null) return;
        float t;
        totals.TryGetValue(current.Value, out t);
        // The clock restarts when the host starts a new run.
        totals[current.Value] = t + Mathf.Max(0f, Time.unscaledTime - startTime);
        current = null;
    }

    /// <summary>
    /// Seconds per section so far, the running one included, as analytics parameters. A new
    /// dictionary each call, so callers may change it.
    /// </summary>
    public Dictionary<string, object> GetData() {
        var data = new Dictionary<string, object>();
        foreach(var kv in totals) data[kv.Key.ToString()] = kv.Value;
        if(current != null) {
            float t;
            totals.TryGetValue(current.Value, out t);
            data[current.Value.ToString()] = t + Mathf.Max(0f, Time.unscaledTime - startTime);
        }
        return data;
    }
}
