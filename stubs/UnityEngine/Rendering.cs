// Stand-in for UnityEngine's rendering data: meshes, materials, shaders, textures, renderers,
// mesh filters and lights hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        readonly Vector2[][] uvs = new Vector2[8][];
        List<int[]> subs = new List<int[]> { new int[0] };

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])(uvs[0] ?? new Vector2[0]).Clone(); set => uvs[0] = (Vector2[])value.Clone(); }

        // All submeshes' triangles in order; setting them makes one submesh.
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) subs.Add(new int[0]);
                if (subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => this.uvs[channel] = uvs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("submesh " + submesh + " of " + subs.Count);
            if (triangles.Length % 3 != 0) throw new ArgumentException("triangle index count " + triangles.Length + " is not a multiple of 3");
            if (triangles.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("triangle index out of the " + verts.Length + " vertices");
            subs[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0];
            Array.Clear(uvs, 0, uvs.Length);
            subs = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts)
            {
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] t in subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Tangents from the UV directions of each face, made orthogonal to the normal; w is the
        // handedness.
        public void RecalculateTangents()
        {
            Vector2[] uv0 = uvs[0];
            if (uv0 == null || uv0.Length != verts.Length || norms.Length != verts.Length) return;
            var tan = new Vector3[verts.Length];
            var bit = new Vector3[verts.Length];
            foreach (int[] t in subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 s = (e1 * d2.y - e2 * d1.y) * r, u = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += s; tan[b] += s; tan[c] += s;
                    bit[a] += u; bit[b] += u; bit[c] += u;
                }
            tans = new Vector4[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 n = norms[i], t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                tans[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        // Nothing to upload; the data stays readable here, only the flag records the request.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public class Shader : Object
    {
        public bool isSupported { get; set; } = true;

        // The live shader of that name; one is made when none exists yet.
        public static Shader Find(string name)
            => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s && s.name == name) ?? new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props;
        readonly HashSet<string> keywords;

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            props = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set { keywords.Clear(); if (value != null) keywords.UnionWith(value); }
        }

        public bool HasProperty(string name) => props.ContainsKey(name);
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => props.TryGetValue(name, out object v) ? v as Texture : null;
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        readonly Color32[] px;
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
            px = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != px.Length) throw new ArgumentException("SetPixels32 needs " + px.Length + " pixels, got " + colors.Length);
            Array.Copy(colors, px, px.Length);
        }

        // Nothing to upload; the pixels stay readable here, only the flag records the request.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public class Sprite : Object { }
    public class Avatar : Object { }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        [NonSerialized] Material[] own;   // copies this renderer made for .material / .materials

        public bool enabled { get; set; } = true;
        // No cameras cull here: an enabled renderer on an active object counts as seen.
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; m[0] = value; mats = m; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set => mats = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material material { get => mats.Length > 0 ? Own(0) : null; set => sharedMaterial = value; }

        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
            set => sharedMaterials = value;
        }

        // The renderer's own copy of slot i, made on first use as the engine does.
        Material Own(int i)
        {
            if (mats[i] == null || own != null && own.Length == mats.Length && ReferenceEquals(own[i], mats[i])) return mats[i];
            var m = (Material[])mats.Clone();
            m[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
            var o = own != null && own.Length == m.Length ? (Material[])own.Clone() : new Material[m.Length];
            o[i] = m[i];
            mats = m; own = o;
            return m[i];
        }

        internal virtual Mesh BoundsMesh => null;

        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return Physics.Box(mesh.bounds.center, mesh.bounds.size, transform.position, transform.rotation, transform.lossyScale);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // A view into the scene; nothing renders, so only its transform and enabled state matter.
    public class Camera : Behaviour { }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public Texture cookie { get; set; }
    }
}
