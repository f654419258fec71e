/*
 * Sets how often the wall crack enemy spawns inside each level, and adds extra gravity for the
 * local player on Apollo. InjectCrack runs before RoundManager.LoadNewLevel: it computes a weight
 * with WeightFor from the static configuration fields and writes it into the level's Enemies list
 * through SetInsideWeight. LunarGravity runs after each PlayerControllerB.Update; it drives
 * MoonFog.Tick with the player's inside or outside state and adds to fall speed while the player
 * is airborne outdoors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Apollo11Mod{
    internal static class MoonFeatures{
        internal static int ApolloRarity=40;
        internal static int TestRarity=1000;
        /// <summary>
        /// While empty, MoonMatches returns false for it, so no level gets the test rarity.
        /// </summary>
        internal static string TestMoons="";
        internal static string OtherMoons="All";
        internal static int OtherRarity=15;
        internal static bool LowGravity=true;
        internal static float GravityScale=0.65f;
        /// <summary>
        /// While null, InjectCrack leaves every level's enemy list unchanged.
        /// </summary>
        internal static EnemyType CrackType;

        internal static bool IsApollo(SelectableLevel l)
        {
            return l != null && l.PlanetName != null && l.PlanetName.IndexOf("Apollo", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool MoonMatches(SelectableLevel l, string list)
        {
            if(l == null || string.IsNullOrWhiteSpace(list))
                return false;
            // Entries are split on commas, trimmed and stripped of blanks; each is matched as a
            // case-insensitive substring of PlanetName, the asset name or sceneName.
            var frags = list.Split(',').Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
            System.Func<string, bool> matchesFragment = (frag) =>
            {
                if(l.PlanetName != null && l.PlanetName.IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                if(l.name != null && l.name.IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                return l.sceneName != null && l.sceneName.IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0;
            };
            // A "!Fragment" entry excludes any moon whose name or scene contains Fragment.
            if(frags.Where(t => t.StartsWith("!")).Select(t => t.Substring(1).Trim()).Any(f => f.Length > 0 && matchesFragment(f)))
                return false;
            // Example: "All, !Apollo" rejects any moon whose names contain Apollo and accepts
            // every other moon through All; a list made only of exclusions matches nothing.
            return frags.Where(t => !t.StartsWith("!")).Any(t => t.Equals("All", StringComparison.OrdinalIgnoreCase) || matchesFragment(t));
        }

        internal static bool IsOtherMoon(SelectableLevel l, string list)
        {
            // Levels with spawnEnemiesAndScrap off never count, whatever the list says.
            return l != null && !IsApollo(l) && l.spawnEnemiesAndScrap && MoonMatches(l, list);
        }

        internal static void SetInsideWeight(SelectableLevel level, EnemyType type, int weight, string label)
        {
            if(level == null || type == null)
                return;
            if(level.Enemies == null)
                level.Enemies = new List<SpawnableEnemyWithRarity>();
            SpawnableEnemyWithRarity entry = level.Enemies.FirstOrDefault(e => e != null && e.enemyType == type);
            // A weight of zero or less removes any existing entry, so a level reused across rounds
            // loses the crack when no rule gives it a weight.
            if(weight <= 0)
            {
                if(entry != null)
                    level.Enemies.Remove(entry);
                return;
            }
            if(entry == null)
            {
                entry = new SpawnableEnemyWithRarity(type, weight);
                level.Enemies.Add(entry);
            }
            // An existing entry also gets the new rarity, so a changed weight replaces the old one
            // instead of adding a duplicate entry.
            entry.rarity = weight;
            Plugin.Log.LogInfo($"{label} weight {weight} on '{level.PlanetName}'.");
        }

        /// <summary>
        /// Order matters: a test-list match overrides Apollo's rarity. With the defaults, Apollo
        /// gets 40, any other moon that spawns enemies gets 15 through "All", and the rest get 0.
        /// </summary>
        internal static int WeightFor(SelectableLevel l, string testMoons, int testRarity, int apolloRarity, string otherMoons, int otherRarity)
        {
            if(MoonMatches(l, testMoons))
                return testRarity;
            if(IsApollo(l))
                return apolloRarity;
            if(otherRarity > 0 && IsOtherMoon(l, otherMoons))
                return otherRarity;
            return 0;
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        [HarmonyPrefix]
        private static void InjectCrack(SelectableLevel newLevel)
        {
            try
            {
                if(CrackType == null || newLevel == null)
                    return;
                int w = WeightFor(newLevel, TestMoons, TestRarity, ApolloRarity, OtherMoons, OtherRarity);
                SetInsideWeight(newLevel, CrackType, w, "Wall Crack");
            }
            catch(Exception e)
            {
                Plugin.Log.LogError("InjectCrack: " + e);
            }
        }

        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void LunarGravity(GameNetcodeStuff.PlayerControllerB __instance)
        {
            var st = StartOfRound.Instance;
            if(st == null || !IsApollo(st.currentLevel) || st.inShipPhase)
                return;
            var gnm = GameNetworkManager.Instance;
            if(gnm == null || __instance != gnm.localPlayerController)
                return;
            // Tick runs before the state checks below, so the fog volume follows inside or outside
            // even while the player is dead or on a ladder.
            MoonFog.Tick(__instance.isInsideFactory);
            if(__instance.isInsideFactory || __instance.isPlayerDead || __instance.isClimbingLadder
               || __instance.isUnderwater || !__instance.isPlayerControlled)
                return;
            // A scale at or above 0.999 counts as normal gravity and adds nothing.
            if(!LowGravity || GravityScale >= 0.999f)
                return;
            if(__instance.thisController == null || __instance.thisController.isGrounded)
                return;
            // No extra gravity inside the ship room.
            if(__instance.isInHangarShipRoom)
                return;
            // Example: a GravityScale of 0.65 gives extra 0.35, so 38 × 0.35 = 13.3 per second is
            // added to both values; fallValue is capped at jumpForce, fallValueUncapped is not.
            float extra = (1f - GravityScale);
            float dt = UnityEngine.Time.deltaTime;
            __instance.fallValue = Mathf.Min(__instance.fallValue + 38f * extra * dt, __instance.jumpForce);
            __instance.fallValueUncapped += 38f * extra * dt;
        }
    }
}
