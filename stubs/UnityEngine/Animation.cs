// Stand-in for UnityEngine's animation types: an Animator keeps the parameters it is given
// (Animator.Parameters, host side) and its controller; nothing animates.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object { }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController controller;
        [NonSerialized] Dictionary<string, object> values;

        /// <summary>Host side: parameter name to its last value (bool, float; a set trigger is true).</summary>
        public Dictionary<string, object> Parameters => values ??= new Dictionary<string, object>();

        public float speed { get; set; } = 1f;
        public Avatar avatar { get; set; }
        [field: NonSerialized] public bool isInitialized { get; private set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; isInitialized = false; }
        }

        // Back to the controller's start: parameters return to their defaults.
        public void Rebind()
        {
            Parameters.Clear();
            isInitialized = controller != null;
        }

        public void SetBool(string name, bool value) => Parameters[name] = value;
        public bool GetBool(string name) => Parameters.TryGetValue(name, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => Parameters[name] = value;
        public void SetTrigger(string name) => Parameters[name] = true;

        // An active, enabled animator with a controller initializes on its first frame.
        internal override void EngineTick(float dt)
        {
            if (controller != null) isInitialized = true;
        }
    }
}
