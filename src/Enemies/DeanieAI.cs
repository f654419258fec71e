using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// The Deanie. Its cute form follows a player around the facility and wants to be petted; too
    /// much affection (or too many hits) turns it into a monster that grabs a player, carries them
    /// to its nest and pets them to death. The host decides everything; the ClientRpcs carry what
    /// every client shows. Every number comes from DeanieSettings.
    /// </summary>
    public class DeanieAI : EnemyAI
    {
        // behaviour states
        public const int StateCute = 0;
        public const int StateTransforming = 1;
        public const int StateHunt = 2;
        public const int StateCarry = 3;
        public const int StatePetKill = 4;

        [Header("Deanie")]
        public InteractTrigger petTrigger;
        public AudioClip purrClip;
        public AudioClip transformClip;
        public AudioClip grabClip;

        // host-side numbers
        float affection;
        float threshold;
        float redEyeTime = -1f;      // -1 = eyes not red yet (or RedEyeTimer off)
        int shownWarn;
        float transformTimer;
        float calmTimer;
        float stunTimer;
        float grabCooldownTimer;
        float carryTimer;
        float petTimer;
        float revertTimer;
        int hitsWhileHolding;
        bool wandering;
        Vector3 wanderTo;
        Vector3 nest;

        PlayerControllerB victim;

        public override void Start()
        {
            base.Start();
            // The nest is where it spawned; victims are carried back here.
            nest = transform.position;
            if (petTrigger != null)
            {
                // A pet is interact held for about a second.
                petTrigger.holdInteraction = true;
                petTrigger.timeToHold = 1f;
                petTrigger.interactable = true;
                petTrigger.onInteract.AddListener(OnPetInteract);
            }
            if (IsServer)
            {
                // Each Deanie rolls its own threshold once.
                threshold = Random.Range(DeanieSettings.AffectionThresholdMin, DeanieSettings.AffectionThresholdMax);
            }
            Debug.Log($"[Apollo11] Deanie up at {nest} ({(IsServer ? $"host, threshold {threshold:F1}" : "client")})");
        }

        // ---------------------------------------------------------------- AI (host)

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            switch (currentBehaviourStateIndex)
            {
                case StateCute:
                    CuteInterval();
                    break;
                case StateHunt:
                    // The nearest player inside is the target; none means calming down (Update).
                    targetPlayer = NearestInsidePlayer(float.MaxValue, false);
                    if (targetPlayer != null && stunTimer <= 0f)
                    {
                        SetDestinationToPosition(targetPlayer.transform.position, false);
                        SetSpeed(DeanieSettings.HuntSpeed);
                    }
                    else
                    {
                        SetSpeed(0f);
                    }
                    break;
                case StateCarry:
                    SetDestinationToPosition(nest, false);
                    SetSpeed(DeanieSettings.CarrySpeed);
                    break;
                default:
                    // Transforming and petting at the nest stand still.
                    SetSpeed(0f);
                    break;
            }
        }

        void CuteInterval()
        {
            // After a kill it wanders off to the farthest node before following anyone again.
            if (wandering && Vector3.Distance(transform.position, wanderTo) > 2f)
            {
                SetDestinationToPosition(wanderTo, false);
                SetSpeed(DeanieSettings.CuteSpeed);
                return;
            }
            wandering = false;
            // It keeps its player until they leave the facility, die or get beyond the give-up
            // distance; then it picks the nearest player inside within that distance.
            if (targetPlayer != null && (!Targetable(targetPlayer)
                || Vector3.Distance(transform.position, targetPlayer.transform.position) > DeanieSettings.FollowGiveUpDistance))
            {
                targetPlayer = null;
            }
            if (targetPlayer == null)
            {
                targetPlayer = NearestInsidePlayer(DeanieSettings.FollowGiveUpDistance, false);
            }
            if (targetPlayer == null)
            {
                SetSpeed(0f);
                return;
            }
            Vector3 away = transform.position - targetPlayer.transform.position;
            away.y = 0f;
            if (away.magnitude <= DeanieSettings.FollowDistance)
            {
                SetSpeed(0f);
                return;
            }
            // Heads for the spot FollowDistance short of the player, on its own side.
            SetDestinationToPosition(targetPlayer.transform.position + away.normalized * DeanieSettings.FollowDistance, false);
            SetSpeed(DeanieSettings.CuteSpeed);
        }

        static bool Targetable(PlayerControllerB p)
        {
            return p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory;
        }

        PlayerControllerB NearestInsidePlayer(float maxDistance, bool free)
        {
            PlayerControllerB best = null;
            float bestDistance = maxDistance;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                // free: only players no enemy is holding.
                if (!Targetable(p) || (free && p.inAnimationWithEnemy != null))
                {
                    continue;
                }
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d <= bestDistance)
                {
                    best = p;
                    bestDistance = d;
                }
            }
            return best;
        }

        void SetSpeed(float speed)
        {
            if (agent && agent.enabled)
            {
                agent.speed = speed;
            }
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead || !IsServer)
            {
                return;
            }
            float dt = Time.deltaTime;
            if (grabCooldownTimer > 0f)
            {
                grabCooldownTimer -= dt;
            }
            if (stunTimer > 0f)
            {
                stunTimer -= dt;
            }
            switch (currentBehaviourStateIndex)
            {
                case StateCute:
                    AffectionTick(dt);
                    break;
                case StateTransforming:
                    transformTimer -= dt;
                    if (transformTimer <= 0f)
                    {
                        SwitchToBehaviourState(StateHunt);
                    }
                    break;
                case StateHunt:
                    HuntTick(dt);
                    break;
                case StateCarry:
                case StatePetKill:
                    HoldTick(dt);
                    break;
            }
        }

        void AffectionTick(float dt)
        {
            if (redEyeTime >= 0f)
            {
                redEyeTime += dt;
            }
            // Warnings are read against this Deanie's threshold: twitch, then red eyes. Once the
            // red-eye timer runs, the eyes stay red.
            float fraction = threshold > 0f ? affection / threshold : 1f;
            int warn = redEyeTime >= 0f || fraction >= DeanieSettings.WarnRedEyes ? 2 : fraction >= DeanieSettings.WarnTwitch ? 1 : 0;
            if (warn == 2 && redEyeTime < 0f && DeanieSettings.RedEyeTimer > 0f)
            {
                redEyeTime = 0f;
            }
            if (warn != shownWarn)
            {
                shownWarn = warn;
                WarnClientRpc(warn);
            }
            // Checked before the decay, so a pet that reaches the threshold is not drained below
            // it before it counts.
            if (affection >= threshold || (redEyeTime >= 0f && redEyeTime >= DeanieSettings.RedEyeTimer))
            {
                Debug.Log($"[Apollo11] Deanie transforms (affection {affection:F1}/{threshold:F1}, red eyes {redEyeTime:F1} s)");
                TransformClientRpc();
                return;
            }
            affection = Mathf.Max(0f, affection - DeanieSettings.AffectionDecayPerSecond * dt);
        }

        void HuntTick(float dt)
        {
            // With nobody inside to hunt for CalmDownTime seconds, the monster turns cute again.
            calmTimer = targetPlayer == null ? calmTimer + dt : 0f;
            if (calmTimer >= DeanieSettings.CalmDownTime)
            {
                Debug.Log("[Apollo11] Deanie calms down");
                TurnCuteClientRpc(false);
                return;
            }
            if (stunTimer > 0f || grabCooldownTimer > 0f)
            {
                return;
            }
            PlayerControllerB p = NearestInsidePlayer(DeanieSettings.GrabRange, true);
            if (p != null)
            {
                Debug.Log($"[Apollo11] Deanie grabs {p.playerUsername}");
                GrabClientRpc((int)p.playerClientId);
            }
        }

        void HoldTick(float dt)
        {
            if (victim == null)
            {
                // After a kill it waits RevertDelay at the nest, then turns cute and wanders off.
                revertTimer -= dt;
                if (revertTimer <= 0f)
                {
                    TurnCuteClientRpc(true);
                }
                return;
            }
            if (victim.isPlayerDead)
            {
                KilledClientRpc();
                return;
            }
            if (currentBehaviourStateIndex == StateCarry)
            {
                // At the nest, or when carrying took MaxCarryTime, the petting starts where it is.
                carryTimer += dt;
                if (Vector3.Distance(transform.position, nest) < 2f || carryTimer >= DeanieSettings.MaxCarryTime)
                {
                    petTimer = DeanieSettings.PetTickInterval;
                    SwitchToBehaviourState(StatePetKill);
                }
                return;
            }
            petTimer -= dt;
            if (petTimer <= 0f)
            {
                petTimer = DeanieSettings.PetTickInterval;
                PetTickClientRpc();
            }
        }

        // ---------------------------------------------------------------- petting

        public void OnPetInteract(PlayerControllerB player)
        {
            // Runs on the petting player's client once the hold completes.
            PetServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void PetServerRpc()
        {
            if (isEnemyDead || currentBehaviourStateIndex != StateCute)
            {
                return;
            }
            affection += DeanieSettings.AffectionPerPet;
            PurrClientRpc();
        }

        [ClientRpc]
        void PurrClientRpc()
        {
            // The purr is the same at every affection level; only the eyes and the twitch warn.
            if (purrClip && creatureVoice)
            {
                creatureVoice.PlayOneShot(purrClip);
            }
        }

        [ClientRpc]
        void WarnClientRpc(int level)
        {
            if (creatureAnimator)
            {
                creatureAnimator.SetBool("Twitch", level >= 1);
                creatureAnimator.SetBool("RedEyes", level >= 2);
            }
        }

        // ---------------------------------------------------------------- forms

        [ClientRpc]
        void TransformClientRpc()
        {
            SwitchToBehaviourStateOnLocalClient(StateTransforming);
            transformTimer = DeanieSettings.TransformDuration;
            // A fresh monster gets the full MonsterHP.
            enemyHP = DeanieSettings.MonsterHP;
            calmTimer = 0f;
            targetPlayer = null;
            wandering = false;
            if (petTrigger != null)
            {
                petTrigger.interactable = false;
            }
            if (creatureAnimator)
            {
                creatureAnimator.SetBool("Monster", true);
            }
            if (transformClip && creatureVoice)
            {
                creatureVoice.PlayOneShot(transformClip);
            }
        }

        [ClientRpc]
        void TurnCuteClientRpc(bool wanderOff)
        {
            ReleaseVictim();
            SwitchToBehaviourStateOnLocalClient(StateCute);
            affection = 0f;
            redEyeTime = -1f;
            shownWarn = 0;
            stunTimer = 0f;
            targetPlayer = null;
            // Wandering off heads for the AI node farthest from here (host only).
            wandering = false;
            if (wanderOff && IsServer && allAINodes != null)
            {
                foreach (GameObject node in allAINodes)
                {
                    if (node != null && (!wandering || Vector3.Distance(transform.position, node.transform.position) > Vector3.Distance(transform.position, wanderTo)))
                    {
                        wanderTo = node.transform.position;
                        wandering = true;
                    }
                }
            }
            if (petTrigger != null)
            {
                petTrigger.interactable = true;
            }
            if (creatureAnimator)
            {
                creatureAnimator.SetBool("Monster", false);
                creatureAnimator.SetBool("Twitch", false);
                creatureAnimator.SetBool("RedEyes", false);
            }
        }

        // ---------------------------------------------------------------- grab, carry, pet to death

        [ClientRpc]
        void GrabClientRpc(int playerId)
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
            victim = player;
            player.inAnimationWithEnemy = this;   // held: no other enemy takes them
            player.inSpecialInteractAnimation = true;
            hitsWhileHolding = 0;
            carryTimer = 0f;
            targetPlayer = null;
            SwitchToBehaviourStateOnLocalClient(StateCarry);
            if (grabClip && creatureSFX)
            {
                creatureSFX.PlayOneShot(grabClip);
            }
        }

        [ClientRpc]
        void PetTickClientRpc()
        {
            // Only the victim's own client applies damage to its player.
            if (victim == null || victim.isPlayerDead || GameNetworkManager.Instance == null
                || victim != GameNetworkManager.Instance.localPlayerController)
            {
                return;
            }
            if (victim.health - DeanieSettings.PetDamage <= 0)
            {
                victim.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
            }
            else
            {
                victim.DamagePlayer(DeanieSettings.PetDamage, true, true, CauseOfDeath.Crushing);
            }
        }

        [ClientRpc]
        void KilledClientRpc()
        {
            Debug.Log($"[Apollo11] Deanie killed its victim ({(DeanieSettings.RevertAfterKill ? $"turning cute in {DeanieSettings.RevertDelay} s" : "hunting on")})");
            ReleaseVictim();
            grabCooldownTimer = DeanieSettings.GrabCooldown;
            if (DeanieSettings.RevertAfterKill)
            {
                // Stays at the nest without a victim until HoldTick counts this down.
                revertTimer = DeanieSettings.RevertDelay;
            }
            else
            {
                SwitchToBehaviourStateOnLocalClient(StateHunt);
            }
        }

        [ClientRpc]
        void DropClientRpc()
        {
            Debug.Log($"[Apollo11] Deanie drops its victim, stunned {DeanieSettings.StunAfterDrop} s");
            ReleaseVictim();
            // Stunned at once, not from the next AI interval.
            SetSpeed(0f);
            stunTimer = DeanieSettings.StunAfterDrop;
            grabCooldownTimer = DeanieSettings.GrabCooldown;
            calmTimer = 0f;
            SwitchToBehaviourStateOnLocalClient(StateHunt);
        }

        void ReleaseVictim()
        {
            // Also called from death and destroy, so an empty hold is a no-op.
            if (victim == null)
            {
                return;
            }
            victim.inAnimationWithEnemy = null;
            victim.inSpecialInteractAnimation = false;
            victim = null;
        }

        /// <summary>
        /// After the player's own movement, the victim's client holds them in the Deanie's arms.
        /// </summary>
        void LateUpdate()
        {
            if (victim != null && GameNetworkManager.Instance != null
                && victim == GameNetworkManager.Instance.localPlayerController && !victim.isPlayerDead)
            {
                victim.transform.position = transform.position + transform.forward * 0.6f;
                victim.ResetFallGravity();
            }
        }

        // ---------------------------------------------------------------- damage / death

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }
            if (currentBehaviourStateIndex == StateCute)
            {
                // The cute form takes no damage; a hit only pushes it toward the threshold.
                if (IsServer)
                {
                    affection += DeanieSettings.AffectionOnHit;
                }
                return;
            }
            if (DeanieSettings.MonsterKillable)
            {
                enemyHP -= force;
            }
            // HitsToDrop counts damage taken while holding someone, apart from its HP.
            if (IsServer && victim != null)
            {
                hitsWhileHolding += force;
                if (hitsWhileHolding >= DeanieSettings.HitsToDrop)
                {
                    DropClientRpc();
                }
            }
            if (DeanieSettings.MonsterKillable && enemyHP <= 0 && IsOwner)
            {
                KillEnemyOnOwnerClient();
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            ReleaseVictim();
            if (petTrigger != null)
            {
                petTrigger.interactable = false;
            }
            base.KillEnemy(destroy);
        }

        public override void OnDestroy()
        {
            ReleaseVictim();
            base.OnDestroy();
        }
    }
}
