/*
 * Checks the four space suits on the ship's rack. By default each one becomes an already-unlocked
 * suit entry on the round's unlockables, with its material from the bundle. A suits config can
 * instead send a subset to the store at a price. The second test writes such a config to a temp
 * directory, registers against a bundle that lacks one material, and removes its own registrations
 * in a finally block.
 */
using System.IO;
using System.Linq;
using Apollo11Start;
using BepInEx.Configuration;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The space suits on the ship's rack.
    public class SuitTests
    {
        /// <summary>
        /// Each key names the material Apollo11Suit_&lt;key&gt;, and the Zip below pairs it with a
        /// display name.
        /// </summary>
        static readonly string[] Keys = { "Moonwalker", "Pumpkin", "Sokol", "ApolloA7L" };

        [Fact]
        public void AllFourSuitsAreOnTheRoundsUnlockablesWithTheirMaterials()
        {
            World.Boot();
            EngineHost.Step(GameHost.Step); // StartOfRound.Start (once)
            var list = GameHost.Round.unlockablesList.unlockables;
            foreach (var (key, name) in Keys.Zip(new[] { "Moonwalker suit", "Pumpkin suit", "Sokol suit", "Apollo A7L suit" }))
            {
                UnlockableItem suit = Assert.Single(list, u => u.unlockableName == name);
                Assert.Equal(0, suit.unlockableType);
                Assert.Same(GameHost.Bundle.LoadAsset<Material>("Apollo11Suit_" + key), suit.suitMaterial);
                Assert.True(suit.alreadyUnlocked);
            }
        }

        [Fact]
        public void ASubsetGoesToTheStoreAtItsPriceAndAMissingMaterialSkipsOnlyThatSuit()
        {
            World.Boot();
            // A unique directory keeps runs from reading each other's config.
            string dir = Path.Combine(Path.GetTempPath(), "apollo11-suits-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Matching ignores case and surrounding spaces, and blank items and the unknown name
            // drop out, so apolloa7l, sokol and moonwalker remain.
            File.WriteAllText(Path.Combine(dir, "suits.cfg"),
                "[Suits]\nEnabledSuits = apolloa7l, ,SOKOL ,, moonWALKER,Nope\nSuitsAlwaysUnlocked = false\nPrice = 75\n");
            // a bundle without the A7L material
            AssetBundle bundle = AssetBundle.Register(Path.Combine(dir, "suits"),
                Keys.Take(3).Select(k => GameHost.Bundle.LoadAsset<Material>("Apollo11Suit_" + k)).ToArray());
            var registered = Unlockables.registeredUnlockables;
            int before = registered.Count, at = World.Log.Length;
            try
            {
                SuitsRegistration.Register(bundle, new ConfigFile(Path.Combine(dir, "suits.cfg"), false));
                var added = registered.Skip(before).ToList();
                // Order follows Keys, not the config's order, and A7L is skipped for its missing
                // material.
                Assert.Equal(new[] { "Moonwalker suit", "Sokol suit" }, added.Select(r => r.unlockable.unlockableName));
                // SuitsAlwaysUnlocked false makes each one a ship-upgrade store item at Price, not
                // pre-unlocked.
                Assert.All(added, r => Assert.True(r.storeType == StoreType.ShipUpgrade && r.price == 75 && !r.unlockable.alreadyUnlocked));
                Assert.Same(bundle.LoadAsset<Material>("Apollo11Suit_Sokol"), added[1].unlockable.suitMaterial);
                string log = World.Log.Substring(at);
                Assert.Contains("Suit material missing: Apollo11Suit_ApolloA7L", log);
                // The summary counts only the suits actually registered.
                Assert.Contains("Suits: 2 space suits registered (store, 75 credits).", log);
            }
            finally { registered.RemoveRange(before, registered.Count - before); }
        }
    }
}
