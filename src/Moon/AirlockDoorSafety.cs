using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace Apollo11Mod.Moon
{
    /// <summary>
    /// When an airlock door's solid box closes on the local player, pushes the player out of
    /// the doorway along the box's thinnest horizontal axis, to the side they already stand on.
    ///
    /// Local player only: every client moves just its own player.
    /// </summary>
    internal class AirlockDoorSafety : MonoBehaviour
    {
        private BoxCollider solid;
        private float logCd;

        private void Start()
        {
            DoorLock doorLock = GetComponentInChildren<DoorLock>(true);
            // Uses the first non-trigger box on the lock; without one the script stays idle.
            if (doorLock != null) solid = doorLock.GetComponents<BoxCollider>().FirstOrDefault(b => !b.isTrigger);
        }

        private void LateUpdate()
        {
            if (solid == null || !solid.enabled || !solid.gameObject.activeInHierarchy) return;
            PlayerControllerB p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (p == null || p.isPlayerDead || !p.isInsideFactory || p.thisController == null) return;
            CharacterController cc = p.thisController;
            if ((solid.bounds.center - p.transform.position).sqrMagnitude > 16f) return;  // 4 m, the penetration test below does the real check
            Vector3 dir;
            float dist;
            if (!Physics.ComputePenetration(cc, cc.transform.position, cc.transform.rotation, solid, solid.transform.position, solid.transform.rotation, out dir, out dist)) return;
            // Below 6 cm contact is ignored, which avoids nudging the player every frame against
            // the door face.
            if (dist < 0.06f) return;  // ignore slight contact
            // the door's thinnest axis, flattened onto the ground
            Transform t = solid.transform;
            Vector3 s = Vector3.Scale(solid.size, t.lossyScale);
            // The smallest scaled dimension is taken as the door's thickness, which is the
            // direction to push.
            Vector3 axis = (Mathf.Abs(s.x) <= Mathf.Abs(s.y) && Mathf.Abs(s.x) <= Mathf.Abs(s.z)) ? t.right
                : (Mathf.Abs(s.y) <= Mathf.Abs(s.z) ? t.up : t.forward);
            axis.y = 0f;
            // If the thin axis is nearly vertical there is no horizontal way out, so nothing
            // happens.
            if (axis.sqrMagnitude < 0.01f) return;
            axis.Normalize();
            float thickness = Mathf.Min(Mathf.Abs(s.x), Mathf.Min(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Vector3 rel = p.transform.position - solid.bounds.center;
            rel.y = 0f;
            // Pushed toward the side the player is already on, so they never pass through the
            // door.
            float side = Vector3.Dot(rel, axis) >= 0f ? 1f : -1f;
            // clear half the door thickness plus the player's radius
            float need = thickness / 2f + cc.radius + 0.08f;
            float margin = Vector3.Dot(rel, axis) * side;
            // At least 5 cm, so a player already past need still moves clear of the contact.
            p.transform.position += axis * side * Mathf.Max(0.05f, need - margin);
            // Updates the physics state now, so later checks this frame see the new position.
            Physics.SyncTransforms();
            // Logs at most once every 2 s.
            if (logCd <= Time.time)
            {
                logCd = Time.time + 2f;
                Debug.Log($"[Apollo11] Airlock door closed on the local player; moved them out of the doorway.");
            }
        }
    }
}
