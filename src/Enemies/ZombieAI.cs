/*
 * Runs a networked shambling enemy. On spawn the host picks a suit material and broadcasts it with
 * the raised-from player id, and every client applies it. The host's AI tick either chases the
 * closest player that has a complete nav path or runs a search routine. A collision on any client
 * asks the host to start a kill, and the host confirms by RPC. Each client then plays a two-phase
 * coroutine, a lunge and then a bite, that kills the victim. On the host this can spawn a new
 * zombie carrying the victim's id and suit. FinishKill is the single reset path for the kill
 * flags, the coroutine, the victim's locks and the agent.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using GameNetcodeStuff;

namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// Behaviour indices 0 to 2 below are the values passed to SwitchToBehaviourState and compared
    /// against currentBehaviourStateIndex.
    /// </summary>
    public class ZombieAI : EnemyAI
    {
        [Header("Zombie")]
        public SkinnedMeshRenderer[] suitRenderers;
        public Transform animationContainer;
        public Transform headTiltTarget;
        public AudioSource movementAudio;
        public AudioClip[] groanClips;
        public AudioClip[] alertClips;
        public AudioClip[] hurtClips;
        public AudioClip attackClip;                 // swing lunge
        public AudioClip biteClip;                   // bite (second half of the kill)
        public AudioClip deathClip;
        /// <summary>
        /// Multiplied channel by channel into the suit's _BaseColor. A white base (1,1,1,1) becomes
        /// (0.62,0.68,0.60,1), a slightly darkened green-grey.
        /// </summary>
        public Color paleTint = new Color(0.62f, 0.68f, 0.60f, 1f);

        /// <summary>
        /// Started in DoAIInterval whenever no target is found. Stopped as soon as a target appears
        /// or a kill begins.
        /// </summary>
        public AISearchRoutine searchForPlayers = new AISearchRoutine();

        // behaviour states
        public const int StateRoam = 0;
        public const int StateChase = 1;
        public const int StateKill = 2;

        /// <summary>
        /// True only when SetupClientRpc received a non-negative player id. KillEnemy reads it to
        /// keep removedPowerLevel set.
        /// </summary>
        bool risenFromPlayer;
        /// <summary>
        /// Written by the spawning zombie in RiseFromPlayer right after the spawn call and read by
        /// the host in Start. The value -1 means an ordinary spawn, which gets no victim link and a
        /// random suit.
        /// </summary>
        internal int pendingVictimId = -1;
        internal int pendingSuitId = -1;
        private int victimId = -1;
        /// <summary>
        /// Last frame's position. CalculateAnimationDirection overwrites it each frame, so it must
        /// be read before that call to get this frame's movement.
        /// </summary>
        private Vector3 previousPosition;
        /// <summary>
        /// Smoothed rig-space velocity components fed to the animator's VelocityX/VelocityZ.
        /// </summary>
        private float velX;
        private float velZ;
        /// <summary>
        /// Counts down on the host only. Reaching zero triggers a groan RPC to all clients.
        /// </summary>
        private float groanTimer;
        private float stepTimer;
        /// <summary>
        /// Seconds during which collisions are ignored after a kill ends. FinishKill sets it to 2
        /// and Update counts it down.
        /// </summary>
        private float killCooldown;
        private bool inKillAnimation;
        /// <summary>
        /// Set on the colliding client before the host answers, so repeat contacts in the next
        /// frames send no further kill requests. Cleared by the cancel RPC, the kill RPC or
        /// FinishKill.
        /// </summary>
        private bool startingKillLocal;
        /// <summary>
        /// Handle to the running KillAnimation, kept so a new kill or FinishKill can stop it.
        /// </summary>
        private Coroutine killRoutine;
        /// <summary>
        /// Smoothed head angles carried between frames by LateUpdate.
        /// </summary>
        private float headPitch;
        private float headRoll;

        public override void Start()
        {
            base.Start();
            previousPosition = transform.position;
            // Random first delay of 1 to 4 seconds, so zombies spawned together do not groan in
            // unison.
            groanTimer = UnityEngine.Random.Range(1f, 4f);
            if (creatureAnimator)
            {
                creatureAnimator.SetBool("HandsOut", true);
                creatureAnimator.SetBool("Running", false);
            }
            if (agent)
            {
                agent.speed = ZombieSettings.Speed;
            }
            // Start runs after SpawnEnemyGameObject has returned, so a risen zombie already has
            // the pending fields set here. Clients learn suit and victim only through the RPC.
            if (IsServer)
            {
                // Example: a risen zombie with pendingSuitId 3 sends 3. A normal spawn with -1
                // draws a random unlocked suit.
                int suit = pendingSuitId >= 0 ? pendingSuitId : RandomSuit();
                SetupClientRpc(pendingVictimId, suit);
            }
        }

        /// <summary>
        /// Collects the indices of unlockables that have a suit material and are unlocked, then
        /// picks one uniformly. With suits at indices 0, 1 and 4, each has a one-in-three chance. A
        /// null list or no match yields 0.
        /// </summary>
        static int RandomSuit()
        {
            List<UnlockableItem> unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (unlockables == null)
            {
                return 0;
            }
            int[] suits = Enumerable.Range(0, unlockables.Count)
                .Where(i => unlockables[i] != null && unlockables[i].suitMaterial != null
                            && (unlockables[i].alreadyUnlocked || unlockables[i].hasBeenUnlockedByPlayer))
                .ToArray();
            return suits.Length == 0 ? 0 : suits[UnityEngine.Random.Range(0, suits.Length)];
        }

        [ClientRpc]
        private void SetupClientRpc(int fromPlayer, int suitId)
        {
            victimId = fromPlayer;
            risenFromPlayer = fromPlayer >= 0;
            if (risenFromPlayer)
            {
                // Set for risen zombies as well as in RiseFromPlayer, so the flag holds on clients
                // that never ran the spawn code.
                removedPowerLevel = true;
            }
            ApplySuit(suitId);
            // Bounds check on the host-supplied id before indexing the player array.
            if (risenFromPlayer && StartOfRound.Instance != null && fromPlayer < StartOfRound.Instance.allPlayerScripts.Length)
            {
                PlayerControllerB victim = StartOfRound.Instance.allPlayerScripts[fromPlayer];
                if (victim)
                {
                    // Links the dead player to this enemy. The body is then hidden, so the corpse
                    // and the zombie do not both appear.
                    victim.redirectToEnemy = this;
                    if (victim.deadBody != null)
                    {
                        victim.deadBody.DeactivateBody(false);
                    }
                }
            }
            Debug.Log($"[Apollo11] Zombie up: suit={suitId} risenFrom={fromPlayer} ({(IsServer ? "host" : "client")})");
        }

        void ApplySuit(int suitId)
        {
            try
            {
                // Any out-of-range id, missing list or missing renderer array leaves the prefab's
                // own material in place.
                List<UnlockableItem> unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
                if (unlockables == null || suitId < 0 || suitId >= unlockables.Count || suitRenderers == null)
                {
                    return;
                }
                Material suit = unlockables[suitId].suitMaterial;
                if (!suit)
                {
                    return;
                }
                // Works on a copy, so the tint does not change the suit material that players
                // themselves wear.
                Material material = new Material(suit);
                if (ZombieSettings.PaleTint && material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", material.GetColor("_BaseColor") * paleTint);
                }
                foreach (SkinnedMeshRenderer smr in suitRenderers)
                {
                    if (smr)
                    {
                        // One shared instance for all renderers, so the tint is applied once.
                        smr.sharedMaterial = material;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are only logged, so a bad suit never stops the spawn.
                Debug.LogWarning("[Apollo11] Zombie ApplySuit: " + e.Message);
            }
        }

        // ---------------------------------------------------------------- AI (host)

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // While dead, in an animation, stunned (stunNormalizedTimer ≥ 0) or with everyone
            // dead, the tick leaves state, target and search untouched.
            if (isEnemyDead || inSpecialAnimation || stunNormalizedTimer >= 0f
                || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            PlayerControllerB nearest = NearestReachablePlayer();
            if (nearest != null)
            {
                // The alert sound fires only on the transition into chase, not on every tick. An
                // index of -1 when there are no alert clips is rejected by GroanClientRpc.
                if (currentBehaviourStateIndex != StateChase)
                {
                    SwitchToBehaviourState(StateChase);
                    GroanClientRpc(true, alertClips != null && alertClips.Length > 0
                        ? UnityEngine.Random.Range(0, alertClips.Length) : -1,
                        UnityEngine.Random.Range(0.9f, 1.05f));
                }
                if (searchForPlayers.inProgress)
                {
                    StopSearch(searchForPlayers, true);
                }
                // Retargets every tick, so the zombie switches to whichever reachable player is
                // currently closest.
                targetPlayer = nearest;
                movingTowardsTargetPlayer = true;
            }
            else
            {
                // Losing all reachable players drops back to roaming and restarts the search from
                // the current position.
                if (currentBehaviourStateIndex != StateRoam)
                {
                    SwitchToBehaviourState(StateRoam);
                }
                targetPlayer = null;
                movingTowardsTargetPlayer = false;
                if (!searchForPlayers.inProgress)
                {
                    StartSearch(transform.position, searchForPlayers);
                }
            }
        }

        /// <summary>
        /// Picks the closest player by straight-line distance among those standing in the same area
        /// as the enemy and reachable by a complete path.
        /// </summary>
        PlayerControllerB NearestReachablePlayer()
        {
            PlayerControllerB best = null;
            float bestDistance = float.MaxValue;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead)
                {
                    continue;
                }
                if (p.isInsideFactory == isOutside)     // not in the same part of the world
                {
                    continue;
                }
                float d = Vector3.Distance(transform.position, p.transform.position);
                // Skips path calculation for anyone not closer than the current best. Example: if
                // the first player at 12 m is reachable, a second at 5 m is still path-checked. If
                // it fails, 12 m is kept. If the 5 m player came first and failed, bestDistance
                // stays at MaxValue and the 12 m player still wins.
                if (d >= bestDistance)
                {
                    continue;
                }
                // Projects the player onto the navmesh within 2.7 units. A failed projection rules
                // the player out.
                Vector3 navPoint = RoundManager.Instance.GetNavMeshPosition(p.transform.position, RoundManager.Instance.navHit, 2.7f);
                if (!RoundManager.Instance.GotNavMeshPositionResult)
                {
                    continue;
                }
                NavMeshPath path = new NavMeshPath();
                // A partial or invalid path, or an agent off the mesh, rejects the candidate.
                if (agent.isOnNavMesh && agent.CalculatePath(navPoint, path) && path.status == NavMeshPathStatus.PathComplete)
                {
                    best = p;
                    bestDistance = d;
                }
            }
            return best;
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // No new kill while dead, stunned, or within the post-kill cooldown.
            if (isEnemyDead || stunNormalizedTimer >= 0f || killCooldown > 0f)
            {
                return;
            }
            // Passes whether a kill is already running or already requested by this client.
            PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, inKillAnimation || startingKillLocal, false);
            if (player == null)
            {
                return;
            }
            startingKillLocal = true;
            // Kills are decided by the host. This client only requests and blocks its own repeats.
            KillPlayerServerRpc((int)player.playerClientId);
        }

        [ServerRpc(RequireOwnership = false)]
        private void KillPlayerServerRpc(int playerId)
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            if (players == null || playerId < 0 || playerId >= players.Length)
            {
                CancelKillClientRpc(playerId);
                return;
            }
            PlayerControllerB player = players[playerId];
            // Rejects a second kill while one is in progress, as well as dead zombies and
            // already-dead players.
            if (inKillAnimation || isEnemyDead || player == null || player.isPlayerDead)
            {
                CancelKillClientRpc(playerId);
                return;
            }
            // Host-side flags are set before the broadcast, so any further request that reaches
            // the host meanwhile is refused.
            inKillAnimation = true;
            inSpecialAnimation = true;
            isClientCalculatingAI = false;
            inSpecialAnimationWithPlayer = player;
            player.inAnimationWithEnemy = this;
            KillPlayerClientRpc(playerId);
        }

        [ClientRpc]
        private void CancelKillClientRpc(int playerId)
        {
            // Only the client whose local player carries this id clears its request flag.
            if ((int)GameNetworkManager.Instance.localPlayerController.playerClientId == playerId)
            {
                startingKillLocal = false;
            }
        }

        [ClientRpc]
        private void KillPlayerClientRpc(int playerId)
        {
            if (searchForPlayers.inProgress)
            {
                StopSearch(searchForPlayers, true);
            }
            PlayerControllerB victim = StartOfRound.Instance.allPlayerScripts[playerId];
            if (victim == GameNetworkManager.Instance.localPlayerController)
            {
                startingKillLocal = false;
            }
            // Re-checks locally. If the victim died or is in a different area, the kill is dropped
            // through the normal reset path.
            if (victim == null || victim.isPlayerDead || victim.isInsideFactory == isOutside)
            {
                FinishKill(false);
                return;
            }
            inSpecialAnimationWithPlayer = victim;
            victim.inAnimationWithEnemy = this;
            if (victim == GameNetworkManager.Instance.localPlayerController)
            {
                // Cancels the victim's own interaction animations, on the victim's client only.
                victim.CancelSpecialTriggerAnimations();
            }
            inKillAnimation = true;
            inSpecialAnimation = true;
            SwitchToBehaviourStateOnLocalClient(StateKill);
            if (creatureAnimator)
            {
                creatureAnimator.speed = 1f;
                creatureAnimator.SetBool("killing", true);
            }
            if (agent)
            {
                // The agent is switched off so the coroutine can move the transform directly.
                agent.enabled = false;
            }
            victim.inSpecialInteractAnimation = true;
            victim.snapToServerPosition = true;
            // Any earlier kill routine is stopped first, so two never move the same transform.
            if (killRoutine != null)
            {
                StopCoroutine(killRoutine);
            }
            killRoutine = StartCoroutine(KillAnimation(victim));
        }

        private System.Collections.IEnumerator KillAnimation(PlayerControllerB p)
        {
            // -------- swing lunge: approach + face for the first half of the kill
            if (attackClip && creatureSFX)
            {
                creatureSFX.PlayOneShot(attackClip, ZombieSettings.GroanVolume);
                WalkieTalkie.TransmitOneShotAudio(creatureSFX, attackClip, 1f);
            }
            // The owning client uses its live transform. Other clients use the last server
            // position converted from the parent's local space to world space.
            Vector3 playerPos = p.IsOwner ? p.transform.position : p.transform.parent.TransformPoint(p.serverPlayerPosition);
            Vector3 approach = transform.position - playerPos;
            approach.y = 0f;
            // If the two are under 0.1 units apart (squared 0.01), the direction is undefined, so
            // the player's forward is used instead.
            if (approach.sqrMagnitude < 0.01f)
            {
                approach = p.transform.forward;
            }
            // Ends 0.7 units from the player on the zombie's side, at the zombie's own height.
            Vector3 endPos = playerPos + approach.normalized * 0.7f;
            endPos.y = transform.position.y;
            p.disableSyncInAnimation = true;
            p.disableLookInput = true;
            Quaternion playerStart = p.transform.rotation;
            // The flat approach direction: the player is turned to face the creature.
            Quaternion playerTarget = Quaternion.LookRotation(new Vector3(approach.x, 0f, approach.z), Vector3.up);
            Vector3 start = transform.position;
            const int swingSteps = 8;
            // Nine frames, with t = 0, 0.125, … 1. Each frame moves the zombie, turns it toward
            // the player, and turns the player by the same fraction.
            for (int i = 0; i <= swingSteps; i++)
            {
                float t = (float)i / swingSteps;
                transform.position = Vector3.Lerp(start, endPos, t);
                Vector3 look = p.transform.position - transform.position;
                look.y = 0f;
                if (look.sqrMagnitude > 0.001f)
                {
                    transform.rotation = Quaternion.LookRotation(look, Vector3.up);
                }
                p.transform.rotation = Quaternion.Lerp(playerStart, playerTarget, t);
                // Keeps only yaw on the player, so the interpolation never tilts them.
                p.transform.eulerAngles = new Vector3(0f, p.transform.eulerAngles.y, 0f);
                yield return null;
            }
            // The two waits split KillDuration 40/60 around the bite. For example, 2 s gives 0.8 s
            // then 1.2 s after the lunge frames.
            yield return new WaitForSeconds(ZombieSettings.KillDuration * 0.4f);

            // -------- bite: the second half, then the rise
            if (biteClip && creatureSFX)
            {
                creatureSFX.PlayOneShot(biteClip, ZombieSettings.GroanVolume);
                WalkieTalkie.TransmitOneShotAudio(creatureSFX, biteClip, 1f);
            }
            yield return new WaitForSeconds(ZombieSettings.KillDuration * 0.6f);
            // The victim may have died during the waits. In that case the kill finishes as a
            // failure.
            if (p != null && !p.isPlayerDead)
            {
                // Position, yaw, suit and id are read before KillPlayer, since the rise needs the
                // state at the moment of death.
                bool wasInside = p.isInsideFactory;
                Vector3 victimPos = p.transform.position;
                float victimYaw = p.transform.eulerAngles.y;
                int suit = p.currentSuitID;
                int victim = (int)p.playerClientId;
                p.KillPlayer(Vector3.zero, false, CauseOfDeath.Mauling, 0);
                p.snapToServerPosition = false;
                // Only the host spawns, and only for victims who were inside.
                if (IsServer && ZombieSettings.SpawnFromKills && wasInside)
                {
                    RiseFromPlayer(victimPos, victimYaw, victim, suit);
                }
                FinishKill(true);
            }
            else
            {
                FinishKill(false);
            }
        }

        void RiseFromPlayer(Vector3 pos, float yaw, int playerId, int suitId)
        {
            try
            {
                // Counts live zombies across the scene. At or above MaxTotal the victim stays dead
                // without rising.
                if (FindObjectsOfType<ZombieAI>().Count(z => z && !z.isEnemyDead) >= ZombieSettings.MaxTotal)
                {
                    Debug.Log($"[Apollo11] Zombie: cap {ZombieSettings.MaxTotal} reached, victim does not rise");
                    return;
                }
                // Snaps the death spot to the navmesh within 3 units so the new agent starts on a
                // valid surface.
                Vector3 rise = RoundManager.Instance.GetNavMeshPosition(pos, default(NavMeshHit), 3f);
                NetworkObjectReference spawned = RoundManager.Instance.SpawnEnemyGameObject(rise, yaw, -1, enemyType);
                if (spawned.TryGet(out NetworkObject networkObject))
                {
                    ZombieAI zombie = networkObject.GetComponent<ZombieAI>();
                    if (zombie)
                    {
                        // Handed to the new zombie before its Start runs, which sends them to all
                        // clients.
                        zombie.pendingVictimId = playerId;
                        zombie.pendingSuitId = suitId;
                        zombie.removedPowerLevel = true;
                    }
                    Debug.Log($"[Apollo11] Zombie: player {playerId} rises at {rise} (suit {suitId})");
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[Apollo11] Zombie rise failed: " + e);
            }
        }

        public override void CancelSpecialAnimationWithPlayer()
        {
            // Resets the zombie's own state before the base cancel runs.
            FinishKill(false);
            base.CancelSpecialAnimationWithPlayer();
        }

        void FinishKill(bool killed)
        {
            // Sounds are cut only on an aborted kill. A completed kill lets the bite finish
            // playing.
            if (!killed && creatureSFX)
            {
                creatureSFX.Stop();
            }
            if (killRoutine != null)
            {
                StopCoroutine(killRoutine);
                killRoutine = null;
            }
            inSpecialAnimation = false;
            inKillAnimation = false;
            startingKillLocal = false;
            if (creatureAnimator)
            {
                creatureAnimator.SetBool("killing", false);
            }
            // Frees every lock put on the victim, and clears the link before the reference is
            // dropped.
            PlayerControllerB player = inSpecialAnimationWithPlayer;
            if (player != null)
            {
                player.disableSyncInAnimation = false;
                player.disableLookInput = false;
                player.inSpecialInteractAnimation = false;
                player.snapToServerPosition = false;
                player.inAnimationWithEnemy = null;
            }
            inSpecialAnimationWithPlayer = null;
            killCooldown = 2f;
            movingTowardsTargetPlayer = false;
            // Only the owner re-snaps to the navmesh, re-enables the agent and resumes AI.
            if (IsOwner)
            {
                transform.position = RoundManager.Instance.GetNavMeshPosition(transform.position, default(NavMeshHit), 3f);
                if (agent)
                {
                    agent.enabled = true;
                }
                isClientCalculatingAI = true;
            }
            // Skipped while the network object is not spawned. The networked state switch is done
            // by the host only.
            if (NetworkObject != null && NetworkObject.IsSpawned)
            {
                SwitchToBehaviourStateOnLocalClient(StateRoam);
                if (IsServer)
                {
                    SwitchToBehaviourState(StateRoam);
                }
            }
        }

        // ---------------------------------------------------------------- damage / death

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The base runs first. The HP decrement and death check follow, and only the owner
            // triggers death. For example, with 3 HP and force 1 it takes three hits.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }
            enemyHP -= force;
            if (creatureAnimator)
            {
                creatureAnimator.SetTrigger("HitEnemy");
            }
            if (hurtClips != null && hurtClips.Length > 0 && creatureVoice)
            {
                creatureVoice.PlayOneShot(hurtClips[UnityEngine.Random.Range(0, hurtClips.Length)], ZombieSettings.GroanVolume);
            }
            if (enemyHP <= 0 && IsOwner)
            {
                KillEnemyOnOwnerClient();
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            // Set before the base kill, so that call sees it.
            if (risenFromPlayer)
            {
                removedPowerLevel = true;
            }
            base.KillEnemy(destroy);
            if (creatureVoice)
            {
                creatureVoice.Stop();
            }
            if (deathClip && creatureSFX)
            {
                creatureSFX.PlayOneShot(deathClip, ZombieSettings.GroanVolume);
            }
            if (creatureAnimator)
            {
                creatureAnimator.speed = 1f;
                creatureAnimator.SetBool("Stunned", false);
                creatureAnimator.SetBool("Dead", true);
            }
        }

        public override void Update()
        {
            base.Update();
            // Floored at 0.0001, so the division by twice this value in
            // CalculateAnimationDirection never divides by zero.
            float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
            // Measured before CalculateAnimationDirection moves previousPosition up to now.
            float moved = Vector3.Distance(transform.position, previousPosition);
            CalculateAnimationDirection(deltaTime);
            // A dead zombie stops its agent and ends any kill still held open, then skips
            // everything else.
            if (isEnemyDead)
            {
                if (agent && agent.enabled)
                {
                    agent.speed = 0f;
                }
                if (inSpecialAnimation)
                {
                    FinishKill(false);
                }
                return;
            }
            if (killCooldown > 0f)
            {
                killCooldown -= deltaTime;
            }
            bool stunned = stunNormalizedTimer >= 0f;
            if (creatureAnimator)
            {
                creatureAnimator.SetBool("Stunned", stunned);
                creatureAnimator.SetBool("HandsOut", true);
                // Kill and stun animations run at normal speed. Walking uses the configured
                // animation speed.
                creatureAnimator.speed = inSpecialAnimation || stunned ? 1f : ZombieSettings.AnimSpeed;
            }
            if (agent && agent.enabled)
            {
                // The agent stands still while stunned or in an animation, and moves at the
                // configured speed otherwise.
                agent.speed = stunned || inSpecialAnimation ? 0f : ZombieSettings.Speed;
            }
            Footsteps(deltaTime, moved);
            // Footsteps play on every client. Groan timing is decided by the host and broadcast.
            if (IsServer)
            {
                ServerGroanTick(deltaTime);
            }
        }

        // velocity in rig space local to the container
        void CalculateAnimationDirection(float dt)
        {
            // Rig-space velocity is computed as displacement, clamped to 1 unit, divided by 2·dt.
            // At 60 fps, 0.05 units per frame gives 1.5, and the animator receives it clamped to
            // 1.
            if (!creatureAnimator)
            {
                return;
            }
            Transform container = animationContainer ? animationContainer : transform;
            // Any movement above 0.0005 units this frame counts as moving.
            bool moving = Vector3.Distance(transform.position, previousPosition) > 0.0005f;
            creatureAnimator.SetBool("IsMoving", moving);
            Vector3 velocity = container.InverseTransformDirection(Vector3.ClampMagnitude(transform.position - previousPosition, 1f) / (dt * 2f));
            // Eases toward the new value by 10·dt per frame, about one sixth per frame at 60 fps.
            velX = Mathf.Lerp(velX, velocity.x, 10f * dt);
            velZ = Mathf.Lerp(velZ, velocity.z, 10f * dt);
            creatureAnimator.SetFloat("VelocityX", Mathf.Clamp(velX, -1f, 1f));
            creatureAnimator.SetFloat("VelocityZ", Mathf.Clamp(velZ, -1f, 1f));
            // Updated here; Update hands Footsteps the distance measured before this.
            previousPosition = transform.position;
        }

        void Footsteps(float dt, float moved)
        {
            // No steps while an animation holds the zombie.
            if (!movementAudio || inSpecialAnimation)
            {
                return;
            }
            // A step needs an agent speed above √0.3 ≈ 0.55 units/s, or, failing that, at least
            // 0.001 units of frame movement, which covers clients where the agent is not moving
            // the body.
            if (!agent || agent.velocity.sqrMagnitude <= 0.3f)
            {
                if (moved < 0.001f)
                {
                    return;
                }
            }
            stepTimer -= dt;
            if (stepTimer > 0f)
            {
                return;
            }
            // The interval shrinks as animation speeds up. AnimSpeed 1 gives 0.62 s, and anything
            // below 0.3 is treated as 0.3, giving about 2.07 s.
            stepTimer = 0.62f / Mathf.Max(0.3f, ZombieSettings.AnimSpeed);
            FootstepSurface[] surfaces = StartOfRound.Instance != null ? StartOfRound.Instance.footstepSurfaces : null;
            // Always uses the first footstep surface's clips, whatever the ground.
            FootstepSurface surface = surfaces != null && surfaces.Length > 0 ? surfaces[0] : null;
            if (surface == null || surface.clips == null || surface.clips.Length == 0)
            {
                return;
            }
            movementAudio.pitch = UnityEngine.Random.Range(0.8f, 0.9f);
            movementAudio.PlayOneShot(surface.clips[UnityEngine.Random.Range(0, surface.clips.Length)], 0.7f);
        }

        // ---------------------------------------------------------------- audio

        void ServerGroanTick(float dt)
        {
            // No idle groans during a kill or when no groan clips are set.
            if (inSpecialAnimation || groanClips == null || groanClips.Length == 0)
            {
                return;
            }
            groanTimer -= dt;
            if (groanTimer > 0f)
            {
                return;
            }
            // Groans come faster while chasing. With bounds of 4 to 10 s, a chase gives 2.8 to 7 s
            // and roaming gives 5.2 to 13 s.
            float pace = currentBehaviourStateIndex == StateChase ? 0.7f : 1.3f;
            groanTimer = UnityEngine.Random.Range(ZombieSettings.GroanIntervalMin, ZombieSettings.GroanIntervalMax) * pace;
            // Clip index and pitch are chosen on the host, so every client plays the same sound.
            GroanClientRpc(false, UnityEngine.Random.Range(0, groanClips.Length), UnityEngine.Random.Range(0.85f, 1.08f));
        }

        [ClientRpc]
        private void GroanClientRpc(bool alert, int idx, float pitch)
        {
            // Each client validates the index itself, so a -1 or stale index plays nothing.
            if (isEnemyDead || inSpecialAnimation || !creatureVoice)
            {
                return;
            }
            AudioClip[] clips = alert ? alertClips : groanClips;
            if (clips == null || idx < 0 || idx >= clips.Length || !clips[idx])
            {
                return;
            }
            creatureVoice.pitch = pitch;
            creatureVoice.PlayOneShot(clips[idx], ZombieSettings.GroanVolume);
            WalkieTalkie.TransmitOneShotAudio(creatureVoice, clips[idx], 0.6f);
        }

        // head "creepin" look: face the target player, add a little heavy sway (all clients)
        public void LateUpdate()
        {
            // Face the target player and add a slow, heavy sway, on every client.
            if (!headTiltTarget || isEnemyDead)
            {
                return;
            }
            // Each zombie's phase is offset by NetworkObjectId times 1.7, so several zombies sway
            // out of step.
            float t = Time.time + NetworkObjectId * 1.7f;
            Vector3 look = Vector3.zero;
            // During a kill the victim takes priority over the chase target.
            PlayerControllerB faceTarget = inSpecialAnimationWithPlayer ?? targetPlayer;
            if (faceTarget != null && faceTarget.gameplayCamera != null)
            {
                headTiltTarget.LookAt(faceTarget.gameplayCamera.transform);
                // LookAt leaves the pitch in 0 to 360, so values above 180 are turned negative
                // before clamping to −30…35.
                float pitch = headTiltTarget.localEulerAngles.x;
                if (pitch > 180f)
                {
                    pitch -= 360f;
                }
                look.x = Mathf.Clamp(pitch, -30f, 35f);
            }
            // Pitch eases toward 60% of the aim plus a constant 14° droop and a ±5° bob. With no
            // target it hovers around 14°, and aiming up 35° gives 35 ± 5.
            headPitch = Mathf.Lerp(headPitch, look.x * 0.6f + 14f + Mathf.Sin(t * 0.7f) * 5f, 3f * Time.deltaTime);
            headRoll = Mathf.Lerp(headRoll, Mathf.Sin(t * 0.45f) * 16f, 2f * Time.deltaTime);
            // Yaw is written as 0 in local space, so only pitch and roll from LookAt survive.
            headTiltTarget.localEulerAngles = new Vector3(headPitch, 0f, headRoll);
        }
    }
}
