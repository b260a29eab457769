// Stand-in for UnityEngine's animation: Animator keeps its parameter values (a parameter exists once it has been set),
// clips hold their events, and the Animation Rigging
// constraints hold weight and bindings; nothing is posed. Also the DefaultExecutionOrder attribute.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public struct Keyframe
    {
        /// <summary>
        /// Time and value are dropped in this stub, unlike Unity, where a Keyframe keeps both.
        /// </summary>
        public Keyframe(float time, float value) { }
    }

    public class AnimationCurve
    {
        /// <summary>
        /// The keys are dropped here, so a curve holds nothing, unlike Unity's AnimationCurve,
        /// which stores and evaluates them.
        /// </summary>
        public AnimationCurve(params Keyframe[] keys) { }
    }

    public sealed class AnimationEvent
    {
        public Object objectReferenceParameter { get; set; }
    }

    public class AnimationClip : Object
    {
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, (AnimatorControllerParameterType type, float value)> _params = new Dictionary<string, (AnimatorControllerParameterType, float)>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Fixed at one layer and never in transition in this stub, whereas Unity's Animator
        /// answers both from its controller and current state.
        /// </summary>
        public int layerCount => 1;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                foreach (var p in _params) list.Add(new AnimatorControllerParameter { name = p.Key, type = p.Value.type });
                return list.ToArray();
            }
        }
        /// <summary>
        /// A name that was never set reads 0 or false here without a message, whereas Unity's
        /// Animator takes its parameters from the controller and warns that an unknown one does not
        /// exist.
        /// </summary>
        private float Get(string n) => _params.TryGetValue(n, out var p) ? p.value : 0f;
        private void Set(string n, AnimatorControllerParameterType t, float v) => _params[n] = (t, v);
        public bool GetBool(string n) => Get(n) != 0f;
        public void SetBool(string n, bool v) => Set(n, AnimatorControllerParameterType.Bool, v ? 1f : 0f);
        public void SetFloat(string n, float v) => Set(n, AnimatorControllerParameterType.Float, v);
        public void SetInteger(string n, int v) => Set(n, AnimatorControllerParameterType.Int, v);
        public void SetTrigger(string n) => Set(n, AnimatorControllerParameterType.Trigger, 1f);
        public void ResetTrigger(string n) => Set(n, AnimatorControllerParameterType.Trigger, 0f);
    }
}

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        private float _weight = 1f;
        public float weight { get => _weight; set => _weight = Mathf.Clamp01(value); }
    }

    public struct ChainIKConstraintData
    {
        public Transform target { get; set; }
    }

    public class ChainIKConstraint : MonoBehaviour
    {
        private float _weight = 1f;
        private ChainIKConstraintData _data;
        public float weight { get => _weight; set => _weight = Mathf.Clamp01(value); }
        public ref ChainIKConstraintData data => ref _data;
    }
}
