using System;
using Apollo11Mod.Enemies;
using Apollo11Start;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The Wall Crack, spawned as the game spawns it in the facility below 11 Apollo (a room
    // walled with boxes) and on the surface, with the players standing in front of it.
    public class WallCrackTests
    {
        [Fact]
        public void CrackSnapsToTheWallGrabsCrushesIsFreedByATeammateAndCoolsDown()
        {
            Round((host, mate) =>
            {
                WallCrackAI crack = Spawn(new Vector3(0f, -150f, 12f));
                Assert.Contains("WallCrack snap: HIT 'LevelGeneration/LB_Wall_N'", World.Log);
                Assert.Equal(14.48f, crack.transform.position.z, 2);
                Assert.Equal(-1f, crack.transform.forward.z, 3);
                // a player in front is grabbed and held on the pin point, crushed every interval
                host.transform.position = new Vector3(0f, -150f, 13.6f);
                GameHost.RunFrames(0.1f);
                Assert.Same(crack, host.inAnimationWithEnemy);
                Assert.Equal(crack.pinPoint.position, host.transform.position);
                GameHost.RunFrames(crack.crushTickInterval);
                Assert.Equal(100 - crack.crushDamage, host.health);
                // the teammate's interact frees them, pushed off the wall
                crack.freeTrigger.Interact(mate.transform);
                EngineHost.Step(GameHost.Step);
                Assert.Null(host.inAnimationWithEnemy);
                Assert.True(host.transform.position.z < crack.pinPoint.position.z - 0.8f);
                // no grab again until the cooldown is over
                host.transform.position = new Vector3(0f, -150f, 13.6f);
                GameHost.RunFrames(crack.grabCooldown - 0.5f);
                Assert.Null(host.inAnimationWithEnemy);
                GameHost.RunFrames(1f);
                Assert.Same(crack, host.inAnimationWithEnemy);
                // at low health the next crush kills; the crack lets go
                host.health = crack.crushDamage;
                GameHost.RunFrames(crack.crushTickInterval + 0.1f);
                Assert.True(host.isPlayerDead);
                Assert.Equal(CauseOfDeath.Crushing, host.causeOfDeath);
                Assert.Null(host.inAnimationWithEnemy);
                Assert.False(crack.freeTrigger.interactable);
            });
        }

        [Fact]
        public void WallsThatFailTheChecksAreRejectedAndWithoutAWallTheCrackStaysOnApolloOrDespawns()
        {
            Round((host, mate) =>
            {
                // on the surface, walls around that each fail a check, in both passes
                Vector3 at = new Vector3(100f, 0f, -100f);
                Box("Door_Frame", at + new Vector3(0f, 2f, 3f), new Vector3(4f, 4f, 0.4f));
                Box("Post", at + new Vector3(3f, 2f, 0f), new Vector3(0.4f, 4f, 0.3f));
                Box("WallW", at + new Vector3(-3f, 2f, 0f), new Vector3(0.4f, 4f, 4f));
                Box("Step", at + new Vector3(-2.075f, 0.15f, 0f), new Vector3(0.35f, 0.3f, 4f));
                WallCrackAI crack = Spawn(at);
                string miss = World.Log.Substring(World.Log.LastIndexOf("WallCrack snap: MISS"));
                foreach (string why in new[] { "name:door", "not flat (gap)", "no room for player", "relaxed name:door", "relaxed no room for player" })
                    Assert.Contains(why + "=", miss);
                Assert.Contains("staying put", miss);
                Assert.True(crack.NetworkObject.IsSpawned);
                Assert.Equal(at, crack.transform.position);
                // a wall over a ledge: too low for the strict pass, taken by the relaxed one
                Vector3 b = at + new Vector3(0f, 0f, 40f);
                Box("WallLow", b + new Vector3(3f, 2f, 0f), new Vector3(0.4f, 4f, 4f));
                Box("Ledge", b + new Vector3(2.5f, 0.25f, 0f), new Vector3(0.6f, 0.5f, 4f));
                Assert.Equal(b.x + 2.78f, Spawn(b).transform.position.x, 2);
                string hit = World.Log.Substring(World.Log.LastIndexOf("WallCrack snap"));
                Assert.Contains("snap (relaxed): HIT 'WallLow'", hit);
                Assert.Contains("bad height=", hit);
                // off 11 Apollo a crack with no wall despawns
                GameHost.LoadLevel(GameHost.Moons[0]);
                int mark = World.Log.Length;
                crack = Spawn(at);
                Assert.Contains("no wall here, despawning", World.Log.Substring(mark));
                Assert.True(crack == null);
            });
        }

        static void Box(string name, Vector3 at, Vector3 size)
        {
            var go = World.InLevel(new GameObject(name) { layer = LayerMask.NameToLayer("Room") });
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
        }

        static WallCrackAI Spawn(Vector3 at)
        {
            var crack = World.Spawn<WallCrackAI>(MoonFeatures.CrackType, at);
            GameHost.RunFrames(0.1f);
            return crack;
        }

        // A round on 11 Apollo with both players in the facility.
        internal static void Round(Action<PlayerControllerB, PlayerControllerB> test)
        {
            World.Boot();
            GameHost.Land();
            PlayerControllerB host = GameHost.Players[0], mate = GameHost.Players[1];
            try
            {
                foreach (PlayerControllerB p in GameHost.Players)
                {
                    p.isInsideFactory = true;
                    p.isInHangarShipRoom = false;
                    p.transform.position = new Vector3(0f, -150f, -6f * p.playerClientId);
                }
                test(host, mate);
            }
            finally
            {
                GameHost.EndRound();
                foreach (PlayerControllerB p in GameHost.Players) World.Revive(p);
            }
        }
    }
}
