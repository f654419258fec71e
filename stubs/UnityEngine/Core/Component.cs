// Stand-in for UnityEngine's Component, Behaviour, MonoBehaviour (with coroutines), Coroutine,
// YieldInstruction and WaitForSeconds.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Component forwards its lookups to its GameObject, and toggling a woken Behaviour on an
    /// active object sends OnEnable or OnDisable through Lifecycle. StartCoroutine runs a routine
    /// at once up to its first yield and registers it in Lifecycle.coroutines. The frame loop then
    /// resumes it once Ready is true, and a yielded IEnumerator runs nested on the same iterator
    /// stack.
    /// </summary>
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public bool CompareTag(string t) => go.CompareTag(t);

        // per-frame engine work of built-in components (see DESIGN.md); run before the Updates
        internal virtual void EngineTick(float dt) { }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (this is MonoBehaviour mb && !destroyed && go != null && go.activeInHierarchy && mb.awoken)
                    Lifecycle.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledField && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (go == null || !go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            Lifecycle.coroutines.Add(c);
            c.Resume();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// A running coroutine: a stack of iterators (nested IEnumerators run inside their parent).
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;          // WaitForSeconds: resumes once Time.time reaches this
        internal int resumeFrame;         // never resumes in the frame it yielded in
        internal Coroutine waitFor;       // yield return of another coroutine
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
            Lifecycle.coroutines.Remove(this);
        }

        internal bool Ready => !done && Time.frameCount >= resumeFrame && Time.time >= resumeAt && (waitFor == null || waitFor.done);

        // runs the routine up to its next yield
        internal void Resume()
        {
            waitFor = null;
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) Stop();
                    continue;
                }
                resumeFrame = Time.frameCount + 1;
                resumeAt = 0f;
                switch (top.Current)
                {
                    case WaitForSeconds w: resumeAt = Time.time + w.seconds; return;
                    case Coroutine c: waitFor = c; return;
                    case IEnumerator e: stack.Push(e); continue;
                    default: return;   // null and the rest: the next frame
                }
            }
        }
    }
}
