// Stand-in for UnityEngine.SceneManagement: Scene, SceneManager, LoadSceneMode (scenes are created,
// loaded and unloaded by the host through EngineHost).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // the engine-side record of one scene
    internal sealed class SceneData
    {
        internal static readonly List<SceneData> Loaded = new List<SceneData>();   // in load order
        static SceneData active, dontDestroy;
        static int nextHandle = 1;

        internal readonly string name;
        internal readonly int handle;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal bool unloaded;

        // every scene made, by handle: an unloaded scene keeps its name (sceneUnloaded reads it)
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

        internal SceneData(string name) { this.name = name; handle = nextHandle++; Names[handle] = name; }
        internal Scene Scene => new Scene(handle);

        internal static SceneData Active
        {
            get
            {
                if (active == null || active.unloaded) active = Loaded.LastOrDefault() ?? Create("SampleScene");
                return active;
            }
            set => active = value;
        }
        internal static SceneData DontDestroy => dontDestroy ??= new SceneData("DontDestroyOnLoad");

        internal static SceneData Create(string name)
        {
            var s = new SceneData(name);
            Loaded.Add(s);
            return s;
        }

        internal static SceneData Get(int handle)
        {
            if (handle == 0) return null;
            if (dontDestroy != null && dontDestroy.handle == handle) return dontDestroy;
            return Loaded.FirstOrDefault(s => s.handle == handle);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Additive is declared, unlike Unity's enum, which also has Single, the mode that unloads
    /// the other scenes when a scene loads.
    /// </summary>
    public enum LoadSceneMode { Additive }

    public struct Scene
    {
        readonly int h;
        internal Scene(int handle) => h = handle;

        SceneData Data => SceneData.Get(h);
        public int handle => h;
        public string name => SceneData.Names.TryGetValue(h, out string n) ? n : null;
        public bool isLoaded => Data != null;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => Data?.roots.ToArray() ?? new GameObject[0];

        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        /// New GameObjects go into the active scene; a scene that is not loaded can't be made active.
        public static bool SetActiveScene(Scene scene)
        {
            SceneData s = SceneData.Get(scene.handle);
            if (s == null || !SceneData.Loaded.Contains(s)) return false;
            SceneData.Active = s;
            return true;
        }
        public static Scene GetSceneByName(string name) =>
            SceneData.Loaded.FirstOrDefault(s => s.name == name)?.Scene ?? default;

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData s = SceneData.Get(scene.handle);
            if (go == null || s == null || go.transform.parent != null)
                throw new System.ArgumentException("MoveGameObjectToScene needs a root GameObject and a valid scene.");
            Lifecycle.Change(go, () =>
            {
                go.sceneData?.roots.Remove(go);
                go.sceneData = s;
                s.roots.Add(go);
            });
        }

        internal static void RaiseLoaded(Scene s, LoadSceneMode m) => sceneLoaded?.Invoke(s, m);
        internal static void RaiseUnloaded(Scene s) => sceneUnloaded?.Invoke(s);
    }
}
