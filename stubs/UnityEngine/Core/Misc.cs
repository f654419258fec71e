// Stand-in for UnityEngine's Debug, Random, JsonUtility, the attributes src/ uses, and
// UnityEngine.Events (UnityAction, UnityEvent).
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Debug] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning: Debug] " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[Error  : Debug] " + message);
        public static void LogException(Exception e) => LogError(e);
    }

    /// Hands the engine's generator on to System.Random.
    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        /// In [0, 1).
        public static float value => (float)rng.NextDouble();
        /// In [min, max] (floats).
        public static float Range(float min, float max) => min + (max - min) * value;
        /// In [min, max) (ints); min when max <= min.
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);

        public static Vector3 insideUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z) * Mathf.Pow(value, 1f / 3f);
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a));
            }
        }
    }

    /// Hands JSON on to System.Text.Json, public fields included.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions opts = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, opts);
    }

    // ---- attributes ----
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    /// Orders Awake/OnEnable/Start/Update/LateUpdate between scripts (lower first).
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // listeners added at run time are not serialized: a copied event starts without them
    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg) { foreach (UnityAction<T0> c in calls.ToArray()) c(arg); }
    }
}
