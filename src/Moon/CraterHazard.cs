/*
 * Kills the local player when they are inside a horizontal ring around centre and below killY. It
 * checks through the trigger callbacks and, as a backup, through a per-frame position check in
 * Update. Both paths end in Kill, which sets a one-second cooldown that only Update counts down,
 * so the two paths cannot fire twice for one death.
 */
using UnityEngine;

namespace Apollo11Mod.Moon
{
    // Runtime player vaporizer: any surface player inside the terrain ring below killY dies.
    public class CraterHazard : MonoBehaviour
    {
        public Vector3 centre;
        public float innerR = 13f, outerR = 37f, killY, rimY;
        /// <summary>
        /// Seconds left before another kill or depth check may happen; set by Kill and decreased
        /// only in Update.
        /// </summary>
        private float cooldown;

        private void Start()
        {
            Debug.Log($"[Apollo11] CraterHazard ring r {innerR}-{outerR} around {centre}, kill below y={killY:F1} (rim ~{rimY:F1})");
        }

        private void OnTriggerEnter(Collider other) { Check(other); }
        private void OnTriggerStay(Collider other) { Check(other); }

        private void Check(Collider other)
        {
            // The player component may sit on a parent of the collider that entered, so the search
            // goes upwards; a missing or destroyed collider gives null.
            var p = other ? other.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() : null;
            if (p != null && IsLocal(p)) Kill(p, "trigger");
        }

        private static bool IsLocal(GameNetcodeStuff.PlayerControllerB p)
        {
            // Dying inside the trigger is a movement desync; the local player is responsible
            // for their own death and KillPlayer syncs it to everyone.
            return GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
        }

        // Safety net: same check without the trigger.
        private void Update()
        {
            if (cooldown > 0f) { cooldown -= Time.deltaTime; return; }
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || local.isPlayerDead || !local.isPlayerControlled || local.isInsideFactory || local.isInHangarShipRoom) return;
            var p = local.transform.position;
            // Distance is measured in the XZ plane only, with a 0.4 margin on each edge; with
            // innerR 13 and outerR 37 the ring spans 12.6 to 37.4 metres.
            float dist = new Vector2(p.x - centre.x, p.z - centre.z).magnitude;
            if (dist > innerR - 0.4f && dist < outerR + 0.4f && p.y < killY) Kill(local, "depth");
        }

        private void Kill(GameNetcodeStuff.PlayerControllerB p, string why)
        {
            if (p.isPlayerDead || !p.isPlayerControlled || cooldown > 0f) return;
            cooldown = 1f;
            Debug.Log($"[Apollo11] CraterHazard: {p.playerUsername} impaled ({why}) at {p.transform.position}");
            // Without a character controller the fallback is 10 straight down, so the death force
            // becomes (0, -3, 0).
            var velocity = p.thisController != null ? p.thisController.velocity : Vector3.down * 10f;
            p.KillPlayer(velocity * 0.3f, true, CauseOfDeath.Stabbing, 0);
        }
    }
}
