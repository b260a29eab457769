/*
 * Copies the game vehicle's handling, rigidbody, wheel, seat, key, door and sound data into one
 * CruiserTuning. Get finds a VehicleController, copies its public fields, reads private ones
 * through Harmony's Traverse, then runs ReadDoorAudio and ReadSeatGeometry, each in its own try so
 * one failing leaves the rest in place. The field initializers are the fallback values whenever
 * the controller can't be found or reading throws first. The result is cached statically, but the
 * cache is only final once FromGame is set, so a fallback result is rebuilt on the next Get call.
 * Rel and RelRot express positions and rotations in the driver seat node's local frame.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // Steals the Cruiser's own handling numbers so the truck drives and weighs exactly like one.
    // The tuning lives on the prefab's VehicleController and its Rigidbody; it is read once and cached.
    internal class CruiserTuning
    {
        /// <summary>
        /// Set by Get once a controller is found and its handling, rigidbody and wheel values are
        /// copied; Get's cache check depends on it, and it stays true even if a later step throws.
        /// </summary>
        public bool FromGame;

        /// <summary>
        /// Each initial value is kept unless Get overwrites it with the controller's value.
        /// </summary>
        public float EngineTorque = 1000f;
        public float CarAcceleration = 350f;
        public float IdleSpeed = 30f;
        public float SteeringWheelTurnSpeed = 2f;
        public float Stability = 0.3f;
        public float StabilizerSpeed = 2f;
        public float TurboBoostForce = 10000f;
        public float TurboBoostUpwardForce = 6000f;
        public float JumpForce = 4000f;

        /// <summary>
        /// Replaced only when a Rigidbody is found, either the controller's mainRigidbody or one on
        /// the same GameObject.
        /// </summary>
        public float Mass = 2500f;
        public float Drag = 0.05f;
        public float AngularDrag = 0.5f;
        public Vector3 CenterOfMass = new Vector3(0f, 0.6f, 0f);
        /// <summary>
        /// Front comes from the front-left wheel and Rear from the back-left wheel; the right-hand
        /// wheels are not read.
        /// </summary>
        public WheelSetup Front = WheelSetup.Default(), Rear = WheelSetup.Default();

        // Live references on the Cruiser.
        public VehicleController Vc;
        /// <summary>
        /// StartKey and RemoveKey are the first InteractTrigger under each ignition trigger object,
        /// inactive children included, or null if there is none.
        /// </summary>
        public InteractTrigger DriverSeat, PassengerSeat, StartKey, RemoveKey, DriverDoorTrigger;
        public AnimatedObjectTrigger DriverDoor;
        // The car's own interaction tips and door sounds (read once, cached).
        public string[] CarTooltips;
        /// <summary>
        /// -1 selects every layer; Get swaps a read mask of 0 for -1.
        /// </summary>
        public int ExitCarLayerMask = -1;
        /// <summary>
        /// Replaced only by a read chance above zero.
        /// </summary>
        public float StartChance = 20f;
        public float HitMultiplier = 1000f;
        /// <summary>
        /// Stays -1 when the Cruiser has no VehicleCollisionTrigger.
        /// </summary>
        public int RamTriggerLayer = -1;
        public AudioClip DoorOpenClip, DoorCloseClip;
        // Cabin piece offsets relative to the driver's seat node, read off the Cruiser by ReadSeatGeometry.
        public bool HasSeatGeometry;
        /// <summary>
        /// All offsets are in the seat node's local frame (see Rel), so they can be re-applied from
        /// any seat node.
        /// </summary>
        public Vector3 WheelFromNode, KeyFromNode, KeyTurnedFromNode, GearFromNode, PassengerFromNode;
        /// <summary>
        /// The largest scaled extent of the widest mesh under the steering wheel; 0.4 stays when no
        /// mesh is found.
        /// </summary>
        public float WheelDiameter = 0.4f;
        public Quaternion GearRotFromNode = Quaternion.identity;
        public Quaternion KeyRotFromNode = Quaternion.identity, KeyTurnedRotFromNode = Quaternion.identity;
        /// <summary>
        /// These point at objects on the Cruiser itself; nothing is copied here.
        /// </summary>
        public GameObject GearStickPrefab;
        public GameObject KeyPrefab;
        public Vector3 KeyHandPositionOffset, KeyHandRotationOffset;

        internal struct WheelSetup
        {
            /// <summary>
            /// Per-wheel physics values, copied one-to-one from a WheelCollider.
            /// </summary>
            public float Mass, SuspensionDistance, ForceAppPointDistance, DampingRate;
            public JointSpring Spring;

            // Fallback when the Cruiser prefab can't be read.
            public static WheelSetup Default()
            {
                return new WheelSetup
                {
                    Mass = 30f,
                    SuspensionDistance = 0.3f,
                    ForceAppPointDistance = 0.1f,
                    DampingRate = 0.25f,
                    Spring = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f },
                };
            }

            /// <summary>
            /// Callers check w for null before calling.
            /// </summary>
            public static WheelSetup From(WheelCollider w)
            {
                return new WheelSetup
                {
                    Mass = w.mass,
                    SuspensionDistance = w.suspensionDistance,
                    ForceAppPointDistance = w.forceAppPointDistance,
                    DampingRate = w.wheelDampingRate,
                    Spring = w.suspensionSpring,
                };
            }
        }

        // Forward friction; the front wheels are stiffer than the rear.
        internal static WheelFrictionCurve Forward(bool front)
        {
            // Both slip points give grip 1, so the curve is flat and stiffness alone sets the
            // grip: front wheels get 2x, rear 0.75x.
            return new WheelFrictionCurve
            {
                extremumSlip = 0.2f,
                extremumValue = 1f,
                asymptoteSlip = 0.8f,
                asymptoteValue = 1f,
                stiffness = front ? 2f : 0.75f,
            };
        }

        /// <summary>
        /// One curve for all four wheels: full grip is reached at slip 0.7 and held to 0.8, scaled
        /// by stiffness 2.
        /// </summary>
        internal static WheelFrictionCurve Sideways()
        {
            return new WheelFrictionCurve
            {
                extremumSlip = 0.7f,
                extremumValue = 1f,
                asymptoteSlip = 0.8f,
                asymptoteValue = 1f,
                stiffness = 2f,
            };
        }

        // Tuning read from the game, kept once found.
        private static CruiserTuning _cached;

        // Rotation 'world' expressed relative to the node.
        private static Quaternion RelRot(Transform node, Quaternion world)
        {
            // Removing the node's rotation leaves the relative one; a node and a world rotation
            // both yawed 90 degrees give identity.
            return Quaternion.Inverse(node.rotation) * world;
        }

        // Finds the door's open and close sounds on the Cruiser, falling back to the hood sounds.
        private void ReadDoorAudio(VehicleController vc)
        {
            // Each candidate pairs a clip with a lowercase context string that Pick searches for
            // keywords.
            List<(AudioClip, string)> doorClips = new List<(AudioClip, string)>();
            // Only logged; nothing is chosen from it.
            List<string> seen = new List<string>();
            // Every clip the cruiser's behaviours reference is logged; those tied to a door are candidates.
            const System.Reflection.BindingFlags bf = System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            foreach (MonoBehaviour mb in vc.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                string owner = mb.transform.name.ToLowerInvariant();
                // Builds the path below the vehicle root, which itself is left out: a behaviour on
                // C under B under the root gives "b/c".
                for (Transform p = mb.transform.parent; p != null && p != vc.transform; p = p.parent)
                    owner = p.name.ToLowerInvariant() + "/" + owner;
                foreach (System.Reflection.FieldInfo fi in mb.GetType().GetFields(bf))
                {
                    List<AudioClip> found = new List<AudioClip>();
                    // Null values are allowed here and skipped below.
                    if (fi.FieldType == typeof(AudioClip)) found.Add(fi.GetValue(mb) as AudioClip);
                    else if (fi.FieldType == typeof(AudioClip[])) { var a = fi.GetValue(mb) as AudioClip[]; if (a != null) found.AddRange(a); }
                    foreach (AudioClip c in found)
                    {
                        if (c == null) continue;
                        string ctx = owner + ":" + mb.GetType().Name + "." + fi.Name;
                        seen.Add(ctx + "=" + c.name);
                        string field = fi.Name.ToLowerInvariant(), cn = c.name.ToLowerInvariant();
                        // A clip is a candidate if "door" appears in its owner path, field name or
                        // clip name; candidate order follows component and field order.
                        if (owner.Contains("door") || field.Contains("door") || cn.Contains("door"))
                            doorClips.Add((c, (ctx + "|" + cn).ToLowerInvariant()));
                    }
                }
            }
            // Animation-event audio on door animators too.
            foreach (Animator an in vc.GetComponentsInChildren<Animator>(true))
            {
                if (an.runtimeAnimatorController == null) continue;
                // Only animators on door-named transforms are searched, and only events whose
                // object parameter is an AudioClip count.
                if (!an.transform.name.ToLowerInvariant().Contains("door")) continue;
                foreach (AnimationClip ac in an.runtimeAnimatorController.animationClips)
                    foreach (AnimationEvent ev in ac.events)
                    {
                        AudioClip c = ev.objectReferenceParameter as AudioClip;
                        if (c != null) doorClips.Add((c, "anim:" + ac.name.ToLowerInvariant() + "|" + c.name.ToLowerInvariant()));
                    }
            }
            // Door-named AudioSources add their assigned clip as a further candidate.
            foreach (AudioSource aus in vc.GetComponentsInChildren<AudioSource>(true))
                if (aus.clip != null && aus.transform.name.ToLowerInvariant().Contains("door"))
                    doorClips.Add((aus.clip, "src:" + aus.transform.name.ToLowerInvariant() + "|" + aus.clip.name.ToLowerInvariant()));

            Plugin.Log.LogInfo("Cruiser audio clips: " + string.Join(" ; ", seen));
            Plugin.Log.LogInfo("Cruiser door clips: " + string.Join(" ; ", doorClips.ConvertAll(d => d.Item2 ?? "")));

            // Pick tries the keys in order, so every candidate is checked for "open" before any is
            // checked for "true".
            DoorOpenClip = Pick(new string[] { "open", "true" }, doorClips);
            DoorCloseClip = Pick(new string[] { "close", "shut", "slam", "false" }, doorClips);
            // With no keyword match, the first candidate opens and the second closes; a single
            // candidate leaves the close sound to the hood fallback.
            if (DoorOpenClip == null && doorClips.Count > 0) DoorOpenClip = doorClips[0].Item1;
            if (DoorCloseClip == null && doorClips.Count > 1) DoorCloseClip = doorClips[1].Item1;

            var t = Traverse.Create(vc);
            // The hood sounds are the last fallback; if they are unreadable too, the clip stays
            // null and is logged as "none".
            if (DoorOpenClip == null) DoorOpenClip = t.Field("carHoodOpenSFX").GetValue<AudioClip>();
            if (DoorCloseClip == null) DoorCloseClip = t.Field("carHoodCloseSFX").GetValue<AudioClip>();
            Plugin.Log.LogInfo("Door sounds: open=" + (DoorOpenClip ? DoorOpenClip.name : "none") +
                " close=" + (DoorCloseClip ? DoorCloseClip.name : "none"));
        }

        /// <summary>
        /// Returns the first clip in list order whose context holds the earliest matching key, or
        /// null when no key matches.
        /// </summary>
        private static AudioClip Pick(string[] keys, List<(AudioClip, string)> doorClips)
        {
            foreach (string k in keys)
                foreach (var (c, lower) in doorClips)
                    if (lower.Contains(k)) return c;
            return null;
        }

        private static Vector3 Rel(Transform node, Vector3 world)
        {
            // Translation then inverse rotation, ignoring scale: a node at (1,0,0) with no
            // rotation maps world (1.5,1,0) to (0.5,1,0).
            return Quaternion.Inverse(node.rotation) * (world - node.position);
        }

        // Measures where the wheel, key, gear stick and passenger seat sit relative to the driver's seat node.
        private void ReadSeatGeometry(VehicleController vc)
        {
            // Without a seat node or steering wheel animator nothing is measured and
            // HasSeatGeometry stays false.
            Transform seat = vc.driverSeatTrigger != null ? vc.driverSeatTrigger.playerPositionNode : null;
            if (seat == null || vc.steeringWheelAnimator == null) return;
            // The widest mesh under the steering wheel gives its centre and diameter.
            MeshFilter wheelMesh = null;
            float best = 0f;
            foreach (MeshFilter f in vc.steeringWheelAnimator.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds b = f.sharedMesh.bounds;
                Vector3 s = f.transform.lossyScale;
                // The largest bounds axis times the absolute scale on that axis: bounds
                // (0.2,0.2,0.05) at scale 2 give 0.4.
                float d = Mathf.Max(b.size.x * Mathf.Abs(s.x), b.size.y * Mathf.Abs(s.y), b.size.z * Mathf.Abs(s.z));
                if (d > best) { best = d; wheelMesh = f; }
            }
            // The widest mesh's bounds centre is moved to world space; with no mesh the animator's
            // own position stands in.
            Vector3 wheelWorld = wheelMesh != null ? wheelMesh.transform.TransformPoint(wheelMesh.sharedMesh.bounds.center)
                                                   : vc.steeringWheelAnimator.transform.position;
            if (wheelMesh != null) WheelDiameter = best;
            WheelFromNode = Rel(seat, wheelWorld);

            var t = Traverse.Create(vc);
            Transform keyNotTurned = t.Field("ignitionNotTurnedPosition").GetValue<Transform>();
            Transform keyTurned = t.Field("ignitionTurnedPosition").GetValue<Transform>();
            // An unreadable ignition node falls back to an offset from the wheel.
            KeyFromNode = keyNotTurned != null ? Rel(seat, keyNotTurned.position) : WheelFromNode + new Vector3(0.3f, -0.15f, 0f);
            // A missing turned node reuses the not-turned position, so the key doesn't move when
            // turned.
            KeyTurnedFromNode = keyTurned != null ? Rel(seat, keyTurned.position) : KeyFromNode;
            // KeyRotFromNode stays identity when the not-turned node is unreadable, and the turned
            // rotation then copies it.
            if (keyNotTurned != null) KeyRotFromNode = RelRot(seat, keyNotTurned.rotation);
            KeyTurnedRotFromNode = keyTurned != null ? RelRot(seat, keyTurned.rotation) : KeyRotFromNode;

            // Without a gear stick animator the gear is placed at a fixed offset from the wheel
            // and GearStickPrefab stays null.
            GearFromNode = vc.gearStickAnimator != null ? Rel(seat, vc.gearStickAnimator.transform.position)
                : WheelFromNode + new Vector3(0.45f, -0.3f, -0.1f);
            if (vc.gearStickAnimator != null)
            {
                GearRotFromNode = RelRot(seat, vc.gearStickAnimator.transform.rotation);
                GearStickPrefab = vc.gearStickAnimator.gameObject;
            }
            MeshRenderer keyObject = t.Field("keyObject").GetValue<MeshRenderer>();
            if (keyObject != null) KeyPrefab = keyObject.gameObject;
            KeyHandPositionOffset = t.Field("positionOffset").GetValue<Vector3>();
            KeyHandRotationOffset = t.Field("rotationOffset").GetValue<Vector3>();
            Transform passSeat = vc.passengerSeatTrigger != null ? vc.passengerSeatTrigger.playerPositionNode : null;
            // Without a passenger seat node the passenger sits 0.9 along the seat's local x axis.
            PassengerFromNode = passSeat != null ? Rel(seat, passSeat.position) : new Vector3(0.9f, 0f, 0f);
            // Set even when some offsets came from fallbacks.
            HasSeatGeometry = true;
            Plugin.Log.LogInfo($"Cruiser driver geometry (from seat node): wheel={WheelFromNode} d={WheelDiameter:0.000} " +
                $"key={KeyFromNode} keyTurned={KeyTurnedFromNode} gear={GearFromNode} passenger={PassengerFromNode}");
        }

        internal static CruiserTuning Get()
        {
            // Formats a seat or key trigger's settings for the log only.
            string Desc(InteractTrigger it)
            {
                return it == null ? "null" : $"'{it.hoverTip}' anim='{it.animationString}' stop={it.stopAnimationManually}/'{it.stopAnimationString}' clamp={it.clampLooking}({it.minVerticalClamp},{it.maxVerticalClamp},{it.horizontalClamp}) veh={it.setVehicleAnimation} hide={it.hidePlayerItem} hold={it.holdInteraction}/{it.timeToHold}";
            }
            // A cached result without FromGame is not returned, so every call retries until a
            // controller is found.
            if (_cached != null && _cached.FromGame) return _cached;
            var t = new CruiserTuning();
            try
            {
                // The terminal's buyable vehicles give the prefab; the first entry carrying a
                // VehicleController wins.
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                VehicleController prefab = null;
                if (terminal != null && terminal.buyableVehicles != null)
                    foreach (BuyableVehicle b in terminal.buyableVehicles)
                    {
                        if (b == null || b.vehiclePrefab == null) continue;
                        VehicleController vc = b.vehiclePrefab.GetComponent<VehicleController>();
                        if (vc != null) { prefab = vc; break; }
                    }
                // Falls back to any active VehicleController in the scene, which is a spawned
                // vehicle rather than the prefab.
                if (prefab == null) prefab = UnityEngine.Object.FindObjectOfType<VehicleController>();
                if (prefab != null)
                {
                    t.EngineTorque = prefab.EngineTorque;
                    t.CarAcceleration = prefab.carAcceleration;
                    t.IdleSpeed = prefab.idleSpeed;
                    t.SteeringWheelTurnSpeed = prefab.steeringWheelTurnSpeed;
                    t.Stability = prefab.stability;
                    // The stabilizer speed is the controller's field named speed.
                    t.StabilizerSpeed = prefab.speed;
                    t.TurboBoostForce = prefab.turboBoostForce;
                    t.TurboBoostUpwardForce = prefab.turboBoostUpwardForce;
                    t.JumpForce = prefab.jumpForce;

                    Rigidbody rb = prefab.mainRigidbody != null ? prefab.mainRigidbody : prefab.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        t.Mass = rb.mass;
                        t.Drag = rb.drag;
                        t.AngularDrag = rb.angularDrag;
                        t.CenterOfMass = rb.centerOfMass;
                    }

                    if (prefab.FrontLeftWheel != null) t.Front = WheelSetup.From(prefab.FrontLeftWheel);
                    if (prefab.BackLeftWheel != null) t.Rear = WheelSetup.From(prefab.BackLeftWheel);

                    // Set before the private fields are read, so the cache is final even if those
                    // reads throw.
                    t.FromGame = true;
                    t.Vc = prefab;
                    t.DriverSeat = prefab.driverSeatTrigger;
                    t.PassengerSeat = prefab.passengerSeatTrigger;
                    t.StartKey = prefab.startKeyIgnitionTrigger != null ? prefab.startKeyIgnitionTrigger.GetComponentInChildren<InteractTrigger>(true) : null;
                    t.RemoveKey = prefab.removeKeyIgnitionTrigger != null ? prefab.removeKeyIgnitionTrigger.GetComponentInChildren<InteractTrigger>(true) : null;
                    t.DriverDoorTrigger = prefab.driverSideDoorTrigger;
                    t.DriverDoor = prefab.driverSideDoor;
                    // Private fields read by reflection: the interaction tips, the exit surface mask and
                    // the ignition chance. An unreadable chance keeps the default 20.
                    Traverse tr = Traverse.Create(prefab);
                    t.CarTooltips = tr.Field("carTooltips").GetValue<string[]>();
                    t.ExitCarLayerMask = tr.Field("exitCarLayerMask").GetValue<int>();
                    if (t.ExitCarLayerMask == 0) t.ExitCarLayerMask = -1; // -1 is every layer
                    float startChance = tr.Field("chanceToStartIgnition").GetValue<float>();
                    if (startChance > 0f) t.StartChance = startChance;
                    t.HitMultiplier = prefab.carReactToPlayerHitMultiplier;
                    // Separate tries keep a failure in one reader from skipping the other and the
                    // log lines below.
                    try { t.ReadDoorAudio(prefab); } catch (System.Exception e) { Plugin.Log.LogWarning("Could not read door sounds: " + e.Message); }
                    try { t.ReadSeatGeometry(prefab); } catch (System.Exception e) { Plugin.Log.LogWarning("Could not read cruiser seat geometry: " + e.Message); }
                    VehicleCollisionTrigger ram = prefab.GetComponentInChildren<VehicleCollisionTrigger>(true);
                    // The ram trigger's layer is copied; its object is not kept.
                    if (ram != null) t.RamTriggerLayer = ram.gameObject.layer;
                    // Logged once; later calls return the cached tuning.
                    Plugin.Log.LogInfo("Cruiser seat driver: " + Desc(t.DriverSeat));
                    Plugin.Log.LogInfo("Cruiser seat passenger: " + Desc(t.PassengerSeat));
                    Plugin.Log.LogInfo("Cruiser key start: " + Desc(t.StartKey) + " | remove: " + Desc(t.RemoveKey) + " | door: " + Desc(t.DriverDoorTrigger));
                    Plugin.Log.LogInfo($"Cruiser tooltips: {(t.CarTooltips == null ? "null" : string.Join(" / ", t.CarTooltips))} startChance={t.StartChance} hitMult={t.HitMultiplier} ramLayer={t.RamTriggerLayer} exitMask={t.ExitCarLayerMask}");
                    Plugin.Log.LogInfo($"Cruiser tuning: torque={t.EngineTorque} accel={t.CarAcceleration} idle={t.IdleSpeed} steerSpeed={t.SteeringWheelTurnSpeed} " +
                                     $"stability={t.Stability}/{t.StabilizerSpeed} turbo={t.TurboBoostForce}/{t.TurboBoostUpwardForce} jump={t.JumpForce} " +
                                     $"mass={t.Mass} drag={t.Drag}/{t.AngularDrag} com={t.CenterOfMass} " +
                                     $"frontSpring={t.Front.Spring.spring}/{t.Front.Spring.damper}/{t.Front.Spring.targetPosition} susp={t.Front.SuspensionDistance} " +
                                     $"rearSpring={t.Rear.Spring.spring}/{t.Rear.Spring.damper} wheelMass={t.Front.Mass}");
                }
                else Plugin.Log.LogWarning("Cruiser prefab not found; using fallback handling values.");
            }
            catch (System.Exception e)
            {
                // Values assigned before the exception stay in t, and t is still cached below.
                Plugin.Log.LogWarning("Could not read cruiser tuning: " + e.Message);
            }
            // Cached even when built from fallbacks; with FromGame false the next call rebuilds
            // it.
            _cached = t;
            return t;
        }
    }
}
