/*
 * Loads the Deanie enemy and its terminal entries from the asset bundle, binds the Deanie config
 * section into static fields and Enemies.DeanieSettings, and registers the enemy with the network
 * and with LethalLib. Register must run first, because the LoadNewLevel prefix is only patched
 * once Register has stored DeanieType. On each level load that prefix sets Deanie's indoor weight
 * through MoonFeatures, passing the Apollo, other-moon and test settings read here.
 */
using System;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using BepInEx.Configuration;

namespace Apollo11Mod
{
    internal static class DeanieRegistration
    {
        /// <summary>
        /// These are defaults: Register replaces them from config, and Inject passes them on every
        /// level load.
        /// </summary>
        internal static int Rarity = 30;
        internal static int TestRarity = 1000;
        /// <summary>
        /// Stays empty unless TestForceSpawn is on, which is the only case where the TestMoons
        /// setting is bound.
        /// </summary>
        internal static string TestMoons = "";
        // indoor spawns on every OTHER moon (configurable); Apollo uses Rarity.
        internal static string OtherMoons = "All";
        internal static int OtherRarity = 10;

        /// <summary>
        /// Null until Register succeeds. ApolloSpawnPool.IsOurs compares against it, so that pool
        /// never excludes Deanie or averages it as a candidate.
        /// </summary>
        internal static EnemyType DeanieType;

        internal static void Register(AssetBundle bundle, ConfigFile cfg)
        {
            var type = bundle.LoadAsset<EnemyType>("DeanieEnemy");
            var node = bundle.LoadAsset<TerminalNode>("DeanieTN");
            var keyword = bundle.LoadAsset<TerminalKeyword>("DeanieTK");

            // Without the enemy type nothing is registered or patched, so DeanieType stays null
            // and Inject is never installed.
            if (type == null)
            {
                Plugin.Log.LogWarning("DeanieEnemy not in bundle (build it with Apollo11BuildDeanie) - Deanie disabled.");
                return;
            }

            // The prefab is registered for networking before any spawn can need it.
            LethalLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(type.enemyPrefab);
            Rarity = cfg.Bind("Deanie", "Rarity", 30,
                "Spawn weight inside the Lunar Base on 11 Apollo.").Value;
            OtherRarity = cfg.Bind("Deanie", "OtherMoonsRarity", 10,
                "Indoor spawn weight on every other moon in OtherMoons (vanilla and modded). 0 = 11 Apollo only.").Value;
            OtherMoons = cfg.Bind("Deanie", "OtherMoons", "All",
                "Moons for OtherMoonsRarity: All, or comma-separated planet-name fragments (e.g. Vow,Titan). Prefix ! to exclude (e.g. All,!Embrion).").Value;
            // Written straight onto the loaded asset, so the limit goes with this type wherever it
            // spawns.
            type.MaxCount = cfg.Bind("Deanie", "MaxCount", 1,
                "Max Deanies alive at once.").Value;
            bool testForce = cfg.Bind("Deanie", "TestForceSpawn", false,
                "TESTING: huge spawn weight + spawn from the start of the day on TestMoons.").Value;
            TestRarity = cfg.Bind("Deanie", "TestRarity", 1000,
                "Weight used when TestForceSpawn is true.").Value;
            TestMoons = testForce
                ? cfg.Bind("Deanie", "TestMoons", "Apollo", "Planet-name fragments (comma separated) or All.").Value
                : "";
            if (testForce)
            {
                // make it spawn from the first minutes of the day, not only late
                type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            }

            // Each setting uses the current DeanieSettings value as its default, so an untouched
            // config keeps the code's own values.
            Enemies.DeanieSettings.FollowDistance = cfg.Bind("Deanie", "FollowDistance", Enemies.DeanieSettings.FollowDistance,
                "Cute form keeps about this far (m) from its player.").Value;
            Enemies.DeanieSettings.AffectionPerPet = cfg.Bind("Deanie", "AffectionPerPet", Enemies.DeanieSettings.AffectionPerPet,
                "Affection added per completed pet (hold E ~1 s).").Value;
            Enemies.DeanieSettings.AffectionThresholdMin = cfg.Bind("Deanie", "ThresholdMin", Enemies.DeanieSettings.AffectionThresholdMin,
                "Transform threshold is rolled per Deanie between ThresholdMin and ThresholdMax.").Value;
            Enemies.DeanieSettings.AffectionThresholdMax = cfg.Bind("Deanie", "ThresholdMax", Enemies.DeanieSettings.AffectionThresholdMax,
                "See ThresholdMin.").Value;
            Enemies.DeanieSettings.AffectionDecayPerSecond = cfg.Bind("Deanie", "AffectionDecayPerSecond", Enemies.DeanieSettings.AffectionDecayPerSecond,
                "How fast affection drains.").Value;
            Enemies.DeanieSettings.AffectionOnHit = cfg.Bind("Deanie", "AffectionOnHit", Enemies.DeanieSettings.AffectionOnHit,
                "Affection added when the cute form is hit.").Value;
            Enemies.DeanieSettings.HuntSpeed = cfg.Bind("Deanie", "HuntSpeed", Enemies.DeanieSettings.HuntSpeed,
                "Monster chase speed.").Value;
            Enemies.DeanieSettings.CarrySpeed = cfg.Bind("Deanie", "CarrySpeed", Enemies.DeanieSettings.CarrySpeed,
                "Monster speed while carrying a player.").Value;
            Enemies.DeanieSettings.MonsterHP = cfg.Bind("Deanie", "MonsterHP", Enemies.DeanieSettings.MonsterHP,
                "Monster health (shovel hit = 1).").Value;
            Enemies.DeanieSettings.MonsterKillable = cfg.Bind("Deanie", "MonsterKillable", Enemies.DeanieSettings.MonsterKillable,
                "Whether the monster form can be killed.").Value;
            Enemies.DeanieSettings.HitsToDrop = cfg.Bind("Deanie", "HitsToDrop", Enemies.DeanieSettings.HitsToDrop,
                "Damage it takes while holding someone before it drops them and is stunned.").Value;
            Enemies.DeanieSettings.StunAfterDrop = cfg.Bind("Deanie", "StunAfterDrop", Enemies.DeanieSettings.StunAfterDrop,
                "Stun seconds after dropping a victim.").Value;
            Enemies.DeanieSettings.PetDamage = cfg.Bind("Deanie", "PetDamage", Enemies.DeanieSettings.PetDamage,
                "Damage per tick while being petted to death at the nest.").Value;
            Enemies.DeanieSettings.PetTickInterval = cfg.Bind("Deanie", "PetTickInterval", Enemies.DeanieSettings.PetTickInterval,
                "Seconds between petting damage ticks.").Value;
            Enemies.DeanieSettings.RevertAfterKill = cfg.Bind("Deanie", "RevertAfterKill", Enemies.DeanieSettings.RevertAfterKill,
                "Turn cute again after killing someone, then wander off.").Value;
            Enemies.DeanieSettings.CalmDownTime = cfg.Bind("Deanie", "CalmDownTime", Enemies.DeanieSettings.CalmDownTime,
                "Monster turns cute again after this many seconds with no target inside.").Value;
            Enemies.DeanieSettings.RedEyeTimer = cfg.Bind("Deanie", "RedEyeTimer", Enemies.DeanieSettings.RedEyeTimer,
                "Once eyes go red, transform after this many seconds even if petting stops (0 = off). Visual twitch/red eyes stay; purr sound does not change.").Value;

            // Runs after MonsterHP is bound, so the prefab carries the configured health; moving
            // it above the bindings would copy the default instead.
            type.enemyPrefab.GetComponent<Enemies.DeanieAI>().enemyHP = Enemies.DeanieSettings.MonsterHP;

            // LevelTypes.None names no moon here, so per-level weights are set by Inject on each
            // load.
            LethalLib.Modules.Enemies.RegisterEnemy(type, Rarity, LethalLib.Modules.Levels.LevelTypes.None, node, keyword);
            // Set only after registration, so Inject, once patched, always sees a registered type.
            DeanieType = type;
            // Inject gets Harmony's default priority, so it runs before ApolloSpawnPool's
            // priority-200 prefix, and Apollo's pool pass then sees Deanie's entry.
            new Harmony("alravio.apollo11mod.deanie").PatchAll(typeof(DeanieRegistration));
            Plugin.Log.LogInfo($"Deanie registered (Apollo rarity {Rarity}, other moons {OtherRarity} on '{OtherMoons}'" +
                (testForce ? $", TEST weight {TestRarity} on '{TestMoons}'" : "") + ").");
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        [HarmonyPrefix]
        private static void Inject(SelectableLevel newLevel)
        {
            // guarded: a bad level list must not break level loading
            try
            {
                // Skips the load when there is no registered type or no level.
                if (DeanieType == null || newLevel == null)
                {
                    return;
                }
                // WeightFor receives the test pair, the Apollo rarity and the other-moon pair, and
                // its result goes to SetInsideWeight with this level and type.
                MoonFeatures.SetInsideWeight(newLevel, DeanieType, MoonFeatures.WeightFor(newLevel, TestMoons, TestRarity, Rarity, OtherMoons, OtherRarity), "Deanie");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Deanie Inject: " + e);
            }
        }
    }
}
