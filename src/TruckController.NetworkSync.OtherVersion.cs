/*
 * Runs the truck's in-cab radar screen, its spawn and session cleanup, multiplayer sync, carrying
 * of riders and walkers, destruction by over-revving in Park, and registration of panel levers.
 * The physics owner is the driver's machine, or every machine when offline; it simulates the
 * rigidbody and sends a Phys packet at most every 0.05 s. Other machines decode that packet in
 * ReadPhys, store the pose, and NetFollowStep moves their kinematic body toward an extrapolated
 * target. A player who joins gets a spawn message, a FullState packet and the panel state from
 * SendWholeStateTo, which ReadFullState applies in the same order. UpdateMonitor renders the ship
 * map's target through a private camera, throttled to MonitorFps.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        // ---------------- radar screen ----------------
        // The screen follows the ship map's current target with a camera of our own,
        // and only runs while the engine is on and the local player is near.
        private void UpdateMonitor()
        {
            // The screen is built lazily on the first call, so later steps can rely on the screen
            // renderer and its on and off materials.
            if (!_monBuilt) BuildMonitor();
            // A camera enabled on the previous frame is switched off here. Each camera therefore
            // renders for a single frame per throttled tick instead of every frame.
            if (_monRenderedThisFrame) { if (_monCam != null) _monCam.enabled = false; if (_gunCam != null) _gunCam.enabled = false; _monRenderedThisFrame = false; }

            PlayerControllerB local = TruckDebugSpawner.LocalPlayer;
            // The range scales with S, so with S = 1 the local player must be within 9 units of
            // the truck's origin.
            bool near = local != null && !local.isPlayerDead
                        && Vector3.Distance(local.transform.position, transform.position) < 9f * S;
            bool want = EngineOn && !Destroyed && near && MonitorPower;
            // The material swap and the log run only when the wanted state changes, not on every
            // frame.
            if (want != _monShowing)
            {
                _monShowing = want;
                if (_monScreen != null) _monScreen.sharedMaterial = want ? _monOn : _monOff;
                Plugin.Log.LogInfo("HMMWV radar screen " + (want ? "on" : "off") + ".");
            }

            if (!want) return;
            // The camera is retried on every frame while it is missing, but the warning is limited
            // to once per 10 seconds through _monWarnAt.
            if (_monCam == null && !MakeMonitorCamera())
            {
                if (Time.time > _monWarnAt)
                {
                    _monWarnAt = Time.time + 10f;
                    Plugin.Log.LogWarning("HMMWV radar: no ship map camera found.");
                }
                return;
            }
            // In gun camera mode the radar target is ignored. Enemy marks are placed against the
            // world origin, and the gun camera is rendered on the same FPS throttle.
            if (GunCamMode)
            {
                PlaceEnemyMarks(Vector3.zero);
                if (_gunCam == null && !MakeGunCamera()) return;
                if (Time.time < _monNextRender) return;
                _monNextRender = Time.time + 1f / MonitorFps;
                _gunCam.enabled = true;
                _monRenderedThisFrame = true;
                return;
            }

            var targets = RadarTargets;
            if (targets == null || targets.Count == 0) return;
            // A stale index wraps back to the first target when the list has shrunk.
            if (_monTarget >= targets.Count) _monTarget = 0;
            TransformAndName ta = targets[_monTarget];
            if (ta == null || ta.transform == null) return;

            if (Time.time < _monNextRender) return;
            _monNextRender = Time.time + 1f / MonitorFps;

            var map = StartOfRound.Instance.mapScreen;
            // The clip planes are read by reflection from the ship's map screen. If the field is
            // missing or does not hold a float, 0 is used.
            float nearClip = FNearPlane != null && FNearPlane.GetValue(map) is float nearPlane ? nearPlane : 0f;
            float farClip = FFarPlane != null && FFarPlane.GetValue(map) is float farPlane ? farPlane : 0f;

            PlayerControllerB pt = ta.transform.GetComponent<PlayerControllerB>();
            Vector3 focus = ta.transform.position;
            // Follow a dead player's body, as the ship's map does.
            if (pt != null && pt.isPlayerDead && pt.deadBody != null) focus = pt.deadBody.transform.position;
            // Inside the hangar ship the clip planes are fixed. Outside the facility the map's
            // planes are widened by 18 units each way. Inside the facility the map's planes are
            // used unchanged.
            if (pt != null && pt.isInHangarShipRoom) { _monCam.nearClipPlane = -0.96f; _monCam.farClipPlane = 7.52f; }
            else if (pt != null && !pt.isInsideFactory) { _monCam.nearClipPlane = nearClip - 18f; _monCam.farClipPlane = farClip + 18f; }
            else { _monCam.nearClipPlane = nearClip; _monCam.farClipPlane = farClip; }
            // The camera sits 3.636 units above the focus point, and the clip planes are measured
            // from there.
            _monCam.transform.position = new Vector3(focus.x, focus.y + 3.636f, focus.z);
            PlaceEnemyMarks(focus);
            // The base size is captured once, using a negative value as the sentinel. Zoom then
            // scales the original size instead of compounding on every frame.
            if (_monBaseSize < 0f) _monBaseSize = _monCam.orthographic ? _monCam.orthographicSize : _monCam.fieldOfView;
            float f = RadarFar ? RadarFarZoom : 1f;
            if (_monCam.orthographic) _monCam.orthographicSize = _monBaseSize * f;
            else _monCam.fieldOfView = Mathf.Min(170f, 2f * Mathf.Atan(Mathf.Tan(_monBaseSize * .5f * Mathf.Deg2Rad) * f) * Mathf.Rad2Deg);
            _monCam.enabled = true;
            _monRenderedThisFrame = true;
        }

        private void DestroyMonitor()
        {
            // The camera's whole GameObject is destroyed. The render texture is released before
            // the asset itself is destroyed.
            if (_monCam != null) UnityEngine.Object.Destroy(_monCam.gameObject);
            if (_monRT != null) { _monRT.Release(); UnityEngine.Object.Destroy(_monRT); }
        }

        // ------------------------------------------------------------------
        // Spawn / despawn.
        // ------------------------------------------------------------------
        internal static void SpawnOrMove(Vector3 pos, Quaternion rot, bool send)
        {
            // Only one truck is kept in the static Current, so a later call moves that truck
            // instead of creating another.
            if (Current == null)
            {
                Current = Create(pos, rot);
                Plugin.Log.LogInfo("Truck spawned at " + pos + ".");
            }
            else Current.ResetTo(pos, rot);
            // With send false only the local truck changes. With send true the pose is broadcast
            // through TruckNet.SendSpawn.
            if (send) TruckNet.SendSpawn(pos, rot);
        }

        internal static void OnSessionEnded()
        {
            // The shop state is saved before the truck is torn down.
            HumveeShop.SaveBeforeSessionEnd();
            if (Current != null)
            {
                Plugin.Log.LogInfo("Game session ended: removing the truck.");
                UnityEngine.Object.Destroy(Current.gameObject);
                Current = null;
            }
        }

        // ------------------------------------------------------------------
        // Multiplayer. The driver's machine runs the truck's physics; every other
        // machine follows the state it sends.
        // ------------------------------------------------------------------
        internal ulong OwnerClientId { get { var p = Driver; return p != null && p.isPlayerControlled ? p.actualClientId : 0UL; } }
        /// <summary>
        /// When offline, every machine counts as the owner and runs its own physics.
        /// </summary>
        internal bool IsPhysicsOwner { get { return !TruckNet.Online || OwnerClientId == TruckNet.LocalId; } }

        /// <summary>
        /// Returns false on the physics owner, so the caller can simulate. Returns true on a
        /// follower after it has moved the body toward the network state.
        /// </summary>
        private bool NetFollowStep(float dt)
        {
            bool owner = IsPhysicsOwner;
            // On becoming owner, the body leaves kinematic mode and inherits the last received
            // velocities, so it carries on instead of stopping dead. While the magnet holds the
            // truck, it stays kinematic.
            if (owner != _wasOwner)
            {
                _wasOwner = owner;
                if (owner && !MagnetAttached)
                {
                    _rb.isKinematic = false;
                    _rb.velocity = _hasNet ? _netVel : Vector3.zero;
                    _rb.angularVelocity = _hasNet ? _netAngVel : Vector3.zero;
                    Plugin.Log.LogInfo("This game now drives the truck's physics.");
                }
            }
            if (owner) return false;

            // A follower keeps its body kinematic, so only MovePosition and MoveRotation place it.
            if (!_rb.isKinematic) _rb.isKinematic = true;
            if (MagnetAttached || !_hasNet) return true; // the magnet keeps things placed
            // Extrapolation is capped at 0.3 s past the last packet. For example, 0.1 s after a
            // packet carrying 10 m/s, the target lies 1 m ahead of the received position.
            float extra = Mathf.Clamp(Time.time - _netTime, 0f, 0.3f);
            Vector3 predicted = _netPos + _netVel * extra;
            // Rotation is extrapolated by turning about the angular velocity's axis by |ω|·t. When
            // ω is near zero the axis falls back to up, which avoids normalizing a zero vector.
            Quaternion predRot = Quaternion.AngleAxis(_netAngVel.magnitude * Mathf.Rad2Deg * extra,
                _netAngVel.sqrMagnitude > 1e-6f ? _netAngVel.normalized : Vector3.up) * _netRot;
            // This smoothing is independent of frame rate. At dt = 1/60 it closes about 21% of the
            // gap per frame, since 1 − e^(−0.233) ≈ 0.21.
            float lerp = 1f - Mathf.Exp(-dt * 14f);
            if (Vector3.Distance(_rb.position, predicted) > 6f) lerp = 1f; // far behind: snap, do not chase
            _rb.MovePosition(Vector3.Lerp(_rb.position, predicted, lerp));
            _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, predRot, lerp));
            // Received velocities go into a ring buffer, and AverageVelocity is their mean over
            // the buffer's length.
            _velHistory[_velIndex] = _netVel;
            _velIndex = (_velIndex + 1) % _velHistory.Length;
            Vector3 avg = Vector3.zero;
            foreach (Vector3 v in _velHistory) avg += v;
            AverageVelocity = avg / _velHistory.Length;
            // Turn the front wheels to the received steering.
            _fl.steerAngle = _fr.steerAngle = 15f * _steeringInput;
            return true;
        }

        private void PoseRemoteWheels()
        {
            // Only the forward part of the network velocity spins the wheels. Distance divided by
            // radius gives radians, which are converted to degrees and wrapped to 0–360.
            float groundSpeed = Vector3.Dot(_hasNet ? _netVel : Vector3.zero, transform.forward);
            // The radius has a floor of 0.1, which keeps the division finite at very small scales.
            _remoteSpin = Mathf.Repeat(_remoteSpin + groundSpeed / Mathf.Max(WheelRadius * S, .1f) * Mathf.Rad2Deg * Time.deltaTime, 360f);
            foreach (var wh in _wheels)
            {
                WheelCollider wc = wh.wc;
                Transform t = wh.mesh;
                Transform wheelMount = wc.transform;
                // The default wheel height is the suspension's rest position. A ground hit within
                // suspension travel plus wheel radius overrides it, so the wheel meshes rest on
                // the terrain while the body is only following the network.
                Vector3 targetPos = wheelMount.position - wheelMount.up * wc.suspensionDistance * (1f - wc.suspensionSpring.targetPosition);
                // The layer mask falls back to all layers when StartOfRound is absent. Hits on the
                // truck's own colliders are skipped, so a wheel never sits on the body.
                if (UnityEngine.Physics.Raycast(wheelMount.position, -wheelMount.up, out RaycastHit hit, wc.suspensionDistance + wc.radius,
                    StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0, QueryTriggerInteraction.Ignore)
                    && !IsOwnCollider(hit.collider))
                    targetPos = hit.point + wheelMount.up * wc.radius;
                t.SetPositionAndRotation(targetPos, wheelMount.rotation
                    * Quaternion.Euler(0f, wc.steerAngle, 0f) * Quaternion.Euler(_remoteSpin, 0f, 0f));
            }
        }

        private void SendPhysIfOwner()
        {
            // Sends at most 20 times a second, and only from the physics owner while online.
            if (!TruckNet.Online || !IsPhysicsOwner || Time.time < _nextPhysSend) return;
            _nextPhysSend = Time.time + 0.05f;
            Vector3 pos = _rb.position;
            // A kinematic body reports zero velocities, so receivers do not extrapolate a truck
            // that is being held in place.
            Vector3 lv = _rb.isKinematic ? Vector3.zero : _rb.velocity;
            Vector3 av = _rb.isKinematic ? Vector3.zero : _rb.angularVelocity;
            Quaternion rot = _rb.rotation;
            float steer = _steeringInput, thr = _throttle;
            byte gear = (byte)_gear, sw = (byte)SwitchPos, lights = (byte)Lights;
            // The flag bits are 1 engine, 2 park brake, 4 low range, 8 wipers, 16 horn, 32 magnet
            // and 64 destroyed. ReadPhys decodes the same bits.
            int flags = (EngineOn ? 1 : 0) | (ParkBrake ? 2 : 0) | (LowRange ? 4 : 0) | (WipersOn ? 8 : 0)
                      | (_hornHeld ? 16 : 0) | (MagnetAttached ? 32 : 0) | (Destroyed ? 64 : 0);
            // All values are copied into locals first, so the writer callback sends this tick's
            // state.
            Vector3 mp = _magLocalPos;
            Quaternion mr = _magLocalRot;
            TruckNet.Send(TruckNet.Msg.Phys, w =>
            {
                w.WriteValueSafe(pos); w.WriteValueSafe(rot);
                w.WriteValueSafe(lv); w.WriteValueSafe(av);
                w.WriteValueSafe(steer); w.WriteValueSafe(thr);
                w.WriteValueSafe(gear); w.WriteValueSafe(sw); w.WriteValueSafe(lights);
                w.WriteValueSafe(flags);
                // The magnet pose is appended only when bit 32 is set. The reader checks the same
                // bit, which keeps the two sides aligned.
                if ((flags & 32) != 0) { w.WriteValueSafe(mp); w.WriteValueSafe(mr); }
            }, false);
        }

        internal void ReadPhys(ref Unity.Netcode.FastBufferReader r)
        {
            // The whole packet is read before the ownership check, so the stream is fully consumed
            // either way.
            r.ReadValueSafe(out Vector3 pos);
            r.ReadValueSafe(out Quaternion rot);
            r.ReadValueSafe(out Vector3 lv);
            r.ReadValueSafe(out Vector3 av);
            r.ReadValueSafe(out float steer);
            r.ReadValueSafe(out float thr);
            r.ReadValueSafe(out byte gear);
            r.ReadValueSafe(out byte sw);
            r.ReadValueSafe(out byte lights);
            r.ReadValueSafe(out int flags);
            Vector3 mp = Vector3.zero; Quaternion mr = Quaternion.identity;
            if ((flags & 32) != 0) { r.ReadValueSafe(out mp); r.ReadValueSafe(out mr); }
            if (IsPhysicsOwner) return; // our own physics are authoritative

            // _netTime stamps the arrival time, which NetFollowStep uses as the base for
            // extrapolation.
            _netPos = pos; _netRot = rot; _netVel = lv; _netAngVel = av; _netTime = Time.time;
            // The first packet teleports both the body and the transform, so following starts from
            // the sender's pose instead of sliding there.
            if (!_hasNet)
            { _hasNet = true; _rb.position = pos; _rb.rotation = rot; transform.SetPositionAndRotation(pos, rot); }
            _steeringInput = steer;
            // The steering animation value is a third of the input, clamped to ±0.99.
            _steerAnim = Mathf.Clamp(steer / 3f, -.99f, .99f);
            _throttle = thr;
            PlayerControllerB d = Driver;
            Gear g = (Gear)gear;
            // Each control that changes remotely makes the driver reach for it through
            // RemoteReachFor. The comparisons run before the new values are stored.
            if (g != _gear) { SetGear(g); RemoteReachFor(d, "Gear", false); }
            EngineSwitch ig = (EngineSwitch)sw;
            // Switching from Stop to Run while the engine is still off starts the glow plug wait
            // of GlowPlugTime seconds.
            if (ig != SwitchPos && SwitchPos == EngineSwitch.Stop && ig == EngineSwitch.Run
                && (flags & 1) == 0) _glowUntil = Time.time + GlowPlugTime;
            if (ig != SwitchPos) RemoteReachFor(d, "Ignition", true);
            SwitchPos = ig;
            bool engon = (flags & 1) != 0;
            if (engon != EngineOn) SetIgnition(engon);
            LightMode l = (LightMode)lights;
            if (l != Lights) RemoteReachFor(d, "Lights", true);
            // SetLightMode is called on every packet, not only when the mode changes.
            SetLightMode(l);
            if (ParkBrake != ((flags & 2) != 0)) RemoteReachFor(d, "ParkBrake", true);
            if (LowRange != ((flags & 4) != 0)) RemoteReachFor(d, "Transfer", false);
            if (WipersOn != ((flags & 8) != 0)) RemoteReachFor(d, "Wipers", true);
            ParkBrake = (flags & 2) != 0; LowRange = (flags & 4) != 0; WipersOn = (flags & 8) != 0;
            bool horn = (flags & 16) != 0;
            // _hornFromNet records the horn state before HornDown or HornUp runs.
            if (horn != _hornHeld) { _hornFromNet = horn; if (horn) HornDown(); else HornUp(); }
            if (horn) RemoteReachFor(d, "Horn", false);
            // The packet's magnet pose attaches the truck only if it is not attached already.
            if ((flags & 32) != 0 && !MagnetAttached)
            {
                if (!_seenMagState) MagnetOnQuiet(); // joined while it was already hooked up: slam it down
                AttachToMagnet(mp, mr, false);
            }
            // After the first packet, later attaches skip the quiet magnet setup.
            _seenMagState = true;
            // Explode(false) does not broadcast the explosion again.
            if ((flags & 64) != 0 && !Destroyed) Explode(false);
        }

        /// <summary>
        /// Remote door changes are applied with send false, so they are not echoed back.
        /// </summary>
        internal void NetDoor(int i, bool open) { SetDoor(i, open, false); }

        internal void NetSeat(int seat, PlayerControllerB p)
        {
            if (p == null || p == TruckDebugSpawner.LocalPlayer) return; // seen locally while the message was in flight
            // The player is first cleared from every seat, so a seat change cannot leave them in
            // two seats at once.
            foreach (Seat s in _seats) if (s.Occupant == p) s.Occupant = null;
            if (seat >= 0 && seat < _seats.Count)
            {
                // If the local player already holds the seat, the incoming player keeps it and the
                // local player is forced out.
                if (_seats[seat].Occupant != null && _seats[seat].Occupant == TruckDebugSpawner.LocalPlayer)
                {
                    Plugin.Log.LogWarning("Seat " + _seats[seat].Name + " was taken by two players at once; " + p.playerUsername + " keeps it.");
                    ForceExitLocal();
                }
                _seats[seat].Occupant = p;
                // Seated players stop colliding with the truck. A seat index outside the list,
                // such as −1, means leaving and restores collision.
                SetPlayerCollision(p, false);
                Plugin.Log.LogInfo(p.playerUsername + " sat in " + _seats[seat].Name + ".");
            }
            else SetPlayerCollision(p, true);
        }

        // Remote players are not simulated on this machine: put their bodies
        // in their seats ourselves.
        private void PlaceRemoteOccupants()
        {
            PlayerControllerB local = TruckDebugSpawner.LocalPlayer;
            for (int i = 0; i < _seats.Count; i++)
            {
                Seat s = _seats[i];
                PlayerControllerB p = s.Occupant;
                if (p == null || p == local) continue;
                // Occupants who stopped being controlled, died or were grabbed by an enemy are
                // removed from the seat, and their collision is restored.
                if (!p.isPlayerControlled || p.isPlayerDead || p.inAnimationWithEnemy != null)
                { s.Occupant = null; SetPlayerCollision(p, true); continue; }
                Vector3 bodyLocal; Quaternion bodyRot;
                if (s.Standing)
                {
                    // A standing gunner is placed at GunnerStepZ and turned by the gun's yaw.
                    bodyLocal = L(s.Eye.x, s.Eye.y, GunnerStepZ) + HandTuner.Offset("3P_GunnerBody");
                    bodyRot = transform.rotation * Quaternion.AngleAxis(_gunYaw, Vector3.up);
                }
                else
                {
                    // A seated body goes to the seat's root if it has one, or else 1.2 units below
                    // the eye. A SeatHeight above 0.22 lowers the body; for example, 0.3 gives
                    // −0.08.
                    bodyLocal = (s.HasRoot ? s.RootLocal : L(s.Eye) - Vector3.up * 1.2f) + HandTuner.Offset("3P_SeatBody")
                                + Vector3.up * (0.22f - Plugin.SeatHeight.Value);
                    bodyRot = transform.rotation;
                }
                // Positions are set in truck space on each call, so remote bodies follow the
                // moving truck.
                p.transform.position = transform.TransformPoint(bodyLocal);
                p.transform.rotation = bodyRot;
            }
        }

        // Under the roof the local walker is kept crouched.
        internal bool HoldsCrouched(PlayerControllerB p)
        { return p != null && p == TruckDebugSpawner.LocalPlayer && _localSeat < 0 && _riding && _underRoof; }

        // A player walking inside the truck's body is carried along with it.
        private void CarryLocalWalker()
        {
            PlayerControllerB p = TruckDebugSpawner.LocalPlayer;
            // Seated, dead, uncontrolled or animating players are not carried, and the anchor is
            // dropped.
            if (p == null || _localSeat >= 0 || p.isPlayerDead || !p.isPlayerControlled || p.inSpecialInteractAnimation)
            { _riding = false; return; }

            Vector3 loc = transform.InverseTransformPoint(p.transform.position);
            // The offset is divided by S and y and z are swapped, so tru.y is fore-aft and tru.z
            // is height, both in unscaled units.
            Vector3 tru = new Vector3(loc.x, loc.z, loc.y) / S;
            // The inside box is |x| < 1, fore-aft between −2.15 and 0.85, and height between 0.35
            // and 1.2.
            bool inside = Mathf.Abs(tru.x) < 1f && tru.y > -2.15f && tru.y < .85f && tru.z > 0.35f && tru.z < 1.2f;
            if (!inside) { _riding = false; _underRoof = false; return; }
            // The roof covers everything forward of −1.4, and the rear area as well when the trunk
            // is closed.
            _underRoof = tru.y > -1.4f || !TrunkOpen;
            // A small area under an open hatch counts as open sky.
            if (HatchOpen && Mathf.Abs(tru.x) < .36f && tru.y > -.445f && tru.y < .275f) _underRoof = false;
            if (_underRoof && !p.isCrouching) p.Crouch(true);
            // The player is moved by how far the recorded anchor moved with the truck, plus their
            // own drift since then. They are also turned by the truck's change in yaw, so a
            // stationary truck leaves them untouched.
            if (_riding)
            {
                Vector3 drift = p.transform.position - _rideWorld;
                Vector3 carried = transform.TransformPoint(_rideLocal);
                if ((carried - _rideWorld).sqrMagnitude > 1e-6f)
                {
                    p.transform.position = carried + drift;
                    float turn = Mathf.DeltaAngle(_rideYaw, transform.eulerAngles.y);
                    p.transform.Rotate(0f, turn, 0f, Space.World);
                }
            }
            // The anchor is recorded again on every frame, in both world and truck space, for the
            // next step.
            _riding = true;
            _rideWorld = p.transform.position;
            _rideLocal = transform.InverseTransformPoint(_rideWorld);
            _rideYaw = transform.eulerAngles.y;
        }

        // ---------------- network ----------------

        // Everything a player who joins needs to see the truck as it is:
        // body, doors, radio, seats and cargo.
        internal static void SendWholeStateTo(ulong client)
        {
            TruckController t = Current;
            // Nothing is sent when no truck exists.
            if (t == null) return;
            TruckNet.SendSpawn(t.transform.position, t.transform.rotation, client);
            int doors = 0;
            // An open door i sets bit i. For example, doors 0 and 2 open give 5.
            for (int i = 0; i < t._doors.Count; i++) if (t._doors[i].Open) doors |= 1 << i;
            bool hatch = t.HatchOpen, trunk = t.TrunkOpen, radio = t.RadioOn, tailgate = t.TailgateOpen;
            int radioClip = -1; float radioTime = 0f;
            VehicleController vc = t._tune.Vc;
            // A radio track still pending is sent with its start time advanced by the time spent
            // waiting since it was queued.
            if (radio && t._radioPending >= 0) { radioClip = t._radioPending; radioTime = t._radioPendingTime + (Time.time - t._radioPendingAt); }
            else if (radio && t._radioAudio.clip != null)
            {
                int mine = RadioSongs.IndexOf(t._radioAudio.clip);
                // Extra songs are encoded as 100 plus their RadioSongs index, the game's clips as
                // their index in radioClips, and −1 when neither list matches.
                radioClip = mine >= 0 ? 100 + mine : (vc != null && vc.radioClips != null ? System.Array.IndexOf(vc.radioClips, t._radioAudio.clip) : -1);
                radioTime = t._radioAudio.time;
            }
            var seats = new System.Collections.Generic.List<(int, ulong)>();
            for (int i = 0; i < t._seats.Count; i++)
                if (t._seats[i].Occupant != null) seats.Add((i, t._seats[i].Occupant.playerClientId));
            var cargo = new System.Collections.Generic.List<(ulong, UnityEngine.Vector3, UnityEngine.Quaternion)>();
            foreach (CargoItem c in t._cargo)
                if (c.Item != null) cargo.Add((c.Item.NetworkObjectId, c.LocalPos, c.LocalRot));
            TruckNet.Send(TruckNet.Msg.FullState, w =>
            {
                w.WriteValueSafe(doors); w.WriteValueSafe(hatch); w.WriteValueSafe(trunk);
                w.WriteValueSafe(tailgate); w.WriteValueSafe(radio); w.WriteValueSafe(radioClip); w.WriteValueSafe(radioTime);
                // Counts are written before their entries, so the reader knows how many pairs
                // follow.
                w.WriteValueSafe(seats.Count);
                foreach (var (seat, id) in seats) { w.WriteValueSafe(seat); w.WriteValueSafe(id); }
                w.WriteValueSafe(cargo.Count);
                foreach (var (id, lp, lr) in cargo) { w.WriteValueSafe(id); w.WriteValueSafe(lp); w.WriteValueSafe(lr); }
            }, true, client);
            // The panel state is sent after the full state.
            t.SendPanel(client, -1);
            Plugin.Log.LogInfo("Sent the truck to a player who joined (client " + client + ").");
        }

        internal void ReadFullState(ref Unity.Netcode.FastBufferReader r)
        {
            // The reads must mirror the write order in SendWholeStateTo exactly.
            r.ReadValueSafe(out int doors);   r.ReadValueSafe(out bool hatch);
            r.ReadValueSafe(out bool trunk); r.ReadValueSafe(out bool tailgate);
            SetTailgate(tailgate, false);
            r.ReadValueSafe(out bool radio);
            r.ReadValueSafe(out int radioClip); r.ReadValueSafe(out float radioTime);
            for (int i = 0; i < _doors.Count; i++) SetDoor(i, (doors & (1 << i)) != 0, false);
            SetHatch(hatch, false, null);
            SetTrunk(trunk, false);
            // The radio is only ever switched on here. A false value leaves the current radio
            // untouched.
            if (radio) SetRadio(true, radioClip, radioTime, false);
            r.ReadValueSafe(out int seatCount);
            for (int i = 0; i < seatCount; i++)
            {
                r.ReadValueSafe(out int seat);
                r.ReadValueSafe(out ulong clientId);
                // Each seat goes through NetSeat, which ignores null players and the local player.
                NetSeat(seat, TruckNet.PlayerById(clientId));
            }
            r.ReadValueSafe(out int cargoCount);
            for (int i = 0; i < cargoCount; i++)
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out Vector3 lp);
                r.ReadValueSafe(out Quaternion lr);
                // Cargo is identified by network object id and resolved by NetCargoAdd.
                NetCargoAdd(id, lp, lr);
            }
        }

        /// <summary>
        /// Explode checks this flag first, which makes the explosion happen once.
        /// </summary>
        internal bool Destroyed { get; private set; }

        // ---------------- over-revving in Park ----------------
        private void UpdateOverrev(bool revving, float dt, bool simulating = true)
        {
            VehicleController vc = _tune.Vc;
            // The audio sources are created on the first call. The scream source is created only
            // when the game's stress audio has a clip.
            if (_revAudio == null)
            {
                _revAudio = MakeAudio(gameObject, vc != null ? vc.engineAudio1 : null, true);
                _revAudio.clip = vc != null ? (vc.engineRun != null ? vc.engineRun : vc.engineRun2) : null;
                _revAudio.loop = true;
                _revAudio.volume = 0f;
                NearOnly(_revAudio, 32f);
                AudioSource stress = vc != null ? vc.extremeStressAudio : null;
                if (stress != null && stress.clip != null)
                {
                    _revScream = MakeAudio(gameObject, stress, true);
                    _revScream.clip = stress.clip;
                    _revScream.loop = true;
                    _revScream.volume = 0f;
                    NearOnly(_revScream, 40f);
                }
                Plugin.Log.LogInfo("Park rev sounds: " + _revAudio.clip?.name + " + stress " + (_revScream?.clip?.name ?? "none"));
            }
            if (revving && !Destroyed)
            {
                if (_overrev <= 0f)
                    Plugin.Log.LogInfo("Over-revving in Park (" + _revAudio.clip?.name + " / " + _revScream?.clip?.name + ").");
                // _overrev counts seconds of revving. Strain is its fraction of OverrevExplodeTime
                // and raises the pitch from 1.2 to 2.8.
                _overrev += dt;
                if (!_revAudio.isPlaying && _revAudio.clip != null) _revAudio.Play();
                float strain = Mathf.Clamp01(_overrev / OverrevExplodeTime);
                _revAudio.pitch = 1.2f + strain * 1.6f;
                _revAudio.volume = 1f;
                if (_revScream != null)
                {
                    if (!_revScream.isPlaying) _revScream.Play();
                    // The scream fades in at a rate of 3·dt.
                    _revScream.volume = Mathf.Lerp(_revScream.volume, 1f, 3f * dt);
                    _revScream.pitch = .9f + strain * 0.35f;
                }
                // With simulating false only the sound changes: no shaking torque is applied and
                // no explosion is triggered locally.
                if (simulating) _rb.AddTorque(UnityEngine.Random.insideUnitSphere * strain * 4f, ForceMode.Acceleration);
                if (simulating && _overrev >= OverrevExplodeTime) { Explode(); return; }
            }
            else
            {
                // Strain drains twice as fast as it builds. For example, 3 s of revving takes 1.5
                // s to clear.
                _overrev = Mathf.Max(0f, _overrev - dt * 2f);
                // _screamPlayed is reset once the accumulated revving drops below 0.8 s.
                if (_overrev < .8f) _screamPlayed = false;
                if (_revScream != null && _revScream.isPlaying)
                {
                    _revScream.volume = Mathf.MoveTowards(_revScream.volume, 0f, dt * 3f);
                    if (_revScream.volume <= .01f) _revScream.Stop();
                }
                if (_revAudio.isPlaying)
                {
                    _revAudio.volume = Mathf.MoveTowards(_revAudio.volume, 0f, dt * 2f);
                    _revAudio.pitch = Mathf.MoveTowards(_revAudio.pitch, 1f, dt);
                    if (_revAudio.volume <= .01f) _revAudio.Stop();
                }
            }
        }

        /// <summary>
        /// A local explosion is also broadcast to the other machines.
        /// </summary>
        private void Explode() { Explode(true); }

        internal void Explode(bool send)
        {
            // Later calls, including one that arrives over the network, do nothing.
            if (Destroyed) return;
            Destroyed = true;
            if (send) TruckNet.SendExplode();
            Plugin.Log.LogInfo("Engine over-revved in Park: the truck blew up.");
            _revAudio.Stop();
            if (_revScream != null) _revScream.Stop();
            VehicleController vc = _tune.Vc;
            if (vc != null && vc.maxCollisions != null && vc.maxCollisions.Length != 0)
                _oneShotAudio.PlayOneShot(vc.maxCollisions[0], 1f);
            PlayerControllerB driver = Driver;
            // Only the driver's own machine ejects the driver.
            if (driver != null && LocalIsDriver) ExitSeat(driver);
            SetIgnition(false);
            SwitchPos = EngineSwitch.Stop;
            // The explosion is centred 1.2 scaled units above the truck's origin.
            Landmine.SpawnExplosion(transform.position + transform.up * 1.2f * S, true, 4.5f, 8f, 50, 0f, null, false);
            // The launch impulse is applied only to a body that is not kinematic.
            if (!_rb.isKinematic)
            {
                _rb.AddForce(Vector3.up * 6f + UnityEngine.Random.insideUnitSphere * 2f, ForceMode.VelocityChange);
                _rb.AddTorque(UnityEngine.Random.insideUnitSphere * 3f, ForceMode.VelocityChange);
            }
            // Scorch the body.
            foreach (Renderer rend in _modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials returns per-renderer instances, so scorching darkens only
                // this truck.
                foreach (Material m in rend.materials)
                {
                    // The base colour is darkened to 18% of its value.
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.GetColor("_BaseColor") * .18f);
                    if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", Color.black);
                }
            }
            if (_headlights != null) _headlights.SetActive(false);
        }

        /// <summary>
        /// Negative config values are clamped to 0.
        /// </summary>
        private static float FlashCooldown { get { return Mathf.Max(0f, Plugin.FlashCooldown.Value); } }

        internal bool RadarFar { get; private set; }
        internal bool GunCamMode { get; private set; }
        internal bool SearchlightOn { get; private set; }

        private void RegisterPanelPart(string name, Transform t)
        {
            // Only Ctrl_PanelSw0 to Ctrl_PanelSw2 are recorded, each with its starting local
            // rotation stored as its rest rotation.
            for (int i = 0; i < 3; i++)
            {
                if (name == "Ctrl_PanelSw" + i)
                {
                    _panelLever[i] = t;
                    _panelLeverRest[i] = t.localRotation;
                }
            }
        }
    }
}
