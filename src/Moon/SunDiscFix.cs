using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Apollo11Mod.Moon;

/// <summary>1.0.5 runtime fix for the sky's sun: the SunTexture quad's mesh is replaced with a
/// round disc in the same plane and bounds (radius = half the smaller in-plane bounds extent), so
/// the sun reads as round. Client-only, Apollo scene only.</summary>
internal static class SunDiscFix
{
    internal static bool Enabled = true;
    // One disc per source bounds, reused on every load of the scene.
    private static readonly Dictionary<Bounds, Mesh> discs = new Dictionary<Bounds, Mesh>();

    internal static void Init()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!Enabled) return;
        if (scene.name != "Apollo11Level") return;
        int n = 0;
        foreach (var root in scene.GetRootGameObjects())
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true).Where(x => x.name == "SunTexture"))
            {
                var mf = t.GetComponent<MeshFilter>();
                var mr = t.GetComponent<MeshRenderer>();
                var srcMesh = mf != null ? mf.sharedMesh : null;
                // Logs the source mesh, material and texture before replacing anything; the
                // material is kept as is.
                var srcMat = mr != null ? mr.sharedMaterial : null;
                Plugin.Log.LogInfo("SunDiscFix: '" + Path(t) + "' mesh=" + (srcMesh ? srcMesh.name + " v" + srcMesh.vertexCount + " b" + srcMesh.bounds.size : "null")
                    + " " + string.Format("mat={0} tex={1} scale={2}",
                        srcMat ? srcMat.name + " / " + (srcMat.shader ? srcMat.shader.name : "null") : "null",
                        srcMat && srcMat.HasProperty("_UnlitColorMap") && srcMat.GetTexture("_UnlitColorMap") ? srcMat.GetTexture("_UnlitColorMap").name : "none",
                        t.lossyScale));
                if (mf == null) continue;
                // Without a source mesh, a unit square in the XY plane is assumed.
                var bounds = srcMesh != null ? srcMesh.bounds : new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));
                mf.sharedMesh = discs.TryGetValue(bounds, out var disc) && disc ? disc : (discs[bounds] = Disc(bounds));
                n++;
            }
        }
        Plugin.Log.LogInfo($"SunDiscFix: {n} sun quad(s) replaced with a round disc on {scene.name}.");
    }

    private static string Path(Transform t)
    {
        var p = t.name;
        while (t.parent != null) { t = t.parent; p = t.name + "/" + p; }
        return p;
    }

    /// <summary>A double-sided 64-segment disc centred in the given bounds, lying in their two
    /// largest axes, with radius half the smaller of those extents.</summary>
    private static Mesh Disc(Bounds b)
    {
        var s = b.size;
        // Index of the smallest bounds axis, taken as the quad's normal; ties prefer x, then y.
        int thin = s.x <= s.y && s.x <= s.z ? 0 : s.y <= s.z ? 1 : 2;
        // a and c are the two remaining axes that the disc lies in: thin x gives y and z, thin y
        // gives x and z, thin z gives x and y.
        var a = thin == 0 ? Vector3.up : Vector3.right;
        var c = thin == 2 ? Vector3.up : Vector3.forward;
        if (thin == 0) c = Vector3.forward;
        // Radius is half the smaller in-plane size, e.g. a 2 x 1.5 quad gives radius 0.75, so the
        // disc fits inside the quad.
        float r = 0.5f * Mathf.Min(Vector3.Scale(s, a).magnitude, Vector3.Scale(s, c).magnitude);
        // A degenerate bounds falls back to radius 0.5.
        if (r <= 0) r = 0.5f;
        var v = new List<Vector3> { b.center };
        var uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
        const int seg = 64;
        // seg+1 rim points: the last repeats the first so the fan closes without wrapping indices.
        for (int i = 0; i <= seg; i++)
        {
            float th = i * Mathf.PI * 2f / seg;
            v.Add(b.center + (a * Mathf.Cos(th) + c * Mathf.Sin(th)) * r);
            uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(th), 0.5f + 0.5f * Mathf.Sin(th)));
        }
        var tri = new List<int>();
        for (int i = 1; i <= seg; i++)
        {
            tri.Add(0); tri.Add(i); tri.Add(i + 1);
            // Each wedge is added in both windings so the disc renders from either side regardless
            // of culling.
            tri.Add(0); tri.Add(i + 1); tri.Add(i);
        }
        var m = new Mesh { name = "Apollo11_SunDisc" };
        m.SetVertices(v);
        m.SetUVs(0, uv);
        m.SetTriangles(tri, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
