/*
 * Reads and writes values on Unity objects by serialized property paths of dot-separated names,
 * where a name may be followed by Array.data[n] to pick a list element. Get and Set peel off the
 * first name with Split. They try the hand-written Unity accessors or property aliases for it,
 * then fall back to field or property reflection, and recurse on the rest of the path. A tex:
 * prefix names a material texture slot instead. Set writes struct values back up the chain,
 * because each level of the walk hands out a copy of a value type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Apollo11Mod
{
    // Tiny reader/writer over serialized property paths (e.g. MeshFilter.m_Mesh, Array.data[n]),
    // resolved at runtime through built-in accessors, property aliases and reflection.
    public static class PropAccess
    {
        private const BindingFlags InstanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Only the first segment is split off. For m_Materials.Array.data[2].m_Color, head is
        /// m_Materials, idx is parsed from the text between position 11 and the closing bracket as
        /// 2, and rest skips the bracket and its dot to become m_Color. Without an index, idx is
        /// -1.
        /// </summary>
        private static (string head, int idx, string rest) Split(string path)
        { int dot = path.IndexOf('.'); string head = dot < 0 ? path : path.Substring(0, dot); string rest = dot < 0 ? "" : path.Substring(dot + 1);
          int idx = -1; if (rest.StartsWith("Array.data[")) { int e = rest.IndexOf(']'); idx = int.Parse(rest.Substring(11, e - 11)); rest = rest.Length > e + 2 ? rest.Substring(e + 2) : ""; }
          return (head, idx, rest); }
        public static object Get(object owner, string path)
        { if (owner == null) return null; if (path.StartsWith("tex:")) return (owner as Material)?.GetTexture(path.Substring(4));
          var (head, idx, rest) = Split(path);
          // A built-in accessor has already applied the index, so only the rest of the path is
          // left to walk.
          if (TryBuiltinGet(owner, head, idx, out var v)) return rest.Length == 0 ? v : Get(v, rest);
          // An index past the end, or a member that is not a list, yields null rather than
          // throwing; a null link then makes the recursive Get return null.
          var val = GetMember(owner, head); if (idx >= 0) { var l = val as IList; val = (l != null && idx < l.Count) ? l[idx] : null; }
          if (rest.Length == 0) return val; return Get(val, rest); }
        public static bool Set(object owner, string path, object value)
        { if (owner == null) return false; if (path.StartsWith("tex:")) { var m = owner as Material; if (!m) return false; m.SetTexture(path.Substring(4), value as Texture); return true; }
          var (head, idx, rest) = Split(path);
          // TrySpecialSet returns true whenever it handled the name, even if the write failed, so
          // its ok result is what the caller sees. When it did not handle the name, the reflection
          // path below runs.
          if (rest.Length == 0 && TrySpecialSet(owner, head, idx, value, out bool ok)) return ok;
          // Below a built-in accessor or alias the rest is written into the value it gives; a
          // struct is a copy and is set back the same way.
          if (rest.Length > 0 && TryBuiltinGet(owner, head, idx, out var inner))
          { if (inner == null || !Set(inner, rest, value)) return false; return !inner.GetType().IsValueType || (TrySpecialSet(owner, head, idx, inner, out bool back) && back); }
          if (rest.Length == 0) { if (idx < 0) return SetMember(owner, head, value);
              var l = GetMember(owner, head) as IList; if (l == null || idx >= l.Count) return false; l[idx] = value; return true; }
          var val = GetMember(owner, head);
          // The element is written into first and then stored back into the list, so a struct
          // element changed inside its boxed copy is not lost.
          if (idx >= 0) { var l = val as IList; if (l == null || idx >= l.Count) return false; var elem = l[idx]; if (!Set(elem, rest, value)) return false; l[idx] = elem; return true; }
          // A member that is missing or null makes the write fail; a value-type member is
          // reassigned to its owner after the nested change.
          if (val == null) return false; if (!Set(val, rest, value)) return false; if (val.GetType().IsValueType) SetMember(owner, head, val); return true; }
        private static bool TryBuiltinGet(object o, string head, int idx, out object v)
        { v = null;
          switch (o)
          { case MeshFilter f when head == "m_Mesh": v = f.sharedMesh; return true;
            case SkinnedMeshRenderer sk when head == "m_Mesh": v = sk.sharedMesh; return true;
            case MeshCollider mc when head == "m_Mesh": v = mc.sharedMesh; return true;
            // Out-of-range or absent indexes still count as handled, with null as the value.
            case Renderer renderer when head == "m_Materials": { var mats = renderer.sharedMaterials; v = (idx >= 0 && idx < mats.Length) ? mats[idx] : null; return true; }
            case SpriteRenderer sr when head == "m_Sprite": v = sr.sprite; return true;
            case AudioSource audio when head == "m_audioClip": v = audio.clip; return true;
            case AudioSource audio when head == "OutputAudioMixerGroup": v = audio.outputAudioMixerGroup; return true;
            case Animator animator when head == "m_Controller": v = animator.runtimeAnimatorController; return true;
            case Animator animator when head == "m_Avatar": v = animator.avatar; return true;
            case Light l when head == "m_Cookie": v = l.cookie; return true;
            case ParticleSystemRenderer ps when head == "m_Mesh": v = ps.mesh; return true; }
          // Other m_ names on components are tried against the public properties listed by
          // Aliases, in order. The first readable one wins and, if an index was given, is indexed
          // like a list.
          if (head.StartsWith("m_") && o is Component)
              foreach (var alias in Aliases(head)) { var pr = o.GetType().GetProperty(alias, BindingFlags.Public | BindingFlags.Instance); if (pr != null && pr.CanRead) { v = pr.GetValue(o); if (idx >= 0) { var l = v as IList; v = (l != null && idx < l.Count) ? l[idx] : null; } return true; } }
          return false; }
        private static bool TrySpecialSet(object o, string head, int idx, object value, out bool ok)
        { ok = true;
          switch (o)
          { case MeshFilter f when head == "m_Mesh": f.sharedMesh = value as Mesh; return true;
            case SkinnedMeshRenderer sk when head == "m_Mesh": sk.sharedMesh = value as Mesh; return true;
            case MeshCollider mc when head == "m_Mesh": mc.sharedMesh = value as Mesh; return true;
            // The material array is changed in a local copy and assigned back whole, because the
            // getter returns a copy. A bad index counts as handled but reports failure.
            case Renderer renderer when head == "m_Materials": { var mats = renderer.sharedMaterials; if (idx < 0 || idx >= mats.Length) { ok = false; return true; } mats[idx] = value as Material; renderer.sharedMaterials = mats; return true; }
            case SpriteRenderer sr when head == "m_Sprite": sr.sprite = value as Sprite; return true;
            case AudioSource audio when head == "m_audioClip": audio.clip = value as AudioClip; return true;
            case AudioSource audio when head == "OutputAudioMixerGroup": audio.outputAudioMixerGroup = value as UnityEngine.Audio.AudioMixerGroup; return true;
            case Animator animator when head == "m_Controller": animator.runtimeAnimatorController = value as RuntimeAnimatorController; return true;
            case Animator animator when head == "m_Avatar": animator.avatar = value as Avatar; return true;
            case Light l when head == "m_Cookie": l.cookie = value as Texture; return true;
            case ParticleSystemRenderer ps when head == "m_Mesh": ps.mesh = value as Mesh; return true; }
          if (head.StartsWith("m_") && o is Component)
              foreach (var alias in Aliases(head)) { var pr = o.GetType().GetProperty(alias, BindingFlags.Public | BindingFlags.Instance); if (pr != null && pr.CanWrite && idx < 0) { pr.SetValue(o, value); return true; } }
          ok = false; return false; }
        private static IEnumerable<string> Aliases(string head)
        { string n = head.Substring(2); string lc = char.ToLowerInvariant(n[0]) + n.Substring(1);
          switch (head) { case "m_fontAsset": yield return "font"; break; case "m_sharedMaterial": yield return "fontSharedMaterial"; yield return "sharedMaterial"; break; }
          yield return "shared" + n; yield return lc; yield return n; }
        private static object GetMember(object o, string n)
        { for (var t = o.GetType(); t != null; t = t.BaseType) { var f = t.GetField(n, InstanceFlags | BindingFlags.DeclaredOnly); if (f != null) return f.GetValue(o); }
          var p = o.GetType().GetProperty(n, InstanceFlags); return (p != null && p.CanRead) ? p.GetValue(o) : null; }
        private static bool SetMember(object o, string n, object v)
        { for (var t = o.GetType(); t != null; t = t.BaseType) { var f = t.GetField(n, InstanceFlags | BindingFlags.DeclaredOnly); if (f != null) { f.SetValue(o, v); return true; } }
          var p = o.GetType().GetProperty(n, InstanceFlags); if (p != null && p.CanWrite) { p.SetValue(o, v); return true; } return false; }
    }
}
