/*
 * Registers the Doppel enemy from an asset bundle, reads its spawn, behaviour and voice-mimic
 * settings from the config file, and adds the voice runner when a round starts. Register must run
 * first: it loads the assets, copies config values into static fields and DoppelSettings, and sets
 * DoppelType. It then patches Inject onto RoundManager.LoadNewLevel, which uses those static
 * fields to set the Doppel's indoor spawn weight for each level as it loads. DoppelVoiceHooks
 * attaches a DoppelVoiceRunner to StartOfRound and starts DoppelVoice, but only when
 * EnableVoiceMimic is on.
 */
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Apollo11Mod.Enemies;

namespace Apollo11Mod
{
    internal static class DoppelRegistration
    {
        /// <summary>
        /// Set only after a successful Register; Inject treats null as "Doppel not registered" and
        /// does nothing.
        /// </summary>
        internal static EnemyType DoppelType;
        internal static int Rarity = 25;
        internal static int TestRarity = 1000;
        /// <summary>
        /// Stays empty unless TestForceSpawn is enabled, because Register only binds TestMoons in
        /// that case.
        /// </summary>
        internal static string TestMoons = "";
        internal static string OtherMoons = "All";
        internal static int OtherRarity = 10;

        internal static void Register(AssetBundle bundle, ConfigFile cfg)
        {
            var type = bundle.LoadAsset<EnemyType>("DoppelEnemy");
            var tn = bundle.LoadAsset<TerminalNode>("DoppelTN");
            var tk = bundle.LoadAsset<TerminalKeyword>("DoppelTK");
            // The terminal node and keyword are not checked. Only the enemy asset is required, and
            // without it nothing is registered and DoppelType stays null.
            if (type == null)
            {
                Plugin.Log.LogWarning("DoppelEnemy not in bundle (build with Apollo11BuildDoppel) - Doppel disabled.");
                return;
            }

            NetworkPrefabs.RegisterNetworkPrefab(type.enemyPrefab);
            Rarity = cfg.Bind("Doppel", "Rarity", 25, "Spawn weight inside the Lunar Base on 11 Apollo.").Value;
            // Stored only here; it is read by MoonFeatures.WeightFor in Inject and not passed to
            // RegisterEnemy.
            OtherRarity = cfg.Bind("Doppel", "OtherMoonsRarity", 10, "Indoor spawn weight on every other moon in OtherMoons (vanilla and modded). 0 = 11 Apollo only.").Value;
            OtherMoons = cfg.Bind("Doppel", "OtherMoons", "All",
                "Moons for OtherMoonsRarity: All, or comma-separated planet-name fragments (e.g. Vow,Titan). Prefix ! to exclude (e.g. All,!Embrion).").Value;
            type.MaxCount = cfg.Bind("Doppel", "MaxCount", 1, "Max Doppels alive at once.").Value;
            bool test = cfg.Bind("Doppel", "TestForceSpawn", false, "TESTING: huge spawn weight + spawn from day start on TestMoons.").Value;
            TestRarity = cfg.Bind("Doppel", "TestRarity", 1000, "Weight when TestForceSpawn is true.").Value;
            // Binding only when testing keeps the TestMoons key out of the config unless
            // TestForceSpawn is on.
            TestMoons = test ? cfg.Bind("Doppel", "TestMoons", "Apollo", "Planet-name fragments or All.").Value : "";
            // A constant curve of 1 over the range 0 to 1 sets the spawn probability factor to
            // full from the start of the day, not ramping up with time.
            if (test) type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);

            DoppelSettings.FollowDistance = cfg.Bind("Doppel", "FollowDistance", DoppelSettings.FollowDistance,
                "How far from the group centre it idles.").Value;
            DoppelSettings.WalkSpeed = cfg.Bind("Doppel", "WalkSpeed", DoppelSettings.WalkSpeed,
                "Speed while holding the flashlight.").Value;
            DoppelSettings.ApproachSpeed = cfg.Bind("Doppel", "ApproachSpeed", DoppelSettings.ApproachSpeed,
                "Speed while sneaking with the shovel.").Value;
            DoppelSettings.CrouchSpeed = cfg.Bind("Doppel", "CrouchSpeed", DoppelSettings.CrouchSpeed,
                "Speed of the final crouched sneak.").Value;
            DoppelSettings.CrouchSneakDistance = cfg.Bind("Doppel", "CrouchSneakDistance", DoppelSettings.CrouchSneakDistance,
                "Crouches when this close to its victim.").Value;
            DoppelSettings.ShovelDamage = cfg.Bind("Doppel", "ShovelDamage", DoppelSettings.ShovelDamage,
                "Damage of one sneak shovel hit.").Value;
            DoppelSettings.HitCooldown = cfg.Bind("Doppel", "HitCooldown", DoppelSettings.HitCooldown,
                "Seconds between sneak attacks.").Value;
            DoppelSettings.LookFovDegrees = cfg.Bind("Doppel", "LookFovDegrees", DoppelSettings.LookFovDegrees,
                "Camera cone (degrees) that counts as looking at the Doppel.").Value;
            DoppelSettings.FleeWhenAttacked = cfg.Bind("Doppel", "FleeWhenAttacked", true,
                "Host: retreat when hit or a nearby visible player winds up a shovel. Can still be killed.").Value;
            // FleeSpeed, FleeDistance, HideSecondsMin/Max and ThreatRange are clamped into fixed
            // ranges. An out-of-range config entry, such as FleeSpeed 50, is used as the limit
            // (20) and is not rejected.
            DoppelSettings.FleeSpeed = Mathf.Clamp(cfg.Bind("Doppel", "FleeSpeed", 8.5f,
                "Retreat run speed (m/s).").Value, 1f, 20f);
            DoppelSettings.FleeDistance = Mathf.Clamp(cfg.Bind("Doppel", "FleeDistance", 22f,
                "Desired distance from ALL living indoor players before hiding.").Value, 5f, 80f);
            DoppelSettings.HideSecondsMin = Mathf.Clamp(cfg.Bind("Doppel", "HideSecondsMin", 20f,
                "Shortest safe hiding time before returning (seconds).").Value, 1f, 300f);
            // The lower clamp bound is the already-clamped HideSecondsMin, so this must follow the
            // Min assignment. Example: Min 30 and Max 10 gives Max 30, so Max is never below Min.
            DoppelSettings.HideSecondsMax = Mathf.Clamp(cfg.Bind("Doppel", "HideSecondsMax", 40f,
                "Longest safe hiding time before returning (seconds).").Value, DoppelSettings.HideSecondsMin, 300f);
            DoppelSettings.ThreatRange = Mathf.Clamp(cfg.Bind("Doppel", "ThreatRange", 5f,
                "Visible shovel wind-up within this distance triggers retreat, even if the swing misses.").Value, 1f, 12f);

            DoppelSettings.EnableVoiceMimic = cfg.Bind("DoppelVoice", "EnableVoiceMimic", true,
                "Doppel repeats real players' recorded voice clips (memory only, never saved). Off = garbled radio clips only.").Value;
            DoppelSettings.VoiceUseOwnOnly = cfg.Bind("DoppelVoice", "VoiceUseOwnOnly", false,
                "Solo/testing: every client hears the Doppel replay ITS OWN player's voice instead of the copied player's.").Value;
            DoppelSettings.ShareVoiceClips = cfg.Bind("DoppelVoice", "ShareVoiceClips", true,
                "Send your own recorded clips to the other players (host relays). Off = your voice is only mimicked on your own machine.").Value;
            DoppelSettings.RecordOnlyWhileTransmitting = cfg.Bind("DoppelVoice", "RecordOnlyWhileTransmitting", true,
                "Only record while your voice chat is actually transmitting (respects push-to-talk / mute).").Value;
            DoppelSettings.MaxClipsPerPlayer = cfg.Bind("DoppelVoice", "MaxClipsPerPlayer", 20, "Recent clips kept per player.").Value;
            DoppelSettings.MinClipLength = cfg.Bind("DoppelVoice", "MinClipLength", 1f, "Shortest clip kept (s).").Value;
            DoppelSettings.MaxClipLength = cfg.Bind("DoppelVoice", "MaxClipLength", 4f, "Longest clip (s); longer speech is split.").Value;
            DoppelSettings.VoiceVadThreshold = cfg.Bind("DoppelVoice", "VoiceActivityThreshold", 0.012f, "RMS level counted as speech (lower = more sensitive).").Value;
            DoppelSettings.VoiceSendMinInterval = cfg.Bind("DoppelVoice", "SendMinInterval", 2f, "Min seconds between uploading clips (rate limit, newest clip wins).").Value;
            DoppelSettings.VoiceIntervalMin = cfg.Bind("DoppelVoice", "PlayIntervalMin", DoppelSettings.VoiceIntervalMin, "Min seconds between Doppel lines.").Value;
            DoppelSettings.VoiceIntervalMax = cfg.Bind("DoppelVoice", "PlayIntervalMax", DoppelSettings.VoiceIntervalMax, "Max seconds between Doppel lines.").Value;
            DoppelSettings.NearPlayerIntervalMultiplier = cfg.Bind("DoppelVoice", "NearPlayerIntervalMultiplier", 0.5f, "Interval multiplier when a player is within 12 m (talks more).").Value;
            DoppelSettings.MimicVoiceVolume = cfg.Bind("DoppelVoice", "MimicVoiceVolume", 1f, "Volume of replayed voice clips.").Value;

            // Writes HP onto the prefab's DoppelAI before registration, so spawned instances start
            // with DoppelSettings.MaxHP.
            type.enemyPrefab.GetComponent<DoppelAI>().enemyHP = DoppelSettings.MaxHP;
            // Registered with LevelTypes.None, so this call ties the enemy to no level. Per-level
            // weights come only from Inject.
            LethalLib.Modules.Enemies.RegisterEnemy(type, Rarity, Levels.LevelTypes.None, tn, tk);
            DoppelType = type;
            // PatchAll with this type applies only the Harmony attributes declared inside
            // DoppelRegistration, which means Inject. It runs after DoppelType is set, so the
            // first patched level load sees the enemy.
            new Harmony("alravio.apollo11mod.doppel").PatchAll(typeof(DoppelRegistration));
            Plugin.Log.LogInfo($"Doppel registered (Apollo rarity {Rarity}, other moons {OtherRarity} on '{OtherMoons}'{(test ? $", TEST weight {TestRarity} on '{TestMoons}'" : "")}).");
        }

        /// <summary>
        /// As a prefix, this adjusts the level's indoor enemy list before the game loads the level
        /// and spawns from it.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel"), HarmonyPrefix]
        private static void Inject(SelectableLevel newLevel)
        {
            // Exceptions are logged and swallowed so they never escape into the game's
            // LoadNewLevel.
            try
            {
                if (DoppelType == null || newLevel == null) return;
                // WeightFor chooses among the test, 11 Apollo and other-moon weights for this
                // level, and SetInsideWeight applies the result to the Doppel entry.
                MoonFeatures.SetInsideWeight(newLevel, DoppelType,
                    MoonFeatures.WeightFor(newLevel, TestMoons, TestRarity, Rarity, OtherMoons, OtherRarity), "Doppel");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Doppel Inject: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class DoppelVoiceHooks
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            try
            {
                // With mimic off, the round gets neither a runner nor DoppelVoice initialisation.
                if (!DoppelSettings.EnableVoiceMimic) return;
                // The check keeps at most one DoppelVoiceRunner on the StartOfRound object.
                if (__instance.GetComponent<DoppelVoiceRunner>() == null)
                    __instance.gameObject.AddComponent<DoppelVoiceRunner>();
                DoppelVoice.Init();
            }
            catch (System.Exception e) { Plugin.Log.LogError("DoppelVoice hook: " + e); }
        }
    }
}
