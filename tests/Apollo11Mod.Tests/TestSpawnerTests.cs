/*
 * Checks the test spawners that force enemies and scrap onto chosen moons once a level has
 * generated. The first test runs a start from a settings text that turns every spawner on for
 * Apollo and counts their log lines. The second sets the static switches for Vow directly and
 * counts live enemies by type. It tries a client, a repeated call, a new seed and a moon not on
 * the list, then restores the switches and unloads the scene.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Apollo11Start;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The test spawners (RefreshEnemyVents / SpawnScrapInLevel postfixes).
    public class TestSpawnerTests
    {
        /// <summary>
        /// Each spawn line is one regex match.
        /// </summary>
        static int Count(string text, string pattern) => Regex.Matches(text, pattern).Count;

        [Fact]
        public void WithTheTestSettingsOnEachSpawnerSpawnsOnApollo()
        {
            // [Testing] Count = 2 gives two "#n spawned" lines; TestCount gives two Zombies and
            // three Gold spawns; Deanie and Doppel, with no TestCount, spawn one each.
            string log = World.RunStart(@"
[Testing]
SpawnOnLevelLoad = true
ForceSpawnMoons = Apollo
Count = 2
[Deanie]
TestForceSpawn = true
[Doppel]
TestForceSpawn = true
[Zombie]
TestForceSpawn = true
TestCount = 2
[GoldScrap]
TestForceSpawn = true
TestCount = 3
[MoonRock]
TestForceSpawn = true
", 0.1f);
            Assert.Equal(2, Count(log, @"\[TestSpawn\] #\d spawned"));
            Assert.Equal(1, Count(log, @"\[DeanieTest\] spawned 1 Deanie"));
            Assert.Equal(1, Count(log, @"\[DoppelTest\] spawned 1 Doppel"));
            Assert.Equal(2, Count(log, @"\[ZombieTest\] spawned Zombie"));
            Assert.Equal(3, Count(log, @"\[GoldTest\] spawned Gold"));
            // Rocks report in one summary line with their count.
            Assert.Contains(" + 2 test rocks.", log);
        }

        [Fact]
        public void SpawnersRunOnceALevelAndSeedOnlyOnTheirMoonsAndOnlyOnTheServer()
        {
            World.Boot();
            SelectableLevel vow = GameHost.Moons.Find(m => m.PlanetName == "Vow"), exp = GameHost.Moons.Find(m => m.PlanetName == "Experimentation");
            EnemyType[] types = { TestSpawner.CrackType, DeanieRegistration.DeanieType, DoppelRegistration.DoppelType,
                ZombieRegistration.ZombieType, MoonRockRegistration.RockType };
            // Counts live EnemyAI per type in the order of types, so results line up with none and
            // spawned.
            int[] Alive() => types.Select(t => Object.FindObjectsOfType<EnemyAI>().Count(e => e.enemyType == t)).ToArray();
            // spawned expects two Wall Cracks (Count = 2), one each of Deanie, Doppel and Zombie,
            // and none of the rock type.
            int[] none = { 0, 0, 0, 0, 0 }, spawned = { 2, 1, 1, 1, 0 };
            var saved = (TestSpawner.Enabled, TestSpawner.Moons, TestSpawner.Count, GoldScrapRegistration.TestForceSpawn,
                GoldScrapRegistration.TestMoons, MoonRockRegistration.TestForce);
            // Deanie, Doppel and Zombie test on Vow already (World.Settings); Wall Cracks, gold and rocks too now
            (TestSpawner.Enabled, TestSpawner.Moons, TestSpawner.Count, GoldScrapRegistration.TestForceSpawn,
                GoldScrapRegistration.TestMoons, MoonRockRegistration.TestForce) = (true, "Vow", 2, true, "Vow", true);
            GameHost.LoadLevel(vow);
            var scene = EngineHost.CreateScene(vow.sceneName);
            try
            {
                // Started as a client, so the generation below must spawn nothing.
                var client = new GameObject("Client").AddComponent<NetworkManager>();
                client.StartClient(1);
                try { GameHost.GenerateInterior(); } // on a client: nothing
                finally { GameHost.Network.SetSingleton(); Object.Destroy(client.gameObject); }
                Assert.Equal(none, Alive());
                int at = World.Log.Length;
                GameHost.Manager.FinishGeneratingNewLevelClientRpc();
                GameHost.Manager.FinishGeneratingNewLevelClientRpc(); // same level and seed: no more
                // Still spawned after two calls: the second added nothing.
                Assert.Equal(spawned, Alive());
                // Every spawned enemy stands within 15 units of the main entrance.
                Assert.All(Object.FindObjectsOfType<EnemyAI>(), e => Assert.InRange(Vector3.Distance(e.transform.position, GameHost.MainEntrance.transform.position), 0f, 15f));
                Assert.Equal(4, Count(World.Log.Substring(at), @"\[GoldTest\] spawned"));
                GameHost.LoadLevel(vow); // a new seed: again
                GameHost.Manager.FinishGeneratingNewLevelClientRpc();
                Assert.Equal(spawned, Alive());
                // 8 = the first 4 plus 4 from the new seed.
                Assert.Equal(8, Count(World.Log.Substring(at), @"\[GoldTest\] spawned"));
                GameHost.LoadLevel(exp); // not a test moon
                GameHost.Manager.FinishGeneratingNewLevelClientRpc();
                Assert.Equal(none, Alive());
                // Still 8: Experimentation added no gold.
                Assert.Equal(8, Count(World.Log.Substring(at), @"\[GoldTest\] spawned"));
            }
            finally
            {
                (TestSpawner.Enabled, TestSpawner.Moons, TestSpawner.Count, GoldScrapRegistration.TestForceSpawn,
                    GoldScrapRegistration.TestMoons, MoonRockRegistration.TestForce) = saved;
                // End the round and step once before unloading the Vow scene this test created.
                GameHost.Round.ShipHasLeft();
                EngineHost.Step(GameHost.Step);
                EngineHost.UnloadScene(scene);
            }
        }
    }
}
