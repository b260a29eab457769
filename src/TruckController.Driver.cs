/*
 * Runs the truck's per-frame driving, animation and cleanup. FixedUpdate turns the local driver's
 * Move input into steering, gear choice and wheel torques, holds the truck still when parked, and
 * adds torques that keep it upright. Update moves the wheel meshes and the steering wheel, runs
 * the sync, cabin and audio steps, and starts a hop when the driver presses Jump. SetGear records
 * the shift time and UpdateDriverAnimation uses it to move the lever and to set _rightHandTask,
 * which GetHandTargets reads. GetHandTargets, PoseTarget and Reach work out where the seated local
 * player's hands go. OnDestroy releases the cargo, the magnet claim, the seat and the spawned
 * objects.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        // Sets the truck back on its wheels, a little above where it was,
        // keeping only its heading.
        internal void FlipUpright()
        {
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            // A truck lying on its nose or tail has almost no horizontal forward, so world forward
            // is used instead to keep LookRotation valid.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            Quaternion rot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            Vector3 pos = transform.position + Vector3.up * 1.5f * S;
            // Velocities are cleared only on a dynamic body, since a kinematic one does not move
            // by them.
            if (!_rb.isKinematic)
            {
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
            _rb.position = pos;
            _rb.rotation = rot;
            // Both the rigidbody and the transform are set, so the new pose holds straight away
            // and not only after the next physics step.
            transform.SetPositionAndRotation(pos, rot);
        }

        private void FixedUpdate()
        {
            if (_rb == null) return;
            float dt = Time.fixedDeltaTime;
            // While the magnet holds the truck, the body is kinematic and no driving, hopping or
            // stabilising runs.
            if (MagnetAttached)
            {
                if (!_rb.isKinematic) _rb.isKinematic = true;
                AverageVelocity = Vector3.zero;
                return;
            }
            // Either step returning true means it handled this physics step, and the rest is
            // skipped.
            if (NetFollowStep(dt)) return;
            if (CarryStep()) return;
            if (Time.time < _hopLiftUntil)
                _rb.AddForce(Vector3.up * 6f * Mathf.Max(0f, Plugin.HopStrength.Value - 0.6f), ForceMode.Acceleration);
            DropStep();
            EnemyBumpStep();

            float steer = 0f;
            float pedal = 0f;
            // Ring buffer of recent velocities: each step overwrites the oldest slot, and
            // AverageVelocity is the mean of every slot.
            _velHistory[_velIndex] = _rb.velocity;
            _velIndex = (_velIndex + 1) % _velHistory.Length;
            Vector3 sum = Vector3.zero;
            foreach (Vector3 v in _velHistory) sum += v;
            AverageVelocity = sum / _velHistory.Length;

            PlayerControllerB driver = Driver;
            // Only the local driver reads input, and only while no UI blocks it; otherwise steer
            // and pedal stay 0.
            if (driver != null && driver == TruckDebugSpawner.LocalPlayer && !TruckDebugSpawner.UiBlocksInput(driver))
            {
                InputAction move = Act("Move");
                if (move != null)
                {
                    Vector2 mv = move.ReadValue<Vector2>();
                    steer = mv.x;
                    pedal = mv.y;
                }
            }
            // Steering builds up and does not re-centre: with no input the angle stays where it
            // is. For example, with a turn speed of 4 and dt 0.02, full right adds 0.08 per step,
            // up to the ±3 limit.
            _steeringInput = Mathf.Clamp(_steeringInput + steer * _tune.SteeringWheelTurnSpeed * dt, -3f, 3f);
            _fl.steerAngle = CruiserSteerPerInput * _steeringInput;
            _fr.steerAngle = CruiserSteerPerInput * _steeringInput;

            // Pedal values within ±0.1 count as released.
            bool forward = driver != null && pedal > 0.1f;
            bool back = driver != null && pedal < -0.1f;
            bool accel = forward;
            bool braking = back;
            if (driver != null && EngineOn && Plugin.AutoGearbox.Value)
            {
                float along = Vector3.Dot(_rb.velocity, transform.forward);
                // The auto gearbox goes into Drive only when the truck is not rolling backwards
                // faster than 1 unit/s, and into Reverse only when forward speed is under 0.8.
                // Otherwise the gear stays, and the pedal brakes.
                if (forward && _gear != Gear.Drive && along > -1f) SetGear(Gear.Drive);
                else if (back && _gear != Gear.Reverse && along < 0.8f) SetGear(Gear.Reverse);
                // in reverse the pedals swap roles
                if (_gear == Gear.Reverse)
                {
                    accel = back;
                    braking = forward;
                }
            }
            _throttle = accel ? 1f : 0f;
            // Pressing forward while parked with the engine on revs the engine without moving the
            // truck.
            UpdateOverrev(driver != null && EngineOn && _gear == Gear.Park && forward, dt, true);

            float motor;
            float brake = braking ? CruiserBrake : 0f;
            // Upper limit for the ramped drive torque: EngineTorque raised to at least
            // CruiserMinDrive, then capped at CruiserMaxDrive.
            float maxDrive = Mathf.Min(CruiserMaxDrive, Mathf.Max(_tune.EngineTorque, CruiserMinDrive));
            // In Park or with the engine off, the wheels get full brake and no drive, and the ramp
            // resets.
            if (_gear == Gear.Park || !EngineOn)
            {
                motor = 0f;
                brake = CruiserBrake;
                _driveTorque = 0f;
            }
            else if (accel)
            {
                if (_gear == Gear.Drive)
                {
                    // Forward torque ramps toward EngineTorque at CarAcceleration per second. The
                    // clamp means it starts at no less than CruiserMinDrive, so the first press
                    // already pushes.
                    _driveTorque = Mathf.Clamp(Mathf.MoveTowards(_driveTorque, _tune.EngineTorque, _tune.CarAcceleration * dt), CruiserMinDrive, maxDrive);
                    motor = _driveTorque;
                }
                else motor = -_tune.EngineTorque;
            }
            else
            {
                // With no accelerator, idle torque creeps the truck in the gear's direction.
                // Storing it in _driveTorque makes the next forward press ramp on from this value.
                motor = _tune.IdleSpeed * (_gear == Gear.Reverse ? -1f : 1f);
                _driveTorque = motor;
            }
            // Drivetrain features may change torque and brake first. Then both are scaled by
            // _torqueScale, and only the motor also by TorqueMultiplier.
            ApplyDrivetrainFeatures(ref motor, ref brake);
            motor *= _torqueScale * Plugin.TorqueMultiplier.Value;
            brake *= _torqueScale;
            foreach (var w in _wheels)
            {
                WheelCollider col = w.wc;
                col.motorTorque = motor;
                col.brakeTorque = brake;
            }
            // This runs after the wheel torques are set, so the parked hold can raise the brakes
            // above them.
            HoldWhenParked(dt, accel);

            // pull the predicted up vector back toward world up
            float stabSpeed = Mathf.Max(_tune.StabilizerSpeed, 0.01f);
            Vector3 angVel = _rb.angularVelocity;
            // Rotates the current up vector by the angle the truck would turn at its present spin
            // over Stability / stabSpeed seconds. The torque along Cross(predictedUp, up) grows
            // with the sine of that tilt and with stabSpeed².
            Vector3 predictedUp = Quaternion.AngleAxis(angVel.magnitude * Mathf.Rad2Deg * _tune.Stability / stabSpeed, angVel) * transform.up;
            _rb.AddTorque(Vector3.Cross(predictedUp, Vector3.up) * stabSpeed * stabSpeed);
            if (Plugin.StableRide.Value)
            {
                Vector3 fwd = transform.forward;
                Vector3 right = transform.right;
                float roll = Vector3.Dot(angVel, fwd);
                float pitch = Vector3.Dot(angVel, right);
                // Signed roll away from level, taken as the component along forward of the axis
                // that would bring the truck's up back to world up.
                float tilt = Vector3.Dot(Vector3.Cross(transform.up, Vector3.up), fwd);
                float strength = Plugin.StableRideStrength.Value;
                // Roll is damped at 6 and pitch at 2. The tilt term pushes back toward level,
                // scaled by 10, and the whole torque by StableRideStrength.
                _rb.AddTorque(fwd * (-roll * 6f + tilt * 10f) * strength, ForceMode.Acceleration);
                _rb.AddTorque(right * (-pitch * 2f) * strength, ForceMode.Acceleration);
            }
            CheckTrees();
            CheckMagnet();
            if (_ram != null) _ram.Sweep();
        }

        // Keeps a parked truck from creeping down slopes once it has come
        // almost to rest on at least three wheels.
        private void HoldWhenParked(float dt, bool drivePedal)
        {
            // The hold applies in Park, with the parking brake on, or with the engine off, but
            // never while the drive pedal is pressed.
            bool hold = (_gear == Gear.Park || ParkBrake || !EngineOn) && !drivePedal;
            int grounded = 0;
            foreach (var w in _wheels)
                if (w.wc.isGrounded) grounded++;
            float speed = _rb.velocity.magnitude;
            if (!hold || grounded < 3)
            {
                _parkedHold = false;
                return;
            }
            // Hysteresis: the hold engages below 1.2 units/s and lets go only above 4, so speeds
            // in between keep the last state.
            if (!_parkedHold && speed < 1.2f) _parkedHold = true;
            if (_parkedHold && speed > 4f) _parkedHold = false;
            if (!_parkedHold) return;
            foreach (var w in _wheels)
            {
                WheelCollider col = w.wc;
                // Brake torque is raised to at least 1e6 and never lowered, so a stronger earlier
                // brake stays.
                col.brakeTorque = Mathf.Max(col.brakeTorque, 1e6f);
            }
            Vector3 up = transform.up;
            Vector3 slide = Vector3.ProjectOnPlane(_rb.velocity, up);
            // Removes a share of dt × 25 of the velocity lying in the truck's floor plane each
            // step: 50% at dt 0.02, and all of it at dt 0.04 or more.
            _rb.velocity -= slide * Mathf.Clamp01(dt * 25f);
            // Spin about the truck's up axis is dropped; roll and pitch spin keep 90%.
            _rb.angularVelocity = Vector3.Project(_rb.angularVelocity, transform.right) * 0.9f
                + Vector3.Project(_rb.angularVelocity, transform.forward) * 0.9f;
            Vector3 downhill = Vector3.ProjectOnPlane(Physics.gravity, up);
            // Cancels the part of gravity that runs along the slope, so only the pull into the
            // ground remains.
            _rb.AddForce(-downhill, ForceMode.Acceleration);
        }

        private void Update()
        {
            // When CheckLeftBehind returns true, nothing else runs this frame.
            if (CheckLeftBehind()) return;
            // Clients without physics ownership, or a truck held by the magnet, pose the wheels
            // from synced data. The physics owner copies each WheelCollider's pose onto its mesh
            // (Item2).
            if (!IsPhysicsOwner || MagnetAttached) PoseRemoteWheels();
            else
            {
                foreach (var w in _wheels)
                {
                    w.wc.GetWorldPose(out Vector3 pos, out Quaternion rot);
                    w.mesh.SetPositionAndRotation(pos, rot);
                }
            }
            UpdateTrunk(Time.deltaTime);
            // On remote clients, overrev is worked out from the synced _throttle, which the owner
            // sets only to 0 or 1.
            if (!IsPhysicsOwner && !MagnetAttached)
                UpdateOverrev(Driver != null && EngineOn && _gear == Gear.Park && _throttle > 0.5f, Time.deltaTime, false);
            SendPhysIfOwner();
            SendLookIfSeated();
            UpdateArmsDrop(TruckDebugSpawner.LocalPlayer);
            UpdateMonitor();
            UpdateSearchlight();
            UpdateInsideMute();
            GiantSightStep();
            WalkieStep();
            UpdatePanelLevers(Time.deltaTime);
            RefreshPlayerCollisions();
            UpdateDriverAnimation();
            if (_steeringWheel != null)
                _steeringWheel.localRotation = Quaternion.AngleAxis(_steerAnim * 200f, SteeringAxis) * _steeringRest;
            UpdateDoors();
            UpdateAudio();
            UpdateFeatures();
            PlayerControllerB driver = Driver;
            // A hop needs the local driver, no UI blocking input, a finished seat entry and an
            // elapsed cooldown.
            if (driver != null && driver == TruckDebugSpawner.LocalPlayer && !TruckDebugSpawner.UiBlocksInput(driver) && !_seatEntering)
            {
                InputAction jump = Act("Jump");
                if (jump != null && jump.WasPressedThisFrame() && Time.time >= _nextHopTime)
                {
                    Vector2 mv = Act("Move")?.ReadValue<Vector2>() ?? Vector2.zero;
                    Hop(mv);
                }
            }
        }

        internal static float GearLeverAngle(float gearAnim)
        {
            // Lever tilt by gear: 0 (Drive) gives −23.3°, 0.5 (Reverse) gives 0°, and 1 (Park)
            // gives 23.3°.
            return Mathf.Lerp(-23.3f, 23.3f, gearAnim);
        }

        internal static float GearAnimOf(int idx)
        {
            // Index 0 is Drive and 1 is Reverse; any other index is Park. SelectGear uses the same
            // mapping.
            switch (idx)
            {
                case 1: return 0.5f;
                case 0: return 0f;
            }
            return 1f;
        }

        private void SelectGear(int idx)
        {
            Gear g = idx == 1 ? Gear.Reverse : idx == 0 ? Gear.Drive : Gear.Park;
            if (g != _gear) SetGear(g);
        }

        private void ShiftGear()
        {
            Gear next;
            // Cycles Park → Reverse → Drive → Reverse → Park. At Reverse, _gearDirectionUp decides
            // whether the next step goes up to Drive or back to Park.
            if (_gear == Gear.Park) next = Gear.Reverse;
            else if (_gear == Gear.Reverse) next = _gearDirectionUp ? Gear.Drive : Gear.Park;
            else next = Gear.Reverse;
            SetGear(next);
        }

        private void SetGear(Gear g)
        {
            if (g == _gear) return;
            _gear = g;
            // Reaching an end of the cycle flips the direction, so the next shift through Reverse
            // turns back.
            if (_gear == Gear.Drive) _gearDirectionUp = false;
            if (_gear == Gear.Park) _gearDirectionUp = true;
            // Real time, not game time, so lever motion and hand timing keep going when timeScale
            // changes.
            _lastShiftTime = Time.realtimeSinceStartup;
            PlayGearSound();
            Plugin.Log.LogInfo("Gear -> " + GearName);
        }

        private void UpdateDriverAnimation()
        {
            float dt = Time.deltaTime;
            float steer = 0f;
            PlayerControllerB driver = Driver;
            if (driver != null && driver == TruckDebugSpawner.LocalPlayer && !TruckDebugSpawner.UiBlocksInput(driver))
            {
                InputAction move = Act("Move");
                if (move != null) steer = move.ReadValue<Vector2>().x;
            }
            if (driver != null)
                _steerAnim = Mathf.Clamp(_steerAnim + steer * _tune.SteeringWheelTurnSpeed * dt / 6f, -0.99f, 0.99f);
            float sinceShift = Time.realtimeSinceStartup - _lastShiftTime;
            float target = _gear == Gear.Drive ? 0f : _gear == Gear.Reverse ? 0.5f : 1f;
            // The lever's speed grows with the time since the last shift: slow straight after it,
            // then faster.
            _gearAnim = Mathf.MoveTowards(_gearAnim, target, 15f * dt * sinceShift);
            if (_gearStick != null)
                _gearStick.localRotation = _gearStickRest * Quaternion.Euler(GearLeverAngle(_gearAnim), 0f, 0f);
            if (_cruiserGearAnim != null)
                _cruiserGearAnim.SetFloat("gear", Mathf.Clamp(_gearAnim, 0.01f, 0.99f));
            UpdateSwitchVisual();
            if (driver == null || !LocalIsDriver || driver.playerBodyAnimator == null || _seatEntering) return;
            Animator anim = driver.playerBodyAnimator;
            anim.SetFloat("animationSpeed", 0.5f);
            // The body animation follows the lever for 1.7 s after a shift. For the first 0.85 s
            // the right hand is sent to the gear lever through _rightHandTask.
            if (sinceShift < 1.7f) anim.SetFloat("SA_CarMotionTime", _gearAnim);
            _rightHandTask = sinceShift < 0.85f ? 1 : 0;
            anim.SetInteger("SA_CarAnim", 0);
        }

        // Where the seated player's hands go: wheel rim by default, the gear
        // lever after a shift, whatever control is being aimed at or pressed,
        // the hatch for a sitting passenger and the gun for a standing one.
        internal bool GetHandTargets(out Vector3 left, out Vector3 right)
        {
            // A false return means no hand pose applies this frame.
            left = right = Vector3.zero;
            if (_steeringWheel == null || _seatEntering) return false;
            UseLeftHand = true;
            NoHandSmoothing = false;
            // A seated passenger reaches for the hatch only while aiming at it with HandFollowsAim
            // on, or while a recent Hatch press lasts. Seats whose Eye.x is above 0 get no hatch
            // pose.
            if (_localSeat >= 0 && !_seats[_localSeat].IsDriver && !_seats[_localSeat].Standing)
            {
                bool aimed = CurrentTarget.Kind == TargetKind.Hatch && Plugin.HandFollowsAim.Value;
                bool pressed = _rightHandKey == "Hatch" && Time.time < _rightHandUntil;
                if (_hatchHandle == null || (!aimed && !pressed)) return false;
                if (_seats[_localSeat].Eye.x > 0f) return false;
                if (aimed && _hoverKey != "Hatch")
                {
                    _hoverKey = "Hatch";
                    _hoverStart = Time.time;
                }
                // Reach time counts from the press if there was one, otherwise from when aiming
                // began. Both hands share the point, but only the right is used.
                right = Reach(PoseTarget("Hatch"), Time.time - (pressed ? _rightHandStart : _hoverStart));
                left = right;
                UseLeftHand = false;
                _gripL = 0f;
                _gripR = HandTuner.Grip("Hatch");
                RotR = HandTuner.Rot("Hatch");
                TwistR = Quaternion.identity;
                return true;
            }
            // The standing gunner holds both gun grips, without smoothing, and gets no pose when
            // there is no gun.
            if (_localSeat >= 0 && _seats[_localSeat].Standing)
            {
                left = PoseTarget("GunL");
                right = PoseTarget("GunR");
                _gripL = HandTuner.Grip("GunL");
                _gripR = HandTuner.Grip("GunR");
                RotL = HandTuner.Rot("GunL");
                RotR = HandTuner.Rot("GunR");
                TwistL = TwistR = GunTwist;
                NoHandSmoothing = true;
                return _turretGun != null;
            }
            // The left hand lets the rim turn up to 70° before it re-grips; the right hand only
            // 55°.
            UpdateRimGrip(ref _rimL, 70f);
            UpdateRimGrip(ref _rimR, 55f);
            left = PoseTarget("WheelL");
            right = PoseTarget("WheelR");
            Vector3 axis = _modelRoot.TransformDirection(SteeringAxis).normalized;
            TwistL = Quaternion.AngleAxis(_rimL + HandWheelTurn, axis);
            TwistR = Quaternion.AngleAxis(_rimR + HandWheelTurn, axis);
            _gripL = HandTuner.Grip("WheelL");
            _gripR = HandTuner.Grip("WheelR");
            RotL = HandTuner.Rot("WheelL");
            RotR = HandTuner.Rot("WheelR");

            string rightKey = null;
            string leftKey = null;
            // Right-hand priority, with later steps winning: gear after a shift, then a recent key
            // press, then a held horn.
            if (_rightHandTask == 1 && (_cruiserGear != null || _gearStick != null)) rightKey = "Gear";
            if (_rightHandKey != null && Time.time < _rightHandUntil) rightKey = _rightHandKey;
            if (_hornHeld) rightKey = "Horn";
            if (_leftHandKey != null && Time.time < _leftHandUntil) leftKey = _leftHandKey;
            string hover = HoverPose(CurrentTarget.Kind, out bool hoverLeft);
            // Aiming at a new control restarts the hover timer, and with it the reach.
            if (hover != _hoverKey)
            {
                _hoverKey = hover;
                _hoverStart = Time.time;
            }
            if (hover != null && Plugin.HandFollowsAim.Value)
            {
                // An aimed control only takes a hand that has no key yet.
                if (hoverLeft && leftKey == null)
                {
                    leftKey = hover;
                    _leftHandStart = _hoverStart;
                }
                if (!hoverLeft && rightKey == null)
                {
                    rightKey = hover;
                    _rightHandStart = _hoverStart;
                }
            }
            // a pose being tuned holds its hand in place
            var pose = HandTuner.Current;
            // Poses whose names start with 3P_ are ignored here, and the wheel poses never pull a
            // hand off the rim.
            if (pose != null && pose.Name.StartsWith("3P_")) pose = null;
            if (pose != null && pose.Name != "WheelL" && pose.Name != "WheelR")
            {
                if (pose.Left) leftKey = pose.Name;
                else rightKey = pose.Name;
            }
            if (rightKey != null)
            {
                // The pose being tuned shows fully reached; other targets use the time since their
                // hand started.
                right = Reach(PoseTarget(rightKey), pose != null && pose.Name == rightKey ? 1f : Time.time - _rightHandStart);
                _gripR = HandTuner.Grip(rightKey);
                RotR = HandTuner.Rot(rightKey);
                // Twist is reset so a hand off the wheel does not turn with it.
                TwistR = Quaternion.identity;
            }
            if (leftKey != null)
            {
                left = Reach(PoseTarget(leftKey), pose != null && pose.Name == leftKey ? 1f : Time.time - _leftHandStart);
                _gripL = HandTuner.Grip(leftKey);
                RotL = HandTuner.Rot(leftKey);
                TwistL = Quaternion.identity;
            }
            return true;
        }

        private static string HoverPose(TargetKind kind, out bool left)
        {
            // Controls go to the left hand unless listed below as right-handed.
            left = true;
            switch (kind)
            {
                case TargetKind.Ignition: return "Ignition";
                case TargetKind.Lights: return "Lights";
                case TargetKind.ParkBrake: return "ParkBrake";
                case TargetKind.Wipers: return "Wipers";
                case TargetKind.Transfer:
                    left = false;
                    return "Transfer";
                case TargetKind.GearStick:
                    left = false;
                    return "Gear";
                case TargetKind.Hatch:
                    left = false;
                    return "Hatch";
                default: return null;
            }
        }

        internal bool GunPoseSettled { get; private set; }

        // The standing gunner must not jump, fall or crouch; the pose counts
        // as settled once the body has been calm for a moment.
        private void KeepGunnerStanding(PlayerControllerB p)
        {
            // Only the local player is kept standing; failures while stopping the jump coroutine
            // or the crouch are ignored.
            if (p != TruckDebugSpawner.LocalPlayer) return;
            try
            {
                Coroutine co = FJumpCo?.GetValue(p) as Coroutine;
                if (co != null)
                {
                    p.StopCoroutine(co);
                    FJumpCo.SetValue(p, null);
                }
            }
            catch { }
            FJumping?.SetValue(p, false);
            FFallJump?.SetValue(p, false);
            FFallNoJump?.SetValue(p, false);
            try
            {
                if (p.isCrouching) p.Crouch(false);
            }
            catch { }
            Animator anim = p.playerBodyAnimator;
            // Calm means at least 0.8 s since entering, |_gunLook| under 3, not crouching, and no
            // animator layer in transition.
            bool calm = Time.time - _enterTime > 0.8f && Mathf.Abs(_gunLook) < 3f && !p.isCrouching;
            if (anim != null)
            {
                // Bool parameter names are cached once per animator, so only StandingOff names
                // that the controller really has are checked and cleared.
                if (_paramsFor != anim)
                {
                    _paramsFor = anim;
                    _params.Clear();
                    foreach (AnimatorControllerParameter param in anim.parameters)
                        if (param.type == AnimatorControllerParameterType.Bool) _params.Add(param.name);
                }
                foreach (string name in StandingOff)
                    if (_params.Contains(name) && anim.GetBool(name)) anim.SetBool(name, false);
                for (int i = 0; i < anim.layerCount; i++)
                {
                    if (anim.IsInTransition(i))
                    {
                        calm = false;
                        break;
                    }
                }
            }
            if (!calm) _calmSince = Time.time;
            // Settled after 0.35 seconds of unbroken calm; any non-calm frame
            // restarts the count.
            GunPoseSettled = Time.time - _calmSince > 0.35f;
        }

        private float HandWheelTurn => _steerAnim * 200f;

        // A hand slides back along the rim once the wheel has turned too far
        // under it, and drifts home while the wheel is centred.
        private void UpdateRimGrip(ref float rim, float limit)
        {
            // Example: limit 70 with rim 0 and the wheel at 80° gives 80 > 70, so rim becomes −80
            // − 35 = −115. The hand now sits at −35°, half the limit back the other way.
            float turned = rim + HandWheelTurn;
            if (turned > limit)
            {
                rim = -HandWheelTurn - limit * 0.5f;
                return;
            }
            if (turned < -limit)
            {
                rim = -HandWheelTurn + limit * 0.5f;
                return;
            }
            if (Mathf.Abs(_steerAnim) < 0.02f)
                rim = Mathf.MoveTowards(rim, -HandWheelTurn, 90f * Time.deltaTime);
        }

        internal bool GetGrips(out float left, out float right)
        {
            left = _gripL;
            right = _gripR;
            // Grip values apply only while a steering wheel exists and no seat entry is underway.
            return _steeringWheel != null && !_seatEntering;
        }

        // The hand comes in from slightly behind the target over a quarter second.
        private Vector3 Reach(Vector3 p, float since)
        {
            // At since 0 the hand is 7 cm behind the target along the truck's forward; at 0.125 s
            // it is 3.5 cm behind; from 0.25 s on it is on target.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / 0.25f));
            return p - transform.forward * 0.07f * (1f - t);
        }

        private Vector3 PoseTarget(string name)
        {
            Vector3 hub = _steeringWheel.position;
            Vector3 axis = _modelRoot.TransformDirection(SteeringAxis).normalized;
            Vector3 pos;
            switch (name)
            {
                case "WheelL":
                case "WheelR":
                {
                    // Sets up axes in the wheel's plane: rimUp is the truck's up projected onto
                    // it, and rimSide is turned to point toward the truck's right.
                    Vector3 rimUp = Vector3.ProjectOnPlane(transform.up, axis).normalized;
                    Vector3 rimSide = Vector3.Cross(rimUp, axis).normalized;
                    if (Vector3.Dot(rimSide, transform.right) < 0f) rimSide = -rimSide;
                    float radius = _tune.WheelDiameter * 0.5f * 0.92f;
                    Quaternion turn = Quaternion.AngleAxis(name == "WheelL" ? _rimL + HandWheelTurn : _rimR + HandWheelTurn, axis);
                    // Grips sit 60° from the top of the rim (cos 0.5 up, sin 0.866 sideways), at
                    // 92% of the wheel's radius, and turn with the rim.
                    float angle = 60f * Mathf.Deg2Rad;
                    float side = name == "WheelL" ? -1f : 1f;
                    pos = hub + turn * (rimUp * Mathf.Cos(angle) + side * rimSide * Mathf.Sin(angle)) * radius - axis * 0.02f;
                    break;
                }
                case "Horn":
                    pos = hub - axis * 0.06f;
                    break;
                case "GunL":
                    // The gun grip points are given in the gun's local space, so they follow its
                    // traverse and elevation.
                    pos = _turretGun != null ? _turretGun.TransformPoint(new Vector3(-0.065f, 0.274f, -0.644f)) : hub;
                    break;
                case "GunR":
                    pos = _turretGun != null ? _turretGun.TransformPoint(new Vector3(0.035f, 0.274f, -0.644f)) : hub;
                    break;
                case "Gear":
                    pos = _cruiserGear != null || _gearStick != null ? LeverGrip() : hub;
                    break;
                case "Transfer":
                    // Small cabin controls are reached from 3–4 cm behind them along the truck's
                    // forward.
                    pos = (_transferGrip != null ? _transferGrip.position : hub) - transform.forward * 0.03f;
                    break;
                case "Ignition":
                    pos = (_ignition != null ? _ignition.position : hub) - transform.forward * 0.04f;
                    break;
                case "Lights":
                    pos = (_lightSwitch != null ? _lightSwitch.position : hub) - transform.forward * 0.04f;
                    break;
                case "ParkBrake":
                    pos = (_parkBrake != null ? _parkBrake.position : hub) - transform.forward * 0.04f;
                    break;
                case "Wipers":
                    pos = (_wiperKnob != null ? _wiperKnob.position : hub) - transform.forward * 0.04f;
                    break;
                case "Hatch":
                    pos = _hatchHandle != null ? _hatchHandle.position - transform.up * 0.09f * S : hub;
                    break;
                default:
                    pos = hub;
                    break;
            }
            // HandTuner offsets are applied in the truck's axes; for gun grips those axes are
            // first rotated by GunTwist so the offset follows the gun.
            Vector3 offset = HandTuner.Offset(name);
            Vector3 right = transform.right;
            Vector3 up = transform.up;
            Vector3 fwd = transform.forward;
            if (name == "GunL" || name == "GunR")
            {
                right = GunTwist * right;
                up = GunTwist * up;
                fwd = GunTwist * fwd;
            }
            return pos + right * offset.x + up * offset.y + fwd * offset.z;
        }

        private Vector3 LeverGrip()
        {
            if (_cruiserGear != null)
            {
                Bounds b = CruiserParts.RenderBounds(_cruiserGear);
                // Aims at the top quarter of the render bounds, an eighth of the full height below
                // the top.
                return new Vector3(b.center.x, b.max.y - b.extents.y * 0.25f, b.center.z);
            }
            // Without the model lever, the grip is 0.27 units up the stick's local Y.
            return _gearStick.TransformPoint(new Vector3(0f, 0.27f, 0f));
        }

        internal void ParkOnDriverExit()
        {
            // The truck goes into Park on exit only with the auto gearbox on; with manual gears it
            // keeps its gear.
            if (Plugin.AutoGearbox.Value) SetGear(Gear.Park);
        }

        private void Hop(Vector2 mv)
        {
            // The cooldown starts when the hop is triggered, not when the impulse lands.
            _nextHopTime = Time.time + 0.7f;
            StartCoroutine(HopRoutine(mv));
        }

        internal void PlayHopSound()
        {
            VehicleController vc = _tune != null ? _tune.Vc : null;
            if (vc == null || vc.jumpInCarSFX == null || _oneShotAudio == null) return;
            _oneShotAudio.PlayOneShot(vc.jumpInCarSFX, 1f);
        }

        private IEnumerator HopRoutine(Vector2 mv)
        {
            PlayHopSound();
            // The hop sound plays and a Hop message is sent before the delayed push.
            TruckNet.Send(TruckNet.Msg.Hop, null, true);
            yield return new WaitForSeconds(0.16f);
            // The truck may be destroyed during the wait, so the push is skipped then.
            if (_rb == null || Destroyed) yield break;
            // The Move input is turned into the truck's frame; with no input the hop goes straight
            // up.
            Vector3 dir = transform.TransformDirection(new Vector3(mv.x, 0f, mv.y));
            float strength = Mathf.Max(0f, Plugin.HopStrength.Value);
            // Impulse: 22% of TurboBoostForce along the input and 10% of TurboBoostUpwardForce
            // upward, both scaled by HopStrength.
            _rb.AddForce((dir * _tune.TurboBoostForce * 0.22f + Vector3.up * _tune.TurboBoostUpwardForce * 0.1f) * strength, ForceMode.Impulse);
            Vector3 front = _rb.worldCenterOfMass + transform.forward * (0.25f * S);
            // JumpForce is applied 0.25 × S ahead of the centre of mass, so the nose lifts first.
            // FixedUpdate then adds lift until _hopLiftUntil.
            _rb.AddForceAtPosition(Vector3.up * _tune.JumpForce * strength, front, ForceMode.Impulse);
            _hopLiftUntil = Time.time + 0.35f;
        }

        private void OnDestroy()
        {
            // The static Current is cleared only if it still points to this truck.
            if (Current == this) Current = null;
            foreach (CargoItem item in _cargo) DropCargo(item);
            // The magnet flag is released only when this truck claimed it.
            if (MagnetAttached && _magClaimed && StartOfRound.Instance != null)
                StartOfRound.Instance.isObjectAttachedToMagnet = false;
            ForceExitLocal();
            try
            {
                // Errors while restoring the arms are ignored, so the later cleanup still runs.
                RestoreArms();
            }
            catch { }
            foreach (Casing casing in _casings)
                if (casing.T != null) Destroy(casing.T.gameObject);
            DestroyMonitor();
            DestroyPanel();
            if (RadioProxy != null) Destroy(RadioProxy.gameObject);
            WalkieCleanup();
        }

        // Mutes every sound of the truck while the local player is inside
        // the facility.
        private void UpdateInsideMute()
        {
            PlayerControllerB local = TruckDebugSpawner.LocalPlayer;
            bool inside = local != null && local.isInsideFactory && !local.isPlayerDead;
            // The audio list is refreshed every 3 s and includes inactive children, so sources
            // added later get muted too.
            if (Time.time >= _audioScanAt || _allAudio == null)
            {
                _audioScanAt = Time.time + 3f;
                _allAudio = GetComponentsInChildren<AudioSource>(true);
            }
            // Outside and already unmuted, nothing is done. On leaving the facility, one pass
            // unmutes every source and then clears the flag.
            if (!inside && !_insideMuted) return;
            foreach (AudioSource src in _allAudio)
                if (src != null && src.mute != inside) src.mute = inside;
            _insideMuted = inside;
        }
    }
}
