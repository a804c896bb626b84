// Stand-in for the engine's clock, log, preferences and resources (not the real engine code): Time, Debug, PlayerPrefs, Resources.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A simulated clock: it advances only when the host runs frames.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            // There is no time scale here, so deltaTime always equals unscaledDeltaTime.
            deltaTime = seconds;
            time += deltaTime;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            System.Console.WriteLine("[Unity] " + message);
        }

        public static void LogWarning(object message)
        {
            System.Console.WriteLine("[Unity warning] " + message);
        }

        public static void LogError(object message)
        {
            System.Console.WriteLine("[Unity error] " + message);
        }

        public static void LogException(Exception exception)
        {
            System.Console.WriteLine("[Unity exception] " + exception);
        }
    }

    /// <summary>Preferences kept in memory for the process.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

        public static bool HasKey(string key) { return s_values.ContainsKey(key); }
        public static void SetFloat(string key, float value) { s_values[key] = value; }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue)
        {
            return s_values.TryGetValue(key, out object value) && value is float f ? f : defaultValue;
        }
        /// <summary>
        /// Values stay in memory only and are lost when the process ends, unlike Unity, which
        /// writes them to disk.
        /// </summary>
        public static void Save() { }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, scene object or asset.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object o in Object.s_live.ToArray())
            {
                if (o is T t && !o.m_destroyed)
                {
                    result.Add(t);
                }
            }
            return result.ToArray();
        }

        /// <summary>A built-in asset by file name, made once and kept.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            foreach (T existing in FindObjectsOfTypeAll<T>())
            {
                if (existing.name == path)
                {
                    return existing;
                }
            }
            T created = (T)Activator.CreateInstance(typeof(T), true);
            created.name = path;
            return created;
        }
    }
}
