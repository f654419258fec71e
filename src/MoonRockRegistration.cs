/*
 * Adds the Moon Rock enemy. Register reads the MoonRock config section and builds the enemy type
 * through MoonRockFactory. It registers that type with LethalLib as an outside enemy and, only if
 * that succeeds, applies this class's two Harmony patches. The LoadNewLevel prefix sets or removes
 * the rock's outdoor spawn weight on each level, depending on MoonFeatures.IsApollo. The
 * RefreshEnemyVents postfix has the host place disguised boulders on outside AI nodes once per
 * level and map seed. RockType is shared state: null means the feature is off, and both patches
 * then return at once.
 */
using BepInEx;
using LethalLib.Modules;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Apollo11Mod.Enemies;
using Apollo11Mod.Moon;
using UnityEngine;
using UnityEngine.AI;

namespace Apollo11Mod
{
    /// <summary>
    /// Moon Rock: a boulder on the 11 Apollo surface that wakes up as a rock-throwing golem
    /// at the configured in-game hour. 11 Apollo only.
    /// </summary>
    internal static class MoonRockRegistration
    {
        /// <summary>
        /// Used by Inject as the outdoor weight on levels that MoonFeatures.IsApollo accepts; 0
        /// makes Inject remove the entry instead.
        /// </summary>
        internal static int Rarity = 20;              // natural outdoor weight on 11 Apollo
        /// <summary>
        /// Bounds for the number of boulders PlaceBoulders tries to place, drawn inclusively from
        /// the landing's seeded random source.
        /// </summary>
        internal static int PlacedMin = 1, PlacedMax = 3; // boulders placed at landing
        internal static EnemyType RockType;
        /// <summary>
        /// TestForce adds TestCount extra rocks in a ring around the ship, on top of the normal
        /// placement.
        /// </summary>
        internal static bool TestForce; internal static int TestCount = 2;
        /// <summary>
        /// Holds "levelID:randomMapSeed" of the last landing that got boulders, so repeated postfix
        /// calls for the same landing place nothing.
        /// </summary>
        private static string lastKey;

        internal static void Register(BepInEx.Configuration.ConfigFile cfg)
        {
            // When disabled, RockType stays null and no patches are applied, so neither patch
            // below ever runs.
            if (!cfg.Bind("MoonRock", "Enabled", true,
                "Add the Moon Rock (a boulder on the 11 Apollo surface that turns into a rock-throwing golem in the afternoon). 11 Apollo only.").Value) return;

            Rarity    = System.Math.Max(0, cfg.Bind("MoonRock", "Rarity", 20, "Natural outdoor spawn weight on 11 Apollo (on top of the placed boulders). 0 = placed boulders only.").Value);
            PlacedMin = System.Math.Max(0, cfg.Bind("MoonRock", "PlacedMin", 1, "Fewest Moon Rocks placed on the 11 Apollo surface at landing (disguised as boulders)." ).Value);
            // Clamped to at least PlacedMin so rng.Next(PlacedMin, PlacedMax + 1) in PlaceBoulders
            // always gets a valid range.
            PlacedMax = System.Math.Max(PlacedMin, cfg.Bind("MoonRock", "PlacedMax", 3, "Most Moon Rocks placed on the 11 Apollo surface at landing.").Value);
            // Used only by MoonRockFactory.Build as the natural-spawn cap; placed boulders are
            // spawned directly and are not limited by it.
            int maxRocks = System.Math.Max(1, cfg.Bind("MoonRock", "MaxCount", 4, "Max naturally spawned Moon Rocks at once (placed boulders don't count).").Value);
            // A value that cannot be parsed falls back to 15 hours, e.g. "3:00pm" gives 15 and
            // "noon" gives 15 via the fallback.
            MoonRockSettings.TransformHour = ParseHour(cfg.Bind("MoonRock", "TransformTime", "15:00", "In-game time the boulders stand up (24h HH:MM, 15:00 = 3pm). Rocks that appear after this stay boulders until a player comes within WakeRadius.").Value, 15f);
            MoonRockSettings.ThrowDamage   = System.Math.Max(0, cfg.Bind("MoonRock", "ThrowDamage", 30, "Damage of a direct hit (splash within ImpactRadius does 40-100% of this). Player health is 100.").Value);
            MoonRockSettings.ThrowSpread = UnityEngine.Mathf.Clamp(cfg.Bind("MoonRock", "ThrowSpread", 6f, "Accuracy: each throw lands at a random point up to this many metres from the player (0 = perfect aim). It never leads moving targets.").Value, 0f, 30f);
            MoonRockSettings.ThrowInterval = UnityEngine.Mathf.Clamp(cfg.Bind("MoonRock", "ThrowInterval", 4.5f, "Average seconds between throws.").Value, 1f, 60f);
            MoonRockSettings.FlightTime    = UnityEngine.Mathf.Clamp(cfg.Bind("MoonRock", "ThrowFlightTime", 1.9f, "Seconds a thrown rock is in the air (higher = slower, easier to dodge).").Value, 0.6f, 6f);
            MoonRockSettings.ImpactRadius  = UnityEngine.Mathf.Clamp(cfg.Bind("MoonRock", "ImpactRadius", 2.5f, "Splash radius of a landing rock in metres.").Value, 0.5f, 10f);
            MoonRockSettings.ThrowRange    = UnityEngine.Mathf.Clamp(cfg.Bind("MoonRock", "ThrowRange", 45f, "Max throw distance in metres.").Value, 5f, 150f);
            MoonRockSettings.Speed         = UnityEngine.Mathf.Clamp(cfg.Bind("MoonRock", "Speed", 2.5f, "Walk speed when awake (player walk is ~4.6).").Value, 0.5f, 10f);
            MoonRockSettings.WakeRadius    = UnityEngine.Mathf.Clamp(cfg.Bind("MoonRock", "WakeRadius", 25f, "Late-spawned boulders wake when a player comes this close (after TransformTime).").Value, 2f, 100f);
            MoonRockSettings.MaxHP         = System.Math.Max(1, cfg.Bind("MoonRock", "HP", 12, "Health (shovel hit = 1). Hitting a dormant boulder wakes it early.").Value);
            MoonRockSettings.Volume        = UnityEngine.Mathf.Clamp(cfg.Bind("MoonRock", "Volume", 1f, "Sound volume.").Value, 0f, 2f);
            TestForce  = cfg.Bind("MoonRock", "TestForceSpawn", false, "TESTING: host also places TestCount Moon Rocks ~25 m from the ship on 11 Apollo.").Value;
            TestCount  = System.Math.Max(1, cfg.Bind("MoonRock", "TestCount", 2, "Moon Rocks placed near the ship when TestForceSpawn is true.").Value);

            try
            {
                // Build also returns the bestiary terminal node and keyword, which are handed
                // straight to RegisterEnemy.
                RockType = MoonRockFactory.Build(maxRocks, out var tn, out var tk);
                // Registered with LevelTypes.None; the per-level weight is written by the Inject
                // prefix instead.
                LethalLib.Modules.Enemies.RegisterEnemy(RockType, Rarity, LethalLib.Modules.Levels.LevelTypes.None,
                    LethalLib.Modules.Enemies.SpawnType.Outside, tn, tk);
            }
            catch (System.Exception ex) { Plugin.Log.LogError("Moon Rock build failed - disabled: " + ex); RockType = null; return; }

            // Only reached after a successful build, so the patches never see a null RockType from
            // this path.
            new HarmonyLib.Harmony("alravio.apollo11mod.moonrock").PatchAll(typeof(MoonRockRegistration));
            Plugin.Log.LogInfo($"Moon Rock registered (11 Apollo only: weight {Rarity}, placed {PlacedMin}-{PlacedMax}, max {maxRocks}, wakes {MoonRockSettings.TransformHour:F2}h, dmg {MoonRockSettings.ThrowDamage}, spread {MoonRockSettings.ThrowSpread} m{(TestForce ? $", TEST +{TestCount} near ship" : "")}).");
        }

        // Strings with a colon parse as HH:MM, plain numbers as hours; a trailing am/pm is honoured.
        internal static float ParseHour(string s, float fallback)
        {
            // Empty or whitespace input returns the fallback before any parsing.
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            s = s.Trim().ToLowerInvariant();
            bool pm = s.EndsWith("pm"), am = s.EndsWith("am");
            // The am/pm suffix is stripped first so the rest parses as HH:MM or a plain number,
            // e.g. "3:30 pm" becomes "3:30".
            if (pm || am) s = s.Substring(0, s.Length - 2).Trim();
            float h;
            var parts = s.Split(':');
            // Two colon-separated integers become fractional hours, e.g. "3:30" gives 3 + 30/60 =
            // 3.5; anything else is tried as an invariant-culture float such as "15.25".
            if (parts.Length == 2 && int.TryParse(parts[0], out int hh) && int.TryParse(parts[1], out int mm))
                h = hh + mm / 60f;
            else if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out h))
                return fallback;
            // Continuing "3:30 pm": 3.5 < 12 so it becomes 15.5. "12 pm" stays 12, and "12 am"
            // drops to 0 on the next line.
            if (pm && h < 12) h += 12;
            if (am && h >= 12) h -= 12;
            // Out-of-range values are clamped rather than rejected, e.g. "30" returns 24.
            return UnityEngine.Mathf.Clamp(h, 0f, 24f);
        }

        // ---- natural spawn weight ------------------------------------------
        [HarmonyLib.HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
        [HarmonyLib.HarmonyPrefix]
        private static void Inject(SelectableLevel newLevel)
        {
            try
            {
                // Runs before every level load; a disabled or failed rock leaves level lists
                // untouched.
                if (RockType == null || newLevel == null) return;
                // Some levels may carry a null list; it is created here so Add below has a target.
                newLevel.OutsideEnemies ??= new List<SpawnableEnemyWithRarity>();
                // Looks up any earlier entry for this type so repeated loads update it instead of
                // adding duplicates.
                var existing = newLevel.OutsideEnemies.FirstOrDefault(e => e != null && e.enemyType == RockType);
                int w = MoonFeatures.IsApollo(newLevel) ? Rarity : 0;
                // Non-Apollo levels, or Rarity 0, get any existing entry removed, so a weight set
                // on one load does not carry over to later loads of the same level.
                if (w <= 0) { if (existing != null) newLevel.OutsideEnemies.Remove(existing); return; }
                if (existing == null)
                    newLevel.OutsideEnemies.Add(new SpawnableEnemyWithRarity(RockType, w));
                else
                    existing.rarity = w;
                Plugin.Log.LogInfo($"Moon Rock outdoor weight {w} on '{newLevel.PlanetName}'.");
            }
            catch (System.Exception ex) { Plugin.Log.LogError("Moon Rock Inject: " + ex); }
        }

        // Host places the disguised boulders once per landing on 11 Apollo.
        [HarmonyLib.HarmonyPatch(typeof(RoundManager), "RefreshEnemyVents")]
        [HarmonyLib.HarmonyPostfix]
        private static void PlaceBoulders(RoundManager __instance)
        {
            try
            {
                // Host only, and only once the interior has finished generating for every player,
                // so that outside nodes and entrances exist when searched.
                if (RockType == null || !__instance.IsServer || !__instance.dungeonFinishedGeneratingForAllPlayers) return;
                var level = __instance.currentLevel;
                if (level == null || !level.spawnEnemiesAndScrap || !MoonFeatures.IsApollo(level)) return;
                // Level ID plus map seed identifies one landing; a new day's seed produces a new
                // key and a new placement.
                string key = $"{level.levelID}:{StartOfRound.Instance.randomMapSeed}";
                if (key == lastKey) return;   // once per landing
                lastKey = key;

                // Seeded from the map seed (offset by a constant) so the boulder count, node order
                // and rotations follow that seed.
                var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 1106);
                // Falls back to the world origin when the ship transform is missing, so the 35 m
                // ship check still has a reference point.
                Vector3 ship = StartOfRound.Instance.elevatorTransform != null
                    ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
                // Building entrances only; nodes within 15 m of any of them are excluded below.
                var doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .Where(e => e.isEntranceToBuilding).Select(e => e.transform.position).ToList();
                // Outside AI nodes away from the ship and the entrances, in random order.
                var nodes = UnityEngine.GameObject.FindGameObjectsWithTag("OutsideAINode")
                    .Where(n => n != null).Select(n => n.transform.position)
                    .Where(p => Vector3.Distance(p, ship) > 35f && doors.All(d => Vector3.Distance(p, d) > 15f))
                    .OrderBy(_ => rng.Next()).ToList();
                var placed = new List<Vector3>();
                // The upper bound is exclusive, so with the defaults 1 and 3 this yields 1, 2 or 3
                // boulders.
                int want = rng.Next(PlacedMin, PlacedMax + 1);
                foreach (var node in nodes)
                {
                    if (placed.Count >= want) break;
                    // Keeps boulders at least 20 m apart; a node too close to one already placed
                    // is skipped, and the next shuffled node is tried.
                    if (placed.Any(p => Vector3.Distance(p, node) < 20f)) continue;
                    // A node counts as placed only if a NavMesh point lies within 3 m; otherwise
                    // the loop moves to the next node.
                    if (Spawn(__instance, node, (float)rng.NextDouble() * 360f, 3f))
                        placed.Add(node);
                }
                if (TestForce)
                {
                    for (int i = 0; i < TestCount; i++)
                    {
                        // Spreads the test rocks evenly around a circle: with TestCount 2 the
                        // angles are 0.6 and 0.6 + π radians, on opposite sides at 25 m.
                        float a = i * Mathf.PI * 2f / TestCount + 0.6f;
                        // Uses a wider 8 m NavMesh search because these points ignore outside
                        // nodes; test spawns are not counted in placed.
                        Spawn(__instance, ship + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 25f, (float)rng.NextDouble() * 360f, 8f);
                    }
                }
                // placed/want can fall short when there are too few qualifying nodes or NavMesh
                // hits.
                Plugin.Log.LogInfo($"[MoonRock] placed {placed.Count}/{want} boulders on 11 Apollo ({nodes.Count} candidate outside nodes){(TestForce ? $" + {TestCount} test rocks" : "")}.");
            }
            catch (System.Exception ex) { Plugin.Log.LogError("[MoonRock] placement failed: " + ex); }
        }

        /// <summary>
        /// Snaps the requested point to the nearest NavMesh position within radius and spawns
        /// RockType there, returning false when no such point exists.
        /// </summary>
        private static bool Spawn(RoundManager rm, Vector3 near, float yRot, float radius)
        {
            if (!NavMesh.SamplePosition(near, out var hit, radius, NavMesh.AllAreas)) return false;
            rm.SpawnEnemyGameObject(hit.position, yRot, -1, RockType);
            return true;
        }
    }
}
