/*
 * Builds and runs a drivable truck and tracks the players seated in it. Create makes an empty
 * GameObject and adds the controller, and Build then assembles the truck in a fixed order: scale,
 * rigidbody, model parts or placeholder cubes, hull, navigation blocker, four wheel colliders,
 * seats, audio, features and a ram trigger. The scale S is set first because every L() position
 * and every collider size depends on it. For seated players, SendLookIfSeated sends the local
 * player's look angles now and then, NetLook stores the angles that arrive for others in
 * _remoteLook, and UpdateThirdPersonArms uses those angles, remote reaches and the hand tuner to
 * pose other players' arms. ResetTo moves the truck and clears its velocities and network-sync
 * state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
		/// <summary>
		/// Time.time before which SendLookIfSeated sends nothing; it is pushed 0.08 s ahead on each
		/// check that passes the guards.
		/// </summary>
		private float _nextLookSend;
		/// <summary>
		/// Wheel geometry is in unscaled model units (x across, forward, up) and is multiplied by S
		/// where it is used.
		/// </summary>
		private const float WheelRadius = 0.408f;
		private const float WheelHalfTrack = 0.822f;
		private const float FrontAxle = 1.609f;
		private const float RearAxle = -1.422f;
		private const float WheelMount = 0.58f;
		private const float CruiserBrake = 2000f;
		private const float CruiserMinDrive = 325f;
		private const float CruiserMaxDrive = 1000f;
		private const float CruiserSteerPerInput = 15f;
		/// <summary>
		/// Global size factor, clamped to 0.5–3 in Build; until Build runs it is 0, and L() then
		/// returns zero vectors.
		/// </summary>
		private float S;
		/// <summary>
		/// Set equal to S in Build.
		/// </summary>
		private float _torqueScale;
		private CruiserTuning _tune;
		private Rigidbody _rb;
		private Transform _modelRoot;
		private WheelCollider _fl;
		private WheelCollider _fr;
		private WheelCollider _rl;
		private WheelCollider _rr;
		private Gear _gear;
		private float _steeringInput;
		private float _driveTorque;
		private Transform _turretGun;
		private Transform _gearStick;
		private Transform _ignition;
		private Transform _steeringWheel;
		private Transform _gearHousing;
		private GameObject _cruiserGear;
		private Animator _cruiserGearAnim;
		private Vector3 _driverRootLocal;
		private float _nextHopTime;
		private float _hopLiftUntil;
		private int _velIndex;
		private float _throttle;
		private TruckRamTrigger _ram;
		private bool _parkedHold;
		private float _steerAnim;
		internal static TruckController LocalDriven;
		internal static TruckController LocalHands;
		private int _rightHandTask;
		private string _hoverKey;
		private float _hoverStart;
		private float _gripL;
		private float _gripR;
		internal Vector3 RotL;
		internal Vector3 RotR;
		internal bool NoHandSmoothing;
		private Animator _paramsFor;
		private float _calmSince;
		private float _rimL;
		private float _rimR;
		private AudioSource[] _allAudio;
		private float _audioScanAt;
		private bool _insideMuted;
		private float _nextEnemyScan;
		private bool _dropping;
		private float _dropUntil;
		private ItemDropship _carrier;
		private static AccessTools.FieldRef<ItemDropship, bool> _untethered;
		private static AccessTools.FieldRef<ItemDropship, bool> _delivering;
		private Transform _speedNeedle;
		private float _needleMph;
		private Transform _transferGrip;
		private Transform _transferLever;
		private Transform _wiperL;
		private Transform _wiperR;
		private Transform _wiperKnob;
		private Transform _parkBrake;
		private Vector3 _parkBrakeRest;
		private float _wiperPhase;
		private float _transferAnim;
		private float _parkAnim;
		private AudioSource _hornAudio;
		private AudioSource _radioAudio;
		private bool _hornHeld;
		private bool _hornFromNet;
		private Light[] _headLights;
		private float[] _headIntensity;
		private float[] _headRange;
		private AudioSource _radioInterf;
		private int _curStation;
		private float _songTime;
		private float _sigChangeAt;
		private bool _radioUsedBefore;
		private Transform _rightHandTarget;
		private float _rightHandUntil;
		private float _rightHandStart;
		private string _rightHandKey;
		private GrabbableObject _gunnerHidden;
		private bool _holdPoseOff;
		private float _stepLiftLeft;
		private Vector3 _stepPush;
		private Transform _mzRoot;
		private Light _mzLight;
		private Renderer[] _mzRenderers;
		private float _mzUntil;
		private float _mzBaseI;
		private static Material _mzMat;
		private static Texture2D _flashTex;
		private float _blindUntil;
		private float _blindLevel;
		private float _nextGiantLook;
		private const float FireRate = 8f;
		private const float HeatPerShot = 1f / 60f;
		private const float CoolPerSecond = 0.2f;
		private const float OverheatCoolPerSecond = 1f / 3f;
		private float _nextShot;
		private float _recoil;
		private int _shotCount;
		private bool _gunAudioReady;
		private AudioClip _loopClip;
		private AudioClip _shotClip;
		private AudioClip _tailClip;
		private AudioClip _overheatClip;
		private AudioSource _gunLoop;
		private AudioSource _gunOneShot;
		private Material _tracerMat;
		private const float TracerSpeed = 260f;
		private const float TracerLength = 7f;
		private static GlbModel.Part _casingPart;
		private static bool _casingTried;
		private const float CasingScale = 1.9f;
		private bool _casingClipTried;
		private AudioSource _casingAudio;
		private float _nextGunSend;
		private bool _lastSentFiring;
		private bool _netFiring;
		private float _netNextShot;
		private int _netShots;
		private float _hitMarkUntil;
		private float _killMarkUntil;
		private static GUIStyle _heatStyle;
		private float _gunEyeLift;
		private Transform _armsRoot;
		private Vector3 _armsRest;
		private bool _armsDropped;
		private Transform _hatch;
		private Transform _hatchHandle;
		private Vector3 _handleRest;
		private Collider _hatchCover;
		private Collider _hatchCoverWalk;
		private float _hatchAnim;
		private AudioSource _hatchAudio;
		private static AudioClip _hatchOpenClip;
		private static AudioClip _hatchCloseClip;
		private static bool _hatchClipTried;
		private float _gunYaw;
		private float _gunPitch;
		private float _gunLook;
		private bool _gunFiring;
		private const float FiringTraverseFactor = 0.35f;
		private const float GunLookSpeed = 10f;
		private Transform _turretMount;
		private Vector3 _gunRestPos;
		private Vector3 _mountRestPos;
		private Quaternion _gunRestRot;
		private Quaternion _mountRestRot;
		private bool _gunRestSet;
		private float _gunAimYaw;
		private float _lastCrashSound;
		private float _nextHurt;
		private float _crashQuietUntil;
		private bool _exiting;
		private const float GlowPlugTime = 2.5f;
		private float _glowUntil;
		private Coroutine _crankCo;
		private AudioSource _engineAudio;
		private AudioSource _oneShotAudio;
		private AudioSource _rollingAudio;
		private float _engineRpm01;
		private Renderer _waitLampRenderer;
		private Material _lampOn;
		private Material _lampOff;
		private bool _panelOn;
		private GameObject _headlights;
		private Transform _lightSwitch;
		private Transform _waitLamp;
		private float _leftHandUntil;
		private Transform _leftHandTarget;
		private AudioSource _glowAudio;
		private string _leftHandKey;
		private float _leftHandStart;
		private Material _headOn;
		private Material _headOff;
		private Material _tailOn;
		private Material _tailOff;
		private bool _cabinOn;
		private bool _lampsBuilt;
		private float _nextEngineNoise;
		private bool _wasCranking;
		private const float ScreenW = 0.205f;
		private const float ScreenH = 0.16f;
		private const float MonitorFps = 12f;
		private int _monTarget;
		private Camera _monCam;
		private RenderTexture _monRT;
		private MeshRenderer _monScreen;
		private Material _monOn;
		private Material _monOff;
		private bool _monBuilt;
		private bool _monShowing;
		private float _monNextRender;
		private bool _monRenderedThisFrame;
		private float _monWarnAt;
		private const float RadarFarZoom = 2.2f;
		internal static TruckController Current;
		private bool _hasNet;
		private Vector3 _netPos;
		private Vector3 _netVel;
		private Vector3 _netAngVel;
		private float _netTime;
		private float _nextPhysSend;
		private bool _seenMagState;
		private const float GunnerStepY = -0.19f;
		private const float GunnerStepZ = 0.935f;
		private float _remoteSpin;
		private bool _riding;
		private bool _underRoof;
		private Vector3 _rideLocal;
		private Vector3 _rideWorld;
		private float _rideYaw;
		private const float OverrevExplodeTime = 5f;
		private float _overrev;
		private AudioSource _revAudio;
		private bool _screamPlayed;
		private AudioSource _revScream;
		private const float TopSwY = -0.101f;
		private const float TopSwZ = 1.227f;
		private const float BotSwY = -0.12f;
		private const float BotSwZ = 1.153f;
		private const int FlashSwitch = 9;
		private const float FlashHoldTime = 2f;
		private float _flashReadyAt;
		private float _flashLeverUntil;
		private static StunGrenadeItem _stunPrefab;
		private static bool _stunLooked;
		private AudioSource _alarmAudio;
		private static AudioClip _alarmClip;
		private Light[] _searchlights;
		private Material _markMat;
		private bool _markHooked;
		private Vector3 _markCentre;
		private bool _markWanted;
		private int _markCount;
		private Camera _gunCam;
		private bool _seatEntering;
		private Vector3 _seatRootLocal;
		private Quaternion _seatRotLocal;
		private bool _tipShown;
		private bool _setControlTips;
		private bool _eHeld;
		private bool _chainStore;
		private static InputAction _interactAct;
		private TargetKind _holdKind;
		private int _holdIndex;
		private bool _holding;
		private bool _fillShown;
		private float _holdStart;
		private const float StoreHoldTime = 0.7f;
		private float _enterTime;
		private Transform _homeBtn;
		private static HangarShipDoor _shipDoor;
		private const float CargoFloorZ = 0.705f;
		private const float ShelfZ = 1.075f;
		private const float ShelfInnerX = 0.57f;
		private Transform _trunkLid;
		private float _trunkAnim;
		private AudioSource _trunkAudio;
		private Transform _tailgate;
		private float _tailAnim;
		private AudioSource _tailAudio;
		private float _nextAdopt;
		private float _nextOnTop;
		private Transform _walkRoot;
		private float _nextCollisionRefresh;
		private float _nextTreeCheck;
		private float _treeSlowUntil;
		private Vector3 _magLocalPos;
		private Vector3 _magStartPos;
		private Quaternion _magStartRot;
		private float _magT;
		private bool _magClaimed;
		private bool _wasInOrbit;
		private bool _autoOffEaten;
		private bool _heldMagnetLogged;
		private float _magQuietUntil;
		private bool _wtLocalInside;
		private bool _wtTalking;
		private float _wtTalkUntil;
		private float _wtVoiceRefreshAt;
		private static System.Reflection.FieldInfo _fComms;
		private static object _comms;
		private static string _commsLocalName;

		/// <summary>
		/// Adds a box NavMeshObstacle as a child so navigation agents path around the truck.
		/// </summary>
		private void BuildNavObstacle()
		{
			var go = new GameObject("NavBlock");
			go.transform.SetParent(transform, false);
			var obs = go.AddComponent<NavMeshObstacle>();
			obs.shape = NavMeshObstacleShape.Box;
			// The centre goes through L(), so the model's forward and up values are swapped into
			// Unity's z and y.
			obs.center = L(0f, 0.06f, 0.95f);
			// The size does not go through L(), so it is already in Unity order: 2.10 wide, 1.30
			// tall and 4.60 long, times S.
			obs.size = new Vector3(2.10f, 1.30f, 4.60f) * S;
			obs.carving = true;
			// Carving happens only when the truck is still: moves of more than 0.30 count as
			// motion, and it must stay still for 0.40 s before the hole is cut again.
			obs.carveOnlyStationary = true;
			obs.carvingMoveThreshold = 0.30f;
			obs.carvingTimeToStationary = 0.40f;
			// This check only feeds the log line and changes nothing.
			bool prefabHas = _tune != null && _tune.Vc != null
				&& _tune.Vc.GetComponentInChildren<NavMeshObstacle>(true) != null;
			Plugin.Log.LogInfo("Navmesh obstacle added (the cruiser prefab has one: " + prefabHas + ").");
		}

		// A player sitting in this truck counts as "in the truck" for the dogs,
		// as does the local player riding inside with trunk and tailgate closed.
		internal bool ShieldsFromDogs(PlayerControllerB p)
		{
			// A null player or a destroyed truck never shields.
			if (p == null || Destroyed) return false;
			// If the truck's up axis is more than about 69.5° from vertical (cosine below 0.35),
			// for example on its side or roof, nobody is shielded.
			if (Vector3.Dot(transform.up, Vector3.up) < 0.35f) return false;
			// The first seat that holds the player decides: a seated player is shielded, a
			// standing one (the gunner) is not.
			foreach (var seat in _seats)
				if (seat.Occupant == p) return !seat.Standing;
			// Riders who are not in a seat count only for the local player, and only while both
			// the trunk and the tailgate are closed.
			if (p == TruckDebugSpawner.LocalPlayer && _riding && !TrunkOpen && !TailgateOpen)
				return true;
			return false;
		}

		// Look angles of other players arrive over the network.
		internal void NetLook(PlayerControllerB p, float yaw, float pitch)
		{
			// The local player is skipped because their look comes from their own camera; each new
			// packet replaces the player's previous angles.
			if (p != null && p != TruckDebugSpawner.LocalPlayer) _remoteLook[p] = new Vector2(yaw, pitch);
		}

		// Where a player in the seat is looking, sent every so often.
		private void SendLookIfSeated()
		{
			var me = TruckDebugSpawner.LocalPlayer;
			// Nothing is sent unless the local player sits in a seat and has a camera, and the
			// 0.08 s interval has passed, which is about 12 sends a second at most.
			if (me == null || _localSeat < 0 || me.gameplayCamera == null || Time.time < _nextLookSend) return;
			_nextLookSend = Time.time + 0.08f;
			// The camera direction is taken in the player body's local space, so the angles are
			// relative to where the body faces.
			Vector3 fwd = me.transform.InverseTransformDirection(me.gameplayCamera.transform.forward);
			// Yaw is atan2(x, z), so straight ahead is 0 and right is positive. Pitch is minus
			// asin(y), so looking up is negative: fwd.y = 0.5 gives pitch −30°. The clamp keeps
			// rounding error out of asin's domain.
			var look = new Vector2(
				Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg,
				-Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg);
			// A change of less than 1° (combined yaw and pitch distance) is not sent. The timer
			// has already moved on, so the next check comes 0.08 s later either way.
			if ((look - _lastLookSent).sqrMagnitude < 1f) return;
			_lastLookSent = look;
			TruckNet.SendLook(me, look.x, look.y);
		}

		/// <summary>
		/// Records that another player reaches one hand to the named pose until now plus
		/// HandTuner.Hold(key); a newer reach for the same player replaces the old one.
		/// </summary>
		private void RemoteReachFor(PlayerControllerB p, string key, bool left)
		{
			if (p == null || p == TruckDebugSpawner.LocalPlayer) return;
			_remoteReach[p] = new RemoteReach
			{
				Key = key,
				Left = left,
				Until = Time.time + HandTuner.Hold(key)
			};
		}

		// The "3P_" twin of a pose name, cached.
		private static string ThirdPersonName(string name)
		{
			// The cache avoids building a new string on every frame call; the first lookup of
			// "WheelL" stores "3P_WheelL".
			string v;
			if (!ThirdPersonNames.TryGetValue(name, out v)) ThirdPersonNames[name] = v = "3P_" + name;
			return v;
		}

		// The pose target shifted by the difference between the "3P_" offset and the plain one,
		// along the truck's axes (turned with the gun for the gun grips).
		private Vector3 PoseTarget3P(string name)
		{
			// The offset difference is not multiplied by S. For example, if the 3P offset is 0.05
			// higher than the plain one, the hand moves 0.05 along the truck's up axis.
			Vector3 hand = PoseTarget(name);
			Vector3 off = HandTuner.Offset(ThirdPersonName(name)) - HandTuner.Offset(name);
			Vector3 side = transform.right;
			Vector3 up = transform.up;
			Vector3 fwd = transform.forward;
			// The gun grips turn all three axes by GunTwist so the hands follow the turret as it
			// traverses.
			if (name == "GunL" || name == "GunR") { side = GunTwist * side; up = GunTwist * up; fwd = GunTwist * fwd; }
			return hand + side * off.x + up * off.y + fwd * off.z;
		}

		// Every other player seated in this truck gets his hands put on the wheel or the
		// turret gun (see ThirdPersonArms), plus any remote reach or 3P pose being tuned.
		internal void UpdateThirdPersonArms()
		{
			// Without a steering-wheel model part no remote arms are posed at all, turret gunners
			// included.
			if (_steeringWheel == null) return;
			var me = TruckDebugSpawner.LocalPlayer;
			var tuned = HandTuner.Current;
			for (int i = 0; i < _seats.Count; i++)
			{
				var s = _seats[i];
				var p = s.Occupant;
				// Empty seats, the local player and dead players are skipped.
				if (p == null || p == me || p.isPlayerDead) continue;

				Vector2 look;
				// The head is aimed only once look angles have arrived for this player.
				if (_remoteLook.TryGetValue(p, out look)) ThirdPersonArms.Look(p, look.x, look.y);

				bool left = false, right = false;
				Vector3 lPos = Vector3.zero, rPos = Vector3.zero, lRot = Vector3.zero, rRot = Vector3.zero;
				Quaternion lTwist = Quaternion.identity, rTwist = Quaternion.identity;
				float lGrip = 0f, rGrip = 0f;

				// A standing occupant with a turret gun present holds the gun with both hands. A
				// standing occupant who is not the driver gets no base pose when there is no
				// turret gun.
				if (s.Standing && _turretGun != null)
				{
					left = right = true;
					lPos = PoseTarget3P("GunL"); rPos = PoseTarget3P("GunR");
					lRot = HandTuner.Rot(ThirdPersonName("GunL")); rRot = HandTuner.Rot(ThirdPersonName("GunR"));
					lTwist = rTwist = GunTwist;
					lGrip = HandTuner.Grip(ThirdPersonName("GunL")); rGrip = HandTuner.Grip(ThirdPersonName("GunR"));
				}
				else if (s.IsDriver)
				{
					// The rim-grip fields belong to the controller, not to each seat, so they
					// advance once per driver per call.
					UpdateRimGrip(ref _rimL, 70f);
					UpdateRimGrip(ref _rimR, 55f);
					// The twist axis is the steering axis turned into world space through the
					// scaled model root, so the hands rotate with the wheel rim.
					Vector3 axis = _modelRoot.TransformDirection(SteeringAxis).normalized;
					left = right = true;
					lPos = PoseTarget3P("WheelL"); rPos = PoseTarget3P("WheelR");
					lRot = HandTuner.Rot(ThirdPersonName("WheelL")); rRot = HandTuner.Rot(ThirdPersonName("WheelR"));
					lGrip = HandTuner.Grip(ThirdPersonName("WheelL")); rGrip = HandTuner.Grip(ThirdPersonName("WheelR"));
					lTwist = Quaternion.AngleAxis(_rimL + HandWheelTurn, axis);
					rTwist = Quaternion.AngleAxis(_rimR + HandWheelTurn, axis);
				}

				// An unexpired remote reach replaces one hand's pose with no twist. The tuner
				// block below runs last and so wins over both the base pose and the reach.
				RemoteReach rr;
				if (_remoteReach.TryGetValue(p, out rr) && Time.time < rr.Until)
				{
					if (rr.Left) { left = true; lPos = PoseTarget3P(rr.Key); lRot = HandTuner.Rot(ThirdPersonName(rr.Key)); lTwist = Quaternion.identity; lGrip = HandTuner.Grip(ThirdPersonName(rr.Key)); }
					else { right = true; rPos = PoseTarget3P(rr.Key); rRot = HandTuner.Rot(ThirdPersonName(rr.Key)); rTwist = Quaternion.identity; rGrip = HandTuner.Grip(ThirdPersonName(rr.Key)); }
				}
				// While a "3P_" hand pose is being tuned, it is shown on every seated remote
				// player. The "3P_" prefix is stripped to find the plain target, and the tuner's
				// live grip value is used instead of the stored one.
				if (tuned != null && !tuned.Body && tuned.Name.StartsWith("3P_"))
				{
					string targetName = tuned.Name.Substring(3);
					if (tuned.Left) { left = true; lPos = PoseTarget3P(targetName); lRot = HandTuner.Rot(tuned.Name); lGrip = tuned.Grip; }
					else { right = true; rPos = PoseTarget3P(targetName); rRot = HandTuner.Rot(tuned.Name); rGrip = tuned.Grip; }
				}
				ThirdPersonArms.Apply(p, transform, left, lPos, lRot, lTwist, right, rPos, rRot, rTwist, lGrip, rGrip);
			}
		}

		/// <summary>
		/// Metres per second times 3.6; for example, 10 m/s reads 36 km/h.
		/// </summary>
		internal float SpeedKmh { get { return _rb == null ? 0f : _rb.velocity.magnitude * 3.6f; } }
		/// <summary>
		/// Any gear other than Drive or Reverse is shown as "P".
		/// </summary>
		internal string GearName { get { return _gear == Gear.Drive ? "D" : _gear == Gear.Reverse ? "R" : "P"; } }
		internal Vector3 AverageVelocity { get; private set; }
		internal Rigidbody Body { get { return _rb; } }
		internal CruiserTuning Tune { get { return _tune; } }

		/// <summary>
		/// Returns null when the Input System has no action asset loaded.
		/// </summary>
		private static InputAction Act(string name) { return InputSystem.actions == null ? null : InputSystem.actions.FindAction(name); }
		/// <summary>
		/// Model coordinates (x right, forward, up) become Unity (x, up, forward) times S; with S =
		/// 1, L(0, 0.1, 0.25) is (0, 0.25, 0.1).
		/// </summary>
		private Vector3 L(float x, float yFwd, float zUp) { return new Vector3(x, zUp, yFwd) * S; }
		private Vector3 L(Vector3 m) { return L(m.x, m.y, m.z); }

		/// <summary>
		/// Build runs right after AddComponent, so the caller receives a truck that is already
		/// assembled.
		/// </summary>
		internal static TruckController Create(Vector3 pos, Quaternion rot)
		{
			var go = new GameObject("GJ_MilitaryTruck_Proto");
			go.transform.SetPositionAndRotation(pos, rot);
			var tc = go.AddComponent<TruckController>();
			tc.Build();
			return tc;
		}

		private void Build()
		{
			// Scale is held in one place: _modelRoot and the wheel colliders carry S.
			S = Mathf.Clamp(Plugin.Scale.Value, 0.5f, 3f);
			_torqueScale = S;
			_tune = CruiserTuning.Get();

			_rb = gameObject.AddComponent<Rigidbody>();
			// The mass comes from the tuning values times the configured multiplier.
			_rb.mass = _tune.Mass * Plugin.MassMultiplier.Value;
			_rb.drag = _tune.Drag;
			_rb.angularDrag = _tune.AngularDrag;
			_rb.interpolation = RigidbodyInterpolation.Interpolate;
			_rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
			_rb.maxAngularVelocity = 4f;
			_rb.maxLinearVelocity = 50f;
			// How fast the sim lets the truck push itself out of a wall.
			_rb.maxDepenetrationVelocity = 7f;
			// Low while stable-ride is on, so weight-transfer pitch stays small.
			_rb.centerOfMass = Plugin.StableRide.Value ? L(0f, 0.1f, 0.25f) : L(0f, 0.1f, 0.55f);

			// The model root carries the scale, so the model parts spawned under it keep their
			// unscaled local positions.
			_modelRoot = new GameObject("Model").transform;
			_modelRoot.SetParent(transform, false);
			_modelRoot.localScale = Vector3.one * S;

			// MakeMat can return null when the HDRP/Lit shader is not found; Visual then keeps the
			// primitive's default material.
			var tire = MakeMat(new Color(0.08f, 0.08f, 0.08f));
			var rim = MakeMat(new Color(72f / 255f, 92f / 255f, 60f / 255f));

			var glbWheels = new Dictionary<string, Transform>();
			var parts = GlbModel.Get();
			if (parts != null)
			{
				// Parts are sorted by name: wheels are collected for AddWheel, doors and the named
				// controls are kept in fields, and every other part goes to RegisterFeaturePart.
				foreach (var p in parts)
				{
					var v = GlbModel.Spawn(p, _modelRoot);
					if (p.Name.StartsWith("Wheel_")) glbWheels[p.Name] = v.transform;
					else if (p.Name.StartsWith("Door_")) RegisterDoor(p.Name, v.transform);
					else if (p.Name == "Turret_Gun") _turretGun = v.transform;
					else if (p.Name == "Ctrl_GearStick") { _gearStick = v.transform; _gearStickRest = v.transform.localRotation; }
					else if (p.Name == "Ctrl_Ignition") _ignition = v.transform;
					else if (p.Name == "Ctrl_LightSwitch") _lightSwitch = v.transform;
					else if (p.Name == "Ctrl_WaitLamp") _waitLamp = v.transform;
					else if (p.Name == "Ctrl_GearHousing") _gearHousing = v.transform;
					else if (p.Name == "Ctrl_SteeringWheel") { _steeringWheel = v.transform; _steeringRest = v.transform.localRotation; }
					else RegisterFeaturePart(p.Name, v.transform);
				}
			}
			else
			{
				// With no model, two placeholder cubes stand in. glbWheels stays empty, so
				// AddWheel builds primitive wheels.
				Visual(PrimitiveType.Cube, "Body", new Vector3(0f, 0.8f, 0f), new Vector3(2.1f, 0.7f, 4.5f), Quaternion.identity, rim, _modelRoot);
				Visual(PrimitiveType.Cube, "Cab", new Vector3(0f, 1.37f, -0.6f), new Vector3(2f, 0.46f, 3f), Quaternion.identity, rim, _modelRoot);
			}

			// Ordinal sorting gives the doors a fixed order that does not depend on the order of
			// parts in the model.
			_doors.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

			BuildHull();
			BuildNavObstacle();
			_fl = AddWheel("Wheel_FL", -WheelHalfTrack, FrontAxle, true, tire, rim, glbWheels);
			_fr = AddWheel("Wheel_FR", WheelHalfTrack, FrontAxle, true, tire, rim, glbWheels);
			_rl = AddWheel("Wheel_RL", -WheelHalfTrack, RearAxle, false, tire, rim, glbWheels);
			_rr = AddWheel("Wheel_RR", WheelHalfTrack, RearAxle, false, tire, rim, glbWheels);
			// Sub-stepping is set per vehicle, so calling it on one wheel covers all four: 12
			// substeps below 5 m/s and 15 above.
			_fl.ConfigureVehicleSubsteps(5f, 12, 15);
			// This must come after the four wheels exist.
			IgnoreWalkForWheels();

			BuildSeats();
			BuildAudio();
			BuildFeatures();
			// The ram trigger box (2.35 × 1.3 × 4.95) is a little larger than the navigation box
			// (2.10 × 1.30 × 4.60).
			_ram = TruckRamTrigger.Attach(this,
				L(0f, 0.15f, 0.95f), new Vector3(2.35f, 1.3f, 4.95f) * S, _tune.RamTriggerLayer);
			// No dynamic occlusion on any part, and skinned meshes keep updating off screen.
			foreach (var r in GetComponentsInChildren<Renderer>(true))
			{
				// Inactive renderers are included, because the search passes true.
				r.allowOcclusionWhenDynamic = false;
				var sk = r as SkinnedMeshRenderer;
				if (sk != null) sk.updateWhenOffscreen = true;
			}
			Plugin.Log.LogInfo(string.Format("Truck built: scale={0}, mass={1}, cruiserValues={2}, doors={3}",
				S, _rb.mass, _tune.FromGame, _doors.Count));
		}

		private void AddBox(Vector3 center, Vector3 size)
		{
			// Boxes go on the root and are listed in _colliders, which is how IsOwnCollider
			// recognises them.
			var bc = gameObject.AddComponent<BoxCollider>();
			bc.center = center; bc.size = size;
			_colliders.Add(bc);
		}

		internal bool IsOwnCollider(Collider c)
		{
			// Null is never treated as one of the truck's colliders.
			return c != null && _colliders.Contains(c);
		}

		private Transform Visual(PrimitiveType type, string name, Vector3 localPos, Vector3 scale, Quaternion localRot, Material mat, Transform parent)
		{
			// The collider is destroyed immediately so a placeholder part adds no collision of its
			// own.
			var go = GameObject.CreatePrimitive(type);
			var col = go.GetComponent<Collider>();
			if (col != null) Object.DestroyImmediate(col);
			go.name = name;
			go.transform.SetParent(parent, false);
			go.transform.localPosition = localPos;
			go.transform.localRotation = localRot;
			go.transform.localScale = scale;
			if (mat != null) go.GetComponent<MeshRenderer>().sharedMaterial = mat;
			return go.transform;
		}

		private WheelCollider AddWheel(string name, float x, float yFwd, bool front,
			Material tire, Material rim, Dictionary<string, Transform> modelWheels)
		{
			// Front and rear wheels take their mass, damping and spring values from separate
			// tuning entries.
			var w = front ? _tune.Front : _tune.Rear;
			var go = new GameObject(name);
			go.transform.SetParent(transform, false);
			// The collider sits on the root, not the scaled model root, so its position and radius
			// are scaled by hand; at S = 1.5 the radius is 0.612.
			go.transform.localPosition = L(x, yFwd, WheelMount);
			var wc = go.AddComponent<WheelCollider>();
			wc.radius = WheelRadius * S;
			wc.mass = w.Mass;
			wc.wheelDampingRate = w.DampingRate;
			// The suspension travel is at least 0.2 before scaling.
			wc.suspensionDistance = Mathf.Max(w.SuspensionDistance, 0.2f) * S;
			wc.forceAppPointDistance = w.ForceAppPointDistance;
			wc.suspensionSpring = w.Spring;
			wc.forwardFriction = CruiserTuning.Forward(front);
			wc.sidewaysFriction = CruiserTuning.Sideways();

			Transform visual;
			// A wheel model part with the same name is used as the visual when one exists;
			// otherwise a primitive wheel is built.
			if (modelWheels == null || !modelWheels.TryGetValue(name, out visual))
			{
				visual = new GameObject(name + "_Visual").transform;
				visual.SetParent(_modelRoot, false);
				// The cylinder is turned 90° about Z so its axis runs along x, like an axle, and
				// it is 0.816 across at S = 1.
				Visual(PrimitiveType.Cylinder, "Tire", Vector3.zero,
					new Vector3(WheelRadius * 2f, 0.15f, WheelRadius * 2f), Quaternion.Euler(0f, 0f, 90f), tire, visual);
				// rim nut on the outboard side
				Visual(PrimitiveType.Cube, "Rim", new Vector3(Mathf.Sign(x) * 0.1f, 0f, 0f),
					new Vector3(0.1f, 0.45f, 0.1f), Quaternion.identity, rim, visual);
			}
			// Each collider is stored together with its visual.
			_wheels.Add((wc, visual));
			return wc;
		}

		private static Material MakeMat(Color c)
		{
			// Returns null if HDRP/Lit is not available.
			var sh = Shader.Find("HDRP/Lit");
			if (sh == null) return null;
			var m = new Material(sh);
			// Both the HDRP base colour and the standard colour property are set.
			m.SetColor("_BaseColor", c);
			m.color = c;
			return m;
		}

		internal void ResetTo(Vector3 pos, Quaternion rot)
		{
			// The local player is taken out first, and any error from restoring the arms is
			// ignored so the reset still finishes.
			ForceExitLocal();
			try { RestoreArms(); } catch { }
			if (MagnetAttached) DetachFromMagnet();
			// Velocities are zeroed only on a non-kinematic body.
			if (!_rb.isKinematic) { _rb.velocity = Vector3.zero; _rb.angularVelocity = Vector3.zero; }
			// Both the rigidbody and the transform are set, so the move shows at once instead of
			// waiting for the next physics step.
			_rb.position = pos; _rb.rotation = rot;
			transform.SetPositionAndRotation(pos, rot);
			// The network target is set to the new pose with zero motion, so it holds no old
			// position or velocity.
			_netPos = pos; _netRot = rot; _netVel = Vector3.zero; _netAngVel = Vector3.zero;
			_netTime = Time.time;
			_steeringInput = 0f;
		}
	}
}
