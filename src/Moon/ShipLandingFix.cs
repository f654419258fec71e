using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using static Apollo11Mod.MoonFeatures;

namespace Apollo11Mod.Moon;

/// <summary>Lowers the ship 0.9 m when the Apollo scene loads (client side), together with a
/// PlayerShipNavmesh that lies outside the hull, and puts the ship back at its original local
/// position when the scene unloads, the ship leaves or the session disconnects.</summary>
internal static class ShipLandingFix
{
    internal const float LowerBy = 0.9f;

    private static Transform ship;      // shipAnimatorObject of the scene whose hull we moved
    private static Vector3 original;    // its localPosition before the move
    private static int sceneHandle = -1;

    internal static void Init()
    {
        SceneManager.sceneLoaded += Loaded;
        // Only the unload of the scene that moved the ship restores it.
        SceneManager.sceneUnloaded += s => { if (s.handle == sceneHandle) Restore(); };
        new Harmony("alravio.apollo11mod.shipheight").PatchAll(typeof(ShipLandingFix));
    }

    private static void Loaded(Scene scene, LoadSceneMode mode)
    {
        var round = StartOfRound.Instance;
        if (round == null || !IsApollo(round.currentLevel) || scene.name != round.currentLevel.sceneName) return;
        if (round.shipAnimatorObject == null) return;
        // Prevents a second load from lowering the ship again and overwriting the saved original
        // position.
        if (ship != null) return;                                // this client's hull is already lowered

        ship = round.shipAnimatorObject.transform;
        // The local position is saved so Restore is exact even though the move is applied in world
        // space.
        original = ship.localPosition;
        ship.position = ship.position - Vector3.up * LowerBy;
        sceneHandle = scene.handle;
        // A PlayerShipNavmesh outside the hull is moved down along with it.
        foreach (var root in scene.GetRootGameObjects())
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == "PlayerShipNavmesh" && !t.IsChildOf(ship))
                    t.position = t.position - Vector3.up * LowerBy;

        Plugin.Log.LogInfo($"[Landing] Apollo ship lowered {LowerBy:F2} m (container {ship.name}).");
    }

    private static void Restore()
    {
        // Also clears state when the ship object is gone, so the next Apollo load can lower it
        // again.
        if (ship != null) ship.localPosition = original;
        ship = null;
        sceneHandle = -1;
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft)), HarmonyPostfix]
    private static void ShipLeft() => Restore();

    /// <summary>
    /// Prefix restores the ship before disconnect tears down the scene objects.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect)), HarmonyPrefix]
    private static void Disconnect() => Restore();
}
