/*
 * Builds and partly runs a drivable truck at runtime. Create makes a GameObject and calls Build.
 * Build sets up a Rigidbody from the cruiser tuning, spawns named model parts or two placeholder
 * cubes, then calls the hull, nav obstacle, wheel, seat, audio and feature steps and attaches a
 * ram trigger. Every model-space offset goes through L, which swaps the model's up and forward
 * axes and multiplies by the scale S. The same partial class also sends and stores seat look
 * angles and hand reaches, poses the arms of remote occupants each call, and teleports the truck
 * in ResetTo.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        /// <summary>
        /// Scale factor, clamped to 0.5–3 in Build. Every L() offset, collider size and wheel
        /// radius is multiplied by it.
        /// </summary>
        float S;
        float _torqueScale;
        CruiserTuning _tune;
        Rigidbody _rb;
        Transform _modelRoot;
        WheelCollider _fl, _fr, _rl, _rr;

        /// <summary>
        /// The wheel collider radius is WheelRadius × S, and the placeholder tire's 0.816 diameter
        /// equals 2 × 0.408. Wheels sit at x = ±0.822 model units.
        /// </summary>
        const float WheelRadius = 0.408f, WheelHalfTrack = 0.822f;
        /// <summary>
        /// Model-forward positions of the axles, giving a wheelbase of 1.609 + 1.422 = 3.031 model
        /// units before scaling.
        /// </summary>
        const float FrontAxle = 1.609f, RearAxle = -1.422f;
        /// <summary>
        /// Model-up height of every wheel collider's mount point.
        /// </summary>
        const float WheelMount = 0.58f;
        const float CruiserBrake = 2000f;
        const float CruiserMinDrive = 325f, CruiserMaxDrive = 1000f;
        const float CruiserSteerPerInput = 15f;

        Gear _gear = Gear.Park;
        float _steeringInput, _driveTorque;
        Transform _turretGun, _gearStick, _ignition, _steeringWheel, _gearHousing;
        GameObject _cruiserGear;
        Animator _cruiserGearAnim;
        Vector3 _driverRootLocal;
        float _nextHopTime, _hopLiftUntil;
        int _velIndex;
        float _throttle;
        TruckRamTrigger _ram;
        bool _parkedHold;
        float _steerAnim;
        internal static TruckController LocalDriven, LocalHands;
        float _nextLookSend = 0f;
        int _rightHandTask = 0;
        string _hoverKey;
        float _hoverStart;
        float _gripL, _gripR;

        internal Vector3 RotL, RotR;
        internal bool NoHandSmoothing;
        float _rimL, _rimR;
        AudioSource[] _allAudio;
        float _audioScanAt;
        bool _insideMuted;
        float _nextEnemyScan;
        bool _dropping;
        float _dropUntil;
        ItemDropship _carrier;
        /// <summary>
        /// Harmony field references that read and write the private ItemDropship fields by name.
        /// They are built once per type because they are static readonly.
        /// </summary>
        static readonly AccessTools.FieldRef<ItemDropship, bool> _untethered = AccessTools.FieldRefAccess<ItemDropship, bool>("untethered");
        static readonly AccessTools.FieldRef<ItemDropship, bool> _delivering = AccessTools.FieldRefAccess<ItemDropship, bool>("deliveringPassengers");

        // Dash extras
        Transform _speedNeedle;
        float _needleMph;
        Transform _transferGrip, _transferLever, _wiperL, _wiperR, _wiperKnob, _parkBrake;
        Vector3 _parkBrakeRest;
        float _wiperPhase;
        float _transferAnim, _parkAnim;
        AudioSource _hornAudio, _radioAudio;
        bool _hornHeld, _hornFromNet;
        Light[] _headLights;
        float[] _headIntensity, _headRange;

        // Right-arm control reach
        Transform _rightHandTarget;
        float _rightHandUntil, _rightHandStart;
        string _rightHandKey;
        float _nextGiantLook;

        bool _tipShown;
        bool _setControlTips;
        bool _eHeld;
        bool _chainStore;
        static InputAction _interactAct;
        TargetKind _holdKind;
        int _holdIndex;
        bool _holding, _fillShown;
        float _holdStart;
        const float StoreHoldTime = 0.7f;
        float _enterTime;
        Animator _paramsFor;

        const float FireRate = 8f;
        /// <summary>
        /// 60 shots add 1.0 of heat. At CoolPerSecond, shedding 1.0 of heat takes 5 seconds.
        /// </summary>
        const float HeatPerShot = 1f / 60f;
        const float CoolPerSecond = 0.2f;
        const float OverheatCoolPerSecond = 1f / 3f;           // full recovery from overheat takes 3 seconds
        float _nextShot, _recoil;
        int _shotCount;

        bool _gunAudioReady;
        AudioClip _loopClip, _shotClip, _tailClip;
        AudioClip _overheatClip;
        AudioSource _gunLoop, _gunOneShot;

        Material _tracerMat;
        const float TracerSpeed = 260f, TracerLength = 7f;

        static GlbModel.Part _casingPart;
        static bool _casingTried;
        const float CasingScale = 1.9f;
        bool _casingClipTried;
        AudioSource _casingAudio;

        float _nextGunSend;
        bool _lastSentFiring;
        bool _netFiring;
        float _netNextShot;
        int _netShots;
        float _hitMarkUntil, _killMarkUntil;
        static GUIStyle _heatStyle;

        float _gunEyeLift = 0f;

        Transform _armsRoot;
        Vector3 _armsRest;
        bool _armsDropped;
        Transform _hatch, _hatchHandle;
        Vector3 _handleRest;
        Collider _hatchCover, _hatchCoverWalk;
        float _hatchAnim;
        AudioSource _hatchAudio;
        static AudioClip _hatchOpenClip, _hatchCloseClip;
        static bool _hatchClipTried;

        float _gunYaw = 0f, _gunPitch = 0f, _gunLook = 0f;
        bool _gunFiring;
        const float FiringTraverseFactor = 0.35f;
        const float GunLookSpeed = 10f;

        Transform _turretMount;
        Vector3 _gunRestPos, _mountRestPos;
        Quaternion _gunRestRot, _mountRestRot;
        bool _gunRestSet;
        float _gunAimYaw = 0f;
        float _lastCrashSound;
        float _nextHurt;

        bool _exiting;

        const float GlowPlugTime = 2.5f;
        float _glowUntil;
        Coroutine _crankCo;
        AudioSource _engineAudio, _oneShotAudio, _rollingAudio;
        float _engineRpm01;
        Renderer _waitLampRenderer;
        Material _lampOn, _lampOff;
        bool _panelOn;
        GameObject _headlights;
        Transform _lightSwitch, _waitLamp;
        float _leftHandUntil;
        Transform _leftHandTarget;
        AudioSource _glowAudio;
        string _leftHandKey;
        float _leftHandStart;
        Material _headOn, _headOff, _tailOn, _tailOff;
        bool _cabinOn, _lampsBuilt;

        float _nextEngineNoise;
        bool _wasCranking;
        float _calmSince;

        const float CargoFloorZ = 0.705f;
        const float DeckBackY = -1.92f;
        const float ShelfZ = 1.075f;
        const float ShelfInnerX = 0.57f;
        Transform _trunkLid;
        float _trunkAnim;
        AudioSource _trunkAudio;
        Transform _tailgate;
        float _tailAnim;
        AudioSource _tailAudio;
        float _nextAdopt;
        Transform _walkRoot;
        float _nextCollisionRefresh;
        float _nextTreeCheck;

        // Rear monitor
        const float ScreenW = 0.205f, ScreenH = 0.16f;
        const float MonitorFps = 12f;
        int _monTarget;
        Camera _monCam;
        RenderTexture _monRT;
        MeshRenderer _monScreen;
        Material _monOn, _monOff;
        bool _monBuilt, _monShowing;
        float _monNextRender;
        bool _monRenderedThisFrame;
        float _monWarnAt;
        const float RadarFarZoom = 2.2f;

        internal static TruckController Current;

        // Networking
        bool _hasNet;
        Vector3 _netPos, _netVel, _netAngVel;
        float _netTime;
        float _nextPhysSend;

        bool _seenMagState, _magClaimed, _wasInOrbit;
        bool _heldMagnetLogged;
        const float AutoOffWindow = 15f;
        Vector3 _magLocalPos, _magStartPos;
        Quaternion _magStartRot;
        float _magT;

        const float GunnerStepY = -0.19f, GunnerStepZ = 0.935f;

        float _remoteSpin;

        bool _riding;
        bool _underRoof;
        Vector3 _rideLocal;
        Vector3 _rideWorld;
        float _rideYaw;

        const float OverrevExplodeTime = 5f;
        float _overrev;
        AudioSource _revAudio;
        bool _screamPlayed;
        AudioSource _revScream;

        const float TopSwY = -0.101f, TopSwZ = 1.227f;
        const float BotSwY = -0.12f, BotSwZ = 1.153f;
        const int FlashSwitch = 9;
        const float FlashHoldTime = 2f;
        float _flashReadyAt;
        float _flashLeverUntil;

        static StunGrenadeItem _stunPrefab;
        static bool _stunLooked;

        static AudioClip _alarmClip;
        AudioSource _alarmAudio;

        Material _markMat;
        bool _markHooked;
        Vector3 _markCentre;
        bool _markWanted;
        int _markCount;

        Light[] _searchlights;

        Camera _gunCam;
        bool _seatEntering;
        Vector3 _seatRootLocal;
        Quaternion _seatRotLocal;

        /// <summary>
        /// Adds a child box obstacle for the navmesh. Its centre goes through L, so (0, 0.06, 0.95)
        /// becomes Unity (0, 0.95, 0.06) × S. Its size is given straight in Unity axes: width 2.1,
        /// height 1.3, length 4.6, times S.
        /// </summary>
        void BuildNavObstacle()
        {
            var go = new GameObject("NavBlock");
            go.transform.SetParent(transform, false);
            var o = go.AddComponent<NavMeshObstacle>();
            o.shape = NavMeshObstacleShape.Box;
            o.center = L(0f, 0.06f, 0.95f);
            o.size = new Vector3(2.1f, 1.3f, 4.6f) * S;
            // Carving only happens once the truck has stayed within 0.3 units for 0.4 seconds.
            // This keeps the navmesh from being recarved while driving.
            o.carving = true;
            o.carveOnlyStationary = true;
            o.carvingMoveThreshold = 0.3f;
            o.carvingTimeToStationary = 0.4f;
            // This check only feeds the log line. It does not change the obstacle that was just
            // added.
            bool stock = _tune != null && _tune.Vc != null && _tune.Vc.GetComponentInChildren<NavMeshObstacle>(true) != null;
            Plugin.Log.LogInfo($"Navmesh obstacle added (the cruiser prefab has one: {stock}).");
        }

        /// <summary>
        /// Tells whether the truck protects player p. The answer is false for a null player, a
        /// destroyed truck, or a truck tilted past about 69.5° from upright (a dot product below
        /// 0.35).
        /// </summary>
        internal bool ShieldsFromDogs(PlayerControllerB p)
        {
            if (p == null || Destroyed) return false;
            if (Vector3.Dot(transform.up, Vector3.up) < 0.35f) return false;

            // A seated occupant is shielded unless standing. The first seat matching p decides the
            // answer.
            foreach (var st in _seats)
                if (st.Occupant == p) return !st.Standing;
            // The local player riding without a seat is shielded only while both the trunk and the
            // tailgate are closed.
            if (p == TruckDebugSpawner.LocalPlayer && _riding && !TrunkOpen && !TailgateOpen) return true;
            return false;
        }

        /// <summary>
        /// Stores a remote player's yaw and pitch for UpdateThirdPersonArms. The local player is
        /// ignored so their own arms are never posed from network data.
        /// </summary>
        internal void NetLook(PlayerControllerB p, float yaw, float pitch)
        {
            if (p != null && p != TruckDebugSpawner.LocalPlayer) _remoteLook[p] = new Vector2(yaw, pitch);
        }

        /// <summary>
        /// Sends the local seated player's look angles at most once every 0.08 s.
        /// </summary>
        void SendLookIfSeated()
        {
            var lp = TruckDebugSpawner.LocalPlayer;
            if (lp == null || _localSeat < 0 || lp.gameplayCamera == null || Time.time < _nextLookSend) return;
            // The timer advances even when the send below is skipped for too small a change.
            _nextLookSend = Time.time + 0.08f;
            Vector3 d = lp.transform.InverseTransformDirection(lp.gameplayCamera.transform.forward);
            // The camera forward is taken in player-local space. Yaw is atan2(x, z) and pitch is
            // −asin(y), so looking up gives a negative pitch. Example: d = (0.707, 0, 0.707) gives
            // yaw 45 and pitch 0.
            Vector2 look = new Vector2(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg);
            // Only sends when the squared change in angles is at least 1, so a change under about
            // 1 degree is dropped.
            if ((look - _lastLookSent).sqrMagnitude < 1f) return;
            _lastLookSent = look;
            TruckNet.SendLook(lp, look.x, look.y);
        }

        /// <summary>
        /// Records that a remote player is reaching with one hand toward pose key.
        /// UpdateThirdPersonArms uses this until Time.time passes Until, which is now plus
        /// HandTuner.Hold(key).
        /// </summary>
        void RemoteReachFor(PlayerControllerB p, string key, bool left)
        {
            if (p == null || p == TruckDebugSpawner.LocalPlayer) return;
            _remoteReach[p] = new RemoteReach { Key = key, Left = left, Until = Time.time + HandTuner.Hold(key) };
        }

        /// <summary>
        /// Caches the "3P_" name for each pose, so lookups done every frame don't build a new
        /// string. The first call for a name adds it.
        /// </summary>
        static string ThirdPersonName(string name) { if (!ThirdPersonNames.TryGetValue(name, out var n)) ThirdPersonNames[name] = n = "3P_" + name; return n; }

        /// <summary>
        /// Starts from the first-person target and shifts it by (third-person offset − first-person
        /// offset) along the truck's right, up and forward axes. Example: offsets (0, 0.1, 0) and
        /// (0, 0.15, 0.02) move the target 0.05 up and 0.02 forward.
        /// </summary>
        Vector3 PoseTarget3P(string name)
        {
            Vector3 w = PoseTarget(name);
            Vector3 off = HandTuner.Offset(ThirdPersonName(name)) - HandTuner.Offset(name);
            Vector3 r = transform.right, u = transform.up, f = transform.forward;
            // Gun handle offsets are turned by GunTwist so the shift follows the gun, not the
            // hull.
            if (name == "GunL" || name == "GunR") { r = GunTwist * r; u = GunTwist * u; f = GunTwist * f; }
            return w + r * off.x + u * off.y + f * off.z;
        }

        /// <summary>
        /// Poses the arms of every living remote occupant. It returns early when no
        /// Ctrl_SteeringWheel part was spawned, as in the placeholder build. Within each seat,
        /// later steps override earlier ones: base pose first, then an active reach, then a locally
        /// tuned third-person pose.
        /// </summary>
        internal void UpdateThirdPersonArms()
        {
            if (_steeringWheel == null) return;
            var local = TruckDebugSpawner.LocalPlayer;
            var tuned = HandTuner.Current;

            for (int i = 0; i < _seats.Count; i++)
            {
                var st = _seats[i];
                var p = st.Occupant;
                if (p == null || p == local || p.isPlayerDead) continue;

                // Head and look direction are applied only once this player's angles have arrived
                // through NetLook.
                if (_remoteLook.TryGetValue(p, out var lk))
                    ThirdPersonArms.Look(p, lk.x, lk.y);

                bool l = false, r = false;
                Vector3 lt = Vector3.zero, rt = Vector3.zero, lp = Vector3.zero, rp = Vector3.zero;
                Quaternion lor = Quaternion.identity, ror = Quaternion.identity;
                float lg = 0f, rg = 0f;

                // A standing occupant with a gun model holds it with both hands. A driver grips
                // the wheel. Any other occupant starts with no hand target.
                if (st.Standing && _turretGun != null)
                {
                    l = r = true;
                    lt = PoseTarget3P("GunL"); rt = PoseTarget3P("GunR");
                    lp = HandTuner.Rot("3P_GunL"); rp = HandTuner.Rot("3P_GunR");
                    lor = ror = GunTwist;
                    lg = HandTuner.Grip("3P_GunL"); rg = HandTuner.Grip("3P_GunR");
                }
                else if (st.IsDriver)
                {
                    // The rim angles live on the controller, not on each occupant. Each hand's
                    // rotation is its rim angle plus HandWheelTurn, taken about the steering axis
                    // in world space.
                    UpdateRimGrip(ref _rimL, 70f);
                    UpdateRimGrip(ref _rimR, 55f);
                    Vector3 spinAxis = _modelRoot.TransformDirection(SteeringAxis).normalized;
                    l = r = true;
                    lt = PoseTarget3P("WheelL"); rt = PoseTarget3P("WheelR");
                    lp = HandTuner.Rot("3P_WheelL"); rp = HandTuner.Rot("3P_WheelR");
                    lg = HandTuner.Grip("3P_WheelL"); rg = HandTuner.Grip("3P_WheelR");
                    lor = Quaternion.AngleAxis(_rimL + HandWheelTurn, spinAxis);
                    ror = Quaternion.AngleAxis(_rimR + HandWheelTurn, spinAxis);
                }

                if (_remoteReach.TryGetValue(p, out var reach) && Time.time < reach.Until)
                {
                    // A reach overrides only the chosen hand and resets its orientation to
                    // identity, dropping the gun or wheel twist for that hand.
                    if (reach.Left) { l = true; lt = PoseTarget3P(reach.Key); lp = HandTuner.Rot(ThirdPersonName(reach.Key)); lor = Quaternion.identity; lg = HandTuner.Grip(ThirdPersonName(reach.Key)); }
                    else { r = true; rt = PoseTarget3P(reach.Key); rp = HandTuner.Rot(ThirdPersonName(reach.Key)); ror = Quaternion.identity; rg = HandTuner.Grip(ThirdPersonName(reach.Key)); }
                }

                // A third-person pose being tuned locally is shown on every remote body too.
                if (tuned != null && !tuned.Body && tuned.Name.StartsWith("3P_"))
                {
                    // Strips the "3P_" prefix to get the base pose name that PoseTarget3P expects.
                    string hand = tuned.Name.Substring(3);
                    if (tuned.Left) { l = true; lt = PoseTarget3P(hand); lp = HandTuner.Rot(tuned.Name); lg = tuned.Grip; }
                    else { r = true; rt = PoseTarget3P(hand); rp = HandTuner.Rot(tuned.Name); rg = tuned.Grip; }
                }

                ThirdPersonArms.Apply(p, transform, l, lt, lp, lor, r, rt, rp, ror, lg, rg);
            }
        }

        internal float SpeedKmh
        {
            get
            {
                // Returns 0 before Build has added the Rigidbody. Otherwise converts m/s to km/h,
                // so 10 m/s reads 36.
                if (_rb == null) return 0f;
                return _rb.velocity.magnitude * 3.6f;
            }
        }

        internal string GearName
        {
            get
            {
                switch (_gear)
                {
                    case Gear.Drive: return "D";
                    case Gear.Reverse: return "R";
                    // Park, and any gear other than Drive or Reverse, shows "P".
                    default: return "P";
                }
            }
        }

        internal Vector3 AverageVelocity { get; private set; }

        internal Rigidbody Body => _rb;
        internal CruiserTuning Tune => _tune;

        /// <summary>
        /// Returns null when the input system has no action asset, so callers must check the
        /// result.
        /// </summary>
        static InputAction Act(string name) => InputSystem.actions != null ? InputSystem.actions.FindAction(name) : null;

        // Model space is X right / Y forward / Z up; in game space Y is up and +Z is forward.
        Vector3 L(float x, float yFwd, float zUp) => new Vector3(x, zUp, yFwd) * S;
        /// <summary>
        /// Example: the front-left wheel mount L(−0.822, 1.609, 0.58) at S = 1 becomes Unity
        /// (−0.822, 0.58, 1.609).
        /// </summary>
        Vector3 L(Vector3 m) => L(m.x, m.y, m.z);

        /// <summary>
        /// Build runs inside this call, so the returned controller is already complete at the given
        /// pose.
        /// </summary>
        internal static TruckController Create(Vector3 pos, Quaternion rot)
        {
            var go = new GameObject("GJ_MilitaryTruck_Proto");
            go.transform.SetPositionAndRotation(pos, rot);
            var tc = go.AddComponent<TruckController>();
            tc.Build();
            return tc;
        }

        void Build()
        {
            // Config values outside the range are clamped, so a scale of 5 builds at 3. Torque
            // scaling starts equal to this scale.
            S = Mathf.Clamp(Plugin.Scale.Value, 0.5f, 3f);
            _torqueScale = S;
            _tune = CruiserTuning.Get();
            _rb = gameObject.AddComponent<Rigidbody>();
            // The tuned mass is multiplied by the configured mass multiplier.
            _rb.mass = _tune.Mass * Plugin.MassMultiplier.Value;
            _rb.drag = _tune.Drag;
            _rb.angularDrag = _tune.AngularDrag;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _rb.maxAngularVelocity = 4f;
            _rb.maxLinearVelocity = 50f;
            _rb.maxDepenetrationVelocity = 7f;
            // StableRide lowers the centre of mass from 0.55 to 0.25 model-up units, which makes
            // the truck harder to roll.
            _rb.centerOfMass = Plugin.StableRide.Value ? L(0f, 0.1f, 0.25f) : L(0f, 0.1f, 0.55f);

            _modelRoot = new GameObject("Model").transform;
            _modelRoot.SetParent(transform, false);
            _modelRoot.localScale = Vector3.one * S;

            var tireMat = MakeMat(new Color(0.08f, 0.08f, 0.08f));
            var rimMat = MakeMat(new Color(116f / 255f, 128f / 255f, 92f / 255f));

            var modelWheels = new Dictionary<string, Transform>();
            var glb = GlbModel.Get();
            if (glb != null)
            {
                // Dispatches spawned parts by name. Wheel_ parts are kept for AddWheel to reuse.
                // Door_ parts are registered. Named controls are stored, and the gear stick and
                // steering wheel also save their rest rotations. Every other part goes to
                // RegisterFeaturePart.
                foreach (var part in glb)
                {
                    var go = GlbModel.Spawn(part, _modelRoot);
                    if (part.Name.StartsWith("Wheel_")) modelWheels[part.Name] = go.transform;
                    else if (part.Name.StartsWith("Door_")) RegisterDoor(part.Name, go.transform);
                    else if (part.Name == "Turret_Gun") _turretGun = go.transform;
                    else if (part.Name == "Ctrl_GearStick") { _gearStick = go.transform; _gearStickRest = go.transform.localRotation; }
                    else if (part.Name == "Ctrl_Ignition") _ignition = go.transform;
                    else if (part.Name == "Ctrl_LightSwitch") _lightSwitch = go.transform;
                    else if (part.Name == "Ctrl_WaitLamp") _waitLamp = go.transform;
                    else if (part.Name == "Ctrl_GearHousing") _gearHousing = go.transform;
                    else if (part.Name == "Ctrl_SteeringWheel") { _steeringWheel = go.transform; _steeringRest = go.transform.localRotation; }
                    else RegisterFeaturePart(part.Name, go.transform);
                }
            }
            else
            {
                // Without a model, two cubes stand in for body and cab. Each wheel then gets a
                // placeholder visual in AddWheel.
                Visual(PrimitiveType.Cube, "Body", new Vector3(0f, 0.8f, 0f), new Vector3(2.1f, 0.7f, 4.5f), Quaternion.identity, rimMat, _modelRoot);
                Visual(PrimitiveType.Cube, "Cab", new Vector3(0f, 1.37f, -0.6f), new Vector3(2f, 0.46f, 3f), Quaternion.identity, rimMat, _modelRoot);
            }
            // Sorting doors by ordinal name gives them a fixed order, whatever order the model
            // lists its parts in.
            _doors.Sort((a, b) => String.CompareOrdinal(a.Name, b.Name));

            BuildHull();
            BuildNavObstacle();
            // The wheels need modelWheels from the loop above, so this has to run after the parts
            // are spawned.
            _fl = AddWheel("Wheel_FL", -WheelHalfTrack, FrontAxle, true, tireMat, rimMat, modelWheels);
            _fr = AddWheel("Wheel_FR", WheelHalfTrack, FrontAxle, true, tireMat, rimMat, modelWheels);
            _rl = AddWheel("Wheel_RL", -WheelHalfTrack, RearAxle, false, tireMat, rimMat, modelWheels);
            _rr = AddWheel("Wheel_RR", WheelHalfTrack, RearAxle, false, tireMat, rimMat, modelWheels);
            // In Unity, setting substeps on one wheel collider applies to every wheel on the same
            // Rigidbody. This uses 12 substeps below 5 m/s and 15 above.
            _fl.ConfigureVehicleSubsteps(5f, 12, 15);
            IgnoreWalkForWheels();
            BuildSeats();
            BuildAudio();
            BuildFeatures();

            // The ram trigger box (2.35 × 1.3 × 4.95) is slightly larger than the nav obstacle's
            // box (2.1 × 1.3 × 4.6).
            _ram = TruckRamTrigger.Attach(this, L(0f, 0.15f, 0.95f), new Vector3(2.35f, 1.3f, 4.95f) * S, _tune.RamTriggerLayer);

            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Renderers on the moving truck are excluded from dynamic occlusion culling, and
                // skinned meshes keep updating while off screen.
                r.allowOcclusionWhenDynamic = false;
                if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
            }

            Plugin.Log.LogInfo($"Truck built: scale={S}, mass={_rb.mass}, cruiserValues={_tune.FromGame}, doors={_doors.Count}");
        }

        /// <summary>
        /// Adds each hull box to the root and records it in _colliders, which IsOwnCollider checks.
        /// </summary>
        void AddBox(Vector3 center, Vector3 size)
        {
            var b = gameObject.AddComponent<BoxCollider>();
            b.center = center; b.size = size;
            _colliders.Add(b);
        }

        internal bool IsOwnCollider(Collider c) => c != null && _colliders.Contains(c);

        Transform Visual(PrimitiveType type, string name, Vector3 localPos, Vector3 scale, Quaternion localRot, Material mat, Transform parent)
        {
            var go = GameObject.CreatePrimitive(type);
            var c = go.GetComponent<Collider>();
            // The primitive's own collider is destroyed at once, so visuals add no collision.
            if (c != null) DestroyImmediate(c);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = scale;
            // MakeMat returns null when the HDRP shader is missing. In that case the primitive
            // keeps its default material.
            if (mat != null) go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>
        /// Creates a wheel collider at the mount height from the front or rear tuning and pairs it
        /// with a visual in _wheels.
        /// </summary>
        WheelCollider AddWheel(string name, float x, float yFwd, bool front, Material tire, Material rim, Dictionary<string, Transform> modelWheels)
        {
            var setup = front ? _tune.Front : _tune.Rear;

            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = L(x, yFwd, WheelMount);
            var wc = go.AddComponent<WheelCollider>();
            wc.radius = WheelRadius * S;
            wc.mass = setup.Mass;
            wc.wheelDampingRate = setup.DampingRate;
            // Suspension travel is at least 0.2 before scaling. A tuned 0.15 becomes 0.2 × S.
            wc.suspensionDistance = Mathf.Max(setup.SuspensionDistance, 0.2f) * S;
            wc.forceAppPointDistance = setup.ForceAppPointDistance;
            wc.suspensionSpring = setup.Spring;
            wc.forwardFriction = CruiserTuning.Forward(front);
            wc.sidewaysFriction = CruiserTuning.Sideways();

            Transform visual;
            // A model wheel with the same name is reused as the visual. Otherwise a tire and rim
            // are built under the model root.
            if (modelWheels != null && modelWheels.TryGetValue(name, out var mw)) visual = mw;
            else
            {
                visual = new GameObject(name + "_Visual").transform;
                visual.SetParent(_modelRoot, false);
                // The cylinder primitive is 2 units tall, so 0.15 gives a 0.3-wide tire. Its 0.816
                // diameter matches 2 × WheelRadius. Rotating 90 degrees about Z lays the axis
                // along the axle.
                Visual(PrimitiveType.Cylinder, "Tire", Vector3.zero, new Vector3(0.816f, 0.15f, 0.816f), Quaternion.Euler(0f, 0f, 90f), tire, visual);
                // The rim sits 0.1 outward on the wheel's side: −0.1 on the left wheels and +0.1
                // on the right.
                Visual(PrimitiveType.Cube, "Rim", new Vector3(Mathf.Sign(x) * 0.1f, 0f, 0f), new Vector3(0.1f, 0.45f, 0.1f), Quaternion.identity, rim, visual);
            }
            _wheels.Add((wc, visual));
            return wc;
        }

        /// <summary>
        /// Sets both HDRP's _BaseColor and the legacy color property.
        /// </summary>
        static Material MakeMat(Color c)
        {
            var sh = Shader.Find("HDRP/Lit");
            if (sh == null) return null;
            var m = new Material(sh);
            m.SetColor("_BaseColor", c);
            m.color = c;
            return m;
        }

        internal void ResetTo(Vector3 pos, Quaternion rot)
        {
            // The local player is removed and any magnet is released before the body moves.
            ForceExitLocal();
            if (MagnetAttached) DetachFromMagnet();
            // Velocities are only cleared on a non-kinematic body, since Unity does not let a
            // kinematic body's velocity be set.
            if (!_rb.isKinematic)
            {
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
            _rb.position = pos;
            _rb.rotation = rot;
            // Both the Rigidbody and the Transform are set, so the new pose applies at once
            // instead of at the next physics step.
            transform.SetPositionAndRotation(pos, rot);
            // The stored network pose, velocities and time are overwritten, so they no longer hold
            // the old position.
            _netPos = pos; _netRot = rot; _netVel = Vector3.zero; _netAngVel = Vector3.zero;
            _netTime = Time.time;
            _steeringInput = 0f;
        }
    }
}
