/*
 * Keeps the truck fixed to the ship's magnet and removes it if the ship leaves while it is
 * unattached. It also holds the state, helper types and model-space constants that the truck's
 * partial class shares. FollowMagnet blends the truck from a stored start pose toward a pose held
 * relative to the magnet point. When the game switches the magnet off, it either turns the magnet
 * back on through MagnetMustHold or detaches. CheckLeftBehind removes the truck on the frame the
 * round returns to ship phase. AddShellBox reorders model-axis box sizes before passing them on to
 * ShellBox.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Netcode;
using Newtonsoft.Json;
using Object = UnityEngine.Object;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        /// <summary>
        /// Each call moves the blend forward by one frame. The target pose is recomputed from
        /// magnetPoint on every call, so the truck follows the magnet as it moves rather than a
        /// fixed spot in the world.
        /// </summary>
        void FollowMagnet()
        {
            if (!MagnetAttached) return;
            var sor = StartOfRound.Instance;
            // With no round object or magnet point there is nothing to follow, so the truck
            // detaches instead of freezing at a stale pose.
            if (sor == null || sor.magnetPoint == null) { DetachFromMagnet(); return; }
            TrackRoundStart(sor);
            if (!sor.magnetOn)
            {
                // The ship's lever and orbit do cut the magnet mid-round: off from here is a game action, and it is kept on.
                if (MagnetMustHold(sor))
                {
                    MagnetOnQuiet();
                    // The flag limits the log to one line for each switch-off. It is cleared
                    // whenever the magnet is seen on, so a later switch-off logs again.
                    if (!_heldMagnetLogged)
                    {
                        _heldMagnetLogged = true;
                        Plugin.Log.LogInfo("Magnet switched off by the game (ship lever / orbit): kept on,"
                            + " the HMMWV stays on it.");
                    }
                }
                else { DetachFromMagnet(); return; }
            }
            else _heldMagnetLogged = false;
            // _magT counts seconds of frame time since the blend began, capped at 1, so the move
            // takes one second and SmoothStep eases both ends. Example: at _magT 0.25, s = 3·0.25²
            // − 2·0.25³ = 0.15625, so the truck has covered about 16% of the way.
            _magT = Mathf.Min(1f, _magT + Time.deltaTime);
            float s = Mathf.SmoothStep(0f, 1f, _magT);
            Vector3 endPos = sor.magnetPoint.TransformPoint(_magLocalPos);
            Quaternion endRot = sor.magnetPoint.rotation * _magLocalRot;
            Vector3 p = Vector3.Lerp(_magStartPos, endPos, s);
            Quaternion q = Quaternion.Slerp(_magStartRot, endRot, s);
            transform.SetPositionAndRotation(p, q);
            // The rigidbody gets the same pose as the transform, so the physics body and the
            // transform agree on where the truck is.
            _rb.position = p; _rb.rotation = q;
            // After the blend completes, the lerp already yields endPos. Storing the end pose as
            // the start keeps the start pose equal to where the truck now sits on the magnet.
            if (_magT >= 1f) { _magStartPos = endPos; _magStartRot = endRot; }
        }

        // The ship went back into orbit while the truck was not on the magnet: the truck stays on the moon.
        bool CheckLeftBehind()
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return false;
            bool inShip = sor.inShipPhase;
            // This fires only on the frame inShipPhase changes from false to true. Because
            // _wasInShipPhase starts true, a truck that already exists while the ship is in orbit
            // is not removed on its first check.
            if (inShip && !_wasInShipPhase && !MagnetAttached)
            {
                Plugin.Log.LogInfo("The ship left without the truck: it stays on the moon (removed).");
                // Current is cleared only when it refers to this truck, so a different current
                // truck is left alone.
                if (Current == this) Current = null;
                Destroy(gameObject);
                // Destroy takes effect at the end of the frame, so the returned true is how the
                // caller learns that this object is going away and should stop working with it.
                return true;
            }
            _wasInShipPhase = inShip;
            return false;
        }

        /// <summary>
        /// Per-player entries keyed by the player controller, so each player has at most one reach
        /// record (key, expiry time, hand) and one look vector.
        /// </summary>
        readonly Dictionary<PlayerControllerB, RemoteReach> _remoteReach = new Dictionary<PlayerControllerB, RemoteReach>();
        readonly Dictionary<PlayerControllerB, Vector2> _remoteLook = new Dictionary<PlayerControllerB, Vector2>();
        Vector2 _lastLookSent = new Vector2(999f, 999f);
        readonly List<(WheelCollider wc, Transform mesh)> _wheels = new List<(WheelCollider, Transform)>();
        readonly List<Collider> _colliders = new List<Collider>();

        Quaternion _gearStickRest = Quaternion.identity;
        Quaternion _steeringRest = Quaternion.identity;
        readonly Vector3[] _velHistory = new Vector3[6];
        bool _gearDirectionUp = true;
        float _lastShiftTime = -10f;
        float _gearAnim = 1f;

        internal bool UseLeftHand = true;
        internal Quaternion TwistL = Quaternion.identity, TwistR = Quaternion.identity;

        /// <summary>
        /// A fixed array of 24 colliders allocated once with the truck rather than on each query.
        /// </summary>
        readonly Collider[] _enemyHits = new Collider[24];
        readonly Dictionary<EnemyAI, float> _enemyBumpAt = new Dictionary<EnemyAI, float>();

        Quaternion _wiperLRest = Quaternion.identity, _wiperRRest = Quaternion.identity;
        float _wiperAngle = 90f;

        class Tracer { public LineRenderer L; public Vector3 From, To; public float T0, Len; public bool On; }
        readonly List<Tracer> _tracers = new List<Tracer>();

        class Casing { public Transform T; public Vector3 V, Spin; public float Die; public int Bounces; public bool On; }
        readonly List<Casing> _casings = new List<Casing>();
        readonly List<AudioClip> _casingClips = new List<AudioClip>();
        int _lastCasingClip = -1;
        float _burstStart = -1f, _nextCasingSound = -1f, _casingTailAt = -1f;

        /// <summary>
        /// Object here is UnityEngine.Object through the alias at the top of the file, so damage
        /// and flinch times can be keyed by any Unity object.
        /// </summary>
        readonly Dictionary<Object, float> _dmgAcc = new Dictionary<Object, float>();
        readonly Dictionary<Object, float> _flinchAt = new Dictionary<Object, float>();
        readonly Dictionary<ulong, float> _aggroAt = new Dictionary<ulong, float>();

        private Quaternion _hatchRest = Quaternion.identity;
        private float _handlePullT = -10f;

        /// <summary>
        /// Readable from other classes, but only this class can set it.
        /// </summary>
        internal Quaternion GunTwist { get; private set; } = Quaternion.identity;

        int _gunnerSeat = -1; int _lastSeatBeforeGunner = 2;

        float _knobAngle = -60f;
        readonly List<Material> _panelMats = new List<Material>();
        readonly List<Color> _panelBase = new List<Color>();
        /// <summary>
        /// Each entry pairs a renderer with two material arrays of its own.
        /// </summary>
        readonly List<(Renderer r, Material[] baseMats, Material[] litMats)> _panelRenderers = new List<(Renderer, Material[], Material[])>();
        float _panelLevel = -1f;
        readonly List<Renderer> _headLensR = new List<Renderer>(), _tailLensR = new List<Renderer>();
        readonly List<Light> _tailLights = new List<Light>();
        readonly List<GameObject> _cabinLights = new List<GameObject>();
        internal enum LightMode { Off, Service, Blackout }
        /// <summary>
        /// (LightMode)(-1) is none of Off, Service or Blackout, so the field starts unequal to
        /// every mode the lamps can be set to.
        /// </summary>
        LightMode _lampState = (LightMode)(-1);
        float _monBaseSize = -1f;
        Quaternion _netRot = Quaternion.identity;
        bool _wasOwner = true;
        internal bool MonitorPower { get; private set; } = true;
        /// <summary>
        /// These three arrays are parallel. The same index selects a lever's transform, its rest
        /// rotation and its animation value.
        /// </summary>
        readonly Transform[] _panelLever = new Transform[3];
        readonly Quaternion[] _panelLeverRest = new Quaternion[3];
        readonly float[] _panelLeverAnim = new float[3];
        readonly List<MeshRenderer> _enemyMarks = new List<MeshRenderer>();

        class Door
        {
            public string Name; public Transform T; public bool Left; public bool Open; public float Angle;
            public Vector3 BoxCenter, BoxSize;
            public AudioSource Audio;
            public Collider Col;
        }

        class Seat
        {
            public string Name; public int Door; public bool IsDriver, Standing;
            public Vector3 Eye, Exit;
            public Vector3 BoxCenter, BoxSize;
            public PlayerControllerB Occupant;
            public bool HasRoot; public Vector3 RootLocal;
        }

        /// <summary>
        /// Until holds a time value, and Left selects the hand.
        /// </summary>
        class RemoteReach { public string Key; public float Until; public bool Left; }

        class CargoItem
        {
            public GrabbableObject Item;
            public Vector3 LocalPos;
            public Quaternion LocalRot;
            public float Since;
            public List<Collider> Cols;
        }

        /// <summary>
        /// Orders raycast hits nearest first. Example: hits at distances 5, 1 and 3 sort to 1, 3,
        /// 5.
        /// </summary>
        sealed class HitDistance : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }

        internal enum EngineSwitch { Stop, Run, Start }
        enum Gear { Park, Drive, Reverse }

        /// <summary>
        /// TargetKind.None has value 0, so a default Target has Kind None, Index 0, and a null Tip
        /// and Icon.
        /// </summary>
        internal struct Target
        {
            public TargetKind Kind;
            public int Index;
            public string Tip;
            public Sprite Icon;
        }

        internal enum TargetKind
        {
            None, Door, Seat, ExitDoor, GearStick, Ignition, Lights, Horn, ParkBrake, Transfer, Wipers,
            Radio, Hatch, StandUp, SitDown, Trunk, Cargo, Tailgate, Monitor, Panel, RadioNext
        }

        readonly List<Door> _doors = new List<Door>();
        readonly List<Seat> _seats = new List<Seat>();
        int _localSeat = -1;
        float _holdTime = 0.7f;
        float _standEyeHeight = 2.2f;

        private readonly HashSet<string> _params = new HashSet<string>();
        readonly Dictionary<PlayerControllerB, List<Collider>> _bodyIgnored = new Dictionary<PlayerControllerB, List<Collider>>();
        readonly Dictionary<PlayerControllerB, List<Collider>> _walkIgnored = new Dictionary<PlayerControllerB, List<Collider>>();
        readonly List<Collider> _ignoredPlayerColliders = new List<Collider>();
        Bounds _lidBounds = new Bounds(Vector3.zero, Vector3.one * 0.5f);
        Bounds _tailBounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);
        Quaternion _trunkRest = Quaternion.identity, _tailRest = Quaternion.identity;
        readonly List<CargoItem> _cargo = new List<CargoItem>();
        readonly Collider[] _adoptHits = new Collider[64];
        readonly List<Collider> _walkColliders = new List<Collider>();
        readonly List<Vector3> _brokenTrees = new List<Vector3>();
        Quaternion _magLocalRot = Quaternion.identity;
        bool _autoOffEaten = true;
        float _roundStartAt = -100f;
        bool _wasInShipPhase = true;
        /// <summary>
        /// Being static, this map is shared by every truck instance.
        /// </summary>
        static readonly Dictionary<string, string> ThirdPersonNames = new Dictionary<string, string>();

        static readonly Vector3 SteeringAxis = new Vector3(0f, -0.335f, 0.942f);
        static readonly Vector3 WindshieldAxis = new Vector3(0f, 0f, 1f);
        /// <summary>
        /// AccessTools.Field looks up non-public game fields by name once, when the class is
        /// initialized. Later reflection reads and writes use these stored handles.
        /// </summary>
        static readonly FieldInfo FStealth = AccessTools.Field(typeof(ForestGiantAI), "playerStealthMeters");
        static readonly Vector3 MuzzleLocal = new Vector3(0.0272f, 0.3207f, 1.109f);
        static readonly Vector3 EjectLocal = new Vector3(0.09f, 0.27f, -0.12f);
        static readonly Vector3 GunTrunnion = new Vector3(0f, 0.263f, -0.006f);
        /// <summary>
        /// Normalized to unit length. The raw vector's length is about 1.00058, so its components
        /// barely change.
        /// </summary>
        static readonly Vector3 GunBore = new Vector3(0.022f, 0.026f, 1f).normalized;
        static readonly FieldInfo FCameraUp = AccessTools.Field(typeof(PlayerControllerB), "cameraUp");
        /// <summary>
        /// Static, so every truck shares these 64-entry hit buffers. Shots use a separate buffer
        /// from general rays.
        /// </summary>
        static readonly RaycastHit[] RayBuf = new RaycastHit[64];
        static readonly RaycastHit[] ShotBuf = new RaycastHit[64];
        static readonly HitDistance ByDistance = new HitDistance();
        static readonly Vector3 PanelAxis = new Vector3(0f, -0.227f, 0.974f);
        static readonly Vector3[] HeadLens = { new Vector3(-0.833f, 2.016f, 0.84f), new Vector3(0.833f, 2.016f, 0.84f) };
        static readonly Vector3[] TailLens = { new Vector3(-0.727f, -2.055f, 0.79f), new Vector3(0.727f, -2.055f, 0.79f) };
        static readonly Vector3 MonitorCenter = new Vector3(-0.65f, -0.1f, 1.33f);
        static readonly Vector3 MonitorSize = new Vector3(0.28f, 0.1f, 0.27f);
        static readonly Vector3 ScreenCenter = new Vector3(-0.65f, -0.0985f, 1.348f);
        static readonly FieldInfo FRadarTargets = AccessTools.Field(typeof(ManualCameraRenderer), "radarTargets");
        static readonly FieldInfo FNearPlane = AccessTools.Field(typeof(ManualCameraRenderer), "cameraNearPlane");
        static readonly FieldInfo FFarPlane = AccessTools.Field(typeof(ManualCameraRenderer), "cameraFarPlane");
        static readonly float[] TopSwX = { -0.753f, -0.73f, -0.704f, -0.661f, -0.62f, -0.593f, -0.57f, -0.545f };
        static readonly float[] BotSwX = { -0.722f, -0.644f, -0.566f };
        static readonly FieldInfo FJumping = AccessTools.Field(typeof(PlayerControllerB), "isJumping");
        static readonly FieldInfo FFallJump = AccessTools.Field(typeof(PlayerControllerB), "isFallingFromJump");
        static readonly FieldInfo FFallNoJump = AccessTools.Field(typeof(PlayerControllerB), "isFallingNoJump");
        static readonly FieldInfo FJumpCo = AccessTools.Field(typeof(PlayerControllerB), "jumpCoroutine");
        static readonly string[] StandingOff = { "Jumping", "FallNoJump", "crouching", "Walking", "Sprinting", "Sideways", "hinderedMovement" };
        static readonly Vector3 CargoCenter = new Vector3(0f, -1.72f, 0.85f);
        static readonly Vector3 CargoSize = new Vector3(1.9f, 1.05f, 0.9f);
        static readonly Vector3 TrunkHandleCenter = new Vector3(0f, -2.1f, 1.1f);
        static readonly Vector3 TrunkHandleSize = new Vector3(1.9f, 0.3f, 0.26f);
        static readonly Vector3 TailgateCenter = new Vector3(0f, -2.07f, 0.79f);
        static readonly Vector3 TailgateSize = new Vector3(1.2f, 0.22f, 0.38f);

        // Shell box from model coordinates: size given as x, y, z of the model, scaled to the truck.
        void AddShellBox(float cx, float cy, float cz, float sx, float sy, float sz, bool walkOnly = false)
        {
            // The size's second and third components are swapped before it is scaled. Example: sx,
            // sy, sz of 1, 2, 3 become (1, 3, 2) times S. The rotation is always identity.
            ShellBox(transform, _walkRoot, L(cx, cy, cz), new Vector3(sx, sz, sy) * S, Quaternion.identity, walkOnly);
        }
    }
}
