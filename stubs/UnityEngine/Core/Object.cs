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
        /// <summary>
        /// Only these two values are declared in this stub, whereas Unity's HideFlags also names
        /// the individual flags, such as HideInHierarchy and DontSave.
        /// </summary>
        None = 0, HideAndDontSave = 61
    }

    public class Object
    {
        // every live Object, by instance id (for Resources.FindObjectsOfTypeAll)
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
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, (position, rotation));

        static Object Clone(Object original, Transform parent, (Vector3 pos, Quaternion rot)? at)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // a plain asset (ScriptableObject, Mesh, Material, ...): a copy of its fields
                Object copy = (Object)original.MemberwiseClone();
                copy.Register();
                CopyFields(original, copy, null, 0);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            // first the objects and components, then their fields (so references can be re-pointed)
            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map, 0);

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
                if (c is Behaviour b) ((Behaviour)copy).enabledField = b.enabledField;
                copy.hideFlags = c.hideFlags;
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.children)
                CopyTree(child.gameObject, map).transform.Attach(go.transform);
            return go;
        }

        // Copies the fields declared below the core base types, as the engine's serializer does:
        // references into the copied hierarchy point to the copies, arrays/List<> and [Serializable]
        // class instances are copied, [NonSerialized] fields, delegates and other collections keep
        // the copy's own initial values.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    // Every instance field is copied here, including private, readonly and
                    // auto-property backing fields. Unity's Instantiate copies only public or
                    // [SerializeField] fields that are not readonly. So a private unmarked field
                    // carries its value over to the clone in this stub, but in Unity it keeps the
                    // clone's initial value.
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || v is Delegate || v is IEnumerable && !(v is string || v is Object || v is Array || IsList(v))) continue;
                    f.SetValue(to, Copy(v, map, depth));
                }
        }

        static bool IsList(object v) => v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>);

        static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out Object m) ? m : o;
                case Array a when a.Rank == 1:
                    var na = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < na.Length; i++) na.SetValue(Copy(na.GetValue(i), map, depth), i);
                    return na;
                case IList l when IsList(v):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) nl.Add(Copy(e, map, depth));
                    return nl;
            }
            Type t = v.GetType();
            // [Serializable] classes are copied by value (to the engine's depth limit of 10)
            if (t.IsValueType || t == typeof(string) || !t.IsDefined(typeof(SerializableAttribute), false) || depth >= 10) return v;
            object c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, c, map, depth + 1);
            return c;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Lifecycle.pendingDestroys.Add((obj, Time.time + Math.Max(0f, t)));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            // For a child object, this stub moves its whole root hierarchy to the
            // DontDestroyOnLoad scene. Unity applies DontDestroyOnLoad only to root GameObjects or
            // components on them; for any other object it logs a warning and leaves the object in
            // its scene.
            GameObject root = go.transform.root.gameObject;
            SceneManagement.SceneManager.MoveGameObjectToScene(root, SceneData.DontDestroy.Scene);
        }

        // ---- Find ----
        internal static IEnumerable<Object> LiveObjects() => live.Values.ToArray();

        // objects in loaded scenes only: active GameObjects and their components
        static IEnumerable<Object> SceneObjects(Type type) =>
            LiveObjects().Where(o => type.IsInstanceOfType(o)).Where(o =>
            {
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null) return !(o is Component);
                if (!go.scene.IsValid()) return false;
                return go.activeInHierarchy;
            });

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => SceneObjects(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects(typeof(T)).Cast<T>().ToArray();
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
