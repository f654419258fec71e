using System;
using System.Linq;
using Apollo11Mod.Items;
using Apollo11Start;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using S = Apollo11Mod.Items.GoldScrapSettings;

namespace Apollo11Mod.Tests
{
    // The cursed gold fuse, on gold the scrap spawn put in the facility below 11 Apollo,
    // picked up and held by the local player through frames.
    public class GoldFuseTests
    {
        // Held by the host, or by the second player, whose client then owns the gold.
        [Theory]
        [InlineData(0, "Host")]
        [InlineData(1, "Crewmate")]
        public void HeldGoldArmsWhispersBeepsAndExplodesAtItsHolder(int by, string name)
        {
            Round((gold, host, mate) =>
            {
                PlayerControllerB holder = GameHost.Players[by], other = GameHost.Players[1 - by];
                int played = AudioSource.History.Count;
                other.transform.position += Vector3.right * (gold.transform.position.x > 0f ? -5.9f : 5.9f);
                Grab(holder, gold);
                GameHost.RunFrames(0.5f);
                Assert.Contains($"armed, fuse 8.0s, holder {name}", Log);
                // whispers (in the holder's ear, or nearby); beeps over the last WarningSeconds
                GameHost.RunFrames(5.8f);
                Assert.Contains(Sounds(played, gold), c => c == "Whisper");
                Assert.DoesNotContain(Sounds(played, gold), c => c == "Beep");
                GameHost.RunFrames(0.7f);
                Assert.Contains("WARNING", Log);
                Assert.Contains(Sounds(played, gold), c => c == "Beep");
                Assert.True(holder.isPlayerControlled && !holder.isPlayerDead);
                // the blast at the holder: the holder dies, the other player 6 m off takes the damage
                GameHost.RunFrames(1.2f);
                Assert.Contains("EXPLODE", Log);
                Assert.True(holder.isPlayerDead);
                Assert.Equal(CauseOfDeath.Blast, holder.causeOfDeath);
                Assert.Equal(100 - S.NonLethalDamage, other.health);
                Assert.DoesNotContain(gold, holder.ItemSlots);
                Assert.True(gold.deactivated && !gold.grabbable);
                GameHost.RunFrames(0.5f);
                Assert.True(gold == null);
            });
        }

        [Fact]
        public void DroppingOrPocketingTheGoldResetsTheFuseAndStopsTheBeeps()
        {
            Round((gold, host, mate) =>
            {
                Grab(host, gold);
                GameHost.RunFrames(7f);
                Assert.Contains("WARNING", Log);
                host.DiscardHeldObject();
                GameHost.RunFrames(0.3f);
                int played = AudioSource.History.Count;
                GameHost.RunFrames(1.5f);
                Assert.Contains("reset (dropped) at", Log);
                Assert.DoesNotContain("EXPLODE", Log);
                Assert.DoesNotContain(Sounds(played, gold), c => c == "Beep");
                // picked up again: a new fuse from zero
                int before = Log.Length;
                Grab(host, gold);
                GameHost.RunFrames(3f);
                Assert.Contains("armed, fuse", Log.Substring(before));
                // pocketed (another item in hand): carried it counts on, else it resets as a drop
                S.HeldMeansInInventory = true;
                Grab(host, UnityEngine.Object.FindObjectsOfType<CursedGoldItem>().First(g => g != gold));
                GameHost.RunFrames(1f);
                Assert.DoesNotContain("reset (pocketed)", Log);
                S.HeldMeansInInventory = false;
                GameHost.RunFrames(1f);
                Assert.Contains("reset (pocketed) at", Log);
                Assert.DoesNotContain("EXPLODE", Log);
                Assert.False(host.isPlayerDead);
            });
        }

        static int logStart;
        static string Log => World.Log.Substring(logStart);

        // Gold the only scrap of 11 Apollo, an 8 s fuse with 1.5 s of warning; the players inside
        // the facility at a gold item.
        static void Round(Action<CursedGoldItem, PlayerControllerB, PlayerControllerB> test)
        {
            World.Boot();
            logStart = World.Log.Length;
            var (min, max, warn, wMin, wMax, carried) = (S.FuseMin, S.FuseMax, S.WarningSeconds, S.WhisperIntervalMin, S.WhisperIntervalMax, S.HeldMeansInInventory);
            var scrap = GameHost.Apollo.spawnableScrap.ToList();
            S.FuseMin = S.FuseMax = 8f;
            S.WarningSeconds = 1.5f;
            S.WhisperIntervalMin = S.WhisperIntervalMax = 1f;
            GameHost.Apollo.spawnableScrap.Clear();   // LoadNewLevel then adds only the gold
            PlayerControllerB host = GameHost.Players[0], mate = GameHost.Players[1];
            try
            {
                GameHost.Land();
                GameHost.RunFrames(1f);
                CursedGoldItem gold = UnityEngine.Object.FindObjectsOfType<CursedGoldItem>().First();
                foreach (PlayerControllerB p in GameHost.Players)
                {
                    p.isInsideFactory = true;
                    p.isInHangarShipRoom = false;
                    p.transform.position = gold.transform.position;
                }
                test(gold, host, mate);
            }
            finally
            {
                (S.FuseMin, S.FuseMax, S.WarningSeconds, S.WhisperIntervalMin, S.WhisperIntervalMax, S.HeldMeansInInventory) = (min, max, warn, wMin, wMax, carried);
                GameHost.Apollo.spawnableScrap.Clear();
                GameHost.Apollo.spawnableScrap.AddRange(scrap);
                GameHost.EndRound();
                foreach (PlayerControllerB p in GameHost.Players) World.Revive(p);
            }
        }

        static void Grab(PlayerControllerB p, GrabbableObject item) => p.GrabObjectClientRpc(true, item.NetworkObject);

        // Names of the clips played since the count by the item's own sources.
        static string[] Sounds(int since, CursedGoldItem gold) => AudioSource.History.Skip(since)
            .Where(s => s.Source != null && s.Source.transform.IsChildOf(gold.transform)).Select(s => s.Clip.name).ToArray();
    }
}
