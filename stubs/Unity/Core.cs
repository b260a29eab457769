// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour with its life cycle and coroutines, Time, and FrameLoop, the small frame loop that
// the host example and the tests call in place of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId = 1;
        internal int _id = _nextId++;
        internal bool _destroyed;
        private string _name;
        public virtual string name { get => _name ?? ""; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && _destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (o is null || o._destroyed) return;
            FrameLoop.QueueDestroy(o, Time.time + t);
        }
        public static void DestroyImmediate(Object o) => DestroyImmediate(o, false);
        /// <summary>
        /// The allowAssets argument is ignored in this stub, whereas Unity refuses to destroy an
        /// asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets) { if (!(o is null)) o.DestroyNow(); }
        internal virtual void DestroyNow() { _destroyed = true; }
        /// <summary>
        /// Empty in this stub, which has no scenes; in Unity it keeps the object alive when a new
        /// scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldStays) where T : Object =>
            (T)CloneObject(original, parent, worldStays);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object
        {
            var c = (T)CloneObject(original, null, false);
            TransformOf(c)?.SetPositionAndRotation(pos, rot);
            return c;
        }
        private static Transform TransformOf(Object o) => o is GameObject g ? g.transform : o is Component c ? c.transform : null;

        private static Object CloneObject(Object original, Transform parent, bool worldStays)
        {
            if (original is GameObject go) return GameObject.Clone(go, parent, worldStays);
            if (original is Component comp)
            {
                GameObject g = GameObject.Clone(comp.gameObject, parent, worldStays);
                return g.GetComponent(comp.GetType());
            }
            var copy = (Object)original.MemberwiseClone();
            copy._id = _nextId++;
            copy._destroyed = false;
            if (copy is ICloneState cs) cs.AfterClone();
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t) => FindObjectsOfType(t, false);
        public static Object[] FindObjectsOfType(Type t, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if (g._destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (t.IsAssignableFrom(typeof(GameObject))) list.Add(g);
                foreach (Component c in g._components) if (t.IsInstanceOfType(c) && !c._destroyed) list.Add(c);
            }
            return list.ToArray();
        }
    }

    /// <summary>Lets an asset stand-in reset its own state after Instantiate copies it.</summary>
    internal interface ICloneState { void AfterClone(); }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No Awake or OnEnable runs on the new instance here, unlike Unity, which calls both when
        /// a ScriptableObject is created.
        /// </summary>
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t, true);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = (Transform)AddComponent(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (!was && activeInHierarchy) FrameLoop.Activated(this);
            else if (was && !activeInHierarchy) FrameLoop.Deactivated(this);
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c._gameObject = this;
            _components.Add(c);
            c.OnAttached();
            if (c is MonoBehaviour mb) FrameLoop.Added(mb);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => _components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c._destroyed);
        public T[] GetComponents<T>() => _components.Where(c => c is T && !c._destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool inactive) => transform.InChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>(bool inactive) => transform.AllInChildren<T>(inactive);

        public static GameObject Find(string name) =>
            All.FirstOrDefault(g => !g._destroyed && g.activeInHierarchy && (g.name == name || g.transform.Path().EndsWith("/" + name.TrimStart('/'))));
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: g.AddComponent<MeshCollider>().sharedMesh = g.GetComponent<MeshFilter>().sharedMesh; break;
                default: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in _components.ToArray()) c.DestroyNow();
            transform.SetParent(null, false);
            _destroyed = true;
            All.Remove(this);
        }

        internal static GameObject Clone(GameObject original, Transform parent, bool worldStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) RemapFields(c, map);
            if (parent != null) copy.transform.SetParent(parent, worldStays);
            foreach (var pair in map)
                if (pair.Value is MonoBehaviour mb) FrameLoop.Added(mb);
            return copy;
        }
        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name + (map.Count == 0 ? "(Clone)" : "")) { layer = src.layer, tag = src.tag };
            g._activeSelf = src._activeSelf;
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var cc = (Component)c.CloneShallow();
                cc._gameObject = g;
                g._components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform ch in src.transform.Children)
                CloneTree(ch.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }
        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            // Only fields whose declared type is an Object are remapped, so references held in
            // arrays or lists still point at the original, whereas Unity also remaps references
            // inside serialized collections.
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object n))
                        f.SetValue(c, n);
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject != null) _gameObject.name = value; } }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool inactive) => transform.InChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>() => transform.AllInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive) => transform.AllInChildren<T>(inactive);
        public T GetComponentInParent<T>() => transform.InParent<T>();
        internal virtual void OnAttached() { }
        internal virtual object CloneShallow()
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, and
            // leaves lists and arrays shared with the original, whereas Unity copies only
            // serialized fields and gives the copy its own collections.
            var c = (Component)MemberwiseClone();
            c._id = GetInstanceIDNext();
            c._destroyed = false;
            if (c is ICloneState cs) cs.AfterClone();
            return c;
        }
        private static int GetInstanceIDNext() => new Object()._id;
        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is MonoBehaviour mb) FrameLoop.Removed(mb);
            _destroyed = true;
            _gameObject?._components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) FrameLoop.EnabledChanged(mb);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy && !_destroyed;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal object Waiting;
        internal bool Done;
        internal int Frame = -1;
    }
    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            _coroutines.Add(co);
            FrameLoop.Advance(co);
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) { co.Done = true; _coroutines.Remove(co); } }
        internal override object CloneShallow()
        {
            var c = (MonoBehaviour)base.CloneShallow();
            c._awoken = c._started = false;
            typeof(MonoBehaviour).GetField(nameof(_coroutines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, new List<Coroutine>());
            return c;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// A fixed step that the frame loop adds to time each frame, whereas Unity measures
        /// deltaTime from the real length of each frame.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => time;
        /// <summary>
        /// Both follow the simulated clock here, whereas in Unity realtimeSinceStartup is real
        /// elapsed time and unscaledTime ignores timeScale.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The engine's player loop in small: each Step advances Time by one frame, runs FixedUpdate,
    /// Update, the coroutines, LateUpdate and OnGUI on every active component, then carries out
    /// the Destroy calls that are due. Components run in their class's DefaultExecutionOrder, lower
    /// first (0 without one), equal orders in the order they were added. Awake runs in AddComponent,
    /// Start before a component's first Update, OnDestroy when it is destroyed.
    /// </summary>
    public static class FrameLoop
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();
        /// <summary>Raised after each frame, once the Destroy calls are carried out.</summary>
        public static event Action AfterFrame;
        public static bool InFrame { get; private set; }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) OneFrame();
        }

        /// <summary>Steps frames until the condition holds or the limit is reached; returns the condition.</summary>
        public static bool StepUntil(Func<bool> condition, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames && !condition(); i++) OneFrame();
            return condition();
        }

        private static void OneFrame()
        {
            InFrame = true;
            try
            {
                Time.time += Time.deltaTime;
                Time.frameCount++;
                // FixedUpdate runs exactly once per frame here, with physics stepped by deltaTime,
                // whereas Unity runs it as many times as fixedDeltaTime fits into the elapsed
                // time, which may be zero or several.
                Call("FixedUpdate");
                if (Physics.autoSimulation) Physics.Simulate(Time.deltaTime);
                // Start runs after FixedUpdate here, so a newly added component gets no
                // FixedUpdate in its first frame; in Unity, Start comes before a script's first
                // FixedUpdate.
                RunStarts();
                Call("Update");
                // Runs skips disabled components, so their coroutines pause until re-enabled,
                // whereas in Unity coroutines keep running on a disabled MonoBehaviour and stop
                // only on deactivation or destruction.
                foreach (MonoBehaviour mb in Live.ToArray())
                    if (Runs(mb)) foreach (Coroutine co in mb._coroutines.ToArray()) if (!co.Done && co.Frame != Time.frameCount && Ready(co)) Advance(co);
                Call("LateUpdate");
                Call("OnGUI");
            }
            finally { InFrame = false; }
            FlushDestroy();
            AfterFrame?.Invoke();
        }

        private static bool Runs(MonoBehaviour mb) => !mb._destroyed && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Live.ToArray())
                if (!mb._started && mb._awoken && Runs(mb)) { mb._started = true; Invoke(mb, "Start"); }
        }

        private static void Call(string method)
        {
            foreach (MonoBehaviour mb in Live.ToArray())
                if (mb._started && Runs(mb)) Invoke(mb, method);
        }

        internal static void Invoke(MonoBehaviour mb, string method)
        {
            MethodInfo m = Find(mb.GetType(), method);
            if (m == null) return;
            object r;
            try { r = m.Invoke(mb, null); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // The engine logs an exception from a script and goes on with the frame.
                Debug.LogException(e.InnerException);
                if (ThrowScriptExceptions) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                return;
            }
            if (r is IEnumerator en && method == "Start") mb.StartCoroutine(en);
        }

        /// <summary>When set (the tests set it), an exception in a script method is rethrown rather than only logged.</summary>
        public static bool ThrowScriptExceptions { get; set; }

        private static MethodInfo Find(Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type b = t; b != null && b != typeof(MonoBehaviour) && m == null; b = b.BaseType)
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Methods[(t, name)] = m;
            return m;
        }

        private static int Order(MonoBehaviour mb)
        {
            Type t = mb.GetType();
            if (!Orders.TryGetValue(t, out int o)) Orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return o;
        }

        internal static void Added(MonoBehaviour mb)
        {
            int order = Order(mb);
            Live.Insert(Live.FindLastIndex(m => Order(m) <= order) + 1, mb);
            if (mb.gameObject.activeInHierarchy) Awaken(mb);
        }
        private static void Awaken(MonoBehaviour mb)
        {
            if (mb._awoken) return;
            mb._awoken = true;
            Invoke(mb, "Awake");
            if (!mb._destroyed && mb.enabled) Invoke(mb, "OnEnable");
        }
        internal static void Removed(MonoBehaviour mb)
        {
            if (mb._awoken && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy) Invoke(mb, "OnDisable");
            foreach (Coroutine co in mb._coroutines) co.Done = true;
            mb._coroutines.Clear();
            if (mb._awoken) Invoke(mb, "OnDestroy");
            Live.Remove(mb);
        }
        internal static void Activated(GameObject g)
        {
            foreach (MonoBehaviour mb in g.transform.AllInChildren<MonoBehaviour>(true))
                if (mb.gameObject.activeInHierarchy)
                {
                    if (!mb._awoken) Awaken(mb);
                    else if (mb.enabled) Invoke(mb, "OnEnable");
                }
        }
        internal static void Deactivated(GameObject g)
        {
            foreach (MonoBehaviour mb in g.transform.AllInChildren<MonoBehaviour>(true))
                if (mb._awoken && mb.enabled)
                {
                    foreach (Coroutine co in mb._coroutines) co.Done = true;
                    mb._coroutines.Clear();
                    Invoke(mb, "OnDisable");
                }
        }
        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb._awoken || mb.gameObject == null || !mb.gameObject.activeInHierarchy) return;
            Invoke(mb, mb.enabled ? "OnEnable" : "OnDisable");
        }

        internal static void QueueDestroy(Object o, float at)
        {
            // Outside a frame, a Destroy that is already due happens at once, whereas Unity always
            // defers destruction until after the current Update loop.
            if (at <= Time.time && !InFrame) { o.DestroyNow(); return; }
            Doomed.Add((o, at));
        }
        private static void FlushDestroy()
        {
            var due = Doomed.Where(d => d.at <= Time.time + 1e-4f).ToList();
            Doomed.RemoveAll(d => d.at <= Time.time + 1e-4f);
            foreach (var d in due) d.obj.DestroyNow();
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.Waiting)
            {
                case null: return true;
                case float until: return Time.time >= until - 1e-5f;
                case Coroutine other: return other.Done;
                default: return true;
            }
        }

        internal static void Advance(Coroutine co)
        {
            co.Waiting = null;
            co.Frame = Time.frameCount;
            while (co.Stack.Count > 0)
            {
                IEnumerator top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.Done = true;
                    co.Owner._coroutines.Remove(co);
                    if (ThrowScriptExceptions) throw;
                    return;
                }
                if (!more) { co.Stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case IEnumerator nested: co.Stack.Push(nested); continue;
                    case WaitForSeconds w: co.Waiting = Time.time + w.Seconds; return;
                    case Coroutine other: if (other.Done) continue; co.Waiting = other; return;
                    default: co.Waiting = null; return;
                }
            }
            co.Done = true;
            co.Owner._coroutines.Remove(co);
        }
    }
}
