// Stand-in for UnityEngine.Transform: the parent/child hierarchy with local and world placement.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal void SetLocal(Vector3 p, Quaternion r, Vector3 s) { lp = p; lr = r; ls = s; }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => parentT != null ? parentT.TransformPoint(lp) : lp;
            set => lp = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * lr : lr;
            set => lr = (parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value).normalized;
        }
        // component-wise product of the scales (exact for unrotated or uniformly scaled parents)
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, ls) : ls;

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = lp + lr * Vector3.Scale(ls, p);
            return parentT != null ? parentT.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(lr) * (p - lp);
            return new Vector3(Div(v.x, ls.x), Div(v.y, ls.y), Div(v.z, ls.z));
        }
        static float Div(float a, float b) => b != 0f ? a / b : 0f;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        // about the object's own axes
        public void Rotate(Vector3 eulers) => localRotation = lr * Quaternion.Euler(eulers);
        public void LookAt(Transform target)
        {
            Vector3 d = target.position - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        // ---- hierarchy ----
        public Transform parent => parentT;
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws the List's ArgumentOutOfRangeException here, whereas Unity
        /// throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        // direct children by name, or a path "a/b/c" below this transform
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string seg in path.Split('/'))
            {
                if (seg.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == seg) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT || p != null && p.IsChildOf(this)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            Lifecycle.Change(go, () =>
            {
                Attach(p);
                if (!worldPositionStays) return;
                position = wp;
                rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            });
        }

        // moves this transform under p (null: a root of the scene it was in), without lifecycle calls
        internal void Attach(Transform p)
        {
            SceneData scene = root.go.sceneData;
            if (parentT != null) parentT.children.Remove(this);
            else if (go.sceneData != null) { go.sceneData.roots.Remove(go); go.sceneData = null; }
            parentT = p;
            if (p != null) p.children.Add(this);
            else if (scene != null) { go.sceneData = scene; scene.roots.Add(go); }
        }
    }
}
