/*
 * Holds the truck controller's shared state and a voice patch. The state covers wheel, collider,
 * seat, door and cargo records, fixed query buffers, reflected private game members, and
 * local-space offsets for the gun, lights, panel and cargo areas. VoicePatch wraps
 * StartOfRound.UpdatePlayerVoiceEffects. Its Prefix sets the local player's holdingWalkieTalkie to
 * true when the current truck's WalkieListening accepts that player, so the game's voice pass runs
 * with that flag. Its Postfix clears the flag again and sets each other living player who is
 * speaking into a walkie-talkie and is InTruck back to plain 3D voice.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        readonly Dictionary<PlayerControllerB, RemoteReach> _remoteReach = new Dictionary<PlayerControllerB, RemoteReach>();
        readonly Dictionary<PlayerControllerB, Vector2> _remoteLook = new Dictionary<PlayerControllerB, Vector2>();
        /// <summary>
        /// Starts at (999, 999) rather than zero, so a zero look vector never equals the initial
        /// value.
        /// </summary>
        Vector2 _lastLookSent = new Vector2(999, 999);
        readonly List<(WheelCollider wc, Transform mesh)> _wheels = new List<(WheelCollider, Transform)>();
        readonly List<Collider> _colliders = new List<Collider>();
        Quaternion _gearStickRest = Quaternion.identity, _steeringRest = Quaternion.identity;
        /// <summary>
        /// Close to unit length: 0.335² + 0.942² ≈ 0.9996.
        /// </summary>
        static readonly Vector3 SteeringAxis = new Vector3(0, -0.335f, 0.942f);
        /// <summary>
        /// Holds six velocity samples in a fixed-size array.
        /// </summary>
        readonly Vector3[] _velHistory = new Vector3[6];
        bool _gearDirectionUp = true;
        /// <summary>
        /// Starts at -10 s, which is well before any real Time value.
        /// </summary>
        float _lastShiftTime = -10f;
        float _gearAnim = 1f;
        /// <summary>
        /// Static, so every truck instance shares one name table.
        /// </summary>
        static readonly Dictionary<string, string> ThirdPersonNames = new Dictionary<string, string>();

        internal Quaternion TwistL = Quaternion.identity, TwistR = Quaternion.identity;
        /// <summary>
        /// These AccessTools lookups run once when the type loads. Each FieldInfo is null if the
        /// game type has no field with that name.
        /// </summary>
        static readonly FieldInfo FJumping = AccessTools.Field(typeof(PlayerControllerB), "isJumping");
        static readonly FieldInfo FFallJump = AccessTools.Field(typeof(PlayerControllerB), "isFallingFromJump");
        static readonly FieldInfo FFallNoJump = AccessTools.Field(typeof(PlayerControllerB), "isFallingNoJump");
        static readonly FieldInfo FJumpCo = AccessTools.Field(typeof(PlayerControllerB), "jumpCoroutine");
        static readonly string[] StandingOff = { "Jumping", "FallNoJump", "crouching", "Walking", "Sprinting", "Sideways", "hinderedMovement" };

        /// <summary>
        /// A non-allocating overlap query that writes into this buffer can return at most 24
        /// colliders; any further hits are dropped.
        /// </summary>
        readonly Collider[] _enemyHits = new Collider[24];
        readonly Dictionary<EnemyAI, float> _enemyBumpAt = new Dictionary<EnemyAI, float>();
        Quaternion _wiperLRest = Quaternion.identity, _wiperRRest = Quaternion.identity;
        float _wiperAngle = 90f;
        static readonly Vector3 WindshieldAxis = new Vector3(0, 0, 1);
        float _sigQ = 3f, _sigThr = 90f, _sigTurb = 1f;
        int _sentSig = -1;
        static readonly FieldInfo _fRadioOn = AccessTools.Field(typeof(VehicleController), "radioOn");
        static readonly FieldInfo FInteractMask = AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask");
        /// <summary>
        /// Static ray buffers are shared by every instance and reused on each query instead of
        /// being allocated per call.
        /// </summary>
        static readonly RaycastHit[] ItemBuf = new RaycastHit[8];
        /// <summary>
        /// Caches each Animator's parameter names so they are gathered once per Animator.
        /// </summary>
        static readonly Dictionary<Animator, HashSet<string>> AnimParams = new Dictionary<Animator, HashSet<string>>();
        static readonly RaycastHit[] StepBuf = new RaycastHit[16];
        static readonly FieldInfo FStealth = AccessTools.Field(typeof(ForestGiantAI), "playerStealthMeters");

        readonly List<Tracer> _tracers = new List<Tracer>();
        /// <summary>
        /// Keyed by UnityEngine.Object, so one entry can track an enemy, a player or any other hit
        /// object.
        /// </summary>
        readonly Dictionary<UnityEngine.Object, float> _dmgAcc = new Dictionary<UnityEngine.Object, float>();
        readonly Dictionary<UnityEngine.Object, float> _flinchAt = new Dictionary<UnityEngine.Object, float>();
        static readonly Vector3 MuzzleLocal = new Vector3(0.0272f, 0.3207f, 1.109f);
        static readonly Vector3 EjectLocal = new Vector3(0.09f, 0.27f, -0.12f);
        static readonly Vector3 GunTrunnion = new Vector3(0f, 0.263f, -0.006f);
        /// <summary>
        /// Normalized once at type load. The small x and y parts tilt the bore slightly off the
        /// straight +z axis.
        /// </summary>
        static readonly Vector3 GunBore = new Vector3(0.022f, 0.026f, 1f).normalized;
        static readonly FieldInfo FCameraUp = AccessTools.Field(typeof(PlayerControllerB), "cameraUp");
        static readonly RaycastHit[] RayBuf = new RaycastHit[64];
        static readonly RaycastHit[] ShotBuf = new RaycastHit[64];

        readonly List<Casing> _casings = new List<Casing>();
        readonly List<AudioClip> _casingClips = new List<AudioClip>();
        int _lastCasingClip = -1;
        float _burstStart = -1f, _nextCasingSound = -1f, _casingTailAt = -1f;
        readonly Dictionary<ulong, float> _aggroAt = new Dictionary<ulong, float>();

        class RemoteReach { public string Key; public float Until; public bool Left; }
        class Tracer { public LineRenderer L; public Vector3 From, To; public float T0, Len; public bool On; }
        class Casing { public Transform T; public Vector3 V, Spin; public float Die; public int Bounces; public bool On; }

        /// <summary>
        /// Orders raycast hits nearest first, which suits sorting the unordered results of a
        /// RaycastNonAlloc buffer. For example, hits at 5 m and 2 m sort as 2 m, then 5 m.
        /// </summary>
        sealed class HitDistance : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }
        }
        /// <summary>
        /// A single static instance is reused, so sorting allocates no comparer.
        /// </summary>
        static readonly HitDistance ByDistance = new HitDistance();
        static readonly Collider[] SoftBuf = new Collider[16];

        Quaternion _hatchRest = Quaternion.identity;
        float _handlePullT = -10f;
        /// <summary>
        /// Readable from outside the class but written only inside it.
        /// </summary>
        internal Quaternion GunTwist { get; private set; } = Quaternion.identity;
        int _gunnerSeat = -1;
        int _lastSeatBeforeGunner = 2;
        float _knobAngle = -60f;

        readonly List<Material> _panelMats = new List<Material>();
        readonly List<Color> _panelBase = new List<Color>();
        readonly List<(Renderer r, Material[] baseMats, Material[] litMats)> _panelRenderers = new List<(Renderer, Material[], Material[])>();
        float _panelLevel = -1f;
        float _monBaseSize = -1f;
        Quaternion _netRot = Quaternion.identity;
        bool _wasOwner = true;
        internal bool MonitorPower { get; private set; } = true;
        /// <summary>
        /// The two headlamp points mirror each other across x = 0 (±0.833). In these local vectors
        /// +y points toward the front and z points up, because the tail points sit at y = -2.055.
        /// </summary>
        static readonly Vector3[] HeadLens = {
            new Vector3(-0.833f, 2.016f, 0.84f), new Vector3(0.833f, 2.016f, 0.84f) };
        static readonly Vector3[] TailLens = {
            new Vector3(-0.727f, -2.055f, 0.79f), new Vector3(0.727f, -2.055f, 0.79f) };
        readonly List<Renderer> _headLensR = new List<Renderer>();
        readonly List<Renderer> _tailLensR = new List<Renderer>();
        readonly List<Light> _tailLights = new List<Light>();
        internal enum LightMode { Off, Service, Blackout }
        /// <summary>
        /// The value -1 matches no member (Off = 0, Service = 1, Blackout = 2), so the first
        /// comparison against any real mode finds a difference.
        /// </summary>
        LightMode _lampState = (LightMode)(-1);
        readonly List<GameObject> _cabinLights = new List<GameObject>();

        internal bool UseLeftHand = true;
        readonly HashSet<string> _params = new HashSet<string>();

        /// <summary>
        /// The three lever arrays are parallel: index i in each one refers to the same lever.
        /// </summary>
        readonly Transform[] _panelLever = new Transform[3];
        readonly Quaternion[] _panelLeverRest = new Quaternion[3];
        readonly float[] _panelLeverAnim = new float[3];
        static readonly Vector3 MonitorCenter = new Vector3(-0.65f, -0.1f, 1.33f);
        static readonly Vector3 MonitorSize = new Vector3(0.28f, 0.10f, 0.27f);
        static readonly Vector3 ScreenCenter = new Vector3(-0.65f, -0.0985f, 1.348f);
        /// <summary>
        /// Close to unit length: 0.227² + 0.974² ≈ 1.0002.
        /// </summary>
        static readonly Vector3 PanelAxis = new Vector3(0, -0.227f, 0.974f);
        static readonly System.Reflection.FieldInfo FRadarTargets = AccessTools.Field(typeof(ManualCameraRenderer), "radarTargets");
        static readonly System.Reflection.FieldInfo FNearPlane = AccessTools.Field(typeof(ManualCameraRenderer), "cameraNearPlane");
        static readonly System.Reflection.FieldInfo FFarPlane = AccessTools.Field(typeof(ManualCameraRenderer), "cameraFarPlane");
        readonly List<MeshRenderer> _enemyMarks = new List<MeshRenderer>();
        /// <summary>
        /// Both tables are in ascending x order. The three bottom values are evenly spaced 0.078
        /// apart (-0.722, -0.644, -0.566).
        /// </summary>
        static readonly float[] TopSwX = { -0.753f, -0.73f, -0.704f, -0.661f, -0.62f, -0.593f, -0.57f, -0.545f };
        static readonly float[] BotSwX = { -0.722f, -0.644f, -0.566f };
        static readonly MethodInfo _setInElevator = AccessTools.Method(typeof(PlayerControllerB), "SetItemInElevator");

        class Door
        {
            public string Name;
            public Transform T;
            public bool Left;
            public bool Open;
            public float Angle;
            public Vector3 BoxCenter, BoxSize;
            public AudioSource Audio;
            public Collider Col;
        }
        /// <summary>
        /// A seat with Standing set is separate from IsDriver. HasRoot says whether RootLocal holds
        /// a usable offset.
        /// </summary>
        class Seat
        {
            public string Name;
            public int Door;
            public bool IsDriver;
            public bool Standing;
            public Vector3 Eye, Exit;
            public Vector3 BoxCenter, BoxSize;
            public PlayerControllerB Occupant;
            public bool HasRoot;
            public Vector3 RootLocal;
        }
        readonly List<Door> _doors = new List<Door>();
        readonly List<Seat> _seats = new List<Seat>();
        readonly List<Collider> _ignoredPlayerColliders = new List<Collider>();
        int _localSeat = -1;
        float _holdTime = 0.7f;
        float _standEyeHeight = 2.2f;
        /// <summary>
        /// Two separate per-player lists of colliders, one held in each dictionary.
        /// </summary>
        readonly Dictionary<PlayerControllerB, List<Collider>> _bodyIgnored = new Dictionary<PlayerControllerB, List<Collider>>();
        readonly Dictionary<PlayerControllerB, List<Collider>> _walkIgnored = new Dictionary<PlayerControllerB, List<Collider>>();
        float _sendHomeAt = -100f;
        /// <summary>
        /// Default 0.5 m and 0.3 m cubes at the origin, used until other values are assigned.
        /// </summary>
        Bounds _lidBounds = new Bounds(Vector3.zero, Vector3.one * 0.5f);
        Bounds _tailBounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);
        Quaternion _trunkRest = Quaternion.identity, _tailRest = Quaternion.identity;

        /// <summary>
        /// Outside is a separate flag from LocalPos and LocalRot, which store the item's pose
        /// relative to the truck.
        /// </summary>
        class CargoItem
        {
            public GrabbableObject Item;
            public Vector3 LocalPos;
            public Quaternion LocalRot;
            public float Since;
            public List<Collider> Cols;
            public bool Outside;
        }
        readonly List<CargoItem> _cargo = new List<CargoItem>();
        /// <summary>
        /// Uses the same local axes as the lamp offsets, where negative y is toward the rear. The
        /// cargo box therefore centers 1.72 m behind the origin and 0.85 m up.
        /// </summary>
        static readonly Vector3 CargoCenter = new Vector3(0, -1.72f, 0.85f);
        static readonly Vector3 CargoSize = new Vector3(1.9f, 1.05f, 0.9f);
        static readonly Vector3 TrunkHandleCenter = new Vector3(0, -2.1f, 1.1f);
        static readonly Vector3 TrunkHandleSize = new Vector3(1.9f, 0.30f, 0.26f);
        static readonly Vector3 TailgateCenter = new Vector3(0, -2.07f, 0.79f);
        static readonly Vector3 TailgateSize = new Vector3(1.2f, 0.22f, 0.38f);

        /// <summary>
        /// Fixed buffers of 64, 96 and 16 entries cap how many results each non-allocating physics
        /// query can return.
        /// </summary>
        readonly Collider[] _adoptHits = new Collider[64];
        readonly Collider[] _onTopHits = new Collider[96];
        readonly RaycastHit[] _downHits = new RaycastHit[16];
        readonly HashSet<Collider> _ownCols = new HashSet<Collider>();
        int _ownColsCount = -1;
        readonly List<Collider> _walkColliders = new List<Collider>();
        readonly List<Vector3> _brokenTrees = new List<Vector3>();

        Quaternion _magLocalRot = Quaternion.identity;
        float _magnetPulledAt = -100f;

        float _roundStartAt = -100f;
        bool _wasInShipPhase = true;

        readonly HashSet<ulong> _wtIntercom = new HashSet<ulong>();
        readonly Dictionary<ulong, bool> _wtSeenTalking = new Dictionary<ulong, bool>();

        /// <summary>
        /// Adds one shell box to transform and _walkRoot and passes walkOnly through. The y and z
        /// size arguments are swapped before scaling by S. For example, HullBox(…, 1, 2, 3) builds a
        /// size of (1, 3, 2) * S.
        /// </summary>
        void HullBox(float cx, float cy, float cz, float sx, float sy, float sz, bool walkOnly = false)
        {
            ShellBox(transform, _walkRoot, L(cx, cy, cz), new Vector3(sx, sz, sy) * S,
                Quaternion.identity, walkOnly);
        }

        /// <summary>
        /// Harmony patch on StartOfRound.UpdatePlayerVoiceEffects. Prefix and Postfix bracket the
        /// method and pass __state between them.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "UpdatePlayerVoiceEffects")]
        internal static class VoicePatch
        {
            /// <summary>
            /// __state is true only when this Prefix set the flag itself. If the listener was
            /// already holding a walkie-talkie, the flag is left alone, and Postfix will not clear
            /// it later.
            /// </summary>
            static void Prefix(out bool __state)
            {
                __state = false;
                TruckController truck = Current;
                PlayerControllerB listener = LocalListener();
                // Returns without any change when there is no truck, no living local player, a
                // walkie-talkie already held, or WalkieListening rejects the listener.
                if (truck == null || listener == null || listener.holdingWalkieTalkie || !truck.WalkieListening(listener))
                    return;
                listener.holdingWalkieTalkie = true;
                __state = true;
            }

            /// <summary>
            /// Runs after the game's voice pass and undoes only the change that Prefix made.
            /// </summary>
            static void Postfix(bool __state)
            {
                PlayerControllerB listener = LocalListener();
                if (!__state || listener == null)
                    return;
                // The flag is cleared before the truck and round checks, so it is restored even
                // when the truck is gone.
                listener.holdingWalkieTalkie = false;
                TruckController truck = Current;
                StartOfRound round = StartOfRound.Instance;
                if (truck == null || round == null)
                    return;
                foreach (PlayerControllerB other in round.allPlayerScripts)
                {
                    // Skips null entries, the listener, and dead players. A voice is changed only
                    // for players who are talking into a walkie-talkie and are InTruck.
                    if (other != null && other != listener && !other.isPlayerDead
                        && other.speakingToWalkieTalkie && truck.InTruck(other))
                        NormalVoice(other);
                }
            }

            /// <summary>
            /// Returns null when there is no network manager or local player, and also when the
            /// local player is dead. Both patch methods then do nothing.
            /// </summary>
            static PlayerControllerB LocalListener()
            {
                PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                return local == null || local.isPlayerDead ? null : local;
            }

            /// <summary>
            /// Forces one player's voice source back to positional voice. Any exception is
            /// swallowed, so one bad player entry cannot break the rest of the loop.
            /// </summary>
            static void NormalVoice(PlayerControllerB p)
            {
                try
                {
                    AudioSource src = p.currentVoiceChatAudioSource;
                    if (src == null)
                        return;
                    AudioHighPassFilter highPass = src.GetComponent<AudioHighPassFilter>();
                    if (highPass != null)
                        highPass.enabled = false;
                    AudioLowPassFilter lowPass = src.GetComponent<AudioLowPassFilter>();
                    if (lowPass != null)
                    {
                        // The low-pass filter is kept on, with resonance Q set to 1.
                        lowPass.enabled = true;
                        lowPass.lowpassResonanceQ = 1f;
                    }
                    OccludeAudio occlude = src.GetComponent<OccludeAudio>();
                    if (occlude != null)
                    {
                        occlude.enabled = true;
                        // Occlusion stays enabled, and its low-pass override follows whether an
                        // enemy is muffling the voice.
                        occlude.overridingLowPass = p.voiceMuffledByEnemy;
                    }
                    // A spatial blend of 1 makes the voice fully 3D, and a pan of 0 centers it.
                    src.spatialBlend = 1f;
                    src.panStereo = 0f;
                    src.bypassListenerEffects = false;
                    src.bypassEffects = false;
                    if (p.currentVoiceChatIngameSettings != null)
                        p.currentVoiceChatIngameSettings.set2D = false;
                    SoundManager sound = SoundManager.Instance;
                    // The bounds check skips any player whose client id has no mixer. For example,
                    // client id 4 with 4 mixers (indices 0 to 3) keeps its current output group.
                    if (sound != null && sound.playerVoiceMixers != null && (int)p.playerClientId < sound.playerVoiceMixers.Length)
                        src.outputAudioMixerGroup = sound.playerVoiceMixers[p.playerClientId];
                }
                catch { }
            }
        }

        struct HomeSpot { public ulong Id; public Vector3 Pos; public float Yaw; }

        enum Gear { Park, Drive, Reverse }

        internal enum EngineSwitch { Stop, Off = Stop, Run, Start }

        internal struct Target
        {
            public TargetKind Kind;
            public int Index;
            public string Tip;
            public Sprite Icon;
        }
    }
}
