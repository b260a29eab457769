// Stand-in for the game's vehicle (the Cruiser) and its interact triggers (a player's pull flips a two-state switch): fields that hold the handling values, parts, clips and audio sources the plugin copies; nothing drives.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class VehicleController : NetworkBehaviour
{
    public bool carDestroyed;
    public Rigidbody mainRigidbody;
    public float EngineTorque, carAcceleration, idleSpeed, steeringWheelTurnSpeed, stability, speed, turboBoostForce, turboBoostUpwardForce, jumpForce, carReactToPlayerHitMultiplier = 1000f, radioSignalTurbulence = 1f;
    public WheelCollider FrontLeftWheel, BackLeftWheel;
    public AudioSource engineAudio1, engineAudio2, rollingAudio, tireAudio, hornAudio, radioAudio, radioInterference, extremeStressAudio;
    public AudioClip engineRun, engineRun2, engineRev, engineStartSuccessful, headlightsToggleSFX, jumpInCarSFX, removeKey, twistKey, sitDown;
    public AudioClip[] gearStickAudios, radioClips, minCollisions, medCollisions, maxCollisions, obstacleCollisions;
    public GameObject headlightsContainer, startKeyIgnitionTrigger, removeKeyIgnitionTrigger;
    public Material windshieldBrokenMat;
    public Animator steeringWheelAnimator, gearStickAnimator;
    public InteractTrigger driverSeatTrigger, passengerSeatTrigger, driverSideDoorTrigger;
    public AnimatedObjectTrigger driverSideDoor;
    private bool radioOn;
    private string[] carTooltips = { "Gas pedal: [W]", "Brake: [S]", "Boost: [Space]" };
    private int exitCarLayerMask = 0x901;
    private float chanceToStartIgnition = 20f;
    private AudioClip carHoodOpenSFX, carHoodCloseSFX;
    private Transform ignitionNotTurnedPosition, ignitionTurnedPosition;
    private MeshRenderer keyObject;
    private Vector3 positionOffset, rotationOffset;
}
public class InteractTrigger : MonoBehaviour
{
    public string hoverTip, animationString, stopAnimationString;
    public Sprite hoverIcon;
    public Transform playerPositionNode;
    public bool stopAnimationManually, clampLooking, setVehicleAnimation, hidePlayerItem, holdInteraction;
    public float minVerticalClamp, maxVerticalClamp, horizontalClamp, timeToHold;
}
// A two-state switch (door, lever): boolValue flips, and SetInitialState applies initialBoolState.
public class AnimatedObjectTrigger : MonoBehaviour
{
    // A player pulls the switch: boolValue flips, and the ship's magnet lever turns the magnet with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        boolValue = !boolValue;
        if (triggerAnimator != null && !string.IsNullOrEmpty(animationString)) triggerAnimator.SetBool(animationString, boolValue);
        if (StartOfRound.Instance != null && StartOfRound.Instance.magnetLever == this) StartOfRound.Instance.magnetOn = boolValue;
    }
    public Animator triggerAnimator;
    public string animationString;
    public bool boolValue, initialBoolState, setInitialState;
    public AudioSource thisAudioSource;
    public AudioClip[] boolTrueAudios = new AudioClip[0], boolFalseAudios = new AudioClip[0], secondaryAudios = new AudioClip[0];
    public void SetInitialState() { boolValue = initialBoolState; if (triggerAnimator != null && !string.IsNullOrEmpty(animationString)) triggerAnimator.SetBool(animationString, boolValue); }
}
