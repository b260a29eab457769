// Stand-in for the game's round/ship managers: StartOfRound, RoundManager (enemy list, audible noise heard by enemies in range, tree removal), GameNetworkManager, the dropship, the ship's map screen, the voice pass (walkie radio or in-place voice), the storm's metal-object targeting; they hold state, nothing is rendered.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Transform elevatorTransform, magnetPoint, middleOfShipNode;
    public Collider shipInnerRoomBounds;
    public AnimatedObjectTrigger magnetLever;
    public ManualCameraRenderer mapScreen;
    public bool inShipPhase = true, shipHasLanded, magnetOn, isObjectAttachedToMagnet;
    // Default, Room and Colliders layers (0, 8, 11); the second adds Players (3).
    public int collidersAndRoomMaskAndDefault = 0x901, collidersRoomMaskDefaultAndPlayers = 0x909;
    private Dissonance.DissonanceComms voiceChatModule;
    void Awake() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadShipGrabbableItems() { }
    // The voice pass: a listener holding a walkie hears each player talking into one as radio (2D, high-passed);
    // everyone else is heard in place (3D, no high-pass).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerVoiceEffects()
    {
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null) return;
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p == null || p == me || p.currentVoiceChatAudioSource == null) continue;
            bool radio = me.holdingWalkieTalkie && p.speakingToWalkieTalkie;
            p.currentVoiceChatAudioSource.spatialBlend = radio ? 0f : 1f;
            AudioHighPassFilter hp = p.currentVoiceChatAudioSource.GetComponent<AudioHighPassFilter>();
            if (hp != null) hp.enabled = radio;
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    void Awake() { Instance = this; }
    // Every living enemy (spawned list and scene) within noiseRange hears the noise; a closed ship halves the range.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        var all = new HashSet<EnemyAI>(SpawnedEnemies); all.UnionWith(FindObjectsOfType<EnemyAI>());
        foreach (EnemyAI e in all)
            if (e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, noisePosition) <= noiseRange)
                e.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
    // Destroys the trees (objects with a TerrainObstacleTrigger) within 4 m.
    public void DestroyTreeOnLocalClient(Vector3 pos)
    {
        foreach (Collider c in Physics.OverlapSphere(pos, 4f, ~0, QueryTriggerInteraction.Collide))
            if (c != null && c.GetComponent<TerrainObstacleTrigger>() != null) Destroy(c.gameObject);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;
    void Awake() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SaveGameValues() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetSavedGameValues() { }
}

public class ItemDropship : NetworkBehaviour
{
    public Transform deliverVehiclePoint;
    public float shipTimer;
    public bool deliveringOrder, deliveringVehicle, untetheredVehicle;
    // Once the ship has landed, a vehicle ordered at the terminal comes down with the dropship.
    void Update()
    {
        Terminal t = FindObjectOfType<Terminal>();
        if (!deliveringVehicle && StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded && t != null && t.vehicleInDropship) DeliverVehicleOnServer();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DeliverVehicleOnServer() { deliveringVehicle = true; deliveringOrder = true; shipTimer = 0f; DeliverVehicleClientRpc(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DeliverVehicleClientRpc() { }
}

public class ElevatorAnimationEvents : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void ElevatorFullyRunning() { }
}

public class HangarShipDoor : NetworkBehaviour { }

public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam, mapCamera;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    private float cameraNearPlane = -2.47f, cameraFarPlane = 7.52f;
}

[System.Serializable]
public class TransformAndName
{
    public Transform transform;
    public string name;
    public TransformAndName(Transform newTransform, string newName) { transform = newTransform; name = newName; }
}

// The storm: conductive items on the ground are listed; every strikeInterval seconds one is targeted and warned.
public class StormyWeather : MonoBehaviour
{
    private List<GrabbableObject> metalObjects = new List<GrabbableObject>();
    private GrabbableObject targetingMetalObject, setStaticGrabbableObject;
    private GameObject setStaticToObject;
    private Component staticElectricityParticle;
    public float strikeInterval = 5f;
    private float timeAtLastStrike;
    void OnEnable()
    {
        metalObjects.Clear();
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
            if (g.itemProperties != null && g.itemProperties.isConductiveMetal) metalObjects.Add(g);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (targetingMetalObject != null || metalObjects.Count == 0 || Time.time - timeAtLastStrike < strikeInterval) return;
        timeAtLastStrike = Time.time;
        GrabbableObject g = metalObjects[Random.Range(0, metalObjects.Count)];
        if (g == null || g.isInShipRoom) return;
        targetingMetalObject = g;
        SetStaticElectricityWarning(g.NetworkObject, 1.5f);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStaticElectricityWarning(NetworkObject warningObject, float particleTime)
    {
        setStaticToObject = warningObject != null ? warningObject.gameObject : null;
        setStaticGrabbableObject = warningObject != null ? warningObject.GetComponent<GrabbableObject>() : null;
    }
}
