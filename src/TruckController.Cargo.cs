/*
 * Manages the truck's cargo bed. SetTrunk and SetTailgate change lid and tailgate state, play a
 * sound, and relay the change through TruckNet when send is set; UpdateTrunk eases the two hinges
 * toward that state. Items join _cargo when PutInTrunk places a held item at the aimed floor or
 * shelf spot, when AdoptLooseItems or AdoptItemsOnTop pick up items lying in or on the truck, and
 * when NetCargoAdd applies a remote addition. PinCargo rewrites each listed item's pose from its
 * stored truck-local position and drops entries that are gone or held, with DropCargo undoing the
 * collision ignores. ExposedMetal, Holds and Shielded answer queries from lid and hatch state and
 * _cargo. The aim and landing math swaps _modelRoot's local y and z before comparing against the
 * bed limits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        internal void SetTrunk(bool open, bool send)
        {
            // Returning early on an unchanged state means a repeated request plays no second
            // sound, sends no second message and writes no second log line.
            if (_trunkLid == null || open == TrunkOpen) return;
            TrunkOpen = open;
            // With send false the change is applied only on this machine.
            if (send) TruckNet.SendTrunk(open);
            // The audio source is created on the first toggle, taking the driver door's source as
            // its template when there is one.
            if (_trunkAudio == null) { _trunkAudio = MakeAudio(_trunkLid.gameObject, _tune.DriverDoor != null ? _tune.DriverDoor.thisAudioSource : null, false); _trunkAudio.volume = 1f; }

            // Prefer the custom hatch sounds, falling back to the door clip.
            if (!_hatchClipTried) { _hatchClipTried = true; _hatchOpenClip = LoadWav("hatch_open.wav"); _hatchCloseClip = LoadWav("hatch_close.wav"); }
            // The flag is set before loading, so a missing hatch file is tried only once and later
            // toggles go straight to the door clip.
            AudioClip clip = open ? _hatchOpenClip : _hatchCloseClip;
            AudioClip play = clip != null ? clip : DoorClip(open);
            if (play != null) _trunkAudio.PlayOneShot(play);

            Plugin.Log.LogInfo(open ? "Trunk opened." : "Trunk closed.");
        }

        /// <summary>
        /// Ease-out cubic: 1 − (1 − t)³. For example, t = 0.5 gives 1 − 0.125 = 0.875, so motion is
        /// fast at the start and slows near the end.
        /// </summary>
        private static float EaseOutCubic(float t) { t = Mathf.Clamp01(t); float a = 1f - t; return 1f - a * a * a; }
        private void UpdateTrunk(float dt)
        {
            // The step is dt / 0.45, so a full open or close takes 0.45 s of accumulated dt.
            _trunkAnim = Mathf.MoveTowards(_trunkAnim, TrunkOpen ? 1f : 0f, dt / 0.45f);
            // When closing, the curve is mirrored as 1 − EaseOutCubic(1 − anim), so the lid also slows as
            // it nears its target. At anim 0.5 this gives 0.875 while opening and 0.125 while
            // closing.
            float pLid = TrunkOpen ? EaseOutCubic(_trunkAnim) : 1f - EaseOutCubic(1f - _trunkAnim);
            // The lid swings up to 80° about its local x axis, relative to the rest rotation it
            // started from.
            if (_trunkLid != null) _trunkLid.localRotation = _trunkRest * Quaternion.Euler(80f * pLid, 0f, 0f);

            // The tailgate uses the same easing over 0.4 s and swings to −90°.
            _tailAnim = Mathf.MoveTowards(_tailAnim, TailgateOpen ? 1f : 0f, dt / 0.4f);
            float pTail = TailgateOpen ? EaseOutCubic(_tailAnim) : 1f - EaseOutCubic(1f - _tailAnim);
            if (_tailgate != null) _tailgate.localRotation = _tailRest * Quaternion.Euler(-90f * pTail, 0f, 0f);
        }

        internal bool TailgateOpen { get; private set; }
        internal void SetTailgate(bool open, bool send)
        {
            if (_tailgate == null || open == TailgateOpen) return;
            TailgateOpen = open;
            if (send) TruckNet.SendTailgate(open);
            if (_tailAudio == null) { _tailAudio = MakeAudio(_tailgate.gameObject, _tune.DriverDoor != null ? _tune.DriverDoor.thisAudioSource : null, false); _tailAudio.volume = 1f; }
            AudioClip clip = DoorClip(open);
            if (clip != null) _tailAudio.PlayOneShot(clip);
            Plugin.Log.LogInfo(open ? "Tailgate opened." : "Tailgate closed.");
        }

        /// <summary>
        /// A linear search of _cargo. A null item is never carried.
        /// </summary>
        internal bool Carries(GrabbableObject g) => g != null && _cargo.Exists(c => c.Item == g);

        /// <summary>
        /// A lazy iterator, so the state checks run when the caller enumerates and not when this is
        /// called. A destroyed truck exposes nothing.
        /// </summary>
        internal IEnumerable<GrabbableObject> ExposedMetal()
        {
            if (Destroyed) yield break;
            // A cargo item is exposed when the trunk lid is open or the item was adopted as
            // Outside, and only if its properties mark it as conductive metal.
            foreach (CargoItem c in _cargo)
                if ((TrunkOpen || c.Outside) && c.Item != null && c.Item.itemProperties != null && c.Item.itemProperties.isConductiveMetal)
                    yield return c.Item;
            // While the hatch is open, conductive metal in the slots of each live, controlled
            // player inside the truck is exposed too.
            if (HatchOpen && StartOfRound.Instance != null)
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.ItemSlots == null || !InTruck(p)) continue;
                    foreach (GrabbableObject g in p.ItemSlots)
                        if (g != null && g.itemProperties != null && g.itemProperties.isConductiveMetal) yield return g;
                }
        }

        /// <summary>
        /// True for any cargo entry whatever the lid state, and for an item held or pocketed by a
        /// player inside the truck.
        /// </summary>
        internal bool Holds(GrabbableObject g)
        {
            if (g == null) return false;
            if (Carries(g)) return true;
            PlayerControllerB h = g.playerHeldBy;
            return h != null && (g.isHeld || g.isPocketed) && InTruck(h);
        }

        /// <summary>
        /// A cargo item is shielded only while it is inside the bed and the trunk lid is closed. A
        /// carried item is shielded only while its holder is in the truck and the hatch is closed.
        /// A destroyed truck shields nothing.
        /// </summary>
        internal bool Shielded(GrabbableObject g)
        {
            if (g == null || Destroyed) return false;
            var c = _cargo.Find(k => k.Item == g);
            if (c != null) return !c.Outside && !TrunkOpen;
            PlayerControllerB h = g.playerHeldBy;
            return h != null && (g.isHeld || g.isPocketed) && InTruck(h) && !HatchOpen;
        }

        private void PutInTrunk(PlayerControllerB p)
        {
            GrabbableObject it = p != null ? p.currentlyHeldObjectServer : null;
            // Placement needs the lid or the tailgate open and no grab animation in progress.
            if (it == null || (!TrunkOpen && !TailgateOpen) || p.isGrabbingObjectAnimation) return;
            Transform cam = p.gameplayCamera.transform;

            // Locate direction and contact plane inside the current cargo model frame.
            Vector3 oP = _modelRoot.InverseTransformPoint(cam.position);
            Vector3 dP = _modelRoot.InverseTransformDirection(cam.forward);
            // The model-frame y and z components are swapped here, so from this point z is the
            // axis that CargoFloorZ and ShelfZ are measured along.
            Vector3 origin = new Vector3(oP.x, oP.z, oP.y);
            Vector3 dir = new Vector3(dP.x, dP.z, dP.y);
            // Intersects the aim ray with the floor plane z = CargoFloorZ. When the ray is nearly
            // parallel to that plane, a fixed step of one unit along the ray is used instead.
            Vector3 land = origin + dir * (Mathf.Abs(dir.z) > 0.001f ? (CargoFloorZ - origin.z) / dir.z : 1f);

            // Keep a visible bed margin at every wall so the item is clearly inside the trunk.
            Vector3 innerMin = CargoCenter - CargoSize * 0.5f + new Vector3(0.2f, 0.12f, 0f);
            // The bed box is shrunk by 0.2 in x and by 0.12 in y, so the landing point
            // stays off the walls.
            Vector3 innerMax = CargoCenter + CargoSize * 0.5f - new Vector3(0.2f, 0.12f, 0f);
            land = new Vector3(
                Mathf.Clamp(land.x, innerMin.x, innerMax.x),
                Mathf.Clamp(land.y, Mathf.Max(innerMin.y, -1.92f), innerMax.y),
                CargoFloorZ);
            // A side shelf replaces the floor spot when the ray meets the ShelfZ plane in front of
            // the camera, beyond ShelfInnerX but within |x| < 1, and with y between −2 and −0.98.
            if (Mathf.Abs(dir.z) > 0.001f)
            {
                // The shelf spot is snapped to |x| 0.67–0.84 on the side it was aimed at. For
                // example, s.x = −0.95 becomes −0.84.
                Vector3 s = origin + dir * ((ShelfZ - origin.z) / dir.z);
                if (Mathf.Abs(s.x) > ShelfInnerX && Mathf.Abs(s.x) < 1f && s.y > -2f && s.y < -0.98f
                    && (((ShelfZ - origin.z) / dir.z) > 0f))
                    land = new Vector3(Mathf.Sign(s.x) * Mathf.Clamp(Mathf.Abs(s.x), 0.67f, 0.84f), Mathf.Clamp(s.y, -1.95f, -1.03f), ShelfZ);
            }

            Vector3 rot = it.itemProperties != null ? it.itemProperties.restingRotation : Vector3.zero;
            // The item keeps its resting rotation plus a random yaw within ±25°, so stowed items
            // do not all line up.
            Quaternion localRot = Quaternion.Euler(rot.x, rot.y + UnityEngine.Random.Range(-25f, 25f), rot.z);
            Vector3 world = _modelRoot.TransformPoint(SwapYZ(land));
            // The item is raised by the distance from its pivot down to its lowest point in the
            // final rotation, plus 0.025, so it sits on the surface instead of sinking into it.
            float lift = LowestBelowPivot(it, transform.rotation * localRot);
            Vector3 worldTarget = world + transform.up * (lift + 0.025f);
            // The target is also stored in truck-local space, so PinCargo can keep the item fixed
            // relative to the moving truck.
            Vector3 localTarget = transform.InverseTransformPoint(worldTarget);
            // The id is read before the discard, because the item leaves the player's hand on the
            // next line.
            ulong id = it.NetworkObjectId;
            // Cargo is registered only after the discard, so the entry is added once the item has
            // already been placed at worldTarget.
            p.DiscardHeldObject(true, null, worldTarget, false);
            AddCargo(it, localTarget, localRot);
            TruckNet.SendCargoAdd(id, localTarget, localRot);
            Plugin.Log.LogInfo("Put " + (it.itemProperties?.itemName) + " in the trunk.");
        }

        // Finds the bed floor or side shelf spot the player's camera points at,
        // if the player is close enough and the lid or tailgate is open.
        internal bool LookCargoSpot(PlayerControllerB p, out Vector3 world)
        {
            // A player, a camera, a model root and an open lid or tailgate are all required;
            // missing any of them returns false with world at zero.
            world = Vector3.zero;
            if (p == null || p.gameplayCamera == null || _modelRoot == null || (!TrunkOpen && !TailgateOpen)) return false;
            Transform cam = p.gameplayCamera.transform;
            // The player must be within 4.5 of this fixed point on the truck.
            Vector3 bedCenter = transform.TransformPoint(L(0f, -1.6f, 0.9f));
            if ((cam.position - bedCenter).magnitude > 4.5f) return false;
            Vector3 o = _modelRoot.InverseTransformPoint(cam.position);
            Vector3 d = _modelRoot.InverseTransformDirection(cam.forward);
            Vector3 origin = new Vector3(o.x, o.z, o.y);
            Vector3 dir = new Vector3(d.x, d.z, d.y);
            // Only rays that head toward lower z can reach the floor and shelf planes, so a level
            // or rising aim is rejected.
            if (dir.z > -0.001f) return false;
            // An origin above a closed lid is rejected, since the bed cannot be seen from there.
            if (AboveClosedLid(origin)) return false;
            float ts = (ShelfZ - origin.z) / dir.z;
            // The shelf is tested first, so it takes priority over the floor. It accepts a wider
            // band (|x| 0.54–1.05) than the spot it snaps to (|x| 0.67–0.84).
            if (ts > 0f)
            {
                Vector3 s = origin + dir * ts;
                if (Mathf.Abs(s.x) > 0.54f && Mathf.Abs(s.x) < 1.05f && s.y > -2.05f && s.y < -0.95f)
                {
                    world = _modelRoot.TransformPoint(SwapYZ(new Vector3(Mathf.Sign(s.x) * Mathf.Clamp(Mathf.Abs(s.x), 0.67f, 0.84f), Mathf.Clamp(s.y, -1.95f, -1.03f), ShelfZ)));
                    return true;
                }
            }

            // A floor hit must lie in front of the camera, and within |x| ≤ 0.75 and y −2.3 to −1.
            float t = (CargoFloorZ - origin.z) / dir.z;
            if (t <= 0f) return false;
            Vector3 floor = origin + dir * t;
            if (Mathf.Abs(floor.x) > 0.75f || floor.y < -2.3f || floor.y > -1f) return false;
            // An accepted floor hit is then clamped into the narrower placement area of x ±0.56
            // and y −1.92 to −1.25.
            world = _modelRoot.TransformPoint(SwapYZ(new Vector3(Mathf.Clamp(floor.x, -0.56f, 0.56f), Mathf.Clamp(floor.y, -1.92f, -1.25f), CargoFloorZ)));
            return true;
        }

        // Maps a point onto the bed floor or a side shelf, if it lies within
        // the cargo area and is not above a closed lid.
        internal bool CargoLanding(Vector3 start, out Vector3 world, out bool shelf)
        {
            world = start; shelf = false;
            if (_modelRoot == null) return false;
            Vector3 p = _modelRoot.InverseTransformPoint(start);
            Vector3 land = new Vector3(p.x, p.z, p.y);

            // The point must lie inside the cargo volume: |x| ≤ 1, y from −2.15 to −1.15, and z
            // from 0.45 to 1.75 in the swapped frame.
            if (Mathf.Abs(land.x) > 1f || land.y < -2.15f || land.y > -1.15f || land.z < 0.45f || land.z > 1.75f) return false;
            if (AboveClosedLid(land)) return false;
            // A shelf landing needs the point beyond ShelfInnerX, inside the shelf's y band, and
            // no lower than 0.05 under ShelfZ. Any other point falls to the floor.
            shelf = Mathf.Abs(land.x) > ShelfInnerX && land.y > -2f && land.y < -0.98f && land.z > (ShelfZ - 0.05f);
            // For example, a shelf point at x = 0.9 is clamped to 0.86, while a floor point at x =
            // 0.9 is clamped to 0.56.
            float x = shelf ? Mathf.Sign(land.x) * Mathf.Clamp(Mathf.Abs(land.x), 0.65f, 0.86f) : Mathf.Clamp(land.x, -0.56f, 0.56f);
            float y = shelf ? Mathf.Clamp(land.y, -1.95f, -1.03f) : Mathf.Clamp(land.y, -1.92f, -1.25f);
            world = _modelRoot.TransformPoint(SwapYZ(new Vector3(x, y, shelf ? ShelfZ : CargoFloorZ)));
            return true;
        }

        private bool SettleInCargo(GrabbableObject item, out Vector3 localPos, out Quaternion localRot)
        {
            localPos = Vector3.zero; localRot = Quaternion.identity;
            // The probe starts 0.3 above the item along the truck's up, so an item resting
            // slightly below a surface still maps onto it.
            if (!CargoLanding(item.transform.position + transform.up * 0.3f, out Vector3 world, out bool _)) return false;
            Vector3 r = item.itemProperties != null ? item.itemProperties.restingRotation : Vector3.zero;
            // The item's current yaw relative to the truck is kept, measured in the truck's up
            // plane.
            float heading = Vector3.SignedAngle(transform.forward, Vector3.ProjectOnPlane(item.transform.forward, transform.up), transform.up);
            localRot = Quaternion.Euler(r.x, r.y + heading, r.z);
            float h = LowestBelowPivot(item, transform.rotation * localRot);
            localPos = transform.InverseTransformPoint(world + transform.up * (h + 0.025f));
            return true;
        }

        /// <summary>
        /// Rotates the item to rot, measures how far its lowest visible or collider point lies
        /// below its pivot, and then puts the original rotation back.
        /// </summary>
        internal static float LowestBelowPivot(GrabbableObject item, Quaternion rot)
        {
            float fallback = item.itemProperties != null ? Mathf.Max(0.05f, item.itemProperties.verticalOffset) : 0.1f;
            Quaternion prev = item.transform.rotation;
            float depth = -1f;
            try
            {
                item.transform.rotation = rot;
                var pivot = item.transform.position;
                float meshLow = float.MaxValue;
                foreach (Renderer r in item.GetComponentsInChildren<Renderer>(false))
                {
                    // Disabled, hidden, inactive and shadow-only renderers are skipped, as is any
                    // renderer that is neither a MeshRenderer nor a SkinnedMeshRenderer.
                    if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy || r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
                    if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                    var b = r.bounds;
                    // Near-empty bounds and bounds larger than 6 units are left out of the
                    // measurement.
                    if (b.size.sqrMagnitude < 1e-6f || b.size.magnitude > 6f) continue;
                    meshLow = Mathf.Min(meshLow, b.min.y);
                }
                if (meshLow < float.MaxValue) depth = pivot.y - meshLow;
                Collider c = item.GetComponent<Collider>();
                if (c != null)
                {
                    // Transforms are synced first, so the collider bounds reflect the temporary
                    // rotation.
                    Physics.SyncTransforms();
                    depth = Mathf.Max(depth, pivot.y - c.bounds.min.y);
                }
            }
            catch { }
            finally { item.transform.rotation = prev; }
            // The result is clamped to between 0 and 0.7. If nothing was measured, depth is
            // still −1 and the fallback is used: verticalOffset, but at least 0.05, or 0.1 when
            // the item has no properties.
            return depth >= 0f ? Mathf.Clamp(depth, 0f, 0.7f) : fallback;
        }

        private void AddCargo(GrabbableObject item, Vector3 localPos, Quaternion localRot, bool sound = true, bool outside = false)
        {
            if (item == null) return;
            // Any existing entry for the item is removed first, so re-adding it replaces the old
            // pose instead of duplicating it.
            _cargo.RemoveAll(c => c.Item == item);
            // Inactive child colliders are included, so they also ignore the truck if they are
            // enabled later.
            var cols = new List<Collider>(item.GetComponentsInChildren<Collider>(true));
            foreach (Collider c in cols)
            {
                if (c == null) continue;
                // Ignoring collisions with the body and walk colliders stops a pinned item from
                // pushing against the truck it is fixed to.
                foreach (Collider body in _colliders) if (body != null) Physics.IgnoreCollision(c, body, true);
                foreach (Collider w in _walkColliders) if (w != null) Physics.IgnoreCollision(c, w, true);
            }
            // Since records when the entry was added; PinCargo measures its 1.5 s held-item grace
            // period from this time.
            _cargo.Add(new CargoItem { Item = item, LocalPos = localPos, LocalRot = localRot, Since = Time.time, Cols = cols, Outside = outside });
            if (sound) { try { item.PlayDropSFX(); } catch { } }
        }

        private void DropCargo(CargoItem c)
        {
            if (c.Cols != null)
                foreach (Collider cc in c.Cols)
                    if (cc != null)
                    {
                        foreach (Collider body in _colliders) if (body != null) Physics.IgnoreCollision(cc, body, false);
                        foreach (Collider w in _walkColliders) if (w != null) Physics.IgnoreCollision(cc, w, false);
                    }
            // Only the collision ignores and the magnet flags are reverted here. Removing the
            // entry from _cargo is left to the caller.
            if (c.Item != null && MagnetAttached) { c.Item.isInElevator = false; c.Item.isInShipRoom = false; }
        }

        internal void NetCargoAdd(ulong id, Vector3 lp, Quaternion lr)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // An id that is not spawned on this peer is ignored.
            if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) || no == null) return;
            AddCargo(no.GetComponent<GrabbableObject>(), lp, lr);
        }

        internal void NetCargoRemove(ulong id)
        {
            // Iterates backward so RemoveAt does not skip entries. Entries whose item has been
            // destroyed are purged along the way.
            for (int i = _cargo.Count - 1; i >= 0; i--)
                if (_cargo[i].Item == null || _cargo[i].Item.NetworkObjectId == id) { DropCargo(_cargo[i]); _cargo.RemoveAt(i); }
        }

        private void AdoptLooseItems()
        {
            // Runs at most four times per second.
            if (Time.time < _nextAdopt) return;
            _nextAdopt = Time.time + 0.25f;
            Vector3 ctr = transform.TransformPoint(L(0f, -0.68f, 0.95f));
            Vector3 half = new Vector3(1.0f, 0.45f, 1.55f) * S;
            // Overlapping colliders beyond the capacity of _adoptHits are not returned. An item
            // with several colliders can appear more than once, but the _cargo check skips it
            // after it has been added the first time.
            int hitCount = Physics.OverlapBoxNonAlloc(ctr, half, _adoptHits, transform.rotation, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hitCount; i++)
            {
                GrabbableObject it = _adoptHits[i] != null ? _adoptHits[i].GetComponentInParent<GrabbableObject>() : null;
                if (it == null || it.isHeld || it.playerHeldBy != null || it.isHeldByEnemy || it.deactivated) continue;
                // Items still falling are left alone until they land or have fallen for a full
                // unit of fallTime.
                if (it.fallTime < 1f && !it.hasHitGround) continue;
                if (_cargo.Exists(k => k.Item == it)) continue;
                Vector3 lp; Quaternion lr;
                if (SettleInCargo(it, out lp, out lr))
                {
                    // An item that maps onto a floor or shelf spot is snapped there and broadcast,
                    // but only on the server.
                    if (TruckNet.IsServer) { AddCargo(it, lp, lr, false); TruckNet.SendCargoAdd(it.NetworkObjectId, lp, lr); }
                }
                else
                {
                    // Otherwise the item is pinned at its current pose relative to the truck,
                    // without any broadcast.
                    AddCargo(it, transform.InverseTransformPoint(it.transform.position),
                             Quaternion.Inverse(transform.rotation) * it.transform.rotation, false);
                }
            }
        }

        private bool IsTruckSurface(Collider c)
        {
            if (c == null) return false;
            int need = _colliders.Count + _walkColliders.Count;
            // The cached set is rebuilt only when the combined collider count differs from the
            // count at the last rebuild.
            if (_ownColsCount != need)
            {
                _ownCols.Clear();
                foreach (Collider k in _colliders) if (k != null) _ownCols.Add(k);
                foreach (Collider k in _walkColliders) if (k != null) _ownCols.Add(k);
                _ownColsCount = need;
            }
            // Any collider under the truck transform or the walk root also counts as truck
            // surface.
            return _ownCols.Contains(c)
                || c.transform.IsChildOf(transform)
                || (_walkRoot != null && c.transform.IsChildOf(_walkRoot));
        }

        private void AdoptItemsOnTop()
        {
            // Runs at most every 0.4 s, and not at all once the truck is destroyed.
            if (Time.time < _nextOnTop || Destroyed) return;
            _nextOnTop = Time.time + 0.4f;
            Vector3 ctr = transform.TransformPoint(L(0f, 0f, 1.25f));
            Vector3 half = new Vector3(1.3f, 1.45f, 2.75f) * S;
            int hitCount = Physics.OverlapBoxNonAlloc(ctr, half, _onTopHits, transform.rotation, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hitCount; i++)
            {
                GrabbableObject it = _onTopHits[i] != null ? _onTopHits[i].GetComponentInParent<GrabbableObject>() : null;
                // Pocketed items are skipped here as well as held ones.
                if (it == null || it.isHeld || it.playerHeldBy != null || it.isHeldByEnemy || it.deactivated || it.isPocketed) continue;
                if (it.fallTime < 1f && !it.hasHitGround) continue;
                if (_cargo.Exists(k => k.Item == it)) continue;
                if (!RestsOnTruck(it)) continue;
                Vector3 lp = transform.InverseTransformPoint(it.transform.position);
                Vector3 loff = lp - L(0f, -0.68f, 0.95f);
                Vector3 lhalf = new Vector3(1.0f, 0.45f, 1.55f) * S;
                // The bed box used here is the same one AdoptLooseItems checks. An item outside it
                // is flagged Outside, which keeps it exposed in ExposedMetal and unshielded in
                // Shielded even when the lid is closed.
                bool inBed = Mathf.Abs(loff.x) <= lhalf.x && Mathf.Abs(loff.y) <= lhalf.y && Mathf.Abs(loff.z) <= lhalf.z;
                AddCargo(it, lp, Quaternion.Inverse(transform.rotation) * it.transform.rotation, false, !inBed);
            }
        }

        // Casts down from just above the item: the nearest surface below it,
        // ignoring other items and players, must belong to the truck.
        private bool RestsOnTruck(GrabbableObject it)
        {
            // Hits beyond the capacity of _downHits are not considered. The ray starts
            // 0.35 above the item and is 1.6 long.
            int n = Physics.RaycastNonAlloc(it.transform.position + Vector3.up * 0.35f, Vector3.down, _downHits, 1.6f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Collider first = null;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _downHits[i];
                // Other items and players are skipped, so an item stacked on cargo or resting
                // against a player is judged by the surface beneath them.
                if (h.collider == null || h.collider.GetComponentInParent<GrabbableObject>() != null || h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                if (h.distance < best) { best = h.distance; first = h.collider; }
            }
            return first != null && IsTruckSurface(first);
        }

        private void PinCargo()
        {
            // Adoption runs first, so newly found items are pinned in the same call.
            AdoptLooseItems();
            AdoptItemsOnTop();
            for (int i = _cargo.Count - 1; i >= 0; i--)
            {
                CargoItem c = _cargo[i];
                GrabbableObject it = c.Item;
                // An item that is destroyed or deactivated is dropped at once. An item that is
                // held is dropped only after 1.5 s from its Since time; within that window it
                // stays listed but is not moved.
                if (it == null || it.deactivated
                    || ((it.isHeld || it.playerHeldBy != null || it.isHeldByEnemy) && Time.time - c.Since > 1.5f))
                {
                    DropCargo(c);
                    _cargo.RemoveAt(i);
                    if (it != null) TruckNet.SendCargoRemove(it.NetworkObjectId); // pairs with CargoAdd
                    continue;
                }
                if (it.isHeld || it.playerHeldBy != null) continue; // held by a player

                // The pose is rebuilt from truck-local values on each call, so cargo follows the
                // truck as it drives.
                Vector3 wp = transform.TransformPoint(c.LocalPos);
                it.transform.SetPositionAndRotation(wp, transform.rotation * c.LocalRot);
                // Marking the item as landed, with a floor target equal to its pinned position,
                // keeps the item's own falling logic from moving it away.
                it.fallTime = 1f;
                it.hasHitGround = true;
                it.reachedFloorTarget = true;
                it.targetFloorPosition = it.transform.parent != null ? it.transform.parent.InverseTransformPoint(wp) : wp;
                // While MagnetAttached, pinned items are flagged as in the elevator and ship room.
                // DropCargo clears both flags.
                if (MagnetAttached) { it.isInElevator = true; it.isInShipRoom = true; }
            }
        }

        private Transform WalkBody(Transform parent, string name)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            Rigidbody rb = g.AddComponent<Rigidbody>();
            // A kinematic Rigidbody without gravity is moved only by its transform, and the
            // colliders parented under it move with it.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.None;
            return g.transform;
        }

        private void ShellBox(Transform bodyParent, Transform walkParent, Vector3 center, Vector3 size, Quaternion rot, bool walkOnly = false)
        {
            if (!walkOnly)
            {
                // An unrotated box directly on the truck goes through AddBox. Any other body box
                // gets its own child object, which is added to _colliders.
                if (bodyParent == transform && rot == Quaternion.identity)
                {
                    AddBox(center, size);
                }
                else
                {
                    GameObject g = new GameObject("BodyBox");
                    g.transform.SetParent(bodyParent, false);
                    g.transform.localPosition = center;
                    g.transform.localRotation = rot;
                    BoxCollider bx = g.AddComponent<BoxCollider>();
                    bx.size = size;
                    _colliders.Add(bx);
                }
            }
            // A walk box with the same center, size and rotation is always created under
            // walkParent, even when walkOnly skips the body box.
            GameObject w = new GameObject("WalkBox");
            w.transform.SetParent(walkParent, false);
            w.transform.localPosition = center;
            w.transform.localRotation = rot;
            BoxCollider wbx = w.AddComponent<BoxCollider>();
            wbx.size = size;
            _walkColliders.Add(wbx);
        }
    }
}
