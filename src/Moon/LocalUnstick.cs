using GameNetcodeStuff;
using UnityEngine;

namespace Apollo11Mod.Moon
{
    /// <summary>
    /// Local-player backstop against getting stuck inside level geometry. Every 0.25 s, while the
    /// local player is inside the factory on this moon, the player's capsule is overlapped with the
    /// Room, Colliders and Default layers (triggers, rigidbodies and non-convex meshes skipped).
    /// If the player stays inside geometry for 0.75 s, they are pushed out along the summed
    /// penetration, never downward.
    ///
    /// Plugin creates this once; it idles until there's a local player on this moon.
    /// </summary>
    internal class LocalUnstick : MonoBehaviour
    {
        private static LocalUnstick inst;
        private readonly Collider[] buf = new Collider[16];
        private float stuckFor;
        private float nextCheck;
        private float logCd;

        internal static void Ensure()
        {
            if (inst != null) return;
            var go = new GameObject("Apollo11_LocalUnstick");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            inst = go.AddComponent<LocalUnstick>();
        }

        private void Update()
        {
            // Checks every 0.25 s instead of every frame.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 0.25f;
            PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            StartOfRound sor = StartOfRound.Instance;
            if (lp == null || sor == null || sor.inShipPhase || lp.isPlayerDead || !lp.isInsideFactory || !lp.isPlayerControlled ||
                lp.inSpecialInteractAnimation || lp.isClimbingLadder || lp.inAnimationWithEnemy != null || lp.thisController == null ||
                !MoonFeatures.IsApollo(sor.currentLevel))
            { stuckFor = 0f; return; }
            CharacterController cc = lp.thisController;
            var world = cc.transform.TransformPoint(cc.center);
            float half = Mathf.Max(0f, cc.height / 2f - cc.radius);
            // Radius 2 cm smaller than the controller's, so just touching a wall is not counted.
            int n = Physics.OverlapCapsuleNonAlloc(world + Vector3.up * half, world - Vector3.up * half, cc.radius - 0.02f, buf,
                LayerMask.GetMask("Room", "Colliders", "Default"), QueryTriggerInteraction.Ignore);
            Vector3 sum = Vector3.zero;
            float worst = 0f;
            for (int i = 0; i < n; i++)
            {
                Collider col = buf[i];
                // Skips the player's own colliders and anything with a rigidbody.
                if (col == null || col.attachedRigidbody != null || col.transform.IsChildOf(lp.transform)) continue;
                // non-convex mesh colliders are left alone
                if (col is MeshCollider mc && !mc.convex) continue;
                if (Physics.ComputePenetration(cc, cc.transform.position, cc.transform.rotation, col, col.transform.position, col.transform.rotation, out Vector3 d, out float dist) && dist > 0.06f)
                { sum += d * dist; worst = Mathf.Max(worst, dist); }
            }
            if (worst <= 0.06f) { stuckFor = 0f; return; }
            stuckFor += 0.25f;
            // Three consecutive hits (0.75 s) are needed before a push, so passing brushes don't
            // move anyone.
            if (stuckFor < 0.75f) return;
            sum.y = Mathf.Max(0f, sum.y);  // never push down
            // 5 cm extra along the push direction to clear the surface; the push is zero if the
            // summed vector is exactly zero.
            lp.transform.position += sum + sum.normalized * 0.05f;
            Physics.SyncTransforms();
            stuckFor = 0f;
            if (logCd <= Time.time)
            {
                logCd = Time.time + 3f;
                Debug.Log($"[Apollo11] Unstick: local player was {worst:F2} m inside level geometry; moved out by {sum.magnitude:F2} m.");
            }
        }
    }
}
