// Stand-in for Unity's engine (UnityEngine): the frame loop, lifecycle messages, coroutines and Time.
// Host is not Unity API: it is the entry through which the example program and the tests drive the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        static readonly List<GameObject> all = new List<GameObject>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        /// <summary>Raised at the start of each frame, before Start and Update (input, fingers).</summary>
        public static event Action BeforeUpdate;
        /// <summary>Raised each frame after LateUpdate (tweens).</summary>
        public static event Action Tweens;
        /// <summary>Raised by Init so that stand-ins can clear their static state.</summary>
        public static event Action Reset;

        public static bool QuitRequested { get; internal set; }
        public static IEnumerable<GameObject> AllObjects { get { return all.Where(g => !g.destroyed).ToList(); } }

        /// <summary>Starts a fresh engine: data folders, empty scene, time 0, PlayerPrefs read from the persistent folder.</summary>
        public static void Init(string assetsFolder, string persistentFolder)
        {
            foreach (var g in all.ToList()) { g.destroyed = true; foreach (var c in g.components) c.destroyed = true; }
            all.Clear();
            pendingDestroy.Clear();
            Application.dataPath = Path.GetFullPath(assetsFolder).Replace('\\', '/').TrimEnd('/');
            Application.streamingAssetsPath = Application.dataPath + "/StreamingAssets";
            Directory.CreateDirectory(persistentFolder);
            Application.persistentDataPath = Path.GetFullPath(persistentFolder).Replace('\\', '/').TrimEnd('/');
            Application.temporaryCachePath = Application.persistentDataPath + "/cache";
            Application.ClearLogHandlers();
            Time.Reset();
            QuitRequested = false;
            PlayerPrefs.Load();
            Reset?.Invoke();
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public static void Frame()
        {
            Time.Advance();
            BeforeUpdate?.Invoke();
            var live = Behaviours();
            foreach (var b in live)
                if (!b.started && b.awoken && b.isActiveAndEnabled && !b.destroyed)
                {
                    b.started = true;
                    var r = CallMessage(b, "Start");
                    if (r is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
                }
            foreach (var b in live) if (b.started && b.isActiveAndEnabled && !b.destroyed) CallMessage(b, "Update");
            foreach (var mb in live.OfType<MonoBehaviour>())
            {
                foreach (var co in mb.coroutines.ToList()) if (!mb.destroyed && mb.gameObject.activeInHierarchy) co.Tick();
            }
            foreach (var b in live) if (b.started && b.isActiveAndEnabled && !b.destroyed) CallMessage(b, "LateUpdate");
            Tweens?.Invoke();
            var due = pendingDestroy.Where(p => p.Value <= Time.time + 1e-5f).ToList();
            foreach (var p in due) { pendingDestroy.Remove(p); DestroyNow(p.Key); }
        }

        public static void Pause(bool paused) { Broadcast("OnApplicationPause", paused); }
        public static void Quit()
        {
            Broadcast("OnApplicationQuit", null);
            PlayerPrefs.Save();
        }

        static void Broadcast(string message, object arg)
        {
            foreach (var b in Behaviours().Where(b => b.awoken && !b.destroyed))
            {
                var m = Method(b.GetType(), message);
                try { if (m != null) m.Invoke(b, m.GetParameters().Length == 1 ? new[] { arg } : null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        static List<Behaviour> Behaviours()
        {
            var list = new List<Behaviour>();
            foreach (var r in all.Where(g => g.transform.parent == null && !g.destroyed).ToList()) Collect(r, list);
            return list;
        }
        static void Collect(GameObject g, List<Behaviour> list)
        {
            if (!g.activeSelf || g.destroyed) return;
            list.AddRange(g.components.OfType<Behaviour>());
            foreach (var c in g.transform.children.ToList()) Collect(c.gameObject, list);
        }

        internal static MethodInfo Method(Type t, string name)
        {
            var key = t.FullName + ":" + name;
            if (!methods.TryGetValue(key, out var m))
            {
                for (var ty = t; ty != null && m == null && ty != typeof(MonoBehaviour); ty = ty.BaseType)
                    m = ty.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod);
                methods[key] = m;
            }
            return m;
        }

        internal static object CallMessage(Component c, string name)
        {
            var m = Method(c.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(c, m.GetParameters().Length == 0 ? null : new object[] { null }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Register(GameObject g) { all.Add(g); }
        /// <summary>Makes a game object an asset (a prefab): out of the scene, never awake; only its copies live.</summary>
        public static void MakeAsset(GameObject g) { all.Remove(g); g.asset = true; }

        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                CallMessage(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) CallMessage(c, "OnEnable");
        }

        internal static void Activate(GameObject g)
        {
            if (!g.activeSelf || g.destroyed) return;
            foreach (var c in g.components.ToList()) if (g.activeInHierarchy) Wake(c);
            foreach (var ch in g.transform.children.ToList()) Activate(ch.gameObject);
        }

        internal static void Deactivate(GameObject g)
        {
            if (!g.activeSelf) return;
            foreach (var ch in g.transform.children.ToList()) Deactivate(ch.gameObject);
            foreach (var c in g.components.ToList())
            {
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c is Behaviour b && b.enabled && b.awoken) CallMessage(c, "OnDisable");
            }
        }
        internal static void DeactivateFromParentChange(GameObject g) { Deactivate(g); }

        internal static void ScheduleDestroy(Object o, float t) { pendingDestroy.Add(new KeyValuePair<Object, float>(o, Time.time + t)); }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            // A Transform passed here skips the component branch and reaches the last branch,
            // where it is only flagged as destroyed while staying in its object's component list;
            // Unity instead refuses to destroy a Transform and logs an error.
            if (o is GameObject g)
            {
                if (g.activeInHierarchy) Deactivate(g);
                DestroyTree(g);
                var p = g.transform.parent;
                if (p != null) p.children.Remove(g.transform);
                g.transform.m_Parent = null;
            }
            else if (o is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c is Behaviour b && b.enabled && b.awoken && c.gameObject.activeInHierarchy) CallMessage(c, "OnDisable");
                if (c.awoken) CallMessage(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void DestroyTree(GameObject g)
        {
            foreach (var ch in g.transform.children.ToList()) DestroyTree(ch.gameObject);
            foreach (var c in g.components.ToList())
            {
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c.awoken) CallMessage(c, "OnDestroy");
                c.destroyed = true;
            }
            g.destroyed = true;
            all.Remove(g);
        }
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; protected set; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        float waitUntil;
        internal bool done;
        int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop() { done = true; owner.coroutines.Remove(this); }

        bool StillWaiting()
        {
            switch (waiting)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < waitUntil - 1e-5f;
                case Coroutine c: return !c.done;
                case AsyncOperation a: return !a.isDone;
                case CustomYieldInstruction cy: return cy.keepWaiting;
                default: return false;
            }
        }

        internal void Tick()
        {
            if (done || lastFrame == Time.frameCount) return;
            if (StillWaiting()) return;
            Step();
        }

        internal void Step()
        {
            waiting = null;
            lastFrame = Time.frameCount;
            while (!done && stack.Count > 0)
            {
                var e = stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                var y = e.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { stack.Push(nested); continue; }
                waiting = y;
                if (y is WaitForSeconds w) waitUntil = Time.time + w.seconds;
                if (y is CustomYieldInstruction cy && !cy.keepWaiting) waiting = null;
                return;
            }
            if (stack.Count == 0) Stop();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame advances the clock by this fixed step, scaled by timeScale for time and
        /// deltaTime, whereas Unity measures how long each real frame took.
        /// </summary>
        public const float FrameSeconds = 1f / 30f;
        static double t, ut;
        public static float timeScale = 1f;
        public static int frameCount { get; private set; }
        public static float time { get { return (float)t; } }
        public static float unscaledTime { get { return (float)ut; } }
        /// <summary>
        /// This returns the same stepped unscaled clock as unscaledTime, so it only moves when
        /// Host.Frame runs; in Unity, realtimeSinceStartup reads the real clock and also moves
        /// between frames.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)ut; } }
        public static float deltaTime { get { return FrameSeconds * timeScale; } }
        public static float unscaledDeltaTime { get { return FrameSeconds; } }
        internal static void Reset() { t = 0; ut = 0; frameCount = 0; timeScale = 1f; }
        internal static void Advance() { t += FrameSeconds * timeScale; ut += FrameSeconds; frameCount++; }
    }
}
