/*
 * Boots the game world and drives frames to check the interior collision fixes. It checks guard
 * boxes added to a chamfered corridor shell, the unstick push for a local player inside level
 * geometry and the airlock door pushing a player out of its doorway. It also checks that a shell
 * without a chamfer gets no guard and that instantiating an already guarded tile again adds no
 * second guard. A last check runs start-up with the fixes switched off and expects no collision
 * log output. Each test that moves the local player or lands a round restores the player and ends
 * the round in a finally block, so later tests start from the same state.
 */
using System.Linq;
using Apollo11Start;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // Collision fixes on the waking interior tiles and for a local player stuck inside.
    public class CollisionFixTests
    {
        [Fact]
        public void ShellsGetGuardsAStuckPlayerIsFreedAndAirlockDoorsPushOut()
        {
            World.Boot();
            var p = GameHost.LocalPlayer;
            Vector3 home = p.transform.localPosition;
            GameHost.Land();
            try
            {
                // the corridor shell (floor edge x 1.2, side 2.5, 6 m long): a guard box per side
                var shell = GameHost.MoonScene.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<MeshCollider>())
                    .First(m => m.sharedMesh.name == "LB_CorridorShell_A").transform;
                var boxes = shell.Find("LB_ChamferGuard").GetComponents<BoxCollider>();
                // Each guard spans x 1.2 to 2.55 on its side: the centre is 1.875, and half of the
                // 1.35 width is 0.675 either way. Values are rounded because they come from float
                // arithmetic.
                Assert.Equal(new[] { -1.875, 1.875 }, boxes.Select(b => System.Math.Round(b.center.x, 3)));
                Assert.All(boxes, b => Assert.Equal((1.35, 2.95, 5.94), (System.Math.Round(b.size.x, 2), System.Math.Round(b.size.y, 2), System.Math.Round(b.size.z, 2))));

                // 0.3 m inside a block in the facility: left alone under 0.75 s, then pushed out
                var block = World.InLevel(new GameObject("Debris") { layer = LayerMask.NameToLayer("Room") });
                block.transform.position = new Vector3(5.7f, -148.5f, 0f);
                block.AddComponent<BoxCollider>().size = new Vector3(1f, 3f, 1f);
                p.isInsideFactory = true;
                // The player first spends 0.3 s clear of the block at z -3 and is then moved into
                // it. The 0.45 s that follows is under the 0.75 s wait, so x stays 5. After 0.6 s
                // more (1.05 s inside), x is 4.65, which is 0.35 m back out toward -x.
                p.transform.position = new Vector3(5f, -150.1f, -3f);
                GameHost.RunFrames(0.3f);
                p.transform.position = new Vector3(5f, -150.1f, 0f);
                GameHost.RunFrames(0.45f);
                Assert.Equal(5f, p.transform.position.x);
                GameHost.RunFrames(0.6f);
                Assert.Equal(4.65f, p.transform.position.x, 3);
                Assert.Contains("Unstick: local player was 0.30 m inside level geometry", World.Log);

                // the tile's airlock door (at 80, -150, 5), closed on the player standing in it
                p.transform.position = new Vector3(80.3f, -150.1f, 5.05f);
                // A single 0.1 s run is enough for the door push to happen.
                GameHost.RunFrames(0.1f);
                // out along the door's thin axis, on the side the player stood: half the door + radius + 8 cm
                Assert.Equal((80.3f, 5.68f), (p.transform.position.x, (float)System.Math.Round(p.transform.position.z, 3)));
                Assert.Contains("Airlock door closed on the local player; moved them out of the doorway.", World.Log);
            }
            finally
            {
                // Reset in finally so a failing assert does not leave the player flagged inside
                // the facility, moved, or the round still running.
                p.isInsideFactory = false;
                p.transform.localPosition = home;
                GameHost.EndRound();
            }
        }

        [Fact]
        public void ShellsWithoutAChamferAndRepeatWakesGetNoMoreGuards()
        {
            World.Boot();
            var tile = EngineHost.NewAsset("LB_StraightTile");
            var straight = new Mesh { name = "LB_CorridorShell_B" };
            // The vertices span x -2.5 to 2.5, y 0 to 3 and z -3 to 3, so the bounds become centre
            // (0, 1.5, 0) and size (5, 3, 6).
            straight.vertices = new[] { new Vector3(-2.5f, 0f, -3f), new Vector3(2.5f, 0f, -3f), new Vector3(2.5f, 3f, 3f) };
            straight.triangles = new[] { 0, 1, 2 };
            straight.RecalculateBounds();
            var shell = new GameObject("Shell");
            shell.transform.SetParent(tile.transform, false);
            shell.AddComponent<MeshCollider>().sharedMesh = straight;
            tile.AddComponent<VanillaRefs>();
            var live = Object.Instantiate(tile);
            var again = Object.Instantiate(GameHost.Tile);
            // This copies a tile instance that already carries a guard; the assertion below
            // expects exactly one guard, so a second wake must not add another.
            var twice = Object.Instantiate(again);
            try
            {
                Assert.Null(live.transform.Find("Shell/LB_ChamferGuard"));
                Assert.Single(twice.transform.Find("Shell").GetComponentsInChildren<Transform>(), t => t.name == "LB_ChamferGuard");
            }
            finally
            {
                // Every object made here is destroyed, including the template asset and the
                // copies.
                foreach (var o in new Object[] { tile, live, again, twice }) Object.Destroy(o);
            }
        }

        [Fact]
        public void WithCollisionFixesOffOnlyTheFireExitsAreBuilt()
        {
            // RunStart takes the config text. With CollisionFixes false, the fire exit hatch model
            // is still applied, but no "[Collision]" line may appear in the log.
            string log = World.RunStart("[Interior]\nCollisionFixes = false\n");
            Assert.Contains("[Models] interior fire exit hatch model applied", log);
            Assert.DoesNotContain("[Collision]", log);
        }
    }
}
