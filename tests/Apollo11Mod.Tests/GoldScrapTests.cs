/*
 * Checks how cursed gold scrap reaches moons and rounds. LoadLevel sets its spawn weight on each
 * moon from GoldScrapRegistration, interior generation and SpawnScrapInLevel on the server remove
 * loose gold beyond a cap of 3, and spawned gold carries a fixed scrap value. Settings changed for
 * a case are put back in finally blocks.
 */
using System.Linq;
using Apollo11Mod.Items;
using Apollo11Start;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The cursed gold scrap: registration, weight per moon, fixed value, the cap per round.
    public class GoldScrapTests
    {
        /// <summary>
        /// The rarity of each gold entry in a moon's scrap list, in list order; empty when the moon
        /// has no gold.
        /// </summary>
        static int[] Gold(SelectableLevel l) =>
            l.spawnableScrap.Where(s => GoldScrapRegistration.Items.Contains(s.spawnableItem)).Select(s => s.rarity).ToArray();

        [Fact]
        public void GoldIsRegisteredWeighedOnApolloValuedAt500AndCappedIndoors()
        {
            World.Boot();
            Assert.Equal(3, GoldScrapRegistration.Items.Count);
            foreach (Item item in GoldScrapRegistration.Items)
            {
                // 1250 × 0.4 = 500, the value that spawned gold shows.
                Assert.Equal((1250, 1250), (item.minValue, item.maxValue)); // 500 before the 0.4 scrap multiplier
                // Registered with LethalLib at rarity 0; the weight on a moon is set at LoadLevel
                // instead.
                Assert.Contains(LethalLib.Modules.Items.scrapItems, s => s.item == item && s.rarity == 0);
            }
            GameHost.LoadLevel(GameHost.Apollo);
            Assert.Equal(new[] { 3, 3, 3 }, Gold(GameHost.Apollo));
            int rarity = GoldScrapRegistration.ApolloRarity;
            GoldScrapRegistration.ApolloRarity = 1000; // nearly every roll gold, so there are extras
            try
            {
                GameHost.LoadLevel(GameHost.Apollo); // replaced, not stacked
                // A second load still gives three entries, not six, so earlier gold entries are
                // replaced.
                Assert.Equal(new[] { 1000, 1000, 1000 }, Gold(GameHost.Apollo));
            }
            finally { GoldScrapRegistration.ApolloRarity = rarity; }
            int at = World.Log.Length;
            GameHost.LoadApolloScene();
            try
            {
                GameHost.GenerateInterior();
                EngineHost.Step(GameHost.Step);
                var left = GameHost.Manager.spawnedScrapContainer.GetComponentsInChildren<CursedGoldItem>();
                Assert.Equal(3, left.Length);
                // Three gold items are left, and the log reports the extras removed at the cap.
                Assert.Contains("removed (cap 3)", World.Log.Substring(at));
                Assert.All(left, g => Assert.Equal((500, 500, "Value: $500"),
                    (g.scrapValue, g.GetComponentInChildren<ScanNodeProperties>().scrapValue, g.GetComponentInChildren<ScanNodeProperties>().subText)));
            }
            finally { GameHost.EndRound(); }
        }

        [Fact]
        public void WeightFollowsTheMoonListAndOnlyTheServerRemovesLooseGold()
        {
            World.Boot();
            SelectableLevel exp = GameHost.Moons.Find(m => m.PlanetName == "Experimentation");
            string moons = GoldScrapRegistration.VanillaMoons;
            try
            {
                GameHost.LoadLevel(exp);
                // Experimentation is in the default moon list at weight 1; a list without it
                // leaves that moon no gold.
                Assert.Equal(new[] { 1, 1, 1 }, Gold(exp));
                GoldScrapRegistration.VanillaMoons = "Vow,March";
                GameHost.LoadLevel(exp);
                Assert.Empty(Gold(exp));
            }
            finally { GoldScrapRegistration.VanillaMoons = moons; }

            // Only gold gets the fixed value. Six gold items indoors, one held; the level has no
            // inside nodes yet, so SpawnScrapInLevel adds no scrap of its own.
            var prop = Object.Instantiate(exp.spawnableScrap[0].spawnableItem.spawnPrefab).GetComponent<GrabbableObject>();
            // A non-gold prop keeps the value it is given.
            prop.SetScrapValue(77);
            Assert.Equal(77, prop.scrapValue);
            var gold = Enumerable.Range(0, 6).Select(_ => Object.Instantiate(GoldScrapRegistration.Items[0].spawnPrefab).GetComponent<CursedGoldItem>()).ToList();
            gold[5].isHeld = true;
            var client = new GameObject("Client").AddComponent<NetworkManager>();
            client.StartClient(1);
            // Run while the client manager is started; SetSingleton afterwards gives the host its
            // role back.
            try { GameHost.Manager.SpawnScrapInLevel(); }
            finally { GameHost.Network.SetSingleton(); Object.Destroy(client.gameObject); }
            EngineHost.Step(GameHost.Step);
            // All six survive the client-side run; Unity's null check on g counts only items not
            // yet destroyed.
            Assert.Equal(6, gold.Count(g => g));
            GameHost.Manager.SpawnScrapInLevel();
            EngineHost.Step(GameHost.Step);
            // The host's run leaves three loose gold and keeps the held one, so held gold is
            // neither removed nor counted toward the cap (otherwise only two loose items would
            // remain).
            Assert.Equal(3, gold.Count(g => g && !g.isHeld));
            Assert.True(gold[5]);
            foreach (var g in gold.Where(g => g)) Object.Destroy(g.gameObject);
            Object.Destroy(prop.gameObject);
            GameHost.Round.ShipHasLeft();
        }
    }
}
