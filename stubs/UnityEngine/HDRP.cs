// Stand-in for the render pipeline's volumes (UnityEngine.Rendering) and the HD pipeline's fog
// and clouds (UnityEngine.Rendering.HighDefinition): settings data only; nothing is rendered.
using System;
using System.Reflection;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }

        public VolumeParameter(T value, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        // overrides = true turns on every parameter's override, as the engine does.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            T c = CreateInstance<T>();
            if (overrides)
                foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.GetValue(c) is VolumeParameter p) p.overrideState = true;
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c != null && c.GetType() == typeof(T));

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c != null && c.GetType() == typeof(T));
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public BoolParameter enableVolumetricFog = new BoolParameter(false);
    }

    public class VolumetricClouds : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
    }

    // A local fog box in the scene; only its enabled state matters here.
    public class LocalVolumetricFog : MonoBehaviour { }
}
