using System;
using Apollo11Start;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The PlayerControllerB.Update postfix lowers gravity for the airborne local player
    // outdoors on 11 Apollo.
    public class LowGravityTests
    {
        /// <summary>The local player's fall speed change per second over 0.4 s high above the
        /// moon's ground (or where setup puts them); the player is put back in the ship afterwards.</summary>
        static float FallRate(Action setup)
        {
            var p = GameHost.LocalPlayer;
            try
            {
                p.isInHangarShipRoom = false;
                p.transform.position = new Vector3(-100f, 60f, -100f);
                setup();
                GameHost.RunFrames(0.04f);
                float v0 = p.fallValue;
                GameHost.RunFrames(0.4f);
                return (p.fallValue - v0) / 0.4f;
            }
            finally
            {
                p.isInHangarShipRoom = true;
                p.isInsideFactory = false;
                p.transform.localPosition = Vector3.zero;
                p.ResetFallGravity();
            }
        }

        [Fact]
        public void AnAirborneLocalPlayerOutdoorsOnApolloFallsAtTheGravityScale()
        {
            World.Boot();
            GameHost.LoadLevel(GameHost.Apollo);
            try { Assert.Equal(-38f * 0.65f, FallRate(() => { }), 1); }
            finally { GameHost.Round.ShipHasLeft(); }
        }

        [Fact]
        public void NoLowGravityInsideInTheShipOnTheGroundOffApolloOrWithTheSettingOff()
        {
            World.Boot();
            GameHost.LoadLevel(GameHost.Apollo);
            var p = GameHost.LocalPlayer;
            try
            {
                Assert.Equal(-38f, FallRate(() => p.isInsideFactory = true), 1);
                Assert.Equal(-38f, FallRate(() => p.isInHangarShipRoom = true), 1);
                // standing on the floor (the ship's, outside its room) the game's grounded value stays
                p.isInHangarShipRoom = false;
                p.transform.localPosition = Vector3.zero;
                GameHost.RunFrames(0.1f);
                Assert.Equal(-7f, p.fallValue);
                MoonFeatures.LowGravity = false;
                Assert.Equal(-38f, FallRate(() => { }), 1);
                MoonFeatures.LowGravity = true;
                GameHost.LoadLevel(GameHost.Moons[0]);
                Assert.Equal(-38f, FallRate(() => { }), 1);
            }
            finally
            {
                p.isInHangarShipRoom = true;
                MoonFeatures.LowGravity = true;
                GameHost.Round.ShipHasLeft();
            }
        }
    }
}
