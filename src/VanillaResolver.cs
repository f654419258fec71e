/*
 * Turns a VRef's source descriptor into a live Unity object. LookupUncached splits src into a kind
 * and an argument, finds a root object (an asset, mixer group, prefab, scene singleton, item,
 * player or planet prefab), then walks srcPath, picks srcComp and reads srcProp through
 * PropAccess. Lookup puts a string-keyed cache in front of this, while ByName and PrefabRoot keep
 * their own name indexes. Hook subscribes Flush to scene loads on the first Lookup, so all three
 * caches are cleared together. FindPath and GetComponent also serve the target side of
 * VanillaRefs.Resolve, and Miss and Report write log lines deduplicated through one shared set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Apollo11Mod
{
    /// <summary>Resolves vanilla references from the running game; caches by (src, path, comp, compIndex, prop)
    /// and flushes on scene changes so object identity never goes stale.</summary>
    public static class VanillaResolver
    {
        /// <summary>
        /// Keyed by src|srcPath|srcComp|srcCompIndex|srcProp. Null results are never stored, so a
        /// miss is searched again on the next call.
        /// </summary>
        static readonly Dictionary<string, UnityEngine.Object> cache = new Dictionary<string, UnityEngine.Object>();
        /// <summary>
        /// Per-type name index that ByName builds the first time a type is requested.
        /// </summary>
        static readonly Dictionary<Type, Dictionary<string, UnityEngine.Object>> byType = new Dictionary<Type, Dictionary<string, UnityEngine.Object>>();
        /// <summary>
        /// Shared dedupe set for Miss and Report keys. Flush does not clear it, so a suppressed
        /// line stays suppressed across scenes.
        /// </summary>
        static readonly HashSet<string> reported = new HashSet<string>();
        static bool hooked;

        /// <summary>
        /// VanillaRefs.Resolve uses this to decide whether a miss is final.
        /// </summary>
        public static bool GameReady => StartOfRound.Instance != null;
        /// <summary>
        /// Accumulated on every Report call, including repeats whose log line is suppressed.
        /// </summary>
        public static int TotalOk, TotalFail;

        /// <summary>Walk a '/'-separated path from a root Transform; null if a segment is missing.
        /// A segment "Name#3" selects child index 3, only if that child is named "Name".</summary>
        public static Transform FindPath(Transform root, string path)
        {
            if (string.IsNullOrEmpty(path)) return root;
            Transform t = root;
            foreach (string seg in path.Split('/'))
            {
                // A failed segment leaves t null; the walk stops at the next segment, or null is
                // returned after the last one.
                if (t == null) return null;
                // hash > 0 requires a name before '#'. "Body#3" takes child 3 and keeps it only if
                // that child is named "Body". "Body#x" fails to parse and is looked up by its full
                // text through Transform.Find.
                int hash = seg.LastIndexOf('#');
                int idx;
                if (hash > 0 && int.TryParse(seg.Substring(hash + 1), out idx))
                {
                    // An index past the last child yields null instead of calling GetChild.
                    Transform c = idx < t.childCount ? t.GetChild(idx) : null;
                    t = c != null && c.name == seg.Substring(0, hash) ? c : null;
                }
                else t = t.Find(seg);
            }
            return t;
        }

        static void Hook()
        {
            // The sceneLoaded handler is added only once, however many lookups run.
            if (hooked) return;
            hooked = true;
            // Flush on every scene load.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (s, m) => Flush();
        }
        /// <summary>
        /// The types cache is not cleared here, so resolved System.Types survive scene loads.
        /// </summary>
        public static void Flush() { cache.Clear(); prefabRoots = null; byType.Clear(); }

        internal static void Miss(string owner, VRef r, string why)
        {
            // each (owner,target,prop,why) is logged once
            string key = owner + "|" + r.target + "|" + r.prop + "|" + why;
            // HashSet.Add returns false for a key already present, which suppresses the repeat.
            if (!reported.Add(key)) return;
            Debug.LogWarning("[Apollo11] VanillaRefs MISS on '" + owner + "' " + r.target + " " + r.comp + "." + r.prop
                + " <- " + r.src + " " + r.srcPath + " " + r.srcComp + "." + r.srcProp + " ('" + r.label + "'): " + why);
        }
        // the summary is logged once per owner and fail count
        internal static void Report(string owner, int ok, int fail, int total)
        {
            TotalOk += ok; TotalFail += fail;
            // Keyed on the fail count, so a later resolve of the same owner with a different count
            // logs again.
            if (!reported.Add("R|" + owner + "|" + fail)) return;
            Debug.Log(string.Format("[Apollo11] VanillaRefs '{0}': {1}/{2} vanilla refs resolved from the game{3}",
                owner, ok, total, fail > 0 ? ", " + fail + " MISSING" : ""));
        }

        /// <summary>The type=="" meaning: target the GameObject itself.</summary>
        public static object GetComponent(GameObject go, string type, int index)
        {
            if (string.IsNullOrEmpty(type)) return go;  // assign a GameObject reference
            int seen = 0;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c == null) continue;
                Type t = c.GetType();
                // Matches the exact runtime type by full or short name, so a subclass instance
                // does not match its base class name.
                if (t.FullName != type && t.Name != type) continue;
                // seen++ compares before incrementing, so index 0 is the first match and index 1
                // the second.
                if (seen++ == index) return c;
            }
            return null;
        }

        public static UnityEngine.Object Lookup(VRef r)
        {
            Hook();
            string key = r.src + "|" + r.srcPath + "|" + r.srcComp + "|" + r.srcCompIndex + "|" + r.srcProp;
            // A cached object destroyed since caching tests as null through Unity's equality, so
            // it is looked up again.
            if (cache.TryGetValue(key, out UnityEngine.Object hit) && hit != null) return hit;
            UnityEngine.Object result = LookupUncached(r);
            if (result != null) cache[key] = result;
            return result;
        }

        static UnityEngine.Object LookupUncached(VRef r)
        {
            string src = r.src ?? "";
            int colon = src.IndexOf(':');
            // "asset:AudioClip:Step" gives kind "asset" and arg "AudioClip:Step". Without a colon,
            // the whole string is the kind and arg is empty.
            string kind = colon < 0 ? src : src.Substring(0, colon);
            string arg = colon < 0 ? "" : src.Substring(colon + 1);

            // 1) resolve the source ROOT object
            object root = null;
            // An unknown kind leaves root null, and the lookup returns null.
            switch (kind)
            {
                case "asset":   // asset:AssetType:AssetName
                {
                    // The type is the text before the first colon in arg and the asset name is the
                    // rest, so the name may itself contain colons.
                    int c2 = arg.IndexOf(':');
                    Type t = FindType(arg.Substring(0, c2));
                    string name = arg.Substring(c2 + 1);
                    if (t == null) return null;
                    root = ByName(t, name);
                    break;
                }
                case "mixer":   // mixer:MixerName/GroupName
                {
                    string[] p = arg.Split('/');
                    // Returns the mixer group directly, bypassing srcPath, srcComp and srcProp.
                    return Resources.FindObjectsOfTypeAll<AudioMixerGroup>()
                        .FirstOrDefault(g => g && g.name == p[1] && g.audioMixer && g.audioMixer.name == p[0]);
                }
                case "go":
                    root = PrefabRoot(arg);
                    break;
                case "single":
                {
                    Type t = FindType(arg);
                    // Finds a loaded scene object of that type, not an asset.
                    root = t != null ? UnityEngine.Object.FindObjectOfType(t) : null;
                    break;
                }
                case "item":
                {
                    Item item = FindItem(arg);
                    // "item" yields the item's spawn prefab, which continues through the
                    // GameObject branch; "itemSO" returns the Item asset itself.
                    root = item != null ? item.spawnPrefab : null;
                    break;
                }
                case "itemSO":
                    root = FindItem(arg);
                    break;
                case "player":
                    // Uses the first player script's GameObject; this is null before StartOfRound
                    // exists.
                    root = StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null
                        && StartOfRound.Instance.allPlayerScripts.Length > 0
                        ? StartOfRound.Instance.allPlayerScripts[0].gameObject : null;
                    break;
                case "level":   // level:<LevelName>  -> that SelectableLevel's planetPrefab
                {
                    // Prefers StartOfRound's level list, then falls back to any loaded
                    // SelectableLevel with that name.
                    root = StartOfRound.Instance?.levels?
                        .FirstOrDefault(l => l && l.name == arg)?.planetPrefab
                        ?? Resources.FindObjectsOfTypeAll<SelectableLevel>().FirstOrDefault(l => l && l.name == arg)?.planetPrefab;
                    break;
                }
            }
            if (root == null) return null;

            // 2) optional component/path, 3) optional property on it
            object target = root;
            // Only GameObject roots walk srcPath and pick a component; asset, singleton and itemSO
            // roots are used as they are.
            if (root is GameObject srcGo)
            {
                Transform t = FindPath(srcGo.transform, r.srcPath);
                if (t == null) return null;
                // An empty srcComp makes GetComponent return the GameObject itself.
                target = GetComponent(t.gameObject, r.srcComp, r.srcCompIndex);
            }
            if (target == null) return null;
            if (string.IsNullOrEmpty(r.srcProp)) return target as UnityEngine.Object;   // e.g. prefab root
            // A property value that is not a UnityEngine.Object becomes null here and is reported
            // as not found.
            return PropAccess.Get(target, r.srcProp) as UnityEngine.Object;             // e.g. comp.sharedProfile
        }

        /// <summary>
        /// Checks the game's item list first, then any loaded Item asset through ByName.
        /// </summary>
        static Item FindItem(string n) =>
            StartOfRound.Instance?.allItemsList?.itemsList?.FirstOrDefault(i => i && i.name == n)
            ?? ByName(typeof(Item), n) as Item;

        static UnityEngine.Object ByName(Type t, string n)
        {
            if (!byType.TryGetValue(t, out Dictionary<string, UnityEngine.Object> d))
            {
                d = new Dictionary<string, UnityEngine.Object>();
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(t))
                {
                    // Duplicate names are skipped, so the first object returned by
                    // FindObjectsOfTypeAll keeps the name.
                    if (!o || d.ContainsKey(o.name)) continue;
                    // skip scene instances: "asset:" means assets, never instances
                    if (o is GameObject gso && gso.scene.IsValid()) continue;
                    // Components are skipped, so types deriving from Component never resolve
                    // through "asset:".
                    if (o is Component) continue;
                    d[o.name] = o;
                }
                byType[t] = d;
            }
            return d.TryGetValue(n, out UnityEngine.Object found) ? found : null;
        }

        static Dictionary<string, GameObject> prefabRoots;  // rebuilt on scene change (see Flush)
        static GameObject PrefabRoot(string n)
        {
            // network prefabs are the canonical source for game prefabs
            NetworkManager nm = NetworkManager.Singleton;
            // Registered network prefabs are checked on every call, before the cached name index.
            if (nm != null && nm.NetworkConfig?.Prefabs?.Prefabs != null)
                foreach (NetworkPrefab np in nm.NetworkConfig.Prefabs.Prefabs)
                    if (np?.Prefab != null && np.Prefab.name == n) return np.Prefab;

            // otherwise root prefab assets only, never scene instances
            if (prefabRoots == null)
            {
                // Keeps only parentless GameObjects outside any valid scene, that is, prefab
                // roots; the first one with a given name wins.
                prefabRoots = new Dictionary<string, GameObject>();
                foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
                    if (g && g.transform.parent == null && !g.scene.IsValid() && !prefabRoots.ContainsKey(g.name))
                        prefabRoots[g.name] = g;
            }
            return prefabRoots.TryGetValue(n, out GameObject v) ? v : null;
        }

        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        public static Type FindType(string full)
        {
            // Failed searches are stored as null, so a missing type is scanned for only once.
            if (types.TryGetValue(full, out Type t)) return t;
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Assemblies that throw are treated as not containing the type, and the first
                // assembly that does contain it wins; the name must be namespace-qualified.
                try { t = a.GetType(full, false); } catch { t = null; }
                if (t != null) break;
            }
            types[full] = t;
            return t;
        }
    }
}
