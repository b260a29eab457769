/*
 * Gives the truck its colliders and runs its world checks: player collision filtering, tree
 * breaking, hanging on the ship's magnet, removal when left behind, and a voice intercom for
 * occupants. With HollowCabin on, BuildHull swaps the two drive boxes for thin walls kept in
 * _colliders, with twins in _walkColliders. The two lists are set to ignore each other, and
 * IgnoreWalkForWheels makes the wheels ignore the walk list. CheckMagnet picks a hang pose and
 * AttachToMagnet stores it relative to the magnet point; FollowMagnet then moves the kinematic
 * body onto it and calls DetachFromMagnet when the magnet goes off without a hold. The flags
 * _wasInOrbit, _autoOffEaten and _magnetPulledAt, set by TrackRoundStart and MagnetPulledByPlayer
 * (run by MagnetLeverPatch when the local player pulls the ship's magnet lever), decide which
 * switch-offs are held, and WalkieStep and NetIntercom record keyed players in _wtIntercom
 * through SetIntercom, which WalkieCleanup empties.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        /// <summary>
        /// Both drive boxes are added first so the inertia tensor can be read with them in place.
        /// With HollowCabin off they stay as the hull. Otherwise they are destroyed and replaced by
        /// shell walls, door boxes and lid and tailgate shells, and the captured tensor is written
        /// back so the thin walls do not change how the body turns.
        /// </summary>
        private void BuildHull()
        {
            // Drive hitbox: the body and the cab on top of it.
            BoxCollider body = gameObject.AddComponent<BoxCollider>();
            body.center = L(0, 0, 0.8f);
            body.size = new Vector3(2.1f, 0.7f, 4.5f) * S;
            BoxCollider cab = gameObject.AddComponent<BoxCollider>();
            cab.center = L(0, -0.6f, 1.37f);
            cab.size = new Vector3(2f, 0.46f, 3f) * S;
            // Adding colliders recomputes the body's inertia tensor; keep
            // this one and re-assert it once the shell colliders are added.
            _rb.ResetInertiaTensor();
            // Captured right after the two drive boxes are added; in the early-return branch it is
            // not used.
            Vector3 tens = _rb.inertiaTensor;
            Quaternion tensRot = _rb.inertiaTensorRotation;

            // Nothing is added to _walkColliders on this path, and RefreshPlayerCollisions treats
            // a non-empty _walkColliders as a walkable shell.
            if (!Plugin.HollowCabin.Value)
            {
                _colliders.Add(body);
                _colliders.Add(cab);
                return;
            }

            // --- Walkable-through body ---
            // The physics boxes go away and the hull is rebuilt from thin
            // walls, each with a twin on the walk body.
            Object.DestroyImmediate(body);
            Object.DestroyImmediate(cab);
            _walkRoot = WalkBody(transform, "WalkShell");
            HullBox(0f, -0.685f, 0.41f, 1.24f, 3.07f, 0.22f, false); // cabin floor
            foreach (float wx in new float[] { -0.83f, 0.83f })
            {
                HullBox(wx, -2.035f, 0.41f, 0.42f, 0.37f, 0.22f, false); // headers
                HullBox(wx, -0.065f, 0.41f, 0.42f, 1.83f, 0.22f, false); // pillars
            }
            HullBox(0f, 1.605f, 0.885f, 2.1f, 1.51f, 0.53f, false); // cab ceiling
            HullBox(0f, 0.83f, 1.375f, 2.06f, 0.1f, 0.45f, false); // gun step
            HullBox(0f, 0.5775f, 1.6f, 2.06f, 0.605f, 0.1f, false); // ring ledge
            HullBox(0f, -0.9125f, 1.6f, 2.06f, 0.935f, 0.1f, false); // below ring
            foreach (float ox in new float[] { -0.695f, 0.695f })
                HullBox(ox, -0.085f, 1.6f, 0.67f, 0.72f, 0.1f, false); // hatch sides
            // Counts are taken just before the hatch top, so the first entry it appends to each
            // list can be picked out below. For example, with 30 colliders already listed the
            // cover is _colliders[30]. If nothing is appended, the cover fields stay null.
            int hc = _colliders.Count, hw = _walkColliders.Count;
            HullBox(0f, -0.085f, 1.6f, 0.72f, 0.72f, 0.1f, false); // hatch top
            _hatchCover = _colliders.Count > hc ? _colliders[hc] : null;
            _hatchCoverWalk = _walkColliders.Count > hw ? _walkColliders[hw] : null;
            UpdateHatchCover();

            // Cargo box walls.
            foreach (float ox in new float[] { -1.03f, 1.03f })
            {
                HullBox(ox, -1.67f, 0.76f, 0.06f, 1f, 0.48f, false); // planks
                HullBox(ox, 0f, 1.49f, 0.06f, 1.75f, 0.12f, false); // header
                // Scaling the side offset puts the mullion posts further out than the planks:
                // ±1.03 × 1.13 ≈ ±1.164.
                HullBox(ox * 1.13f, -0.06f, 0.27f, 0.24f, 1.6f, 0.08f, true); // mullion posts
            }
            foreach (float ox in new float[] { -0.8f, 0.8f })
                HullBox(ox, -2.18f, 0.76f, 0.4f, 0.12f, 0.48f, false); // firing port sill
            HullBox(0f, -2.18f, 0.535f, 1.2f, 0.12f, 0.03f, false);
            HullBox(0f, -2.36f, 0.3f, 1.8f, 0.3f, 0.08f, true); // ridge column
            // The nested loops place four corner posts, one at each pairing of x ±0.64 with the
            // listed values 0.22 and -0.52.
            foreach (float wx in new float[] { -0.64f, 0.64f })
                foreach (float wz in new float[] { 0.22f, -0.52f })
                    HullBox(wx, wz, 0.645f, 0.46f, 0.5f, 0.1f, true); // corner posts

            HullBox(0f, 0f, 0.57f, 0.32f, 1.4f, 0.1f, true); // shelving

            HullBox(0f, -1.42f, 0.6125f, 1.13f, 1.16f, 0.185f, false); // bench

            // Access ramp: plate and hinge walls.
            const float rampLocalY = -0.6f, rampLocalZ = 0.52f;
            {
                // The plate faces along SwapYZ(b − a) and is centred on the midpoint of a and b, pulled
                // back by half its 0.04 thickness along the ramp's up so its upper face, not its
                // centre, meets that point. Its length is |b − a| plus 0.04. Here b − a = (0,
                // −0.26, 0.185), about 0.319 long before scaling by S.
                Vector3 a = new Vector3(0f, rampLocalY, rampLocalZ);
                Vector3 b = new Vector3(0f, -0.86f, 0.705f);
                Quaternion ramp = Quaternion.LookRotation(
                    SwapYZ(b - a).normalized, Vector3.up);
                Vector3 mid = (a + b) * 0.5f;
                ShellBox(transform, _walkRoot,
                    L(mid.x, mid.y, mid.z) - ramp * Vector3.up * (0.02f * S),
                    new Vector3(1.13f, 0.04f, (b - a).magnitude + 0.04f) * S,
                    ramp, false); // plate
                foreach (float rx in new float[] { -0.78f, 0.78f })
                    HullBox(rx, -1.5f, 1.04f, 0.43f, 1.16f, 0.04f, false); // hinge wall
                // Door colliders, each with a twin on the walk body.
                foreach (Door d in _doors)
                {
                    // Each door gets a box on its own transform that is 0.06 thick whatever
                    // BoxSize.x holds, and it is stored in d.Col. Its twin, on the walk body
                    // WalkBody returns for that door, copies the same centre and size.
                    BoxCollider dc = d.T.gameObject.AddComponent<BoxCollider>();
                    dc.center = d.BoxCenter;
                    dc.size = new Vector3(0.06f, d.BoxSize.y, d.BoxSize.z);
                    _colliders.Add(dc);
                    d.Col = dc;
                    BoxCollider dw = WalkBody(d.T, "WalkDoor").gameObject.AddComponent<BoxCollider>();
                    dw.center = dc.center;
                    dw.size = dc.size;
                    _walkColliders.Add(dw);
                }
                // Trunk lid flap: the shell rides on the lid's own transform.
                if (_trunkLid != null)
                {
                    // The lid plate is centred at 0.6 of lv and runs 0.8 of its length. The two
                    // side walls sit at 0.5 of lv, offset ±0.98 sideways and 0.2 down, and run 0.9
                    // of its length.
                    Transform lw = WalkBody(_trunkLid, "WalkLid");
                    Vector3 lv = SwapYZ(new Vector3(0f, -0.963f, -0.387f));
                    Quaternion lid = Quaternion.LookRotation(lv.normalized, Vector3.up);
                    ShellBox(_trunkLid, lw, lv * 0.6f,
                        new Vector3(1.95f, 0.06f, lv.magnitude * 0.8f), lid, false);
                    foreach (float side in new float[] { -0.98f, 0.98f })
                        ShellBox(_trunkLid, lw, lv * 0.5f + new Vector3(side, -0.2f, 0f),
                            new Vector3(0.05f, 0.4f, lv.magnitude * 0.9f), lid, false);
                }
                // Tailgate: the shell rides on the tailgate's own transform.
                if (_tailgate != null)
                {
                    Transform tw = WalkBody(_tailgate, "WalkTailgate");
                    ShellBox(_tailgate, tw, SwapYZ(new Vector3(0f, 0.035f, 0.255f)),
                        SwapYZ(new Vector3(1.2f, 0.06f, 0.51f)), Quaternion.identity, false);
                }

                // Cross-ignore the two sets so they don't collide with each other.
                foreach (Collider c in _colliders)
                    foreach (Collider w in _walkColliders)
                        if (c != null && w != null) Physics.IgnoreCollision(c, w, true);
                // Restore the inertia tensor captured before the colliders
                // were added.
                _rb.inertiaTensor = tens;
                _rb.inertiaTensorRotation = tensRot;
            }
        }

        // Wheels must not collide with the walk colliders.
        private void IgnoreWalkForWheels()
        {
            // Item1 of each wheel entry is its WheelCollider. Only pairs with colliders already in
            // _walkColliders are ignored, so walk colliders added afterwards are not covered.
            foreach (var w in _wheels)
            {
                WheelCollider wc = w.wc;
                foreach (Collider wl in _walkColliders)
                    if (wc != null && wl != null) Physics.IgnoreCollision(wc, wl, true);
            }
        }

        /// <summary>
        /// Linear search of _walkColliders; null returns false.
        /// </summary>
        internal bool IsWalkCollider(Collider c)
        {
            return c != null && _walkColliders.Contains(c);
        }

        // Player bodies must not shove the truck. Seated players ignore all
        // hull colliders; with a walkable shell or on a networked truck we
        // own, other players ignore the physics colliders too. Runs twice
        // a second.
        private void RefreshPlayerCollisions()
        {
            // Throttle: at most one pass every 0.5 s of game time.
            if (Time.time < _nextCollisionRefresh) return;
            _nextCollisionRefresh = Time.time + 0.5f;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return; // lobby teardown
            PlayerControllerB local = TruckDebugSpawner.LocalPlayer;
            // True only when this client owns the physics and the network session is online.
            bool ownerOnline = IsPhysicsOwner && TruckNet.Online;
            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                if (p == null) continue;
                // True for an occupant of any seat, not only the driver's.
                bool seated = _seats.Exists(s => s.Occupant == p);
                // && binds tighter than ||, so a player is ignored if seated, if a walk shell
                // exists, or if the truck is ownerOnline and the player is someone other than the
                // local player who is player-controlled. On a hollow truck, for example, every
                // player ignores the physics colliders, while only seated players also ignore the
                // walk colliders.
                bool ignore = seated
                           || _walkColliders.Count > 0
                           || ownerOnline
                              && p != local
                              && p.isPlayerControlled;
                // _bodyIgnored and _walkIgnored record which players are currently ignored, so SetIgnore runs
                // only when a player's state flips rather than on every pass.
                if (ignore != _bodyIgnored.ContainsKey(p)) SetIgnore(_bodyIgnored, _colliders, p, ignore);
                if (seated != _walkIgnored.ContainsKey(p)) SetIgnore(_walkIgnored, _walkColliders, p, seated);
            }
        }

        // Trees ahead of a fast-moving truck break: each tree is destroyed
        // once, the truck slows for a moment and a crash sound plays.
        private const float TreeRefresh = 0.08f;

        private void CheckTrees()
        {
            // _nextTreeCheck advances only after the RoundManager check, so during teardown the
            // check is retried on the next call. Otherwise passes run at most every 0.08 s, about
            // 12 a second.
            if (Time.time < _nextTreeCheck) return;
            if (RoundManager.Instance == null) return; // lobby teardown
            _nextTreeCheck = Time.time + TreeRefresh;
            Vector3 v = AverageVelocity;
            // At 5 m/s or below nothing breaks.
            if (v.magnitude <= 5f) return;

            Vector3 c = transform.TransformPoint(L(0, 0.05f, 0.9f));
            // These are half extents, so the tested box is 2.4 × 1.5 × 5.2 times S, turned with
            // the truck.
            Vector3 half = new Vector3(1.2f, 0.75f, 2.6f) * S;
            // All layers (~0) and trigger colliders are included; only colliders that carry
            // TerrainObstacleTrigger count as trees.
            foreach (Collider col in Physics.OverlapBox(
                c, half, transform.rotation, ~0, QueryTriggerInteraction.Collide))
            {
                if (col == null || col.GetComponent<TerrainObstacleTrigger>() == null) continue;
                Vector3 tp = col.transform.position;
                // Trees 80° or more off the velocity are skipped, so only those ahead in the
                // direction of travel break.
                if (Vector3.Angle(v, tp - _rb.position) >= 80f) continue; // sideswipe
                // A tree less than 1 m from one already broken (squared distance below 1) is
                // skipped. The list keeps the latest 64 positions and drops the oldest.
                if (_brokenTrees.Exists(b => (b - tp).sqrMagnitude < 1f)) continue;

                _brokenTrees.Add(tp);
                if (_brokenTrees.Count > 64) _brokenTrees.RemoveAt(0);
                RoundManager.Instance.DestroyTreeOnLocalClient(tp);
                // Each tree cuts speed by 40%: 15 m/s becomes 9, and a second tree in the same
                // pass leaves 5.4.
                _rb.velocity *= 0.6f;
                _treeSlowUntil = Time.time + 0.7f;
                _driveTorque = CruiserMinDrive;
                QuietCrash(0.8f);
                Plugin.Log.LogInfo($"Broke a tree at {tp} ({v.magnitude:0.0} m/s).");
            }
        }

        /// <summary>
        /// Set in AttachToMagnet and cleared in DetachFromMagnet.
        /// </summary>
        internal bool MagnetAttached { get; private set; }

        // When the ship's magnet is on and free, and its point is over the
        // truck with nothing in between, hang the truck on it: side-on to
        // the ship, parallel to one elevator side, on a clear spot if one
        // of the two sides is free.
        private void CheckMagnet()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (MagnetAttached || sor == null || !sor.magnetOn
                || sor.isObjectAttachedToMagnet || sor.magnetPoint == null
                || Destroyed) return;

            Vector3 magnetPos = sor.magnetPoint.position;
            // Place puts the truck at the magnet point plus (1.06·S + 0.12) along the given
            // horizontal direction, 1.05·S lower, and 0.06·S back along the pose's forward.
            Vector3 Place(Vector3 dir, Quaternion rot) =>
                magnetPos + dir * (1.06f * S + 0.12f)
                    - Vector3.up * (1.05f * S)
                    - rot * new Vector3(0f, 0f, 0.06f * S);
            // Clear is true when nothing on the masked layers, ignoring triggers, overlaps a box
            // of half extents 1 × 0.5 × 2.2 times S at the pose.
            bool Clear(Vector3 pos, Quaternion rot) => !Physics.CheckBox(
                pos + rot * L(0f, 0.06f, 0.95f),
                new Vector3(1f, 0.5f, 2.2f) * S, rot,
                2304,
                QueryTriggerInteraction.Ignore);

            // Distance of the magnet point from the hull box, in hull units.
            Vector3 tgt = transform.InverseTransformPoint(magnetPos) / S;
            // The local y and z are swapped before clamping to the hull ranges, and the distance
            // from the raw point to the clamped one is how far the magnet lies outside them. For
            // example, (0, 3.0, 0.5) clamps to (0, 2.36, 0.5), 0.64 away, and 0.64 × S must not
            // exceed 4.5.
            Vector3 magnetModel = new Vector3(tgt.x, tgt.z, tgt.y);
            Vector3 nearest = new Vector3(
                Mathf.Clamp(magnetModel.x, -1.06f, 1.06f),
                Mathf.Clamp(magnetModel.y, -2.24f, 2.36f),
                Mathf.Clamp(magnetModel.z, 0.4f, 1.6f));
            if (Vector3.Distance(magnetModel, nearest) * S > 4.5f)
                return; // magnet isn't over the truck
            if (Physics.Linecast(transform.TransformPoint(L(0f, 0f, 1f)), magnetPos,
                    256, QueryTriggerInteraction.Ignore))
                return; // something between truck and magnet

            // Direction away from the ship.
            Vector3 shipPt = sor.elevatorTransform != null
                ? sor.elevatorTransform.position
                : magnetPos - sor.magnetPoint.forward;
            // This is the horizontal direction from the ship point to the magnet. If it is under
            // 0.1 m long, the horizontal direction from the magnet to the truck is used instead.
            Vector3 away = Vector3.ProjectOnPlane(magnetPos - shipPt, Vector3.up);
            if (away.sqrMagnitude < 0.01f)
                away = Vector3.ProjectOnPlane(transform.position - magnetPos, Vector3.up);
            away.Normalize();
            Vector3 f;
            Quaternion hangRot;
            Vector3 pos;
            if (sor.elevatorTransform != null)
            {
                // Snap to the elevator axis closest to the away direction.
                Vector3 parallel = away;
                // The value starts below −1, the lowest cosine two unit vectors can have, so the
                // first usable axis always wins. Near-vertical axes are skipped.
                float bestCos = -2f;
                foreach (Vector3 a in new[]
                {
                    sor.elevatorTransform.right, -sor.elevatorTransform.right,
                    sor.elevatorTransform.forward, -sor.elevatorTransform.forward
                })
                {
                    Vector3 flat = Vector3.ProjectOnPlane(a, Vector3.up);
                    if (flat.sqrMagnitude < 0.01f) continue;
                    flat.Normalize();
                    float cos = Vector3.Dot(flat, away);
                    if (cos > bestCos)
                    {
                        bestCos = cos;
                        parallel = flat;
                    }
                }
                away = parallel;
            }
            // f is horizontal and perpendicular to away, so the truck hangs side-on. It is flipped
            // to agree with the current forward, keeping the yaw turn onto the magnet at most 90°.
            f = Vector3.Cross(Vector3.up, away);
            if (Vector3.Dot(f, transform.forward) < 0f) f = -f;
            hangRot = Quaternion.LookRotation(f, Vector3.up);
            pos = Place(away, hangRot);
            // If that spot is blocked, try the opposite side.
            if (!Clear(pos, hangRot))
            {
                // The opposite side mirrors both direction and heading. If it is also blocked, the
                // first pose is kept and only a warning is logged.
                Quaternion flip = Quaternion.LookRotation(-f, Vector3.up);
                Vector3 altPos = Place(-away, flip);
                if (Clear(altPos, flip))
                {
                    hangRot = flip;
                    pos = altPos;
                }
                else
                {
                    Plugin.Log.LogWarning("Magnet: no clear spot found, hanging it on the outer side anyway.");
                }
            }
            // The pose is stored relative to the magnet point, so it keeps following the magnet as
            // the ship moves.
            AttachToMagnet(sor.magnetPoint.InverseTransformPoint(pos),
                Quaternion.Inverse(sor.magnetPoint.rotation) * hangRot, true);
        }

        // Begins the hang animation: the body goes kinematic and is driven
        // from FollowMagnet until detach.
        private void AttachToMagnet(Vector3 localPos, Quaternion localRot, bool claim)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.magnetPoint == null) return;
            MagnetAttached = true;
            _magLocalPos = localPos;
            _magLocalRot = localRot;
            _magStartPos = transform.position;
            _magStartRot = transform.rotation;
            _magT = 0f;
            _magQuietUntil = Time.time + 2.5f;
            // Kinematic with no interpolation, so the poses FollowMagnet writes are applied as
            // given rather than blended.
            _rb.isKinematic = true;
            _rb.interpolation = RigidbodyInterpolation.None;
            // Take the magnet so nothing else attaches to it.
            sor.isObjectAttachedToMagnet = true;
            // _magClaimed records that this truck set the flag, so DetachFromMagnet clears the
            // flag only in that case.
            _magClaimed = true;
            // Seeding _wasInOrbit from the current phase makes TrackRoundStart react only to a
            // landing after the attach. _autoOffEaten stays set until that landing, so no
            // round-start hold is armed before it.
            _wasInOrbit = sor.inShipPhase;
            _autoOffEaten = true;
            _heldMagnetLogged = false;
            VehicleController v = _tune.Vc;
            // Plays the first of the vehicle's maxCollisions clips as the clank, when there is
            // one.
            if (v != null && v.maxCollisions != null && v.maxCollisions.Length > 0)
                _oneShotAudio.PlayOneShot(v.maxCollisions[0], 0.6f);
            Plugin.Log.LogInfo("Truck pulled onto the ship's magnet.");
        }

        private void DetachFromMagnet()
        {
            MagnetAttached = false;
            _magQuietUntil = Time.time + 2.5f;
            StartOfRound sor = StartOfRound.Instance;
            if (_magClaimed && sor != null)
                sor.isObjectAttachedToMagnet = false;
            _magClaimed = false;
            // Carried items are marked as no longer in the ship room or the elevator.
            foreach (CargoItem ci in _cargo)
                if (ci.Item != null)
                {
                    ci.Item.isInElevator = false;
                    ci.Item.isInShipRoom = false;
                }
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Only the physics owner returns the body to simulation, starting from rest; other
            // clients stay kinematic.
            if (IsPhysicsOwner)
            {
                _rb.isKinematic = false;
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
            Plugin.Log.LogInfo("Magnet off: truck released.");
        }

        // Moves the truck from where it was attached onto the magnet pose,
        // kept level, and releases it when the magnet goes off.
        private void FollowMagnet()
        {
            if (!MagnetAttached) return;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.magnetPoint == null) { DetachFromMagnet(); return; }

            TrackRoundStart(sor);

            // A player switching the magnet off releases the truck; the
            // game's own switch-off is held through flight and the one
            // round-start auto-off.
            if (!sor.magnetOn && Time.time - _magnetPulledAt < 4f)
            {
                // Within 4 s of MagnetPulledByPlayer, any off state counts as the player's and
                // releases the truck at once, before any hold is considered.
                DetachFromMagnet();
                return;
            }
            if (!sor.magnetOn)
            {
                // Without a hold the truck is released. With one, MagnetOnQuiet runs and the log
                // line appears once per off spell, because _heldMagnetLogged resets whenever the
                // magnet is seen on.
                if (!MagnetMustHold(sor))
                {
                    DetachFromMagnet();
                    return;
                }
                MagnetOnQuiet();
                if (!_heldMagnetLogged)
                {
                    _heldMagnetLogged = true;
                    Plugin.Log.LogInfo("Magnet switched off by the game (ship lever / orbit): kept on, the HMMWV stays on it.");
                }
            }
            else _heldMagnetLogged = false;

            // _magT grows with elapsed time, so the move takes one second, and SmoothStep eases
            // both ends; half a second in, k is 0.5 and the truck is halfway.
            _magT = Mathf.Min(1f, _magT + Time.deltaTime);
            float k = Mathf.SmoothStep(0f, 1f, _magT);
            Vector3 tp = sor.magnetPoint.TransformPoint(_magLocalPos);
            // Keep only the yaw of the magnet pose.
            Quaternion tr = sor.magnetPoint.rotation * _magLocalRot;
            Vector3 trFwd = Vector3.ProjectOnPlane(tr * Vector3.forward, Vector3.up);
            // If the pose's forward is nearly vertical (squared horizontal length 0.01 or less),
            // the full rotation is kept.
            if (trFwd.sqrMagnitude > 0.01f)
                tr = Quaternion.LookRotation(trFwd, Vector3.up);
            Vector3 p = Vector3.Lerp(_magStartPos, tp, k);
            Quaternion q = Quaternion.Slerp(_magStartRot, tr, k);
            // Both the transform and the body are set, so the kinematic body and the drawn pose
            // agree.
            transform.SetPositionAndRotation(p, q);
            _rb.position = p;
            _rb.rotation = q;
            // Once the move is done the start pose equals the target, so with k at 1 the truck
            // sits exactly on the magnet pose on every later call.
            if (_magT >= 1f) { _magStartPos = tp; _magStartRot = tr; }
        }

        internal void MagnetPulledByPlayer(bool send)
        {
            // Setting _autoOffEaten also cancels a pending round-start hold. Callers passing false
            // do not forward the event, and the message carries no payload.
            _magnetPulledAt = Time.time;
            _autoOffEaten = true;
            if (send && TruckNet.Online)
                TruckNet.Send(TruckNet.Msg.MagnetPulled, null, true);
        }

        // The local player pulling the ship's magnet lever.
        [HarmonyPatch(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.TriggerAnimation))]
        internal static class MagnetLeverPatch
        {
            static void Postfix(AnimatedObjectTrigger __instance)
            {
                if (Current != null && StartOfRound.Instance != null && StartOfRound.Instance.magnetLever == __instance)
                    Current.MagnetPulledByPlayer(true);
            }
        }

        // Re-arms the round-start auto-off when the ship lands.
        private void TrackRoundStart(StartOfRound sor)
        {
            // A change from ship phase to not in ship phase records the round start time and arms
            // one auto-off hold.
            bool inShipPhase = sor.inShipPhase;
            if (_wasInOrbit && !inShipPhase)
            {
                _roundStartAt = Time.time;
                _autoOffEaten = false;
            }
            _wasInOrbit = inShipPhase;
        }

        private bool MagnetMustHold(StartOfRound sor)
        {
            // Always holds during ship phase. Otherwise it grants at most one hold, within 15 s of
            // the recorded round start, and marks it used, so later calls outside ship phase
            // return false.
            if (sor.inShipPhase) return true;
            if (!_autoOffEaten && Time.time < _roundStartAt + 15f)
            {
                _autoOffEaten = true;
                return true;
            }
            return false;
        }

        // The ship took off without the truck on the magnet: remove it.
        private bool CheckLeftBehind()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return false;
            bool inShipPhase = sor.inShipPhase;
            // Fires only on the call where ship phase turns on, and only if the truck is not on
            // the magnet; _wasInShipPhase is tracked apart from _wasInOrbit. Destroy takes effect
            // at the end of the frame, so the true result lets the caller stop working with this
            // truck now.
            if (inShipPhase && !_wasInShipPhase && !MagnetAttached)
            {
                Plugin.Log.LogInfo("The ship left without the truck: it stays on the moon (removed).");
                if (Current == this) Current = null;
                Destroy(gameObject);
                return true;
            }
            _wasInShipPhase = inShipPhase;
            return false;
        }

        // Whether the local player is speaking, read from the game's voice
        // chat module by reflection.
        private static bool LocalVoiceActive()
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null) return false;
                // The field lookup is cached in a static. The module and local name are cached
                // too, and the name is re-read whenever a different module instance appears.
                if (_fComms == null)
                    _fComms = AccessTools.Field(typeof(StartOfRound), "voiceChatModule");
                object comms = _fComms != null ? _fComms.GetValue(sor) : null;
                if (comms == null) return false;
                if (comms != _comms)
                {
                    _comms = comms;
                    _commsLocalName = null;
                }
                if (_commsLocalName == null)
                    _commsLocalName = Traverse.Create(comms).Property("LocalPlayerName").GetValue<string>();
                if (string.IsNullOrEmpty(_commsLocalName)) return false;
                // Finds the local player's voice state by name and reads IsSpeaking. A null state
                // or any exception on the reflected path gives false.
                object state = Traverse.Create(comms).Method("FindPlayer", new object[] { _commsLocalName }).GetValue();
                return state != null && Traverse.Create(state).Property("IsSpeaking").GetValue<bool>();
            }
            catch
            {
                return false;
            }
        }

        // --- Walkie while a player is in the truck ---

        internal bool WalkieListening(PlayerControllerB p)
        {
            // Dead players, and players InTruck rejects, are not listening.
            return p != null && !p.isPlayerDead && InTruck(p);
        }

        // Per-frame intercom step: tracks the local player entering or
        // leaving, keys the intercom by voice for a walkie-less player
        // inside, beeps on other players' transmissions and refreshes the
        // voice filters when anything changes.
        private void WalkieStep()
        {
            PlayerControllerB lp = TruckDebugSpawner.LocalPlayer;
            if (lp == null || StartOfRound.Instance == null) return;

            bool inside = WalkieListening(lp);
            // refresh gathers every reason to update voice filters on this call, starting with the
            // local player entering or leaving.
            bool refresh = inside != _wtLocalInside;
            _wtLocalInside = inside;

            // Hold the key briefly past the last voice frame.
            bool want = false;
            // Each voice frame extends the key by 0.45 s: if speech stops at t = 10.0, the
            // intercom stays keyed until 10.45. A player holding a walkie is never keyed, and
            // leaving the truck drops the key.
            if (inside && !lp.holdingWalkieTalkie)
            {
                if (LocalVoiceActive()) _wtTalkUntil = Time.time + 0.45f;
                want = Time.time < _wtTalkUntil;
            }
            // The key state is applied locally and broadcast only when it changes.
            if (want != _wtTalking)
            {
                _wtTalking = want;
                SetIntercom(lp.playerClientId, want);
                if (TruckNet.Online)
                    TruckNet.Send(TruckNet.Msg.Intercom, (ref FastBufferWriter w) => { w.WriteValueSafe(lp.playerClientId); w.WriteValueSafe(want); },
                        true);
            }
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p == lp) continue;
                // Transmitting from outside the truck, by walkie or intercom.
                bool talk = p.speakingToWalkieTalkie
                            && (p.holdingWalkieTalkie || _wtIntercom.Contains(p.playerClientId))
                            && !InTruck(p);
                // _wtSeenTalking holds each other player's last outside-transmission state, and a
                // missing entry reads as false. A change beeps only for a local player inside
                // without a walkie, and it always triggers a filter refresh.
                _wtSeenTalking.TryGetValue(p.playerClientId, out bool prev);
                if (talk != prev)
                {
                    _wtSeenTalking[p.playerClientId] = talk;
                    if (inside && !lp.holdingWalkieTalkie)
                        PlayWalkieBeep(talk);
                    refresh = true;
                }
            }
            // Refresh the voice filters once a second while inside.
            if (inside && Time.time > _wtVoiceRefreshAt)
            {
                _wtVoiceRefreshAt = Time.time + 1f;
                refresh = true;
            }
            if (refresh) StartOfRound.Instance.UpdatePlayerVoiceEffects();
        }

        // Intercom state received from another client.
        internal void NetIntercom(ulong pid, bool on)
        {
            // Remote changes go through the same SetIntercom path, then the voice filters are
            // refreshed at once.
            SetIntercom(pid, on);
            if (StartOfRound.Instance != null)
                StartOfRound.Instance.UpdatePlayerVoiceEffects();
        }

        private void SetIntercom(ulong pid, bool on)
        {
            // The id set is updated even when no player matches the id; only the
            // speakingToWalkieTalkie flag needs a resolved player.
            PlayerControllerB p = TruckNet.PlayerById(pid);
            if (on) _wtIntercom.Add(pid);
            else _wtIntercom.Remove(pid);
            if (p == null) return;
            if (on) p.speakingToWalkieTalkie = true;
            // Walkie holders keep their own transmit state.
            else if (!p.holdingWalkieTalkie) p.speakingToWalkieTalkie = false;
        }

        // Plays the walkie's start/stop transmission clip locally.
        private void PlayWalkieBeep(bool start)
        {
            try
            {
                // Clips are read from the first registered walkie; with none registered, nothing
                // plays.
                if (_oneShotAudio == null || WalkieTalkie.allWalkieTalkies == null
                    || WalkieTalkie.allWalkieTalkies.Count == 0) return;
                object sfx = Traverse.Create(WalkieTalkie.allWalkieTalkies[0])
                    .Field(start ? "startTransmissionSFX" : "stopTransmissionSFX").GetValue();
                AudioClip clip = sfx as AudioClip;
                // The field may hold one clip or an array. From an array a random entry is picked,
                // and the int Range excludes its upper bound, so every index is valid. Any
                // exception is swallowed.
                if (clip == null && sfx is AudioClip[] arr && arr.Length > 0)
                    clip = arr[UnityEngine.Random.Range(0, arr.Length)];
                if (clip != null) _oneShotAudio.PlayOneShot(clip, 0.8f);
            }
            catch { }
        }

        // Clears all intercom state on the way out.
        private void WalkieCleanup()
        {
            PlayerControllerB lp = TruckDebugSpawner.LocalPlayer;
            // The local key is dropped first so _wtTalking no longer claims a live transmission.
            if (_wtTalking && lp != null)
            {
                _wtTalking = false;
                SetIntercom(lp.playerClientId, false);
            }
            // Iterates a copy because SetIntercom removes ids from _wtIntercom.
            foreach (ulong pid in new List<ulong>(_wtIntercom))
                SetIntercom(pid, false);
        }
    }
}
