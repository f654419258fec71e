// Stand-in for UnityEngine.GameObject: components, active state, layer, tag, scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;    // set on root objects only; null = an asset outside any scene
        internal bool activeSelf_ = true;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            sceneData = SceneData.Active;
            sceneData.roots.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        // a bare object outside any scene, with its Transform (used by Instantiate and assets)
        internal GameObject(string name, bool unused)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => components.Count > 0 ? (Transform)components[0] : null;
        /// <summary>
        /// Any int is accepted here, whereas Unity only allows layers 0 to 31 and reports an error
        /// for a value outside that range.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be assigned in this stub, while Unity throws a UnityException when the
        /// tag is not defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;

        public bool activeSelf { get => activeSelf_; internal set => activeSelf_ = value; }
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelf_) return false;
                Transform p = transform.parent;
                return p != null ? p.gameObject.activeInHierarchy : sceneData != null && !sceneData.unloaded;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelf_ == value || destroyed) return;
            Lifecycle.Change(this, () => activeSelf_ = value);
        }

        public Scene scene
        {
            get
            {
                SceneData s = transform.root.gameObject.sceneData;
                return s != null ? s.Scene : default;
            }
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            Lifecycle.all.Add(c);
        }

        /// Calls the named method (any visibility, found as the lifecycle finds it) with one
        /// argument on each MonoBehaviour of this object; used for OnTrigger* messages.
        internal void SendMessageToBehaviours(string method, object arg)
        {
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToArray())
                if (!mb.destroyed) Lifecycle.Send(mb, method, arg);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour mb) Lifecycle.Wake(mb);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        // this object and its descendants, depth first (skipping inactive ones unless asked)
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform c in transform.children.ToArray())
                foreach (GameObject g in c.gameObject.Tree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>
        /// A tag that is not defined just yields an empty array here, whereas Unity throws a
        /// UnityException for a tag that does not exist.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            SceneData.Loaded.SelectMany(s => s.roots.ToArray()).SelectMany(r => r.Tree(false)).Where(g => g.tag == tag).ToArray();
    }
}
