// Stand-in for UnityEngine's data types: Color, Color32, Bounds, Keyframe, AnimationCurve, LayerMask.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Value types and helpers: Color and Bounds arithmetic, an AnimationCurve that keeps its keys
    /// sorted by time and evaluates them with Hermite interpolation, and a LayerMask that maps
    /// layer names to layer numbers through a fixed table.
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => FormattableString.Invariant($"RGBA({r}, {g}, {b}, {a})");
    }

    public struct Bounds
    {
        public Vector3 center;
        Vector3 ext;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; ext = size * 0.5f; }
        public Vector3 size => ext * 2f;
        public Vector3 extents => ext;
        public Vector3 min => center - ext;
        public Vector3 max => center + ext;
        public void SetMinMax(Vector3 mn, Vector3 mx) { ext = (mx - mn) * 0.5f; center = mn + ext; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public bool Intersects(Bounds o)
        {
            Vector3 a = min, b = max, c = o.min, d = o.max;
            return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z;
        }
        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 a = min, b = max;
            return new Vector3(Mathf.Clamp(p.x, a.x, b.x), Mathf.Clamp(p.y, a.y, b.y), Mathf.Clamp(p.z, a.z, b.z));
        }
        public override string ToString() => FormattableString.Invariant($"Center: {center}, Extents: {ext}");
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        // a copy, sorted by time, as the engine keeps them
        public Keyframe[] keys
        {
            get => (Keyframe[])k.Clone();
            set => k = (value ?? new Keyframe[0]).OrderBy(x => x.time).ToArray();
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        // Hermite interpolation between the keys around t; clamped outside the first/last key
        public float Evaluate(float t)
        {
            if (k.Length == 0) return 0f;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[^1].time) return k[^1].value;
            int i = 1;
            while (k[i].time < t) i++;
            Keyframe a = k[i - 1], b = k[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * a.outTangent * dt
                 + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
    }

    public struct LayerMask
    {
        // the fixed layer table: index = layer number
        static readonly string[] layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
            "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar",
            "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll",
            "MapHazards", "ScanNode", "EnemiesNotRendered", "Terrain"
        };

        /// <summary>
        /// Unlike Unity, where layer names come from the project's settings, names here come only
        /// from this fixed table. A name not in it gives -1, and GetMask skips such a name.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(layers, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < layers.Length ? layers[layer] : "";
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }
}
