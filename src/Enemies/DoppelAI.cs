using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// The Doppel. It copies a player and idles near the group with a flashlight. While nobody
    /// looks at it, it sneaks up on a victim with a shovel, crouches close in and hits. When hit
    /// or threatened it runs off, hides a while and comes back. Every so often it speaks with the
    /// copied player's recorded voice, or a garbled radio clip.
    /// </summary>
    public class DoppelAI : EnemyAI
    {
        [Header("Doppel")]
        public AudioClip[] radioClips;       // garbled lines when there is no recorded clip
        public GameObject flashlightModel;   // held while idling, fleeing and hiding
        public GameObject shovelModel;       // held while sneaking up

        // behaviour states
        public const int StateIdle = 0;
        public const int StateApproach = 1;
        public const int StateCrouch = 2;
        public const int StateFlee = 3;
        public const int StateHide = 4;

        /// <summary>Distance from a victim at which the shovel lands.</summary>
        const float HitReach = 1.5f;
        /// <summary>How close to its hiding place counts as arrived.</summary>
        const float ArriveRange = 1.5f;
        /// <summary>A player this close makes it talk more often.</summary>
        const float NearPlayerRange = 12f;

        private int copiedId = -1;
        private PlayerControllerB victim;
        private Vector3 fleeTarget;
        private float hitCooldown;
        private float hideTimer;
        private float voiceTimer;

        public override void Start()
        {
            base.Start();
            voiceTimer = UnityEngine.Random.Range(DoppelSettings.VoiceIntervalMin, DoppelSettings.VoiceIntervalMax);
            if (IsServer)
            {
                PickCopy();
            }
        }

        // ---------------------------------------------------------------- the copied player

        /// <summary>
        /// The host picks a random living player, so every client copies the same one; with
        /// nobody controlled yet it tries again on the next AI interval.
        /// </summary>
        void PickCopy()
        {
            PlayerControllerB[] alive = StartOfRound.Instance.allPlayerScripts
                .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).ToArray();
            if (alive.Length == 0)
            {
                return;
            }
            PlayerControllerB pick = alive[UnityEngine.Random.Range(0, alive.Length)];
            CopyClientRpc((int)pick.playerClientId);
        }

        [ClientRpc]
        private void CopyClientRpc(int playerId)
        {
            copiedId = playerId;
            Debug.Log($"[Apollo11] Doppel copies player {playerId} ({(IsServer ? "host" : "client")})");
        }

        // ---------------------------------------------------------------- AI (host)

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            if (copiedId < 0)
            {
                PickCopy();
            }
            List<PlayerControllerB> inside = LivingInside();
            // A visible wind-up sends it running from any state but a run already under way.
            if (DoppelSettings.FleeWhenAttacked && currentBehaviourStateIndex != StateFlee && Threatened(inside))
            {
                StartFlee(inside);
                return;
            }
            if (currentBehaviourStateIndex == StateFlee)
            {
                // Arrived: hide for a random time, counted down in Update.
                if (Vector3.Distance(transform.position, fleeTarget) < ArriveRange)
                {
                    hideTimer = UnityEngine.Random.Range(DoppelSettings.HideSecondsMin, DoppelSettings.HideSecondsMax);
                    SwitchToBehaviourState(StateHide);
                }
                return;
            }
            if (currentBehaviourStateIndex == StateHide)
            {
                return;
            }
            // Anyone looking, the cooldown after a hit, or nobody inside: back to the group.
            if (hitCooldown > 0f || inside.Count == 0 || Observed(inside))
            {
                Idle(inside);
                return;
            }
            // The victim is kept while it stays a living player inside; otherwise the nearest is
            // picked.
            if (!inside.Contains(victim))
            {
                victim = inside.OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).First();
            }
            targetPlayer = victim;
            movingTowardsTargetPlayer = true;
            float distance = Vector3.Distance(victim.transform.position, transform.position);
            if (distance <= HitReach)
            {
                HitPlayerClientRpc((int)victim.playerClientId);
                hitCooldown = DoppelSettings.HitCooldown;
                Idle(inside);
                return;
            }
            int sneak = distance <= DoppelSettings.CrouchSneakDistance ? StateCrouch : StateApproach;
            if (currentBehaviourStateIndex != sneak)
            {
                SwitchToBehaviourState(sneak);
            }
        }

        static List<PlayerControllerB> LivingInside()
        {
            return StartOfRound.Instance.allPlayerScripts
                .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory).ToList();
        }

        Vector3 Body => transform.position + Vector3.up;

        /// <summary>
        /// A player looks at it when the Doppel lies within LookFovDegrees of their camera's
        /// forward direction. Walls are not considered.
        /// </summary>
        bool Observed(List<PlayerControllerB> players)
        {
            return players.Any(p => p.gameplayCamera != null
                && Vector3.Angle(p.gameplayCamera.transform.forward, Body - p.gameplayCamera.transform.position) <= DoppelSettings.LookFovDegrees);
        }

        /// <summary>
        /// A player within ThreatRange, in its line of sight, winding up a shovel.
        /// </summary>
        bool Threatened(List<PlayerControllerB> players)
        {
            return players.Any(p => Vector3.Distance(p.transform.position, transform.position) <= DoppelSettings.ThreatRange
                && p.currentlyHeldObjectServer is Shovel shovel && shovel.reelingUp
                && p.gameplayCamera != null
                && !Physics.Linecast(Body, p.gameplayCamera.transform.position,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore));
        }

        /// <summary>
        /// Walks to a point FollowDistance from the group centre, on the side it already stands.
        /// </summary>
        void Idle(List<PlayerControllerB> inside)
        {
            if (currentBehaviourStateIndex != StateIdle)
            {
                SwitchToBehaviourState(StateIdle);
            }
            victim = null;
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            if (inside.Count == 0)
            {
                return;
            }
            Vector3 centre = Vector3.zero;
            foreach (PlayerControllerB p in inside)
            {
                centre += p.transform.position;
            }
            centre /= inside.Count;
            Vector3 away = transform.position - centre;
            away.y = 0f;
            // Standing on the centre gives no side to keep; its own forward is used instead.
            if (away.sqrMagnitude < 0.01f)
            {
                away = transform.forward;
            }
            SetDestinationToPosition(RoundManager.Instance.GetNavMeshPosition(centre + away.normalized * DoppelSettings.FollowDistance,
                default(NavMeshHit), 3f), false);
        }

        /// <summary>
        /// Runs for the nearest AI node at least FleeDistance from every living player inside;
        /// with none that far, for the node farthest from its nearest player.
        /// </summary>
        void StartFlee(List<PlayerControllerB> inside)
        {
            victim = null;
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            fleeTarget = transform.position;
            if (allAINodes != null && allAINodes.Length > 0)
            {
                var spots = allAINodes.Where(n => n != null).Select(n => n.transform.position)
                    .Select(pos => (pos, clearance: inside.Count == 0 ? float.MaxValue : inside.Min(p => Vector3.Distance(p.transform.position, pos))))
                    .ToList();
                var far = spots.Where(s => s.clearance >= DoppelSettings.FleeDistance).ToList();
                if (far.Count > 0)
                {
                    fleeTarget = far.OrderBy(s => Vector3.Distance(s.pos, transform.position)).First().pos;
                }
                else if (spots.Count > 0)
                {
                    fleeTarget = spots.OrderByDescending(s => s.clearance).First().pos;
                }
            }
            SetDestinationToPosition(fleeTarget, false);
            SwitchToBehaviourState(StateFlee);
            Debug.Log($"[Apollo11] Doppel flees to {fleeTarget}");
        }

        [ClientRpc]
        private void HitPlayerClientRpc(int playerId)
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            PlayerControllerB player = playerId >= 0 && playerId < players.Length ? players[playerId] : null;
            // Damage is applied by the victim's own client, as the game does for its player.
            if (player != null && player == GameNetworkManager.Instance.localPlayerController && !player.isPlayerDead)
            {
                player.DamagePlayer(DoppelSettings.ShovelDamage, true, true, CauseOfDeath.Bludgeoning);
            }
        }

        // ---------------------------------------------------------------- damage

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }
            enemyHP -= force;
            if (enemyHP <= 0)
            {
                if (IsOwner)
                {
                    KillEnemyOnOwnerClient();
                }
                return;
            }
            if (IsServer && DoppelSettings.FleeWhenAttacked && currentBehaviourStateIndex != StateFlee)
            {
                StartFlee(LivingInside());
            }
        }

        // ---------------------------------------------------------------- every frame

        public override void Update()
        {
            base.Update();
            if (isEnemyDead)
            {
                return;
            }
            int state = currentBehaviourStateIndex;
            bool sneaking = state == StateApproach || state == StateCrouch;
            // Every client shows the held item and the crouch from the synced state.
            if (shovelModel)
            {
                shovelModel.SetActive(sneaking);
            }
            if (flashlightModel)
            {
                flashlightModel.SetActive(!sneaking);
            }
            if (creatureAnimator)
            {
                creatureAnimator.SetBool("Crouching", state == StateCrouch);
            }
            if (agent && agent.enabled)
            {
                agent.speed = state == StateApproach ? DoppelSettings.ApproachSpeed
                    : state == StateCrouch ? DoppelSettings.CrouchSpeed
                    : state == StateFlee ? DoppelSettings.FleeSpeed
                    : state == StateHide ? 0f
                    : DoppelSettings.WalkSpeed;
            }
            if (!IsServer)
            {
                return;
            }
            float dt = Time.deltaTime;
            if (hitCooldown > 0f)
            {
                hitCooldown -= dt;
            }
            if (state == StateHide)
            {
                hideTimer -= dt;
                if (hideTimer <= 0f)
                {
                    SwitchToBehaviourState(StateIdle);
                }
            }
            // Near a player the time runs faster by 1 / multiplier, so each interval is that much
            // shorter; a multiplier of 0.5 halves it.
            bool near = StartOfRound.Instance.allPlayerScripts.Any(p => p != null && p.isPlayerControlled && !p.isPlayerDead
                && Vector3.Distance(p.transform.position, transform.position) <= NearPlayerRange);
            voiceTimer -= near ? dt / Mathf.Max(0.01f, DoppelSettings.NearPlayerIntervalMultiplier) : dt;
            if (voiceTimer <= 0f)
            {
                voiceTimer = UnityEngine.Random.Range(DoppelSettings.VoiceIntervalMin, DoppelSettings.VoiceIntervalMax);
                DoppelVoiceClip line = DoppelSettings.EnableVoiceMimic ? DoppelVoice.Random(copiedId) : null;
                SpeakClientRpc(line != null ? line.ClipId : -1,
                    radioClips != null && radioClips.Length > 0 ? UnityEngine.Random.Range(0, radioClips.Length) : -1);
            }
        }

        // ---------------------------------------------------------------- voice

        /// <summary>
        /// The host picks the moment, the copied player's clip and a radio clip; each client plays
        /// the clip it has (with VoiceUseOwnOnly, one of its own player's), else the radio clip.
        /// </summary>
        [ClientRpc]
        private void SpeakClientRpc(int clipId, int radioIndex)
        {
            if (isEnemyDead || !creatureVoice)
            {
                return;
            }
            DoppelVoiceClip line = null;
            if (DoppelSettings.EnableVoiceMimic)
            {
                int playerId = DoppelSettings.VoiceUseOwnOnly ? DoppelVoice.LocalPlayerId : copiedId;
                line = (clipId >= 0 && !DoppelSettings.VoiceUseOwnOnly ? DoppelVoice.Get(playerId, clipId) : null)
                    ?? DoppelVoice.Random(playerId);
            }
            AudioClip clip = line != null ? line.Clip : null;
            if (clip)
            {
                creatureVoice.PlayOneShot(clip, DoppelSettings.MimicVoiceVolume);
            }
            else if (radioClips != null && radioIndex >= 0 && radioIndex < radioClips.Length && radioClips[radioIndex])
            {
                creatureVoice.PlayOneShot(radioClips[radioIndex]);
            }
        }
    }
}
