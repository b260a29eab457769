// Stand-in for UnityEngine's animation: Animator keeps its parameter values (a parameter exists once it has been set),
// AnimationCurve evaluates its keys (Hermite, as the engine does), clips hold their events, and the Animation Rigging
// constraints hold weight and bindings; nothing is posed. Also the DefaultExecutionOrder attribute.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> _keys = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => _keys.ToArray(); set { _keys.Clear(); if (value != null) _keys.AddRange(value); _keys.Sort((a, b) => a.time.CompareTo(b.time)); } }
        public int length => _keys.Count;
        public Keyframe this[int i] => _keys[i];
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe k)
        {
            if (_keys.Exists(x => x.time == k.time)) return -1;
            int i = _keys.FindIndex(x => x.time > k.time);
            if (i < 0) i = _keys.Count;
            _keys.Insert(i, k);
            return i;
        }
        public void RemoveKey(int i) => _keys.RemoveAt(i);
        public float Evaluate(float t)
        {
            if (_keys.Count == 0) return 0f;
            if (t <= _keys[0].time) return _keys[0].value;
            if (t >= _keys[_keys.Count - 1].time) return _keys[_keys.Count - 1].value;
            int i = _keys.FindIndex(x => x.time > t);
            Keyframe a = _keys[i - 1], b = _keys[i];
            float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float m = t1 == t0 ? 0f : (v1 - v0) / (t1 - t0);
            return new AnimationCurve(new Keyframe(t0, v0, 0f, m), new Keyframe(t1, v1, m, 0f));
        }
        public static AnimationCurve Constant(float t0, float t1, float v) => new AnimationCurve(new Keyframe(t0, v), new Keyframe(t1, v));
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; }
        public string stringParameter { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public float time { get; set; }
    }

    public class AnimationClip : Object
    {
        private readonly List<AnimationEvent> _events = new List<AnimationEvent>();
        public float length { get; set; }
        public AnimationEvent[] events { get => _events.ToArray(); set { _events.Clear(); if (value != null) _events.AddRange(value); } }
        public void AddEvent(AnimationEvent e) => _events.Add(e);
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
        public int nameHash => Animator.StringToHash(name);
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, (AnimatorControllerParameterType type, float value)> _params = new Dictionary<string, (AnimatorControllerParameterType, float)>();
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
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
        public int parameterCount => _params.Count;
        public static int StringToHash(string name) { unchecked { int h = 0; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        private float Get(string n) => _params.TryGetValue(n, out var p) ? p.value : 0f;
        private void Set(string n, AnimatorControllerParameterType t, float v) => _params[n] = (t, v);
        public bool GetBool(string n) => Get(n) != 0f;
        public void SetBool(string n, bool v) => Set(n, AnimatorControllerParameterType.Bool, v ? 1f : 0f);
        public float GetFloat(string n) => Get(n);
        public void SetFloat(string n, float v) => Set(n, AnimatorControllerParameterType.Float, v);
        public int GetInteger(string n) => (int)Get(n);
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
        public Transform root { get; set; }
        public Transform tip { get; set; }
        public Transform target { get; set; }
        public float chainRotationWeight { get; set; }
        public float tipRotationWeight { get; set; }
        public int maxIterations { get; set; }
        public float tolerance { get; set; }
        public bool maintainTargetPositionOffset { get; set; }
        public bool maintainTargetRotationOffset { get; set; }
    }

    public class ChainIKConstraint : MonoBehaviour
    {
        private float _weight = 1f;
        private ChainIKConstraintData _data;
        public float weight { get => _weight; set => _weight = Mathf.Clamp01(value); }
        public ref ChainIKConstraintData data => ref _data;
    }
}
