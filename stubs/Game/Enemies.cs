// Stand-in for the game's enemies: EnemyAI with its type data, health, stun timer and the noises it hears (recorded), the collision relay that takes hits, and the giant and dog whose player-collision grabs the plugin patches.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum EnemySize { Small, Medium, Giant }
public class EnemyType : ScriptableObject { public string enemyName; public EnemySize EnemySize; public bool canDie = true; public float stunTimeMultiplier = 1f; }

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public bool isEnemyDead, movingTowardsTargetPlayer;
    public int enemyHP = 3, currentBehaviourStateIndex;
    public float stunNormalizedTimer;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    // Last noise heard (DetectNoise), for tests.
    public float lastNoiseLoudness;
    public int lastNoiseID = -1;
    /// <summary>
    /// Only counts the stun timer down; the game's EnemyAI.Update also runs the enemy's movement,
    /// targeting and AI interval.
    /// </summary>
    public virtual void Update() { if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnCollideWithPlayer(Collider other) { }
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { lastNoiseLoudness = noiseLoudness; lastNoiseID = noiseID; }
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && (enemyType == null || enemyType.canDie)) KillEnemyOnOwnerClient();
    }
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) { if (enemyType == null || enemyType.canDie) KillEnemy(overrideDestroy); }
    public virtual void KillEnemy(bool destroy = false) { isEnemyDead = true; inSpecialAnimationWithPlayer = null; if (agent != null) agent.enabled = false; if (destroy) Destroy(gameObject); }
    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead) return;
        stunNormalizedTimer = setToStunned ? setToStunTime * (enemyType != null ? enemyType.stunTimeMultiplier : 1f) : 0f;
    }
    public void SwitchToBehaviourState(int stateIndex) { currentBehaviourStateIndex = stateIndex; }
    // A grab needs a living player touched and, for a grabber with eyes, in unobstructed sight.
    protected PlayerControllerB GrabbablePlayer(Collider other, Transform eye, bool needSight)
    {
        PlayerControllerB p = other != null ? other.GetComponent<PlayerControllerB>() : null;
        if (p == null || p.isPlayerDead || isEnemyDead || inSpecialAnimationWithPlayer != null || stunNormalizedTimer > 0f) return null;
        if (!needSight) return p;
        Vector3 from = eye != null ? eye.position : transform.position + Vector3.up;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 0x901;
        return Physics.Linecast(from, p.transform.position + Vector3.up, mask, QueryTriggerInteraction.Ignore) ? null : p;
    }
}

// On the enemy's child colliders: takes hits for the enemy and relays player contact.
public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;
    void OnTriggerStay(Collider other) { if (mainScript != null && other != null && other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other); }
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript == null) return false;
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class ForestGiantAI : EnemyAI
{
    public Transform eye;
    public PlayerControllerB chasingPlayer;
    private float[] playerStealthMeters = new float[4];
    /// <summary>
    /// Here a grab only sets inSpecialAnimationWithPlayer; the game's giant goes on to pick up and
    /// kill the player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public override void OnCollideWithPlayer(Collider other) { PlayerControllerB p = GrabbablePlayer(other, eye, true); if (p != null) inSpecialAnimationWithPlayer = p; }
    private void ReactToNoise(float distanceToNoise, Vector3 noisePosition) { }
    public void BeginChasingNewPlayerServerRpc(int playerId)
    {
        StartOfRound r = StartOfRound.Instance;
        if (r == null || playerId < 0 || playerId >= r.allPlayerScripts.Length) return;
        chasingPlayer = r.allPlayerScripts[playerId];
        SwitchToBehaviourState(1);
    }
}
/// <summary>
/// Here contact only sets inSpecialAnimationWithPlayer; the game's dog kills the player it touches.
/// </summary>
public class MouthDogAI : EnemyAI { [MethodImpl(MethodImplOptions.NoInlining)] public override void OnCollideWithPlayer(Collider other) { PlayerControllerB p = GrabbablePlayer(other, null, false); if (p != null) inSpecialAnimationWithPlayer = p; } }
