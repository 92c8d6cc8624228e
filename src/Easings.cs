using UnityEngine;

public enum EaseFunc { QuadraticEaseIn, SineEaseIn, SineEaseOut, SineEaseInOut }

public static class Easings {

    /// <summary>
    /// The value eased from 'from' to 'to' at time t of duration d; t is clamped to 0..d, so the
    /// end value is reached exactly.
    /// </summary>
    public static float Apply(float from, float to, float t, float d, EaseFunc func) {
        float p = d <= 0f ? 1f : Mathf.Clamp01(t / d);
        return from + (to - from) * Ease(p, func);
    }

    static float Ease(float p, EaseFunc func) {
        switch (func) {
            case EaseFunc.SineEaseIn: return 1f - Mathf.Cos(p * Mathf.PI / 2f);
            case EaseFunc.SineEaseOut: return Mathf.Sin(p * Mathf.PI / 2f);
            case EaseFunc.SineEaseInOut: return 0.5f * (1f - Mathf.Cos(p * Mathf.PI));
            default: return p * p; // QuadraticEaseIn
        }
    }
}
