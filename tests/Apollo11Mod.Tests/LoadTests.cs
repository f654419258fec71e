/*
 * Runs the plug-in start-up from end to end, then checks that start-up stops before registering
 * anything when the asset bundle next to the test assembly is missing. The second test records the
 * enemy and network prefab counts, deletes the bundle, adds a new Plugin component and compares
 * the counts. The bundle bytes are written back in finally so later tests can load the bundle.
 */
using System.IO;
using System.Linq;
using Apollo11Start;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The plug-in loads.
    public class LoadTests
    {
        [Fact]
        public void StartWritesEverySectionRegistersEachFeatureAndLogsTheLoadLine()
        {
            string output = World.RunStart(null);
            string cfg = World.SettingsFileOf(output);
            // Every one of these section headers must appear in the settings file that start-up
            // writes.
            foreach (string section in new[] { "ApolloSpawns", "Bridge", "Deanie", "Doppel", "DoppelVoice", "GoldScrap",
                         "Interior", "Moon", "MoonRock", "Suits", "Testing", "Visuals", "WallCrack", "Zombie" })
                Assert.Contains("[" + section + "]", cfg);
            foreach (string line in new[] { "Deanie registered", "Doppel registered", "Gold scrap: 3 items", "Suits: 4 space suits registered",
                         "Zombie registered", "Moon Rock registered", "Apollo spawn pool:", "Apollo 11 1.0.8 loaded." })
                Assert.Contains(line, output);
            Assert.DoesNotContain("[Error", output);
        }

        [Fact]
        public void WithoutTheBundleFileTheErrorIsLoggedAndNothingIsRegistered()
        {
            World.Boot();
            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "apollo11assets");
            byte[] bundle = File.ReadAllBytes(path);
            int enemies = LethalLib.Modules.Enemies.spawnableEnemies.Count;
            int prefabs = GameHost.Network.NetworkConfig.Prefabs.Prefabs.Count;
            File.Delete(path);
            try
            {
                // Only the log written from here on is checked, so the first boot's load line does
                // not count.
                int before = World.Log.Length;
                // Adding the component runs the plug-in's start-up again while the bundle file is
                // missing.
                new GameObject("Plugin again").AddComponent<Plugin>();
                string log = World.Log.Substring(before);
                Assert.Contains("Asset bundle not found at " + path, log);
                Assert.DoesNotContain("loaded.", log);
                Assert.Equal(enemies, LethalLib.Modules.Enemies.spawnableEnemies.Count);
                Assert.Equal(prefabs, GameHost.Network.NetworkConfig.Prefabs.Prefabs.Count);
            }
            finally { File.WriteAllBytes(path, bundle); }
        }
    }
}
