/*
 * Replaces parts of the Apollo scene with meshes built from embedded data. On each load of that
 * scene, OnApolloScene finds dropship hulls and surface fire exit hatches, hides their old
 * renderers and attaches a new child holding the model; InteriorFireExits does the same for a tile
 * passed in by a caller. GetMesh reads the JSON index and float blob once, then builds each model
 * once and caches both the mesh and its material-name order. Mat resolves those names against a
 * scan of loaded materials, using a fallback chain when an exact name is missing. A child with a
 * fixed marker name means an anchor is already converted, so repeat passes skip it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using static Apollo11Mod.MoonFeatures;

namespace Apollo11Mod.Moon;

/// <summary>1.0.7 procedural models. The scene models ship as embedded resources — a compact binary
/// mesh blob plus a JSON index naming each model's material groups. On scene load the mesh is
/// built (per model, cached), each submesh gets the project material with the matching name (or a
/// fallback), and the mesh is attached as a child of its anchor. The dropship doors get the door
/// mesh re-skinned in place. Meshes are immutable after build (UploadMeshData(true)).</summary>
internal static class ProcModels
{
    /// <summary>
    /// Read by the sceneLoaded handler and by InteriorFireExits; setting it false stops new
    /// conversions but leaves models already attached in place.
    /// </summary>
    internal static bool Enabled = true;
    /// <summary>
    /// Filled together with matOrder in GetMesh and keyed by model name, so a hit here means
    /// matOrder has the same key.
    /// </summary>
    private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    private static readonly Dictionary<string, string[]> matOrder = new Dictionary<string, string[]>();
    /// <summary>
    /// Stays null until Load runs, and Load uses that as its run-once check.
    /// </summary>
    private static Dictionary<string, Group[]> index;
    /// <summary>
    /// Flat vertex data, eight floats per vertex: position, normal, then UV.
    /// </summary>
    private static float[] data;

    [Serializable] private class Index { public int version; public int stride; public Model[] models; }
    [Serializable] private class Model { public string name; public Group[] groups; }
    /// <summary>
    /// vstart and vcount count vertices, not floats; each group becomes one submesh with one
    /// material.
    /// </summary>
    [Serializable] private class Group { public string mat; public int vstart; public int vcount; }

    internal static void Init()
    {
        SceneManager.sceneLoaded += (s, m) => { if (Enabled && s.name == "Apollo11Level") OnApolloScene(s); };
    }

    /// <summary>
    /// Returns the whole named resource as bytes, sized by the stream length; throws if the
    /// assembly has no such resource.
    /// </summary>
    private static byte[] Res(string name)
    {
        using var st = typeof(ProcModels).Assembly.GetManifestResourceStream(name);
        if (st == null) throw new Exception("missing embedded resource " + name);
        var b = new byte[st.Length];
        int off = 0;
        // Loops because Stream.Read may return fewer bytes than requested.
        while (off < b.Length){ int n = st.Read(b, off, b.Length - off); if (n <= 0) break; off += n; }
        return b;
    }

    private static void Load()
    {
        if (index != null) return;
        var ix = JsonUtility.FromJson<Index>(Encoding.UTF8.GetString(Res("models107.json")));
        index = new Dictionary<string, Group[]>();
        // A model name that appears twice keeps the groups of its last entry.
        foreach (var m in ix.models) index[m.name] = m.groups;
        var raw = Res("models107.bin");
        // Four bytes per float, so a 32-byte blob gives 8 floats, one vertex. BlockCopy copies raw
        // bytes, so the floats take the machine's byte order.
        data = new float[raw.Length / 4];
        Buffer.BlockCopy(raw, 0, data, 0, raw.Length);
    }

    /// <summary>Builds (or returns the cached) immutable mesh. mats receives the project-material
    /// names in submesh order.</summary>
    internal static Mesh GetMesh(string model, out string[] mats)
    {
        Load();
        if (meshes.TryGetValue(model, out var m)) { mats = matOrder[model]; return m; }
        // An unknown model name throws KeyNotFoundException from the dictionary indexer.
        var groups = index[model];
        int total = groups.Sum(g => g.vcount);
        var P = new Vector3[total]; var N = new Vector3[total]; var U = new Vector2[total];
        int o = 0;
        foreach (var g in groups)
            for (int i = 0; i < g.vcount; i++)
            {
                // Example: vstart 10 and i 2 give b = 96, so the position is data[96..98], the
                // normal data[99..101] and the UV data[102..103].
                int b = (g.vstart + i) * 8;
                P[o] = new Vector3(data[b], data[b+1], data[b+2]);
                N[o] = new Vector3(data[b+3], data[b+4], data[b+5]);
                U[o] = new Vector2(data[b+6], data[b+7]);
                o++;
            }
        var mesh = new Mesh { name = "Apollo11_" + model };
        // 16-bit indices stop at 65535, so larger meshes switch to 32-bit indices.
        if (total > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = P; mesh.normals = N; mesh.uv = U;
        mesh.subMeshCount = groups.Length;
        o = 0;
        // Vertices are unshared, so each submesh's indices just count up from o. With groups of 6
        // and 3 vertices, submesh 0 gets 0..5 and submesh 1 gets 6..8; each vcount must be a
        // multiple of 3.
        for (int s = 0; s < groups.Length; s++)
        {
            var tri = new int[groups[s].vcount];
            for (int i = 0; i < tri.Length; i++) tri[i] = o + i;
            mesh.SetTriangles(tri, s);
            o += tri.Length;
        }
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        // Passing true releases the CPU-side copy, so the mesh is no longer readable from scripts.
        mesh.UploadMeshData(true);
        meshes[model] = mesh;
        // Material names follow submesh order, so entry s goes with submesh s.
        mats = groups.Select(g => g.mat).ToArray();
        matOrder[model] = mats;
        return mesh;
    }

    /// <summary>
    /// Alternatives tried in order when a material name is not found. Only one level is tried: an
    /// alternative's own fallbacks are not followed.
    /// </summary>
    private static readonly Dictionary<string, string[]> Fallback = new Dictionary<string, string[]>
    {
        { "LB_Panel", new[]{ "LB_DoorWhite", "LB_DropshipHull", "LB_Frame" } },
        { "LM_GoldFoil", new[]{ "LB_DropshipStripe", "LB_Hazard" } },
        { "LM_BlackFoil", new[]{ "LB_DropshipDark", "LB_Dark" } },
        { "LM_SilverFoil", new[]{ "LB_Frame", "LB_DropshipHull" } },
        { "LM_Bell", new[]{ "LM_DarkMetal", "LB_DropshipDark", "LB_Dark" } },
        { "LM_DarkMetal", new[]{ "LB_DropshipDark", "LB_Dark" } },
        { "LB_FireRed", new[]{ "Bunker_Wheel", "LB_Cargo" } },
        { "SV3_IndRed", new[]{ "Bunker_RedGlow", "LB_FireSignGlow", "LB_DropshipLamp" } },
        { "SV3_IndAmber", new[]{ "Bunker_AmberGlow", "LB_DropshipLamp" } },
        { "LB_Glow", new[]{ "LB_GlowSoft", "LB_DropshipLamp" } },
        { "Bunker_FireSign", new[]{ "LB_FireSignGlow", "LB_FireRed" } },
        { "Bunker_Steel", new[]{ "LB_Frame", "LM_DarkMetal" } },
        { "Bunker_Wheel", new[]{ "LB_FireRed" } },
        { "Bunker_AmberGlow", new[]{ "SV3_IndAmber", "LB_FireSignGlow" } },
        { "Bunker_RedGlow", new[]{ "SV3_IndRed", "LB_FireSignGlow" } },
        { "LB_Hazard", new[]{ "LB_DropshipStripe", "Bunker_Stripe" } },
        { "LB_Glass", new[]{ "LB_SignGlow", "LB_Dark" } },
        { "LB_DropshipDark", new[]{ "LB_Dark" } },
        { "LB_DropshipStripe", new[]{ "LB_Hazard" } },
        { "LB_DropshipDoor", new[]{ "LB_DoorWhite", "LB_Panel" } },
        { "LB_Frame", new[]{ "LB_DropshipHull" } },
        { "LB_Dark", new[]{ "LB_DropshipDark" } },
    };

    private static Dictionary<string, Material> matCache;
    /// <summary>
    /// Counts interior conversions so that only the first one logs.
    /// </summary>
    private static int interiorCount;

    private static Material Mat(string name)
    {
        // If any cached material has since been destroyed, the whole cache is dropped and rebuilt.
        if (matCache == null || matCache.Values.Any(m => m == null)) matCache = null;
        if (matCache == null)
        {
            matCache = new Dictionary<string, Material>();
            // FindObjectsOfTypeAll also returns loaded assets that are not in a scene. Only names
            // with the four prefixes are kept, and the first material with a given name wins.
            var all = Resources.FindObjectsOfTypeAll<Material>();
            foreach (var m in all)
                if (m != null && m.shader != null && !matCache.ContainsKey(m.name)
                    && (m.name.StartsWith("LB_") || m.name.StartsWith("LM_") || m.name.StartsWith("SV3_") || m.name.StartsWith("Bunker_")))
                    matCache[m.name] = m;
        }
        if (matCache.TryGetValue(name, out var hit)) return hit;
        if (Fallback.TryGetValue(name, out var alts))
            foreach (var a in alts) if (matCache.TryGetValue(a, out hit)) return hit;
        // Last resort is an arbitrary cached material, or null if the scan found none.
        return matCache.Values.FirstOrDefault();
    }

    private static void ResetMats() { matCache = null; }

    private static GameObject Attach(Transform parent, string model, string goName)
    {
        var mesh = GetMesh(model, out var mats);
        // Copies the parent's layer. SetParent with false keeps an identity local transform, so
        // mesh coordinates are relative to the anchor.
        var go = new GameObject(goName){ layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = mats.Select(Mat).ToArray();
        return go;
    }

    private static void OnApolloScene(Scene scene)
    {
        // Forces a fresh material scan, since materials found on an earlier load may no longer
        // exist.
        ResetMats();
        int dropship = 0, exit = 0;
        foreach (var root in scene.GetRootGameObjects())
        {
            // Includes inactive objects. Each anchor is wrapped in its own try, so one failure is
            // logged and the rest still run.
            foreach (var t in root.GetComponentsInChildren<Transform>(true).Where(t => t.name == "LB_DropshipHull"))
            {
                try { Dropship(t); dropship++; } catch (Exception e) { Plugin.Log.LogWarning("[Models] dropship pass failed: " + e); }
            }
            foreach (var t in root.GetComponentsInChildren<Transform>(true).Where(t => t.name == "BunkerFireExitHatch"))
            {
                try { SurfaceFireExit(t); exit++; } catch (Exception e) { Plugin.Log.LogWarning("[Models] surface fire exit pass failed: " + e); }
            }
        }
        Plugin.Log.LogInfo($"[Models] 1.0.7 model pass on {scene.name}: dropship {dropship}, surface fire exit {exit}.");
    }

    /// <summary>
    /// Name prefixes of old V2_ renderers that stay visible under the new hatch model.
    /// </summary>
    private static readonly string[] SurfaceKeep = { "V2_Bunker_Concrete__Pad", "V2_Regolith__Berm", "V2_LB_Dark__Hole", "V2_Bunker_Steel__ShaftRung" };

    private static void Dropship(Transform hull)
    {
        // The marker child added by Attach below makes a second pass on the same hull a no-op.
        if (hull.Find("LB_DropshipV107") != null) return; // already converted this load
        foreach (var r in hull.GetComponentsInChildren<MeshRenderer>(true))
            if (r.name.StartsWith("LB_DropshipPart")) r.enabled = false;
        var part = Attach(hull, "dropship", "LB_DropshipV107");
        // Doors are looked up as Door1 to Door8 under the hull's parent; missing doors, or doors
        // lacking a MeshFilter or MeshRenderer, are skipped.
        var craft = hull.parent;
        var door = GetMesh("dropship_door", out var dmats);
        // Resolved once and the same array is assigned to every door.
        var dmatsArr = dmats.Select(Mat).ToArray();
        int doors = 0;
        for (int i = 1; i <= 8; i++)
        {
            var d = craft != null ? craft.Find("Door" + i) : null;
            if (d == null) continue;
            var mf = d.GetComponent<MeshFilter>();
            var mr = d.GetComponent<MeshRenderer>();
            if (mf == null || mr == null) continue;
            mf.sharedMesh = door;
            mr.sharedMaterials = dmatsArr;
            doors++;
        }
        Plugin.Log.LogInfo($"[Models] dropship: new hull ({door.vertexCount + part.GetComponent<MeshFilter>().sharedMesh.vertexCount} verts, mats {string.Join(",", part.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m ? m.name : "null").Distinct())}), {doors}/8 doors re-skinned.");
    }

    private static void SurfaceFireExit(Transform fx)
    {
        if (fx.Find("LB_FireExitV107") != null) return;
        int hidden = 0;
        foreach (var r in fx.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (!r.name.StartsWith("V2_")) continue;
            // Example: "V2_Regolith__Berm_03" matches a keep prefix and stays visible, any other
            // V2_ name is hidden, and names without V2_ are left alone.
            if (SurfaceKeep.Any(k => r.name.StartsWith(k))) continue;
            r.enabled = false;
            hidden++;
        }
        var go = Attach(fx, "fireexit_surface", "LB_FireExitV107");
        // Two thin box colliders mirrored at x = -1.18 and +1.18 under the new model, so they move
        // with the anchor: 1.06 high centred at y 1.33, and 1.68 deep.
        foreach (float sign in new[]{ -1f, 1f })
        {
            var rail = new GameObject("COL_Rail"){ layer = fx.gameObject.layer };
            rail.transform.SetParent(go.transform, false);
            var c = rail.AddComponent<BoxCollider>();
            c.center = new Vector3(sign*1.18f, 1.33f, 0f);
            c.size = new Vector3(0.1f, 1.06f, 1.68f);
        }
        Plugin.Log.LogInfo($"[Models] surface fire exit: replaced {hidden} old parts with the egress hatch model.");
    }

    /// <summary>Replaces the fire exit hatch and sign under each FireExitGroup of the given tile
    /// with the interior hatch model.</summary>
    internal static void InteriorFireExits(GameObject tile)
    {
        if (!Enabled) return;
        // Materialised with ToList before the loop, so children added by Attach do not change the
        // sequence being enumerated.
        foreach (var t in tile.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("FireExitGroup")).ToList())
        {
            // Groups already holding the marker child are skipped, so calling this again on the
            // same tile changes nothing.
            if (t.Find("LB_FireExitV107") != null) continue;
            try
            {
                foreach (var r in t.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.name == "LB_FireExitHatch" || r.name == "LB_FireExitSign") r.enabled = false;
                Attach(t, "fireexit_interior", "LB_FireExitV107");
                interiorCount++;
                // Only the first conversion counted logs, which keeps the log short when many
                // tiles are processed.
                if (interiorCount == 1) Plugin.Log.LogInfo("[Models] interior fire exit hatch model applied (first of the round).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Models] interior fire exit pass failed: " + e.Message); }
        }
    }
}
