using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace ELNEVEX.MilitaryTruck;

internal partial class TruckController : MonoBehaviour {
    internal bool LookCargoSpot(PlayerControllerB p, out Vector3 world) {
        world = Vector3.zero;
        if (p == null || p.gameplayCamera == null || _modelRoot == null || (!TrunkOpen && !TailgateOpen)) {
            return false;
        }

        Transform cam = p.gameplayCamera.transform;
        if ((cam.position - transform.TransformPoint(L(0f, -1.6f, 0.9f))).magnitude > 4.5f) {
            return false;
        }

        Vector3 ro = _modelRoot.InverseTransformPoint(cam.position);
        Vector3 rd = _modelRoot.InverseTransformDirection(cam.forward);
        // Model coordinates swap Y and Z against the transform: x stays, model y is local z and
        // model height z is local y. Every bound below is in model coordinates.
        Vector3 o = new(ro.x, ro.z, ro.y);
        Vector3 d = new(rd.x, rd.z, rd.y);
        // The view must point down along model height. A level or upward ray never meets the deck,
        // and the margin keeps the divisions below away from zero.
        if (d.z > -0.001f) {
            return false;
        }

        // The shelf is tested first, so where a ray crosses both planes inside their areas, the
        // shelf wins.
        float t = (ShelfZ - o.z) / d.z;
        if (t > 0f) {
            Vector3 h = o + d * t;
            // The accepted bands are wider than the clamp bands, so a hit near an edge is pulled
            // inward. For example, h.x = -1.0 gives x = -0.84, and h.y = -0.97 gives y = -1.03.
            if (Mathf.Abs(h.x) > 0.54f && Mathf.Abs(h.x) < 1.05f && h.y > -2.05f && h.y < -0.95f) {
                world = _modelRoot.TransformPoint(SwapYZ(new Vector3(Mathf.Sign(h.x) * Mathf.Clamp(Mathf.Abs(h.x), 0.67f, 0.84f), Mathf.Clamp(h.y, -1.95f, -1.03f), ShelfZ)));
                return true;
            }
        }

        float tf = (CargoFloorZ - o.z) / d.z;
        // tf <= 0 means the floor plane lies behind the camera.
        if (tf <= 0f) {
            return false;
        }

        Vector3 hf = o + d * tf;
        if (Mathf.Abs(hf.x) > 0.75f || hf.y < -2.3f || hf.y > -1f) {
            return false;
        }

        world = _modelRoot.TransformPoint(SwapYZ(new Vector3(Mathf.Clamp(hf.x, -0.56f, 0.56f), Mathf.Clamp(hf.y, DeckBackY, -1.25f), CargoFloorZ)));
        return true;
    }

    internal bool CargoLanding(Vector3 start, out Vector3 world, out bool shelf) {
        world = start;
        shelf = false;
        if (_modelRoot == null) {
            return false;
        }

        Vector3 l = _modelRoot.InverseTransformPoint(start);
        Vector3 p = new(l.x, l.z, l.y);
        if (Mathf.Abs(p.x) > 1.0f || p.y < -2.15f || p.y > -1.15f || p.z < 0.45f || p.z > 1.75f) {
            return false;
        }

        // Shelf only outside ShelfInnerX, along the shelf's length and high enough. Everything
        // else lands on the deck, clamped into its bounds.
        shelf = Mathf.Abs(p.x) > ShelfInnerX && p.y > -2f && p.y < -0.98f && p.z > ShelfZ - 0.05f;
        float x = shelf ? Mathf.Sign(p.x) * Mathf.Clamp(Mathf.Abs(p.x), 0.65f, 0.86f) : Mathf.Clamp(p.x, -0.56f, 0.56f);
        float y = shelf ? Mathf.Clamp(p.y, -1.95f, -1.03f) : Mathf.Clamp(p.y, DeckBackY, -1.25f);
        world = _modelRoot.TransformPoint(SwapYZ(new Vector3(x, y, shelf ? ShelfZ : CargoFloorZ)));
        return true;
    }

    /// <summary>
    /// Where an item that lies in the cargo area comes to rest on the deck or the shelf.
    /// Outside the load area there is no such spot.
    /// </summary>
    private bool SettleInCargo(GrabbableObject item, out Vector3 localPos, out Quaternion localRot) {
        localPos = Vector3.zero;
        localRot = Quaternion.identity;
        // The probe starts 0.3 up along the truck, so an item that has sunk slightly below the
        // deck still falls inside CargoLanding's box.
        if (!CargoLanding(item.transform.position + transform.up * 0.3f, out Vector3 world, out _)) {
            return false;
        }

        // The item keeps its resting rotation and only turns about the truck's up axis.
        Vector3 rest = item.itemProperties != null ? item.itemProperties.restingRotation : Vector3.zero;
        float yaw = Vector3.SignedAngle(transform.forward, Vector3.ProjectOnPlane(item.transform.forward, transform.up), transform.up);
        localRot = Quaternion.Euler(rest.x, rest.y + yaw, rest.z);
        // The mesh's lowest point can sit below the pivot, so the drop height depends on how
        // the item is turned.
        float drop = LowestBelowPivot(item, transform.rotation * localRot);
        // The extra 0.025 leaves a gap so the item does not start inside the deck.
        localPos = transform.InverseTransformPoint(world + transform.up * (drop + 0.025f));
        return true;
    }

    /// <summary>
    /// How far below the transform origin an item actually reaches when turned that way,
    /// measured on its rendered geometry and its collider.
    /// </summary>
    internal static float LowestBelowPivot(GrabbableObject item, Quaternion rot) {
        // Fallback for when neither a renderer nor a collider could be measured, because lowest
        // then stays at -1.
        float floor = item.itemProperties != null ? Mathf.Max(0.05f, item.itemProperties.verticalOffset) : 0.1f;
        Quaternion was = item.transform.rotation;
        float lowest = -1f;
        // The item is turned only for the measurement. finally restores the rotation even when a
        // measurement throws, and a throw leaves the fallback result.
        try {
            item.transform.rotation = rot;
            // Depths are measured along world Y from the pivot.
            Vector3 piv = item.transform.position;
            // Shadow-only renderers and empty or very large bounds are left out.
            float meshLow = float.MaxValue;
            foreach (Renderer rd in item.GetComponentsInChildren<Renderer>(false)) {
                if (rd == null || !rd.enabled || rd.forceRenderingOff || !rd.gameObject.activeInHierarchy || rd.shadowCastingMode == ShadowCastingMode.ShadowsOnly) {
                    continue;
                }
                if (rd is not (MeshRenderer or SkinnedMeshRenderer)) {
                    continue;
                }
                Bounds bd = rd.bounds;
                if (bd.size.sqrMagnitude < 1e-6f || bd.size.magnitude > 6f) {
                    continue;
                }
                meshLow = Mathf.Min(meshLow, bd.min.y);
            }
            if (meshLow < float.MaxValue) {
                lowest = piv.y - meshLow;
            }

            Collider col = item.GetComponent<Collider>();
            if (col != null) {
                // The collider can only be measured once it has been moved with the rig.
                Physics.SyncTransforms();
                lowest = Mathf.Max(lowest, piv.y - col.bounds.min.y);
            }
        } catch {
        } finally {
            item.transform.rotation = was;
        }

        return lowest >= 0f ? Mathf.Clamp(lowest, 0f, 0.7f) : floor;
    }

    private void AddCargo(GrabbableObject item, Vector3 localPos, Quaternion localRot, bool sound = true) {
        if (item == null) {
            return;
        }

        // Removing any existing entry first means adding the same item twice leaves one entry with
        // the newest pose.
        _cargo.RemoveAll(c => c.Item == item);
        // Inactive colliders are included and the list is stored, so DropCargo restores exactly
        // the pairs ignored here. A pinned item overlaps the shell, and ignoring both sets keeps
        // physics from pushing it out.
        List<Collider> itemCols = new(item.GetComponentsInChildren<Collider>(true));
        foreach (Collider c in itemCols) {
            if (c == null) {
                continue;
            }
            foreach (Collider tc in _colliders) {
                if (tc != null) {
                    Physics.IgnoreCollision(c, tc, true);
                }
            }
            foreach (Collider tc in _walkColliders) {
                if (tc != null) {
                    Physics.IgnoreCollision(c, tc, true);
                }
            }
        }
        _cargo.Add(new CargoItem { Item = item, LocalPos = localPos, LocalRot = localRot, Since = Time.time, Cols = itemCols });
        if (sound) {
            try { item.PlayDropSFX(); } catch { }
        }
    }

    private void DropCargo(CargoItem c) {
        if (c.Cols != null) {
            foreach (Collider col in c.Cols) {
                if (col == null) {
                    continue;
                }
                foreach (Collider tc in _colliders) {
                    if (tc != null) {
                        Physics.IgnoreCollision(col, tc, false);
                    }
                }
                foreach (Collider tc in _walkColliders) {
                    if (tc != null) {
                        Physics.IgnoreCollision(col, tc, false);
                    }
                }
            }
        }

        // Ship flags are cleared only while on the magnet, matching PinCargo, which sets them only
        // then.
        if (c.Item != null && MagnetAttached) {
            c.Item.isInElevator = false;
            c.Item.isInShipRoom = false;
        }
    }

    /// <summary>Network entry point: put a loose item on the deck.</summary>
    internal void NetCargoAdd(ulong id, Vector3 lp, Quaternion lr) {
        NetworkManager nm = NetworkManager.Singleton;
        // An id that is not spawned on this peer is ignored.
        if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) || no == null) {
            return;
        }

        AddCargo(no.GetComponent<GrabbableObject>(), lp, lr);
    }

    internal void NetCargoRemove(ulong id) {
        // Runs backwards so RemoveAt skips nothing. Entries whose item is gone are purged too.
        for (int i = _cargo.Count - 1; i >= 0; i--) {
            if (_cargo[i].Item == null || _cargo[i].Item.NetworkObjectId == id) {
                DropCargo(_cargo[i]);
                _cargo.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Takes items that lie loose in the cargo area on board. The host settles them on the
    /// deck or the shelf and tells the clients; items outside the load area keep their place.
    /// </summary>
    private void AdoptLooseItems() {
        if (Time.time < _nextAdopt) {
            return;
        }
        // Scans at most four times a second.
        _nextAdopt = Time.time + 0.25f;

        Vector3 c = transform.TransformPoint(L(0f, -0.68f, 0.95f));
        Vector3 half = new(1.0f, 0.45f, 1.55f);
        half *= S;
        int n = Physics.OverlapBoxNonAlloc(c, half, _adoptHits, transform.rotation, ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++) {
            GrabbableObject go = _adoptHits[i] != null ? _adoptHits[i].GetComponentInParent<GrabbableObject>() : null;
            // Items still falling are left alone until they have landed or have been falling for a
            // second.
            if (go == null || go.isHeld || go.playerHeldBy != null || go.isHeldByEnemy || go.deactivated || (go.fallTime < 1f && !go.hasHitGround) || Carries(go)) {
                continue;
            }

            if (SettleInCargo(go, out Vector3 lp, out Quaternion lr)) {
                // Only the host settles items on the deck and sends them out. Other peers take
                // them through NetCargoAdd.
                if (TruckNet.IsServer) {
                    AddCargo(go, lp, lr, false);
                    TruckNet.SendCargoAdd(go.NetworkObjectId, lp, lr);
                }
            } else {
                // Outside the load area each peer pins the item in its current pose relative to
                // the truck, with no message.
                AddCargo(go, transform.InverseTransformPoint(go.transform.position), Quaternion.Inverse(transform.rotation) * go.transform.rotation, false);
            }
        }
    }

    /// <summary>
    /// Keeps the cargo where it was put down relative to the truck. Items picked up for a
    /// while are let go. While the truck hangs on the magnet the items count as being in the ship.
    /// </summary>
    private void PinCargo() {
        AdoptLooseItems();
        for (int i = _cargo.Count - 1; i >= 0; i--) {
            CargoItem c = _cargo[i];
            GrabbableObject go = c.Item;
            // A grab frees the item only after it has been aboard for 1.5 seconds. An earlier grab
            // keeps the entry.
            if (go == null || go.deactivated || (((go.isHeld || go.playerHeldBy != null || go.isHeldByEnemy) && Time.time - c.Since > 1.5f))) {
                DropCargo(c);
                _cargo.RemoveAt(i);
                continue;
            }

            if (go.isHeld || go.playerHeldBy != null) {
                continue;
            }

            Vector3 cp = transform.TransformPoint(c.LocalPos);
            go.transform.SetPositionAndRotation(cp, transform.rotation * c.LocalRot);
            // These flags mark the item as landed, so the game's falling logic does not move it
            // off the pinned spot.
            go.fallTime = 1f;
            go.hasHitGround = true;
            go.reachedFloorTarget = true;
            // targetFloorPosition is in the parent's space when the item has a parent.
            go.targetFloorPosition = go.transform.parent != null ? go.transform.parent.InverseTransformPoint(cp) : cp;
            if (MagnetAttached) {
                go.isInElevator = true;
                go.isInShipRoom = true;
            }
        }
    }

    /// <summary>
    /// A kinematic body under the given parent that carries walk-only colliders, so they
    /// follow the doors, the lid and the tailgate.
    /// </summary>
    private Transform WalkBody(Transform parent, string name) {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        // A collider belongs to the nearest Rigidbody above it, so this kinematic body keeps the
        // walk colliders off the truck's rigidbody while they follow the parent.
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        rb.interpolation = RigidbodyInterpolation.None;
        return go.transform;
    }

    private void ShellBox(Transform bodyParent, Transform walkParent, Vector3 center, Vector3 size, Quaternion rot, bool walkOnly = false) {
        if (!walkOnly) {
            // Unrotated boxes on the truck root go through AddBox, and all others get their own
            // child.
            if (bodyParent == transform && rot == Quaternion.identity) {
                AddBox(center, size);
            } else {
                GameObject c = new("BodyBox");
                c.transform.SetParent(bodyParent, false);
                c.transform.localPosition = center;
                c.transform.localRotation = rot;
                BoxCollider bc = c.AddComponent<BoxCollider>();
                bc.size = size;
                _colliders.Add(bc);
            }
        }
        // Every box gets a walk copy, including boxes whose body part is skipped.
        GameObject go = new("WalkBox");
        go.transform.SetParent(walkParent, false);
        go.transform.localPosition = center;
        go.transform.localRotation = rot;
        BoxCollider col = go.AddComponent<BoxCollider>();
        col.size = size;
        _walkColliders.Add(col);
    }

    private void BuildHull() {
        BoxCollider hull = gameObject.AddComponent<BoxCollider>();
        hull.center = L(0f, 0f, 0.8f);
        hull.size = new Vector3(2.1f, 0.7f, 4.5f) * S;

        BoxCollider deck = gameObject.AddComponent<BoxCollider>();
        deck.center = L(0f, -0.6f, 1.37f);
        deck.size = new Vector3(2f, 0.46f, 3f) * S;
        // The hollow shell has to leave the inertia of the solid body exactly as built.
        _rb.ResetInertiaTensor();
        Vector3 solidTensor = _rb.inertiaTensor;
        Quaternion solidTensorRot = _rb.inertiaTensorRotation;

        if (!Plugin.HollowCabin.Value) {
            _colliders.Add(hull);
            _colliders.Add(deck);
            return;
        }

        // DestroyImmediate rather than Destroy, because a deferred destroy would leave hull and
        // deck alongside the shell for the rest of the frame.
        DestroyImmediate(hull);
        DestroyImmediate(deck);
        _walkRoot = WalkBody(transform, "WalkShell");

        // Centre and size in model coordinates.
        void ShellPart(float x, float y, float z, float sx, float sy, float sz, bool walkOnly) =>
            ShellBox(transform, _walkRoot, L(x, y, z), SwapYZ(new Vector3(sx, sy, sz)) * S, Quaternion.identity, walkOnly);

        // Floor plates.
        ShellPart(0f, -0.685f, 0.41f, 1.24f, 3.07f, 0.22f, false);
        foreach (float wx in new[] { -0.83f, 0.83f }) {
            ShellPart(wx, -2.035f, 0.41f, 0.42f, 0.37f, 0.22f, false);
            ShellPart(wx, -0.065f, 0.41f, 0.42f, 1.83f, 0.22f, false);
        }

        // Front block and roof.
        ShellPart(0f, 1.605f, 0.885f, 2.1f, 1.51f, 0.53f, false);
        ShellPart(0f, 0.83f, 1.375f, 2.06f, 0.1f, 0.45f, false);
        ShellPart(0f, 0.5775f, 1.6f, 2.06f, 0.605f, 0.1f, false);
        ShellPart(0f, -0.9125f, 1.6f, 2.06f, 0.935f, 0.1f, false);
        foreach (float rx in new[] { -0.695f, 0.695f }) {
            ShellPart(rx, -0.085f, 1.6f, 0.67f, 0.72f, 0.1f, false);
        }

        // The roof piece between them covers the hatch and follows its state.
        int bodyIndex = _colliders.Count;
        int walkIndex = _walkColliders.Count;
        ShellPart(0f, -0.085f, 1.6f, 0.72f, 0.72f, 0.1f, false);
        _hatchCover = _colliders.Count > bodyIndex ? _colliders[bodyIndex] : null;
        _hatchCoverWalk = _walkColliders.Count > walkIndex ? _walkColliders[walkIndex] : null;
        UpdateHatchCover();

        // Side walls, with walk-only steps outside.
        foreach (float sx in new[] { -1.03f, 1.03f }) {
            ShellPart(sx, -1.67f, 0.76f, 0.06f, 1f, 0.48f, false);
            ShellPart(sx, 0f, 1.49f, 0.06f, 1.75f, 0.12f, false);
            ShellPart(sx * 1.13f, -0.06f, 0.27f, 0.24f, 1.6f, 0.08f, true);
        }

        // Rear wall pieces and the bumper step.
        foreach (float bx in new[] { -0.8f, 0.8f }) {
            ShellPart(bx, -2.18f, 0.76f, 0.4f, 0.12f, 0.48f, false);
        }
        ShellPart(0f, -2.18f, 0.535f, 1.2f, 0.12f, 0.03f, false);
        ShellPart(0f, -2.36f, 0.3f, 1.8f, 0.3f, 0.08f, true);

        // Walk-only seat pads.
        foreach (float px in new[] { -0.64f, 0.64f }) {
            foreach (float py in new[] { 0.22f, -0.52f }) {
                ShellPart(px, py, 0.645f, 0.46f, 0.5f, 0.1f, true);
            }
        }
        ShellPart(0f, 0f, 0.57f, 0.32f, 1.4f, 0.1f, true);

        // Shelves in the cargo area.
        ShellPart(0f, -1.42f, 0.685f, 1.13f, 1.16f, 0.04f, false);
        foreach (float tx in new[] { -0.78f, 0.78f }) {
            ShellPart(tx, -1.5f, 1.04f, 0.43f, 1.16f, 0.04f, false);
        }

        foreach (Door door in _doors) {
            BoxCollider c = door.T.gameObject.AddComponent<BoxCollider>();
            c.center = door.BoxCenter;
            c.size = new Vector3(0.06f, door.BoxSize.y, door.BoxSize.z);
            _colliders.Add(c);
            door.Col = c;
            BoxCollider walkCol = WalkBody(door.T, "WalkDoor").gameObject.AddComponent<BoxCollider>();
            walkCol.center = c.center;
            walkCol.size = c.size;
            _walkColliders.Add(walkCol);
        }

        if (_trunkLid != null) {
            // The lid gets a plate along its length and two side walls.
            Transform lidWalk = WalkBody(_trunkLid, "WalkLid");
            Vector3 ld = SwapYZ(new Vector3(0f, -0.963f, -0.387f));
            Quaternion lrot = Quaternion.LookRotation(ld.normalized, Vector3.up);
            // ld runs along the lid. The plate sits at its midpoint, faces along it and is as long
            // as it.
            ShellBox(_trunkLid, lidWalk, ld * 0.5f, new Vector3(1.95f, 0.06f, ld.magnitude), lrot);
            foreach (float wx in new[] { -0.98f, 0.98f }) {
                ShellBox(_trunkLid, lidWalk, ld * 0.5f + new Vector3(wx, -0.2f, 0f), new Vector3(0.05f, 0.4f, ld.magnitude * 0.9f), lrot);
            }
        }

        if (_tailgate != null) {
            Transform tailWalk = WalkBody(_tailgate, "WalkTailgate");
            ShellBox(_tailgate, tailWalk, SwapYZ(new Vector3(0f, 0.035f, 0.255f)), SwapYZ(new Vector3(1.2f, 0.06f, 0.51f)), Quaternion.identity);
        }

        // Each walk box overlaps its body box but sits on another rigidbody; without these ignores
        // the two would push against each other.
        foreach (Collider col in _colliders) {
            foreach (Collider wc in _walkColliders) {
                if (col != null && wc != null) {
                    Physics.IgnoreCollision(col, wc, true);
                }
            }
        }

        _rb.inertiaTensor = solidTensor;
        _rb.inertiaTensorRotation = solidTensorRot;
    }

    /// <summary>The wheels never touch the walk-only shell.</summary>
    private void IgnoreWalkForWheels() {
        foreach ((WheelCollider wc, Transform _) in _wheels) {
            foreach (Collider wcol in _walkColliders) {
                if (wc != null && wcol != null) {
                    Physics.IgnoreCollision(wc, wcol, true);
                }
            }
        }
    }

    internal bool IsWalkCollider(Collider c) => c != null && _walkColliders.Contains(c);

    /// <summary>
    /// Every half second decides per player which of the truck's colliders they pass through:
    /// players pass the body colliders when seated, when the walk-only shell exists, or when
    /// they are remote players while this client owns the physics online; seated players also
    /// pass the walk-only shell.
    /// </summary>
    private void RefreshPlayerCollisions() {
        if (Time.time < _nextCollisionRefresh) {
            return;
        }

        _nextCollisionRefresh = Time.time + 0.5f;
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || sor.allPlayerScripts == null) {
            return;
        }

        PlayerControllerB local = TruckDebugSpawner.LocalPlayer;
        bool ownerOnline = IsPhysicsOwner && TruckNet.Online;
        foreach (PlayerControllerB p in sor.allPlayerScripts) {
            if (p == null) {
                continue;
            }

            bool mountedHere = false;
            foreach (Seat seat in _seats) {
                if (seat.Occupant == p) {
                    mountedHere = true;
                    break;
                }
            }

            // With a walk-only shell every player passes the body colliders and stands on the walk
            // boxes instead. Without it, only seated players pass them, plus remote players when
            // this client owns the physics online.
            bool passRider = mountedHere || _walkColliders.Count > 0 || (ownerOnline && p != local && p.isPlayerControlled);
            // The dictionaries hold the current ignore state, so SetIgnore runs only on a change.
            if (passRider != _bodyIgnored.ContainsKey(p)) {
                SetIgnore(_bodyIgnored, _colliders, p, passRider);
            }

            if (mountedHere != _walkIgnored.ContainsKey(p)) {
                SetIgnore(_walkIgnored, _walkColliders, p, mountedHere);
            }
        }
    }

    /// <summary>
    /// Knocks down the trees the truck drives into at speed: terrain objects carry a
    /// TerrainObstacleTrigger, and RoundManager removes the tree on this client.
    /// </summary>
    private void CheckTrees() {
        if (Time.time < _nextTreeCheck || RoundManager.Instance == null) {
            return;
        }

        _nextTreeCheck = Time.time + 0.08f;
        Vector3 vel = AverageVelocity;
        if (vel.magnitude <= 5f) {
            return;
        }

        Vector3 tc = transform.TransformPoint(L(0f, 0.05f, 0.9f));
        Vector3 half = new(1.2f, 0.75f, 2.6f);
        half.x *= S;
        half.y *= S;
        half.z *= S;
        Collider[] hits = Physics.OverlapBox(tc, half, transform.rotation, ~0, QueryTriggerInteraction.Collide);
        foreach (Collider col in hits) {
            if (col == null || col.GetComponent<TerrainObstacleTrigger>() == null) {
                continue;
            }

            Vector3 tp = col.transform.position;
            // Trees more than 80 degrees off the direction of travel, or within 1 m of one already
            // broken, are skipped.
            if (Vector3.Angle(vel, tp - _rb.position) >= 80f || _brokenTrees.Exists(b => (b - tp).sqrMagnitude < 1f)) {
                continue;
            }

            _brokenTrees.Add(tp);
            // Only the latest 64 positions are kept, and the oldest is dropped.
            if (_brokenTrees.Count > 64) {
                _brokenTrees.RemoveAt(0);
            }

            RoundManager.Instance.DestroyTreeOnLocalClient(tp);
            // Each tree takes 18% of the speed, so two in one check leave 0.82 × 0.82 ≈ 67%.
            _rb.velocity *= 0.82f;
            PlayCrash(1, -1, 0.8f, true);
            Plugin.Log.LogInfo($"Broke a tree at {tp} ({vel.magnitude:0.0} m/s).");
        }
    }

    internal bool MagnetAttached { get; private set; }

    /// <summary>
    /// The ship's magnet picks up the truck when it is switched on close to it. The truck
    /// hangs alongside the magnet on the side away from the ship, or on the other side
    /// when that one is blocked.
    /// </summary>
    private void CheckMagnet() {
        StartOfRound sor = StartOfRound.Instance;
        if (MagnetAttached || sor == null || !sor.magnetOn || sor.isObjectAttachedToMagnet || sor.magnetPoint == null || Destroyed) {
            return;
        }

        Vector3 magnetPos = sor.magnetPoint.position;
        const float height = 1.06f;

        // p is a horizontal unit direction. With S = 1 the spot is 1.18 m out from the magnet,
        // 1.05 m below it and 0.06 m back along the truck's facing.
        Vector3 Place(Vector3 p, Quaternion q) =>
            magnetPos + p * (height * S + 0.12f) - Vector3.up * (1.05f * S) - q * new Vector3(0f, 0f, 0.06f * S);

        bool Clear(Vector3 pos, Quaternion q) {
            Vector3 c = pos + q * L(0f, 0.06f, 0.95f);
            return !Physics.CheckBox(
                c, new Vector3(1f, 0.5f, 2.2f) * S, q, 2304, QueryTriggerInteraction.Ignore);
        }

        // The magnet point is clamped into the hull's box in model units, and the gap scaled back
        // by S must be at most 4.5. For example, a magnet at height 5 above a 1.6 top is 3.4 away.
        Vector3 local = transform.InverseTransformPoint(magnetPos) / S;
        Vector3 hp = new(local.x, local.z, local.y);
        Vector3 nearest = new(
            Mathf.Clamp(hp.x, -1.06f, 1.06f),
            Mathf.Clamp(hp.y, -2.24f, 2.36f),
            Mathf.Clamp(hp.z, 0.4f, 1.6f));
        if (Vector3.Distance(hp, nearest) * S > 4.5f) {
            return;
        }

        // Line of sight: not attaching through a wall between the hull point and the magnet.
        if (Physics.Linecast(transform.TransformPoint(L(0f, 0f, 1f)), magnetPos, 256, QueryTriggerInteraction.Ignore)) {
            return;
        }

        // u points horizontally from the elevator out through the magnet. If the magnet sits
        // straight above the elevator, the direction toward the truck is used instead.
        Vector3 towards = sor.elevatorTransform != null ? sor.elevatorTransform.position : magnetPos - sor.magnetPoint.forward;
        Vector3 u = Vector3.ProjectOnPlane(magnetPos - towards, Vector3.up);
        if (u.sqrMagnitude < 0.01f) {
            u = Vector3.ProjectOnPlane(transform.position - magnetPos, Vector3.up);
        }

        u.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, u);
        // right is flipped to agree with the truck's facing, so the truck hangs without turning
        // around.
        if (Vector3.Dot(right, transform.forward) < 0f) {
            right = -right;
        }

        Quaternion ql = Quaternion.LookRotation(right, Vector3.up);
        Vector3 pl = Place(u, ql);
        if (!Clear(pl, ql)) {
            Quaternion qa = Quaternion.LookRotation(-right, Vector3.up);
            Vector3 pa = Place(-u, qa);
            if (Clear(pa, qa)) {
                ql = qa;
                pl = pa;
            } else {
                Plugin.Log.LogWarning("Magnet: no clear spot found, hanging it on the outer side anyway.");
            }
        }

        // The pose is stored relative to the magnet point so the truck follows it.
        AttachToMagnet(sor.magnetPoint.InverseTransformPoint(pl), Quaternion.Inverse(sor.magnetPoint.rotation) * ql, true);
    }

    /// <summary>Marks the truck as held by the magnet and starts moving it to its spot there.</summary>
    private void AttachToMagnet(Vector3 localPos, Quaternion localRot, bool claim) {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || sor.magnetPoint == null) {
            return;
        }

        MagnetAttached = true;
        _magLocalPos = localPos;
        _magLocalRot = localRot;
        _magStartPos = transform.position;
        _magStartRot = transform.rotation;
        // _magT = 0 starts the move from the pose captured above.
        _magT = 0f;
        _rb.isKinematic = true;
        _rb.interpolation = RigidbodyInterpolation.None;
        sor.isObjectAttachedToMagnet = true;
        _magClaimed = true;
        // Taking the current phase means only a later change from orbit to landing counts as a
        // round start. Until then no release is ignored.
        _wasInOrbit = sor.inShipPhase;
        _autoOffEaten = true;
        _heldMagnetLogged = false;

        VehicleController vc = _tune.Vc;
        if (vc != null && vc.maxCollisions != null && vc.maxCollisions.Length != 0) {
            _oneShotAudio.PlayOneShot(vc.maxCollisions[0], 0.6f);
        }

        Plugin.Log.LogInfo("Truck pulled onto the ship's magnet.");
    }

    private void DetachFromMagnet() {
        MagnetAttached = false;
        StartOfRound sor = StartOfRound.Instance;
        // The ship flag is cleared only if this truck set it, so another object on the magnet
        // keeps it.
        if (_magClaimed && sor != null) {
            sor.isObjectAttachedToMagnet = false;
        }

        _magClaimed = false;
        foreach (CargoItem c in _cargo) {
            if (c.Item != null) {
                c.Item.isInElevator = false;
                c.Item.isInShipRoom = false;
            }
        }

        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        // Only the physics owner releases the body. Other peers stay kinematic.
        if (IsPhysicsOwner) {
            _rb.isKinematic = false;
            _rb.velocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
        }

        Plugin.Log.LogInfo("Magnet off: truck released.");
    }

    /// <summary>Remembers when a round starts so the ship's own auto-off can be eaten once.</summary>
    private void TrackRoundStart(StartOfRound sor) {
        bool orbit = sor.inShipPhase;
        // A round starts when the ship leaves the orbit phase.
        if (_wasInOrbit && !orbit) {
            _roundStartAt = Time.time;
            _autoOffEaten = false;
        }

        _wasInOrbit = orbit;
    }

    /// <summary>
    /// The magnet holds on while the ship is in orbit. Within 15 seconds after a round has
    /// started, the first release is ignored once, so the truck stays on the magnet until
    /// the crew lets it go on purpose.
    /// </summary>
    private bool MagnetMustHold(StartOfRound sor) {
        if (sor.inShipPhase) {
            return true;
        }

        // At most one release per round is ignored, and only within 15 seconds of the start.
        if (!_autoOffEaten && Time.time < _roundStartAt + 15f) {
            _autoOffEaten = true;
            return true;
        }

        return false;
    }
}
