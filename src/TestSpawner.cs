/*
 * Three Harmony postfixes run after RoundManager.RefreshEnemyVents and force test spawns of
 * configured enemy types on moons that match a configured list. They act only on the server, and
 * only once the dungeon has finished generating for all players. Each class keeps its own lastKey,
 * built from the level ID and map seed, so a repeat call for the same level and seed does nothing.
 * All three measure distance from the main entrance's inside entrance point and choose from the
 * inside AI nodes sorted by that distance. The Wall Crack spawner places Count copies; the Deanie
 * and Doppel spawners place one each, and only when none of that type already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Apollo11Mod
{
    // ---- test spawners (config-gated; force a creature on chosen moons for in-game review) ----

    /// <summary>Wall Crack test spawner: after RoundManager.RefreshEnemyVents, on the host and once per
    /// level/seed, spawns Count Wall Cracks on the inside AI nodes nearest the main entrance,
    /// if the current moon matches Moons.</summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshEnemyVents))]
    internal static class TestSpawner
    {
        /// <summary>
        /// Master switch; when it is false, or CrackType is unset, the postfix returns before
        /// lastKey is touched.
        /// </summary>
        internal static bool Enabled;
        internal static EnemyType CrackType;
        /// <summary>
        /// Number of Wall Cracks per level/seed. It also sizes the candidate pool as max(Count*3,
        /// 6), so the default 3 draws from the 9 nearest nodes.
        /// </summary>
        internal static int Count = 3;
        /// <summary>
        /// Moon filter passed to MoonFeatures.MoonMatches along with the current level.
        /// </summary>
        internal static string Moons = "Experimentation";
        /// <summary>
        /// Last level/seed pair handled. A new seed on the same level produces a different key and
        /// triggers again.
        /// </summary>
        private static string lastKey;

        [HarmonyPostfix]
        static void Postfix(RoundManager __instance)
        {
            // Any exception is caught and logged rather than propagated out of the patched method.
            try
            {
                // The inside AI nodes used below are only read once every player's dungeon has
                // been generated.
                if (!Enabled || CrackType == null || !__instance.IsServer || !__instance.dungeonFinishedGeneratingForAllPlayers) return;
                SelectableLevel level = __instance.currentLevel;
                // Levels that do not spawn enemies and scrap are skipped without consuming the
                // key.
                if (level == null || !level.spawnEnemiesAndScrap) return;
                // Level ID 0 with seed 12345 gives "0:12345"; a later call with the same key
                // returns at the next check.
                string key = level.levelID + ":" + StartOfRound.Instance.randomMapSeed;
                if (key == lastKey) return;
                // The key is recorded before the moon check, so a non-matching moon logs its skip
                // only once per level/seed.
                lastKey = key;
                if (!MoonFeatures.MoonMatches(level, Moons))
                {
                    Plugin.Log.LogInfo("[TestSpawn] skipping, level '" + level.PlanetName + "' not in ForceSpawnMoons='" + Moons + "'.");
                    return;
                }

                // main entrance = entranceId 0 that is not a building entrance; fall back to the first inside node
                EntranceTeleport mainEntrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .FirstOrDefault(e => e.entranceId == 0 && !e.isEntranceToBuilding);
                // Falls back to the first inside node, or to the world origin when there are none;
                // an empty node list is caught after the candidates are built.
                Vector3 origin = mainEntrance != null ? mainEntrance.entrancePoint.position
                    : (__instance.insideAINodes.Length > 0 ? __instance.insideAINodes[0].transform.position : Vector3.zero);
                Plugin.Log.LogInfo("[TestSpawn] level '" + level.PlanetName + "', main entrance (inside) at " + origin
                    + " (found=" + (mainEntrance != null) + "), insideAINodes=" + __instance.insideAINodes.Length
                    + ", spawning " + Count + " Wall Crack(s).");

                // the inside nodes nearest the entrance, spawns spread a few nodes apart
                List<GameObject> candidates = __instance.insideAINodes.Where(n => n != null)
                    .OrderBy(n => Vector3.Distance(n.transform.position, origin))
                    .Take(Math.Max(Count * 3, 6)).ToList();
                // Empty only when the node array is empty or every entry in it is null.
                if (candidates.Count == 0) { Plugin.Log.LogError("[TestSpawn] no insideAINodes, cannot spawn."); return; }
                // Seeded from the map seed plus a fixed offset, so node choices and rotations
                // repeat for the same seed.
                System.Random rng = new System.Random(StartOfRound.Instance.randomMapSeed + 4711);
                for (int i = 0; i < Count; i++)
                {
                    // Spawn i takes candidate 3i or 3i+1, since Next(0,2) yields 0 or 1, which
                    // keeps spawns about three nodes apart. With Count 3 and 9 candidates the
                    // indices fall in {0,1}, {3,4} and {6,7}. When candidates run short, the index
                    // clamps to the last one, so several spawns can share a node.
                    GameObject node = candidates[Math.Min(candidates.Count - 1, i * 3 + rng.Next(0, 2))];
                    // Samples a NavMesh position within a 1.5 radius of the chosen node.
                    Vector3 pos = __instance.GetRandomNavMeshPositionInRadius(node.transform.position, 1.5f);
                    // Each spawn has its own try, so one failure is logged and the loop continues
                    // with the rest.
                    try
                    {
                        // Yaw is drawn from the seeded generator, in the range 0 to 360.
                        __instance.SpawnEnemyGameObject(pos, (float)rng.NextDouble() * 360f, -1, CrackType);
                        Plugin.Log.LogInfo("[TestSpawn] #" + (i + 1) + " spawned at " + pos + " (node '" + node.name + "', "
                            + Vector3.Distance(pos, origin).ToString("F1") + " m from main entrance).");
                    }
                    catch (Exception e) { Plugin.Log.LogError("[TestSpawn] #" + (i + 1) + " spawn at " + pos + " failed: " + e); }
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[TestSpawn] failed: " + e); }
        }
    }

    /// <summary>Single-spawn tester for the Deanie, config-gated by DeanieRegistration.TestMoons: one Deanie
    /// on an inside node near the main entrance, unless one already exists.</summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshEnemyVents))]
    internal static class TestSpawnerDeanie
    {
        /// <summary>
        /// Kept separate from the other testers' keys, so each tester fires once per level/seed
        /// independently.
        /// </summary>
        private static string lastKey;

        [HarmonyPostfix]
        static void Postfix(RoundManager __instance)
        {
            try
            {
                EnemyType deanie = DeanieRegistration.DeanieType;
                string moons = DeanieRegistration.TestMoons;
                // An empty TestMoons disables this tester, and so does an unregistered Deanie
                // type.
                if (deanie == null || string.IsNullOrEmpty(moons) || !__instance.IsServer || !__instance.dungeonFinishedGeneratingForAllPlayers) return;
                SelectableLevel level = __instance.currentLevel;
                if (level == null || !level.spawnEnemiesAndScrap) return;
                string key = level.levelID + ":" + StartOfRound.Instance.randomMapSeed;
                if (key == lastKey) return;
                lastKey = key;
                if (!MoonFeatures.MoonMatches(level, moons))
                { Plugin.Log.LogInfo("[DeanieTest] skipping, '" + level.PlanetName + "' not in TestMoons='" + moons + "'."); return; }
                // Any live EnemyAI with the Deanie type stops the spawn. The key is already
                // consumed at this point, so this level/seed is not retried.
                foreach (EnemyAI existing in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                    if (existing.enemyType == deanie) { Plugin.Log.LogInfo("[DeanieTest] a Deanie already exists, not spawning another."); return; }

                // spawn it inside, on the second-nearest node to the main entrance
                EntranceTeleport mainEntrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .FirstOrDefault(e => e.entranceId == 0 && !e.isEntranceToBuilding);
                Vector3 origin = mainEntrance != null ? mainEntrance.entrancePoint.position
                    : (__instance.insideAINodes.Length > 0 ? __instance.insideAINodes[0].transform.position : Vector3.zero);
                // Skip(1) picks the second-nearest non-null node. With only one node,
                // FirstOrDefault yields null and the spawn is abandoned.
                GameObject node = __instance.insideAINodes.Where(n => n != null)
                    .OrderBy(n => Vector3.Distance(n.transform.position, origin)).Skip(1).FirstOrDefault();
                if (node == null) { Plugin.Log.LogError("[DeanieTest] no insideAINodes, cannot spawn."); return; }
                Vector3 pos = __instance.GetRandomNavMeshPositionInRadius(node.transform.position, 1.5f);
                // Rotation uses Unity's global random, so unlike the Wall Crack spawner it does
                // not follow the map seed.
                __instance.SpawnEnemyGameObject(pos, UnityEngine.Random.Range(0f, 360f), -1, deanie);
                Plugin.Log.LogInfo("[DeanieTest] spawned 1 Deanie at " + pos + " (node '" + node.name + "', "
                    + Vector3.Distance(pos, origin).ToString("F1") + " m from the main entrance) on '" + level.PlanetName + "'.");
            }
            catch (Exception e) { Plugin.Log.LogError("[DeanieTest] failed: " + e); }
        }
    }

    /// <summary>Single-spawn tester for the Doppel, config-gated by DoppelRegistration.TestMoons: one near the
    /// main entrance, unless one already exists.</summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshEnemyVents))]
    internal static class TestSpawnerDoppel
    {
        private static string lastKey;

        [HarmonyPostfix]
        static void Postfix(RoundManager __instance)
        {
            try
            {
                EnemyType doppel = DoppelRegistration.DoppelType;
                string moons = DoppelRegistration.TestMoons;
                // Same gates as the Deanie tester, driven by DoppelRegistration's type and
                // TestMoons.
                if (doppel == null || string.IsNullOrEmpty(moons) || !__instance.IsServer || !__instance.dungeonFinishedGeneratingForAllPlayers) return;
                SelectableLevel level = __instance.currentLevel;
                if (level == null || !level.spawnEnemiesAndScrap) return;
                string key = level.levelID + ":" + StartOfRound.Instance.randomMapSeed;
                if (key == lastKey) return;
                lastKey = key;
                if (!MoonFeatures.MoonMatches(level, moons)) { Plugin.Log.LogInfo("[DoppelTest] skipping, '" + level.PlanetName + "' not in TestMoons='" + moons + "'."); return; }
                foreach (EnemyAI existing in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                    if (existing.enemyType == doppel) { Plugin.Log.LogInfo("[DoppelTest] a Doppel already exists."); return; }

                EntranceTeleport mainEntrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .FirstOrDefault(e => e.entranceId == 0 && !e.isEntranceToBuilding);
                Vector3 origin = mainEntrance != null ? mainEntrance.entrancePoint.position
                    : (__instance.insideAINodes.Length > 0 ? __instance.insideAINodes[0].transform.position : Vector3.zero);
                // Skip(2) takes the third-nearest node, one further out than the Deanie's. Fewer
                // than three non-null nodes leaves node null.
                GameObject node = __instance.insideAINodes.Where(n => n != null)
                    .OrderBy(n => Vector3.Distance(n.transform.position, origin)).Skip(2).FirstOrDefault();
                if (node == null) { Plugin.Log.LogError("[DoppelTest] no insideAINodes."); return; }
                Vector3 pos = __instance.GetRandomNavMeshPositionInRadius(node.transform.position, 1.5f);
                __instance.SpawnEnemyGameObject(pos, UnityEngine.Random.Range(0f, 360f), -1, doppel);
                Plugin.Log.LogInfo("[DoppelTest] spawned 1 Doppel at " + pos + " (" + Vector3.Distance(pos, origin).ToString("F1")
                    + " m from main entrance) on '" + level.PlanetName + "'.");
            }
            catch (Exception e) { Plugin.Log.LogError("[DoppelTest] failed: " + e); }
        }
    }
}
