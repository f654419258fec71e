using System;
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// The Moon Rock. Dormant it does nothing. Once it wakes it stands up,
    /// glows, walks after the nearest player and launches a boulder at them
    /// every few seconds.
    /// </summary>
    public class MoonRockAI : EnemyAI
    {
        public const int StateDormant = 0;
        public const int StateAwake = 1;

        // One transform per joint. ApplyPose blends each of them between its
        // rest pose and its upright pose; the index decides how the walk and
        // the throw move it.
        public Transform[] bones;

        public Vector3[] restPos;      // joint position, slumped
        public Vector3[] upPos;        // joint position, upright (same order)
        public Vector3[] restRot;      // joint rotation, slumped
        public Vector3[] upRot;        // joint rotation, upright

        public Transform hand;         // the held boulder sits here
        public Transform[] pebbles;
        public Renderer[] glowRenderers;
        public Material glowMaterial;  // used while awake
        public Material crackMaterial; // used while dormant
        public ScanNodeProperties scan;
        public AudioClip rumbleClip;
        public AudioClip throwClip;
        public AudioClip impactClip;
        public AudioClip stepClip;     // footstep thud
        public AudioClip hurtClip;     // groan when shot
        public Material rockMaterial;  // reused for the boulder it throws

        /// <summary>
        /// The rock's own collision. On while it sits dormant, off once it is
        /// awake and walking.
        /// </summary>
        public Collider solid;

        // wake 0..1 : 0 = leaning motionless, 1 = fully upright
        private float wake01;
        private bool wakeStarted;
        private float stepTimer;
        private Vector3 lastPos;
        private float walkAmt; // eased 0..1 as it starts/stops walking

        private GameObject heldRock;
        private float walkPhase;       // advances with distance travelled
        private PlayerControllerB aimTarget;

        private bool angered;
        private bool removing;
        private bool lateSpawned;
        private float roundCheck;
        private float throwTimer = 3f;
        private float throwAnim = -1f;

        // ------------------------------------------------------------------
        public override void Start()
        {
            MoonRockCleanup.Normalize(gameObject);
            MoonRockCleanup.Rocks.Add(this);
            spawnedAt = Time.time;
            isOutside = true;
            base.Start();
            if (!OnApolloLevel())
            {
                // This enemy only belongs on Apollo; anywhere else it removes itself.
                Debug.Log("[Apollo11] Moon Rock spawned outside 11 Apollo; removing it.");
                RemoveSelf();
                return;
            }
            // Set again after base.Start, which may reset it for a spawned enemy.
            isOutside = true;
            enemyHP = MoonRockSettings.MaxHP;
            lastPos = transform.position;
            // A rock spawned at or after the transform hour only wakes when a
            // player comes near it; one spawned earlier wakes as soon as that
            // hour arrives.
            lateSpawned = ClockHour() >= MoonRockSettings.TransformHour;
            // Speed 0 keeps the dormant rock in place until DoAIInterval gives it a speed.
            if (agent)
            {
                agent.speed = 0f;
                agent.angularSpeed = 90f;
                agent.acceleration = 6f;
            }
            // Route the rock's audio through the same mixer group as the local
            // player's item audio.
            try
            {
                PlayerControllerB lp = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                UnityEngine.Audio.AudioMixerGroup mg =
                    lp != null && lp.itemAudio != null ? lp.itemAudio.outputAudioMixerGroup : null;
                if (mg != null)
                {
                    if (creatureSFX) creatureSFX.outputAudioMixerGroup = mg;
                    if (creatureVoice) creatureVoice.outputAudioMixerGroup = mg;
                }
            }
            catch { }
            // Drawn slumped from the first frame, before the first Update runs ApplyPose.
            ApplyPose(0f, 0f, 0f);     // start in the slumped pose, getting up is the scripted beat
            DropPebbles();
            SetEyes(false);
            Debug.Log($"[Apollo11] Moon Rock placed at {transform.position} ({(IsServer ? "host" : "client")}).");
            StartCoroutine(Diagnose());
        }

        /// <summary>
        /// A few seconds in, write out what the rock actually is: how many
        /// renderers it has, which are switched on, which are visible to a
        /// camera, its layers, bounds, material and where the ground is.
        /// </summary>
        private System.Collections.IEnumerator Diagnose()
        {
            yield return new WaitForSeconds(4f);
            try
            {
                var rs = GetComponentsInChildren<Renderer>(true);
                int on = 0, live = 0, seen = 0;
                var b = new Bounds(transform.position, Vector3.zero);
                foreach (var r in rs)
                {
                    if (r.enabled) on++;
                    if (r.gameObject.activeInHierarchy) live++;
                    if (r.isVisible) seen++;
                    b.Encapsulate(r.bounds);
                }
                int verts = 0;
                foreach (var f in GetComponentsInChildren<MeshFilter>(true))
                    if (f.sharedMesh != null) verts += f.sharedMesh.vertexCount;
                string layers = string.Join(",", rs.Select(r => LayerMask.LayerToName(r.gameObject.layer)).Distinct());
                var mat = rs.Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);

                // Where is the ground, and where is the rock in relation to it?
                string gInfo = "no hit";
                var gh = Physics.RaycastAll(transform.position + Vector3.up * 60f, Vector3.down, 200f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                var ghit = gh.Where(h => !h.collider.transform.IsChildOf(transform)).OrderBy(h => h.distance).ToArray();
                if (ghit.Length > 0)
                    gInfo = $"ground y={ghit[0].point.y:F2} ('{ghit[0].collider.name}'), rock y={transform.position.y:F2}, "
                          + $"top of rock {(b.max.y) - ghit[0].point.y:F2} m above ground";

                PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
                string dist = p != null
                    ? $"{Vector3.Distance(p.transform.position, transform.position):F0} m from local player"
                    : "no local player";

                string msg = $"[Apollo11] Moon Rock diag @ {transform.position}: renderers {rs.Length} (enabled {on}, active {live}, visible-to-a-camera {seen}), layers [{layers}], verts {verts}, "
                           + $"bounds c={b.center} size={b.size}, mat '{mat?.name}' shader '{mat?.shader?.name}' supported={(mat != null && mat.shader != null && mat.shader.isSupported)} queue={mat?.renderQueue}, {gInfo}, {dist}, state {currentBehaviourStateIndex}.";
                Debug.Log(msg);
            }
            catch (Exception e) { Debug.LogWarning("[Apollo11] Moon Rock diag failed: " + e); }
        }

        // ------------------------------------------------------------------
        private void DropPebbles()
        {
            if (pebbles == null) return;
            int snapped = 0;
            foreach (Transform t in pebbles)
            {
                if (t == null) continue;
                // The pebble's local height above the rock becomes its height above the ground it
                // lands on, less 4 cm so it sits slightly sunk in.
                float off = t.localPosition.y;
                Vector3 wp = t.position;
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(wp.x, transform.position.y + 6f, wp.z),
                        Vector3.down, 20f,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore)
                    .Where(h => !h.collider.transform.IsChildOf(transform))
                    .OrderBy(h => h.distance).ToArray();
                // Detach the pebble from the rock and hand it to the cleanup tracker.
                t.SetParent(null, true);
                MoonRockCleanup.TrackLoose(t.gameObject);
                if (hits.Length > 0)
                {
                    // Stand the pebble on the real ground, right where it was laid.
                    t.position = new Vector3(wp.x, hits[0].point.y + off - 0.04f, wp.z);
                    snapped++;
                }
                else
                {
                    // With no ground hit the pebble falls back to the rock's own height.
                    t.position = new Vector3(wp.x, transform.position.y + off - 0.04f, wp.z);
                }
            }
            Debug.Log($"[Apollo11] Moon Rock: {snapped}/{pebbles.Length} pebbles snapped to the ground.");
        }

        // ------------------------------------------------------------------
        public override void OnDestroy()
        {
            MoonRockCleanup.Rocks.Remove(this);
            if (pebbles != null)
            {
                foreach (Transform t in pebbles)
                    if (t != null)
                    {
                        // Taken out of the cleanup tracker first, so it never tries to act on a
                        // destroyed pebble.
                        MoonRockCleanup.Loose.Remove(t.gameObject);
                        Destroy(t.gameObject);
                    }
            }
            if (heldRock) Destroy(heldRock);
            base.OnDestroy();
        }

        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            if (pebbles != null)
                foreach (Transform t in pebbles)
                    if (t != null) Destroy(t.gameObject);
        }

        // --- level gating ---------------------------------------------
        private float spawnedAt;

        internal static bool OnApolloLevel()
        {
            StartOfRound sor = StartOfRound.Instance;
            RoundManager rm = RoundManager.Instance;
            if (sor == null || rm == null) return false;
            return rm.currentLevel != null && MoonFeatures.IsApollo(rm.currentLevel);
        }

        private bool ShouldExist()
        {
            if (!OnApolloLevel()) return false;
            // Once the ship is back in orbit the rocks go too. The first 15
            // seconds after spawning are exempt.
            return !(StartOfRound.Instance.inShipPhase && Time.time - spawnedAt > 15f);
        }

        private void RemoveSelf()
        {
            // removing is set only when a removal actually starts; a non-server client holding a
            // spawned rock does nothing and waits for the server's despawn.
            if (removing) return;
            bool netSpawned = NetworkObject != null && NetworkObject.IsSpawned;
            if (IsServer && netSpawned)
            {
                removing = true;
                // Despawn(true) also destroys the object on every client.
                NetworkObject.Despawn(true);
            }
            else if (!netSpawned)
            {
                removing = true;
                Destroy(gameObject);
            }
        }

        // --- visibility -----------------------------------------------
        //
        // The rock is shown whenever the viewer (the local player, or the
        // player they are spectating) is outside, and hidden while they are
        // inside the facility. This runs on each client for its own viewer.
        private bool loggedHide;
        private float meshCheck;

        internal void HideLocal()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = false;
            if (pebbles != null)
                foreach (var p in pebbles)
                    if (p != null) p.gameObject.SetActive(false);
            if (creatureSFX) creatureSFX.Stop();
        }

        private static bool ViewerOutside()
        {
            PlayerControllerB lp = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            // With no local player yet, the rock is treated as visible.
            if (lp == null) return true;
            // A dead local player sees through the spectated player, so visibility follows that
            // player's position.
            PlayerControllerB p = lp.isPlayerDead && lp.spectatedPlayerScript != null
                ? lp.spectatedPlayerScript : lp;
            return !p.isInsideFactory;
        }

        public override void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false,
                                             bool tamperWithMeshes = false)
        {
            // Whatever is requested, the mesh follows the viewer's position.
            bool show = ViewerOutside();
            // Only the first override is logged, so repeated game calls don't flood the log.
            if (enable != show && !loggedHide)
            {
                // Log the first request that gets overridden, and who asked.
                loggedHide = true;
                Debug.Log($"[Apollo11] Moon Rock: EnableEnemyMesh({enable}) requested by the game, using {show} (viewer outside={show}). Caller:\n{Environment.StackTrace}");
            }
            // The requested value is ignored; the mesh is shown or hidden only by where the viewer
            // is.
            base.EnableEnemyMesh(show, overrideDoNotSet, tamperWithMeshes);
        }

        private void KeepVisible(float dt)
        {
            meshCheck -= dt;
            // Runs at most twice a second; the layer compare then skips the call when it already
            // matches.
            if (meshCheck > 0f) return;
            meshCheck = 0.5f;
            // The mesh's layer tells whether it is drawn: "Enemies" while the
            // viewer is outside, "EnemiesNotRendered" while they're not.
            bool show = ViewerOutside();
            int want = LayerMask.NameToLayer(show ? "Enemies" : "EnemiesNotRendered");
            // Only meshRenderers[0] is sampled, so the layer of the first renderer stands for the
            // whole mesh.
            if (meshRenderers == null || meshRenderers.Length == 0
                || meshRenderers[0] == null
                || meshRenderers[0].gameObject.layer == want)
                return;
            // Through the game's own path, so its mesh state stays in step
            // with the layer.
            base.EnableEnemyMesh(show, true, false);
        }

        /// <summary>
        /// In-game clock hour: normalizedTimeOfDay runs from 0 at 6am to 1 at
        /// the end of the day.
        /// </summary>
        private static float ClockHour()
        {
            TimeOfDay t = TimeOfDay.Instance;
            if (t == null) return 0f;
            // With 7 hours in a day, normalizedTimeOfDay 0.5 gives 6 + 3.5 = 9.5; a null TimeOfDay
            // reads as 0, before any transform hour.
            return 6f + Mathf.Clamp01(t.normalizedTimeOfDay) * Mathf.Max(1, t.numberOfHours);
        }

        // ------------------------------------------------------------------
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Death, removal in progress, or everyone dead stop all AI decisions here.
            if (isEnemyDead || removing || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
                return;
            // Off Apollo, leave it to Update to remove the rock.
            if (!OnApolloLevel()) return;

            if (currentBehaviourStateIndex == StateDormant)
            {
                if (agent && agent.enabled) agent.speed = 0f;
                // Dormant: a shot always wakes it. From the transform hour on
                // it wakes by itself, or, if it spawned that late, once a
                // player comes close enough.
                bool day = ClockHour() >= MoonRockSettings.TransformHour;
                // angered is set only on the owner in HitEnemy, which also runs this interval.
                if (angered || (day && (!lateSpawned
                                        || NearestPlayerDistance() < MoonRockSettings.WakeRadius)))
                {
                    SwitchToBehaviourState(StateAwake);
                    // Overwrites the 3 s starting value, so the first throw waits at least 4 s
                    // after waking.
                    throwTimer = 4f;     // come at you first, then throw on a rhythm
                }
                return;
            }

            // --- awake: find someone and close in on them ---
            if (stunNormalizedTimer >= 0f || inSpecialAnimation)
            {
                if (agent && agent.enabled) agent.speed = 0f;
                return;
            }

            PlayerControllerB target = GetClosestPlayer(false, true, false);
            // Players inside the facility are never chased even if they are closest.
            bool have = target != null && PlayerIsTargetable(target, true, false, true) && !target.isInsideFactory;

            if (!have)
            {
                // Nobody to chase; wander between AI nodes and try again.
                targetPlayer = null;
                movingTowardsTargetPlayer = false;
                if (agent != null && agent.isOnNavMesh && allAINodes != null && allAINodes.Length > 0)
                {
                    // A new random node is chosen only when the old path is done or nearly so, so
                    // it doesn't jitter between nodes every interval.
                    if (!agent.hasPath || agent.remainingDistance < 2f)
                    {
                        Vector3 p = allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)].transform.position;
                        SetDestinationToPosition(p, false);
                    }
                }
                // Wandering runs at 60 % of chase speed.
                if (agent && agent.enabled) agent.speed = MoonRockSettings.Speed * 0.6f;
                return;
            }

            targetPlayer = target;
            float dist = Vector3.Distance(transform.position, target.transform.position);

            // Far off it chases; closer in it stands and throws (see Update),
            // unless the target comes within 8 m.
            if (dist > 22f)
            {
                movingTowardsTargetPlayer = true;
                if (agent && agent.enabled) agent.speed = MoonRockSettings.Speed;
            }
            else
            {
                movingTowardsTargetPlayer = false;   // hold position while lobbing
                if (agent && agent.enabled)
                {
                    agent.speed = dist < 8f ? MoonRockSettings.Speed : 0f;
                    if (dist < 8f) SetDestinationToPosition(target.transform.position, false);
                }
            }
        }

        /// <summary>Distance to the closest living, controlled player who is
        /// outside.</summary>
        private float NearestPlayerDistance()
        {
            // With no one eligible this stays float.MaxValue, so a late-spawned rock never wakes
            // by proximity.
            float best = float.MaxValue;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && !p.isInsideFactory)
                    best = Mathf.Min(best, Vector3.Distance(p.transform.position, transform.position));
            return best;
        }

        public override void Update()
        {
            // Once a second, check the rock still belongs here.
            roundCheck -= Time.deltaTime;
            if (roundCheck <= 0f)
            {
                roundCheck = 1f;
                if (!ShouldExist()) RemoveSelf();
            }
            // Once removal has begun, nothing else runs, including pose and throw logic on an
            // object that is going away.
            if (removing) return;

            base.Update();
            float dt = Time.deltaTime;
            KeepVisible(dt);
            if (isEnemyDead) return;

            bool awake = currentBehaviourStateIndex == StateAwake;
            if (awake && !wakeStarted) { wakeStarted = true; OnWakeLocal(); }

            if (awake && wake01 < 1f)
                wake01 = Mathf.MoveTowards(wake01, 1f, dt / 3f);

            // walking detection, from its own motion
            Vector3 delta = transform.position - lastPos;
            lastPos = transform.position;
            // Speed comes from the transform's horizontal movement, so it covers agent motion on
            // every client, not just the owner; vertical motion alone never counts as walking.
            float speed = dt > 0 ? new Vector3(delta.x, 0, delta.z).magnitude / dt : 0f;
            if (awake && speed > 0.2f)
            {
                walkPhase += dt * speed * 1.6f;
                stepTimer -= dt;
                if (stepTimer <= 0f)
                {
                    // One step sound and small shake every 0.85 s of walking, independent of
                    // walking speed.
                    stepTimer = 0.85f;
                    Play(stepClip, 0.8f, UnityEngine.Random.Range(0.85f, 1.05f));
                    StepShake();
                }
            }
            // ease walking in/out so it doesn't pop when the agent starts or stops
            walkAmt = Mathf.MoveTowards(walkAmt, (awake && speed > 0.2f) ? 1f : 0f, dt * 3f);
            ApplyPose(Smooth(wake01), walkAmt, throwAnim >= 0f ? ThrowAngle(throwAnim) : 0f);
            // Reset to -1 after the last segment of ThrowAngle ends at 1.5, which also lets the
            // owner start the next throw.
            if (throwAnim > 1.5f) throwAnim = -1f;  // animation complete

            // turn to face the target while awake, so it never reads as walking sideways
            if (awake && targetPlayer != null && wake01 >= 1f)
            {
                Vector3 facing = targetPlayer.transform.position - transform.position;
                facing.y = 0f;
                if (facing.sqrMagnitude > 0.1f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                                          Quaternion.LookRotation(facing), 60f * dt);
            }

            // Advanced after ApplyPose, so the first frame of a throw draws the arm at angle 0.
            if (throwAnim >= 0f) throwAnim += dt;

            // --- throwing (owner drives it) ---
            if (IsOwner && awake && wake01 >= 1f && stunNormalizedTimer < 0f)
            {
                throwTimer -= dt;
                // throwAnim < 0 keeps a new throw from starting while the arm is still mid-swing.
                if (throwTimer <= 0f && throwAnim < 0f)
                {
                    PlayerControllerB t = targetPlayer;
                    if (t != null && !t.isPlayerDead && !t.isInsideFactory &&
                        Vector3.Distance(t.transform.position, transform.position) <= MoonRockSettings.ThrowRange)
                    {
                        // Interval is jittered by 0.8..1.3, e.g. a ThrowInterval of 5 gives 4 to
                        // 6.5 s.
                        throwTimer = MoonRockSettings.ThrowInterval * UnityEngine.Random.Range(0.8f, 1.3f);
                        // The player id rides along so every client builds the held boulder from
                        // the same seed (id * 13 + 5) and aims at the same player, e.g. id 2 gives
                        // seed 31.
                        StartThrowClientRpc((int)t.playerClientId);
                    }
                    else throwTimer = 1f;   // nobody throwable close, check again soon
                }
            }

            // The solid collider is on while dormant and off while awake.
            if (solid != null && solid.enabled == awake) solid.enabled = !awake;

            // --- scan node matches the state ---
            if (scan != null)
            {
                // Scan node type and text follow the state every frame, so a dormant rock scans as
                // scenery and an awake one as a threat.
                scan.nodeType = awake ? 1 : 0;
                scan.headerText = awake ? "Moon Rock" : "Boulder";
                scan.subText = awake ? "It's awake!" : "Just a rock...?";
            }
        }

        /// <summary>
        /// Smoothstep curve: 0 and 1 stay fixed with zero slope at both ends, e.g. 0.5 maps to 0.5
        /// and 0.25 to 0.156.
        /// </summary>
        private static float Smooth(float x) { return x * x * (3f - 2f * x); }

        /// <summary>The arm in a throw: up and back, over the top and down.</summary>
        private static float ThrowAngle(float t)
        {
            // Wind-up runs t 0..0.7 to 165 degrees, the strike t 0.7..1 down to -50, and t 1..1.5
            // settles back to 0; Update clears throwAnim once it passes 1.5. At t = 0.85 the arm
            // is at 165 - 215 * 0.5 = 57.5 degrees.
            if (t < 0.7f) return Mathf.SmoothStep(0f, 165f, t / 0.7f);
            if (t < 1f) return Mathf.Lerp(165f, -50f, (t - 0.7f) / 0.3f);
            return Mathf.SmoothStep(-50f, 0f, Mathf.Clamp01((t - 1f) / 0.5f));
        }

        // -----------------------------------------------------------------
        // Pose interpolation: every joint blends from its slumped position and
        // rotation to its upright one by `w`.
        //
        // `walk` (0..1) scales a stepping sway driven by walkPhase: Body, Head
        // and both arms bob up mid-stride, and every joint but Head tilts with it.
        //
        // `armSwing` (in degrees) is added to ArmR's pitch on top of that,
        // so the throw animation plays over a walk.
        private void ApplyPose(float w, float walk, float armSwing)
        {
            if (bones == null || restPos == null) return;
            // walkPhase grows by speed * 1.6 per second, so one full sine cycle (two strides)
            // covers 2 / 1.6 = 1.25 m of travel regardless of speed.
            float swing = Mathf.Sin(walkPhase * Mathf.PI) * walk;       // +1/-1 over a stride
            // The bob peaks at 0.12 at both +1 and -1, so joints rise twice per sine cycle, once
            // per foot.
            float bob = Mathf.Abs(swing) * 0.12f;                       // rises mid-stride
            // Bounded by bones and restPos only; upPos, restRot and upRot must be at least as long
            // as restPos or indexing throws.
            for (int i = 0; i < bones.Length && i < restPos.Length; i++)
            {
                Transform t = bones[i];
                if (t == null) continue;
                // w is the smoothed wake value, so 0 leaves every joint exactly at its rest pose
                // and 1 at its upright pose.
                Vector3 p = Vector3.Lerp(restPos[i], upPos[i], w);
                Quaternion r = Quaternion.Slerp(Quaternion.Euler(restRot[i]),
                                                Quaternion.Euler(upRot[i]), w);
                switch (i)
                {
                    case MoonRockFactory.Body: // bobs and rolls with each stride
                        p.y += bob;
                        r *= Quaternion.Euler(0f, 0f, swing * 4f);
                        break;
                    case MoonRockFactory.Head:
                        p.y += bob;
                        break;
                    case MoonRockFactory.ArmL:
                        p.y += bob;
                        r *= Quaternion.Euler(-swing * 14f, 0f, 0f);
                        break;
                    case MoonRockFactory.ArmR: // swings with the stride, plus the throw
                        p.y += bob;
                        r *= Quaternion.Euler(swing * 14f + armSwing, 0f, 0f);
                        break;
                    case MoonRockFactory.LegL: // lifts on one half of the stride
                        r *= Quaternion.Euler(swing * 22f, 0f, 0f);
                        // LegL and LegR lift on opposite signs of swing, so only one of them is
                        // raised at a time.
                        p.y += Mathf.Max(0f, swing) * 0.15f;
                        break;
                    case MoonRockFactory.LegR: // lifts on the other half
                        r *= Quaternion.Euler(-swing * 22f, 0f, 0f);
                        p.y += Mathf.Max(0f, -swing) * 0.15f;
                        break;
                }
                t.localPosition = p;
                t.localRotation = r;
            }
        }

        /// <summary>One loud rumble the moment it wakes, plus the glow.</summary>
        private void OnWakeLocal()
        {
            Play(rumbleClip, 1f, 1f);
            SetEyes(true);
            // Shake the camera if the local player is nearby and outside.
            var lp = GameNetworkManager.Instance?.localPlayerController;
            if (lp != null && !lp.isInsideFactory && Vector3.Distance(lp.transform.position, transform.position) < 30f && HUDManager.Instance != null)
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            Debug.Log("[Apollo11] Moon Rock woke up.");
        }

        private void StepShake()
        {
            var lp = GameNetworkManager.Instance?.localPlayerController;
            if (lp != null && !lp.isInsideFactory && Vector3.Distance(lp.transform.position, transform.position) < 12f && HUDManager.Instance != null)
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }

        private void SetEyes(bool on)
        {
            if (glowRenderers == null) return;
            var m = on ? glowMaterial : crackMaterial;
            foreach (var r in glowRenderers)
                if (r != null && m != null) r.sharedMaterial = m;
        }

        /// <summary>Every client makes its own sound, no network traffic for them.</summary>
        private void Play(AudioClip c, float vol, float pitch)
        {
            if (c == null || creatureSFX == null) return;
            creatureSFX.pitch = pitch;
            creatureSFX.PlayOneShot(c, vol * MoonRockSettings.Volume);
        }

        // ------------------------------------------------------------------
        // Throwing

        [ClientRpc]
        private void StartThrowClientRpc(int playerId)
        {
            throwAnim = 0f;             // every client animates its own copy of the arm
            if (heldRock) Destroy(heldRock);
            if (hand != null)
            {
                // A held boulder made from playerId keeps the same look on every client without
                // sending a seed of its own.
                heldRock = MoonRockFactory.MakeThrownRock(rockMaterial, playerId * 13 + 5);
                MoonRockCleanup.Normalize(heldRock);
                heldRock.transform.SetParent(hand, false);
                heldRock.transform.localPosition = new Vector3(0f, -0.2f, 0.35f);
                // If the release never arrives (owner dies, target lost), the held copy still goes
                // after 2.5 s; the 0.9 s release delay falls well inside that window.
                Destroy(heldRock, 2.5f);                       // safety net if the throw never happens
            }
            aimTarget = (playerId >= 0 && playerId < StartOfRound.Instance.allPlayerScripts.Length)
                        ? StartOfRound.Instance.allPlayerScripts[playerId] : null;
            if (IsOwner)
                StartCoroutine(ReleaseAfter(0.9f));   // let the arm get over the top first
        }

        private IEnumerator ReleaseAfter(float delay)
        {
            yield return new WaitForSeconds(delay);
            // A dead rock or a target id outside allPlayerScripts ends the throw here; the held
            // copy is left to its timed destroy.
            if (isEnemyDead || aimTarget == null) yield break;
            Vector3 from = hand != null ? hand.position : transform.position + Vector3.up * 5f;
            Vector2 spread = UnityEngine.Random.insideUnitCircle * MoonRockSettings.ThrowSpread;
            Vector3 to = aimTarget.transform.position + new Vector3(spread.x, 0f, spread.y);
            RaycastHit hit;
            // The spread point is pushed down onto the ground from 20 m above, so the boulder
            // lands on the terrain rather than at the player's feet height; with no hit the raw
            // point is kept.
            if (Physics.Raycast(to + Vector3.up * 20f, Vector3.down, out hit, 60f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                to = hit.point;
            float flight = MoonRockSettings.FlightTime * UnityEngine.Random.Range(0.9f, 1.15f);
            // from, to, flight and seed are all decided on the owner and sent as values, so each
            // client's simulation starts from identical numbers.
            ThrowClientRpc(from, to, flight, UnityEngine.Random.Range(0, 1000));
        }

        [ClientRpc]
        private void ThrowClientRpc(Vector3 from, Vector3 to, float flight, int seed)
        {
            Play(throwClip, 1f, UnityEngine.Random.Range(0.9f, 1.1f));
            // The held copy is replaced by the flying one on every client at the same moment.
            if (heldRock) { Destroy(heldRock); heldRock = null; }
            var go = MoonRockFactory.MakeThrownRock(rockMaterial, seed);
            go.transform.position = from;
            MoonRockCleanup.TrackLoose(go);   // tracked so it can be cleaned up if the rock goes mid-throw
            var proj = go.AddComponent<MoonRockProjectile>();
            // Every client simulates the same boulder from the same numbers.
            proj.Launch(from, to, flight, impactClip, creatureSFX != null ? creatureSFX.outputAudioMixerGroup : null);
        }

        // ------------------------------------------------------------------
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            // Already dead: the hit is ignored, with no groan and no extra damage.
            if (isEnemyDead) return;
            Play(hurtClip, 1f, UnityEngine.Random.Range(0.9f, 1.1f));
            // Applied on every client so the local HP stays in step, but only the owner acts on
            // it.
            enemyHP -= force;
            if (IsOwner)
            {
                // Being shot while it's still asleep wakes it (and it will come for you)
                if (currentBehaviourStateIndex == StateDormant) angered = true;
                // Only the owner kills, so the death is triggered once.
                if (enemyHP <= 0) KillEnemyOnOwnerClient();
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            Play(impactClip, 1.2f, 0.7f);
            SetEyes(false);
            if (agent && agent.enabled) agent.speed = 0f;
            // Collapse into rubble: every joint separates and drops.
            StartCoroutine(Crumble());
        }

        private IEnumerator Crumble()
        {
            if (heldRock) Destroy(heldRock);
            // Without bones there is nothing to crumble; the held boulder is still removed.
            if (bones == null) yield break;
            // Start from wherever each joint actually is right now.
            var sp = new Vector3[bones.Length];
            var sq = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                if (bones[i]) { sp[i] = bones[i].localPosition; sq[i] = bones[i].localRotation; }
            float t = 0f;
            while (t < 1f)
            {
                // The collapse takes 1.4 s; with e = t * t it moves only a quarter of the way in
                // the first 0.7 s.
                t += Time.deltaTime / 1.4f;
                float e = t * t;   // accelerates like a fall
                for (int i = 0; i < bones.Length; i++)
                {
                    if (!bones[i]) continue;
                    // each piece heads a little off on its own, so they scatter
                    Vector3 sprawl = restPos[i] + new Vector3((i % 2 == 0 ? -0.25f : 0.25f) * i * 0.3f,
                                                              -0.35f, 0.1f * i);
                    bones[i].localPosition = Vector3.Lerp(sp[i], sprawl, e);
                    bones[i].localRotation = Quaternion.Slerp(sq[i],
                        Quaternion.Euler(restRot[i] + new Vector3(i * 7f, i * 11f, -i * 5f)), e);
                }
                yield return null;
            }
        }
    }
}
