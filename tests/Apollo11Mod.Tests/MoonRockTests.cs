/*
 * Takes the Moon Rock enemy through its whole life. This covers the prefab contents after
 * start-up, placement at landing, sleeping until an hour, and waking on the clock, on a hit or
 * when a player is near. It also covers a throw that hurts the host, death, removing itself away
 * from the moon, and cleanup of rocks and loose rock objects on four different triggers. Round
 * wraps every test: it places one boulder, sets throw spread to zero and moves the host out of the
 * ship room, and it restores these afterwards. Land and the log-mark pattern keep only the log
 * lines written during one step, and Hour sets the game clock directly.
 */
using System;
using System.Linq;
using Apollo11Mod.Enemies;
using Apollo11Start;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The Moon Rock, built at start-up, placed on 11 Apollo's surface at landing
    // and spawned as the game spawns enemies, with the host outside through frames; its cleanup.
    public class MoonRockTests
    {
        [Fact]
        public void MoonRockIsBuiltPlacedSleepsUntilTheHourThenThrowsAtThePlayerAndCrumbles()
        {
            Round(host =>
            {
                // built at start-up from the embedded model, with generated sounds
                MoonRockAI prefab = MoonRockRegistration.RockType.enemyPrefab.GetComponent<MoonRockAI>();
                Assert.Equal(6, prefab.bones.Length);
                Assert.True(prefab.rumbleClip.samples > 0 && prefab.pebbles.Length > 0);
                // its materials from the bundle's HDRP/Lit ones, with the embedded textures and the glow
                Assert.Equal(("Apollo11_MoonRockAlbedo", "Apollo11_MoonRockNormal"),
                    (prefab.rockMaterial.GetTexture("_BaseColorMap")?.name, prefab.rockMaterial.GetTexture("_NormalMap")?.name));
                // The emissive colour is the orange base colour multiplied by 600.
                Assert.Equal(new Color(1f, 0.45f, 0.08f) * 600f, prefab.glowMaterial.GetColor("_EmissiveColor"));
                // one boulder placed on the surface at landing, asleep until 15:00
                Assert.Contains("[MoonRock] placed 1/1 boulders", Land());
                MoonRockAI rock = Rocks().Single();
                host.transform.position = rock.transform.position + new Vector3(15f, 0f, 0f);
                // At 14.9 the rock must stay dormant through 2 s of frames, and it must wake once
                // the clock passes 15:00 within the 9 s that Until is given.
                Hour(14.9f);
                GameHost.RunFrames(2f);
                Assert.Equal(MoonRockAI.StateDormant, rock.currentBehaviourStateIndex);
                Assert.Equal("Boulder", rock.scan.headerText);
                Assert.True(rock.solid.enabled);
                Assert.True(World.Until(() => rock.currentBehaviourStateIndex == MoonRockAI.StateAwake, 9f));
                // it stands up and throws; the rock lands on the player
                Assert.True(World.Until(() => host.health < 100, 15f));
                // Zero throw spread makes the throw land, so health drops by exactly one
                // ThrowDamage.
                Assert.Equal(100 - MoonRockSettings.ThrowDamage, host.health);
                Assert.Equal("Moon Rock", rock.scan.headerText);
                // Once awake, the scan label changes and the solid collider is turned off.
                Assert.False(rock.solid.enabled);
                // killed, it crumbles where it stands
                rock.HitEnemy(MoonRockSettings.MaxHP, host);
                Assert.True(rock.isEnemyDead);
                GameHost.RunFrames(1.5f);
                // After 1.5 s the first bone has sunk 0.35 m below its rest position, within 1 cm.
                Assert.True(Vector3.Distance(rock.restPos[0] + Vector3.down * 0.35f, rock.bones[0].localPosition) < 0.01f);
            });
        }

        [Fact]
        public void AHitWakesADormantRockALateOneWaitsForANearPlayerAndOffApolloItRemovesItself()
        {
            Round(host =>
            {
                Land();
                MoonRockAI rock = Rocks().Single();
                GameHost.RunFrames(1f);
                Assert.Equal(MoonRockAI.StateDormant, rock.currentBehaviourStateIndex);
                // One point of damage is enough to wake a dormant rock.
                rock.HitEnemy(1, host);
                GameHost.RunFrames(0.5f);
                Assert.Equal(MoonRockAI.StateAwake, rock.currentBehaviourStateIndex);
                // spawned after the hour: asleep until a player comes within WakeRadius
                Hour(16f);
                host.transform.position = new Vector3(150f, 0f, 150f);
                // The rock spawns WakeRadius + 5 m from the host. Moving the host 10 m toward it
                // leaves it WakeRadius − 5 m away, inside the radius.
                MoonRockAI late = Spawn(host.transform.position + new Vector3(0f, 0f, MoonRockSettings.WakeRadius + 5f));
                GameHost.RunFrames(1f);
                Assert.Equal(MoonRockAI.StateDormant, late.currentBehaviourStateIndex);
                host.transform.position += new Vector3(0f, 0f, 10f);
                GameHost.RunFrames(0.5f);
                Assert.Equal(MoonRockAI.StateAwake, late.currentBehaviourStateIndex);
                // off 11 Apollo it goes at once
                GameHost.LoadLevel(GameHost.Moons[0]);
                int mark = World.Log.Length;
                MoonRockAI off = Spawn(Vector3.zero);
                GameHost.RunFrames(0.1f);
                // Unity's == counts a destroyed object as null, so this checks that the rock
                // destroyed itself.
                Assert.True(off == null);
                Assert.Contains("Moon Rock spawned outside 11 Apollo; removing it.", World.Log.Substring(mark));
            });
        }

        [Fact]
        public void TransformTimeReadsClockTimesHoursAndAmPm()
        {
            // Examples: "3:30 pm" gives 15 + 0.5 = 15.5, "12am" gives 0, "12pm" gives 12 and "30"
            // gives 24. Text that cannot be read, such as "noon", a three-part "1:2:3" or a blank,
            // returns the default of 7.
            foreach (var (s, h) in new[] { ("15:00", 15f), ("3pm", 15f), ("3:30 pm", 15.5f), ("12am", 0f), ("12pm", 12f),
                         ("9.5", 9.5f), ("30", 24f), ("noon", 7f), ("1:2:3", 7f), (" ", 7f) })
                Assert.Equal(h, MoonRockRegistration.ParseHour(s, 7f), 3);
        }

        [Fact]
        public void RocksAndLooseRockObjectsGoWhenTheShipLeavesTheRoundEndsTheSceneUnloadsOrTheHostDisconnects()
        {
            Round(host =>
            {
                // Each check lands, collects every rock GameObject and loose rock object, runs the
                // trigger and steps one frame. It expects all of them destroyed and one cleanup
                // line naming the reason. If the moon scene is still loaded, it unloads it so the
                // next check can land again.
                void Check(string why, Action act)
                {
                    Land();
                    UnityEngine.Object[] all = Rocks().Select(r => r.gameObject).Concat(MoonRockCleanup.Loose).ToArray();
                    // More than one object means loose rock objects exist as well as the single
                    // golem.
                    Assert.True(all.Length > 1);
                    int before = World.Log.Length;
                    act();
                    EngineHost.Step(GameHost.Step);
                    Assert.All(all, o => Assert.True(o == null));
                    Assert.Contains($"[MoonRock] cleanup ({why}): 1 golem(s)", World.Log.Substring(before));
                    if (GameHost.MoonScene.isLoaded) EngineHost.UnloadScene(GameHost.MoonScene);
                }
                Check("UnloadSceneObjectsEarly", () => GameHost.Round.ShipHasLeft());
                Check("DespawnPropsAtEndOfRound", () => GameHost.Manager.DespawnPropsAtEndOfRound());
                Check("scene unloaded: Apollo11Level", () => EngineHost.UnloadScene(GameHost.MoonScene));
                Check("disconnect", () =>
                {
                    // After the disconnect the host and client 1 are started again, so the next
                    // check and later tests have a session.
                    GameHost.Game.Disconnect();
                    GameHost.Network.StartHost();
                    GameHost.Network.AddClient(1);
                });
            });
        }

        /// <summary>
        /// Destroyed rocks can stay in the tracked list, so they are filtered out.
        /// </summary>
        static MoonRockAI[] Rocks() => MoonRockCleanup.Rocks.Where(r => r != null).ToArray();

        // A landing on 11 Apollo; returns what it logged.
        static string Land()
        {
            int mark = World.Log.Length;
            GameHost.Land();
            GameHost.RunFrames(0.1f);
            return World.Log.Substring(mark);
        }

        static MoonRockAI Spawn(Vector3 at) => World.Spawn<MoonRockAI>(MoonRockRegistration.RockType, at);

        // Sets the day clock to the hour (6 AM is 0).
        static void Hour(float h)
        {
            TimeOfDay t = TimeOfDay.Instance;
            // Example: 15:00 gives (15 − 6) / numberOfHours. currentDayTime is derived from it so
            // the two clock values agree.
            t.normalizedTimeOfDay = (h - 6f) / t.numberOfHours;
            t.currentDayTime = t.normalizedTimeOfDay * t.totalTime;
        }

        // One boulder placed per landing, throws aimed true; the host outside.
        static void Round(Action<PlayerControllerB> test)
        {
            World.Boot();
            PlayerControllerB host = GameHost.Players[0];
            // The three settings are saved as one tuple and restored together in finally.
            var saved = (MoonRockRegistration.PlacedMin, MoonRockRegistration.PlacedMax, MoonRockSettings.ThrowSpread);
            MoonRockRegistration.PlacedMin = MoonRockRegistration.PlacedMax = 1;
            MoonRockSettings.ThrowSpread = 0f;
            host.isInHangarShipRoom = false;
            try { test(host); }
            finally
            {
                (MoonRockRegistration.PlacedMin, MoonRockRegistration.PlacedMax, MoonRockSettings.ThrowSpread) = saved;
                // EndRound is used only while the moon scene is loaded; otherwise the ship leaving
                // ends the round.
                if (GameHost.MoonScene.isLoaded) GameHost.EndRound();
                else GameHost.Round.ShipHasLeft();
                // Every player is revived, because a throw may have hurt the host.
                foreach (PlayerControllerB p in GameHost.Players) World.Revive(p);
            }
        }
    }
}
