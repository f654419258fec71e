/*
 * Checks that loading the moon scene disables all of its local volumetric fog and adds one global
 * volume. The volume has priority 1000, and its profile switches off fog, volumetric fog and
 * volumetric clouds. A frame step with the local player inside, and then outside, shows the
 * volume's weight being updated. With MoonFog.Enabled false, the scene keeps its fog and gets no
 * volume at all.
 */
using System.Linq;
using Apollo11Start;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Xunit;

namespace Apollo11Mod.Tests
{
    // No fog on 11 Apollo: loading its scene turns the local fog off and adds a global
    // no-fog volume, whose weight the gravity postfix sets (0 inside, 1 outside).
    public class NoFogTests
    {
        /// <summary>
        /// Passing true includes inactive objects, so disabled fog components are found too.
        /// </summary>
        static T[] InScene<T>(Scene s) where T : Component =>
            s.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<T>(true)).ToArray();

        [Fact]
        public void TheApolloSceneGetsAGlobalNoFogVolumeWeightedByWhereThePlayerIs()
        {
            World.Boot();
            GameHost.LoadLevel(GameHost.Apollo);
            var scene = GameHost.LoadApolloScene();
            var p = GameHost.LocalPlayer;
            try
            {
                Assert.All(InScene<LocalVolumetricFog>(scene), f => Assert.False(f.enabled));
                var vol = InScene<Volume>(scene).Single();
                Assert.Equal(("Apollo11_NoFogVolume", true, 1000f), (vol.name, vol.isGlobal, vol.priority));
                Assert.True(vol.sharedProfile.TryGet(out Fog fog));
                Assert.True(vol.sharedProfile.TryGet(out VolumetricClouds clouds));
                // Each parameter must be both overridden and false. A false value without the
                // override would not turn the effect off.
                Assert.All(new[] { fog.enabled, fog.enableVolumetricFog, clouds.enable }, b => Assert.True(b.overrideState && !b.value));

                p.isInsideFactory = true;
                // One frame step is enough for the weight to follow the player.
                GameHost.RunFrames(GameHost.Step);
                Assert.Equal(0f, vol.weight);
                p.isInsideFactory = false;
                GameHost.RunFrames(GameHost.Step);
                Assert.Equal(1f, vol.weight);
            }
            finally
            {
                // Restores the outdoor flag and the setting, so later tests start from the
                // defaults.
                p.isInsideFactory = false;
                GameHost.EndRound();
            }
        }

        [Fact]
        public void WithNoFogOffTheSceneKeepsItsFog()
        {
            World.Boot();
            GameHost.LoadLevel(GameHost.Apollo);
            MoonFog.Enabled = false;
            try
            {
                var scene = GameHost.LoadApolloScene();
                Assert.All(InScene<LocalVolumetricFog>(scene), f => Assert.True(f.enabled));
                Assert.Empty(InScene<Volume>(scene));
            }
            finally
            {
                MoonFog.Enabled = true;
                GameHost.EndRound();
            }
        }
    }
}
