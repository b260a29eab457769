// Stand-in for the game's player controller: fields the plugin reads and writes, damage and death, dropping the held item, teleporting, and the patched methods as plain bodies.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public string playerUsername = "Player";
        public int health = 100;
        public float grabDistance = 3f, fallValue, fallValueUncapped, horizontalClamp, minVerticalClamp, maxVerticalClamp, ladderCameraHorizontal;
        public bool isPlayerControlled, isPlayerDead, isInHangarShipRoom, isInElevator, inVehicleAnimation, isCrouching, clampLooking, disableLookInput, holdingWalkieTalkie, speakingToWalkieTalkie,
            inSpecialInteractAnimation, inTerminalMenu, isClimbingLadder, isGrabbingObjectAnimation, isHoldingObject, isInsideFactory, isTypingChat, voiceMuffledByEnemy;
        public Vector2 moveInputVector;
        public Transform rightArmProceduralTarget;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public CharacterController thisController;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public AudioSource movementAudio, currentVoiceChatAudioSource;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;
        public QuickMenuManager quickMenuManager;
        public DeadBodyInfo deadBody;
        public EnemyAI inAnimationWithEnemy;
        public ChainIKConstraint rightArmRigSecondaryLocal, leftArmRigSecondaryLocal;
        public Rig rightArmProceduralRig;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public CauseOfDeath lastCauseOfDeath;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Crouch(bool crouch) { isCrouching = crouch; }
        [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // Only lowers health, records the cause and at zero marks the player dead; the game's
            // version also plays sounds, syncs over the network and kills through KillPlayer,
            // which leaves a body, so deadBody is never set here.
            if (isPlayerDead) return;
            health -= damageNumber;
            lastCauseOfDeath = causeOfDeath;
            if (health <= 0) { health = 0; isPlayerDead = true; isPlayerControlled = false; }
        }
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject g = currentlyHeldObjectServer;
            if (g == null) return;
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == g) ItemSlots[i] = null;
            g.isHeld = false; g.playerHeldBy = null;
            g.transform.SetParent(null);
            if (placeObject) g.transform.position = placePosition;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }
        /// <summary>
        /// Only moves the transform; withRotation, rot and the other flags are ignored.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) { transform.position = pos; }
        public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false) { inSpecialInteractAnimation = specialAnimation; }
    }
}
