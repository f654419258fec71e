/*
 * Drives DoppelVoice through recording, chunking and relaying by feeding synthetic microphone
 * buffers to the voice chat and reading back the messages that the fake network managers record.
 * The first test follows one phrase from the host down to a client, from a client up to the
 * server, and through the server's relay. The second checks where phrases are cut and which are
 * dropped, and the third sends hand-built chunks straight to the server. Each test calls
 * DoppelVoice.Init before it starts and again in finally, and it restores the settings, network
 * singleton and local player it changed, because all of them are shared statics.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Apollo11Mod.Enemies;
using Apollo11Start;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Apollo11Mod.Tests
{
    // The microphone's phrases become clips per player; own clips travel as mu-law chunks
    // through the server, which stamps the sender, relays and reassembles them.
    public class DoppelVoiceTests
    {
        /// <summary>
        /// Every chunk travels under this custom message name, and Sent keeps only messages with
        /// it, so other traffic is ignored.
        /// </summary>
        const string Msg = "Apollo11_DoppelVoiceChunk";

        /// <summary>The microphone: 20 ms buffers of a 48 kHz tone of amplitude amp handed to the
        /// voice chat, one frame each (the runner's Update polls the recorder).</summary>
        static void Speak(float seconds, float amp)
        {
            // The frame count is seconds divided by GameHost.Step, rounded, so one buffer covers
            // one step.
            for (int f = 0; f < Mathf.RoundToInt(seconds / GameHost.Step); f++)
            {
                var s = new float[960];
                // A sine of 0.2 radians per sample, about 1.5 kHz at 48 kHz; amp 0 gives pure
                // silence, which is how these tests end a phrase.
                for (int i = 0; i < s.Length; i++) s[i] = amp * Mathf.Sin(i * 0.2f);
                GameHost.Round.voiceChatModule.DeliverMicrophoneAudio(s, 48000);
                // Stepping the engine after each buffer lets the recorder poll it before the next
                // buffer arrives.
                EngineHost.Step(GameHost.Step);
            }
        }

        static SentMessage[] Sent(NetworkManager nm) => nm.CustomMessagingManager.SentMessages.Where(m => m.Name == Msg).ToArray();

        [Fact]
        public void SpokenPhrasesBecomeClipsThatTravelAsChunksThroughTheServer()
        {
            World.Boot();
            GameHost.RunFrames(GameHost.Step);
            var host = GameHost.Network;
            NetworkManager client = null;
            try
            {
                DoppelVoice.Init();
                // Cleared so that only the chunks of the phrase below are counted.
                host.CustomMessagingManager.SentMessages.Clear();
                // the host's phrase: a clip of player 0, sent straight to client 1
                Speak(1.5f, 0.3f);
                // The silence after the tone ends the phrase, so the clip is stored and sent.
                Speak(2.1f, 0f);
                Assert.Equal(1, DoppelVoice.CountFor(0));
                var down = Sent(host);
                // Two chunks for one 1.5 s clip: at 16 kHz that is up to 24000 one-byte samples,
                // and a chunk of 12001 data bytes is rejected in the third test.
                Assert.Equal(2, down.Length);
                Assert.All(down, m => Assert.Equal(new ulong[] { 1 }, m.Targets));
                Assert.Equal(0, BitConverter.ToInt32(down[0].Bytes, 0));
                // The header is laid out as Chunk builds it: sender at 0, clip id at 4, total
                // samples at 8, sequence at 12, chunk count at 14 and data length at 16; so the
                // second message is sequence 1 of 2.
                Assert.Equal(new short[] { 1, 2 }, new[] { BitConverter.ToInt16(down[1].Bytes, 12), BitConverter.ToInt16(down[1].Bytes, 14) });

                // client 1's own process: its phrase goes up to the server only
                client = new GameObject("ClientNetwork").AddComponent<NetworkManager>();
                // A second manager started as client 1 plays client 1's own process; with local
                // player 1 and a fresh Init, phrases are filed under player 1.
                client.StartClient(1);
                GameHost.Game.localPlayerController = GameHost.Players[1];
                DoppelVoice.Init();
                Speak(1.5f, 0.3f);
                Speak(2.1f, 0f);
                var up = Sent(client);
                Assert.NotEmpty(up);
                // A client sends its chunks to the server only, never to other clients directly.
                Assert.All(up, m => Assert.Equal(new ulong[] { NetworkManager.ServerClientId }, m.Targets));
                int cid = BitConverter.ToInt32(up[0].Bytes, 4);
                // Copied so the final comparison uses the samples as recorded here.
                float[] spoken = (float[])DoppelVoice.Get(1, cid).Samples.Clone();
                // A tone of amplitude 0.3 comes out with a peak near 0.88, so the clip is scaled
                // to a fixed peak rather than kept at the spoken level.
                Assert.InRange(spoken.Max(), 0.85f, 0.91f); // peak-normalised

                // the server gets the chunks (claiming player 7), stamps player 1, relays to client 2
                host.SetSingleton();
                GameHost.Game.localPlayerController = GameHost.Players[0];
                DoppelVoice.Init();
                // Client 2 gives the relay a target other than the sender.
                host.AddClient(2);
                host.CustomMessagingManager.SentMessages.Clear();
                foreach (var m in up)
                {
                    byte[] b = (byte[])m.Bytes.Clone();
                    // Writes 7 into the sender field while Deliver still names client 1, to show
                    // that the server ignores the claimed id.
                    BitConverter.TryWriteBytes(b.AsSpan(0, 4), 7);
                    host.CustomMessagingManager.Deliver(Msg, 1, b);
                }
                var relayed = Sent(host);
                Assert.Equal(up.Length, relayed.Length);
                // Relayed to client 2 only, not back to client 1, which sent it.
                Assert.All(relayed, m => Assert.Equal(new ulong[] { 2 }, m.Targets));
                // Each relayed chunk carries 1, the id the server stamps from the real sender.
                Assert.All(relayed, m => Assert.Equal(1, BitConverter.ToInt32(m.Bytes, 0)));
                Assert.Null(DoppelVoice.Get(7, cid));
                var got = DoppelVoice.Get(1, cid);
                Assert.Equal(spoken.Length, got.Samples.Length);
                // Each sample survives the mu-law round trip within 0.03.
                Assert.All(spoken.Zip(got.Samples), p => Assert.True(Math.Abs(p.First - p.Second) < 0.03f));
                // Clips play at 16 kHz, with one played sample per received sample.
                Assert.Equal((16000, spoken.Length), (got.Clip.frequency, got.Clip.samples));
            }
            finally
            {
                // Returns the host to the singleton and local player 0, drops client 2 and the
                // client manager, and re-inits; the last frame lets the destroy take effect.
                host.SetSingleton();
                host.RemoveClient(2);
                GameHost.Game.localPlayerController = GameHost.Players[0];
                if (client != null) UnityEngine.Object.Destroy(client.gameObject);
                DoppelVoice.Init();
                GameHost.RunFrames(GameHost.Step);
            }
        }

        [Fact]
        public void VoiceActivityCutsPhrasesAtSilenceAndMaxLengthAndDropsShortQuietOrMutedOnes()
        {
            World.Boot();
            // Saved here and restored in finally, because DoppelSettings are shared statics.
            bool onlyTx = DoppelSettings.RecordOnlyWhileTransmitting, share = DoppelSettings.ShareVoiceClips;
            // Recording ignores mute, and with sharing off no chunks are sent, so only the log
            // shows the clips.
            DoppelSettings.RecordOnlyWhileTransmitting = false;
            DoppelSettings.ShareVoiceClips = false;
            try
            {
                DoppelVoice.Init();
                int from = World.Log.Length;
                Speak(0.5f, 0.3f); Speak(0.5f, 0f);     // shorter than MinClipLength
                Speak(2f, 0.005f);                      // below the activity threshold
                Speak(1.2f, 0.3f); Speak(0.5f, 0f);     // a phrase; its trailing silence trimmed
                Speak(4.5f, 0.3f); Speak(0.5f, 0f);     // cut at MaxClipLength; the 0.5 s rest dropped
                // Lengths are read from the log lines for recorded own clips, counting only lines
                // written since from.
                var lengths = Regex.Matches(World.Log.Substring(from), @"recorded own clip #\d+ ([\d.]+)s").Select(m => m.Groups[1].Value);
                Assert.Equal(new[] { "1.20", "4.00" }, lengths);
                // recording only while transmitting: a muted microphone gives nothing
                DoppelSettings.RecordOnlyWhileTransmitting = true;
                GameHost.Round.voiceChatModule.IsMuted = true;
                Speak(1.5f, 0.3f); Speak(0.5f, 0f);
                // Still the two earlier clips: with recording tied to transmitting, the muted
                // phrase adds none.
                Assert.Equal(2, DoppelVoice.CountFor(0));
                // transmitting stops mid-phrase: the phrase ends there, none of its speech trimmed
                from = World.Log.Length;
                GameHost.Round.voiceChatModule.IsMuted = false;
                Speak(1.5f, 0.3f);
                GameHost.Round.voiceChatModule.IsMuted = true;
                // Muting during the tone ends the phrase; the length of 1.50 shows that none of
                // the spoken part was trimmed and that the muted tail was not counted.
                Speak(0.1f, 0.3f);
                Assert.Matches(@"recorded own clip #\d+ 1\.50s", World.Log.Substring(from));
            }
            finally
            {
                GameHost.Round.voiceChatModule.IsMuted = false;
                DoppelSettings.RecordOnlyWhileTransmitting = onlyTx;
                DoppelSettings.ShareVoiceClips = share;
                DoppelVoice.Init();
            }
        }

        /// <summary>
        /// Builds a chunk as a sender would: sender field 5, which the server overwrites, then clip
        /// id, total samples, sequence, chunk count, data length and one mu-law byte per sample
        /// after a 20-byte header.
        /// </summary>
        static byte[] Chunk(int cid, int total, short seq, short n, params byte[] data) =>
            new[] { BitConverter.GetBytes(5), BitConverter.GetBytes(cid), BitConverter.GetBytes(total), BitConverter.GetBytes(seq),
                BitConverter.GetBytes(n), BitConverter.GetBytes(data.Length), data }.SelectMany(b => b).ToArray();

        [Fact]
        public void TheServerDropsBadChunksReassemblesInAnyOrderAndKeepsTheNewestClipsPerPlayer()
        {
            World.Boot();
            var mm = GameHost.Network.CustomMessagingManager;
            int cap = DoppelSettings.MaxClipsPerPlayer;
            // A cap of 2 lets three clips show the eviction.
            DoppelSettings.MaxClipsPerPlayer = 2;
            // Client 2 gives the server someone to relay to, so an empty send list means the
            // chunks were dropped.
            GameHost.Network.AddClient(2);
            try
            {
                DoppelVoice.Init();
                mm.SentMessages.Clear();
                int from = World.Log.Length;
                mm.Deliver(Msg, 1, Chunk(100, 2, 2, 2, 1, 2));           // sequence past the count
                mm.Deliver(Msg, 1, Chunk(100, 0, 0, 1, 1));              // no samples
                mm.Deliver(Msg, 1, Chunk(100, 20000, 0, 1, new byte[12001])); // longer than a chunk
                mm.Deliver(Msg, 1, new byte[6]);                         // cut short
                // Rejected chunks are neither relayed nor stored.
                Assert.Empty(mm.SentMessages);
                Assert.Equal(0, DoppelVoice.CountFor(1));
                Assert.Contains("DoppelVoice chunk error", World.Log.Substring(from));

                // two chunks, the second first: a clip once whole (mu-law 0x7F = 1, 0xFF = -1)
                mm.Deliver(Msg, 1, Chunk(101, 4, 1, 2, 0x00, 0x7F));
                // With only sequence 1 of 2 received, no clip exists yet.
                Assert.Null(DoppelVoice.Get(1, 101));
                mm.Deliver(Msg, 1, Chunk(101, 4, 0, 2, 0x7F, 0xFF));
                // Sequence 0 fills samples 0–1 and sequence 1 fills samples 2–3, whatever the
                // arrival order; 0x00 decodes to 0.
                Assert.Equal(new[] { 1f, -1f, 0f, 1f }, DoppelVoice.Get(1, 101).Samples);
                // Each of the two chunks is relayed once, including the one that arrived before
                // the clip was whole.
                Assert.Equal(2, mm.SentMessages.Count);

                // the per-player cap: the oldest clip goes
                mm.Deliver(Msg, 1, Chunk(102, 1, 0, 1, 0x40));
                mm.Deliver(Msg, 1, Chunk(103, 1, 0, 1, 0x40));
                // Clips 101, 102 and 103 with a cap of 2 leave 102 and 103; the oldest, 101, is
                // removed.
                Assert.Equal(2, DoppelVoice.CountFor(1));
                Assert.Null(DoppelVoice.Get(1, 101));
                Assert.NotNull(DoppelVoice.Get(1, 103));
            }
            finally
            {
                DoppelSettings.MaxClipsPerPlayer = cap;
                GameHost.Network.RemoveClient(2);
                DoppelVoice.Init();
            }
        }
    }
}
