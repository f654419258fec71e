// Stand-in for UnityEngine's physics: colliders are world-axis-aligned boxes (the box that holds
// the collider under its transform), queries test them by layer mask and trigger rule, and each
// frame trigger overlaps send OnTriggerEnter/Stay/Exit. Nothing is simulated.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// The engine also has Collide. Colliders leaves triggers out only for Ignore, so UseGlobal
    /// here always includes triggers. The engine does the same only while
    /// Physics.queriesHitTriggers keeps its default of true.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    /// <summary>
    /// The engine also has Sides (1) and Above (2). Move here only ever returns Below or None,
    /// since it neither stops against walls nor against ceilings.
    /// </summary>
    [Flags] public enum CollisionFlags { None = 0, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Rigidbody : Component
    {
        // Data only: bodies are moved by script here.
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => WorldBox(transform.position, transform.rotation);

        // The collider's box in its own space, before scale.
        internal abstract void LocalBox(out Vector3 center, out Vector3 size);

        internal Bounds WorldBox(Vector3 pos, Quaternion rot)
        {
            LocalBox(out Vector3 c, out Vector3 s);
            return Physics.Box(c, s, pos, rot, transform.lossyScale);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        // The mesh's bounds.
        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero;
            s = sharedMesh != null ? sharedMesh.bounds.size : Vector3.zero;
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// The property can be set here, while the engine's isGrounded is read-only and set only by
        /// Move. Move in this stub overwrites it on each call: any upward motion.y always leaves it
        /// false.
        /// </summary>
        public bool isGrounded { get; set; }
        public float stepOffset { get; set; } = 0.3f;
        public Vector3 velocity { get; private set; }

        // The capsule's box.
        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius);
        }

        // Moves by motion; a move down stops on the highest solid top under the box's footprint
        // (up to stepOffset above the feet), which grounds it. No sliding against walls.
        public CollisionFlags Move(Vector3 motion)
        {
            Bounds b = bounds;
            b.center += new Vector3(motion.x, 0f, motion.z);
            float feet = b.min.y, floor = float.NegativeInfinity;
            if (motion.y <= 0f)
                foreach (Collider c in Physics.Colliders(-1, QueryTriggerInteraction.Ignore))
                {
                    if (c == this || c.transform.IsChildOf(transform)) continue;
                    Bounds o = c.bounds;
                    if (o.min.x < b.max.x && o.max.x > b.min.x && o.min.z < b.max.z && o.max.z > b.min.z
                        && o.max.y <= feet + stepOffset && o.max.y >= feet + motion.y && o.max.y > floor)
                        floor = o.max.y;
                }
            isGrounded = floor > float.NegativeInfinity;
            if (isGrounded) motion.y = floor - feet;
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Hook() => EngineHost.PhysicsStep += TriggerStep;

        internal static Bounds Box(Vector3 center, Vector3 size, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Vector3 e = Vector3.Scale(size, scale) * 0.5f;
            Vector3 x = rot * new Vector3(e.x, 0f, 0f), y = rot * new Vector3(0f, e.y, 0f), z = rot * new Vector3(0f, 0f, e.z);
            var ext = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(pos + rot * Vector3.Scale(center, scale), ext * 2f);
        }

        static Vector3 Axis(int i, float s) => i == 0 ? new Vector3(s, 0f, 0f) : i == 1 ? new Vector3(0f, s, 0f) : new Vector3(0f, 0f, s);

        internal static List<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (Collider c in Resources.FindObjectsOfTypeAll<Collider>())
                if (c && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    list.Add(c);
            return list;
        }

        // Slab test; a ray starting inside a box does not hit it, as in the engine.
        static bool RayBox(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            t = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], lo = b.min[i], hi = b.max[i];
                if (Mathf.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) return false; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; n = Axis(i, s); }
                if (t2 < tmax) tmax = t2;
            }
            t = tmin;
            return tmin <= tmax && tmin >= 0f;
        }

        // Every collider a ray (radius 0) or sphere (boxes grown by the radius) meets within max.
        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float r, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = dir.magnitude;
            if (len < 1e-9f) return hits;
            Vector3 d = dir / len;
            foreach (Collider c in Colliders(mask, q))
            {
                Bounds b = c.bounds;
                if (r > 0f) b = new Bounds(b.center, b.size + Vector3.one * (2f * r));
                if (RayBox(b, o, d, out float t, out Vector3 n) && t <= max)
                    hits.Add(new RaycastHit { point = o + d * t - n * r, normal = n, distance = t, collider = c });
            }
            return hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            foreach (RaycastHit h in hits) if (hit.collider == null || h.distance < hit.distance) hit = h;
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        static float PointBoxDistance(Vector3 p, Bounds b) => (b.ClosestPoint(p) - p).magnitude;

        // The distance is convex along the segment, so a ternary search finds its minimum.
        static float SegmentBoxDistance(Vector3 a, Vector3 b, Bounds box)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (PointBoxDistance(a + (b - a) * m1, box) <= PointBoxDistance(a + (b - a) * m2, box)) hi = m2; else lo = m1;
            }
            return PointBoxDistance(a + (b - a) * lo, box);
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (SegmentBoxDistance(start, end, c.bounds) <= radius) return true;
            return false;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (n < results.Length && SegmentBoxDistance(point0, point1, c.bounds) <= radius) results[n++] = c;
            return n;
        }

        // Boxes of both colliders at the given poses; the way out for A is the axis of least overlap.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Bounds a = colliderA.WorldBox(positionA, rotationA), b = colliderB.WorldBox(positionB, rotationB);
            direction = Vector3.zero; distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                float up = b.max[i] - a.min[i], down = a.max[i] - b.min[i];
                if (up <= 0f || down <= 0f) { direction = Vector3.zero; distance = 0f; return false; }
                float d = Mathf.Min(up, down);
                if (i == 0 || d < distance) { distance = d; direction = Axis(i, up < down ? 1f : -1f); }
            }
            return true;
        }

        // Queries read the transforms directly, so there is nothing to sync.
        public static void SyncTransforms() { }

        // A pair reports when one side is a trigger and one side moves (a rigidbody or a character
        // controller), as in the engine; colliders of one body or one object never pair.
        static void TriggerStep(float dt)
        {
            var all = new List<Collider>();
            var boxes = new List<Bounds>();
            var bodies = new List<Rigidbody>();
            foreach (Collider c in Resources.FindObjectsOfTypeAll<Collider>())
                if (c && c.enabled && c.gameObject.activeInHierarchy) { all.Add(c); boxes.Add(c.bounds); bodies.Add(c.attachedRigidbody); }
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider a = all[i], b = all[j];
                    if (!a.isTrigger && !b.isTrigger || a.gameObject == b.gameObject) continue;
                    Rigidbody ra = bodies[i], rb = bodies[j];
                    if (ra == null && rb == null && !(a is CharacterController) && !(b is CharacterController)) continue;
                    if (ra != null && ra == rb) continue;
                    if (!boxes[i].Intersects(boxes[j])) continue;
                    now.Add((a, b));
                    string msg = touching.Contains((a, b)) || touching.Contains((b, a)) ? "OnTriggerStay" : "OnTriggerEnter";
                    Send(a, b, msg);
                    Send(b, a, msg);
                }
            foreach ((Collider a, Collider b) in touching)
                if (!now.Contains((a, b)) && !now.Contains((b, a)) && a && b)
                {
                    Send(a, b, "OnTriggerExit");
                    Send(b, a, "OnTriggerExit");
                }
            touching.Clear();
            touching.UnionWith(now);
        }

        // To the collider's object, and to its rigidbody's object when that is another one.
        static void Send(Collider self, Collider other, string msg)
        {
            if (!self || !other) return;
            self.gameObject.SendMessageToBehaviours(msg, other);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) rb.gameObject.SendMessageToBehaviours(msg, other);
        }
    }
}
