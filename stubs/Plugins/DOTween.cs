// Stand-in for DOTween (DG.Tweening): a small tween engine run by the frame loop (Host.Tweens), with
// only the shortcuts and settings the scripts call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    /// <summary>
    /// Only these eases exist here; DOTween's Ease also has Expo, Circ, Elastic, Bounce and others.
    /// </summary>
    public enum Ease { Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, InBack, OutBack, InOutBack }

    public abstract class Tween
    {
        internal object target;
        internal float duration, elapsed;
        internal Ease ease = Ease.OutQuad;
        internal bool independentUpdate, started, killed;
        internal TweenCallback onComplete;

        static readonly List<Tween> running = new List<Tween>();

        static Tween()
        {
            Host.Tweens += UpdateAll;
            Host.Reset += () => running.Clear();
        }

        internal void Register() { running.Add(this); }

        internal abstract void Begin();
        internal abstract void Apply(float easedPosition);

        static void UpdateAll()
        {
            foreach (var t in running.ToArray())
            {
                if (t.killed) continue;
                // A tween on a destroyed object is dropped, as DOTween's safe mode does.
                if (t.target is UnityEngine.Object o && o == null) { t.killed = true; continue; }
                t.elapsed += t.independentUpdate ? Time.unscaledDeltaTime : Time.deltaTime;
                if (!t.started) { t.started = true; t.Begin(); }
                float p = t.duration <= 0 ? 1 : Mathf.Clamp01(t.elapsed / t.duration);
                t.Apply(Evaluate(t.ease, p));
                if (p >= 1)
                {
                    t.killed = true;
                    if (t.onComplete != null) t.onComplete();
                }
            }
            running.RemoveAll(t => t.killed);
        }

        internal static int Kill(object target)
        {
            int n = 0;
            foreach (var t in running)
                if (!t.killed && ReferenceEquals(t.target, target)) { t.killed = true; n++; }
            return n;
        }

        static float Evaluate(Ease ease, float x)
        {
            const float c1 = 1.70158f, c2 = c1 * 1.525f;
            switch (ease)
            {
                case Ease.Linear: return x;
                case Ease.InSine: return 1 - Mathf.Cos(x * Mathf.PI / 2);
                case Ease.OutSine: return Mathf.Sin(x * Mathf.PI / 2);
                case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * x) - 1) / 2;
                case Ease.InQuad: return x * x;
                case Ease.InOutQuad: return x < 0.5f ? 2 * x * x : 1 - (-2 * x + 2) * (-2 * x + 2) / 2;
                case Ease.InCubic: return x * x * x;
                case Ease.OutCubic: return 1 - (1 - x) * (1 - x) * (1 - x);
                case Ease.InOutCubic: return x < 0.5f ? 4 * x * x * x : 1 - Mathf.Pow(-2 * x + 2, 3) / 2;
                case Ease.InBack: return (c1 + 1) * x * x * x - c1 * x * x;
                case Ease.OutBack: return 1 + (c1 + 1) * Mathf.Pow(x - 1, 3) + c1 * Mathf.Pow(x - 1, 2);
                case Ease.InOutBack:
                    return x < 0.5f
                        ? Mathf.Pow(2 * x, 2) * ((c2 + 1) * 2 * x - c2) / 2
                        : (Mathf.Pow(2 * x - 2, 2) * ((c2 + 1) * (x * 2 - 2) + c2) + 2) / 2;
                default: return 1 - (1 - x) * (1 - x); // OutQuad, DOTween's default
            }
        }
    }

    public class Tweener : Tween
    {
        readonly Func<Vector3> getter;
        readonly Action<Vector3> setter;
        readonly Vector3 end;
        Vector3 start;

        internal Tweener(object target, Func<Vector3> getter, Action<Vector3> setter, Vector3 end, float duration)
        {
            this.target = target;
            this.getter = getter;
            this.setter = setter;
            this.end = end;
            this.duration = duration;
            Register();
        }

        // The start value is read when the tween starts, as DOTween does.
        internal override void Begin() { start = getter(); }
        internal override void Apply(float e) { setter(start + (end - start) * e); }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return new Tweener(target, () => target.localScale, v => target.localScale = v, endValue, duration);
        }

        /// <summary>
        /// DOTween's DOKill takes an optional complete flag; here there is none, so killed tweens
        /// never jump to their end or run OnComplete, as with DOTween's default of false.
        /// </summary>
        public static int DOKill(this Component target)
        {
            return Tween.Kill(target);
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.independentUpdate = isIndependentUpdate; return t; }
    }
}
