using System;
using System.Linq;
using Apollo11Mod.Enemies;
using Apollo11Start;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using S = Apollo11Mod.Enemies.DeanieSettings;

namespace Apollo11Mod.Tests
{
    // The Deanie, spawned as the game spawns it in the facility below 11 Apollo and driven
    // through frames with the local player petting, hitting and leaving it.
    public class DeanieTests
    {
        static readonly Vector3 Nest = new Vector3(-12f, -150f, 0f), Spot = new Vector3(6f, -150f, 0f),
            Near = new Vector3(3f, -150f, 0f);

        [Fact]
        public void DeanieFollowsIsPettedIntoAMonsterCarriesItsVictimHomePetsThemToDeathAndTurnsCute()
        {
            Round(host =>
            {
                S.AffectionThresholdMin = S.AffectionThresholdMax = 45f;
                S.PetDamage = 50;
                DeanieAI d = Spawn(Nest);
                Animator anim = d.creatureAnimator;
                Assert.Contains("threshold 45.0", World.Log);
                // cute: walks up to about FollowDistance from the player
                GameHost.RunFrames(6f);
                Assert.Equal(DeanieAI.StateCute, d.currentBehaviourStateIndex);
                Assert.InRange(Gap(d, host), S.FollowDistance - 0.5f, S.FollowDistance + 0.5f);
                // petting: 20 of 45 shows nothing, ~39 twitches with red eyes, the third transforms
                Pet(d, host);
                Assert.False(anim.GetBool("Twitch"));
                Pet(d, host);
                Assert.True(anim.GetBool("Twitch") && anim.GetBool("RedEyes"));
                Assert.Equal(DeanieAI.StateCute, d.currentBehaviourStateIndex);
                Pet(d, host);
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StateTransforming, 0.1f));
                Assert.True(anim.GetBool("Monster"));
                Assert.Equal(S.MonsterHP, d.enemyHP);
                GameHost.RunFrames(S.TransformDuration - 0.2f);
                Assert.Equal(DeanieAI.StateTransforming, d.currentBehaviourStateIndex);
                // hunts and grabs the player, carries them to the nest, held in its arms
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StateCarry, 1.5f));
                Assert.Same(d, host.inAnimationWithEnemy);
                Assert.Contains("Deanie grabs Host", World.Log);
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StatePetKill, 6f));
                Assert.True(Vector3.Distance(d.transform.position, Nest) < 2f);
                Assert.True(Gap(d, host) < 1f);
                // petted to death: PetDamage every PetTickInterval
                GameHost.RunFrames(S.PetTickInterval + 0.05f);
                Assert.Equal(100 - S.PetDamage, host.health);
                Assert.True(World.Until(() => host.isPlayerDead, S.PetTickInterval + 0.1f));
                Assert.Equal(CauseOfDeath.Crushing, host.causeOfDeath);
                // cute again RevertDelay after the kill
                GameHost.RunFrames(S.RevertDelay - 0.3f);
                Assert.Equal(DeanieAI.StatePetKill, d.currentBehaviourStateIndex);
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StateCute, 0.5f));
                Assert.False(anim.GetBool("Monster") || anim.GetBool("RedEyes"));
                Assert.Null(host.inAnimationWithEnemy);
            });
        }

        [Fact]
        public void AffectionDecaysTheThresholdTransformsRedEyesTimeOutAndHitsCount()
        {
            Round(host =>
            {
                // threshold and decay: 20, drained 15 in 10 s, +20 only twitches; drained to 0
                // the warning goes; two pets in a row reach 38
                S.AffectionThresholdMin = S.AffectionThresholdMax = 38f;
                DeanieAI d = Spawn(Near);
                Animator anim = d.creatureAnimator;
                Pet(d, host);
                GameHost.RunFrames(10f);
                Pet(d, host);
                Assert.Equal(DeanieAI.StateCute, d.currentBehaviourStateIndex);
                Assert.True(anim.GetBool("Twitch"));
                Assert.False(anim.GetBool("RedEyes"));
                GameHost.RunFrames(20f);
                Assert.False(anim.GetBool("Twitch"));
                Pet(d, host);
                Pet(d, host);
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StateTransforming, 0.1f));
                Despawn(d);

                // red eyes (20 of 24) start RedEyeTimer: it transforms with no more petting
                S.AffectionThresholdMin = S.AffectionThresholdMax = 24f;
                S.RedEyeTimer = 2f;
                d = Spawn(Near);
                Pet(d, host);
                GameHost.RunFrames(1.7f);
                Assert.Equal(DeanieAI.StateCute, d.currentBehaviourStateIndex);
                Assert.True(d.creatureAnimator.GetBool("RedEyes"));
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StateTransforming, 0.5f));
                Despawn(d);

                // RedEyeTimer 0: the eyes fade with the affection and it stays cute; a hit on the
                // cute form takes no HP but adds AffectionOnHit, past the threshold
                S.RedEyeTimer = 0f;
                d = Spawn(Near);
                Pet(d, host);
                Assert.True(d.creatureAnimator.GetBool("RedEyes"));
                GameHost.RunFrames(6f);
                Assert.Equal(DeanieAI.StateCute, d.currentBehaviourStateIndex);
                Assert.False(d.creatureAnimator.GetBool("RedEyes"));
                int hp = d.enemyHP;
                d.HitEnemy(1, host, true);
                Assert.Equal(hp, d.enemyHP);
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StateTransforming, 0.1f));
            });
        }

        [Fact]
        public void HitsWhileCarryingDropTheVictimAndStunItAndItCalmsDownWithNobodyInside()
        {
            Round(host =>
            {
                S.CalmDownTime = 3f;
                S.AffectionThresholdMin = S.AffectionThresholdMax = 40f;
                DeanieAI d = Spawn(Nest);
                d.HitEnemy(1, host);   // AffectionOnHit 45 passes 40: it turns, hunts, grabs
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StateCarry, S.TransformDuration + 4f));
                for (int i = 1; i < S.HitsToDrop; i++) d.HitEnemy(1, host, true);
                Assert.Equal(DeanieAI.StateCarry, d.currentBehaviourStateIndex);
                d.HitEnemy(1, host, true);
                Assert.Equal(DeanieAI.StateHunt, d.currentBehaviourStateIndex);
                Assert.Null(host.inAnimationWithEnemy);
                Assert.False(host.inSpecialInteractAnimation);
                Assert.Equal(S.MonsterHP - S.HitsToDrop, d.enemyHP);
                Assert.Contains("Deanie drops its victim", World.Log);
                // stunned StunAfterDrop: stands still while the player walks off, then hunts again
                host.transform.position = d.transform.position + new Vector3(8f, 0f, 0f);
                Vector3 at = d.transform.position;
                GameHost.RunFrames(S.StunAfterDrop - 0.3f);
                Assert.True(Vector3.Distance(at, d.transform.position) < 0.01f);
                GameHost.RunFrames(1f);
                Assert.True(Vector3.Distance(at, d.transform.position) > 2f);
                // the player leaves the facility: cute again after CalmDownTime
                host.isInsideFactory = false;
                GameHost.RunFrames(S.CalmDownTime - 0.3f);
                Assert.Equal(DeanieAI.StateHunt, d.currentBehaviourStateIndex);
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StateCute, 0.6f));
                Assert.False(d.creatureAnimator.GetBool("Monster"));
                Assert.Contains("Deanie calms down", World.Log);
            });
        }

        [Fact]
        public void GiveUpDistanceMaxCarryTimeNoRevertAndKillableSettingsHold()
        {
            Round(host =>
            {
                S.FollowGiveUpDistance = 10f;
                S.MaxCarryTime = 1f;
                S.PetDamage = 100;
                S.RevertAfterKill = S.MonsterKillable = false;
                // following its player at Spot, it stays put once they are 15 away
                DeanieAI d = Spawn(Near);
                GameHost.RunFrames(0.5f);
                Vector3 at = d.transform.position;
                host.transform.position = Nest;
                GameHost.RunFrames(2f);
                Assert.True(Vector3.Distance(at, d.transform.position) < 0.1f);
                // the carry back to the nest (Near) stops after MaxCarryTime: petted to death there
                S.AffectionOnHit = 99f;
                d.HitEnemy(1, host);
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StateCarry, S.TransformDuration + 3f));
                Assert.True(World.Until(() => d.currentBehaviourStateIndex == DeanieAI.StatePetKill, S.MaxCarryTime + 0.3f));
                Assert.True(Vector3.Distance(d.transform.position, Near) > 5f);
                // no revert: it hunts right after the kill
                Assert.True(World.Until(() => host.isPlayerDead, S.PetTickInterval + 0.1f));
                EngineHost.Step(GameHost.Step);
                Assert.Equal(DeanieAI.StateHunt, d.currentBehaviourStateIndex);
                // not killable: any hit leaves it alive; killable: alive at 1 HP, dead at 0
                d.HitEnemy(99, host);
                Assert.False(d.isEnemyDead);
                S.MonsterKillable = true;
                d.HitEnemy(S.MonsterHP - 1, host);
                Assert.False(d.isEnemyDead);
                d.HitEnemy(1, host);
                Assert.True(d.isEnemyDead);
            });
        }

        // A round on 11 Apollo with the local player inside the facility at Spot; the Deanie's
        // settings and the player are restored and the round ended afterwards.
        static void Round(Action<PlayerControllerB> test)
        {
            World.Boot();
            var fields = typeof(S).GetFields();
            object[] saved = fields.Select(f => f.GetValue(null)).ToArray();
            PlayerControllerB host = GameHost.LocalPlayer;
            GameHost.Land();
            try
            {
                host.isInsideFactory = true;
                host.isInHangarShipRoom = false;
                host.transform.position = Spot;
                test(host);
            }
            finally
            {
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
                GameHost.EndRound();
                World.Revive(host);
            }
        }

        // As the game spawns an enemy; its Start runs on the next frame.
        static DeanieAI Spawn(Vector3 at)
        {
            var d = World.Spawn<DeanieAI>(DeanieRegistration.DeanieType, at);
            EngineHost.Step(GameHost.Step);
            return d;
        }

        static void Despawn(DeanieAI d) => d.NetworkObject.Despawn(true);

        // The player holds interact on the pet trigger until the hold completes, then interacts.
        static void Pet(DeanieAI d, PlayerControllerB p)
        {
            while (!d.petTrigger.HoldInteractionFill(GameHost.Step)) EngineHost.Step(GameHost.Step);
            d.petTrigger.Interact(p.transform);
            EngineHost.Step(GameHost.Step);
        }

        static float Gap(DeanieAI d, PlayerControllerB p) => Vector3.Distance(d.transform.position, p.transform.position);
    }
}
