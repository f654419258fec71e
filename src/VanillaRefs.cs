using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Apollo11Mod
{
    /// <summary>One serialized property assignment: target (path/component) gets a value pulled
    /// from the live game.</summary>
    [Serializable]
    public class VRef
    {
        /// <summary>
        /// A "Name#n" segment checks both the child index and the name, so a reordered hierarchy
        /// misses instead of binding the wrong child.
        /// </summary>
        public string target = "";      // relative path on the ROOT ("" = the root itself, "Name#n" = child n, if it has that name)
        public int compIndex;           // which component of that type (for types present N times)
        public string comp = "";        // target component type name, e.g. "EnemyAI" ("" = assign the GameObject itself)
        public string prop = "";        // property/field on that component to assign
        public string src = "";         // asset|mixer|go|single|item|itemSO|player|level, with ":" and its argument
        public string srcPath = "";     // path inside a resolved source GameObject
        public string srcComp = "";     // optional component on the resolved source object (use .prop on it)
        public int srcCompIndex;        // which component of srcComp's type, if the type is present N times
        public string srcProp = "";     // property read ON the src object/component ("" = the object itself)
        public string label = "";       // asset name, for the report
    }

    /// <summary>Re-attaches this prop's vanilla references from the live game: on Awake (after applying its
    /// asset manifests) and on every OnEnable until resolved. A missing source is logged once, never fatal.</summary>
    [DefaultExecutionOrder(-30000)]
    public class VanillaRefs : MonoBehaviour
    {
        /// <summary>
        /// The refs are resolved in array order. One failing entry does not stop the rest.
        /// </summary>
        public VRef[] refs = new VRef[0];
        // manifests applied before refs resolve
        public VanillaAssetRefs[] assetManifests = new VanillaAssetRefs[0];
        [NonSerialized] public bool resolved;

        void Awake()
        {
            if (assetManifests != null)
            {
                // Manifests run first, so assets this prop uses are bound before its own refs
                // resolve.
                foreach (VanillaAssetRefs m in assetManifests) if (m != null) m.Apply();
            }
            Resolve();
            // This runs after Resolve, even when the resolve was only partial.
            Apollo11Mod.Moon.LunarCollisionFix.OnPrefabAwake(this);
        }

        // resolve again whenever the prop is re-enabled, until everything is bound
        void OnEnable()
        {
            // Once resolved is true, OnEnable does no more work.
            if (!resolved) Resolve();
        }

        /// <summary>Late-bind every reference from the live game, then — if complete — run the
        /// component fix-ups that depended on it (animator rebind).</summary>
        public void Resolve()
        {
            // A null refs array leaves resolved false, so every OnEnable returns here again.
            if (resolved || refs == null) return;
            int ok = 0, fail = 0;
            foreach (VRef r in refs)
            {
                try
                {
                    Transform target = VanillaResolver.FindPath(transform, r.target);
                    if (target == null) { fail++; VanillaResolver.Miss(name, r, "target path missing"); continue; }
                    object comp = VanillaResolver.GetComponent(target.gameObject, r.comp, r.compIndex);
                    if (comp == null) { fail++; VanillaResolver.Miss(name, r, "target component missing"); continue; }

                    UnityEngine.Object source = VanillaResolver.Lookup(r);
                    if (source == null) { fail++; VanillaResolver.Miss(name, r, "source not found"); continue; }

                    if (PropAccess.Set(comp, r.prop, source)) ok++;
                    else { fail++; VanillaResolver.Miss(name, r, "set failed"); }
                }
                catch (Exception e) { fail++; VanillaResolver.Miss(name, r, e.GetType().Name + ": " + e.Message); }
            }
            // Stay unresolved while misses remain and the game is not ready yet (StartOfRound alive),
            // so OnEnable retries; once ready, a miss is final (Report dedups the log).
            resolved = fail == 0 || VanillaResolver.GameReady;
            VanillaResolver.Report(name, ok, fail, refs.Length);
            if (fail == 0) PostResolve();  // component fix-ups, only on a full resolve
        }

        /// <summary>Runs after a full resolve.</summary>
        void PostResolve()
        {
            // rebind every active animator with a controller that is not initialized yet
            foreach (Animator a in GetComponentsInChildren<Animator>(true))
            {
                // Inactive or disabled animators are skipped, and an animator with no controller
                // is never rebound.
                if (a && a.runtimeAnimatorController && !a.isInitialized && a.isActiveAndEnabled) a.Rebind();
            }
        }
    }

    /// <summary>A ScriptableObject listing vanilla refs for assets that have no MonoBehaviour entry point;
    /// each entry's target object gets its property set from the live game.</summary>
    public class VanillaAssetRefs : ScriptableObject
    {
        [Serializable]
        public class Entry { public UnityEngine.Object target; public VRef r = new VRef(); }
        public Entry[] entries = new Entry[0];

        public int Apply()
        {
            int ok = 0, fail = 0;
            foreach (Entry e in entries)
            {
                // A null or missing target is counted as neither ok nor fail.
                if (e == null || e.target == null) continue;
                try
                {
                    UnityEngine.Object src = VanillaResolver.Lookup(e.r);
                    if (src != null && PropAccess.Set(e.target, e.r.prop, src)) ok++;
                    else { fail++; VanillaResolver.Miss(e.target.name, e.r, src == null ? "source not found" : "set failed"); }
                }
                catch (Exception ex) { fail++; VanillaResolver.Miss(e.target.name, e.r, ex.Message); }
            }
            VanillaResolver.Report("asset manifest " + name, ok, fail, entries.Length);
            // Callers add up these fail counts; the ok count only reaches the running totals.
            return fail;
        }
    }
}
