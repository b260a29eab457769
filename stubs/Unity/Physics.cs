// Stand-in for UnityEngine's physics: colliders with world AABB bounds, queries (rays, overlaps) against those AABBs,
// rigidbodies integrated once per frame after FixedUpdate (forces, gravity, drag, velocity), wheel colliders that
// raycast for ground, push, brake and hold their body up, and trigger/collision enter/exit messages (and trigger stay on
// each step) from AABB overlaps.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Simulate first calls Step on every rigidbody of an active object and then runs Contacts,
    /// which compares this step's overlapping pairs with the Touching set kept from the previous
    /// call. Enter and exit messages therefore come from differences between successive Simulate
    /// calls, and the first call reports every pair already overlapping as entered.
    /// </summary>
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { ContinuousDynamic }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => transform?.InParent<Rigidbody>();
        public Bounds bounds => WorldBounds();
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        internal virtual Bounds WorldBounds() => Box(Vector3.zero, Vector3.zero);
        // World AABB of a local box carried through the transform (scale, rotation, position).
        internal Bounds Box(Vector3 c, Vector3 size)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(c + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
        internal Bounds Capsule(Vector3 c, float r, float h, int dir)
        {
            var s = new Vector3(2 * r, 2 * r, 2 * r);
            s[dir] = Mathf.Max(h, 2 * r);
            return Box(c, s);
        }
        internal float MaxScale { get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBounds() => Box(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * (2 * radius * MaxScale));
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds WorldBounds() => Capsule(center, radius, height, direction);
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds WorldBounds() => sharedMesh == null ? base.WorldBounds() : Box(sharedMesh.bounds.center, sharedMesh.bounds.size);
    }
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        // Set by Move: true when a downward ray from the feet finds ground within the skin width.
        public bool isGrounded { get; set; }
        internal override Bounds WorldBounds() => Capsule(center, radius, height, 1);
        /// <summary>
        /// Move only adds the motion to the position and is never stopped or slid along by
        /// colliders, unlike Unity's CharacterController, which is blocked by them; it also reports
        /// only Below, never Sides or Above.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            Vector3 feet = transform.TransformPoint(center) + Vector3.up * (radius - height * 0.5f);
            isGrounded = Physics.Cast(feet, Vector3.down, radius + skinWidth + 0.01f, -1, QueryTriggerInteraction.Ignore, this, null).Count > 0;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }
    [Flags] public enum CollisionFlags { None = 0, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] _contacts = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int i) => _contacts[i];
    }

    public class Rigidbody : Component
    {
        internal Vector3 _acc, _dv, _accW, _dw;
        private Vector3? _inertia;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float maxDepenetrationVelocity { get; set; } = 1e10f;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        // Unless set, the inertia of a solid box the size of the body's colliders.
        public Vector3 inertiaTensor
        {
            get
            {
                if (_inertia.HasValue) return _inertia.Value;
                Vector3 s = Vector3.one;
                bool any = false; Bounds b = default;
                foreach (Collider c in GetComponentsInChildren<Collider>())
                    if (c.enabled && !c.isTrigger && !(c is WheelCollider) && c.attachedRigidbody == this) { if (any) b.Encapsulate(c.bounds); else b = c.bounds; any = true; }
                if (any) s = Vector3.Max(b.size, Vector3.one * 0.1f);
                return new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (mass / 12f);
            }
            set => _inertia = value;
        }
        public void ResetInertiaTensor() { _inertia = null; inertiaTensorRotation = Quaternion.identity; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// MovePosition and MoveRotation write the transform at once, whereas Unity applies them to
        /// the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        public Vector3 GetPointVelocity(Vector3 p) => velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: _acc += f / mass; break;
                case ForceMode.Acceleration: _acc += f; break;
                case ForceMode.Impulse: _dv += f / mass; break;
                default: _dv += f; break;
            }
        }
        /// <summary>
        /// AddTorque ignores inertiaTensorRotation and the body's rotation and divides the world
        /// torque straight by the tensor's components, while Unity applies the tensor in the body's
        /// rotated principal frame.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            Vector3 i = Vector3.Max(inertiaTensor, Vector3.one * 1e-4f), a = new Vector3(t.x / i.x, t.y / i.y, t.z / i.z);
            switch (mode)
            {
                case ForceMode.Force: _accW += a; break;
                case ForceMode.Acceleration: _accW += t; break;
                case ForceMode.Impulse: _dw += a; break;
                default: _dw += t; break;
            }
        }
        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode mode = ForceMode.Force)
        {
            AddForce(f, mode);
            AddTorque(Vector3.Cross(p - worldCenterOfMass, f), mode);
        }

        internal void Step(float dt)
        {
            if (isKinematic) { _acc = _dv = _accW = _dw = Vector3.zero; return; }
            Vector3 v = velocity + _dv + (_acc + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            Vector3 w = angularVelocity + _dw + _accW * dt;
            _acc = _dv = _accW = _dw = Vector3.zero;
            var wheels = new List<WheelCollider>();
            foreach (WheelCollider wc in GetComponentsInChildren<WheelCollider>()) if (wc.enabled && wc.attachedRigidbody == this) wheels.Add(wc);
            foreach (WheelCollider wc in wheels)
            {
                if (!wc.Ground(out RaycastHit h)) continue;
                Vector3 fwd = wc.Forward;
                v += fwd * (wc.motorTorque / Mathf.Max(wc.radius, 1e-3f) / mass * dt);
                float along = Vector3.Dot(v, fwd), brake = wc.brakeTorque / Mathf.Max(wc.radius, 1e-3f) / mass * dt;
                v -= fwd * (Mathf.Sign(along) * Mathf.Min(Mathf.Abs(along), brake));
            }
            v *= Mathf.Clamp01(1f - drag * dt);
            w *= Mathf.Clamp01(1f - angularDrag * dt);
            velocity = Vector3.ClampMagnitude(v, maxLinearVelocity);
            angularVelocity = Vector3.ClampMagnitude(w, maxAngularVelocity);
            // The body moves by its velocity with no contact solving, so it passes through other
            // colliders, where Unity would push the bodies apart and change their velocities; only
            // the wheel lift below keeps a body up.
            transform.position += velocity * dt;
            if (angularVelocity.sqrMagnitude > 1e-12f) transform.RotateAround(worldCenterOfMass, angularVelocity.normalized, angularVelocity.magnitude * dt * Mathf.Rad2Deg);
            // Suspension: the body is lifted so that each grounded wheel rests no lower than its spring's rest point.
            float lift = 0f;
            foreach (WheelCollider wc in wheels)
                if (wc.Ground(out RaycastHit h)) lift = Mathf.Max(lift, wc.radius + wc.suspensionDistance * (1f - wc.suspensionSpring.targetPosition) - h.distance);
            if (lift > 0f)
            {
                transform.position += Vector3.up * lift;
                if (velocity.y < 0f) velocity = new Vector3(velocity.x, 0f, velocity.z);
            }
            foreach (WheelCollider wc in wheels) wc.Spin(this, dt);
        }
    }

    public struct JointSpring { public float spring, damper, targetPosition; }
    public struct WheelFrictionCurve { public float extremumSlip, extremumValue, asymptoteSlip, asymptoteValue, stiffness; }

    public class WheelCollider : Collider
    {
        private float _spin;
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float suspensionDistance { get; set; } = 0.3f;
        /// <summary>
        /// The spring, damper, friction curves, wheel mass and forceAppPointDistance are stored but
        /// never read by Step, so wheels give no sideways grip and no spring or damper force,
        /// unlike Unity's WheelCollider.
        /// </summary>
        public JointSpring suspensionSpring { get; set; } = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
        public WheelFrictionCurve forwardFriction { get; set; } = new WheelFrictionCurve { extremumSlip = 0.4f, extremumValue = 1f, asymptoteSlip = 0.8f, asymptoteValue = 0.5f, stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction { get; set; } = new WheelFrictionCurve { extremumSlip = 0.2f, extremumValue = 1f, asymptoteSlip = 0.5f, asymptoteValue = 0.75f, stiffness = 1f };
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }
        public float mass { get; set; } = 20f;
        public float wheelDampingRate { get; set; } = 0.25f;
        public float forceAppPointDistance { get; set; }
        public float rpm { get; private set; }
        /// <summary>
        /// ConfigureVehicleSubsteps does nothing in this stub, while Unity uses it to set the
        /// number of wheel substeps below and above the speed threshold.
        /// </summary>
        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelow, int stepsAbove) { }
        internal Vector3 Center => transform.TransformPoint(center);
        internal Vector3 Forward => transform.rotation * Quaternion.Euler(0f, steerAngle, 0f) * Vector3.forward;
        internal override Bounds WorldBounds() => new Bounds(Center, Vector3.one * (2 * radius));
        // The ground is what a ray down the suspension meets within its travel plus the radius, the own body excepted.
        internal bool Ground(out RaycastHit h)
        {
            var hits = Physics.Cast(Center, -transform.up, suspensionDistance + radius, -1, QueryTriggerInteraction.Ignore, this, attachedRigidbody);
            h = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public bool isGrounded => enabled && gameObject.activeInHierarchy && Ground(out _);
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            float travel = isGrounded && Ground(out RaycastHit h) ? Mathf.Clamp(h.distance - radius, 0f, suspensionDistance) : suspensionDistance;
            pos = Center - transform.up * travel;
            quat = transform.rotation * Quaternion.Euler(0f, steerAngle, 0f) * Quaternion.Euler(_spin, 0f, 0f);
        }
        internal void Spin(Rigidbody rb, float dt)
        {
            if (Ground(out _)) rpm = Vector3.Dot(rb.GetPointVelocity(Center), Forward) / (2f * Mathf.PI * Mathf.Max(radius, 1e-3f)) * 60f;
            else rpm *= Mathf.Clamp01(1f - wheelDampingRate * dt);
            _spin = (_spin + rpm * 6f * dt) % 360f;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSimulation { get; set; } = true;
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();
        private static readonly Dictionary<(int, int), (Collider a, Collider b, bool trigger)> Touching = new Dictionary<(int, int), (Collider, Collider, bool)>();
        private static (int, int) Key(Collider a, Collider b) => a._id < b._id ? (a._id, b._id) : (b._id, a._id);

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) Ignored.Add(Key(a, b)); else Ignored.Remove(Key(a, b)); }
        public static void SyncTransforms() { }

        // Every enabled collider on an active object, wheel colliders excepted (queries do not see them).
        internal static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if (g._destroyed || !g.activeInHierarchy || (mask & (1 << g.layer)) == 0) continue;
                foreach (Component c in g._components.ToArray())
                    if (c is Collider col && !col._destroyed && col.enabled && !(col is WheelCollider) && (triggers || !col.isTrigger)) yield return col;
            }
        }

        internal static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float max, int mask, QueryTriggerInteraction q, Collider self, Rigidbody own)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            var ray = new Ray(o, dir);
            foreach (Collider c in All(mask, q))
            {
                // A caster's own collider, its body's colliders and colliders ignored against it are not hit.
                if (c == self || (own != null && c.attachedRigidbody == own) || (self != null && Ignored.Contains(Key(self, c)))) continue;
                Bounds b = c.bounds;
                if (b.Contains(o) || !b.IntersectRay(ray, out float d) || d > max) continue;
                Vector3 p = ray.GetPoint(d), n = Vector3.zero, rel = p - b.center;
                int axis = 0; float best = float.MaxValue;
                for (int i = 0; i < 3; i++) { float gap = Mathf.Abs(b.extents[i] - Mathf.Abs(rel[i])); if (gap < best) { best = gap; axis = i; } }
                n[axis] = rel[axis] >= 0 ? 1f : -1f;
                hits.Add(new RaycastHit { point = p, normal = n, distance = d, collider = c });
            }
            // Hits are sorted nearest first, while Unity's RaycastAll and RaycastNonAlloc return
            // them in no set order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, q, null, null);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, q, null, null).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, q, null, null);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, q);

        // The oriented box is widened to its world AABB before it is tested against the colliders' AABBs.
        private static Bounds OrientedBox(Vector3 c, Vector3 half, Quaternion rot)
        {
            var b = new Bounds(c, Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(c + rot * Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return b;
        }
        private static List<Collider> Overlap(Func<Bounds, bool> test, int mask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (Collider c in All(mask, q)) if (test(c.bounds)) list.Add(c);
            return list;
        }
        private static int Fill(List<Collider> found, Collider[] results) { int n = Math.Min(found.Count, results.Length); found.CopyTo(0, results, 0, n); return n; }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Bounds box = OrientedBox(center, halfExtents, orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0 ? Quaternion.identity : orientation);
            return Overlap(b => b.Intersects(box), layerMask, q).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(new List<Collider>(OverlapBox(center, halfExtents, orientation, layerMask, q)), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layerMask, q).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(b => b.SqrDistance(position) <= radius * radius, layerMask, q).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(b => b.SqrDistance(position) <= radius * radius, layerMask, q), results);
        // The capsule is sampled as spheres along its axis.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(b => { for (int i = 0; i <= 8; i++) if (b.SqrDistance(Vector3.Lerp(point0, point1, i / 8f)) <= radius * radius) return true; return false; }, layerMask, q).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsule(start, end, radius, layerMask, q).Length > 0;

        // One physics step: rigidbodies move, then overlapping pairs that involve a rigidbody send their Enter/Exit messages,
        // and overlapping trigger pairs OnTriggerStay.
        public static void Simulate(float step)
        {
            var bodies = new List<Rigidbody>();
            foreach (GameObject g in GameObject.All.ToArray())
                if (!g._destroyed && g.activeInHierarchy) foreach (Component c in g._components.ToArray()) if (c is Rigidbody rb && !c._destroyed) bodies.Add(rb);
            foreach (Rigidbody rb in bodies) rb.Step(step);
            Contacts();
        }

        private static void Contacts()
        {
            var all = new List<Collider>(All(AllLayers, QueryTriggerInteraction.Collide));
            var now = new Dictionary<(int, int), (Collider a, Collider b, bool trigger)>();
            foreach (Collider a in all)
            {
                Rigidbody ra = a.attachedRigidbody;
                if (ra == null) continue;
                Bounds ba = a.bounds;
                foreach (Collider b in all)
                {
                    if (a == b) continue;
                    Rigidbody rb = b.attachedRigidbody;
                    var k = Key(a, b);
                    if (ra == rb || now.ContainsKey(k) || Ignored.Contains(k) || !ba.Intersects(b.bounds)) continue;
                    bool trig = a.isTrigger || b.isTrigger;
                    if (!trig && ra.isKinematic && (rb == null || rb.isKinematic)) continue;
                    now[k] = (a, b, trig);
                }
            }
            foreach (var p in now) if (!Touching.ContainsKey(p.Key)) Send(p.Value, "Enter");
            // Only trigger pairs get Stay messages, and OnCollisionStay is never sent, though
            // Unity sends it on each step while colliders keep touching.
            foreach (var p in now) if (p.Value.trigger) Send(p.Value, "Stay");
            foreach (var p in Touching) if (!now.ContainsKey(p.Key) && p.Value.a && p.Value.b) Send(p.Value, "Exit");
            Touching.Clear();
            foreach (var p in now) Touching[p.Key] = p.Value;
        }

        private static void Send((Collider a, Collider b, bool trigger) p, string phase)
        {
            if (p.trigger) { Message(p.a, "OnTrigger" + phase, p.b); Message(p.b, "OnTrigger" + phase, p.a); return; }
            Message(p.a, "OnCollision" + phase, MakeCollision(p.a, p.b));
            Message(p.b, "OnCollision" + phase, MakeCollision(p.b, p.a));
        }

        private static Collision MakeCollision(Collider self, Collider other)
        {
            Bounds a = self.bounds, b = other.bounds, o = default;
            o.SetMinMax(Vector3.Max(a.min, b.min), Vector3.Min(a.max, b.max));
            Vector3 n = Vector3.zero, d = a.center - b.center;
            int axis = 0;
            for (int i = 1; i < 3; i++) if (o.size[i] < o.size[axis]) axis = i;
            n[axis] = d[axis] >= 0 ? 1f : -1f;
            Rigidbody rs = self.attachedRigidbody, ro = other.attachedRigidbody;
            Vector3 rel = (ro != null ? ro.velocity : Vector3.zero) - (rs != null ? rs.velocity : Vector3.zero);
            float ms = rs != null && !rs.isKinematic ? rs.mass : 0f, mo = ro != null && !ro.isKinematic ? ro.mass : 0f;
            float m = ms > 0 && mo > 0 ? ms * mo / (ms + mo) : Mathf.Max(ms, mo);
            return new Collision
            {
                collider = other, relativeVelocity = rel, impulse = n * (Mathf.Max(0f, Vector3.Dot(rel, n)) * m),
                _contacts = new[] { new ContactPoint { point = o.center } },
            };
        }

        // The message goes to the collider's object and to its rigidbody's object, on every script that has the method.
        private static void Message(Collider c, string method, object arg)
        {
            var targets = new List<GameObject> { c.gameObject };
            Rigidbody rb = c.attachedRigidbody;
            if (rb != null && rb.gameObject != c.gameObject) targets.Add(rb.gameObject);
            foreach (GameObject g in targets)
                foreach (MonoBehaviour mb in g.GetComponents<MonoBehaviour>())
                {
                    if (!mb._awoken) continue;
                    MethodInfo m = null;
                    for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                        m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { arg.GetType() }, null)
                            ?? t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m == null) continue;
                    try { m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg }); }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        Debug.LogException(e.InnerException);
                        if (FrameLoop.ThrowScriptExceptions) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                }
        }
    }
}
