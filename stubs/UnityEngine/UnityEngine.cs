// A plain stand-in for the Unity engine, not Unity: only what Program's scripts call, and a small
// player loop that does the host's part (Awake, Start, Update, coroutines, async code, OnDestroy).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class MonoBehaviour
    {
        internal readonly List<(IEnumerator routine, DateTime resumeAt)> Coroutines = new List<(IEnumerator, DateTime)>();
        internal bool Started;

        /// <summary>
        /// This returns nothing, where Unity returns a Coroutine. Any yield other than
        /// WaitForSeconds, such as a nested IEnumerator, just resumes on the next step instead of
        /// being waited on.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Coroutines.Add((routine, DateTime.MinValue));
            AdvanceCoroutines();
        }

        internal void AdvanceCoroutines()
        {
            for (int i = Coroutines.Count - 1; i >= 0; i--)
            {
                var (routine, resumeAt) = Coroutines[i];
                if (DateTime.Now < resumeAt)
                    continue;
                try
                {
                    if (routine.MoveNext())
                    {
                        var wait = routine.Current as WaitForSeconds;
                        // The wait is timed by the wall clock, unlike Unity, which counts scaled
                        // game time.
                        Coroutines[i] = (routine, wait == null ? DateTime.MinValue : DateTime.Now.AddSeconds(wait.Seconds));
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
                Coroutines.RemoveAt(i);
            }
        }
    }

    public class GameObject
    {
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            PlayerLoop.Components.Add(component);
            PlayerLoop.Call(component, "Awake");
            return component;
        }
    }

    // The host's part: each frame, at Application.targetFrameRate, what async code posted, then every
    // component's Start (once) and Update, then its coroutines; on SIGINT or SIGTERM, every OnDestroy.
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();
        static readonly LoopContext context = new LoopContext();
        static volatile bool quit;

        public static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop))
            {
                while (!quit)
                {
                    DateTime frame = DateTime.Now;
                    context.RunPosted();
                    foreach (var component in Components.ToArray())
                    {
                        if (!component.Started)
                        {
                            component.Started = true;
                            Call(component, "Start");
                        }
                        Call(component, "Update");
                        component.AdvanceCoroutines();
                    }
                    // A targetFrameRate of -1 gives 60 frames a second here, whereas Unity on
                    // desktop then runs as fast as it can.
                    int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                    TimeSpan rest = frame.AddSeconds(1.0 / rate) - DateTime.Now;
                    if (rest > TimeSpan.Zero)
                        Thread.Sleep(rest);
                }
            }
            foreach (var component in Components)
                Call(component, "OnDestroy");
        }

        static void Stop(PosixSignalContext signal)
        {
            signal.Cancel = true;
            quit = true;
        }

        internal static void Call(MonoBehaviour component, string name)
        {
            var method = component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        class LoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue((callback, state));

            internal void RunPosted()
            {
                for (int n = posted.Count; n > 0 && posted.TryDequeue(out var item); n--)
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                }
            }
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    // Kept in PlayerPrefs.json in the working folder, so that they survive a restart.
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        static Dictionary<string, int> values;

        static Dictionary<string, int> Values => values ??= File.Exists(FileName)
            ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(FileName))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out int value) ? value : defaultValue;

        /// <summary>
        /// The file is rewritten on every SetInt, whereas Unity keeps changes in memory until
        /// PlayerPrefs.Save or quitting.
        /// </summary>
        public static void SetInt(string key, int value)
        {
            Values[key] = value;
            File.WriteAllText(FileName, JsonSerializer.Serialize(Values));
        }
    }
}
