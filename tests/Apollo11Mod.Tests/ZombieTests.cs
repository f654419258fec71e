/*
 * Each test runs a round on 11 Apollo through Round, which boots the shared start once, lands,
 * places the host in the facility and the crewmate outside, then hands both players to the test
 * body. The finally block restores MaxTotal, the host's suit and redirect, ends the round and
 * revives every player, so tests can run one after another against the same global game state.
 * Zombies come from World.Spawn and advance only as frames are stepped.
 */
using System;
using System.Linq;
using Apollo11Mod.Enemies;
using Apollo11Start;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using S = Apollo11Mod.Enemies.ZombieSettings;

namespace Apollo11Mod.Tests
{
    // The Zombie, spawned as the game spawns it in the facility below 11 Apollo, walking
    // at the players through frames.
    public class ZombieTests
    {
        [Fact]
        public void ZombieChasesTheNearestPlayerOnItsSideKillsOnContactAndTheVictimRisesInTheirSuit()
        {
            Round((host, mate) =>
            {
                ZombieAI z = Spawn(new Vector3(-10f, -150f, 0f));
                // the crewmate is nearer but outside: the host is chased
                GameHost.RunFrames(1f);
                // Spawned at x = -10, the crewmate at -6 is 4 units away and the host at 8 is 18,
                // so the choice must turn on the inside/outside side, not distance.
                Assert.Equal(ZombieAI.StateChase, z.currentBehaviourStateIndex);
                Assert.Same(host, z.targetPlayer);
                Assert.True(World.Until(() => host.isPlayerDead, 12f));
                Assert.Equal(CauseOfDeath.Mauling, host.causeOfDeath);
                // the victim rises where they died, in their suit paled
                GameHost.RunFrames(0.1f);
                // Alive skips dead zombies, so after the kill exactly one live zombie besides the
                // original proves the host rose.
                ZombieAI risen = Alive().Single(a => a != z);
                Assert.True(Vector3.Distance(risen.transform.position, host.transform.position) < 0.5f);
                Assert.Same(risen, host.redirectToEnemy);
                Material suit = GameHost.Round.unlockablesList.unlockables[host.currentSuitID].suitMaterial;
                // The expected colour is the suit material's base colour scaled by the risen
                // zombie's paleTint.
                Assert.Equal(suit.GetColor("_BaseColor") * risen.paleTint, risen.suitRenderers[0].sharedMaterial.GetColor("_BaseColor"));
                // HP from the settings; it dies to that many hits
                Assert.Equal(S.MaxHP, risen.enemyHP);
                // MaxHP - 1 hits of one damage must leave it alive; the next hit kills it.
                for (int i = 1; i < S.MaxHP; i++) risen.HitEnemy(1, mate);
                Assert.False(risen.isEnemyDead);
                risen.HitEnemy(1, mate);
                Assert.True(risen.isEnemyDead);
            });
        }

        [Fact]
        public void AtMaxTotalZombiesTheVictimStaysDead()
        {
            Round((host, mate) =>
            {
                S.MaxTotal = 1;
                // At x = 4 the zombie starts 4 units from the host, so the kill comes within the 6
                // seconds allowed.
                ZombieAI z = Spawn(new Vector3(4f, -150f, 0f));
                Assert.True(World.Until(() => host.isPlayerDead, 6f));
                GameHost.RunFrames(0.5f);
                Assert.Contains("cap 1 reached, victim does not rise", World.Log);
                // With the cap at 1, the spawner itself fills it, so only it may remain alive.
                Assert.Equal(new[] { z }, Alive());
            });
        }

        [Fact]
        public void MovedWithoutItsAgentAsOnAClientTheZombieSteps()
        {
            Round((host, mate) =>
            {
                FootstepSurface[] surfaces = StartOfRound.Instance.footstepSurfaces;
                AudioClip step = AudioClip.Create("Step", 1, 1, 16000, false);
                StartOfRound.Instance.footstepSurfaces = new[] { new FootstepSurface { clips = new[] { step } } };
                try
                {
                    ZombieAI z = Spawn(new Vector3(-10f, -150f, 0f));
                    // Disabling the agent moves the body the way a client sees it, by position
                    // alone.
                    z.agent.enabled = false;
                    for (int i = 0; i < 10; i++)
                    {
                        // Ten steps of 0.02 move it 0.2 units in all, which must be enough to play
                        // a step.
                        z.transform.position += Vector3.right * 0.02f;
                        EngineHost.Step(GameHost.Step);
                    }
                    // The only footstep clip is the one installed above, so a play of it proves
                    // the step came from this movement.
                    Assert.Contains(z.movementAudio.Played, p => p.Clip == step);
                }
                finally { StartOfRound.Instance.footstepSurfaces = surfaces; }
            });
        }

        static ZombieAI[] Alive() => UnityEngine.Object.FindObjectsOfType<ZombieAI>().Where(a => !a.isEnemyDead).ToArray();

        static ZombieAI Spawn(Vector3 at) => World.Spawn<ZombieAI>(ZombieRegistration.ZombieType, at);

        // A round on 11 Apollo: the host in the facility in the last suit of the rack, the
        // crewmate on the surface.
        static void Round(Action<PlayerControllerB, PlayerControllerB> test)
        {
            World.Boot();
            int max = S.MaxTotal;
            PlayerControllerB host = GameHost.Players[0], mate = GameHost.Players[1];
            GameHost.Land();
            try
            {
                // The last unlockable with a suit material is taken as the host's suit, so the
                // colour check uses a suit other than index 0, which is restored afterwards.
                host.currentSuitID = GameHost.Round.unlockablesList.unlockables.FindLastIndex(u => u.suitMaterial != null);
                host.isInsideFactory = true;
                host.isInHangarShipRoom = mate.isInHangarShipRoom = false;
                host.transform.position = new Vector3(8f, -150f, 0f);
                mate.transform.position = new Vector3(-6f, -150f, 0f);
                test(host, mate);
            }
            finally
            {
                // MaxTotal is static settings state shared by all tests, so it goes back to the
                // value saved before the body ran.
                S.MaxTotal = max;
                host.currentSuitID = 0;
                host.redirectToEnemy = null;
                GameHost.EndRound();
                foreach (PlayerControllerB p in GameHost.Players) World.Revive(p);
            }
        }
    }
}
