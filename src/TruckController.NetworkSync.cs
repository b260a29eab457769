/*
 * Runs the cab monitor, keeps the truck's physics, controls and seats in step across the network,
 * and handles the truck's over-rev explosion. The monitor renders either a top-down camera over
 * the current radar target or the gun camera, at most about twelve times a second. One client owns
 * the physics: the driver's client, or the client whose id is 0 when nobody drives. The owner
 * sends a Phys message every 0.05 s, and the other clients read it in ReadPhys and steer their
 * kinematic copy toward it in NetFollowStep. SendWholeStateTo and ReadFullState, like
 * SendPhysIfOwner and ReadPhys, must write and read the same fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck 
{
    internal partial class TruckController : MonoBehaviour
    {

        // ======================================================================= monitor
        // A screen in the truck whose camera follows the ship map's radar targets, or shows the gun camera.

        private void UpdateMonitor()
        {
            // The monitor is built lazily, on the first update that needs it.
            if (!_monBuilt)
                BuildMonitor();

            // A camera enabled below stays enabled until the next call, which switches it off
            // again, so each enable yields a render only until then.
            if (_monRenderedThisFrame)
            {
                if (_monCam != null)
                    _monCam.enabled = false;

                if (_gunCam != null)
                    _gunCam.enabled = false;

                _monRenderedThisFrame = false;
            }

            GameNetcodeStuff.PlayerControllerB local = TruckDebugSpawner.LocalPlayer;

            // The player must be alive and within 9 × S of the truck's origin. With S = 1 that is
            // 9 units.
            bool near = local != null
                     && !local.isPlayerDead
                     && Vector3.Distance(local.transform.position, transform.position) < 9f * S;

            bool show = EngineOn && !Destroyed && near && MonitorPower;
            // The screen material is swapped and logged only when visibility changes, not on every
            // frame.
            if (show != _monShowing)
            {
                _monShowing = show;

                if (_monScreen != null)
                    _monScreen.sharedMaterial = show ? _monOn : _monOff;

                Plugin.Log.LogInfo("HMMWV radar screen " + (show ? "on" : "off") + ".");
            }

            if (!show)
                return;

            // When no map camera can be made, the warning repeats no sooner than 10
            // seconds after the last one, so the log is not flooded.
            if (_monCam == null && !MakeMonitorCamera())

            {
                if (Time.time > _monWarnAt)
                {
                    _monWarnAt = Time.time + 10f;
                    Plugin.Log.LogWarning("HMMWV radar: no ship map camera found.");
                }

                return;
            }

            // In gun-camera mode the marks are placed around Vector3.zero and the gun camera is
            // rendered instead, under the same render throttle.
            if (GunCamMode)
            {
                PlaceEnemyMarks(Vector3.zero);

                if (_gunCam == null && !MakeGunCamera())
                    return;

                if (Time.time < _monNextRender)
                    return;

                // 1/MonitorFps s is 1/12 s, so the camera renders at most about twelve times a
                // second.
                _monNextRender = Time.time + 1f / MonitorFps;
                _gunCam.enabled = true;
                _monRenderedThisFrame = true;
                return;
            }

            var list = RadarTargets;
            if (list == null || list.Count == 0)
                return;

            // The index wraps to the first target when the radar list has shrunk below it.
            if (_monTarget >= list.Count)
                _monTarget = 0;

            TransformAndName tracking = list[_monTarget];
            if (tracking == null || tracking.transform == null)
                return;

            if (Time.time < _monNextRender)
                return;

            _monNextRender = Time.time + 1f / MonitorFps;

            ManualCameraRenderer mapScreen = StartOfRound.Instance.mapScreen;

            // The map screen's clip planes are read through reflection. A missing field or a
            // non-float value gives 0.
            object n = FNearPlane?.GetValue(mapScreen);
            float nearClip = (n is float nf ? nf : 0f);

            n = FFarPlane?.GetValue(mapScreen);
            float farClip = (n is float ff ? ff : 0f);

            GameNetcodeStuff.PlayerControllerB targetPlayer = tracking.transform.GetComponent<GameNetcodeStuff.PlayerControllerB>();
            Vector3 pos = tracking.transform.position;

            // For a dead player who still has a body, the camera follows the body rather than the
            // player object.
            if (targetPlayer != null && targetPlayer.isPlayerDead && targetPlayer.deadBody != null)
                pos = targetPlayer.deadBody.transform.position;

            // Clip planes are fixed inside the ship, widened by 18 on each side for a player
            // outdoors, and otherwise copied from the map screen. The last case covers both
            // players inside the factory and targets that are not players.
            if (targetPlayer != null && targetPlayer.isInHangarShipRoom)
            {
                _monCam.nearClipPlane = -0.96f;
                _monCam.farClipPlane = 7.52f;
            }
            else if (targetPlayer != null && !targetPlayer.isInsideFactory)
            {
                _monCam.nearClipPlane = nearClip - 18f;
                _monCam.farClipPlane = farClip + 18f;
            }
            else
            {
                _monCam.nearClipPlane = nearClip;
                _monCam.farClipPlane = farClip;
            }

            // The camera sits 3.636 units above the target and keeps its existing rotation.
            _monCam.transform.position = new Vector3(pos.x, pos.y + 3.636f, pos.z);

            PlaceEnemyMarks(pos);

            // The camera's original size or field of view is captured once, the first time it is
            // needed. A negative value means it has not been captured yet, and every later zoom
            // scales from that base.
            if (_monBaseSize < 0f)
                _monBaseSize = (_monCam.orthographic ? _monCam.orthographicSize : _monCam.fieldOfView);

            float factor = (RadarFar ? RadarFarZoom : 1f);

            if (_monCam.orthographic)
            {
                _monCam.orthographicSize = _monBaseSize * factor;
            }
            else
            {
                // The tangent of the half-angle is scaled, not the angle itself, so the visible
                // width grows by the factor. Example: base 60° and factor 2 give tan 30° × 2 =
                // 1.155, atan 49.1°, so a 98.2° field of view. The result is capped at 170°.
                _monCam.fieldOfView = Mathf.Min(170f, 2f * Mathf.Atan(Mathf.Tan(_monBaseSize * 0.5f * Mathf.Deg2Rad) * factor) * Mathf.Rad2Deg);
            }

            _monCam.enabled = true;
            _monRenderedThisFrame = true;

        }

        private void DestroyMonitor()
        {
            // The render texture is released before it is destroyed so its GPU memory is freed.
            if (_monCam != null)
                UnityEngine.Object.Destroy(_monCam.gameObject);

            if (_monRT != null)
            {
                _monRT.Release();
                UnityEngine.Object.Destroy(_monRT);
            }
        }

        /// <summary>
        /// Creates the truck on the first call and only repositions it afterwards. When send is
        /// true, the spawn is also sent with the same ulong.MaxValue target that SendPhysIfOwner
        /// uses.
        /// </summary>
        internal static void SpawnOrMove(Vector3 pos, Quaternion rot, bool send)
        {
            if (Current == null)
            {
                Current = Create(pos, rot);

                Plugin.Log.LogInfo(string.Format("Truck spawned at {0}.", pos));
            }
            else
            {
                Current.ResetTo(pos, rot);
            }
            if (!send)
                return;

            TruckNet.SendSpawn(pos, rot);
        }

        internal static void OnSessionEnded()
        {
            // Shop state is saved before the truck is destroyed. Clearing Current lets the next
            // SpawnOrMove create a fresh truck.
            HumveeShop.SaveBeforeSessionEnd();

            if (Current != null)
            {
                Plugin.Log.LogInfo("Game session ended: removing the truck.");
                UnityEngine.Object.Destroy(Current.gameObject);
                Current = null;
            }
        }


        internal ulong OwnerClientId
        {
            get
            {
                GameNetcodeStuff.PlayerControllerB driver = Driver;
                // Gives 0 when there is no driver or the driver is not player-controlled, so an
                // empty truck belongs to the client whose TruckNet.LocalId is 0.
                return ((driver != null && driver.isPlayerControlled) ? driver.actualClientId : 0uL);
            }
        }

        /// <summary>
        /// Offline, the local game always owns the physics.
        /// </summary>
        internal bool IsPhysicsOwner => !TruckNet.Online || OwnerClientId == TruckNet.LocalId;

        /// <summary>
        /// Returns false when this game owns the physics and should simulate normally. Returns true
        /// when the step was taken by following network state, or when it was skipped because no
        /// state has arrived yet or the truck hangs on the magnet.
        /// </summary>
        private bool NetFollowStep(float dt)
        {
            bool owner = IsPhysicsOwner;
            // On gaining ownership, the rigidbody turns dynamic and starts from the last received
            // velocities, so the truck does not stop dead at the handover. This is not done while
            // it hangs on the magnet.
            if (owner != _wasOwner)
            {
                _wasOwner = owner;
                if (owner && !MagnetAttached)
                {
                    _rb.isKinematic = false;
                    _rb.velocity = (_hasNet ? _netVel : Vector3.zero);
                    _rb.angularVelocity = (_hasNet ? _netAngVel : Vector3.zero);
                    
                    Plugin.Log.LogInfo("This game now drives the truck's physics.");
                }
            }
            if (owner)
            {
                return false;
            }
            if (!_rb.isKinematic)
            {
                // Non-owners keep the rigidbody kinematic so local physics cannot fight the
                // received pose.
                _rb.isKinematic = true;
            }
            if (MagnetAttached || !_hasNet)
            {
                return true;
            }
            // The received pose is extrapolated by at most 0.3 s. Example: a packet 0.1 s old with
            // velocity (10,0,0) puts the target 1 unit ahead. Angular velocity in rad/s is turned
            // into degrees about its own axis.
            float extra = Mathf.Clamp(Time.time - _netTime, 0f, 0.3f);
            Vector3 predicted = _netPos + _netVel * extra;
            Quaternion predRot = Quaternion.AngleAxis(_netAngVel.magnitude * Mathf.Rad2Deg * extra, 
                       _netAngVel.sqrMagnitude > 1e-6f ? _netAngVel.normalized : Vector3.up) * _netRot;
            // Frame-rate-independent smoothing: at dt = 1/60 the blend is 1 − e^−0.233 ≈ 0.21 of
            // the gap per step. A gap over 6 units snaps the truck straight to the target.
            float blend = 1f - Mathf.Exp(-dt * 14f);
            if (Vector3.Distance(_rb.position, predicted) > 6f)
            {
                blend = 1f;
            }
            _rb.MovePosition(Vector3.Lerp(_rb.position, predicted, blend));
            _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, predRot, blend));
            // A ring buffer of received velocities is kept, and AverageVelocity is their mean over
            // the buffer's length.
            _velHistory[_velIndex] = _netVel;
            _velIndex = (_velIndex + 1) % _velHistory.Length;
            Vector3 sum = Vector3.zero;
            foreach (Vector3 v in _velHistory)
            {
                sum += v;
            }
            AverageVelocity = sum / _velHistory.Length;
            // Both front wheels take the steering angle from the received steering input.
            _fl.steerAngle = CruiserSteerPerInput * _steeringInput;
            _fr.steerAngle = CruiserSteerPerInput * _steeringInput;
            return true;
        }

        /// <summary>
        /// Draws wheels for a truck this game does not simulate. Each wheel spins from forward
        /// speed over radius and sits either on the ground under it or at its suspension rest
        /// point.
        /// </summary>
        private void PoseRemoteWheels()
        {
            float groundSpeed = Vector3.Dot(_hasNet ? _netVel : Vector3.zero, transform.forward);
            // Example: 5 units/s forward with WheelRadius × S = 0.5 gives 10 rad/s, about 573°/s,
            // wrapped into 0–360. The radius is floored at 0.1 so a tiny value cannot blow up the
            // spin.
            _remoteSpin = Mathf.Repeat(_remoteSpin + groundSpeed / Mathf.Max(WheelRadius * S, 0.1f) * Mathf.Rad2Deg * Time.deltaTime, 360f);
            foreach (var wheel in _wheels)
            {
                WheelCollider wc = wheel.wc;
                Transform wheelT = wheel.mesh;
                Transform mount = wc.transform;
                // The fallback height is the wheel lowered along its suspension by the spring's
                // target position, used when the ray hits nothing.
                Vector3 targetPos = mount.position - mount.up * wc.suspensionDistance * (1f - wc.suspensionSpring.targetPosition);
                
                // Hits on the truck's own colliders are ignored. Without StartOfRound the mask is
                // −1, which tests all layers.
                if (Physics.Raycast(mount.position, -mount.up, out var hit, wc.suspensionDistance + wc.radius, 
                                    (StartOfRound.Instance != null) ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1,
                                    QueryTriggerInteraction.Ignore) && !IsOwnCollider(hit.collider))
                {
                    targetPos = hit.point + mount.up * wc.radius;
                }
                wheelT.SetPositionAndRotation(targetPos, mount.rotation * 
                            Quaternion.Euler(0f, wc.steerAngle, 0f) * 
                            Quaternion.Euler(_remoteSpin, 0f, 0f));
            }
        }

        private void SendPhysIfOwner()
        {
            // Only the physics owner sends, and at most once every 0.05 s, which is 20 times a
            // second.
            if (!TruckNet.Online || !IsPhysicsOwner || Time.time < _nextPhysSend)
                return;

            _nextPhysSend = Time.time + 0.05f;

            // A kinematic body reports zero velocities, so receivers do not extrapolate a truck
            // that is not moving under physics.
            Vector3 pos = _rb.position,
               vel = (_rb.isKinematic ? Vector3.zero : _rb.velocity),
               av = (_rb.isKinematic ? Vector3.zero : _rb.angularVelocity);

            Quaternion rot = _rb.rotation;

            float steer = _steeringInput,
                thr = _throttle;

            byte gear = (byte)_gear, sw = (byte)SwitchPos, lights = (byte)Lights;

            // Bit flags: 1 engine, 2 park brake, 4 low range, 8 wipers, 16 horn, 32 magnet, 64
            // destroyed. ReadPhys tests the same bits.
            int flags = (EngineOn ? 1 : 0) |
                    (ParkBrake ? 2 : 0) |
                    (LowRange ? 4 : 0) |
                    (WipersOn ? 8 : 0) |
                    (_hornHeld ? 16 : 0) |
                    (MagnetAttached ? 32 : 0) | 
                    (Destroyed ? 64 : 0);

            Vector3 mp = _magLocalPos;
            Quaternion mr = _magLocalRot;

            TruckNet.Send(TruckNet.Msg.Phys, (ref Unity.Netcode.FastBufferWriter w) =>
                    {
                        w.WriteValueSafe(pos);
                        w.WriteValueSafe(rot);
                        w.WriteValueSafe(vel);
                        w.WriteValueSafe(av);
                        w.WriteValueSafe(steer);
                        w.WriteValueSafe(thr);
                        w.WriteValueSafe(gear);
                        w.WriteValueSafe(sw);
                        w.WriteValueSafe(lights);
                        w.WriteValueSafe(flags);
                        // The magnet-local pose is written only when bit 32 is set, and ReadPhys
                        // reads it under the same condition.
                        if ((flags & 32) != 0)
                        {
                            w.WriteValueSafe(mp);
                            w.WriteValueSafe(mr);
                        }
                    },
                          false);
                        
        }

        internal void ReadPhys(ref Unity.Netcode.FastBufferReader r)
        {
            // The whole payload is read before the ownership check, in exactly the order
            // SendPhysIfOwner writes it.
            r.ReadValueSafe(out Vector3 pos);
            r.ReadValueSafe(out Quaternion rot);
            r.ReadValueSafe(out Vector3 vel);
            r.ReadValueSafe(out Vector3 av);
            r.ReadValueSafe(out float steer);
            r.ReadValueSafe(out float thr);
            r.ReadValueSafe(out byte gear);
            r.ReadValueSafe(out byte sw);
            r.ReadValueSafe(out byte lights);
            r.ReadValueSafe(out int flags);
            Vector3 mp = Vector3.zero;
            Quaternion mr = Quaternion.identity;
            if ((flags & 32) != 0)
            {
                r.ReadValueSafe(out mp);
                r.ReadValueSafe(out mr);
            }
            if (IsPhysicsOwner)
            {
                return;
            }
            _netPos = pos;
            _netRot = rot;
            _netVel = vel;
            _netAngVel = av;
            _netTime = Time.time;
            // The first packet places the truck at once, so it does not glide in from wherever it
            // started.
            if (!_hasNet)
            {
                _hasNet = true;
                _rb.position = pos;
                _rb.rotation = rot;
                transform.SetPositionAndRotation(pos, rot);
            }
            _steeringInput = steer;
            // The steering animation value is the input divided by 3 and kept inside ±0.99.
            _steerAnim = Mathf.Clamp(steer / 3f, -0.99f, 0.99f);
            _throttle = thr;

            GameNetcodeStuff.PlayerControllerB driver = Driver;

            var newGear = (Gear)gear;

            // Each control that changed triggers RemoteReachFor on the driver, then the new value
            // is applied.
            if (newGear != _gear)
            {
                SetGear(newGear);
                RemoteReachFor(driver, "Gear", false);
            }
            var newSwitch = (EngineSwitch)sw;

            // Moving the switch from Off to Run while the engine flag is clear starts the
            // glow-plug timer for GlowPlugTime seconds.
            if (newSwitch != SwitchPos && SwitchPos == EngineSwitch.Off && newSwitch == EngineSwitch.Run && (flags & 1) == 0)
            {
                _glowUntil = Time.time + GlowPlugTime;
            }
            if (newSwitch != SwitchPos)
            {
                RemoteReachFor(driver, "Ignition", true);
            }
            SwitchPos = newSwitch;
            bool engineOn = (flags & 1) != 0;
            if (engineOn != EngineOn)
            {
                SetIgnition(engineOn);
            }
            if (lights != (int)Lights)
            {
                RemoteReachFor(driver, "Lights", true);
            }
            SetLightMode((LightMode)lights);
            if (ParkBrake != ((flags & 2) != 0))
            {
                RemoteReachFor(driver, "ParkBrake", true);
            }
            if (LowRange != ((flags & 4) != 0))
            {
                RemoteReachFor(driver, "Transfer", false);
            }
            if (WipersOn != ((flags & 8) != 0))
            {
                RemoteReachFor(driver, "Wipers", true);
            }
            ParkBrake = (flags & 2) != 0;
            LowRange = (flags & 4) != 0;
            WipersOn = (flags & 8) != 0;
            bool hornHeld = (flags & 0x10) != 0;
            // _hornFromNet is set before HornDown or HornUp, so those calls can tell the change
            // came from the network.
            if (hornHeld != _hornHeld)
            {
                _hornFromNet = hornHeld;
                if (hornHeld)
                {
                    HornDown();
                }
                else
                {
                    HornUp();
                }
            }
            // While the horn is held, the reach animation is requested on every packet, not only
            // on the change.
            if (hornHeld)
            {
                RemoteReachFor(driver, "Horn", false);
            }
            bool magnetOn = (flags & 0x20) != 0;
            // MagnetOnQuiet runs only if the magnet's state has never been seen before. After
            // detaching, the truck is snapped to the sent world pose.
            if (magnetOn && !MagnetAttached)
            {
                if (!_seenMagState)
                {
                    MagnetOnQuiet();
                }
                AttachToMagnet(mp, mr, false);
            }
            else if (!magnetOn && MagnetAttached)
            {
                DetachFromMagnet();
                _rb.position = pos;
                _rb.rotation = rot;
                transform.SetPositionAndRotation(pos, rot);
            }
            _seenMagState = true;
            // Explode(false) applies the received explosion locally without sending it again.
            if ((flags & 0x40) != 0 && !Destroyed)
            {
                Explode(false);
            }
        }

        internal void NetDoor(int i, bool open)
        {
            // Applies a door change that came from the network, passing false so it is not sent
            // back.
            SetDoor(i, open, false);
        }

        internal GameNetcodeStuff.PlayerControllerB SeatOccupant(int seat)
        {
            // A seat index out of range gives null instead of throwing.
            if (seat < 0 || seat >= _seats.Count)
            {
                return null;
            }
            return _seats[seat].Occupant;
        }

        internal void NetSeat(int seat, GameNetcodeStuff.PlayerControllerB p)
        {
            // Null players and the local player are ignored, since the local player's seat is
            // handled by this game itself.
            if (p == null || p == TruckDebugSpawner.LocalPlayer)
            {
                return;
            }
            // The player is first removed from every seat, so each player ends up in at most one
            // seat.
            foreach (Seat s in _seats)
            {
                if (s.Occupant == p)
                {
                    s.Occupant = null;
                }
            }
            if (seat >= 0 && seat < _seats.Count)
            {
                // If the local player holds the seat the remote player claims, the local player is
                // forced out and the remote claim wins.
                if (_seats[seat].Occupant != null && _seats[seat].Occupant == TruckDebugSpawner.LocalPlayer)
                {
                    Plugin.Log.LogWarning("Seat " + _seats[seat].Name + " was taken by two players at once; " + p.playerUsername + " keeps it.");
                    ForceExitLocal();
                }
                _seats[seat].Occupant = p;
                SetPlayerCollision(p, false);
                Plugin.Log.LogInfo(p.playerUsername + " sat in " + _seats[seat].Name + ".");
            }
            else
            {
                // Any seat index out of range means the player left the truck, so his collision is
                // restored.
                SetPlayerCollision(p, true);
            }
        }

        internal void NetFlip()
        {
            if (IsPhysicsOwner)
            {
                FlipUpright();
            }
        }

        /// <summary>
        /// Each call places every remote seated player at his seat and releases those who are gone,
        /// dead or held by an enemy.
        /// </summary>
        private void PlaceRemoteOccupants()
        {
            GameNetcodeStuff.PlayerControllerB local = TruckDebugSpawner.LocalPlayer;
            for (int i = 0; i < _seats.Count; i++)
            {
                Seat s = _seats[i];
                GameNetcodeStuff.PlayerControllerB occupant = s.Occupant;
                if (occupant == null || occupant == local)
                {
                    continue;
                }
                if (!occupant.isPlayerControlled || occupant.isPlayerDead || occupant.inAnimationWithEnemy != null)
                {
                    s.Occupant = null;
                    SetPlayerCollision(occupant, true);
                    continue;
                }
                Vector3 localPos;
                Quaternion worldRot;
                if (s.Standing)
                {
                    // A standing gunner is placed at the gunner step and turned with the gun's
                    // yaw. worldRot is already a world rotation.
                    localPos = L(s.Eye.x, s.Eye.y, GunnerStepZ) + HandTuner.Offset("3P_GunnerBody");
                    worldRot = transform.rotation * Quaternion.AngleAxis(_gunYaw, Vector3.up);
                }
                else
                {
                    // A seated body goes to the seat's root if it has one, otherwise 1.2 units
                    // below the eye. It is then moved by the tuning offset and raised by 0.22 −
                    // SeatHeight.
                    localPos = (s.HasRoot ? s.RootLocal : L(s.Eye) - Vector3.up * 1.2f) + HandTuner.Offset("3P_SeatBody") + Vector3.up * (0.22f - Plugin.SeatHeight.Value);
                    worldRot = transform.rotation;
                }
                occupant.transform.SetPositionAndRotation(transform.TransformPoint(localPos), worldRot);
            }
        }

        // True while the local player rides on the truck outside the seats and under its roof.
        internal bool HoldsCrouched(GameNetcodeStuff.PlayerControllerB p)
        {
            return p != null && p == TruckDebugSpawner.LocalPlayer && _localSeat < 0 && _riding && _underRoof;
        }

        // Carries a local player who stands on the truck along with it, crouching him under the roof.
        private void CarryLocalWalker()
        {
            GameNetcodeStuff.PlayerControllerB local = TruckDebugSpawner.LocalPlayer;
            // Riding stops whenever the local player is seated, dead, not controlled or in a
            // special animation.
            if (local == null || _localSeat >= 0 || local.isPlayerDead || !local.isPlayerControlled || local.inSpecialInteractAnimation)
            {
                _riding = false;
                return;
            }
            // The player's position is taken into truck space and swizzled to (x, z, y) / S. box.y
            // then runs along the truck's length and box.z is height, bounded below by
            // 0.35 and above by 1.2.
            Vector3 rel = transform.InverseTransformPoint(local.transform.position);
            Vector3 box = new Vector3(rel.x, rel.z, rel.y) / S;
            bool onTruck = Mathf.Abs(box.x) < 1f && box.y > -2.15f && box.y < 0.85f && box.z > 0.35f && box.z < 1.2f;
            if (onTruck && AboveClosedLid(box))
            {
                onTruck = false;
            }
            if (!onTruck)
            {
                _riding = false;
                _underRoof = false;
                return;
            }
            // The roof covers everything forward of −1.4, and the rear too when the trunk is
            // closed. The open hatch cuts a hole near the centre where the player may stand
            // upright.
            _underRoof = box.y > -1.4f || !TrunkOpen;
            if (HatchOpen && Mathf.Abs(box.x) < 0.36f && box.y > -0.445f && box.y < 0.275f)
            {
                _underRoof = false;
            }
            if (_underRoof && !local.isCrouching)
            {
                local.Crouch(true);
            }
            // walked is how far the player moved by himself since the last call. carried is where
            // the last anchor point now lies after the truck moved. Adding them keeps the player's
            // own motion while carrying him with the truck.
            if (_riding)
            {
                Vector3 walked = local.transform.position - _rideWorld;
                Vector3 carried = transform.TransformPoint(_rideLocal);
                // Nothing is moved when the truck did not move. Otherwise the player's yaw turns
                // by the truck's yaw change, so a 10° turn of the truck turns him 10° too.
                if ((carried - _rideWorld).sqrMagnitude > 1e-6f)
                {
                    local.transform.position = carried + walked;
                    float turn = Mathf.DeltaAngle(_rideYaw, transform.eulerAngles.y);
                    local.transform.Rotate(0f, turn, 0f, Space.World);
                }
            }
            // The anchor is stored in both world and truck space for the next call's comparison.
            _riding = true;
            _rideWorld = local.transform.position;
            _rideLocal = transform.InverseTransformPoint(_rideWorld);
            _rideYaw = transform.eulerAngles.y;
        }

        /// <summary>
        /// The spawn is sent first, then FullState, then the panel, all to the single joining
        /// client.
        /// </summary>
        internal static void SendWholeStateTo(ulong client)
        {
            TruckController truck = Current;
            if (truck == null)
            {
                return;
            }
            TruckNet.SendSpawn(truck.transform.position, truck.transform.rotation, client);
            int bits = 0;
            for (int i = 0; i < truck._doors.Count; i++)
            {
                if (truck._doors[i].Open)
                {
                    // Door i maps to bit i. Example: doors 0 and 2 open give bits = 5.
                    bits |= 1 << i;
                }
            }
            bool hatch = truck.HatchOpen;
            bool trunk = truck.TrunkOpen;
            bool radio = truck.RadioOn;
            bool tail = truck.TailgateOpen;
            // −1 marks no station when the radio is off or has no clip.
            int radioClip = -1;
            float radioTime = 0f;
            VehicleController vc = truck._tune.Vc;
            // A queued song's start time is advanced by the time spent waiting.
            if (radio && truck._radioPending >= 0) { radioClip = truck._radioPending; radioTime = truck._radioPendingTime + (Time.time - truck._radioPendingAt); }
            else if (radio && truck._radioAudio.clip != null)
            {
                int mine = RadioSongs.IndexOf(truck._radioAudio.clip);
                // Radio clip code: 100 plus the index for the truck's own songs, the vehicle's
                // radioClips index below that, and -1 when the clip is unknown. This only stays
                // unambiguous while radioClips has fewer than 100 entries.
                radioClip = mine >= 0 ? 100 + mine : (vc != null && vc.radioClips != null ? System.Array.IndexOf(vc.radioClips, truck._radioAudio.clip) : -1);
                radioTime = truck._radioAudio.time;
            }
            // Seats are sent as pairs of seat index and playerClientId. The receiver resolves each
            // id through TruckNet.PlayerById.
            List<(int, ulong)> seats = new List<(int, ulong)>();
            for (int j = 0; j < truck._seats.Count; j++)
            {
                if (truck._seats[j].Occupant != null)
                {
                    seats.Add((j, truck._seats[j].Occupant.playerClientId));
                }
            }
            List<(ulong, Vector3, Quaternion)> cargo = new List<(ulong, Vector3, Quaternion)>();
            foreach (CargoItem item in truck._cargo)
            {
                // Cargo entries whose item is gone are skipped, so the count written matches the
                // entries that follow it.
                if (item.Item != null)
                {
                    cargo.Add((item.Item.NetworkObjectId, item.LocalPos, item.LocalRot));
                }
            }
            TruckNet.Send(TruckNet.Msg.FullState, (ref Unity.Netcode.FastBufferWriter w) =>
                {
                    w.WriteValueSafe(bits);
                    w.WriteValueSafe(hatch);
                    w.WriteValueSafe(trunk);
                    w.WriteValueSafe(tail);
                    w.WriteValueSafe(radio);
                    w.WriteValueSafe(radioClip);
                    w.WriteValueSafe(radioTime);
                    w.WriteValueSafe(seats.Count);
                    foreach (var seat in seats)
                    {
                        w.WriteValueSafe(seat.Item1);
                        w.WriteValueSafe(seat.Item2);
                    }
                    w.WriteValueSafe(cargo.Count);
                    foreach (var entry in cargo)
                    {
                        w.WriteValueSafe(entry.Item1);
                        w.WriteValueSafe(entry.Item2);
                        w.WriteValueSafe(entry.Item3);
                    }
                }, true, client);
            truck.SendPanel(client);
            Plugin.Log.LogInfo($"Sent the truck to a player who joined (client {client}).");
        }


        /// <summary>
        /// Fields are read in the order SendWholeStateTo writes them. The tailgate is applied as
        /// soon as its flag is read, and the radio is touched only when it was on.
        /// </summary>
        internal void ReadFullState(ref Unity.Netcode.FastBufferReader r)
        {
            r.ReadValueSafe(out int doors);
            r.ReadValueSafe(out bool hatch);
            r.ReadValueSafe(out bool trunk);
            r.ReadValueSafe(out bool tailgate);
            SetTailgate(tailgate, false);
            r.ReadValueSafe(out bool radio);
            r.ReadValueSafe(out int radioClip);
            r.ReadValueSafe(out float radioTime);
            for (int i = 0; i < _doors.Count; i++)
                SetDoor(i, (doors & (1 << i)) != 0, false);

            SetHatch(hatch, false);
            SetTrunk(trunk, false);
            if (radio)
                SetRadio(true, radioClip, radioTime, false);

            r.ReadValueSafe(out int seatCount);
            for (int j = 0; j < seatCount; j++)
            {
                r.ReadValueSafe(out int seat);
                r.ReadValueSafe(out ulong clientId);
                // NetSeat ignores an id that resolves to no player or to the local player.
                NetSeat(seat, TruckNet.PlayerById(clientId));
            }
            r.ReadValueSafe(out int cargoCount);
            for (int k = 0; k < cargoCount; k++)
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out Vector3 localPos);
                r.ReadValueSafe(out Quaternion localRot);
                NetCargoAdd(id, localPos, localRot);
            }

        }
        internal bool Destroyed { get; private set; }

        /// <summary>
        /// Sounds are built lazily from the vehicle controller's engine and stress audio. While
        /// revving, _overrev grows by dt; at 5 s of revving on a simulating game the truck
        /// explodes. Otherwise it drains twice as fast and the sounds fade out.
        /// </summary>
        private void UpdateOverrev(bool revving, float dt, bool simulating = true)
        {
            VehicleController vc = _tune.Vc;
            if (_revAudio == null)
            {
                _revAudio = MakeAudio(gameObject, (vc != null) ? vc.engineAudio1 : null, true);
                _revAudio.clip = ((vc != null) ? ((vc.engineRun != null) ? vc.engineRun : vc.engineRun2) : null);
                _revAudio.loop = true;
                _revAudio.volume = 0f;
                NearOnly(_revAudio, 32f);
                AudioSource extremeStressAudio = ((vc != null) ? vc.extremeStressAudio : null);
                if (extremeStressAudio != null && extremeStressAudio.clip != null)
                {
                    _revScream = MakeAudio(gameObject, extremeStressAudio, true);
                    _revScream.clip = extremeStressAudio.clip;
                    _revScream.loop = true;
                    _revScream.volume = 0f;
                    NearOnly(_revScream, 40f);
                }
                
                Plugin.Log.LogInfo("Park rev sounds: " + _revAudio.clip?.name + " + stress " + (_revScream?.clip?.name ?? "none"));
            }
            if (revving && !Destroyed)
            {
                if (_overrev <= 0f)
                {
                    Plugin.Log.LogInfo("Over-revving in Park (" + _revAudio.clip?.name + " / " + _revScream?.clip?.name + ").");
                }
                _overrev += dt;
                if (!_revAudio.isPlaying && _revAudio.clip != null)
                {
                    _revAudio.Play();
                }
                // Pitch rises from 1.2 to 2.8 over the first 5 s. Example: 2.5 s gives t = 0.5 and
                // pitch 2.0.
                float t = Mathf.Clamp01(_overrev / OverrevExplodeTime);
                _revAudio.pitch = 1.2f + t * 1.6f;
                _revAudio.volume = 1f;
                if (_revScream != null)
                {
                    if (!_revScream.isPlaying)
                    {
                        _revScream.Play();
                    }
                    _revScream.volume = Mathf.Lerp(_revScream.volume, 1f, 3f * dt);
                    _revScream.pitch = 0.9f + t * 0.35f;
                }
                // Only a simulating game shakes the body and can trigger the explosion. Other
                // games just play the sound.
                if (simulating)
                {
                    _rb.AddTorque(UnityEngine.Random.insideUnitSphere * t * 4f, ForceMode.Acceleration);
                }
                if (simulating && _overrev >= OverrevExplodeTime)
                {
                    Explode();
                }
                return;
            }
            // Draining at 2 × dt, a full 5 s of revving empties in 2.5 s. _screamPlayed clears
            // once the level falls below 0.8.
            _overrev = Mathf.Max(0f, _overrev - dt * 2f);
            if (_overrev < 0.8f)
            {
                _screamPlayed = false;
            }
            if (_revScream != null && _revScream.isPlaying)
            {
                _revScream.volume = Mathf.MoveTowards(_revScream.volume, 0f, dt * 3f);
                if (_revScream.volume <= 0.01f)
                {
                    _revScream.Stop();
                }
            }
            if (_revAudio.isPlaying)
            {
                _revAudio.volume = Mathf.MoveTowards(_revAudio.volume, 0f, dt * 2f);
                _revAudio.pitch = Mathf.MoveTowards(_revAudio.pitch, 1f, dt);
                if (_revAudio.volume <= 0.01f)
                {
                    _revAudio.Stop();
                }
            }

        }

        private void Explode()
        {
            // Local over-revving explodes the truck and also sends the explosion to the other
            // clients.
            Explode(true);
        }

        internal void Explode(bool send)
        {
            // Destroyed makes repeat calls do nothing, so a received explosion arriving after a
            // local one is harmless.
            if (Destroyed)
            {
                return;
            }
            Destroyed = true;
            if (send)
            {
                TruckNet.SendExplode();
            }
            Plugin.Log.LogInfo("Engine over-revved in Park: the truck blew up.");
            _revAudio.Stop();
            if (_revScream != null)
            {
                _revScream.Stop();
            }
            VehicleController vc = _tune.Vc;
            if (vc != null && vc.maxCollisions != null && vc.maxCollisions.Length != 0)
            {
                _oneShotAudio.PlayOneShot(vc.maxCollisions[0]);
            }
            GameNetcodeStuff.PlayerControllerB driver = Driver;
            // A local driver is put out of his seat before the engine is shut down.
            if (driver != null && LocalIsDriver)
            {
                ExitSeat(driver);
            }
            SetIgnition(false);
            SwitchPos = EngineSwitch.Stop;
            // The explosion is spawned 1.2 × S above the truck's origin along its up axis.
            Landmine.SpawnExplosion(transform.position + transform.up * (1.2f * S), true, 4.5f, 8f);
            
            // The kick is applied only on a dynamic body, since forces have no effect on a
            // kinematic one.
            if (!_rb.isKinematic)
            {
                _rb.AddForce(Vector3.up * 6f + UnityEngine.Random.insideUnitSphere * 2f, ForceMode.VelocityChange);
                _rb.AddTorque(UnityEngine.Random.insideUnitSphere * 3f, ForceMode.VelocityChange);
            }
            Renderer[] renderers = _modelRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            
            {
                // Reading .materials gives this renderer its own material copies, so the darkening
                // does not affect other objects that share the materials. _BaseColor is scaled to
                // 18% and _UnlitColor is set to black.
                Material[] materials = renderers[i].materials;
                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material.HasProperty("_BaseColor"))
                    {
                        material.SetColor("_BaseColor", material.GetColor("_BaseColor") * 0.18f);
                    }
                    if (material.HasProperty("_UnlitColor"))
                    {
                        material.SetColor("_UnlitColor", Color.black);
                    }
                }
            }
            if (_headlights != null)
            {
                _headlights.SetActive(false);
            }

        }


        /// <summary>
        /// A negative configured cooldown is treated as 0.
        /// </summary>
        private static float FlashCooldown => Mathf.Max(0f, Plugin.FlashCooldown.Value);

        // ======================================================================= radar settings

        internal bool RadarFar   { get; private set; }
        internal bool GunCamMode { get; private set; }

        internal bool SearchlightOn { get; private set; }

        // The turret's three-way switch is made of its own levers, Ctrl_PanelSw0-2.

        private void RegisterPanelPart(string name, Transform t)
        { for (int i = 0; i < 3; i++) if (name == "Ctrl_PanelSw" + i) { _panelLever[i] = t; _panelLeverRest[i] = t.localRotation; } }
    }
}
