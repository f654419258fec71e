/*
 * Checks the spawn pool the LoadNewLevel prefix builds for 11 Apollo. It covers inside entries
 * repaired by name, weighted and filtered; surface and daytime lists shaped by ApolloSpawnPool's
 * settings; and power budgets taken from Vow. The first test loads the real Apollo level. The
 * second changes the static settings and LethalLib registrations, then loads a throwaway level
 * three times. It saves every setting, the registration count and the current level first, and
 * restores them in its finally block so later tests start from the same state.
 */
using System.Linq;
using Apollo11Start;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // 11 Apollo's spawn pool, built by the LoadNewLevel prefix.
    public class SpawnPoolTests
    {
        /// <summary>
        /// Find returns null for an unknown name, so a misspelt moon fails later in Type rather
        /// than here.
        /// </summary>
        static SelectableLevel Moon(string name) => GameHost.Moons.Find(m => m.PlanetName == name);
        /// <summary>
        /// Searches inside, outside, then daytime lists and returns the first match's EnemyType;
        /// First throws when no list has it, so a missing enemy fails the test instead of giving
        /// null.
        /// </summary>
        static EnemyType Type(SelectableLevel l, string name) =>
            l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies).First(e => e.enemyType.enemyName == name).enemyType;
        /// <summary>
        /// Sorted name=rarity pairs make the comparison independent of entry order; Moon Rock at 20
        /// and Earth Leviathan at 10 give "Earth Leviathan=10,Moon Rock=20".
        /// </summary>
        static string Names(System.Collections.Generic.List<SpawnableEnemyWithRarity> list) =>
            string.Join(",", list.Select(e => e.enemyType.enemyName + "=" + e.rarity).OrderBy(s => s));

        [Fact]
        public void ApolloIsRepairedWidenedFilteredAndGivenAnOutsideBudget()
        {
            World.Boot();
            GameHost.LoadLevel(GameHost.Apollo);
            SelectableLevel apollo = GameHost.Apollo;
            // the bundle's broken Bracken entry resolved by name (weight kept), the doubled Thumper once
            Assert.Same(Type(Moon("Experimentation"), "Flowerman"), Type(apollo, "Flowerman"));
            Assert.Equal(25, World.InsideWeight(apollo, "Flowerman"));
            // Thumper's enemyName is Crawler, so this counts the doubled entry by that name.
            Assert.Single(apollo.Enemies, e => e.enemyType.enemyName == "Crawler");
            Assert.Equal(15, World.InsideWeight(apollo, "Hoarding bug")); // 30 on Experimentation x 0.5
            Assert.Equal("Earth Leviathan=10,Moon Rock=20", Names(apollo.OutsideEnemies));
            Assert.Empty(apollo.DaytimeEnemies);
            // Apollo's outside power budget equals Vow's, not its own.
            Assert.Equal(Moon("Vow").maxOutsideEnemyPowerCount, apollo.maxOutsideEnemyPowerCount);
            GameHost.Round.ShipHasLeft();
        }

        [Fact]
        public void PoolRulesFollowTheSettingsAndLethalLibRegistrations()
        {
            World.Boot();
            // Experimentation and Vow supply the real EnemyType objects that the pool must resolve
            // to.
            SelectableLevel exp = Moon("Experimentation"), vow = Moon("Vow");
            EnemyType bracken = Type(exp, "Flowerman"), thumper = Type(exp, "Crawler"), bug = Type(exp, "Hoarding bug"),
                dog = Type(vow, "MouthDog"), bees = Type(vow, "Circuit Bees");
            // Carries only a name and an enemyName, so the pool can match it to a real type by
            // enemyName alone; the "Ref" suffix is the object name that appears in the drop log.
            EnemyType Broken(string enemyName)
            {
                var t = ScriptableObject.CreateInstance<EnemyType>();
                t.name = enemyName + "Ref";
                t.enemyName = enemyName;
                return t;
            }
            EnemyType modIn = GameHost.Enemy<EnemyAI>("ModIn", "Mod Inside", null).enemyType;
            EnemyType modOut = GameHost.Enemy<EnemyAI>("ModOut", "Mod Outside", null, outside: true).enemyType;
            EnemyType modVow = GameHost.Enemy<EnemyAI>("ModVow", "Mod Vow", null).enemyType;
            // The count taken next lets the finally block cut off exactly the registrations this
            // test adds.
            var registered = LethalLib.Modules.Enemies.spawnableEnemies;
            int count = registered.Count, at = World.Log.Length;
            // Reaches the inside pool as 40 x 2 = 80 while IncludeModded is on.
            LethalLib.Modules.Enemies.RegisterEnemy(modIn, 40, Levels.LevelTypes.All);
            // Reaches the surface list as 10 x 2 = 20, and only because OutsideAllow names it.
            LethalLib.Modules.Enemies.RegisterEnemy(modOut, 10, Levels.LevelTypes.Modded);
            LethalLib.Modules.Enemies.RegisterEnemy(modVow, 50, Levels.LevelTypes.VowLevel); // one moon only: not taken
            var (modded, daytime, outside, scale, exclude, allow) = (ApolloSpawnPool.IncludeModded, ApolloSpawnPool.IncludeDaytime,
                ApolloSpawnPool.IncludeOutside, ApolloSpawnPool.WeightScale, ApolloSpawnPool.Exclude, ApolloSpawnPool.OutsideAllow);
            SelectableLevel current = GameHost.Manager.currentLevel;
            // Every Load builds a fresh moon with Circuit Bees at 10 as its daytime list and runs
            // it through LoadNewLevel, which rewrites its lists in place; the same object is
            // returned for the checks.
            SelectableLevel Load((EnemyType, int)[] inside, (EnemyType, int)[] outside)
            {
                var l = GameHost.Moon("ApolloPoolLevel", "Apollo Pool", "ApolloPool", 9, 0, inside, outside,
                    new[] { (bees, 10) }, exp.spawnableScrap[0].spawnableItem);
                GameHost.Manager.LoadNewLevel(7, l);
                return l;
            }
            try
            {
                ApolloSpawnPool.WeightScale = 2f;
                // Matching ignores case, so "crawler" removes both Thumper entries.
                ApolloSpawnPool.Exclude = "crawler";
                // Items are split on commas, trimmed and matched against enemyName without regard
                // to case.
                ApolloSpawnPool.OutsideAllow = "MouthDog, mod outside";
                ApolloSpawnPool.IncludeDaytime = false;
                var a = Load(new (EnemyType, int)[] { (Broken("Hoarding bug"), 5), (Broken("Nobody"), 7), (null, 3), (thumper, 10), (thumper, 10), (bracken, 100) },
                    new[] { (dog, 5) });
                // repaired and raised to 30 x 2, unresolved and empty dropped, excluded, never lowered, All-registration x 2
                Assert.Same(bug, Type(a, "Hoarding bug"));
                Assert.Equal(60, World.InsideWeight(a, "Hoarding bug"));
                // The drop is logged with the broken type's object name, NobodyRef, not its
                // enemyName.
                Assert.Contains("Apollo pool: dropping unresolved Inside entry 'NobodyRef'", World.Log.Substring(at));
                Assert.DoesNotContain(a.Enemies, e => e.enemyType == null || e.enemyType.enemyName == "Nobody" || e.enemyType == thumper);
                Assert.Equal(100, World.InsideWeight(a, "Flowerman"));
                Assert.Equal(80, World.InsideWeight(a, "Mod Inside"));
                // InsideWeight gives null for an enemy absent from the list.
                Assert.Null(World.InsideWeight(a, "Mod Vow"));
                // only the allowed surface enemies; daytime off clears its list; the outside budget from Vow
                Assert.Equal("Mod Outside=20,MouthDog=50", Names(a.OutsideEnemies));
                Assert.Empty(a.DaytimeEnemies);
                // Daytime off zeroes the daytime budget as well.
                Assert.Equal((vow.maxOutsideEnemyPowerCount, 0), (a.maxOutsideEnemyPowerCount, a.maxDaytimeEnemyPowerCount));
                // The curves are compared at one sample point, mid-day.
                Assert.Equal(vow.outsideEnemySpawnChanceThroughDay.Evaluate(0.5f), a.outsideEnemySpawnChanceThroughDay.Evaluate(0.5f));

                // no modded enemies; no exclusion or surface filter; daytime on, with its budget from Vow
                (ApolloSpawnPool.IncludeModded, ApolloSpawnPool.IncludeDaytime, ApolloSpawnPool.Exclude, ApolloSpawnPool.OutsideAllow) = (false, true, "", "");
                var b = Load(new (EnemyType, int)[0], new (EnemyType, int)[0]);
                // With no exclusion, Thumper is added at 100 though this level listed none.
                Assert.Equal(100, World.InsideWeight(b, "Crawler"));
                // IncludeModded off keeps out even the All registration.
                Assert.Null(World.InsideWeight(b, "Mod Inside"));
                Assert.Equal("Earth Leviathan=35,Moon Rock=20,MouthDog=50", Names(b.OutsideEnemies));
                Assert.Equal("Circuit Bees=80", Names(b.DaytimeEnemies));
                Assert.Equal(vow.maxDaytimeEnemyPowerCount, b.maxDaytimeEnemyPowerCount);

                // outside off: nothing added, but the enemies it lists get the borrowed budget
                ApolloSpawnPool.IncludeOutside = false;
                var c = Load(new (EnemyType, int)[0], new[] { (dog, 5) });
                // The level's MouthDog keeps its listed 5, and Moon Rock at 20 is present even so.
                Assert.Equal(("Moon Rock=20,MouthDog=5", vow.maxOutsideEnemyPowerCount), (Names(c.OutsideEnemies), c.maxOutsideEnemyPowerCount));
            }
            finally
            {
                (ApolloSpawnPool.IncludeModded, ApolloSpawnPool.IncludeDaytime, ApolloSpawnPool.IncludeOutside, ApolloSpawnPool.WeightScale,
                    ApolloSpawnPool.Exclude, ApolloSpawnPool.OutsideAllow) = (modded, daytime, outside, scale, exclude, allow);
                // Removes only what this test appended after count.
                registered.RemoveRange(count, registered.Count - count);
                GameHost.Manager.currentLevel = current;
            }
        }
    }
}
