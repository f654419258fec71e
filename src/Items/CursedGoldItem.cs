using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace Apollo11Mod.Items
{
    /// <summary>
    /// Fixed-value gold with a hidden fuse.
    ///
    /// While a living player holds it in hand (or just carries it, when
    /// GoldScrapSettings.HeldMeansInInventory is set), a random fuse runs on the
    /// server. Losing the item for more than half a second resets the fuse.
    ///
    /// FINAL WARNING: GoldScrapSettings.WarningSeconds of audible beeping on every
    /// client before the boom. The item then explodes at its holder and is despawned.
    ///
    /// While carried it whispers to its holder; other players nearby may hear it too.
    /// </summary>
    public class CursedGoldItem : GrabbableObject
    {
        public AudioClip[] whisperClips;
        public AudioClip beepClip;          // final-warning beep

        AudioSource earSource;
        AudioSource worldWhisper;
        AudioSource beepSource;

        float whisperTimer = 3f;

        // SERVER-SIDE timing/state
        bool armed = false;          // fuse timer running on the server
        bool warning = false;        // final warning broadcast
        bool exploded = false;
        float heldTime = 0f;
        float fuse = 0f;
        float notCountingFor;
        float nextReport;
        PlayerControllerB armedHolder;

        // client-side beep playback
        bool beeping = false;
        float beepEnd = 0f;
        float nextBeep = 0f;

        public override void Start()
        {
            base.Start();
            // Forces every spawned copy to the same value, whatever value it rolled.
            if (scrapValue != GoldScrapSettings.FixedValue)
                SetScrapValue(GoldScrapSettings.FixedValue);

            var mixer = GetComponent<AudioSource>()?.outputAudioMixerGroup;
            // A blend of 0.05 makes the source almost fully 2D with a 3 m max range, so only the
            // holder effectively hears these whispers.
            earSource = MakeSource("Whisper2D", 0.05f, 1f, 3f, mixer);
            // A fully spatial source: other players hear it only within OthersWhisperRange.
            worldWhisper = MakeSource("Whisper3D", 1f, 0.5f, GoldScrapSettings.OthersWhisperRange, mixer);
            beepSource = MakeSource("Beep", 1f, 1f, 22f, mixer);
        }

        AudioSource MakeSource(string name, float blend, float min, float max, AudioMixerGroup mixer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = blend;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = min;
            s.maxDistance = max;
            s.dopplerLevel = 0f;
            s.outputAudioMixerGroup = mixer;
            return s;
        }

        // Player carrying this item. A report from the owner client less than 1.5 s
        // old takes precedence; otherwise every player's hand, utility slot and
        // inventory slots are checked.
        bool HasFreshReport => NetworkObject != null && reportOwner == OwnerClientId && Time.time - reportAt < 1.5f;
        bool HolderAlive => Holder != null && !Holder.isPlayerDead && Holder.isPlayerControlled;
        /// <summary>
        /// With HeldMeansInInventory off, the fuse counts only while the item is in hand. A fresh
        /// owner report decides that; otherwise the holder's currentlyHeldObjectServer does.
        /// </summary>
        bool Counting => HolderAlive && (GoldScrapSettings.HeldMeansInInventory || (!HasFreshReport ? Holder.currentlyHeldObjectServer == this : reportEquipped));
        PlayerControllerB Holder
        {
            get
            {
                // A fresh report saying "not held" returns null even if a slot scan would find a
                // player.
                if (HasFreshReport) return reportHeld ? reportHolder : null;
                var list = StartOfRound.Instance?.allPlayerScripts;
                if (list == null) return null;
                foreach (var p in list)
                {
                    if (p == null) continue;
                    if (p.currentlyHeldObjectServer == this || p.ItemOnlySlot == this ||
                        (p.ItemSlots != null && Array.IndexOf(p.ItemSlots, this) >= 0))
                        return p;
                }
                // Fallback for when no player script lists the item in any slot.
                return isHeld ? playerHeldBy : null;
            }
        }

        // ---- OWNER -> SERVER STATE REPORT -------------------------
        PlayerControllerB reportHolder;
        bool reportHeld, reportEquipped;
        float nextOwnerReport;
        float reportAt = -10f;

        // The owner client publishes, 4 times a second, whether its local player
        // carries this item and whether it is in hand.
        ulong reportOwner;
        void ReportOwnerState()
        {
            if (!IsOwner || NetworkObject == null || !NetworkObject.IsSpawned || Time.time < nextOwnerReport) return;
            nextOwnerReport = Time.time + 0.25f;
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null) return;
            bool held = !local.isPlayerDead && local.isPlayerControlled &&
                        (local.currentlyHeldObjectServer == this || local.ItemOnlySlot == this ||
                         (local.ItemSlots != null && System.Array.IndexOf(local.ItemSlots, this) >= 0));
            bool equipped = held && local.currentlyHeldObjectServer == this;
            // The host cannot send a ServerRpc to itself usefully, so it records its own state
            // directly.
            if (IsHostSide) AcceptOwnerState(OwnerClientId, held, equipped);
            else OwnerStateServerRpc(held, equipped);
        }

        [ServerRpc(RequireOwnership = false)]
        void OwnerStateServerRpc(bool held, bool equipped, ServerRpcParams rpc = default) => AcceptOwnerState(rpc.Receive.SenderClientId, held, equipped);

        void AcceptOwnerState(ulong sender, bool held, bool equipped)
        {
            // Only reports from the current owner are accepted, and only if that client maps to a
            // controlled player. Anything else is dropped without touching the stored report.
            if (!IsHostSide || NetworkObject == null || sender != OwnerClientId) return;
            var all = StartOfRound.Instance?.allPlayerScripts;
            if (all == null) return;
            PlayerControllerB found = null;
            foreach (var p in all) if (p != null && p.actualClientId == sender && p.isPlayerControlled) { found = p; break; }
            if (found == null) return;
            reportOwner = sender;
            reportHolder = found;
            reportHeld = held && !found.isPlayerDead;
            reportEquipped = reportHeld && equipped;
            reportAt = Time.time;
        }

        // Server authority: this behaviour's IsServer, or the network manager's
        // when the behaviour does not report it yet.
        bool IsHostSide => IsServer ||
                           (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer);

        public override void Update()
        {
            base.Update();
            ReportOwnerState();
            // Exceptions are caught so that a failing server tick still leaves base.Update, the
            // owner report and the beep playback running.
            try { if (IsHostSide && !exploded) ServerTick(Time.deltaTime); }
            catch (Exception e) { Plugin.Log.LogError($"[GoldFuse] {itemProperties?.itemName}: {e}"); }

            // client-side beeping (audible to holder + others)
            if (beeping) BeepTick();
        }

        // ---------------- SERVER ----------------
        void ServerTick(float dt)
        {
            string iname = itemProperties != null ? itemProperties.itemName : name;
            // --- latch maintenance ---
            if (armed)
            {
                // The holder is compared with the player snapshot taken when the fuse armed, and
                // the fuse must still be counting. Handing the item to another living player, or
                // pocketing it with HeldMeansInInventory off, therefore counts as detachment and
                // resets the fuse.
                bool heldByArmedHolder = Counting && Holder == armedHolder;
                if (!heldByArmedHolder)
                {
                    // Require ~0.5 s of continuous detachment before declaring a reset,
                    // so a brief flicker of the holder state does not burn the fuse.
                    notCountingFor += dt;
                    if (notCountingFor > 0.5f)
                    {
                        Plugin.Log.LogInfo($"[GoldFuse] {iname}: reset ({(!isHeld ? "dropped" : Holder == null || Holder.isPlayerDead ? "holder gone/dead" : Holder == armedHolder ? "pocketed" : "new holder")}) at {heldTime:F1}/{fuse:F1}s");
                        armed = false;
                        notCountingFor = 0f;
                        armedHolder = null;
                        // The cancel is sent only if the warning had started, so no needless RPCs
                        // go out on an ordinary reset.
                        if (warning) { warning = false; CancelWarnClientRpc(); }
                    }
                }
                else notCountingFor = 0f;
            }

            if (Counting)
            {
                if (!armed)
                {
                    armed = true;
                    heldTime = 0f;
                    armedHolder = Holder;   // snapshot the player object
                    // The Max stops the range from inverting when FuseMax is below FuseMin. With
                    // the defaults the fuse is 20 to 60 s.
                    fuse = UnityEngine.Random.Range(GoldScrapSettings.FuseMin,
                        Mathf.Max(GoldScrapSettings.FuseMin, GoldScrapSettings.FuseMax));
                    // The first countdown log comes after 10 s held, then one every 10 s.
                    nextReport = 10f;
                    Plugin.Log.LogInfo($"[GoldFuse] {iname}: armed, fuse {fuse:F1}s, holder {armedHolder?.playerUsername} (server={IsServer}, host={NetworkManager.Singleton?.IsHost})");
                }
                // Periodically log the remaining countdown.
                heldTime += dt;
                if (heldTime >= nextReport)
                {
                    nextReport += 10f;
                    Plugin.Log.LogInfo($"[GoldFuse] {iname}: {fuse - heldTime:F1}s remaining");
                }
                // A fuse shorter than the warning window starts beeping at once. Example: a 3 s
                // fuse with WarningSeconds 5 gives warnAt 3, so the warning fires at heldTime 0.
                float warnAt = Mathf.Min(GoldScrapSettings.WarningSeconds, fuse);
                if (!warning && heldTime >= fuse - warnAt)
                {
                    warning = true;
                    localWarned = false;
                    Plugin.Log.LogInfo($"[GoldFuse] {iname}: WARNING, {fuse - heldTime:F1}s to explosion");
                    WarnClientRpc(fuse - heldTime);
                    // WarnClientRpc may already have run StartLocalBeeps on this instance and set
                    // localWarned (it was cleared just above). If it did not, beeping starts here,
                    // so the server's own copy still beeps. StartLocalBeeps ignores a second start
                    // while beeping is on.
                    if (!localWarned) StartLocalBeeps(fuse - heldTime); // silent-holder safeguard
                }
                if (heldTime >= fuse)
                {
                    // Setting exploded stops further ServerTick calls from Update. The return
                    // skips the whisper logic on this final tick.
                    exploded = true;
                    warning = false;
                    localExploded = false;
                    Plugin.Log.LogInfo($"[GoldFuse] {iname}: EXPLODE at {transform.position} (holder {Holder?.playerUsername})");
                    Vector3 pos = Holder != null ? Holder.transform.position + Vector3.up : transform.position;
                    ExplodeClientRpc(pos);
                    // Explode host-side directly whenever the client path did not run locally.
                    if (!localExploded)
                    {
                        Plugin.Log.LogWarning($"[GoldFuse] {iname}: explode RPC did not run locally - exploding host-side directly");
                        DoExplode(pos);
                    }
                    StartCoroutine(ServerDespawn());
                    return;
                }
            }
            else if (warning)
            {
                warning = false;
                CancelWarnClientRpc();
                // Clears the server's local beeping at once rather than waiting for the RPC to
                // reach it.
                beeping = false;
            }

            // whispers while held
            if (HolderAlive && whisperClips != null && whisperClips.Length > 0)
            {
                whisperTimer -= dt;
                if (whisperTimer <= 0f)
                {
                    whisperTimer = UnityEngine.Random.Range(GoldScrapSettings.WhisperIntervalMin,
                        Mathf.Max(GoldScrapSettings.WhisperIntervalMin, GoldScrapSettings.WhisperIntervalMax));
                    WhisperClientRpc(UnityEngine.Random.Range(0, whisperClips.Length),
                        UnityEngine.Random.Range(0.92f, 1.06f), UnityEngine.Random.Range(-0.7f, 0.7f));
                }
            }
            else whisperTimer = UnityEngine.Random.Range(2f, 6f);
        }

        [ClientRpc]
        void WhisperClientRpc(int index, float pitch, float pan)
        {
            if (whisperClips == null || index < 0 || index >= whisperClips.Length || earSource == null) return;
            var clip = whisperClips[index];
            if (clip == null) return;
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Whisper to the HOLDER's ears, whether equipped or sidelined.
            if (local != null && playerHeldBy == local && isHeld)
            {
                earSource.pitch = pitch;
                earSource.panStereo = pan;
                earSource.PlayOneShot(clip, GoldScrapSettings.WhisperVolume);
            }
            else if (GoldScrapSettings.OthersHearWhispers)
            {
                worldWhisper.pitch = pitch;
                // Other players hear whispers at 45% of the holder's volume. This path uses the
                // source's default pan.
                worldWhisper.PlayOneShot(clip, GoldScrapSettings.WhisperVolume * 0.45f);
            }
        }

        // ---------------- WARNING ----------------
        [ClientRpc]
        void WarnClientRpc(float remaining)
        {
            StartLocalBeeps(remaining);
        }

        // Also invoked directly on the server in case the client RPC did not run there.
        void StartLocalBeeps(float remaining)
        {
            localWarned = true;
            if (beeping) return;
            beeping = true;
            // Sets a floor of 0.1 s so that a zero or negative remaining time still yields at
            // least one beep.
            beepEnd = Time.time + Mathf.Max(0.1f, remaining);
            nextBeep = Time.time;
            Plugin.Log.LogInfo($"[GoldFuse] {(itemProperties!=null?itemProperties.itemName:name)}: beeping ({remaining:F1}s, clip={beepClip!=null})");
        }

        [ClientRpc]
        void CancelWarnClientRpc()
        {
            beeping = false;
        }

        void BeepTick()
        {
            float remaining = beepEnd - Time.time;
            // Beeping continues for up to 0.5 s past the expected end, to cover RPC latency before
            // the explosion arrives. After that it stops by itself.
            if (remaining <= -0.5f) { beeping = false; return; }
            if (Time.time < nextBeep || beepClip == null || beepSource == null) return;
            // p falls from 1 to 0 over the warning window. Example: WarningSeconds 5 and 2.5 s
            // left give p = 0.5, pitch 1.175 and the next beep 0.335 s later. The Max keeps a
            // WarningSeconds near zero from dividing by zero.
            float p = Mathf.Clamp01(remaining / Mathf.Max(0.5f, GoldScrapSettings.WarningSeconds)); // 1 = early, 0 = boom
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool isMine = local != null && isHeld && playerHeldBy == local;
            // The holder hears it mostly 2D; everyone else hears it fully spatial.
            beepSource.spatialBlend = isMine ? 0.35f : 1f;
            beepSource.pitch = Mathf.Lerp(1.35f, 1f, p);
            beepSource.PlayOneShot(beepClip, GoldScrapSettings.BeepVolume);
            // Also transmit the beep over walkie-talkies and alert nearby enemies.
            WalkieTalkie.TransmitOneShotAudio(beepSource, beepClip, 0.5f);
            // The last argument marks the noise as coming from inside the closed ship.
            RoundManager.Instance?.PlayAudibleNoise(transform.position, 12f, 0.5f, 0, isInShipRoom && StartOfRound.Instance.hangarDoorsClosed);
            nextBeep = Time.time + Mathf.Lerp(0.07f, 0.6f, p);
        }

        // ---------------- EXPLOSION ----------------
        [ClientRpc]
        void ExplodeClientRpc(Vector3 pos)
        {
            DoExplode(pos);
        }

        // Guard against double delivery: if one instance received both the ClientRpc
        // and the server-side direct call, the explosion would be spawned twice.
        bool localExploded = false;
        bool localWarned = false;

        void DoExplode(Vector3 pos)
        {
            if (localExploded) return;
            localExploded = true;
            Plugin.Log.LogInfo($"[GoldFuse] {(itemProperties!=null?itemProperties.itemName:name)}: explosion at {pos}");
            beeping = false;
            exploded = true; // client-side flag so Update stops ticking
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Captured before the flags below change, for the inventory check.
            var holder = isHeld ? playerHeldBy : null;

            // Each instance spawns its own explosion at the given position.
            Landmine.SpawnExplosion(
                pos + Vector3.up * 0.3f,
                true,
                GoldScrapSettings.KillRange,
                GoldScrapSettings.DamageRange,
                GoldScrapSettings.NonLethalDamage,
                0f,
                null,
                false);

            // Make the item inert and invisible instead of disabling it.
            grabbable = false;
            grabbableToEnemies = false;
            deactivated = true;
            // Only the holder's own client takes the scrap out of their inventory (each
            // client drops its reference BEFORE the server despawns).
            if (holder != null && holder == local && isHeld && playerHeldBy == local && !local.isPlayerDead)
            {
                int slot = Array.IndexOf(local.ItemSlots, this);
                // DestroyItemInSlotAndSync both removes the item locally and syncs the removal, so
                // only the holder's client should call it.
                if (slot >= 0) local.DestroyItemInSlotAndSync(slot);
            }
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            if (radarIcon != null) radarIcon.gameObject.SetActive(false);
        }

        // Despawn only once the holder has dropped us, so we never yank the item
        // out from under the holder's hand. Server-side coroutine.
        IEnumerator ServerDespawn()
        {
            float t = 0f;
            // Wait (up to 3 s) for the holder to let go before despawning.
            while (t < 3f && isHeld && NetworkObject != null && NetworkObject.IsSpawned)
            {
                t += Time.deltaTime;
                yield return null;
            }
            // Gives clients time to run DoExplode and drop their slot reference before the object
            // vanishes.
            yield return new WaitForSeconds(0.25f); // let client RPCs land first
            if (NetworkObject == null || !NetworkObject.IsSpawned) yield break;
            // If a holder still has us in a slot, clear it so they are not left with a ghost.
            if (isHeld && playerHeldBy != null)
            {
                int slot = Array.IndexOf(playerHeldBy.ItemSlots, this);
                // Clears only the server's view of the slot. Clients have already cleared theirs
                // in DoExplode.
                if (slot >= 0) playerHeldBy.ItemSlots[slot] = null;
            }
            NetworkObject.Despawn(true);
        }

    }
}
