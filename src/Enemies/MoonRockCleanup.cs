/*
 * Tracks the mod's golems and stray spawned objects, and sweeps them away when scenes change, a
 * round ends or the game disconnects. Init must be called once to install the Harmony patches
 * below and the scene handlers. Every trigger funnels into CleanAll, which despawns networked
 * golems on the server, hides them locally on clients, destroys unspawned ones, and destroys all
 * loose objects.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace Apollo11Mod.Enemies;

internal static class MoonRockCleanup
{
    private static bool inited;

    internal static void Init()
    {
        // Guard so repeated calls don't patch again or add duplicate scene handlers, which would
        // run CleanAll twice per event.
        if (inited) return;
        inited = true;
        new Harmony("alravio.apollo11mod.moonrockcleanup").PatchAll(typeof(MoonRockCleanup));

        SceneManager.sceneUnloaded += delegate (Scene s)
        {
            // Any scene other than the ship scene and the menu/init scenes.
            if (s.name != "SampleSceneRelay" && s.name != "MainMenu" && s.name != "InitScene" && s.name != "InitSceneLaunchOptions")
                CleanAll("scene unloaded: " + s.name);
        };
        SceneManager.sceneLoaded += delegate (Scene s, LoadSceneMode m)
        {
            // On load, only these two scenes trigger a sweep.
            if (s.name == "MainMenu" || s.name == "CompanyBuilding") CleanAll("scene loaded: " + s.name);
        };
    }

    /// <summary>
    /// Destroyed entries become Unity-null and are pruned only at the end of CleanAll.
    /// </summary>
    internal static readonly HashSet<MoonRockAI> Rocks = new HashSet<MoonRockAI>();
    // Anything put into the world that isn't a golem (e.g. the impact audio spawn),
    // tracked so the cleanup sweeps it up.
    internal static readonly HashSet<GameObject> Loose = new HashSet<GameObject>();

    /// <summary>
    /// Clears the hide flags on the whole transform tree.
    /// </summary>
    internal static void Normalize(GameObject go)
    {
        if (go == null) return;
        // Passing true includes inactive children, so disabled parts of the tree get their flags
        // cleared too.
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.hideFlags = HideFlags.None;
        }
    }

    /// <summary>Track a loose object so the cleanup reclaims it. Also moves it into the current
    /// level scene if it spawned parentless at root.</summary>
    internal static void TrackLoose(GameObject go)
    {
        if (go == null) return;
        Normalize(go);
        // Added before the scene move, so the object stays tracked even if the move below throws.
        Loose.Add(go);
        try
        {
            SelectableLevel lvl = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
            // Only parentless roots are moved, putting the object in the level scene so it unloads
            // with the level.
            if (go.transform.parent == null && lvl != null && !string.IsNullOrEmpty(lvl.sceneName))
            {
                Scene level = SceneManager.GetSceneByName(lvl.sceneName);
                if (level.IsValid() && level.isLoaded && go.scene != level)
                    SceneManager.MoveGameObjectToScene(go, level);
            }
        }
        catch { }
    }

    internal static void CleanAll(string why)
    {
        int golems = 0, loose = 0;
        // Iterates a copy, so changes to the set during despawn can't break the loop.
        foreach (MoonRockAI r in new List<MoonRockAI>(Rocks))
        {
            if (r == null) continue; golems++;
            try
            {
                NetworkObject no = r.NetworkObject;
                NetworkManager nm = NetworkManager.Singleton;
                // Only the server may despawn, and passing true destroys the object; a client
                // hides its copy and waits for the server. Objects that aren't spawned are
                // destroyed directly.
                if (no != null && no.IsSpawned)
                {
                    if (nm != null && nm.IsServer) no.Despawn(true);
                    else r.HideLocal();
                }
                else Object.Destroy(r.gameObject);
            }
            catch { try { Object.Destroy(r.gameObject); } catch { } }
        }
        foreach (GameObject g in new List<GameObject>(Loose))
        {
            if (g == null) continue; loose++;
            Object.Destroy(g);
        }
        // Loose is emptied outright, but Rocks keeps live entries, such as golems only hidden on a
        // client.
        Loose.Clear();
        Rocks.RemoveWhere(delegate (MoonRockAI r) { return r == null; });
        // Logs only when something was found, e.g. one golem and two loose objects gives "1
        // golem(s), 2 loose".
        if (golems + loose > 0)
            Plugin.Log.LogInfo(string.Format("[MoonRock] cleanup ({0}): {1} golem(s), {2} loose rock object(s).", why, golems, loose));
    }

    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
    [HarmonyPostfix]
    private static void ShipHasLeft() { CleanAll("ship has left"); }

    [HarmonyPatch(typeof(RoundManager), "UnloadSceneObjectsEarly")]
    [HarmonyPostfix]
    private static void UnloadEarly() { CleanAll("UnloadSceneObjectsEarly"); }

    [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
    [HarmonyPostfix]
    private static void DespawnProps() { CleanAll("DespawnPropsAtEndOfRound"); }

    [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
    [HarmonyPostfix]
    private static void ResetShip() { CleanAll("ResetShip"); }

    /// <summary>
    /// Prefix, so the sweep runs before the game's disconnect code.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    [HarmonyPrefix]
    private static void Disconnect() { CleanAll("disconnect"); }

    [HarmonyPatch(typeof(StartOfRound), "OnLocalDisconnect")]
    [HarmonyPrefix]
    private static void LocalDisconnect() { CleanAll("local disconnect"); }
}
