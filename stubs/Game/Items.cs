// Stand-in for the game's items: Item data, GrabbableObject with its drop/landing helpers, the item kinds whose clips the plugin borrows, the stun grenade's and landmine's explosions (real effects on enemies in range), the turret, and IHittable.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName, grabAnim = "HoldOneHanded";
    public bool isScrap, isConductiveMetal;
    public float verticalOffset;
    public Vector3 restingRotation;
    public AudioClip dropSFX;
}

public interface IHittable { bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1); }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool grabbable = true, isHeld, isPocketed, isHeldByEnemy, deactivated, isInShipRoom, isInElevator, hasHitGround, reachedFloorTarget;
    public Vector3 targetFloorPosition, startFallingPosition;
    public float fallTime;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        Vector3 p = startPosition == Vector3.zero ? transform.position : startPosition;
        if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 80f)) return hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        return p;
    }
    public void EnableItemMeshes(bool enable) { foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = enable; }
    // Plays the drop clip, marks the item landed and makes a small noise.
    public void PlayDropSFX()
    {
        AudioSource a = GetComponent<AudioSource>();
        if (a != null && itemProperties != null && itemProperties.dropSFX != null) a.PlayOneShot(itemProperties.dropSFX);
        hasHitGround = true;
        if (RoundManager.Instance != null) RoundManager.Instance.PlayAudibleNoise(transform.position, 8f, 0.5f, 0, isInElevator && StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase);
    }
    public virtual void SetControlTipsForItem() { }
}

public class StunGrenadeItem : GrabbableObject
{
    public AudioClip explodeSFX;
    public GameObject stunGrenadeExplosion;
    // Stuns every living enemy within 12 m for enemyStunTime seconds, and flashes the local player within 15 m:
    // the HUD flash filter rises with closeness (times the multiplier), plus addToFlashSeverity.
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime, float flashSeverityDistanceRolloff = 1f, bool isHeldItem = false, PlayerControllerB playerHeldBy = null, PlayerControllerB playerThrownBy = null, float addToFlashSeverity = 0f)
    {
        // affectAudio, isHeldItem and playerHeldBy are never read, so earsRingingTimer is not set;
        // the game's version makes the local player's ears ring.
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        float d = me != null ? Vector3.Distance(me.transform.position, explosionPosition) : float.MaxValue;
        if (HUDManager.Instance != null && d < 15f)
            HUDManager.Instance.flashFilter = Mathf.Max(HUDManager.Instance.flashFilter, Mathf.Clamp01(1f - d / 15f * flashSeverityDistanceRolloff) * flashSeverityMultiplier + addToFlashSeverity);
        foreach (EnemyAI e in FindObjectsOfType<EnemyAI>())
            if (!e.isEnemyDead && Vector3.Distance(e.transform.position, explosionPosition) < 12f) e.SetEnemyStunned(true, enemyStunTime, playerThrownBy);
    }
}
public class FlashlightItem : GrabbableObject { public AudioClip[] flashlightClips = new AudioClip[0]; public int flashlightTypeID; }
public class ShotgunItem : GrabbableObject { public AudioClip[] gunShootSFX = new AudioClip[0]; }
public class Turret : NetworkBehaviour { public AudioClip firingSFX, turretDeactivate; }

public class Landmine : NetworkBehaviour
{
    // Enemies inside killRange are killed, those inside damageRange are hit for 6.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        // Players are never damaged, and nonLethalDamage, physicsForce, spawnExplosionEffect,
        // overridePrefab and goThroughCar are ignored; the game's explosion also hurts players in
        // range and pushes bodies.
        var done = new HashSet<EnemyAI>();
        foreach (Collider c in Physics.OverlapSphere(explosionPosition, Mathf.Max(killRange, damageRange), ~0, QueryTriggerInteraction.Collide))
        {
            EnemyAICollisionDetect d = c != null ? c.GetComponentInParent<EnemyAICollisionDetect>() : null;
            EnemyAI e = d != null ? d.mainScript : null;
            if (e == null || e.isEnemyDead || !done.Add(e)) continue;
            if (Vector3.Distance(e.transform.position, explosionPosition) < killRange) e.KillEnemyOnOwnerClient();
            else e.HitEnemyOnLocalClient(6, e.transform.position - explosionPosition);
        }
    }
}
