// Stand-in for UnityEngine's object model base: Object (identity, "destroyed == null", Instantiate,
// Destroy, Find*), HideFlags, ScriptableObject and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        // every live Object, by instance id (for Resources.FindObjectsOfTypeAll and Reset)
        internal static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
        static int nextId = 1;
        int id;
        string objName = "";
        internal bool destroyed;

        public Object() => Register();

        void Register()
        {
            id = nextId++;
            destroyed = false;
            live[id] = this;
        }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is null ? destroyed : ReferenceEquals(this, o);
        public override int GetHashCode() => id;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Clone(original, parent, true, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? at)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // a plain asset (ScriptableObject, Mesh, Material, ...): a copy of its fields
                Object copy = (Object)original.MemberwiseClone();
                copy.Register();
                CopyCollections(copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            foreach (Object c in map.Values)
                if (c is Component comp && !(c is Transform)) CopyCollections(comp, map);

            Transform t = clone.transform, st = srcGo.transform;
            if (parent == null)
            {
                SceneData s = SceneData.Active;
                clone.sceneData = s;
                s.roots.Add(clone);
                t.SetLocal(at?.pos ?? st.position, at?.rot ?? st.rotation, st.localScale);
            }
            else
            {
                t.Attach(parent);
                if (at != null) { t.position = at.Value.pos; t.rotation = at.Value.rot; }
                else if (worldStays) { t.position = st.position; t.rotation = st.rotation; }
            }
            if (clone.activeInHierarchy) Lifecycle.Activate(clone);
            return original is GameObject ? clone : map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false);
            map[src] = go;
            go.hideFlags = src.hideFlags;
            go.layer = src.layer;
            go.tag = src.tag;
            go.activeSelf = src.activeSelf;
            Transform st = src.transform;
            map[st] = go.transform;
            go.transform.SetLocal(st.localPosition, st.localRotation, st.localScale);
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                CopyFields(c, copy);
                if (c is Behaviour b) ((Behaviour)copy).enabledField = b.enabledField;
                copy.hideFlags = c.hideFlags;
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.children)
                CopyTree(child.gameObject, map).transform.Attach(go.transform);
            return go;
        }

        // fields declared below the core base types; as the engine's serializer does not copy them,
        // [NonSerialized] fields, delegates and collections other than arrays and List<> keep the
        // clone's own initial values
        static void CopyFields(object from, object to)
        {
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    if (f.IsNotSerialized || v is Delegate || v is IEnumerable && !(v is string || v is Object || v is Array || IsList(v))) continue;
                    f.SetValue(to, v);
                }
        }

        static bool IsList(object v) => v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>);

        // gives a clone its own arrays/lists and re-points references into the copied hierarchy
        static void CopyCollections(object obj, Dictionary<Object, Object> map)
        {
            for (Type t = obj.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(Behaviour) || f.DeclaringType == typeof(MonoBehaviour)) continue;
                    object v = f.GetValue(obj);
                    if (v is Object o) { if (map != null && map.TryGetValue(o, out Object m)) f.SetValue(obj, m); }
                    else if (v is Array a)
                    {
                        var na = (Array)a.Clone();
                        if (map != null && a.Rank == 1 && !a.GetType().GetElementType().IsValueType)
                            for (int i = 0; i < na.Length; i++)
                                if (na.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) na.SetValue(m, i);
                        f.SetValue(obj, na);
                    }
                    else if (v != null && IsList(v))
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType(), v);
                        if (map != null)
                            for (int i = 0; i < nl.Count; i++)
                                if (nl[i] is Object e && map.TryGetValue(e, out Object m)) nl[i] = m;
                        f.SetValue(obj, nl);
                    }
                }
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Lifecycle.pendingDestroys.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Lifecycle.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            GameObject root = go.transform.root.gameObject;
            SceneManagement.SceneManager.MoveGameObjectToScene(root, SceneData.DontDestroy.Scene);
        }

        // ---- Find ----
        internal static IEnumerable<Object> LiveObjects() => live.Values.ToArray();

        // objects in loaded scenes only: active GameObjects and their components
        static IEnumerable<Object> SceneObjects(Type type, bool includeInactive) =>
            LiveObjects().Where(o => type.IsInstanceOfType(o)).Where(o =>
            {
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null) return !(o is Component);
                if (!go.scene.IsValid()) return false;
                return includeInactive || go.activeInHierarchy;
            });

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)SceneObjects(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => SceneObjects(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => SceneObjects(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => SceneObjects(type, false).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Send(so, "Awake");
            Lifecycle.Send(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        // every live Object of the type, in scenes or not, active or not
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects().OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveObjects().Where(type.IsInstanceOfType).ToArray();
    }
}
