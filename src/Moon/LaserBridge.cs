/*
 * Runs a bridge whose deck and pylon lasers cycle On, Warning and Off, with countdown segments,
 * lamps, lights and sounds following the phase. Every instance advances its own timer in Update
 * and changes phase through Enter, which switches colliders and renderers via SetSolid and
 * SetVisible and plays the transition clips. Only the host broadcasts its state, while clients
 * register a named message handler that writes the host's phase, elapsed time and timings into the
 * static Active instance. Between messages each client keeps counting locally, so the periodic
 * resend only corrects drift.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Apollo11Mod.Moon
{
    /// <summary>
    /// Bridge whose solid deck panels and pylon lasers cycle on, warning and off.
    /// The host runs the cycle and sends phase, time and timings to clients as a named
    /// message at start, at each transition and every 2 s, so late joiners catch up.
    /// While it is off the deck colliders are disabled and the nav mesh obstacle is enabled.
    /// </summary>
    public class LaserBridge : MonoBehaviour
    {
        /// <summary>
        /// Stored as a byte so Broadcast can send it as one byte and OnMessage can cast it back;
        /// the declared order is also the order Update steps through.
        /// </summary>
        public enum Phase : byte { On, Warning, Off }

        // fields assigned by the runtime-built prefab
        [Header("Parts")]
        public Collider[] solidColliders;
        public Renderer[] deckRenderers;     // hidden while the bridge is off
        public Renderer[] laserRenderers;    // pylon beams: hidden with the deck
        /// <summary>
        /// Enabled only while the deck is not solid, because SetSolid sets it to the opposite of
        /// the colliders.
        /// </summary>
        public NavMeshObstacle obstacle;
        /// <summary>
        /// Recoloured to the current lamp colour on every UpdateIndicators call, and switched off
        /// when the lamp level is at or below 0.05.
        /// </summary>
        public Light[] pylonLights;
        /// <summary>
        /// Switched on only while SetVisible's level is above 0.05.
        /// </summary>
        public Light[] glowLights;

        [Header("Indicators")]
        public Renderer[] segments;          // countdown columns, segmentsPerColumn each
        /// <summary>
        /// Every lamp shares one material index per frame.
        /// </summary>
        public Renderer[] lamps;
        /// <summary>
        /// Picked by index through Mat: 0 off, 1 cyan, 2 amber, 3 red.
        /// </summary>
        public Material matOff, matCyan, matAmber, matRed;

        [Header("Audio")]
        public AudioSource hum;              // beam hum, volume follows the glow level
        /// <summary>
        /// Every speaker plays each one-shot, and the first one is also relayed to walkie-talkies.
        /// </summary>
        public AudioSource[] speakers;
        public AudioClip beepClip, powerDownClip, powerUpClip;
        /// <summary>
        /// Values below 1 are treated as 1 by UpdateIndicators.
        /// </summary>
        public int segmentsPerColumn = 8;

        [Header("Geometry (info)")]
        public float length = 26f;

        // ---- synced cycle, host-owned ----
        public const float PowerUpTime = 1.5f;
        /// <summary>
        /// Only clients register a handler under this name; the host only sends on it.
        /// </summary>
        public const string MessageName = "AlraVio.Apollo11.LaserBridge";
        private Phase phase = Phase.On;
        /// <summary>
        /// Seconds spent in the current phase; clients overwrite it from each host message.
        /// </summary>
        private float phaseTime;
        /// <summary>
        /// When false, Update pins the bridge at On and skips the timer.
        /// </summary>
        private bool cycling = true;
        private bool solid = true;
        /// <summary>
        /// Per-instance durations, copied from the static settings in Awake and replaced by the
        /// host's values on clients.
        /// </summary>
        private float onT, warnT, offT;
        /// <summary>
        /// Makes sure the power-up clip plays at most once per Off phase; cleared when Off is
        /// entered.
        /// </summary>
        private bool powerUpPlayed;
        private bool registered;
        private float beepTimer, syncTimer, flickerTimer;
        private bool flickerVisible = true;
        private float humBaseVol = 0.55f;
        private bool lastVisible = true;
        /// <summary>
        /// Starting at -1 makes the first SetVisible call always apply the light and hum level.
        /// </summary>
        private float lastLevel = -1f;
        /// <summary>
        /// -1 marks a state as unknown, so the first UpdateIndicators call assigns every material.
        /// </summary>
        private int[] segState, lampState;
        internal static LaserBridge Active;  // current scene instance, netcode handler target
        public Phase CurrentPhase { get { return phase; } }
        public bool IsSolid { get { return solid; } }

        public static bool CycleEnabled = true;
        /// <summary>
        /// Read once per instance in Awake, so later changes only reach bridges created afterwards.
        /// </summary>
        public static float OnTime = 5.5f, WarningTime = 3f, OffTime = 8f;

        private static readonly Color Cyan = new Color(0.35f, 0.85f, 1f);
        private static readonly Color Amber = new Color(1f, 0.6f, 0.12f);
        private static readonly Color Red = new Color(1f, 0.12f, 0.08f);

        void Awake()
        {
            // Each duration has a floor, so OnTime 0.2 gives a 1 s On phase, and a 0 off time
            // gives 2 s.
            onT = Mathf.Max(1f, OnTime);
            warnT = Mathf.Max(0.5f, WarningTime);
            offT = Mathf.Max(2f, OffTime);
            cycling = CycleEnabled;
            // Null part arrays give empty state arrays, so later loops simply do nothing.
            segState = new int[segments != null ? segments.Length : 0];
            lampState = new int[lamps != null ? lamps.Length : 0];
            for (int i = 0; i < segState.Length; i++) segState[i] = -1;
            for (int i = 0; i < lampState.Length; i++) lampState[i] = -1;
            if (hum) humBaseVol = hum.volume;
            // Forced, because solid already starts true and an unforced call would leave the
            // colliders and obstacle untouched.
            SetSolid(true, true);
            // Renderers are not toggled here, since lastVisible already matches, but the level
            // differs from -1, so glow lights and hum are applied.
            SetVisible(true, 1f);
        }

        void Start()
        {
            TryRegister();
            if (IsHost()) Broadcast();  // late joiners catch up (or get cycling off)
            Debug.Log($"[Apollo11] LaserBridge up: cycle={cycling} on={onT}s warn={warnT}s off={offT}s length={length:F1}m host={IsHost()}");
        }

        void OnDestroy()
        {
            try
            {
                // Only clients ever set registered, so the host skips unregistering.
                if (registered && NetworkManager.Singleton != null && NetworkManager.Singleton.CustomMessagingManager != null)
                    NetworkManager.Singleton.CustomMessagingManager.UnregisterNamedMessageHandler(MessageName);
            }
            catch { }
            // Cleared only when still pointing at this instance, so a newer bridge stays the
            // message target.
            if (Active == this) Active = null;
        }

        static bool IsHost()
        {
            // True for any listening server, host or dedicated.
            return NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && NetworkManager.Singleton.IsServer;
        }

        void TryRegister()
        {
            // Set before the checks, so hosts and offline games still have an Active instance.
            Active = this;
            var nm = NetworkManager.Singleton;
            // The host and non-listening games return here, so only a listening client registers,
            // and only once.
            if (registered || nm == null || !nm.IsListening || nm.IsServer || nm.CustomMessagingManager == null) return;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnMessage);
            registered = true;
        }

        /// <summary>
        /// Static because the handler is registered by name; it reaches the bridge through Active.
        /// Values are read in the same order Broadcast writes them.
        /// </summary>
        static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out byte p);
                reader.ReadValueSafe(out float time);
                reader.ReadValueSafe(out float on);
                reader.ReadValueSafe(out float warn);
                reader.ReadValueSafe(out float off);
                reader.ReadValueSafe(out bool cyc);
                var lb = Active;
                if (lb == null) return;  // not on the moon
                lb.onT = on; lb.warnT = warn; lb.offT = off; lb.cycling = cyc;
                // Passing local as false keeps the client from rebroadcasting; a message with the
                // current phase only resets phaseTime.
                lb.Enter((Phase)p, time, false);
            }
            catch (Exception e) { Debug.LogWarning($"[Apollo11] LaserBridge sync read failed: {e.Message}"); }
        }

        /// <summary>
        /// The payload is one byte, four floats and a bool, within the 32-byte buffer;
        /// ReliableSequenced keeps updates in order.
        /// </summary>
        void Broadcast()
        {
            var nm = NetworkManager.Singleton;
            // Returns on clients and when the network is not running.
            if (nm == null || !nm.IsListening || !nm.IsServer || nm.CustomMessagingManager == null) return;
            try
            {
                using (var w = new FastBufferWriter(32, Allocator.Temp))
                {
                    byte p = (byte)phase;
                    w.WriteValueSafe(ref p);
                    w.WriteValueSafe(ref phaseTime);
                    w.WriteValueSafe(ref onT);
                    w.WriteValueSafe(ref warnT);
                    w.WriteValueSafe(ref offT);
                    w.WriteValueSafe(ref cycling);
                    nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, w, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e) { Debug.LogWarning($"[Apollo11] LaserBridge sync send failed: {e.Message}"); }
        }

        /// <summary>
        /// Off is the default branch.
        /// </summary>
        float Duration(Phase p)
        {
            switch (p) { case Phase.Warning: return warnT; case Phase.On: return onT; default: return offT; }
        }

        /// <summary>
        /// Effects run only when the phase actually changes, so repeated sync messages with the
        /// same phase just correct the timer.
        /// </summary>
        void Enter(Phase p, float time, bool local)
        {
            bool changed = p != phase;
            // Kept before phase is overwritten so the Off-to-On power-up check can still see it.
            Phase prev = phase;
            phase = p;
            phaseTime = time;
            if (changed)
            {
                if (p == Phase.Off)
                {
                    SetSolid(false);
                    SetVisible(false, 0f);
                    Play(powerDownClip, 1f, 1f);
                    // Cleared so the next ramp near the end of Off plays the power-up clip again.
                    powerUpPlayed = false;
                }
                else if (p == Phase.On)
                {
                    SetSolid(true);
                    SetVisible(true, 1f);
                }
                else if (p == Phase.Warning)
                {
                    beepTimer = 0f;
                    if (!solid) SetSolid(true);  // the deck stays solid through the warning
                }
                if (p == Phase.On && prev == Phase.Off && !powerUpPlayed)
                    Play(powerUpClip, 1f, 1f);  // safety net in case the power-up ramp was missed
            }
            // synced into the power-up ramp: don't replay its sound
            if (p == Phase.Off && phaseTime >= offT - PowerUpTime)
                powerUpPlayed = true;
            // Only the host's own transitions are sent; transitions applied from messages are not
            // sent again.
            if (local && IsHost()) Broadcast();
        }

        void Update()
        {
            if (!registered && NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && !NetworkManager.Singleton.IsServer)
                TryRegister();  // catches a network start after Start()
            float dt = Time.deltaTime;
            // Every 2 s the host resends its state so clients correct drift and late joiners catch
            // up, with cycling off too.
            if (IsHost())
            {
                syncTimer += dt;
                if (syncTimer >= 2f) { syncTimer = 0f; Broadcast(); }
            }
            if (!cycling)
            {
                // With cycling off the bridge is forced to On; on the host the local flag also
                // triggers a broadcast.
                if (phase != Phase.On) Enter(Phase.On, 0f, true);
                UpdateIndicators(1f);
                return;
            }
            // Clients advance the same timer, so phases change locally even between host messages.
            phaseTime += dt;
            if (phaseTime >= Duration(phase))
            {
                // Leftover time carries into the next phase, capped at 0.5 s. With onT 5.5 and
                // phaseTime 5.6, Warning starts at 0.1; at most one phase is advanced per frame.
                float over = phaseTime - Duration(phase);
                Phase next = phase == Phase.On ? Phase.Warning : phase == Phase.Warning ? Phase.Off : Phase.On;
                Enter(next, Mathf.Min(over, 0.5f), true);
            }
            switch (phase)
            {
                case Phase.On:
                    SetVisible(true, 1f);
                    // Falls from 1 to warnT/(onT+warnT); with 5.5 and 3 that is about 0.35, where
                    // the Warning bar picks up.
                    UpdateIndicators(1f - phaseTime / (onT + warnT));
                    break;
                case Phase.Warning:
                    float w = Mathf.Clamp01(phaseTime / warnT);
                    flickerTimer -= dt;
                    if (flickerTimer <= 0f)
                    {
                        // As w goes from 0 to 1, the chance of a hidden flicker frame rises from
                        // 8% to 55%, and the interval shrinks from 0.18 s to 0.04 s, scaled by a
                        // random 0.6 to 1.4.
                        flickerVisible = UnityEngine.Random.value > Mathf.Lerp(0.08f, 0.55f, w);
                        flickerTimer = Mathf.Lerp(0.18f, 0.04f, w) * UnityEngine.Random.Range(0.6f, 1.4f);
                    }
                    // The glow level dims from 1 to 0.6 across the warning.
                    SetVisible(flickerVisible, Mathf.Lerp(1f, 0.6f, w));
                    beepTimer -= dt;
                    if (beepTimer <= 0f)
                    {
                        // beepTimer is zeroed on entry, so the first beep is immediate; pitch
                        // rises from 1 to 1.9 and the gap shrinks from 0.5 s to 0.12 s.
                        Play(beepClip, Mathf.Lerp(1f, 1.9f, w), 0.9f);
                        beepTimer = Mathf.Lerp(0.5f, 0.12f, w);
                    }
                    // Continues the On bar: warnT - phaseTime over onT + warnT falls from 0.35 to 0
                    // across the warning.
                    UpdateIndicators((warnT - phaseTime) / (onT + warnT));
                    break;
                case Phase.Off:
                    float remaining = offT - phaseTime;
                    if (remaining <= PowerUpTime)
                    {
                        if (!powerUpPlayed) { powerUpPlayed = true; Play(powerUpClip, 1f, 1f); }
                        // u runs from 0 to 1 over the last PowerUpTime seconds; with offT 8 and
                        // phaseTime 7, remaining is 1 and u is about 0.33.
                        float u = 1f - remaining / PowerUpTime;
                        flickerTimer -= dt;
                        if (flickerTimer <= 0f)
                        {
                            // The chance of a visible frame rises from 15% to 90% as the ramp goes
                            // on.
                            flickerVisible = UnityEngine.Random.value < Mathf.Lerp(0.15f, 0.9f, u);
                            flickerTimer = UnityEngine.Random.Range(0.03f, 0.12f);
                        }
                        // The level peaks at 0.7, so full brightness returns only when On is
                        // entered.
                        SetVisible(flickerVisible, u * 0.7f);
                        // In Off, UpdateIndicators draws the red Off bar from the negated fraction
                        // instead of the countdown.
                        UpdateIndicators(-Mathf.Clamp01(phaseTime / offT));  // red bar, blinking cyan once it charges
                    }
                    else
                    {
                        // Fully dark with the hum stopped until the ramp begins.
                        SetVisible(false, 0f);
                        UpdateIndicators(-Mathf.Clamp01(phaseTime / offT));
                    }
                    break;
            }
        }

        /// <summary>
        /// force applies the state even when the flag already matches, as Awake and PreviewPhase
        /// need.
        /// </summary>
        void SetSolid(bool on, bool force = false)
        {
            if (solid == on && !force) return;
            solid = on;
            if (solidColliders != null)
                foreach (var c in solidColliders)
                    if (c) c.enabled = on;
            if (obstacle) obstacle.enabled = !on;
            // Runs only when the deck turns off.
            if (!on) DropLocalPlayer();
        }

        /// <summary>When the deck turns off, syncs physics transforms if the local player is outside and standing over this bridge.</summary>
        private void DropLocalPlayer()
        {
            try
            {
                PlayerControllerB p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (p == null || p.isPlayerDead || p.isInsideFactory) return;
                // In the bridge's frame, z runs along the deck from 0 to length and x across it.
                // Positions within 0.5 m past either end and 2.6 m to either side count as on the
                // bridge.
                Vector3 local = transform.InverseTransformPoint(p.transform.position);
                if (local.z <= -0.5f || local.z >= length + 0.5f || Mathf.Abs(local.x) >= 2.6f) return;  // not on this bridge, let it be
                Physics.SyncTransforms();
            }
            catch { }
        }

        /// <summary>
        /// Renderers are switched only when visibility changes, and lights and hum only when the
        /// level moves by more than 0.01.
        /// </summary>
        void SetVisible(bool vis, float level)
        {
            if (vis != lastVisible)
            {
                lastVisible = vis;
                if (deckRenderers != null) foreach (var r in deckRenderers) if (r) r.enabled = vis;
                if (laserRenderers != null) foreach (var r in laserRenderers) if (r) r.enabled = vis;
            }
            // Hidden always means level 0, whatever level was passed.
            float lvl = vis ? level : 0f;
            if (Mathf.Abs(lvl - lastLevel) > 0.01f)
            {
                lastLevel = lvl;
                if (glowLights != null) foreach (var l in glowLights) if (l) l.enabled = lvl > 0.05f;
                if (hum)
                {
                    hum.volume = humBaseVol * lvl;
                    if (lvl > 0.05f && !hum.isPlaying && hum.clip) hum.Play();
                    else if (lvl <= 0.05f && hum.isPlaying) hum.Stop();
                    // The hum pitch goes from 0.85 at level 0 to 1 at full level.
                    hum.pitch = Mathf.Lerp(0.85f, 1f, lvl);
                }
            }
        }

        void Play(AudioClip c, float pitch, float vol)
        {
            if (!c || speakers == null) return;
            foreach (var s in speakers)
                if (s) { s.pitch = pitch; s.PlayOneShot(c, vol); }
            try
            {
                // The first speaker relays the clip at half volume; any exception from the relay
                // is ignored.
                if (speakers.Length > 0 && speakers[0])
                    WalkieTalkie.TransmitOneShotAudio(speakers[0], c, vol * 0.5f);
            }
            catch { }
        }

        void UpdateIndicators(float frac)
        {
            int per = Mathf.Max(1, segmentsPerColumn);
            // Blinks at 4 Hz, lit for 55% of each quarter second.
            bool blink = Mathf.Repeat(Time.time * 4f, 1f) < 0.55f;
            int lit;
            int tipMat;   // 0 off, 1 cyan, 2 amber, 3 red
            int lampMat;
            Color lamp;
            float lampLevel = 1f;
            // On/Warning take frac as the countdown, with segments rounded up; Off passes it
            // negated (-0 at its start), counting up from its magnitude and rounded down.
            if (phase != Phase.Off)
            {
                // Rounded up, so with 8 segments a frac of 0.4 lights 4, and any positive
                // remainder keeps at least one lit.
                lit = Mathf.Clamp(Mathf.CeilToInt(frac * per), 0, per);
                if (phase == Phase.On)
                {
                    tipMat = 1; lampMat = 1; lamp = Cyan;
                }
                else
                {
                    // In the second half of the warning the colour turns from amber to red. On the
                    // dark half of a blink, the tip segments go off and the lamp drops to 0.25.
                    bool near = phaseTime > warnT * 0.5f;
                    tipMat = near ? 3 : 2;
                    lampMat = blink ? tipMat : 0;
                    lamp = near ? Red : Amber;
                    lampLevel = blink ? 1f : 0.25f;
                    if (!blink) tipMat = 0;
                }
            }
            else
            {
                // Rounded down from the magnitude: -0 at the start lights none, and -0.5 with 8
                // per column lights 4.
                lit = Mathf.Clamp(Mathf.FloorToInt(-frac * per), 0, per);
                bool charged = offT - phaseTime <= PowerUpTime;  // full bar blinks cyan as the pylons re-arm
                tipMat = charged ? (blink ? 1 : 3) : 3;
                lampMat = charged ? (blink ? 1 : 0) : 3;
                lamp = charged ? Cyan : Red;
                lampLevel = charged ? (blink ? 0.9f : 0.2f) : 0.45f;
                // The whole column lights up while charged.
                if (charged) lit = per;
            }
            if (segments != null)
            {
                for (int s = 0; s < segments.Length; s++)
                {
                    // s % per is the segment's place in its column, so every column shows the same
                    // fill.
                    int mat = (s % per) < lit ? tipMat : 0;
                    // Materials are reassigned only when the cached index differs.
                    if (segState[s] != mat && segments[s])
                    {
                        segments[s].sharedMaterial = Mat(mat);
                        segState[s] = mat;
                    }
                }
            }
            if (lamps != null)
            {
                for (int i = 0; i < lamps.Length; i++)
                {
                    if (lampState[i] != lampMat && lamps[i])
                    {
                        lamps[i].sharedMaterial = Mat(lampMat);
                        lampState[i] = lampMat;
                    }
                }
            }
            if (pylonLights != null)
                foreach (var l in pylonLights)
                    if (l)
                    {
                        l.color = lamp;
                        // lampLevel only decides on or off here; light intensity is never changed.
                        l.enabled = lampLevel > 0.05f;
                    }
        }

        private Material Mat(int c)
        {
            // Any other index falls back to the off material.
            switch (c) { case 3: return matRed; case 2: return matAmber; case 1: return matCyan; default: return matOff; }
        }

        /// <summary>
        /// Shows one phase at a given time by rerunning Awake and setting phase directly, skipping
        /// Enter, so no sound or broadcast happens. Setting lastVisible to the opposite value
        /// forces the renderers to switch, and the bar fraction uses the same formulas as Update.
        /// </summary>
        public void PreviewPhase(Phase p, float timeInPhase)
        {
            Awake();
            phase = p;
            phaseTime = timeInPhase;
            bool on = p != Phase.Off;
            SetSolid(on, force: true);
            lastVisible = !on;
            lastLevel = -1f;
            SetVisible(on, on ? 1f : 0f);
            UpdateIndicators(p == Phase.Off ? -Mathf.Clamp01(phaseTime / offT) : p == Phase.On ? 1f - phaseTime / (onT + warnT) : (warnT - phaseTime) / (onT + warnT));
        }
    }
}
