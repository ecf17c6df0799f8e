/*
 * STAND-IN for the Unity engine: the player loop. Each frame advances Time, runs actions posted
 * by the host (typed input arrives on another thread), calls Update and then LateUpdate on every
 * active, enabled MonoBehaviour, and destroys what Destroy queued. Run drives frames in real time
 * until Application.Quit(); Shutdown sends OnApplicationQuit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();

        /// <summary>Runs an action on the main thread at the start of the next frame.</summary>
        public static void Post(Action action) => Posted.Enqueue(action);

        internal static void QueueDestroy(Object o)
        {
            lock (PendingDestroy) PendingDestroy.Add(o);
        }

        internal static void WakeSubtree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.Components.ToList()) c.AwakeOnce();
            foreach (Transform child in go.transform) WakeSubtree(child.gameObject);
        }

        private static MethodInfo Find(Type t, string name)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((t, name), out var m)) return m;
                for (var k = t; k != null && m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Methods[(t, name)] = m;
            }
        }

        /// <summary>Calls a message method (Awake, Update, ...) if the behaviour defines one; errors are logged.</summary>
        internal static void Message(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        /// <summary>One frame of dt seconds of unscaled time.</summary>
        public static void Step(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.smoothDeltaTime = Time.frameCount == 0 ? Time.deltaTime : Time.smoothDeltaTime * 0.8f + Time.deltaTime * 0.2f;
            Time.frameCount++;
            for (int queued = Posted.Count; queued > 0 && Posted.TryDequeue(out var a); queued--)
            {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
            var behaviours = Object.Live(typeof(MonoBehaviour), false).Cast<MonoBehaviour>().ToList();
            foreach (var b in behaviours) if (b && b.enabled && b.gameObject.activeInHierarchy) Message(b, "Update");
            foreach (var b in behaviours) if (b && b.enabled && b.gameObject.activeInHierarchy) Message(b, "LateUpdate");
            Object[] doomed;
            lock (PendingDestroy) { doomed = PendingDestroy.ToArray(); PendingDestroy.Clear(); }
            foreach (var o in doomed) o.DestroyNow();
        }

        /// <summary>Runs frames in real time at up to targetFps until Application.Quit() is called.</summary>
        public static void Run(int targetFps = 60)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!Application.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                Step((float)Math.Min(now - last, 0.1));
                last = now;
                double wait = 1.0 / targetFps - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Shutdown();
        }

        /// <summary>Sends OnApplicationQuit to every live behaviour.</summary>
        public static void Shutdown()
        {
            foreach (var b in Object.Live(typeof(MonoBehaviour), true).Cast<MonoBehaviour>().ToList())
                Message(b, "OnApplicationQuit");
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception e) => Write("Exception: ", e);

        private static void Write(string prefix, object message)
        {
            lock (Console.Out) Console.Out.WriteLine(prefix + message);
        }
    }
}
