using System;
using System.Linq;
using UnityEngine;

namespace Apollo11Mod.Moon
{
    /// <summary>
    /// Collision fixes applied to interior tile prefabs as they awake: airlock door models get
    /// the doorway safety script, tiles get their fire exits, and corridor shells get invisible
    /// guards along the floor/wall chamfer.
    /// </summary>
    internal static class LunarCollisionFix
    {
        internal static bool Enabled = true;

        private static int count;  // corridor tiles patched (for the info log)
        private static int roomLayer = -1;

        /// <summary>Runs when a tile prefab component awakes.</summary>
        internal static void OnPrefabAwake(Component c)
        {
            if (c == null) return;
            GameObject go = c.gameObject;
            string n = go.name;
            if (!Enabled)
            {
                // fire exits are set up even with the collision fixes off
                if (n.StartsWith("LB_")) ProcModels.InteriorFireExits(go);
                return;
            }
            try
            {
                if (n.StartsWith("LB_AirlockDoorModel"))
                {
                    // door models get the doorway safety script once
                    if (!go.GetComponent<AirlockDoorSafety>()) go.AddComponent<AirlockDoorSafety>();
                    return;  // no mesh work for door models
                }
                // Only objects named with LB_ get tile work; everything else is left untouched.
                if (!n.StartsWith("LB_")) return;

                ProcModels.InteriorFireExits(go);

                // corridor tiles: guard every corridor shell hull (idempotent)
                foreach (MeshCollider mc in go.GetComponentsInChildren<MeshCollider>(true).Where(m => m.sharedMesh != null && m.sharedMesh.name.StartsWith("LB_CorridorShell")))
                    AddChamferGuard(mc.transform);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Collision] tile fix failed on {n}: {e.Message}");
            }
        }

        // ---------------- invisible corridor chamfer guard ----------------

        /// <summary>Adds two thin invisible boxes, one per side, filling the gap between the corridor
        /// floor edge (the narrowest base vertex, 1.379 m if none is found) and the shell's side extent.
        /// Purely additive and idempotent (skips if already present).</summary>
        private static void AddChamferGuard(Transform shell)
        {
            // The guard's name is the marker that makes repeat calls a no-op.
            if (shell.Find("LB_ChamferGuard") != null) return;
            if (roomLayer < 0) roomLayer = LayerMask.NameToLayer("Room");
            Mesh mesh = shell.GetComponent<MeshCollider>().sharedMesh;
            Bounds b = mesh.bounds;
            const float chamferFallback = 1.379f;
            float xw = b.extents.x;
            float chamfer = chamferFallback;
            try
            {   // real floor edge from the base vertices
                // Base vertices are those within 2 cm of the lowest y; the smallest |x| among them
                // is the floor edge.
                var baseX = mesh.vertices.Where(p => p.y < b.min.y + 0.02f).Select(p => Mathf.Abs(p.x)).ToArray();
                if (baseX.Length > 0) chamfer = baseX.Min();
            } catch { }
            // Skips shells whose side extent is less than 10 cm beyond the floor edge.
            if (xw - chamfer < 0.1f) return;
            var guard = new GameObject("LB_ChamferGuard");
            guard.layer = roomLayer >= 0 ? roomLayer : shell.gameObject.layer;
            guard.transform.SetParent(shell, false);
            float height = 2.95f;
            // 3 cm shorter at each end, so guards on adjoining tiles don't overlap.
            float zLen = b.size.z - 0.06f;
            foreach (float sx in new float[] { -1f, 1f })
            {
                var box = guard.AddComponent<BoxCollider>();
                // from the floor edge to just past the side extent, along the tile
                box.size = new Vector3(xw - chamfer + 0.05f, height, zLen);
                // Example: chamfer 1.379 and xw 2.0 give a 0.671 m box centred at x = ±1.7145.
                box.center = new Vector3(sx * (chamfer + ((xw - chamfer + 0.05f) / 2f)), b.min.y + height / 2f, b.center.z);
            }
            count++;
            // Logs the first tile and every tenth after it.
            if (count == 1 || count % 10 == 0)
                Plugin.Log.LogInfo($"[Collision] corridor chamfer guards added ({count} tiles so far; floor edge x={chamfer:F3}, wall x={xw:F3}).");
        }
    }
}
