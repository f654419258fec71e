/*
 * Init reads the ApolloSpawns settings into static fields and installs a prefix on
 * RoundManager.LoadNewLevel, so the fields must be set before the first level loads. When the
 * loading level is Apollo, the prefix gathers every other loaded level and LethalLib's registered
 * enemies, and builds a name-to-type map. It then walks the inside, outside and daytime lists in
 * turn: repairing, de-duplicating, excluding, adding averaged candidates and borrowing a power
 * budget. After that loop the outside list is cut to the allow list, and with daytime off the
 * daytime list is emptied. Each list's result goes into one log entry, and any exception is logged
 * and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace Apollo11Mod
{
    /// <summary>
    /// Gives 11 Apollo a bigger, settable spawn cast.
    ///
    /// On Apollo only, before the level loads:
    ///   - unresolved entries are repaired by enemyName or dropped, duplicates removed;
    ///   - enemies from every other moon (and, with IncludeModded, LethalLib registrations
    ///     for All/Modded moons) are added at their average rarity times WeightScale,
    ///     existing entries are only raised, never lowered;
    ///   - the surface list is filtered by the outside allow list;
    ///   - if Apollo has outside/daytime enemies but no power budget, the budget and
    ///     curve are borrowed from Vow/March or another vanilla moon.
    /// Log: "Apollo spawn pool" names the result per list.
    /// </summary>
    internal static class ApolloSpawnPool
    {
        /// <summary>
        /// These are only defaults: Init overwrites the fields from the config file, and Inject
        /// reads them on every Apollo load.
        /// </summary>
        internal static bool IncludeInside = true;
        internal static bool IncludeOutside = true;
        internal static bool IncludeDaytime = true;
        internal static bool IncludeModded = true;
        /// <summary>
        /// Multiplier applied to an enemy's mean rarity across the other moons; Init clamps it to
        /// 0..10.
        /// </summary>
        internal static float WeightScale = 0.5f;
        /// <summary>
        /// Comma-separated enemyName list, matched case-insensitively after each piece is trimmed.
        /// </summary>
        internal static string Exclude = "Bush Wolf";
        // Outside allow list: the ONLY surface enemies allowed on 11 Apollo (vanilla,
        // modded and custom outside alike). Indoor spawns are never affected.
        internal static string OutsideAllow = "Moon Rock, Earth Leviathan";

        /// <summary>
        /// Level asset names (SelectableLevel.name, not PlanetName) treated as vanilla. An enemy
        /// seen on one of these counts as a vanilla source, and only these levels can lend a power
        /// budget.
        /// </summary>
        private static readonly HashSet<string> VanillaLevelNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ExperimentationLevel", "AssuranceLevel", "VowLevel", "OffenseLevel",
            "MarchLevel", "AdamanceLevel", "RendLevel", "DineLevel", "TitanLevel",
            "ArtificeLevel", "EmbrionLevel", "CompanyBuildingLevel", "LiquidationLevel"
        };

        /// <summary>
        /// Selects one of a level's three spawn lists: Enemies, OutsideEnemies or DaytimeEnemies.
        /// </summary>
        private enum Kind { Inside, Outside, Daytime }

        internal static void Init(ConfigFile cfg)
        {
            IncludeInside = cfg.Bind("ApolloSpawns", "IncludeVanillaInside", true,
                "Add the other moons' indoor enemies (Bracken, Thumper, Hoarding bug, Coil-head, Jester, "
                + "Nutcracker, Butler, Masked...) to the Lunar Base.").Value;
            IncludeOutside = cfg.Bind("ApolloSpawns", "IncludeVanillaOutside", true,
                "Add the other moons' night-time outdoor enemies (Eyeless dog, Forest Keeper, Baboon hawk, "
                + "Old Bird, Earth Leviathan...) to the 11 Apollo surface.").Value;
            // Unlike the other Include switches this one defaults to false, and when it is false
            // the daytime list is also emptied at the end of Inject.
            IncludeDaytime = cfg.Bind("ApolloSpawns", "IncludeVanillaDaytime", false,
                "Add the other moons' daytime outdoor creatures (Manticoil, Roaming locusts, Circuit bees, "
                + "Tulip snake...) to the 11 Apollo surface. 1.0.6: off; with false, 11 Apollo has no "
                + "daytime creatures at all.").Value;
            OutsideAllow = cfg.Bind("ApolloSpawns", "OutsideAllowList", "Moon Rock, Earth Leviathan",
                "The ONLY outdoor (surface) enemies allowed on 11 Apollo, by enemyName, comma-separated. "
                + "Everything else is removed from the surface list (vanilla, modded and ours). "
                + "Empty = no filter (1.0.5 behaviour). Indoor spawns are not affected.").Value;
            IncludeModded = cfg.Bind("ApolloSpawns", "IncludeModdedEnemies", true,
                "Also add enemies from other installed mods (registered on any moon, or for All/Modded moons "
                + "via LethalLib).").Value;
            // Clamped to 0..10; at 0 every added enemy still gets weight 1 from the Mathf.Max
            // floor in Inject.
            WeightScale = Mathf.Clamp(cfg.Bind("ApolloSpawns", "WeightScale", 0.5f,
                "Multiplier on each added enemy's average spawn weight from the other moons (1 = same as vanilla, "
                + "0.5 = half, so the Apollo mobs stay common).").Value, 0f, 10f);
            Exclude = cfg.Bind("ApolloSpawns", "ExcludeEnemies", "Bush Wolf",
                "Comma-separated enemy names never added to 11 Apollo (exact enemyName, e.g. "
                + "Earth Leviathan,Bush Wolf). Bush Wolf = Kidnapper Fox, which needs Vain Shrouds "
                + "that 11 Apollo doesn't grow.").Value;
            // PatchAll with this type applies only the Harmony-attributed methods declared in this
            // class, that is Inject.
            new Harmony("alravio.apollo11mod.apollopool").PatchAll(typeof(ApolloSpawnPool));
            Plugin.Log.LogInfo($"Apollo spawn pool: inside={IncludeInside} outside={IncludeOutside} "
                + $"daytime={IncludeDaytime} modded={IncludeModded} scale={WeightScale} exclude='{Exclude}'");
        }

        /// <summary>
        /// True for the mod's own enemy types. Inject never takes these as candidates and never
        /// removes them by the exclusion list.
        /// </summary>
        private static bool IsOurs(EnemyType t) => t == MoonFeatures.CrackType || t == DeanieRegistration.DeanieType
            || t == DoppelRegistration.DoppelType || t == ZombieRegistration.ZombieType || t == MoonRockRegistration.RockType;

        /// <summary>
        /// An entry is only used when its type has both a prefab and a name; a type missing either
        /// counts as broken and is repaired by name or dropped.
        /// </summary>
        private static bool Usable(EnemyType t) => t != null && t.enemyPrefab != null && !string.IsNullOrEmpty(t.enemyName);

        // The level's list for the given kind, created if it is missing.
        private static List<SpawnableEnemyWithRarity> ListOf(SelectableLevel l, Kind k)
        {
            // Missing lists are assigned on the level itself, so reading any level's list through
            // here, Apollo's or another moon's, leaves that level with at least an empty list.
            switch (k)
            {
                case Kind.Inside: return l.Enemies ?? (l.Enemies = new List<SpawnableEnemyWithRarity>());
                case Kind.Outside: return l.OutsideEnemies ?? (l.OutsideEnemies = new List<SpawnableEnemyWithRarity>());
                default: return l.DaytimeEnemies ?? (l.DaytimeEnemies = new List<SpawnableEnemyWithRarity>());
            }
        }

        /// <summary>
        /// Priority 200 is below Harmony's default of 400, so this prefix runs after
        /// default-priority prefixes on LoadNewLevel, such as DeanieRegistration.Inject, and sees
        /// the entries they add.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        [HarmonyPrefix, HarmonyPriority(200)]
        private static void Inject(SelectableLevel newLevel)
        {
            // Any exception is logged and swallowed, so loading continues with whatever edits were
            // already made to the lists.
            try
            {
                if (newLevel == null || !MoonFeatures.IsApollo(newLevel))
                {
                    return;
                }

                var start = StartOfRound.Instance;
                // Apollo levels and the loading level are left out, so Apollo's own weights never
                // feed the averages. With no StartOfRound yet, the list is empty and only
                // LethalLib data can add enemies.
                var levels = start != null && start.levels != null
                    ? start.levels.Where(l => l != null && l != newLevel && !MoonFeatures.IsApollo(l)).ToList()
                    : new List<SelectableLevel>();

                // For example ' Bush Wolf, ,earth leviathan' becomes {Bush Wolf, earth leviathan}:
                // blank pieces are dropped and matching ignores case.
                var excluded = new HashSet<string>(
                    (Exclude ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                    StringComparer.OrdinalIgnoreCase);

                // LethalLib's compiled registrations: enemy -> (spawn list, best All/Modded rarity).
                var lethalLib = new Dictionary<EnemyType, (Kind kind, int rarity)>();
                // A LethalLib failure is only logged; entries collected before the throw stay in
                // the dictionary and the rest of the pass still runs.
                try { CollectLethalLib(lethalLib); }
                catch (Exception e) { Plugin.Log.LogWarning("Apollo pool: LethalLib scan failed: " + e.Message); }

                // name -> real EnemyType from every level's lists first, then LethalLib
                // (so a broken entry can be resolved by its name).
                var byName = new Dictionary<string, EnemyType>(StringComparer.OrdinalIgnoreCase);
                // The first sighting wins, so when two levels hold types with the same name, the
                // one from the earlier level in start.levels is used for repairs.
                foreach (var lv in levels)
                {
                    foreach (var kind in new[] { Kind.Inside, Kind.Outside, Kind.Daytime })
                    {
                        foreach (var e in ListOf(lv, kind))
                        {
                            if (e != null && Usable(e.enemyType) && !byName.ContainsKey(e.enemyType.enemyName))
                            {
                                byName[e.enemyType.enemyName] = e.enemyType;
                            }
                        }
                    }
                }
                // LethalLib types only fill names that no level list already provides.
                foreach (var t in lethalLib.Keys)
                {
                    if (Usable(t) && !byName.ContainsKey(t.enemyName))
                    {
                        byName[t.enemyName] = t;
                    }
                }

                var parts = new List<string>();
                foreach (var kind in new[] { Kind.Inside, Kind.Outside, Kind.Daytime })
                {
                    var list = ListOf(newLevel, kind);

                    // 1) repair / drop unresolved entries
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var e = list[i];
                        if (e == null || e.enemyType == null)
                        {
                            list.RemoveAt(i);
                            continue;
                        }
                        if (!Usable(e.enemyType))
                        {
                            EnemyType fixedType;
                            // A broken type keeps its name, so a usable type with the same
                            // enemyName from another level or from LethalLib replaces it in place,
                            // and the entry keeps its rarity.
                            if (!string.IsNullOrEmpty(e.enemyType.enemyName) && byName.TryGetValue(e.enemyType.enemyName, out fixedType))
                            {
                                e.enemyType = fixedType;
                            }
                            else
                            {
                                // Unresolvable entries are removed, so every later step can rely
                                // on each entry having a usable, named enemyType.
                                Plugin.Log.LogWarning($"Apollo pool: dropping unresolved {kind} entry '{e.enemyType.name}'");
                                list.RemoveAt(i);
                            }
                        }
                    }

                    // 2) de-dupe (first wins)
                    var seen = new HashSet<EnemyType>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        // HashSet.Add returns false for a repeat, and i-- makes the loop re-check
                        // the index that the next entry has just moved into.
                        if (!seen.Add(list[i].enemyType))
                        {
                            list.RemoveAt(i--);
                        }
                    }

                    // 3) optional exclusions (by enemyName), never our own enemies
                    foreach (var e in list.Where(e => !IsOurs(e.enemyType) && excluded.Contains(e.enemyType.enemyName)).ToList())
                    {
                        list.Remove(e);
                    }

                    // Steps 1 to 3 still run for a kind that is switched off, so its list is
                    // repaired, de-duplicated and filtered but gets no new enemies; a surface list
                    // that still has enemies still gets its borrowed budget.
                    bool wanted = kind == Kind.Inside ? IncludeInside : kind == Kind.Outside ? IncludeOutside : IncludeDaytime;
                    if (!wanted)
                    {
                        // Only the outside list needs a budget here, because a switched-off
                        // daytime list is emptied after the loop anyway.
                        if (kind == Kind.Outside) EnsurePower(newLevel, kind, levels);
                        continue;
                    }

                    // 4) candidates from the other moons' lists
                    var pool = new Dictionary<EnemyType, List<int>>();
                    var vanillaSrc = new HashSet<EnemyType>();
                    foreach (var lv in levels)
                    {
                        foreach (var e in ListOf(lv, kind))
                        {
                            // Zero-rarity entries are skipped so they cannot drag an average down,
                            // and the mod's own types are never candidates.
                            if (e == null || !Usable(e.enemyType) || e.rarity <= 0 || IsOurs(e.enemyType))
                            {
                                continue;
                            }
                            List<int> rs;
                            if (!pool.TryGetValue(e.enemyType, out rs))
                            {
                                pool[e.enemyType] = rs = new List<int>();
                            }
                            rs.Add(e.rarity);
                            // Marks types seen on any vanilla level, which decides below whether
                            // they need IncludeModded.
                            if (VanillaLevelNames.Contains(lv.name))
                            {
                                vanillaSrc.Add(e.enemyType);
                            }
                        }
                    }
                    // other mods' enemies (LethalLib registrations) not already on a moon's list
                    if (IncludeModded)
                    {
                        foreach (var kv in lethalLib)
                        {
                            if (kv.Value.kind != kind || !Usable(kv.Key) || IsOurs(kv.Key) || kv.Value.rarity <= 0)
                            {
                                continue;
                            }
                            var t = kv.Key;
                            // Moon-list rarities take precedence: a LethalLib value is only used
                            // for a type that no other moon lists for this kind. A type registered
                            // only for specific moons has rarity 0 and was skipped above.
                            if (!pool.ContainsKey(t))
                            {
                                pool[t] = new List<int> { kv.Value.rarity };
                            }
                        }
                    }

                    int added = 0, raised = 0;
                    foreach (var kv in pool)
                    {
                        var t = kv.Key;
                        if (excluded.Contains(t.enemyName))
                        {
                            continue;
                        }
                        // Enemies found only on vanilla moons always come; all others
                        // are added only when IncludeModded is on.
                        if ((lethalLib.ContainsKey(t) || !vanillaSrc.Contains(t)) && !IncludeModded)
                        {
                            continue;
                        }
                        // Worked example: rarities 40 and 60 average 50, and times 0.5 give 25. A
                        // lone rarity 1 gives 0.5, which RoundToInt takes to 0 because halves
                        // round to even, and the Max floor lifts it to 1.
                        int w = Mathf.Max(1, Mathf.RoundToInt((float)kv.Value.Average() * WeightScale));
                        // After de-duplication there is at most one entry per type, so the first
                        // match is the only match.
                        var existing = list.FirstOrDefault(e => e.enemyType == t);
                        if (existing == null)
                        {
                            list.Add(new SpawnableEnemyWithRarity(t, w));
                            added++;
                        }
                        else if (existing.rarity < w)
                        {
                            // raise, never lower
                            existing.rarity = w;
                            raised++;
                        }
                    }

                    // Runs after the candidates are added, so a list that gained its first enemies
                    // also gets a budget if it had none.
                    EnsurePower(newLevel, kind, levels);

                    // Logs every entry of the list as it stands after this kind's edits.
                    parts.Add($"{kind}: +{added} new, {raised} raised -> " +
                        string.Join(", ", list.Select(e => $"{e.enemyType.enemyName}={e.rarity}")));
                }

                // Outside allow list (the only surface enemies allowed on this moon).
                var allow = new HashSet<string>(
                    (OutsideAllow ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
                // An empty or blank setting leaves the surface list unfiltered.
                if (allow.Count > 0)
                {
                    var outl = ListOf(newLevel, Kind.Outside);
                    int before = outl.Count;
                    // Runs after the loop, so it also drops enemies that were just added or
                    // raised, and the mod's own types unless they are named here. A borrowed
                    // outside budget set earlier stays even if the list shrinks.
                    outl.RemoveAll(e => e == null || e.enemyType == null || !allow.Contains(e.enemyType.enemyName));
                    parts.Add($"Outside allow list [{string.Join(", ", allow)}]: kept {outl.Count}/{before} -> "
                        + string.Join(", ", outl.Select(e => $"{e.enemyType.enemyName}={e.rarity}")));
                }

                // 1.0.6: IncludeDaytime=false removes daytime spawns (Manticoil, etc.)
                if (!IncludeDaytime)
                {
                    var day = ListOf(newLevel, Kind.Daytime);
                    if (day.Count > 0)
                    {
                        parts.Add($"Daytime: removed {day.Count} (IncludeVanillaDaytime=false)");
                    }
                    // Cleared even when already empty; the count is only logged when there was
                    // something to remove.
                    day.Clear();
                }

                Plugin.Log.LogInfo($"Apollo spawn pool on '{newLevel.PlanetName}':\n  " + string.Join("\n  ", parts));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Apollo spawn pool: " + e);
            }
        }

        // Outside/daytime enemies only spawn within a power budget. If Apollo has such
        // enemies but no budget, the budget and curve are borrowed from a vanilla moon
        // (Vow first, then March, then any other).
        private static void EnsurePower(SelectableLevel lv, Kind kind, List<SelectableLevel> levels)
        {
            if (kind == Kind.Inside)
            {
                return;
            }
            // OrderBy is stable, so after Vow and March the other vanilla levels keep their order
            // from start.levels.
            var anchors = levels.Where(l => VanillaLevelNames.Contains(l.name))
                .OrderBy(l => l.name == "VowLevel" ? 0 : l.name == "MarchLevel" ? 1 : 2).ToList();
            // A budget is only borrowed when the level has none and the list is not empty; an
            // existing positive budget is never touched.
            if (kind == Kind.Daytime && lv.maxDaytimeEnemyPowerCount <= 0 && lv.DaytimeEnemies.Count > 0)
            {
                var src = anchors.FirstOrDefault(l => l.maxDaytimeEnemyPowerCount > 0 && l.daytimeEnemySpawnChanceThroughDay != null);
                // If no vanilla level has a usable budget, Apollo stays without one.
                if (src == null) { return; }
                lv.maxDaytimeEnemyPowerCount = src.maxDaytimeEnemyPowerCount;
                // A new curve is built from the source keys, so Apollo gets its own curve object
                // rather than sharing the other level's.
                lv.daytimeEnemySpawnChanceThroughDay = new AnimationCurve(src.daytimeEnemySpawnChanceThroughDay.keys);
                lv.daytimeEnemiesProbabilityRange = src.daytimeEnemiesProbabilityRange;
                Plugin.Log.LogInfo($"Apollo pool: daytime spawn settings from {src.name} (power {lv.maxDaytimeEnemyPowerCount})");
            }
            if (kind == Kind.Outside && lv.maxOutsideEnemyPowerCount <= 0 && lv.OutsideEnemies.Count > 0)
            {
                var src = anchors.FirstOrDefault(l => l.maxOutsideEnemyPowerCount > 0 && l.outsideEnemySpawnChanceThroughDay != null);
                if (src == null) { return; }
                lv.maxOutsideEnemyPowerCount = src.maxOutsideEnemyPowerCount;
                lv.outsideEnemySpawnChanceThroughDay = new AnimationCurve(src.outsideEnemySpawnChanceThroughDay.keys);
                Plugin.Log.LogInfo($"Apollo pool: outside spawn settings from {src.name} (power {lv.maxOutsideEnemyPowerCount})");
            }
        }

        /// <summary>
        /// Fills into with each LethalLib-registered enemy, its spawn list and its highest All or
        /// Modded rarity.
        /// </summary>
        private static void CollectLethalLib(Dictionary<EnemyType, (Kind kind, int rarity)> into)
        {
            var list = LethalLib.Modules.Enemies.spawnableEnemies;
            if (list == null)
            {
                return;
            }
            foreach (var se in list)
            {
                if (se == null || se.enemy == null)
                {
                    continue;
                }
                // Worked example: levelRarities {All: 20, Modded: 35, Vow: 100} gives r = 35. A
                // type registered only for named moons keeps r = 0, so it can only serve as a
                // repair source.
                int r = 0;
                if (se.levelRarities != null)
                {
                    foreach (var kv in se.levelRarities)
                    {
                        if (kv.Key == LethalLib.Modules.Levels.LevelTypes.All || kv.Key == LethalLib.Modules.Levels.LevelTypes.Modded)
                        {
                            r = Math.Max(r, kv.Value);
                        }
                    }
                }
                // Outside and Daytime map across directly; any other spawn type is treated as
                // Inside.
                var kind = se.spawnType == LethalLib.Modules.Enemies.SpawnType.Outside ? Kind.Outside
                    : se.spawnType == LethalLib.Modules.Enemies.SpawnType.Daytime ? Kind.Daytime
                    : Kind.Inside;
                into[se.enemy] = (kind, r); // later registrations overwrite earlier ones
            }
        }
    }
}
