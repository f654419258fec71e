/*
 * Captures the local player's microphone, cuts it into phrases by frame energy, and keeps the
 * resulting 16 kHz mono clips per player id, optionally sharing them over Netcode named messages.
 * Dissonance calls the Recorder from the audio thread, which downsamples into a locked buffer.
 * DoppelVoiceRunner calls Tick every frame, which drains that buffer through the segmenter, stores
 * a finished clip and sends at most one pending clip per send interval. Clips travel as 8-bit
 * mu-law bytes in chunks of up to 12000 bytes; a client sends to the server, which rewrites the
 * player id from the sender's connection, relays to the other clients and stores the clip itself.
 * Init calls Shutdown first, and Shutdown disposes every stored clip and clears all shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dissonance;
using Dissonance.Audio.Capture;
using GameNetcodeStuff;
using NAudio.Wave;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// Apollo11 simple voice mimic.
    /// Records the local player's microphone via Dissonance, auto-segments phrases
    /// with a VAD, and keeps the clips per player for the doppels to play back.
    ///
    /// Own clips are stored locally and, if enabled, shared with the other players
    /// as mu-law encoded chunks; the server relays them to the other clients.
    ///
    /// IMicrophoneSubscriber receives the raw float microphone data at the capture
    /// rate, which is downsampled to 16 kHz mono and recorded.
    /// </summary>
    public static class DoppelVoice
    {
        /// <summary>
        /// Every recorded and every decoded network clip is taken to be at this rate, and the
        /// logged durations divide sample counts by it, so 32000 samples log as 2.00s.
        /// </summary>
        public const int SampleRate = 16000; // clip + wire rate
        /// <summary>
        /// Segmenter frame size: 320 samples at 16 kHz is 20 ms, the unit over which voice energy
        /// is measured.
        /// </summary>
        private const int FrameSamples = 320;

        // --- local store/playback

        private static readonly Dictionary<int, List<DoppelVoiceClip>> store = new();
        /// <summary>
        /// Set only when Init found a DissonanceComms; Tick does nothing while it is null.
        /// </summary>
        private static Recorder recorder;
        private static DissonanceComms comms;
        /// <summary>
        /// Lets Shutdown unregister only what Init registered, and makes SendClip return early when
        /// no handler was registered.
        /// </summary>
        private static bool handlerRegistered;

        public static void Init()
        {
            // Undoes any earlier Init, so calling Init again does not subscribe the recorder twice
            // or keep old clips.
            Shutdown();
            if (!DoppelSettings.EnableVoiceMimic) { Debug.Log("[Apollo11] DoppelVoice disabled by config"); return; }
            try
            {
                // Prefers the round's voice module and falls back to a scene search; without comms
                // there is no recorder, but the network handler is still registered so clips from
                // others can arrive.
                comms = StartOfRound.Instance != null ? StartOfRound.Instance.voiceChatModule : UnityEngine.Object.FindObjectOfType<DissonanceComms>();
                if (comms != null)
                {
                    recorder = new Recorder();
                    comms.SubscribeToRecordedAudio(recorder);
                }

                var nm = NetworkManager.Singleton;
                if (nm != null && nm.CustomMessagingManager != null)
                {
                    nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgName, OnChunk);
                    handlerRegistered = true;
                }
                Debug.Log($"[Apollo11] DoppelVoice init: comms={comms != null} net={handlerRegistered} ownOnly={DoppelSettings.VoiceUseOwnOnly} share={DoppelSettings.ShareVoiceClips}");
            }
            catch (Exception e) { Debug.LogError("[Apollo11] DoppelVoice init failed: " + e); }
        }

        /// <summary>
        /// Each teardown step has its own empty catch, so a failure while unsubscribing does not
        /// stop the handler from being unregistered or the stores from being cleared.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                if (comms != null && recorder != null) comms.UnsubscribeFromRecordedAudio(recorder);
            }
            catch { }
            try
            {
                if (handlerRegistered && NetworkManager.Singleton != null && NetworkManager.Singleton.CustomMessagingManager != null)
                    NetworkManager.Singleton.CustomMessagingManager.UnregisterNamedMessageHandler(MsgName);
            }
            catch { }
            handlerRegistered = false;
            recorder = null;
            comms = null;
            pendingSend = null;
            // Stored clips are disposed before the store is cleared, and partially received chunks
            // are dropped as well.
            foreach (var list in store.Values) foreach (var c in list) c.Dispose();
            store.Clear();
            partial.Clear();
        }

        /// <summary>
        /// The local player's playerClientId as an int, or -1 when no local controller exists; Tick
        /// throws a finished segment away in that case.
        /// </summary>
        public static int LocalPlayerId
        {
            get
            {
                var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                return p != null ? (int)p.playerClientId : -1;
            }
        }

        public static int CountFor(int playerId) => store.TryGetValue(playerId, out var l) ? l.Count : 0;

        /// <summary>
        /// Linear search by clip id; returns null when the player has no list or no such clip.
        /// </summary>
        public static DoppelVoiceClip Get(int playerId, int clipId)
        {
            if (!store.TryGetValue(playerId, out var l)) return null;
            return l.FirstOrDefault(c => c.ClipId == clipId);
        }

        public static DoppelVoiceClip Random(int playerId)
        {
            if (!store.TryGetValue(playerId, out var l) || l.Count == 0) return null;
            // Random.Range with int arguments excludes the upper bound, so the index runs from 0
            // to Count-1.
            return l[UnityEngine.Random.Range(0, l.Count)];
        }

        /// <summary>
        /// A clip with an id already present for that player replaces the old one, which is
        /// disposed, and goes to the end; then the oldest entries are disposed until the list fits
        /// the cap, which is at least 1. Example: cap 3 holding clips 1,2,3 plus new clip 4 leaves
        /// 2,3,4.
        /// </summary>
        private static void Add(DoppelVoiceClip c)
        {
            if (!store.TryGetValue(c.PlayerId, out var l)) store[c.PlayerId] = l = new List<DoppelVoiceClip>();
            l.RemoveAll(x => { if (x.ClipId == c.ClipId) { x.Dispose(); return true; } return false; });
            l.Add(c);
            int cap = Mathf.Max(1, DoppelSettings.MaxClipsPerPlayer);
            while (l.Count > cap) { l[0].Dispose(); l.RemoveAt(0); }
        }

        /// <summary>Main-thread polling: finish own segments + share a finished one.</summary>
        public static void Tick()
        {
            if (recorder == null) return;
            bool allowed = true;
            try
            {
                // With RecordOnlyWhileTransmitting on, recording is allowed only while Dissonance
                // reports the local player speaking and not muted; any exception counts as not
                // allowed.
                if (DoppelSettings.RecordOnlyWhileTransmitting && comms != null)
                {
                    var me = comms.FindPlayer(comms.LocalPlayerName);
                    allowed = me != null && me.IsSpeaking && !comms.IsMuted;
                }
            }
            catch { allowed = false; }

            // Process runs even when not allowed, so buffered audio is still drained and an open
            // segment is closed instead of growing.
            float[] finished = recorder.Process(allowed);
            if (finished != null)
            {
                int pid = LocalPlayerId;
                if (pid >= 0)
                {
                    // nextClipId is shared by all local clips and advances even if Add later
                    // evicts the clip.
                    var clip = new DoppelVoiceClip { PlayerId = pid, ClipId = nextClipId++, Samples = finished };
                    Add(clip);
                    Debug.Log($"[Apollo11] DoppelVoice recorded own clip #{clip.ClipId} {finished.Length / (float)SampleRate:F2}s (have {CountFor(pid)})");
                    // Only the newest finished clip is queued; a newer one replaces one not yet
                    // sent.
                    if (DoppelSettings.ShareVoiceClips) pendingSend = clip;
                }
            }
            // Limits sending to one clip per VoiceSendMinInterval seconds; lastSendTime starts at
            // -999 so the first clip can go out at once.
            if (pendingSend != null && Time.realtimeSinceStartup - lastSendTime >= DoppelSettings.VoiceSendMinInterval)
            {
                var s = pendingSend; pendingSend = null; lastSendTime = Time.realtimeSinceStartup;
                if (s.Samples != null) SendClip(s);
            }
        }

        // --- sharing

        private const string MsgName = "Apollo11_DoppelVoiceChunk";
        /// <summary>
        /// At one mu-law byte per sample a chunk holds 12000 samples, 0.75 s at 16 kHz.
        /// </summary>
        private const int ChunkBytes = 12000; // raw mu-law bytes per message
        private static DoppelVoiceClip pendingSend;
        private static float lastSendTime = -999f;

        /// <param name="b">mu-law bytes from one peer; sampleCount = decoded sample count</param>
        private static float[] MuLawDecode(byte[] b, int sampleCount)
        {
            // Output length is the smaller of the advertised sample count and the bytes received,
            // so a short payload gives a shorter clip instead of reading past the array.
            var outv = new float[Mathf.Min(sampleCount, b.Length)];
            for (int i = 0; i < outv.Length; i++)
            {
                // Inverse of MuLawEncode: the low seven bits give y in 0..1 and x = (256^y -
                // 1)/255, so 127 decodes to 1.0 and 0 to 0; the top bit is the sign.
                float y = (b[i] & 0x7F) / 127f;
                float x = (Mathf.Pow(256f, y) - 1f) / 255f;
                outv[i] = (b[i] & 0x80) != 0 ? -x : x;
            }
            return outv;
        }

        private static void SendClip(DoppelVoiceClip c)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !handlerRegistered) return;
            List<ulong> targets;
            // A host sends to every connected client except itself; a client sends only to the
            // server, which relays.
            if (nm.IsServer)
                targets = nm.ConnectedClientsIds.Where(id => id != nm.LocalClientId).ToList();
            else
                targets = new List<ulong> { NetworkManager.ServerClientId };
            if (targets.Count == 0) return;

            var bytes = MuLawEncode(c.Samples);
            // Ceiling division: 30000 bytes gives 3 chunks of 12000, 12000 and 6000 bytes.
            int chunkCount = (bytes.Length + ChunkBytes - 1) / ChunkBytes;
            for (int seq = 0; seq < chunkCount; seq++)
            {
                int off = seq * ChunkBytes;
                int len = Mathf.Min(ChunkBytes, bytes.Length - off);
                // The header written below takes 20 bytes (three ints, two shorts, one int), which
                // fits in the 32 spare bytes.
                using (var w = new FastBufferWriter(len + 32, Allocator.Temp))
                {
                    // Header order must match OnChunk's reads exactly: player id, clip id, total
                    // sample count, chunk index, chunk count, byte length, then the bytes.
                    w.WriteValueSafe(c.PlayerId);
                    w.WriteValueSafe(c.ClipId);
                    w.WriteValueSafe(c.Samples.Length);
                    w.WriteValueSafe((short)seq);
                    w.WriteValueSafe((short)chunkCount);
                    w.WriteValueSafe(len);
                    w.WriteBytesSafe(bytes, len, off);
                    nm.CustomMessagingManager.SendNamedMessage(MsgName, targets, w, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
            Debug.Log($"[Apollo11] DoppelVoice sent clip #{c.ClipId} ({bytes.Length} B, {chunkCount} chunks) to {targets.Count} peer(s)");
        }

        /// <summary>
        /// Assembles mu-law chunk messages.
        /// </summary>
        private static readonly Dictionary<long, byte[][]> partial = new();
        /// <summary>
        /// Source of local clip ids; Shutdown does not reset it, so ids keep rising across Init
        /// calls.
        /// </summary>
        private static int nextClipId = 1;

        private static void OnChunk(ulong sender, FastBufferReader r)
        {
            try
            {
                r.ReadValueSafe(out int pid); r.ReadValueSafe(out int cid); r.ReadValueSafe(out int sampleCount);
                // These fields are read in the same order the sender writes them: player, clip,
                // sample count, sequence, chunk count, byte length.
                r.ReadValueSafe(out short seq); r.ReadValueSafe(out short chunkCount); r.ReadValueSafe(out int len);
                // Headers outside these bounds are dropped silently: 1 to 128000 samples (8 s at
                // 16 kHz), 1 to 64 chunks, an index inside the chunk count, and 1 to 12000 bytes.
                if (sampleCount <= 0 || sampleCount > 128000 || chunkCount <= 0 || chunkCount > 64 || seq < 0 || seq >= chunkCount || len <= 0 || len > ChunkBytes) return;
                var data = new byte[len];
                r.ReadBytesSafe(ref data, len);

                var nm = NetworkManager.Singleton;
                if (nm.IsServer)
                {
                    // authoritative: stamp the real player id, relay to other clients
                    var sp = StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(
                        p => p != null && p.actualClientId == sender && p.isPlayerControlled);
                    // If the sender matches no controlled player, the id from the message is kept
                    // as sent.
                    if (sp != null) pid = (int)sp.playerClientId;
                    // Relays to everyone except the host itself and the original sender; the host
                    // then falls through and assembles the clip too.
                    var others = nm.ConnectedClientsIds.Where(id => id != nm.LocalClientId && id != sender).ToList();
                    if (others.Count > 0)
                    {
                        using (var w = new FastBufferWriter(len + 32, Allocator.Temp))
                        {
                            w.WriteValueSafe(pid);
                            w.WriteValueSafe(cid);
                            w.WriteValueSafe(sampleCount);
                            // The relayed header keeps the same fields, order and sizes, with only
                            // the player id possibly replaced.
                            w.WriteValueSafe(seq);
                            w.WriteValueSafe(chunkCount);
                            w.WriteValueSafe(len);
                            w.WriteBytesSafe(data, len);
                            nm.CustomMessagingManager.SendNamedMessage(MsgName, others, w, NetworkDelivery.ReliableFragmentedSequenced);
                        }
                    }
                }

                // Player id fills the upper 32 bits and clip id the lower 32; casting cid to uint
                // stops a negative id from sign-extending over the player bits. Example: player 2,
                // clip 5 gives 0x0000000200000005.
                long key = ((long)pid << 32) | (uint)cid;
                // A fresh buffer is started when none exists or the chunk count differs from the
                // stored one, discarding chunks gathered under the old count; a repeated index
                // overwrites the earlier chunk.
                if (!partial.TryGetValue(key, out var parts) || parts.Length != chunkCount) partial[key] = parts = new byte[chunkCount][];
                parts[seq] = data;
                if (parts.All(p => p != null))
                {
                    partial.Remove(key);
                    // Chunks are joined in index order, whatever order they arrived in, before
                    // decoding.
                    var samples = MuLawDecode(parts.SelectMany(p => p).ToArray(), sampleCount);
                    Add(new DoppelVoiceClip { PlayerId = pid, ClipId = cid, Samples = samples });
                    Debug.Log($"[Apollo11] DoppelVoice received clip #{cid} of player {pid} ({samples.Length / (float)SampleRate:F2}s, have {CountFor(pid)})");
                }
                // More than 32 incomplete clips wipes every buffer, including ones still arriving,
                // which bounds memory.
                if (partial.Count > 32) partial.Clear();
            }
            catch (Exception e) { Debug.LogWarning("[Apollo11] DoppelVoice chunk error: " + e.Message); }
        }

        private static byte[] MuLawEncode(float[] s)
        {
            var o = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                float x = Mathf.Clamp(s[i], -1f, 1f);
                // Mu-law with mu 255: ln(1+255|x|)/ln(256) maps 0..1 onto 0..1, scaled to 0..127.
                // Example: |x| = 0.1 gives ln(26.5)/ln(256) ≈ 0.59, so magnitude 75.
                int mag = Mathf.Clamp(Mathf.RoundToInt(Mathf.Log(1f + 255f * Mathf.Abs(x)) / Mathf.Log(256f) * 127f), 0, 127);
                o[i] = (byte)(x < 0 ? 0x80 | mag : mag);
            }
            return o;
        }

        /// <summary>
        /// Microphone -> 16 kHz float VAD segmenter. Fed from the audio thread,
        /// polled on the main thread.
        /// </summary>
        private class Recorder : IMicrophoneSubscriber
        {
            /// <summary>
            /// gate guards incoming, phase, acc and accN, which the audio thread writes and Process
            /// reads; seg, frame and the segment counters are used only inside Process and Finish
            /// and are not locked.
            /// </summary>
            private readonly object gate = new object();
            private readonly List<float> incoming = new List<float>(SampleRate);
            private readonly List<float> seg = new List<float>(SampleRate * 4);
            private readonly List<float> frame = new List<float>(FrameSamples);
            /// <summary>
            /// Resampler state kept between callbacks: phase accumulates the output-to-input rate
            /// ratio, and acc/accN sum the inputs since the last output sample.
            /// </summary>
            private double phase;
            private float acc;
            private int accN;
            private bool inSeg;
            private int silentSamples, voicedSamples;

            public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
            {
                if (buffer.Array == null || format == null) return;
                int ch = Mathf.Max(1, format.Channels);
                double step = SampleRate / (double)format.SampleRate;
                lock (gate)
                {
                    // Walks whole interleaved frames only, taking the first channel. Each input
                    // adds step to phase, and when phase reaches 1 the average of the inputs since
                    // the last output is emitted. Example: at 48 kHz step is 1/3, so about every
                    // third input yields one 16 kHz sample averaging those three.
                    for (int i = buffer.Offset; i + ch - 1 < buffer.Offset + buffer.Count; i += ch)
                    {
                        acc += buffer.Array[i]; // mono: first channel
                        accN++;
                        phase += step;
                        if (phase >= 1.0)
                        {
                            phase -= 1.0;
                            incoming.Add(acc / accN);
                            acc = 0; accN = 0;
                        }
                    }
                    // Keeps only the newest 10 s (160000 samples) when the main thread stops
                    // polling.
                    if (incoming.Count > SampleRate * 10) incoming.RemoveRange(0, incoming.Count - SampleRate * 10);
                }
            }

            public void Reset()
            {
                lock (gate) { incoming.Clear(); phase = 0; acc = 0; accN = 0; }
            }

            /// <returns>a finished, cleaned-up segment, or null</returns>
            public float[] Process(bool allowed)
            {
                float[] chunk;
                lock (gate)
                {
                    // The buffer is copied out and cleared under the lock, so the audio thread
                    // waits only for the copy; segmentation then runs outside the lock.
                    if (incoming.Count == 0) return null;
                    chunk = incoming.ToArray();
                    incoming.Clear();
                }
                float[] done = null;
                foreach (var s in chunk)
                {
                    // frame persists between calls, so leftover samples short of 320 wait for the
                    // next Process call.
                    frame.Add(s);
                    if (frame.Count >= FrameSamples)
                    {
                        float rms = 0;
                        foreach (var f in frame) rms += f * f;
                        rms = Mathf.Sqrt(rms / frame.Count);
                        // Voice detection is a per-frame RMS threshold; while recording is not
                        // allowed no frame counts as voiced.
                        bool voiced = allowed && rms >= DoppelSettings.VoiceVadThreshold;
                        if (voiced)
                        {
                            inSeg = true;
                            silentSamples = 0;
                            voicedSamples += frame.Count;
                            seg.AddRange(frame);
                        }
                        else if (inSeg)
                        {
                            // Trailing silence is still buffered while recording is allowed, so
                            // that short pauses inside a phrase are kept; only buffered silence
                            // is counted for the trim.
                            if (allowed) { silentSamples += frame.Count; seg.AddRange(frame); }
                            // 0.35 s is 5600 samples, so 18 consecutive silent 20 ms frames close
                            // the segment; losing permission closes it at once.
                            if (silentSamples >= SampleRate * 0.35f || !allowed)
                                done = Finish() ?? done;
                        }
                        // A segment reaching MaxClipLength seconds is cut there even mid-speech,
                        // and the next voiced frame opens a new one.
                        if (inSeg && seg.Count >= SampleRate * DoppelSettings.MaxClipLength)
                            done = Finish() ?? done;
                        frame.Clear();
                    }
                }
                return done;
            }

            private float[] Finish()
            {
                // Only the buffered trailing silence is trimmed, because silentSamples resets on
                // every voiced frame; pauses inside the phrase stay.
                int keep = seg.Count - Mathf.Min(silentSamples, seg.Count);
                float[] r = null;
                // A segment is rejected unless its trimmed length is at least MinClipLength
                // seconds and at least half that time was voiced; a rejected segment is still
                // cleared and null returned.
                if (keep >= SampleRate * DoppelSettings.MinClipLength && voicedSamples >= SampleRate * DoppelSettings.MinClipLength * 0.5f)
                {
                    r = seg.GetRange(0, keep).ToArray();
                    // peak-normalise (capped) so quiet mics give usable clips
                    float peak = 0;
                    foreach (var s in r) peak = Mathf.Max(peak, Mathf.Abs(s));
                    // Gain lifts the peak to 0.9 but never by more than 4x; near-silent clips keep
                    // gain 1. Example: peak 0.15 gives 0.9/0.15 = 6, capped to 4.
                    float g = peak > 0.0001f ? Mathf.Min(0.9f / peak, 4f) : 1f;
                    // Linear fade in and out over up to 160 samples (10 ms), shortened to a
                    // quarter of the clip when the clip is very short.
                    int fade = Mathf.Min(160, r.Length / 4);
                    for (int i = 0; i < r.Length; i++)
                    {
                        float f = i < fade ? i / (float)fade : (i > r.Length - fade ? (r.Length - i) / (float)fade : 1f);
                        r[i] *= g * f;
                    }
                }
                seg.Clear();
                inSeg = false; silentSamples = 0; voicedSamples = 0;
                return r;
            }
        }
    }

    /// <summary>
    /// MonoBehaviour that drives DoppelVoice polling every frame.
    /// </summary>
    public class DoppelVoiceRunner : MonoBehaviour
    {
        private void Update() => DoppelVoice.Tick();
        /// <summary>
        /// Destroying the runner calls Shutdown, which unsubscribes the recorder, unregisters the
        /// handler and disposes every stored clip.
        /// </summary>
        private void OnDestroy() => DoppelVoice.Shutdown();
    }
}
