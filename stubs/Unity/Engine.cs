// Stand-in for Unity's player loop and Time/Application/SystemInfo (Engine is stand-in-only: the game exe drives frames).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public static class Engine
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static double _speed = 1, _base;
        /// <summary>Multiplies elapsed real time (the game exe's --speed).</summary>
        public static double Speed { get => _speed; set { _base = Now; Clock.Restart(); _speed = value; } }
        internal static double Now => _base + Clock.Elapsed.TotalSeconds * _speed;
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Behaviour> Behaviours = new();
        internal static readonly List<Object> Doomed = new();
        internal record Call(MonoBehaviour Target, string Method, double Rate) { public double Due; }
        internal static readonly List<Call> Invokes = new();

        /// <summary>Runs one frame: time, Start/Update, Invoke callbacks, then pending destroys.</summary>
        public static void RunFrame()
        {
            Time.Advance(Now);
            foreach (var b in Behaviours.ToArray())
            {
                if (!b._awake || !b.isActiveAndEnabled) continue;
                if (!b._started) { b._started = true; Send(b, "Start"); }
                if (b.isActiveAndEnabled) Send(b, "Update");
            }
            for (int guard = 0; guard < 10000; guard++)
            {
                var c = Invokes.Where(i => i.Due <= Time.time).OrderBy(i => i.Due).FirstOrDefault();
                if (c is null) break;
                if (c.Rate > 0) c.Due += c.Rate; else Invokes.Remove(c);
                if (c.Target) Send(c.Target, c.Method);
            }
            while (Doomed.Count > 0)
            {
                var list = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in list) Kill(o);
            }
        }

        internal static void Schedule(MonoBehaviour b, string method, float time, float rate)
            => Invokes.Add(new Call(b, method, rate) { Due = Time.time + Math.Max(0, time) });

        static readonly Dictionary<(Type, string), MethodInfo?> Methods = new();
        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, message), out var m))
            {
                for (Type? t = type; m is null && t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Methods[(type, message)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // Awake (once) then OnEnable, as Unity does when a behaviour becomes active.
        internal static void Wake(Behaviour b)
        {
            if (b._dead) return;
            if (!b._awake) { b._awake = true; Behaviours.Add(b); Send(b, "Awake"); }
            if (b.enabled && !b._dead && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        // Called after a change that may flip activeInHierarchy below t (was = its value before).
        internal static void Activation(Transform t, bool was)
        {
            if (t.gameObject.activeInHierarchy != was) Walk(t, !was, true);
        }
        static void Walk(Transform t, bool on, bool root = false)
        {
            if (!root && !t.gameObject.activeSelf) return;
            foreach (var c in t.gameObject._comps.ToArray())
                if (c is Behaviour b)
                {
                    if (on) Wake(b);
                    else if (b._awake && b.enabled && !b._dead) Send(b, "OnDisable");
                }
            foreach (var k in t._kids.ToArray()) Walk(k, on);
        }

        static void Kill(Object o)
        {
            if (o._dead) return;
            if (o is GameObject g)
            {
                if (g.activeInHierarchy) Walk(g.transform, false, true);
                Bury(g.transform);
                g.transform._parent?._kids.Remove(g.transform);
                g.transform._parent = null;
            }
            else if (o is Component c && c is not Transform)
            {
                if (c is Behaviour b && b._awake)
                {
                    if (b.isActiveAndEnabled) Send(b, "OnDisable");
                    Send(b, "OnDestroy");
                }
                End(c);
                c.gameObject._comps.Remove(c);
            }
            else o._dead = true;
        }
        static void Bury(Transform t)
        {
            var g = t.gameObject;
            foreach (var c in g._comps.ToArray()) if (c is Behaviour b && b._awake && !b._dead) Send(b, "OnDestroy");
            foreach (var k in t._kids.ToArray()) Bury(k);
            foreach (var c in g._comps) End(c);
            g._dead = true;
            Objects.Remove(g);
        }
        static void End(Component c)
        {
            c._dead = true;
            if (c is Behaviour b) Behaviours.Remove(b);
            if (c is MonoBehaviour m) Invokes.RemoveAll(i => i.Target == m);
        }

        // Sends OnRectTransformDimensionsChange to every rect under t whose size changed.
        internal static void Resized(Transform t)
        {
            if (t._go is null) return;
            if (t is RectTransform r)
            {
                Vector2 s = r.rect.size;
                if (s == r._last) return;
                r._last = s;
                if (r.gameObject.activeInHierarchy)
                    foreach (var c in r.gameObject._comps.ToArray())
                        if (c is Behaviour b && b._awake && !b._dead) Send(b, "OnRectTransformDimensionsChange");
            }
            foreach (var k in t._kids.ToArray()) Resized(k);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// This always equals time here, since there is no timeScale, whereas Unity's unscaledTime
        /// ignores Time.timeScale and can differ from time.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)Engine.Now;
        public static double realtimeSinceStartupAsDouble => Engine.Now;
        static double _start, _t;
        // Game time starts with the first frame, as Unity's does after loading.
        internal static void Advance(double now)
        {
            if (frameCount == 0) _start = now;
            now -= _start;
            // The gap between frames is never capped here, whereas Unity clamps deltaTime to
            // Time.maximumDeltaTime after a long stall.
            deltaTime = (float)(now - _t);
            _t = now; time = (float)now; frameCount++;
        }
    }

    public static class Application
    {
        /// <summary>
        /// This is settable here and false unless set, whereas in Unity it is read-only and
        /// reflects the -batchmode launch flag.
        /// </summary>
        public static bool isBatchMode { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is settable here with a fixed Direct3D11 default, whereas Unity's property is
        /// read-only and reports the device actually in use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
    }

    public static class Debug
    {
        /// <summary>
        /// Warnings, errors and exceptions all go to standard output unmarked here, while Unity's
        /// log tags each with its log type.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine(e);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
}
