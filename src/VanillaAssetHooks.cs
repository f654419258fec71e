using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Apollo11Mod
{
    // ---- asset manifests: vanilla references resolved from the live game ----

    /// <summary>StartOfRound.Start Postfix: applies every VanillaAssetRefs manifest in the mod's bundle
    /// and logs the running resolve totals.</summary>
    [HarmonyPatch]
    internal static class VanillaAssetHooks
    {
        private static bool applied;

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        static void StartOfRoundStart()
        {
            // Without the bundle there are no manifests to apply.
            if (Plugin.Bundle == null) return;
            VanillaAssetRefs[] manifests = Plugin.Bundle.LoadAllAssets<VanillaAssetRefs>();
            int fails = 0;
            // Apply returns the count of failed entries; the running totals also include every
            // VanillaRefs prop resolved so far.
            foreach (VanillaAssetRefs m in manifests) fails += m.Apply();
            Plugin.Log.LogInfo("[Apollo11] VanillaAssetRefs applied from " + manifests.Length + " manifest(s)"
                + (applied ? " (re-applied)" : "") + ", "
                + fails + " missing; running totals ok=" + VanillaResolver.TotalOk + " missing=" + VanillaResolver.TotalFail);
            // Start runs again on later lobbies, so the log marks those runs as re-applied.
            applied = true;
        }
    }
}
