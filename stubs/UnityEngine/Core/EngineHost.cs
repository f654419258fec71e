// Stand-in for the engine's player loop: the lifecycle messages, the frame loop (EngineHost, the
// host-side API), Time, and scene creation/unloading for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// The host side of the engine: advances frames, creates and unloads scenes.
    public static class EngineHost
    {
        /// Raised each frame before the Updates; the physics stand-in sends trigger messages here.
        public static event Action<float> PhysicsStep;

        /// One frame of dt seconds.
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            Lifecycle.all.RemoveAll(c => c.destroyed);
            PhysicsStep?.Invoke(dt);

            Component[] comps = Lifecycle.all.ToArray();
            foreach (Component c in comps)
                if (Running(c, false)) Lifecycle.Guard(() => c.EngineTick(dt));

            MonoBehaviour[] mbs = Lifecycle.Ordered(comps.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour mb in mbs)
                if (Running(mb, false) && !mb.started)
                {
                    mb.started = true;
                    Lifecycle.Send(mb, "Start");
                }
            foreach (MonoBehaviour mb in mbs)
                if (Running(mb, true)) Lifecycle.Send(mb, "Update");
            foreach (Coroutine co in Lifecycle.coroutines.ToArray())
                if (co.Ready) co.Resume();
            foreach (MonoBehaviour mb in mbs)
                if (Running(mb, true)) Lifecycle.Send(mb, "LateUpdate");

            foreach (var d in Lifecycle.pendingDestroys.ToArray())
                if (d.at <= Time.time)
                {
                    Lifecycle.pendingDestroys.Remove(d);
                    Lifecycle.DestroyNow(d.obj);
                }
        }

        // live, on an active object, and enabled if a Behaviour (Updates also need Start done)
        static bool Running(Component c, bool needStarted) =>
            !c.destroyed && c.go != null && c.go.activeInHierarchy && (!(c is Behaviour b) || b.enabledField)
            && (!needStarted || ((MonoBehaviour)c).started);

        /// Runs frames of dt for the given time.
        public static void Run(float seconds, float dt)
        {
            for (float t = 0f; t < seconds - dt * 0.001f; t += dt) Step(dt);
        }

        /// A GameObject outside any scene, as a prefab in an asset bundle is: never active in
        /// hierarchy (nothing on it wakes), not found by FindObjectsOfType, scene.IsValid() false.
        /// Children parented under it belong to the asset too; Instantiate gives a live copy.
        public static GameObject NewAsset(string name) => new GameObject(name, false);

        /// A new loaded scene, made the active scene (new GameObjects go into it).
        public static Scene CreateScene(string name)
        {
            SceneData s = SceneData.Create(name);
            SceneData.Active = s;
            return s.Scene;
        }

        /// Tells the plug-ins the scene has finished loading (sceneLoaded, additive).
        public static void FinishLoading(Scene s) => SceneManager.RaiseLoaded(s, LoadSceneMode.Additive);

        /// Destroys the scene's objects and unloads it (sceneUnloaded); the previous scene becomes active.
        public static void UnloadScene(Scene s)
        {
            SceneData d = SceneData.Get(s.handle);
            if (d == null || d == SceneData.DontDestroy) return;
            foreach (GameObject g in d.roots.ToArray()) Lifecycle.DestroyNow(g);
            d.unloaded = true;
            SceneData.Loaded.Remove(d);
            if (SceneData.Loaded.Count == 0) SceneData.Create("SampleScene");
            SceneManager.RaiseUnloaded(s);
        }
    }

    // the engine's messages to MonoBehaviours, found by name on the most-derived type
    internal static class Lifecycle
    {
        internal static readonly List<Component> all = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        static MethodInfo Find(Type type, string name, int arity)
        {
            if (methods.TryGetValue((type, name, arity), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == arity && !x.IsGenericMethod);
            return methods[(type, name, arity)] = m;
        }

        internal static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e); }
        }

        /// Sends a message (e.g. "OnTriggerEnter" with a collider) if the object has such a method.
        internal static void Send(Object target, string name, object arg = null)
        {
            MethodInfo m = Find(target.GetType(), name, arg == null ? 0 : 1);
            if (m == null) return;
            object[] args = arg == null ? null : new[] { arg };
            Guard(() =>
            {
                object r = m.Invoke(target, args);
                if (r is System.Collections.IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            });
        }

        internal static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        internal static IEnumerable<MonoBehaviour> Ordered(IEnumerable<MonoBehaviour> list) => list.OrderBy(m => Order(m.GetType()));

        /// Awake (once) and OnEnable (if enabled) for a component on an active object.
        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
            }
            if (mb.enabledField && !mb.destroyed && mb.go.activeInHierarchy) Send(mb, "OnEnable");
        }

        /// Everything under a just-activated object wakes, in execution order.
        internal static void Activate(GameObject root)
        {
            foreach (MonoBehaviour mb in Ordered(root.Tree(false).SelectMany(g => g.components).OfType<MonoBehaviour>()).ToArray())
                if (!mb.destroyed && mb.go.activeInHierarchy) Wake(mb);
        }

        /// Runs a change (SetActive, SetParent, moving scenes) and then the lifecycle calls for
        /// the objects under go that it activated or deactivated.
        internal static void Change(GameObject go, Action change)
        {
            bool was = go.activeInHierarchy;
            GameObject[] before = was ? go.Tree(false).ToArray() : null;
            change();
            bool now = go.activeInHierarchy;
            if (was == now) return;
            if (now) Activate(go);
            else Deactivate(before);
        }

        // OnDisable for the enabled scripts of objects that were active; their coroutines stop
        static void Deactivate(IEnumerable<GameObject> objects)
        {
            foreach (GameObject g in objects.ToArray())
                foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>().ToArray())
                {
                    foreach (Coroutine c in coroutines.ToArray()) if (c.owner == mb) c.Stop();
                    if (mb.awoken && mb.enabledField && !mb.destroyed) Send(mb, "OnDisable");
                }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                GameObject[] tree = go.Tree(true).ToArray();
                if (go.activeInHierarchy) Deactivate(tree.Where(g => g.activeInHierarchy));
                foreach (GameObject g in tree)
                    foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>().ToArray())
                        if (mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
                if (go.destroyed) return;
                go.transform.Attach(null);
                go.sceneData?.roots.Remove(go);
                go.sceneData = null;
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.components) Kill(c);
                    Kill(g);
                }
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Can't destroy Transform component."); return; }
                if (c is MonoBehaviour mb)
                {
                    foreach (Coroutine co in coroutines.ToArray()) if (co.owner == mb) co.Stop();
                    if (mb.awoken && mb.enabledField && mb.go.activeInHierarchy) Send(mb, "OnDisable");
                    if (mb.awoken) Send(mb, "OnDestroy");
                }
                c.go?.components.Remove(c);
                Kill(c);
            }
            else
            {
                if (obj is ScriptableObject) { Send(obj, "OnDisable"); Send(obj, "OnDestroy"); }
                Kill(obj);
            }
        }

        static void Kill(Object o)
        {
            o.destroyed = true;
            Object.live.Remove(o.GetInstanceID());
        }
    }
}
