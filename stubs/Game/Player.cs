// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB): health and death, the
// item slots, the flags the game keeps on a player, and the local player's gravity each frame;
// also the dead body it leaves (DeadBodyInfo) and the causes of death.
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Blast, Mauling, Crushing, Stabbing }

public class DeadBodyInfo : MonoBehaviour
{
    public void DeactivateBody(bool setActive) => gameObject.SetActive(setActive);
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;
        public EnemyAI redirectToEnemy;
        public int currentSuitID;

        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isClimbingLadder;
        public bool isUnderwater;

        public CharacterController thisController;
        public Camera gameplayCamera;
        public AudioSource itemAudio;
        public float fallValue;
        public float fallValueUncapped;
        public float jumpForce = 13f;
        public Vector3 serverPlayerPosition;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer;
        public int currentItemSlot;

        public EnemyAI inAnimationWithEnemy;
        public bool inSpecialInteractAnimation;
        public bool snapToServerPosition;
        public bool disableSyncInAnimation;
        public bool disableLookInput;

        // The local player's movement: the game's gravity (38 per second, capped at jumpForce
        // upward and 150 downward) through the character controller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            // one process holds every client, so the synced position is the player's own
            serverPlayerPosition = transform.localPosition;
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController != this) return;
            if (!isPlayerControlled || isPlayerDead || thisController == null || inSpecialInteractAnimation || isClimbingLadder) return;
            float dt = Time.deltaTime;
            if (thisController.isGrounded)
            {
                fallValue = -7f;
                fallValueUncapped = -7f;
            }
            else
            {
                fallValue = Mathf.Clamp(fallValue - 38f * dt, -150f, jumpForce);
                fallValueUncapped -= 38f * dt;
            }
            thisController.Move(Vector3.up * fallValue * dt);
        }

        public void ResetFallGravity()
        {
            fallValue = 0f;
            fallValueUncapped = 0f;
        }

        // Health goes down by damageNumber; at 0 the player dies of causeOfDeath.
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        // The player dies: drops everything, leaves a body when spawnBody, stops being controlled.
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            DropAllHeldItems();
            if (spawnBody)
            {
                var body = new GameObject(playerUsername + " body");
                body.transform.position = transform.position + positionOffset;
                deadBody = body.AddComponent<DeadBodyInfo>();
            }
            if (StartOfRound.Instance != null) StartOfRound.Instance.UpdatePlayersDead();
        }

        // Leaves any interact animation (and a ladder) the player is in.
        public void CancelSpecialTriggerAnimations()
        {
            inSpecialInteractAnimation = false;
            isClimbingLadder = false;
        }

        // The grab the server validated: the item goes into the current slot if it is free,
        // else the first free one, and is held (the item held before stays in its slot); the
        // item's network ownership passes to the grabbing player's client.
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject no)) return;
            GrabbableObject item = no.GetComponentInChildren<GrabbableObject>();
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : Array.IndexOf(ItemSlots, null);
            if (item == null || !item.grabbable || item.isHeld || slot < 0) return;
            ItemSlots[slot] = item;
            currentItemSlot = slot;
            currentlyHeldObjectServer = item;
            item.playerHeldBy = this;
            item.isHeld = true;
            no.OwnerClientId = actualClientId;
        }

        // Drops the held item at the player's feet.
        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            ItemSlots[Array.IndexOf(ItemSlots, item)] = null;
            Release(item);
        }

        public void DropAllHeldItems()
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != null) Release(ItemSlots[i]);
                ItemSlots[i] = null;
            }
            if (ItemOnlySlot != null) Release(ItemOnlySlot);
            ItemOnlySlot = null;
        }

        // The item in the slot is used up: it leaves the slot and the hand and is made inert.
        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            GrabbableObject item = ItemSlots[itemSlot];
            if (item == null) return;
            ItemSlots[itemSlot] = null;
            Release(item);
            item.grabbable = false;
            item.deactivated = true;
        }

        void Release(GrabbableObject item)
        {
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            item.parentObject = null;
            item.isHeld = false;
            item.playerHeldBy = null;
            item.transform.position = transform.position;
            item.FallToGround();
        }
    }
}
