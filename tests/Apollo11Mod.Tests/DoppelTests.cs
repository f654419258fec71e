using System;
using System.Linq;
using Apollo11Mod.Enemies;
using Apollo11Start;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Apollo11Mod.Enemies.DoppelAI;
using S = Apollo11Mod.Enemies.DoppelSettings;

namespace Apollo11Mod.Tests
{
    // The Doppel, spawned as the game does in the facility below 11 Apollo, driven through
    // frames with the players moving, looking, speaking and swinging.
    public class DoppelTests
    {
        // the facility floor (AI nodes every 6 m from -12 to 12)
        static Vector3 At(float x, float z) => new Vector3(x, -150f, z);
        static readonly Vector3 Corner = At(-9f, -9f), Far = At(9f, 9f), Front = At(-9f, -3f);

        [Fact]
        public void DoppelIdlesSneaksUpHitsAndSpeaksTheCopiedVoice()
        {
            Round((host, crew) =>
            {
                S.VoiceIntervalMin = S.VoiceIntervalMax = 2f;
                S.MimicVoiceVolume = 0.8f;
                S.HitCooldown = 30f;
                Say();
                DoppelAI d = Spawn(Far, crew);
                // watched: idles FollowDistance from the group, with the flashlight
                Look(host, d, 0f);
                GameHost.RunFrames(4f);
                host.transform.position = At(-3f, -9f);
                Look(host, d, 0f);
                GameHost.RunFrames(3f);
                Is(d, StateIdle);
                Assert.InRange(Gap(d, host), S.FollowDistance - 0.5f, S.FollowDistance + 0.5f);
                Assert.True(d.flashlightModel.activeSelf && !d.shovelModel.activeSelf);
                Assert.Equal(S.WalkSpeed, d.agent.speed);
                // unobserved: sneaks up with the shovel, crouches close in and hits
                Look(host, d, 180f);
                Assert.True(Reaches(d, StateApproach, 0.5f));
                Assert.True(d.shovelModel.activeSelf && !d.flashlightModel.activeSelf);
                Assert.Equal(S.ApproachSpeed, d.agent.speed);
                Assert.True(Reaches(d, StateCrouch, 2f));
                Assert.True(d.creatureAnimator.GetBool("Crouching"));
                Assert.Equal(S.CrouchSpeed, d.agent.speed);
                Assert.True(World.Until(() => host.health == 100 - S.ShovelDamage, 3f));
                Is(d, StateIdle);
                // it spoke the host's recorded line, at MimicVoiceVolume
                AudioClip line = DoppelVoice.Random(0).Clip;
                Assert.NotEmpty(d.creatureVoice.Played);
                Assert.All(d.creatureVoice.Played, p => Assert.True(p.Clip == line && p.Volume == 0.8f));
            });
        }

        [Fact]
        public void OnlyAnInsidePlayerLookingWithinTheFovKeepsItIdle()
        {
            Round((host, crew) =>
            {
                DoppelAI d = Spawn(Front, crew);
                Look(host, d, 40f);
                GameHost.RunFrames(2f);
                Is(d, StateIdle);
                Look(host, d, 50f);
                Assert.True(Reaches(d, StateApproach, 0.5f));
                // looked at again: back to the group
                Look(host, d, 0f);
                Assert.True(Reaches(d, StateIdle, 0.5f));
                // a crewmate looking counts only while inside
                Look(host, d, 180f);
                crew.transform.position = At(-6f, -9f);
                crew.isInsideFactory = true;
                Look(crew, d, 0f);
                GameHost.RunFrames(1f);
                Is(d, StateIdle);
                crew.isInsideFactory = false;
                Assert.True(Reaches(d, StateApproach, 0.5f));
            });
        }

        [Fact]
        public void AVisibleWindUpInRangeOrAHitWithHpLeftMakesItFlee()
        {
            Round((host, crew) =>
            {
                DoppelAI d = Spawn(Front, crew);
                Look(host, d, 0f);
                Shovel shovel = Swing(host);
                // out of ThreatRange (6 m > 5 m); in range but no wind-up; behind a wall
                shovel.reelingUp = true;
                GameHost.RunFrames(1f);
                Is(d, StateIdle);
                S.ThreatRange = 8f;
                shovel.reelingUp = false;
                GameHost.RunFrames(1f);
                Is(d, StateIdle);
                var wall = World.InLevel(new GameObject("Wall") { layer = LayerMask.NameToLayer("Room") });
                wall.transform.position = Corner + new Vector3(0f, 2f, 3f);
                wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
                shovel.reelingUp = true;
                GameHost.RunFrames(1f);
                Is(d, StateIdle);
                wall.SetActive(false);
                Assert.True(Reaches(d, StateFlee, 0.5f));
                Assert.Equal(S.FleeSpeed, d.agent.speed);
                shovel.reelingUp = false;

                // hits: MaxHP is its health; with FleeWhenAttacked off it stands its ground
                d = Spawn(Front, crew);
                Assert.Equal(S.MaxHP, d.enemyHP);
                S.FleeWhenAttacked = false;
                d.HitEnemy(1, host);
                shovel.reelingUp = true;
                GameHost.RunFrames(1f);
                Is(d, StateIdle);
                Assert.Equal(S.MaxHP - 1, d.enemyHP);
                S.FleeWhenAttacked = true;
                shovel.reelingUp = false;
                d.HitEnemy(1, host);
                Is(d, StateFlee);
                // the last HP kills it
                d.HitEnemy(S.MaxHP - 2, host);
                Assert.True(d.isEnemyDead);
            });
        }

        [Fact]
        public void ItHidesAtTheNearestFarSpotForHideSecondsThenReturns()
        {
            Round((host, crew) =>
            {
                S.HideSecondsMin = 2f;
                S.HideSecondsMax = 3f;
                // only (0, 12) is FleeDistance from both players inside
                crew.transform.position = At(9f, -9f);
                crew.isInsideFactory = true;
                DoppelAI d = Spawn(Front, crew);
                d.HitEnemy(1, host);
                Assert.True(Reaches(d, StateHide, 6f));
                Assert.True(Vector3.Distance(d.transform.position, At(0f, 12f)) < 1.5f);
                Vector3 at = d.transform.position;
                GameHost.RunFrames(S.HideSecondsMin - 0.1f);
                Is(d, StateHide);
                Assert.True(Vector3.Distance(at, d.transform.position) < 0.01f);
                Assert.True(Reaches(d, StateIdle, S.HideSecondsMax - S.HideSecondsMin + 0.3f));
                Assert.True(World.Until(() => d.transform.position.z < 1f, 4f));
                // no spot that far: the one farthest from its nearest player
                S.FleeDistance = 80f;
                crew.isInsideFactory = false;
                d.HitEnemy(1, host);
                Assert.True(Reaches(d, StateHide, 8f));
                Assert.True(Vector3.Distance(d.transform.position, At(12f, 12f)) < 1.5f);
            });
        }

        [Fact]
        public void ItSpeaksARecordedClipElseRadioMoreOftenNearPlayers()
        {
            Round((host, crew) =>
            {
                S.VoiceIntervalMin = S.VoiceIntervalMax = 1f;
                S.MimicVoiceVolume = 0.5f;
                host.isInsideFactory = false;
                DoppelAI d = Spawn(Far, host);
                // the copied crewmate has no clip yet: radio, also while the host has one
                Assert.Equal("DoppelRadio", Next(d).Clip.name);
                Say();
                var radio = Next(d);
                Assert.Equal("DoppelRadio", radio.Clip.name);
                // VoiceUseOwnOnly: the local player's own clip at MimicVoiceVolume
                S.VoiceUseOwnOnly = true;
                var own = Next(d);
                Assert.Same(DoppelVoice.Random(0).Clip, own.Clip);
                Assert.Equal(0.5f, own.Volume);
                // mimic off: radio
                S.EnableVoiceMimic = false;
                Assert.Equal("DoppelRadio", Next(d).Clip.name);
                // the interval; x NearPlayerIntervalMultiplier with a player within 12 m
                Assert.InRange(Next(d).Time - radio.Time, 2.9f, 3.1f);
                float t = Next(d).Time;
                host.transform.position = At(3f, 9f);
                Assert.InRange(Next(d).Time - t, 0.45f, 0.55f);
            });
        }

        // A round on 11 Apollo: host inside at Corner, crewmate in the ship; no voice clips. All
        // restored afterwards.
        static void Round(Action<PlayerControllerB, PlayerControllerB> test)
        {
            World.Boot();
            var fields = typeof(S).GetFields();
            object[] saved = fields.Select(f => f.GetValue(null)).ToArray();
            PlayerControllerB[] both = { GameHost.LocalPlayer, GameHost.Players[1] };
            PlayerControllerB host = both[0], crew = both[1];
            GameHost.Land();
            DoppelVoice.Init();
            try
            {
                host.isInsideFactory = true;
                host.isInHangarShipRoom = false;
                host.transform.position = Corner;
                test(host, crew);
            }
            finally
            {
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
                host.DropAllHeldItems();
                GameHost.EndRound();
                DoppelVoice.Init();
                foreach (PlayerControllerB p in both) World.Revive(p);
            }
        }

        // Spawned as the game does; its Start (next frame) copies the other, connected player.
        static DoppelAI Spawn(Vector3 at, PlayerControllerB absent)
        {
            int mark = World.Log.Length;
            absent.isPlayerControlled = false;
            var d = World.Spawn<DoppelAI>(DoppelRegistration.DoppelType, at);
            EngineHost.Step(GameHost.Step);
            absent.isPlayerControlled = true;
            Assert.Contains($"Doppel copies player {1 - (int)absent.playerClientId}", World.Log.Substring(mark));
            return d;
        }

        // The player's camera turned degrees (about up) off the Doppel's body.
        static void Look(PlayerControllerB p, DoppelAI d, float degrees)
        {
            Transform cam = p.gameplayCamera.transform;
            cam.rotation = Quaternion.LookRotation(Quaternion.AngleAxis(degrees, Vector3.up) * (d.transform.position + Vector3.up - cam.position));
        }

        // A shovel spawned and picked up by the player.
        static Shovel Swing(PlayerControllerB p)
        {
            var no = new GameObject("Shovel").AddComponent<NetworkObject>();
            Shovel s = no.gameObject.AddComponent<Shovel>();
            no.Spawn();
            p.GrabObjectClientRpc(true, no);
            return s;
        }

        // The host says a 1.5 s line into the microphone (48 kHz), recorded the next frame.
        static void Say()
        {
            float[] mic = new float[96000];
            for (int i = 0; i < 72000; i++) mic[i] = 0.2f * Mathf.Sin(i * 0.06f);
            GameHost.Round.voiceChatModule.DeliverMicrophoneAudio(mic, 48000);
            int before = DoppelVoice.CountFor(0);
            EngineHost.Step(GameHost.Step);
            Assert.Equal(before + 1, DoppelVoice.CountFor(0));
        }

        static AudioSource.PlayedSound Next(DoppelAI d)
        {
            int n = d.creatureVoice.Played.Count();
            Assert.True(World.Until(() => d.creatureVoice.Played.Count() > n, 4f));
            return d.creatureVoice.Played.Last();
        }

        static float Gap(DoppelAI d, PlayerControllerB p) => Vector3.Distance(d.transform.position, p.transform.position);

        static void Is(DoppelAI d, int state) => Assert.Equal(state, d.currentBehaviourStateIndex);

        static bool Reaches(DoppelAI d, int state, float seconds) => World.Until(() => d.currentBehaviourStateIndex == state, seconds);
    }
}
