/*
 * Adds cursed gold scrap items from an asset bundle and controls how often they appear and what
 * they sell for. Register reads the config, registers every bundle Item whose prefab carries
 * CursedGoldItem with zero weight, and then patches this class. Inject rewrites each level's scrap
 * list on load, so gold appears only on 11 Apollo or the configured moons. FixValue pins every
 * gold item's value to FixedValue. After SpawnScrapInLevel, the host runs CapPerRound to remove
 * indoor gold beyond MaxPerRound, and TestSpawn to place test items at the main entrance. Items
 * and the static settings filled by Register are shared by all the patches.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Apollo11Mod.Items;

namespace Apollo11Mod
{
    internal static class GoldScrapRegistration
    {
        /// <summary>
        /// Filled once by Register; Inject, CapPerRound and TestSpawn depend on it. Inject also
        /// uses it to recognise gold entries in a level's scrap list.
        /// </summary>
        internal static readonly List<Item> Items = new List<Item>();
        internal static int ApolloRarity = 3, VanillaRarity = 1, MaxPerRound = 3;
        internal static string VanillaMoons = "";
        internal static bool TestForceSpawn = false;
        internal static int TestCount = 4;
        internal static string TestMoons = "Apollo";

        internal static void Register(AssetBundle bundle, ConfigFile cfg)
        {
            // When disabled, Register returns before loading items or patching, so none of the
            // hooks below are active.
            if (!cfg.Bind("GoldScrap", "Enabled", true,
                    "Add cursed gold scrap (golden vanilla scrap that whispers and explodes if held too long).").Value)
                return;

            // Math.Max keeps the value at 1 or more, so a 0 or negative config entry becomes 1.
            GoldScrapSettings.FixedValue = System.Math.Max(1, cfg.Bind("GoldScrap", "Value", 500,
                "Fixed sell value (credits) of every gold item, independent of the moon's scrap multiplier.").Value);
            ApolloRarity = cfg.Bind("GoldScrap", "ApolloRarity", 3,
                "Spawn weight of EACH gold item on 11 Apollo (13 items; the moon's normal scrap pool weighs ~570, so 3 = about 1 gold item per round).").Value;
            VanillaRarity = cfg.Bind("GoldScrap", "VanillaRarity", 1,
                "Spawn weight of EACH gold item on the moons listed in VanillaMoons (1 = roughly one gold item every 4-5 days).").Value;
            MaxPerRound = cfg.Bind("GoldScrap", "MaxPerRound", 3,
                "Host: at most this many gold items are spawned inside the facility per round; extras are removed right after scrap spawning. 0 = no cap.").Value;
            VanillaMoons = cfg.Bind("GoldScrap", "VanillaMoons",
                "Experimentation,Assurance,Vow,Offense,March,Adamance,Rend,Dine,Titan,Artifice,Embrion",
                "Comma-separated planet-name fragments (or All, or empty for none) where gold scrap also spawns with VanillaRarity. Remove a moon to turn it off.").Value;
            GoldScrapSettings.FuseMin = cfg.Bind("GoldScrap", "FuseMin", 20f,
                "Shortest hidden fuse (s of continuous holding). Rerolled on every pickup.").Value;
            GoldScrapSettings.FuseMax = cfg.Bind("GoldScrap", "FuseMax", 60f, "Longest hidden fuse (s).").Value;
            GoldScrapSettings.WarningSeconds = cfg.Bind("GoldScrap", "WarningSeconds", 5f,
                "Accelerating beeps for this many seconds before it explodes.").Value;
            GoldScrapSettings.HeldMeansInInventory = cfg.Bind("GoldScrap", "HeldMeansInInventory", false,
                "false = the fuse only runs while it is the item in your hands (pocketing it resets the fuse like dropping). true = runs while it is anywhere in your inventory.").Value;
            GoldScrapSettings.WhisperIntervalMin = cfg.Bind("GoldScrap", "WhisperIntervalMin", 7f,
                "Min seconds between whispers while held.").Value;
            GoldScrapSettings.WhisperIntervalMax = cfg.Bind("GoldScrap", "WhisperIntervalMax", 18f,
                "Max seconds between whispers while held.").Value;
            GoldScrapSettings.WhisperVolume = cfg.Bind("GoldScrap", "WhisperVolume", 0.75f,
                "Whisper volume in the holder's ear.").Value;
            GoldScrapSettings.OthersHearWhispers = cfg.Bind("GoldScrap", "OthersHearWhispers", true,
                "Nearby players faintly hear the whispers (3D, short range).").Value;
            GoldScrapSettings.KillRange = cfg.Bind("GoldScrap", "KillRange", 5.7f,
                "Explosion kill radius (landmine = 5.7).").Value;
            GoldScrapSettings.DamageRange = cfg.Bind("GoldScrap", "DamageRange", 6.4f,
                "Explosion damage radius (landmine = 6.4).").Value;
            GoldScrapSettings.NonLethalDamage = cfg.Bind("GoldScrap", "NonLethalDamage", 50,
                "Damage between kill and damage radius.").Value;

            TestForceSpawn = cfg.Bind("GoldScrap", "TestForceSpawn", false,
                "TESTING: host spawns TestCount gold items just inside the main entrance on TestMoons.").Value;
            TestCount = cfg.Bind("GoldScrap", "TestCount", 4, "TESTING: how many gold items to spawn.").Value;
            TestMoons = cfg.Bind("GoldScrap", "TestMoons", "Apollo", "TESTING: planet-name fragments (or All) for TestForceSpawn.").Value;

            // For the default 500, 500 / 0.4 = 1250, which becomes both minValue and maxValue.
            // Whatever value the game derives from that range, FixValue then overwrites the
            // spawned item's scrap value with FixedValue.
            int fixedSell = Mathf.RoundToInt(GoldScrapSettings.FixedValue / 0.4f);

            foreach (var item in bundle.LoadAllAssets<Item>())
            {
                if (item == null || item.spawnPrefab == null) continue;
                // Only prefabs carrying a CursedGoldItem component count as gold; other Item
                // assets in the bundle are skipped.
                if (item.spawnPrefab.GetComponent<CursedGoldItem>() == null) continue;
                item.minValue = item.maxValue = fixedSell;
                Utilities.FixMixerGroups(item.spawnPrefab);
                NetworkPrefabs.RegisterNetworkPrefab(item.spawnPrefab);
                // Rarity 0 with LevelTypes.None adds the item to no moon's pool. Inject adds the
                // real weights per level.
                LethalLib.Modules.Items.RegisterScrap(item, 0, Levels.LevelTypes.None);
                Items.Add(item);
            }
            // Returning here also skips the Harmony patching, so no hook runs without items.
            if (Items.Count == 0) { Plugin.Log.LogError("No gold scrap items in the bundle."); return; }
            Plugin.Log.LogInfo($"Gold scrap: {Items.Count} items ({string.Join(", ", Items.Select(i => i.itemName))}), value {GoldScrapSettings.FixedValue}.");

            new Harmony("alravio.apollo11mod.goldscrap").PatchAll(typeof(GoldScrapRegistration));
        }

        /// <summary>
        /// This prefix runs before the level loads, so the scrap pool already holds the gold
        /// entries when scrap is rolled.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel"), HarmonyPrefix]
        private static void Inject(SelectableLevel newLevel)
        {
            try
            {
                if (newLevel == null || newLevel.spawnableScrap == null) return;
                // 11 Apollo takes precedence over the VanillaMoons list. A level matching neither
                // gets weight 0.
                int weight = MoonFeatures.IsApollo(newLevel) ? ApolloRarity
                    : MoonFeatures.MoonMatches(newLevel, VanillaMoons) ? VanillaRarity : 0;
                // Existing gold entries are removed first, so reloading the same level does not
                // stack duplicates, and a moon that no longer qualifies loses them.
                newLevel.spawnableScrap.RemoveAll(s => s != null && Items.Contains(s.spawnableItem));
                if (weight <= 0) return;
                // Each item gets its own entry at the same weight. For example, 13 items at weight
                // 3 add 39 to the level's pool.
                foreach (var it in Items)
                    newLevel.spawnableScrap.Add(new SpawnableItemWithRarity(it, weight));
                Plugin.Log.LogInfo($"Gold scrap weight {weight} x{Items.Count} on '{newLevel.PlanetName}'.");
            }
            catch (System.Exception e) { Plugin.Log.LogError("GoldScrap inject: " + e); }
        }

        /// <summary>
        /// Runs after every SetScrapValue call on any grabbable object but only changes
        /// CursedGoldItem instances. Returning early when the value already matches avoids
        /// repeating the scan-node update.
        /// </summary>
        [HarmonyPatch(typeof(GrabbableObject), "SetScrapValue"), HarmonyPostfix]
        private static void FixValue(GrabbableObject __instance)
        {
            if (!(__instance is CursedGoldItem) || __instance.scrapValue == GoldScrapSettings.FixedValue) return;
            __instance.scrapValue = GoldScrapSettings.FixedValue;
            // The scan node's text and value are updated along with scrapValue, so the scanner
            // shows the fixed price.
            var scan = __instance.GetComponentInChildren<ScanNodeProperties>();
            if (scan != null)
            {
                scan.subText = $"Value: ${GoldScrapSettings.FixedValue}";
                scan.scrapValue = GoldScrapSettings.FixedValue;
            }
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel"), HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void CapPerRound(RoundManager __instance)
        {
            try
            {
                // A cap of 0 or less disables capping. Test mode also skips it so that forced test
                // spawns are not removed.
                if (MaxPerRound <= 0 || TestForceSpawn) return;
                if (!__instance.IsServer) return;
                // Only gold lying loose inside the facility is counted: not in the ship room, not
                // held and with no holder.
                var indoor = Object.FindObjectsOfType<CursedGoldItem>()
                    .Where(g => g != null && g.isInFactory && !g.isInShipRoom && !g.isHeld && g.playerHeldBy == null)
                    .ToList();
                // Example: a cap of 3 with 3 indoor items keeps all of them. With 5, the branch
                // below removes 2.
                if (indoor.Count <= MaxPerRound)
                {
                    if (indoor.Count > 0)
                        Plugin.Log.LogInfo($"Gold scrap this round: {indoor.Count} (cap {MaxPerRound}).");
                    return;
                }
                // Ordering by a random key shuffles the list, so a random selection of MaxPerRound
                // items survives rather than the first ones found.
                var excess = indoor.OrderBy(_ => Random.value).Skip(MaxPerRound).ToList();
                foreach (var g in excess)
                {
                    var netObj = g.GetComponent<Unity.Netcode.NetworkObject>();
                    // Networked items are despawned through Netcode with destroy set to true.
                    // Anything not yet spawned is destroyed locally.
                    if (netObj != null && netObj.IsSpawned) netObj.Despawn(true);
                    else Object.Destroy(g.gameObject);
                }
                Plugin.Log.LogInfo($"Gold scrap this round: {indoor.Count} rolled, {excess.Count} removed (cap {MaxPerRound}).");
            }
            catch (System.Exception e) { Plugin.Log.LogError("GoldScrap cap: " + e); }
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel"), HarmonyPostfix]
        private static void TestSpawn(RoundManager __instance)
        {
            try
            {
                if (!TestForceSpawn || Items.Count == 0 || !__instance.IsServer) return;
                var level = __instance.currentLevel;
                // Only the host spawns test items, and only on levels whose name matches a
                // TestMoons fragment.
                if (level == null || !MoonFeatures.MoonMatches(level, TestMoons)) return;
                // The level ID and map seed identify one landing. lastKey makes a repeated
                // SpawnScrapInLevel call for the same landing spawn nothing more.
                string key = level.levelID + ":" + StartOfRound.Instance.randomMapSeed;
                if (key == lastKey) return;
                lastKey = key;

                // The entrance with ID 0 and isEntranceToBuilding false is taken as the main
                // entrance's inside end, whose entrancePoint is used as the spawn origin.
                var entrance = Object.FindObjectsOfType<EntranceTeleport>()
                    .FirstOrDefault(e => e.entranceId == 0 && !e.isEntranceToBuilding);
                if (entrance == null || entrance.entrancePoint == null)
                {
                    Plugin.Log.LogWarning("[GoldTest] no main entrance.");
                    return;
                }
                Vector3 door = entrance.entrancePoint.position;
                for (int i = 0; i < TestCount; i++)
                {
                    // The modulo keeps the index within 0 to Count - 1, whatever the random
                    // offset.
                    var item = Items[(i + Random.Range(0, Items.Count)) % Items.Count];
                    // Aims 2.5 m in front of the entrance point, picks a NavMesh point within 2.5
                    // m of that, and lifts it 0.5 m off the floor.
                    Vector3 pos = __instance.GetRandomNavMeshPositionInRadius(door + entrance.entrancePoint.forward * 2.5f, 2.5f) + Vector3.up * 0.5f;
                    var go = Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, __instance.spawnedScrapContainer);
                    var scrap = go.GetComponent<GrabbableObject>();
                    // A fall time of 0 and the factory flag are set before the network spawn, so
                    // the item starts in the facility state.
                    scrap.fallTime = 0f;
                    scrap.isInFactory = true;
                    // FixValue runs after this call, and because the value already equals
                    // FixedValue it returns early.
                    scrap.SetScrapValue(GoldScrapSettings.FixedValue);
                    go.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
                    Plugin.Log.LogInfo($"[GoldTest] spawned {item.itemName} at {pos} ({Vector3.Distance(pos, door):F1} m from main entrance inside).");
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError("[GoldTest] failed: " + e); }
        }

        /// <summary>
        /// Static and not reset anywhere in this class, so it carries over between rounds within
        /// one game session.
        /// </summary>
        static string lastKey;
    }
}
