/*
 * Loads the Zombie enemy's assets from an asset bundle, reads its settings from the config into
 * the static fields here and in ZombieSettings, and registers it with LethalLib. Per-moon spawn
 * weights are set instead by the Inject prefix each time a level loads, using the weights read at
 * registration. A second patch spawns Zombies near the main entrance on the server, but only when
 * a test moon list was configured. ZombieType stays null unless registration completes, and both
 * patches return early while it is null.
 */
using System;
using System.Linq;
using Apollo11Mod.Enemies;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Apollo11Mod
{
    /// <summary>
    /// The Zombie: a dead crewmate in a masked spacesuit, arms extended, who walks towards you
    /// slowly and never stops until it touches you. Killed crewmates rise as Zombies in their suit.
    /// Put ZombieEnemy, ZombieTN and ZombieTK in your AssetBundle.
    /// </summary>
    internal static class ZombieRegistration
    {
        /// <summary>
        /// Assigned only at the end of a completed Register.
        /// </summary>
        internal static EnemyType ZombieType;
        /// <summary>
        /// These defaults are replaced by config values when Register runs with the Zombie enabled.
        /// </summary>
        internal static int Rarity = 20, VanillaRarity = 0, TestRarity = 1000, TestCount = 1;
        /// <summary>
        /// lastKey holds the level-and-seed key of the last test spawn, so each round gets its test
        /// Zombies once.
        /// </summary>
        internal static string VanillaMoons = "", TestMoons = ""; private static string lastKey; // TEST ONLY
        internal static string OtherMoons = "All"; internal static int OtherRarity = 8;

        internal static void Register(AssetBundle bundle, ConfigFile cfg)
        {
            var et = bundle.LoadAsset<EnemyType>("ZombieEnemy");
            var tn = bundle.LoadAsset<TerminalNode>("ZombieTN");
            var tk = bundle.LoadAsset<TerminalKeyword>("ZombieTK");
            if (et == null) { Plugin.Log.LogWarning("ZombieEnemy not in bundle (build with Apollo11BuildZombie) - Zombie disabled."); return; }
            NetworkPrefabs.RegisterNetworkPrefab(et.enemyPrefab);   // victims spawn at runtime, so this is NOT optional — without it the host logs a prefab-hash error on every spawn

            // The prefab was registered before this check, so a disabled Zombie still has a known
            // network prefab; returning here leaves ZombieType null.
            if (!cfg.Bind("Zombie", "Enabled", true, "Add the Zombie (dead crewmate, arms out, slow, turns its victims).").Value) return;
            Rarity = cfg.Bind("Zombie", "Rarity", 20, "Spawn weight inside the Lunar Base on 11 Apollo.").Value;
            OtherRarity = cfg.Bind("Zombie", "OtherMoonsRarity", 8, "Indoor spawn weight on every other moon in OtherMoons (vanilla and modded). 0 = 11 Apollo only.").Value;
            OtherMoons = cfg.Bind("Zombie", "OtherMoons", "All", "Moons for OtherMoonsRarity: All, or comma-separated planet-name fragments (e.g. Vow,Titan). Prefix ! to exclude (e.g. All,!Embrion).").Value;
            VanillaRarity = cfg.Bind("Zombie", "VanillaRarity", 0, "LEGACY (pre-1.0.5, use OtherMoonsRarity): extra weight on VanillaMoons when OtherMoonsRarity doesn't apply.").Value;
            VanillaMoons = cfg.Bind("Zombie", "VanillaMoons", "Experimentation,Assurance,Vow,Offense,March,Adamance,Rend,Dine,Titan,Artifice,Embrion", "LEGACY (pre-1.0.5): moons used by VanillaRarity.").Value;
            et.MaxCount = cfg.Bind("Zombie", "MaxCount", 3, "Max naturally spawned Zombies at once (risen victims don't use this cap).").Value;
            ZombieSettings.MaxTotal = cfg.Bind("Zombie", "MaxTotal", 8, "Victims stop rising once this many Zombies are alive.").Value;
            ZombieSettings.SpawnFromKills = cfg.Bind("Zombie", "SpawnFromKills", true, "A player killed by a Zombie rises as a new Zombie in their suit.").Value;
            ZombieSettings.Speed = cfg.Bind("Zombie", "Speed", 2.2f, "Walk speed (player walk is ~4.6).").Value;
            // Health is clamped to at least 1, so a configured 0 or negative value gives one hit
            // point.
            ZombieSettings.MaxHP = Math.Max(1, cfg.Bind("Zombie", "HP", 4, "Health (shovel hit = 1, like the Masked).").Value);
            ZombieSettings.KillDuration = cfg.Bind("Zombie", "KillDuration", 2.2f, "Seconds from grab to death.").Value;
            ZombieSettings.GroanIntervalMin = cfg.Bind("Zombie", "GroanIntervalMin", 4f, "Min seconds between groans.").Value;
            ZombieSettings.GroanIntervalMax = cfg.Bind("Zombie", "GroanIntervalMax", 9f, "Max seconds between groans.").Value;
            ZombieSettings.GroanVolume = cfg.Bind("Zombie", "GroanVolume", 1f, "Groan volume.").Value;
            ZombieSettings.PaleTint = cfg.Bind("Zombie", "PaleTint", true, "Grey-green dead tint over the suit.").Value;
            bool test = cfg.Bind("Zombie", "TestForceSpawn", false, "TESTING: huge spawn weight + host spawns TestCount Zombies near the main entrance on TestMoons.").Value;
            TestRarity = cfg.Bind("Zombie", "TestRarity", 1000, "Weight when TestForceSpawn is true.").Value;
            TestCount = cfg.Bind("Zombie", "TestCount", 1, "Zombies spawned near the main entrance when TestForceSpawn is true.").Value;
            // TestMoons stays empty unless TestForceSpawn is on, and an empty value makes
            // TestSpawn return at once.
            TestMoons = test ? cfg.Bind("Zombie", "TestMoons", "Apollo", "Planet-name fragments or All.").Value : "";
            // The probability curve becomes a constant 1 from 0 to 1.
            if (test) et.probabilityCurve = AnimationCurve.Constant(0, 1, 1);

            // The prefab's HP is set before registration, so every spawned copy starts with the
            // configured health.
            et.enemyPrefab.GetComponent<ZombieAI>().enemyHP = ZombieSettings.MaxHP;
            // Registered with LevelTypes.None; the weight for each moon is left to Inject.
            LethalLib.Modules.Enemies.RegisterEnemy(et, Rarity, Levels.LevelTypes.None, tn, tk);
            ZombieType = et;
            // PatchAll on this type applies the Inject and TestSpawn patches below.
            new Harmony("alravio.apollo11mod.zombie").PatchAll(typeof(ZombieRegistration));
            Plugin.Log.LogInfo($"Zombie registered (Apollo rarity {Rarity}, other moons {OtherRarity} on '{OtherMoons}', max {et.MaxCount}{(test ? $", TEST weight {TestRarity} on '{TestMoons}'" : "")}).");
        }

        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel"), HarmonyPrefix]
        private static void Inject(SelectableLevel newLevel)
        {
            try
            {
                if (ZombieType == null || newLevel == null) return;
                // The weight for the moon being loaded comes from the test, main and other-moon
                // settings; a result of 0 or less is treated below as no weight.
                int w = MoonFeatures.WeightFor(newLevel, TestMoons, TestRarity, Rarity, OtherMoons, OtherRarity);
                // The older VanillaRarity list applies only when the settings above give no
                // weight.
                if (w <= 0 && VanillaRarity > 0 && MoonFeatures.IsOtherMoon(newLevel, VanillaMoons)) w = VanillaRarity;   // legacy config
                // As a prefix this runs before LoadNewLevel itself; any exception is logged
                // instead of passed on.
                MoonFeatures.SetInsideWeight(newLevel, ZombieType, w, "Zombie");
            }
            catch (Exception e) { Plugin.Log.LogError("Zombie Inject: " + e); }
        }

        // TESTING ONLY: force-spawn near the main entrance once the level is generated.
        [HarmonyPatch(typeof(RoundManager), "RefreshEnemyVents"), HarmonyPostfix]
        private static void TestSpawn(RoundManager __instance)
        {
            try
            {
                // Runs only on the server and only after the dungeon has finished generating for
                // all players, since the inside AI nodes are read below.
                if (ZombieType == null || string.IsNullOrEmpty(TestMoons) || !__instance.IsServer || !__instance.dungeonFinishedGeneratingForAllPlayers) return;
                var lvl = __instance.currentLevel;
                if (lvl == null || !lvl.spawnEnemiesAndScrap || !MoonFeatures.MoonMatches(lvl, TestMoons)) return;
                // Level ID plus map seed identifies one round, so later calls in the same round
                // spawn nothing more.
                string key = lvl.levelID + ":" + StartOfRound.Instance.randomMapSeed;
                if (key == lastKey) return;
                lastKey = key;
                var mainEntrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == 0 && !e.isEntranceToBuilding);
                // The entrance with ID 0 that is not the entrance to the building serves as the
                // reference point. Without it, the first inside AI node is used, and the world
                // origin if there are no nodes.
                var origin = mainEntrance != null ? mainEntrance.entrancePoint.position : (__instance.insideAINodes.Length > 0 ? __instance.insideAINodes[0].transform.position : Vector3.zero);
                // The three nodes nearest the reference are skipped and the next TestCount nodes
                // are used, at least one; with TestCount 2, the fourth and fifth nearest nodes
                // each get a Zombie.
                foreach (var node in __instance.insideAINodes.Where(n => n != null).OrderBy(n => Vector3.Distance(n.transform.position, origin)).Skip(3).Take(Math.Max(1, TestCount)).ToArray())
                {
                    // Each Zombie is placed at a random navmesh spot within 1.5 metres of its node
                    // and given a random yaw.
                    var pos = __instance.GetRandomNavMeshPositionInRadius(node.transform.position, 1.5f);
                    __instance.SpawnEnemyGameObject(pos, UnityEngine.Random.Range(0f, 360f), -1, ZombieType);
                    Plugin.Log.LogInfo($"[ZombieTest] spawned Zombie at {pos} ({Vector3.Distance(pos, origin):F1} m from main entrance).");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[ZombieTest] failed: " + e); }
        }
    }
}
