/*
 * Hooks LethalLevelLoader's registration entry points with a Harmony prefix. Before registration
 * runs, the prefix re-resolves VanillaRefs on each level's planet prefab and gives the prefab's
 * Animator a controller when it has none, or only an override with no base. ApplyPatches finds the
 * target methods by reflection, then installs a one-time recovery hook on LLL's setup-complete
 * event. That recovery checks PatchedContent for an Apollo level; if none is there, it finds the
 * Apollo ExtendedMod and levels among loaded objects, runs FixPlanet on each and invokes
 * RegisterExtendedContent again. The fallback controller that is found is kept in a static field
 * so later planets reuse it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using LethalLevelLoader;

namespace Apollo11Mod
{
    /// <summary>
    /// Makes <c>VanillaRefs.Resolve</c> run before LethalLevelLoader snapshots the planet asset.
    ///
    /// Prefixes <c>ExtendedMod.RegisterExtendedContent</c> and <c>LethalBundleManager.RegisterExtendedMod</c>
    /// so the planet prefab is resolved first.
    /// </summary>
    internal static class LllPreRegisterFix
    {
        /// <summary>
        /// Guards HookRecovery so the setup-complete handler is subscribed at most once, even if
        /// ApplyPatches is called again.
        /// </summary>
        private static bool hookedRecovery;
        /// <summary>
        /// First controller FindUsableController settles on; once set, later calls return it
        /// without scanning loaded objects again.
        /// </summary>
        private static UnityEngine.RuntimeAnimatorController cachedStub;

        internal static void ApplyPatches(Harmony harmony)
        {
            int patched = 0;
            // Instance members, public and non-public; the LethalBundleManager search below adds
            // Static to these.
            BindingFlags reflFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

            foreach (MethodInfo m in typeof(ExtendedMod).GetMethods(reflFlags))
            {
                // Every non-generic RegisterExtendedContent overload with exactly one parameter is
                // patched, whatever that parameter's type; PrefixObject takes it as object and
                // sorts out the type at run time.
                if (m.Name != "RegisterExtendedContent" || m.IsGenericMethodDefinition) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != 1) continue;
                harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(LllPreRegisterFix), nameof(PrefixObject)));
                Plugin.Log?.LogInfo($"[Apollo11] LllPreRegisterFix patched ExtendedMod.{m.Name}({ps[0].ParameterType.Name})");
                patched++;
            }

            // The type is resolved by name, so when it is absent this block is skipped instead of
            // failing to bind.
            Type lbm = AccessTools.TypeByName("LethalLevelLoader.LethalBundleManager");
            if (lbm != null)
            {
                foreach (MethodInfo m in lbm.GetMethods(reflFlags | BindingFlags.Static))
                {
                    if (m.Name != "RegisterExtendedMod") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    // Only overloads whose first parameter can hold an ExtendedMod are patched,
                    // because PrefixObject acts only when its first argument is a level or a mod.
                    if (ps.Length < 1 || !typeof(ExtendedMod).IsAssignableFrom(ps[0].ParameterType)) continue;
                    harmony.Patch(m,
                        prefix: new HarmonyMethod(typeof(LllPreRegisterFix), nameof(PrefixObject)));
                    Plugin.Log?.LogInfo("[Apollo11] LllPreRegisterFix patched LethalBundleManager.RegisterExtendedMod");
                    patched++;
                }
            }

            // An error is logged when nothing was patched, but the recovery hook is still
            // installed so the Apollo level can be re-registered after setup.
            if (patched == 0)
                Plugin.Log?.LogError("[Apollo11] LllPreRegisterFix: no LLL register methods found to patch.");

            HookRecovery();
        }

        /// <summary>
        /// Last-resort recovery if the prefix missed: after LLL setup, verify Apollo appears in
        /// PatchedContent; if not, re-run RegisterExtendedContent with a resolved planet.
        /// </summary>
        private static void HookRecovery()
        {
            if (hookedRecovery) return;
            hookedRecovery = true;
            try
            {
                // Subscribing first and then checking IsSetupComplete covers both orders: if setup
                // has already finished at this point, recovery runs at once instead of waiting for
                // the event.
                LethalLevelLoader.Plugin.onSetupComplete += TryRecoverApollo;
                if (LethalLevelLoader.Plugin.IsSetupComplete)
                    TryRecoverApollo();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[Apollo11] LllPreRegisterFix recovery hook failed: {e.Message}");
            }
        }

        private static void TryRecoverApollo()
        {
            try
            {
                // Any registered level whose PlanetName contains "Apollo" counts as present and
                // ends recovery with no changes.
                foreach (ExtendedLevel l in PatchedContent.ExtendedLevels)
                {
                    if (l?.SelectableLevel != null && MoonFeatures.IsApollo(l.SelectableLevel))
                        return; // already present
                }

                Plugin.Log?.LogWarning("[Apollo11] 11 Apollo not in LLL ExtendedLevels after setup — attempting recovery re-register.");

                // Find our ExtendedMod + ExtendedLevel(s) from memory.
                ExtendedMod mod = null;
                // FindObjectsOfTypeAll also returns inactive loaded objects; the first mod whose
                // ModName contains "Apollo", ignoring case, is used.
                foreach (ExtendedMod m in Resources.FindObjectsOfTypeAll<ExtendedMod>())
                {
                    if (m == null) continue;
                    if (m.ModName != null && m.ModName.IndexOf("Apollo", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        mod = m;
                        break;
                    }
                }

                if (mod == null)
                {
                    Plugin.Log?.LogError("[Apollo11] Recovery: Apollo ExtendedMod not found in memory.");
                    return;
                }

                List<ExtendedLevel> apolloLevels = new List<ExtendedLevel>();
                if (mod.ExtendedLevels != null)
                {
                    foreach (ExtendedLevel el in mod.ExtendedLevels)
                    {
                        if (el?.SelectableLevel != null && MoonFeatures.IsApollo(el.SelectableLevel))
                            apolloLevels.Add(el);
                    }
                }

                // If the mod's own list holds no Apollo level, every loaded ExtendedLevel is
                // searched, so a level not attached to the mod is still registered under it.
                if (apolloLevels.Count == 0)
                {
                    foreach (ExtendedLevel el in Resources.FindObjectsOfTypeAll<ExtendedLevel>())
                    {
                        if (el?.SelectableLevel != null && MoonFeatures.IsApollo(el.SelectableLevel))
                            apolloLevels.Add(el);
                    }
                }

                if (apolloLevels.Count == 0)
                {
                    Plugin.Log?.LogError("[Apollo11] Recovery: no Apollo ExtendedLevel in memory.");
                    return;
                }

                // Looked up by the exact parameter type ExtendedLevel, so only that overload is
                // invoked here, even if other single-parameter overloads exist.
                MethodInfo reg = typeof(ExtendedMod).GetMethod(
                    "RegisterExtendedContent",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    new Type[] { typeof(ExtendedLevel) },
                    null);
                if (reg == null)
                {
                    Plugin.Log?.LogError("[Apollo11] Recovery: RegisterExtendedContent(ExtendedLevel) not found.");
                    return;
                }

                foreach (ExtendedLevel el in apolloLevels)
                {
                    // FixPlanet runs before each invoke so the re-registration sees a resolved
                    // prefab and a usable controller, just as the prefix would have ensured.
                    FixPlanet(el.SelectableLevel);
                    try
                    {
                        reg.Invoke(mod, new object[] { el });
                        Plugin.Log?.LogInfo($"[Apollo11] Recovery: re-registered {el.name}");
                    }
                    catch (Exception e)
                    {
                        // Invoke wraps exceptions thrown by the target, so the inner exception is
                        // logged when there is one; a failing level does not stop the remaining
                        // ones.
                        Plugin.Log?.LogError($"[Apollo11] Recovery re-register failed: {e.InnerException ?? e}");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[Apollo11] TryRecoverApollo: {e}");
            }
        }

        /// <summary>
        /// __0 is Harmony's name for the first argument of whichever patched method is running. The
        /// prefix returns void, so the registration itself always runs, and any exception here is
        /// logged rather than passed on.
        /// </summary>
        private static void PrefixObject(object __0)
        {
            try
            {
                if (__0 is ExtendedLevel el)
                {
                    FixPlanet(el.SelectableLevel);
                    return;
                }
                // For a whole mod, each non-null level gets FixPlanet; a null level list means
                // there is nothing to do.
                if (__0 is ExtendedMod em)
                {
                    List<ExtendedLevel> levels = em.ExtendedLevels;
                    if (levels == null) return;
                    for (int i = 0; i < levels.Count; i++)
                    {
                        ExtendedLevel level = levels[i];
                        if (level == null) continue;
                        FixPlanet(level.SelectableLevel);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[Apollo11] LllPreRegisterFix: {e}");
            }
        }

        /// <summary>
        /// Resolve the planet prefab and make sure its Animator has a usable controller
        /// before LLL registers the level.
        /// </summary>
        internal static void FixPlanet(SelectableLevel sl)
        {
            GameObject planet = sl?.planetPrefab;
            if (planet == null)
                return;

            // resolved is cleared just before every Resolve call, including repeated calls for the
            // same prefab from both the prefix and recovery.
            VanillaRefs vr = planet.GetComponent<VanillaRefs>();
            if (vr != null)
            {
                vr.resolved = false;
                vr.Resolve();
            }

            // LLL registration fails when the planet Animator has a null controller.
            Animator animator = planet.GetComponent<Animator>() ?? planet.GetComponentInChildren<Animator>(true);
            // An Animator on the prefab root is preferred, then the first one among its children,
            // inactive ones included; a planet with no Animator is left unchanged.
            if (animator == null)
                return;
            // A plain controller, or an override that has a base controller, is kept. Only a null
            // controller or an override whose base is null falls through to be replaced; for
            // example, an override with no base gets the stub.
            if (animator.runtimeAnimatorController != null)
            {
                AnimatorOverrideController o = animator.runtimeAnimatorController
                    as AnimatorOverrideController;
                if (o == null || o.runtimeAnimatorController != null)
                    return;
            }

            RuntimeAnimatorController stub = FindUsableController();
            if (stub == null)
            {
                Plugin.Log?.LogError("[Apollo11] Planet animator: no RuntimeAnimatorController available for LLL registration (GasGiant/Deanie/Airlock none loaded).");
                return;
            }

            animator.runtimeAnimatorController = stub;
            Plugin.Log?.LogInfo($"[Apollo11] Planet animator: assigned '{stub.name}' before LLL registration.");
        }

        private static RuntimeAnimatorController FindUsableController()
        {
            // Pick skips controllers that Unity's bool conversion treats as false, such as
            // destroyed ones, before testing the name predicate.
            RuntimeAnimatorController Pick(IEnumerable<RuntimeAnimatorController> all, Func<RuntimeAnimatorController, bool> pred)
            {
                return all.FirstOrDefault(c => c && pred(c));
            }

            if (cachedStub != null)
                return cachedStub;

            // Uses the same rule as FixPlanet: overrides without a base are excluded, so the stub
            // picked here can never itself be one that FixPlanet would replace.
            RuntimeAnimatorController[] all = Resources.FindObjectsOfTypeAll<RuntimeAnimatorController>()
                .Where(c => c != null && !(c is AnimatorOverrideController o && o.runtimeAnimatorController == null))
                .ToArray();

            // Priority order: the exact name "GasGiant", then names starting "Apollo11Planet",
            // then "Deanie", "LB_" or "Apollo11", then any remaining controller. Because of the
            // last fallback, chosen is null here only when no usable controller is loaded at all.
            RuntimeAnimatorController chosen =
                Pick(all, c => c.name == "GasGiant") ??
                Pick(all, c => c.name != null && c.name.StartsWith("Apollo11Planet", StringComparison.Ordinal)) ??
                Pick(all, c => c.name != null && (
                    c.name.StartsWith("Deanie", StringComparison.Ordinal) ||
                    c.name.StartsWith("LB_", StringComparison.Ordinal) ||
                    c.name.StartsWith("Apollo11", StringComparison.Ordinal))) ??
                all.FirstOrDefault();

            // Only then is the mod's own bundle searched, starting with assets whose path ends in
            // .controller or contains "deanie" or "anim"; the last two checks are case-sensitive.
            if (chosen == null && Plugin.Bundle != null)
            {
                foreach (string n in Plugin.Bundle.GetAllAssetNames())
                {
                    if (n == null) continue;
                    if (!n.EndsWith(".controller", StringComparison.OrdinalIgnoreCase) &&
                        !n.Contains("deanie") && !n.Contains("anim"))
                        continue;
                    RuntimeAnimatorController ac = Plugin.Bundle.LoadAsset<RuntimeAnimatorController>(n);
                    if (ac != null)
                    {
                        chosen = ac;
                        break;
                    }
                }

                if (chosen == null)
                {
                    // As a last resort, the first controller of any name found in the bundle.
                    foreach (var ac in Plugin.Bundle.LoadAllAssets<RuntimeAnimatorController>())
                    {
                        if (ac != null)
                        {
                            chosen = ac;
                            break;
                        }
                    }
                }
            }

            // A failed search is not cached, so a later call scans again and can find controllers
            // loaded since then.
            if (chosen != null)
                cachedStub = chosen;
            return chosen;
        }
    }
}
