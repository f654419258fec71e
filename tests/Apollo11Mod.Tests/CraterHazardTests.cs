using Apollo11Start;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The crater hazard in the 11 Apollo scene kills the local player in its ring below
    // killY (ring centre (0, 120), radius 13-37, killY -6; its trigger box spans y -10 to -6).
    public class CraterHazardTests
    {
        static void Restore()
        {
            GameHost.EndRound();
            foreach (var p in GameHost.Players) World.Revive(p);
        }

        // The player alive again, on the surface at the spot.
        static void Back(PlayerControllerB p, Vector3 at)
        {
            World.Revive(p);
            p.isInHangarShipRoom = false;
            p.transform.position = at;
        }

        [Fact]
        public void TheLocalPlayerFallingIntoTheCraterIsImpaled()
        {
            World.Boot();
            GameHost.LoadLevel(GameHost.Apollo);
            GameHost.LoadApolloScene();
            var p = GameHost.LocalPlayer;
            try
            {
                p.isInHangarShipRoom = false;
                p.transform.position = new Vector3(0f, -9f, 100f);
                int from = World.Log.Length;
                GameHost.RunFrames(GameHost.Step);
                Assert.Equal((true, CauseOfDeath.Stabbing), (p.isPlayerDead, p.causeOfDeath));
                Assert.Contains("CraterHazard: Host impaled (trigger)", World.Log.Substring(from));
            }
            finally { Restore(); }
        }

        [Fact]
        public void TheDepthCheckKillsInTheRingOnlyOnceASecondAndOnlyTheLocalPlayer()
        {
            World.Boot();
            GameHost.LoadLevel(GameHost.Apollo);
            GameHost.LoadApolloScene();
            var p = GameHost.LocalPlayer;
            var other = GameHost.Players[1];
            try
            {
                int from = World.Log.Length;
                p.isInHangarShipRoom = other.isInHangarShipRoom = false;
                // below the trigger box, 20 m from the centre; the other player inside the trigger
                p.transform.position = new Vector3(0f, -30f, 100f);
                other.transform.position = new Vector3(3f, -9f, 100f);
                GameHost.RunFrames(GameHost.Step);
                Assert.True(p.isPlayerDead);
                Assert.False(other.isPlayerDead);
                Assert.Contains("CraterHazard: Host impaled (depth)", World.Log.Substring(from));
                Back(p, p.transform.position);
                GameHost.RunFrames(0.5f);
                Assert.False(p.isPlayerDead);
                GameHost.RunFrames(0.6f);
                Assert.True(p.isPlayerDead);
                // in the middle of the ring, however deep: no kill
                Back(p, new Vector3(0f, -30f, 120f));
                GameHost.RunFrames(1.2f);
                Assert.False(p.isPlayerDead);
            }
            finally { Restore(); }
        }
    }
}
