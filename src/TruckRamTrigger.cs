/*
 * Lets the truck hit enemies through a trigger box parented to it. Contacts arrive from Unity's
 * trigger entry and from Sweep, which is called from outside, and both go into Check. Check passes
 * on only when this machine is in charge, the truck is moving fast enough, the enemy is roughly
 * ahead and the one-second per-enemy cooldown has passed. React then kills, bumps or rams the
 * enemy, pushes the truck back and plays a clip. Damage keeps fractional damage per enemy so the
 * game only receives whole points. Instances must come from Attach, which sets the truck and box
 * references.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // Ramming, enemy part.
    //
    // Damage is dealt through a method the game already ships:
    // EnemyAI.HitEnemyOnLocalClient, which plays the enemy's hurt reaction.
    internal class TruckRamTrigger : MonoBehaviour
    {
        TruckController _truck;
        BoxCollider _box;
        /// <summary>
        /// Realtime of the last counted contact per enemy, read by Check for its one-second
        /// cooldown.
        /// </summary>
        readonly Dictionary<EnemyAI, float> _lastHit = new Dictionary<EnemyAI, float>();
        /// <summary>
        /// Fixed result buffer for Sweep, so at most 32 colliders are checked per sweep and any
        /// extra are ignored.
        /// </summary>
        readonly Collider[] _hits = new Collider[32];

        /// <summary>
        /// Parents without keeping world position, so center and size are in the truck's local
        /// space. A negative layer leaves the default layer.
        /// </summary>
        internal static TruckRamTrigger Attach(TruckController truck, Vector3 center, Vector3 size, int layer)
        {
            var go = new GameObject("RamTrigger");
            go.transform.SetParent(truck.transform, false);
            if (layer >= 0) go.layer = layer;

            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = center;
            box.size = size;

            var self = go.AddComponent<TruckRamTrigger>();
            self._truck = truck;
            self._box = box;
            return self;
        }

        void OnTriggerEnter(Collider other) => Check(other);

        // Frame poll of everything on the enemies layer inside the trigger box.
        internal void Sweep()
        {
            if (_box == null) return;

            Transform t = _box.transform;
            Vector3 center = t.TransformPoint(_box.center);
            // Half extents include every parent's scale. For example, size (2,1,4) at scale 1
            // gives (1,0.5,2).
            Vector3 half = Vector3.Scale(_box.size * 0.5f, t.lossyScale);

            // The query includes trigger colliders, and the hit count is capped by the buffer
            // length.
            int n = Physics.OverlapBoxNonAlloc(center, half, _hits, t.rotation, 1 << 19, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++) Check(_hits[i]);
        }

        void Check(Collider other)
        {
            if (_truck == null || other == null || !other.CompareTag("Enemy")) return;

            var detect = other.GetComponent<EnemyAICollisionDetect>();
            var enemy = detect != null ? detect.mainScript : null;
            if (enemy == null || enemy.isEnemyDead) return;

            // A driven truck is handled by its driver's machine; an empty one by the server.
            var local = TruckDebugSpawner.LocalPlayer;
            // With a driver, only the driver's client goes on. With no driver, only the server
            // goes on. With no NetworkManager, no machine does.
            bool notInCharge = _truck.Driver != null ? _truck.Driver != local : NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer;
            if (notInCharge) return;

            Vector3 vel = _truck.AverageVelocity;
            float speed = vel.magnitude;
            if (speed < 1f) return;                                // ignore parked bodies

            // At crawling speed, only count it while the engine runs and a gear other than P is set.
            if (speed < 6f && (!_truck.EngineOn || _truck.GearName == "P")) return;

            // The enemy has to be roughly in the direction of travel.
            if (Vector3.Angle(vel, enemy.transform.position - _truck.transform.position) > 130f) return;

            // Uses unscaled realtime. The stamp is written before any reaction, so a second
            // contact within 1 s is ignored.
            if (_lastHit.TryGetValue(enemy, out float t) && Time.realtimeSinceStartup - t < 1f) return;
            _lastHit[enemy] = Time.realtimeSinceStartup;

            _truck.QuietCrash(0.6f);

            // Giant maps to 2, Medium to 3 and every other size to 1, so React's higher threshold
            // applies to Medium only.
            float sizeClass;
            switch (enemy.enemyType.EnemySize)
            {
                case EnemySize.Giant: sizeClass = 2f; break;
                case EnemySize.Medium: sizeClass = 3f; break;
                default: sizeClass = 1f; break;
            }

            React(enemy, vel, sizeClass);
        }

        readonly Dictionary<EnemyAI, float> _acc = new Dictionary<EnemyAI, float>();

        void Damage(EnemyAI enemy, float cruiserDamage, Vector3 dir, PlayerControllerB hitter, bool sfx, int hitId)
        {
            // Whole points only; the fractional leftover carries between impacts per enemy.
            _acc.TryGetValue(enemy, out float acc);

            // A negative scale counts as 0. For example, 2 × 0.7 = 1.4 deals 1 point and carries
            // 0.4. The next hit gives 1.8, deals 1 and carries 0.8.
            acc += cruiserDamage * Mathf.Max(0f, Plugin.RamDamageScale.Value);
            int whole = Mathf.FloorToInt(acc);
            _acc[enemy] = acc - whole;
            if (whole > 0) enemy.HitEnemyOnLocalClient(whole, dir, hitter, sfx, hitId);

            Plugin.Log.LogInfo($"  -> {whole} damage to {enemy.enemyType.enemyName}.");
        }

        void React(EnemyAI enemy, Vector3 vel, float sizeClass)
        {
            Rigidbody rb = _truck.Body;
            CruiserTuning tune = _truck.Tune;

            Vector3 dir = vel.normalized;
            Vector3 flat = Vector3.Scale(vel, new Vector3(1f, 0f, 1f));

            // An empty truck is handled on the server, where the local player is credited as the
            // hitter.
            PlayerControllerB hitter = _truck.Driver ?? TruckDebugSpawner.LocalPlayer;

            // Horizontal speed decides the case. Medium enemies need 15 m/s to be rammed, and all
            // others need 9 m/s.
            float ramSpeed = sizeClass > 2f ? 15f : 9f;
            if (flat.magnitude < ramSpeed)
            {
                if (sizeClass <= 1f)
                {
                    // A small enemy below the threshold slows the truck by 4 m/s. It is killed
                    // only above 1 m/s horizontal.
                    rb.AddForce(-dir * 4f, ForceMode.VelocityChange);
                    if (flat.magnitude > 1f) enemy.KillEnemyOnOwnerClient();
                    Plugin.Log.LogInfo($"Ran over {enemy.enemyType.enemyName} (small, {flat.magnitude:0.0} m/s).");
                }
                else
                {
                    // Too slow to get through: the truck bounces back.
                    rb.velocity = -dir * 9f;

                    if (flat.magnitude > 2f)
                        Damage(enemy, 2f, dir, hitter, sfx: true, hitId: 331);

                    Plugin.Log.LogInfo($"Bumped {enemy.enemyType.enemyName} ({flat.magnitude:0.0} m/s).");
                }
            }
            else
            {
                // The pushback is HitMultiplier minus 220, floored at 0.
                rb.AddForce(-dir * Mathf.Max(tune.HitMultiplier - 220f, 0f), ForceMode.VelocityChange);
                Damage(enemy, 12f, dir, hitter, sfx: false, hitId: -1);
                Plugin.Log.LogInfo($"Rammed {enemy.enemyType.enemyName} ({flat.magnitude:0.0} m/s).");
            }

            // Collision clip, louder with speed.
            AudioClip[] hit = tune.Vc != null ? tune.Vc.obstacleCollisions : null;
            if (hit != null && hit.Length > 0)
                _truck.PlayOneShot(hit[UnityEngine.Random.Range(0, hit.Length)], Mathf.Clamp(flat.magnitude / 7f, 0.65f, 1f));
        }
    }
}
