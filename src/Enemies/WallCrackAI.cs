/*
 * Turns an enemy into a fixed wall hazard. At Start the server casts rays from its spawn and
 * nearby inside AI nodes to find a flat, clear wall face above standable floor, then sends that
 * pose to every client with PlaceClientRpc. Once placed, Update restores the pose each frame and
 * plays idle sounds, and the server watches for a player in front to grab. GrabClientRpc records
 * the pinned player on every client, and that player's own client holds them at pinPoint and
 * applies crush damage on a timer. A teammate's interaction asks the server to release them, which
 * resets every client and starts a cooldown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace Apollo11Mod.Enemies
{
    public class WallCrackAI : EnemyAI
    {
        /// <summary>
        /// Values stored in currentBehaviourStateIndex; Pinning is entered in GrabClientRpc and
        /// Idle again in ReleaseClientRpc.
        /// </summary>
        const int StateIdle = 0;
        const int StatePinning = 1;

        /// <summary>
        /// Static, so one setting covers every instance; Start reads it once to show or hide the
        /// child named DebugMarker.
        /// </summary>
        public static bool ShowDebugMarker = false;

        [Header("Wall Crack")]
        public float grabRange = 1.5f;
        /// <summary>
        /// Seconds. ReleaseClientRpc sets it on every client, but only the server counts it down
        /// and checks it before calling TryGrab.
        /// </summary>
        public float grabCooldown = 8f;

        public AudioClip[] idleClips;
        public AudioClip grabClip;
        public AudioClip crushLoopClip;

        /// <summary>
        /// Seconds; each idle sound picks a new random wait between min and max.
        /// </summary>
        public float idleSoundMin = 3f;
        public float idleSoundMax = 6f;
        /// <summary>
        /// Dealt every crushTickInterval seconds. With 5 damage every 2 s, a player at 100 health
        /// is damaged 19 times and killed on the 20th tick, about 40 s after the grab.
        /// </summary>
        public int crushDamage = 5;
        public float crushTickInterval = 2f;
        /// <summary>
        /// Ray length for the strict pass; the relaxed pass uses 1.5 times this, 12 m by default.
        /// </summary>
        public float wallSearchRadius = 8f;

        /// <summary>
        /// Matched as lowercase substrings anywhere in a collider's full hierarchy path during the
        /// strict pass, so a word inside any parent name also rejects the wall.
        /// </summary>
        static readonly string[] BadWords = { "pipe", "rail", "catwalk", "door", "prop", "ladder", "vent", "lamp", "cable", "wire",
            "stair", "beam", "valve", "fan", "shelf", "locker", "crate", "barrel", "machine", "tank", "grate", "fence", "window",
            "sign", "trigger", "scan", "elevator", "breaker", "turret", "landmine", "steam" };
        /// <summary>
        /// Every word here is also in BadWords; the relaxed pass checks only this shorter list, so
        /// walls named after the remaining words are allowed then.
        /// </summary>
        static readonly string[] CriticalWords = { "door", "ladder", "vent", "elevator", "trigger", "turret", "landmine", "steam",
            "catwalk", "rail", "stair", "window", "scan", "breaker" };

        /// <summary>
        /// Start falls back to the creature's own transform. A separate pinPoint is moved to the
        /// floor in front of the wall by PlaceClientRpc.
        /// </summary>
        public Transform pinPoint;
        /// <summary>
        /// Usable only while a player is pinned; GrabClientRpc enables it and both release paths
        /// disable it.
        /// </summary>
        public InteractTrigger freeTrigger;

        /// <summary>
        /// Set on every client by GrabClientRpc. Non-null is what drives holding, damage and the
        /// release checks.
        /// </summary>
        PlayerControllerB pinnedPlayer;
        float idleSoundTimer;
        float cooldownTimer;
        float crushTimer;
        /// <summary>
        /// Stays false until PlaceClientRpc runs, and Update does nothing until then. It also stays
        /// false if the server's wall search throws.
        /// </summary>
        bool placedOnWall;
        Vector3 wallPos;
        Quaternion wallRot;
        /// <summary>
        /// A wall that passed validation; a lower score is a better choice.
        /// </summary>
        struct WallCandidate
        {
            public RaycastHit hit;
            public float score;
            public string path;
        }

        public override void Start()
        {
            base.Start();

            // Runs on every client, because the material changes are local to each machine.
            RemoveGlow();

            if (agent != null) agent.enabled = false;   // wall creature, never navmesh-roam

            var marker = transform.Find("DebugMarker");
            if (marker != null) marker.gameObject.SetActive(ShowDebugMarker);

            idleSoundTimer = Random.Range(idleSoundMin, idleSoundMax);
            // Keeps pinPoint non-null so LateUpdate can read its position without a check.
            if (pinPoint == null) pinPoint = transform;
            if (freeTrigger != null)
            {
                freeTrigger.interactable = false;
                // The listener is added once here. OnFreeInteract filters out calls that come
                // while nobody is pinned.
                freeTrigger.onInteract.AddListener(OnFreeInteract);
            }

            Debug.Log($"[Apollo11] WallCrack Start at {transform.position}, IsServer={IsServer}");

            if (IsServer)
            {
                // Only the server searches, and clients learn the result through PlaceClientRpc.
                // If this throws, no RPC is sent and the creature stays inactive everywhere.
                try { PlaceOnNearestWall(); }
                catch (System.Exception ex) { Debug.LogError($"[Apollo11] WallCrack snap failed: {ex}"); }
            }
        }

        void RemoveGlow()
        {
            // Blacks out the emissive colour, metallic and smoothness settings and darkens the
            // base colour on every material under Model, skipping any property a shader lacks.
            var model = transform.Find("Model");
            if (model != null)
            {
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var mat in renderer.materials)
                    {
                        foreach (var prop in new[] { "_EmissiveColor", "_EmissiveColorLDR", "_EmissionColor" })
                            if (mat.HasProperty(prop)) mat.SetColor(prop, Color.black);
                        if (mat.HasProperty("_EmissiveIntensity")) mat.SetFloat("_EmissiveIntensity", 0f);
                        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.1f);
                        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", new Color(0.02f, 0.02f, 0.02f));
                    }
                }
            }
            var glow = transform.Find("CrackGlow");
            if (glow != null) glow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the hierarchy path by putting each parent's name in front of the one before it. A
        /// leaf Wall under Room under Level gives "Level/Room/Wall".
        /// </summary>
        static string PathOf(Transform t)
        {
            var sb = new StringBuilder(t.name);
            for (var p = t.parent; p != null; p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first word in list order that occurs, so the reason logged depends on the
        /// array order.
        /// </summary>
        static string BadWordIn(string path)
        {
            var lower = path.ToLowerInvariant();

            foreach (var word in BadWords)
                if (lower.Contains(word)) return word;

            return null;
        }

        static string WordIn(string path, string[] words)
        {
            var lower = path.ToLowerInvariant();

            foreach (var word in words)
                if (lower.Contains(word)) return word;

            return null;
        }

        // hit: surface we hit (normal = outward face). returns null if good, else rejection reason
        string ValidateWall(RaycastHit hit, int mask, out float score, out string path, bool relaxed = false)
        {
            // Both out values are set before any early return, so callers always get a path, even
            // for a rejected wall.
            score = 0f;
            path = PathOf(hit.collider.transform);

            if (hit.collider.isTrigger) return "trigger";
            if (hit.collider.attachedRigidbody != null) return "rigidbody";
            // A limit of 0.2 on normal.y allows about 11.5 degrees of tilt from vertical; the
            // relaxed 0.35 allows about 20.5 degrees.
            if (Mathf.Abs(hit.normal.y) > (relaxed ? 0.35f : 0.2f)) return "not vertical";  // floor/ceiling/sloped

            var badName = relaxed ? WordIn(path, CriticalWords) : BadWordIn(path);
            if (badName != null) return "name:" + badName;

            var angleTolerance = relaxed ? 22f : 10f;
            var flatTolerance = relaxed ? 0.18f : 0.05f;
            // The strict pass tests a 4 by 3 grid of 12 samples; the relaxed pass tests a 3 by 2
            // grid of 6.
            var columns = relaxed ? 3 : 4;
            var rows = relaxed ? 2 : 3;

            // footprint check: every sample of a grid around the hit must land on flat wall free of props
            var normal = hit.normal;
            // across runs horizontally along the wall and up runs upward within it. The tilt check
            // above keeps normal away from vertical, so the cross product is never near zero.
            var across = Vector3.Cross(Vector3.up, normal).normalized;
            var up = Vector3.Cross(normal, across).normalized;

            for (int c = 0; c < columns; c++)
            {
                for (int r = 0; r < rows; r++)
                {
                    // Strict offsets are -0.5, -0.17, 0.17 and 0.5 m across by -0.65, 0 and 0.65 m
                    // up. Relaxed offsets are -0.4, 0 and 0.4 across by -0.5 and 0.5 up.
                    var offset = relaxed
                        ? across * (-0.4f + c * 0.4f) + up * (-0.5f + r * 1f)
                        : across * (-0.5f + c / 3f) + up * (-0.65f + r * 0.65f);

                    // Starting 0.3 m in front and casting 0.6 m back finds the surface only within
                    // 0.3 m either side of the hit plane. A miss means a hole or a recess at that
                    // sample.
                    if (!Physics.Raycast(hit.point + offset + normal * (relaxed ? 0.4f : 0.3f), -normal, out var flat, relaxed ? 0.8f : 0.6f,
                        mask, QueryTriggerInteraction.Ignore))
                        return "not flat (gap)";

                    if (Vector3.Angle(flat.normal, normal) > angleTolerance) return "not flat (angle)";
                    // Rejects a step or bulge more than 5 cm (strict) or 18 cm (relaxed) off the
                    // hit plane along the normal.
                    if (Mathf.Abs(Vector3.Dot(flat.point - hit.point, normal)) > flatTolerance) return "not flat (depth)";

                    // A second collider inside the footprint is allowed only if it is solid,
                    // static and passes the same name check.
                    if (flat.collider != hit.collider)
                    {
                        if (flat.collider.isTrigger || flat.collider.attachedRigidbody != null) return "not flat (other collider)";

                        var otherBad = relaxed ? WordIn(PathOf(flat.collider.transform), CriticalWords) : BadWordIn(PathOf(flat.collider.transform));
                        if (otherBad != null) return "not flat (prop in footprint)";
                    }
                }
            }

            // floor below, standable height above it, path clear and room for a player
            if (!Physics.Raycast(hit.point + normal * 0.4f, Vector3.down, out var floor, 3f, mask, QueryTriggerInteraction.Ignore) || floor.normal.y < 0.7f)
                return "no floor";

            // Rays leave the eye 1.2 m above each origin, so on level floor a hit is about 1.2 m
            // up and passes both the strict 0.85–2 m and relaxed 0.6–2.4 m ranges.
            var height = hit.point.y - floor.point.y;
            if (height < (relaxed ? 0.6f : 0.85f) || height > (relaxed ? 2.4f : 2f)) return "bad height";

            // Anything within 1 m straight out from the face rejects it.
            if (Physics.Raycast(hit.point + normal * 0.05f, normal, 1f, mask, QueryTriggerInteraction.Ignore)) return "blocked in front";

            // The capsule's sphere centres are 0.65 m out from the wall, so with radius 0.35 it
            // checks from 0.1 to 1.95 m above the floor, where a pinned player stands.
            var feet = floor.point + Vector3.up * 0.45f + normal * 0.65f;
            var head = floor.point + Vector3.up * 1.6f + normal * 0.65f;
            if (Physics.CheckCapsule(feet, head, 0.35f, mask, QueryTriggerInteraction.Ignore)) return "no room for player";

            // Score starts at ray distance and drops with bonuses. A 3 m hit on the Room layer, on
            // a collider named "Wall_A" with bounds over 4 m, scores 3 - 2 - 1 - 0.5 = -0.5.
            score = hit.distance;
            var roomLayer = LayerMask.NameToLayer("Room");
            var collidersLayer = LayerMask.NameToLayer("Colliders");
            if (hit.collider.gameObject.layer == roomLayer || hit.collider.gameObject.layer == collidersLayer) score -= 2f;

            var lower = hit.collider.name.ToLowerInvariant();
            if (lower.Contains("wall") || lower.Contains("mesh") || lower.Contains("cube")) score -= 1f;

            if (hit.collider.bounds.size.magnitude > 4f) score -= 0.5f;

            return null;
        }

        /// <summary>
        /// Searches from several origins in up to two passes and keeps the lowest-scoring valid
        /// hit. It runs on the server only and always ends with PlaceClientRpc or a despawn.
        /// </summary>
        void PlaceOnNearestWall()
        {
            var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

            // Starts with the spawn point, then adds up to 8 inside AI nodes within 25 m, nearest
            // first.
            var origins = new List<Vector3> { transform.position };
            var nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
            if (nodes != null) origins.AddRange(nodes.Where(x => x != null).Select(x => x.transform.position).Where(p => Vector3.Distance(p, transform.position) < 25f).OrderBy(p => Vector3.Distance(p, transform.position)).Take(8));

            var rejects = new Dictionary<string, int>();
            WallCandidate? best = null;
            var tested = 0;
            var relaxed = false;

            // The second, relaxed pass runs only when the strict pass found nothing. relaxed keeps
            // its last value afterwards for the log.
            for (var pass = 0; pass < 2 && !best.HasValue; pass++)
            {
                relaxed = pass == 1;
                if (relaxed)
                {
                    // Widens the set with up to 12 more nodes within 45 m, skipping positions
                    // already listed.
                    if (nodes != null) origins.AddRange(nodes.Where(x => x != null).Select(x => x.transform.position).Where(p => Vector3.Distance(p, transform.position) < 45f && !origins.Contains(p)).OrderBy(p => Vector3.Distance(p, transform.position)).Take(12));
                }

        for (int o = 0; o < origins.Count; o++)
        {
            var eye = origins[o] + Vector3.up * 1.2f;

            // Sixteen horizontal rays, 22.5 degrees apart, cover a full circle.
            for (int i = 0; i < 16; i++)
            {
                var dir = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;

                if (!Physics.Raycast(eye, dir, out var hit, wallSearchRadius * (relaxed ? 1.5f : 1f), mask, QueryTriggerInteraction.Ignore)) continue;

                tested++;

                var reject = ValidateWall(hit, mask, out var score, out var path, relaxed);
                if (reject != null)
                {
                    var key = (relaxed ? "relaxed " : "") + reject;
                    rejects[key] = rejects.TryGetValue(key, out var n) ? n + 1 : 1;
                    continue;
                }

                // Penalises later origins: a hit from origin index 2 gets 3 added, so a nearby
                // wall seen from the spawn usually wins.
                score += o * 1.5f;

                if (best == null || score < best.Value.score)
                    best = new WallCandidate { hit = hit, score = score, path = path };

            }

            // A candidate found from the spawn point itself ends this pass without trying the AI
            // nodes.
            if (best != null && o == 0) break; // center origin covers it
        }
            }

        // Rejection counts sorted from most to least common, for the log only.
        var rejectSummary = string.Join(", ", rejects.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + "=" + kv.Value));

            if (best != null)
            {
                var hit = best.Value.hit;
                var pos = hit.point + hit.normal * 0.02f; // sit just off the surface
                // Facing the wall normal makes transform.forward point out of the wall. TryGrab,
                // PlaceClientRpc and PopOff all use it as the direction toward the room.
                var rot = Quaternion.LookRotation(hit.normal, Vector3.up);

                Debug.Log($"[Apollo11] WallCrack snap{(relaxed ? " (relaxed)" : "")}: HIT '{best.Value.path}' (layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}) at {pos}, " +
                    $"normal {hit.normal}, {Vector3.Distance(pos, transform.position):F2} m from spawn; tested {tested} hits over {origins.Count} origins; rejects: {rejectSummary}");

                PlaceClientRpc(pos, rot);
            }
        else
        {
            Debug.LogWarning($"[Apollo11] WallCrack snap: MISS, no valid flat wall near {transform.position} ({tested} hits over {origins.Count} origins; rejects: {rejectSummary}); staying put");

            // When MoonFeatures.IsApollo reports true, the creature keeps its spawn pose instead
            // of being removed.
            var onMoon = MoonFeatures.IsApollo(StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null);

            if (!onMoon && NetworkObject != null && NetworkObject.IsSpawned)
            {
                Debug.LogWarning("[Apollo11] WallCrack: no wall here, despawning");
                NetworkObject.Despawn();
                return;
            }

            // Clients still need the RPC so placedOnWall becomes true and the creature works at
            // its spawn pose.
            PlaceClientRpc(transform.position, transform.rotation);
        }
    }

        [ClientRpc]
        void PlaceClientRpc(Vector3 pos, Quaternion rot)
        {
            // Runs on every client, so placement and the pinPoint floor ray repeat locally rather
            // than being synced separately.
            if (agent != null) agent.enabled = false;  // in case it was spawned by network before Start ran
            wallPos = pos;
            wallRot = rot;
            transform.SetPositionAndRotation(pos, rot);
            serverPosition = pos;                      // netcode smoothing fights the move otherwise
            placedOnWall = true;

            if (pinPoint != null && pinPoint != transform)
            {
                // Probes for floor 0.6 m out from the wall, where TryGrab expects a player to
                // stand.
                var eye = pos + transform.forward * 0.6f;
                if (Physics.Raycast(eye, Vector3.down, out var floor, 3f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    pinPoint.position = floor.point + Vector3.up * 0.05f;
                else
                    pinPoint.position = eye + Vector3.down * 1.15f; // fallback: assumed floor below the crack
            }

            Debug.Log($"[Apollo11] WallCrack placed ({(IsServer ? "host" : "client")}): pos={pos} " +
                $"normal={transform.forward} pinPoint={(pinPoint ? pinPoint.position : pos)} marker={ShowDebugMarker}");
        }

        /// <summary>
        /// Snaps the creature back when it drifts more than 1 cm (0.0001 squared) or turns at all
        /// from the placed pose.
        /// </summary>
        void EnforceWallPose()
        {
            if (!placedOnWall) return;
            if (agent != null && agent.enabled) agent.enabled = false;
            if ((transform.position - wallPos).sqrMagnitude > 0.0001f || transform.rotation != wallRot)
            {
                Debug.LogWarning($"[Apollo11] WallCrack was moved to {transform.position}; restoring {wallPos}");
                transform.SetPositionAndRotation(wallPos, wallRot);
            }
            serverPosition = wallPos; // keep netcode smoothing idle
        }

        /// <summary>
        /// Before placement nothing runs, not even idle sounds. Grabbing and release checks are
        /// server-only, and damage runs only on the pinned player's own machine.
        /// </summary>
        public override void Update()
        {
            if (isEnemyDead) return;

            if (!placedOnWall) return;

            EnforceWallPose();
            TickIdleSound();

            if (IsServer)
            {
                if (cooldownTimer > 0f) cooldownTimer -= Time.deltaTime;

                if (currentBehaviourStateIndex == StateIdle && cooldownTimer <= 0f)
                {
                    TryGrab();
                }
                else if (currentBehaviourStateIndex == StatePinning)
                {
                    // Releases with freedByTeammate false when the held player dies or disappears,
                    // so the creature can grab again after the cooldown.
                    if (pinnedPlayer == null || pinnedPlayer.isPlayerDead) ReleaseClientRpc(false);
                }
            }

            // Damage is applied only by the pinned player's own client, so each crush tick counts
            // once.
            if (pinnedPlayer != null && pinnedPlayer == GameNetworkManager.Instance.localPlayerController)
                TickLocalPinnedPlayer();
        }

        /// <summary>
        /// Runs after every Update, so the pinned player's position is overwritten each frame on
        /// their own client after any movement from that frame.
        /// </summary>
        void LateUpdate()
        {
            // A dead creature lets go locally without any RPC.
            if (isEnemyDead && pinnedPlayer != null)
            {
                FreeLocal();
                return;
            }

            if (pinnedPlayer != null && pinnedPlayer == GameNetworkManager.Instance.localPlayerController && !pinnedPlayer.isPlayerDead)
            {
                pinnedPlayer.transform.position = pinPoint.position;
                pinnedPlayer.ResetFallGravity();
            }
        }

        void TickIdleSound()
        {
            // Idle sounds stop while pinning, when the crush loop uses the same creatureVoice
            // source.
            if (currentBehaviourStateIndex != StateIdle || idleClips == null || idleClips.Length == 0) return;

            idleSoundTimer -= Time.deltaTime;
            if (idleSoundTimer > 0f) return;

            idleSoundTimer = Random.Range(idleSoundMin, idleSoundMax);

            var clip = idleClips[Random.Range(0, idleClips.Length)];
            creatureVoice.pitch = Random.Range(0.9f, 1.1f);
            creatureVoice.PlayOneShot(clip);
            WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip);
            // Also emits game noise with radius 8 and loudness 0.4 at the crack.
            RoundManager.Instance.PlayAudibleNoise(transform.position, 8f, 0.4f);
        }

        /// <summary>
        /// Grabs the first qualifying player in allPlayerScripts order, at most one per call.
        /// </summary>
        void TryGrab()
        {
            var origin = transform.position;
            var direction = transform.forward;

            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory) continue;
                // A player already held by any enemy is skipped, so they can't be pinned twice.
                if (player.inAnimationWithEnemy != null) continue;

                var toPlayer = (player.transform.position + Vector3.up * 1f) - origin;
                if (toPlayer.magnitude > grabRange) continue;
                // A dot product of 0.2 keeps players within about 78 degrees of the wall's forward
                // direction.
                if (Vector3.Dot(toPlayer.normalized, direction) < 0.2f) continue;
                // Casting to the player's camera makes sure nothing solid lies between the crack
                // face and the player's head.
                if (Physics.Linecast(origin + direction * 0.1f, player.gameplayCamera.transform.position,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;

                Debug.Log($"[Apollo11] WallCrack grabbing player {player.playerUsername} at {toPlayer.magnitude:F2} m");
                GrabClientRpc((int)player.playerClientId);
                return;
            }
        }

        /// <summary>
        /// The player index comes from playerClientId and is used directly as an index into
        /// allPlayerScripts on each client.
        /// </summary>
        [ClientRpc]
        void GrabClientRpc(int playerId)
        {
            var player = StartOfRound.Instance.allPlayerScripts[playerId];
            pinnedPlayer = player;

            SwitchToBehaviourStateOnLocalClient(StatePinning);
            // The first damage tick comes one full interval after the grab.
            crushTimer = crushTickInterval;

            player.inAnimationWithEnemy = this;  // marks the player as held, so no other grab takes them
            player.inSpecialInteractAnimation = true;

            if (freeTrigger != null) freeTrigger.interactable = true;
            if (grabClip != null) creatureSFX.PlayOneShot(grabClip);

            if (crushLoopClip != null)
            {
                creatureVoice.clip = crushLoopClip;
                creatureVoice.loop = true;
                creatureVoice.Play();
            }
        }

        /// <summary>
        /// Counts down locally and deals one crush hit each interval until the player dies or is
        /// released.
        /// </summary>
        void TickLocalPinnedPlayer()
        {
            if (pinnedPlayer.isPlayerDead) return;

            crushTimer -= Time.deltaTime;
            if (crushTimer > 0f) return;

            crushTimer = crushTickInterval;

            // Kills outright when the hit would take health to zero or below, instead of calling
            // DamagePlayer with a lethal amount.
            if (pinnedPlayer.health - crushDamage <= 0)
                pinnedPlayer.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
            else
                pinnedPlayer.DamagePlayer(crushDamage, true, true, CauseOfDeath.Crushing);
        }

        /// <summary>
        /// Runs on the rescuer's client, which then asks the server to release.
        /// </summary>
        public void OnFreeInteract(PlayerControllerB rescuer)
        {
            if (pinnedPlayer == null || rescuer == pinnedPlayer) return; // the trapped player can't use it on themselves

            FreeServerRpc();
        }

        /// <summary>
        /// RequireOwnership is false, so any client's rescuer can send it.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void FreeServerRpc()
        {
            // The state check ignores repeat or late requests once the player has already been
            // released.
            if (currentBehaviourStateIndex == StatePinning) ReleaseClientRpc(true);
        }

        /// <summary>
        /// Runs on every client, clearing the held flags that GrabClientRpc set and returning to
        /// Idle.
        /// </summary>
        [ClientRpc]
        void ReleaseClientRpc(bool freedByTeammate)
        {
            if (pinnedPlayer != null)
            {
                pinnedPlayer.inAnimationWithEnemy = null;
                pinnedPlayer.inSpecialInteractAnimation = false;

                if (pinnedPlayer == GameNetworkManager.Instance.localPlayerController && !pinnedPlayer.isPlayerDead)
                    PopOff(pinnedPlayer);   // step forward so it can't regrab while still touching the wall
            }

            pinnedPlayer = null;
            if (freeTrigger != null) freeTrigger.interactable = false;
            creatureVoice.loop = false;
            creatureVoice.Stop();
            SwitchToBehaviourStateOnLocalClient(StateIdle);
            // Set on every client, but only the server's copy is counted down and checked.
            cooldownTimer = grabCooldown;
        }

        public override void OnDestroy()
        {
            // Ensures a destroyed creature never leaves a player stuck in
            // inSpecialInteractAnimation.
            FreeLocal();
            base.OnDestroy();
        }

        /// <summary>
        /// A local-only release: it does not change the behaviour state, the free trigger or the
        /// crush loop sound.
        /// </summary>
        void FreeLocal()
        {
            if (pinnedPlayer == null) return;

            pinnedPlayer.inAnimationWithEnemy = null;
            pinnedPlayer.inSpecialInteractAnimation = false;

            if (GameNetworkManager.Instance != null && pinnedPlayer == GameNetworkManager.Instance.localPlayerController && !pinnedPlayer.isPlayerDead)
                PopOff(pinnedPlayer);

            pinnedPlayer = null;
        }

        /// <summary>
        /// Places the player up to 0.9 m out from pinPoint along the wall's horizontal forward. If
        /// a sphere cast meets something at 0.5 m, they stop at 0.45 m.
        /// </summary>
        void PopOff(PlayerControllerB p)
        {
            var forward = transform.forward;
            forward.y = 0f;
            // A forward that is almost straight up or down has no usable horizontal direction, so
            // the player is left where they are.
            if (forward.sqrMagnitude < 0.01f) return;
            forward.Normalize();

            var head = (pinPoint != null ? pinPoint.position : p.transform.position) + Vector3.up * 1f;
            var distance = 0.9f;
            if (Physics.SphereCast(head, 0.35f, forward, out var wall, distance,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(0f, wall.distance - 0.05f);

            p.transform.position = (pinPoint != null ? pinPoint.position : p.transform.position) + forward * distance;
            // Pushes the new transform to physics at once so collisions use it before the next
            // simulation step.
            Physics.SyncTransforms();
        }
    }
}
