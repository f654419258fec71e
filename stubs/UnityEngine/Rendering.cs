// Stand-in for UnityEngine's rendering data: meshes, materials, shaders, textures, renderers,
// mesh filters and lights hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only UInt32 exists here; Unity's IndexFormat also has UInt16, which is a new mesh's default.
    /// </summary>
    public enum IndexFormat { UInt32 }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        List<int[]> subs = new List<int[]> { new int[0] };

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }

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
        /// <summary>
        /// The UVs are dropped and the channel is ignored, unlike Unity, which stores them on the
        /// mesh.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("submesh " + submesh + " of " + subs.Count);
            if (triangles.Length % 3 != 0) throw new ArgumentException("triangle index count " + triangles.Length + " is not a multiple of 3");
            if (triangles.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("triangle index out of the " + verts.Length + " vertices");
            subs[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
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

        // Nothing reads normals or tangents back, so none are computed.
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }

        // Nothing to upload; the data stays readable here.
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    /// <summary>
    /// Find below makes a new shader for a name with no live shader of that name, where Unity
    /// returns null.
    /// </summary>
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

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set { keywords.Clear(); if (value != null) keywords.UnionWith(value); }
        }

        /// <summary>
        /// HasProperty is true only for names set on this material, unlike Unity, which answers
        /// from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name);
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => props.TryGetValue(name, out object v) ? v as Texture : null;
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Trilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        readonly Color32[] px;

        /// <summary>
        /// Only width times height pixels are kept; the format, mip chain and linear flag are
        /// ignored, unlike Unity, which uses them for the texture's storage.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => px = new Color32[width * height];

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != px.Length) throw new ArgumentException("SetPixels32 needs " + px.Length + " pixels, got " + colors.Length);
            Array.Copy(colors, px, px.Length);
        }

        // Nothing to upload; the pixels stay readable here.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object { }
    public class Avatar : Object { }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        [NonSerialized] Material[] own;   // copies this renderer made for .materials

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

        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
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
        public Texture cookie { get; set; }
    }
}
