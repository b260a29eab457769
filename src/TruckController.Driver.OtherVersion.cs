using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ELNEVEX.MilitaryTruck;

/// <summary>
/// Runtime component on the truck root. Physics + input + network sync.
/// </summary>
internal partial class TruckController : MonoBehaviour
{
    private void FixedUpdate()
    {
        if (_rb == null)
        {
            return;
        }

        float dt = Time.fixedDeltaTime;

        // While on the magnet the body is kinematic and reports no motion. Nothing below runs,
        // including input, sync and bump scans.
        if (MagnetAttached)
        {
            if (!_rb.isKinematic)
            {
                _rb.isKinematic = true;
            }

            AverageVelocity = Vector3.zero;
            return;
        }

        // on a client the truck follows the owner's authoritative body
        if (NetFollowStep(dt))
        {
            return;
        }

        // A true result means something else places the truck this step, so local driving physics
        // is skipped.
        if (CarryStep())
        {
            return;
        }

        if (Time.time < _hopLiftUntil)              // the rear of the bed kicks up
        {
            // The lift is 6 * (HopStrength - 0.6) m/s². It is zero at or below 0.6; HopStrength
            // 1.0 gives 2.4.
            _rb.AddForce(Vector3.up * 6f * Mathf.Max(0f, Plugin.HopStrength.Value - 0.6f),
                         ForceMode.Acceleration);
        }

        DropStep();
        EnemyBumpStep();

        float steer = 0f, gas = 0f;

        // The slots form a ring buffer; AverageVelocity is the plain mean of the stored fixed-step
        // velocities.
        _velHistory[_velIndex] = _rb.velocity;
        _velIndex = (_velIndex + 1) % _velHistory.Length;
        Vector3 avg = Vector3.zero;
        foreach (Vector3 v in _velHistory)
        {
            avg += v;
        }

        AverageVelocity = avg / _velHistory.Length;

        PlayerControllerB driver = Driver;
        if (driver != null && driver == TruckDebugSpawner.LocalPlayer
            && !TruckDebugSpawner.UiBlocksInput(driver))
        {
            InputAction move = Act("Move");
            if (move != null)
            {
                var mv = move.ReadValue<Vector2>();
                steer = mv.x;
                gas = mv.y;
            }
        }

        // the steering input builds up while the player holds the stick
        _steeringInput = Mathf.Clamp(
            _steeringInput + steer * _tune.SteeringWheelTurnSpeed * dt, -3f, 3f);

        _fl.steerAngle = 15f * _steeringInput;
        _fr.steerAngle = 15f * _steeringInput;

        bool drive = driver != null && gas > 0.1f, reverse = driver != null && gas < -0.1f;
        bool pressingN = drive, pressingS = reverse;
        if (driver != null && EngineOn && Plugin.AutoGearbox.Value)
        {
            // automatic: the driver's input selects the gear
            float v = Vector3.Dot(_rb.velocity, transform.forward);
            // This works as hysteresis. Drive is taken only while not rolling backward faster than
            // 1 m/s, and Reverse only while going forward slower than 0.8 m/s, so a shift never
            // lands mid-speed in the other direction.
            if (drive && _gear != Gear.Drive && v > -1.0f)
            {
                SetGear(Gear.Drive);
            }
            else if (reverse && _gear != Gear.Reverse && v < 0.8f)
            {
                SetGear(Gear.Reverse);
            }

            // In Reverse, S drives and W brakes.
            if (_gear == Gear.Reverse)             // in reverse the same keys mean the opposite
            {
                pressingN = reverse;
                pressingS = drive;
            }
        }

        const float FullPressure = 1f;          // just hold W and it goes
        _throttle = pressingN ? FullPressure : 0f;

        UpdateOverrev(driver != null && EngineOn && _gear == Gear.Park && drive, dt, true);

        float motorTorque, brakeTorque = pressingS ? CruiserBrake : 0f;
        float minDrive = CruiserMinDrive, maxDrive = CruiserMaxDrive;

        // full drive torque, held within the cruiser's floor and ceiling
        float full = Mathf.Min(maxDrive, Mathf.Max(_tune.EngineTorque, minDrive));
        if (_gear == Gear.Park || !EngineOn)
        {
            motorTorque = 0f;
            brakeTorque = CruiserBrake;
            _driveTorque = 0f;          // drive builds up again from the floor
        }
        else if (pressingN)
        {
            if (_gear == Gear.Drive)
            {
                // climb toward the engine torque at the car's acceleration rate
                _driveTorque = Mathf.Clamp(
                    Mathf.MoveTowards(_driveTorque, _tune.EngineTorque, _tune.CarAcceleration * dt),
                    minDrive, full);
                motorTorque = _driveTorque;
            }
            else
            {
                // Reverse skips the ramp and takes the raw engine torque, not the clamped full.
                motorTorque = -_tune.EngineTorque;     // reverse gear: drive back at full torque
            }
        }
        else
        {
            // foot off the pedal: idle torque in the gear's direction
            motorTorque = _tune.IdleSpeed * (_gear == Gear.Reverse ? -1f : 1f);
            // Idle torque becomes the start point of the next ramp; the clamp above still lifts it
            // to minDrive.
            _driveTorque = motorTorque;                // drive builds up from idle
        }

        // Drivetrain features see the torque before any scaling.
        ApplyDrivetrainFeatures(ref motorTorque, ref brakeTorque);

        // Only drive torque takes the user multiplier; braking is scaled by _torqueScale alone.
        motorTorque *= _torqueScale * Plugin.TorqueMultiplier.Value;
        brakeTorque *= _torqueScale;

        // every wheel gets the whole brake
        foreach ((WheelCollider wc, _) in _wheels)
        {
            wc.motorTorque = motorTorque;
            wc.brakeTorque = brakeTorque;
        }

        // This must run after the wheel loop above, because it raises brakeTorque on top of what
        // that loop set; run before it, the hold brake would be overwritten.
        HoldWhenParked(dt, pressingN);

        // stabiliser: turn the up vector ahead by the angular velocity and pull it back toward
        // world up with a torque that grows with the square of the stabiliser speed
        float speed = Mathf.Max(_tune.StabilizerSpeed, 0.01f);
        Vector3 av = _rb.angularVelocity;
        const float Deg = 180f / Mathf.PI;
        // The up vector is turned by the angle the body would cover in Stability / speed seconds:
        // rad/s * Deg gives degrees. The cross product with world up then pulls that predicted up
        // back toward level.
        Vector3 magnet = Quaternion.AngleAxis(av.magnitude * Deg * _tune.Stability / speed, av)
                       * transform.up;
        // The torque scales with speed squared, so StabilizerSpeed 2 gives four times the pull of
        // 1.
        _rb.AddTorque(Vector3.Cross(magnet, Vector3.up) * speed * speed);

        if (Plugin.StableRide.Value)
        {
            // settle toward level: roll and pitch damping plus a trim toward world up
            Vector3 modelForward = transform.forward;
            Vector3 modelRight = transform.right;
            float rollRate = Vector3.Dot(av, modelForward);
            float pitchRate = Vector3.Dot(av, modelRight);
            Vector3 gunRight = Vector3.Cross(transform.up, Vector3.up);
            // This is zero when the truck is level and grows with its sideways tilt about the
            // forward axis, so the torque along modelForward also trims roll back toward level.
            float yawError = Vector3.Dot(gunRight, modelForward);
            float sr = Plugin.StableRideStrength.Value;
            _rb.AddTorque(modelForward * (-rollRate * 6f + yawError * 10f) * sr,
                          ForceMode.Acceleration);
            _rb.AddTorque(modelRight * (-pitchRate * 2f) * sr, ForceMode.Acceleration);
        }

        CheckTrees();
        CheckMagnet();
        if (_ram != null)
        {
            _ram.Sweep();
        }
    }

    /// <summary>
    /// Parking brake: in Park, with the parking brake on or with the engine off, and with at
    /// least three wheels on the ground, the truck latches once it has nearly stopped: the
    /// wheels lock and sideways drift and rocking are damped. The pedal or a hard shove
    /// releases it.
    /// </summary>
    private void HoldWhenParked(float dt, bool drivePedal)
    {
        // Pressing the pedal disarms the hold at once, whatever the gear.
        bool armed = (_gear == Gear.Park || ParkBrake || !EngineOn) && !drivePedal;
        int grounded = 0;
        foreach ((WheelCollider wc, _) in _wheels)
        {
            if (wc.isGrounded)
            {
                grounded++;
            }
        }

        float speed = _rb.velocity.magnitude;
        // With fewer than three wheels down the latch is cleared, so a truck in the air or on its
        // side is never held.
        if (!armed || grounded < 3)
        {
            _parkedHold = false;
            return;
        }

        // The latch engages under 1.2 m/s and lets go over 4 m/s; between the two it keeps its
        // last state.
        if (!_parkedHold && speed < 1.2f)
        {
            _parkedHold = true;         // latch only once it has all but stopped
        }
        if (_parkedHold && speed > 4f)
        {
            _parkedHold = false;        // released or shoved: let go of the brakes
        }
        if (!_parkedHold)
        {
            return;
        }

        foreach ((WheelCollider wc, _) in _wheels)
        {
            // Max keeps any stronger brake already set.
            wc.brakeTorque = Mathf.Max(wc.brakeTorque, 1e6f);   // wheels lock against sideways scrape
        }

        // settle onto the suspension: cancel drift along the ground plane, damp the rocking,
        // and cancel the part of gravity that would slide it down a slope
        Vector3 up = transform.up;
        Vector3 slip = Vector3.ProjectOnPlane(_rb.velocity, up);
        // The share of ground-plane drift removed each step is dt * 25, capped at 1. At dt = 0.02
        // half the drift goes per step; at dt = 0.04 or more all of it goes at once.
        _rb.velocity -= slip * Mathf.Clamp01(dt * 25f);
        // Only the roll and pitch parts are kept, each cut to 90 %. The spin about the truck's up
        // axis is dropped entirely.
        _rb.angularVelocity = Vector3.Project(_rb.angularVelocity, transform.right) * 0.9f
                            + Vector3.Project(_rb.angularVelocity, transform.forward) * 0.9f;
        Vector3 lateralG = Vector3.ProjectOnPlane(Physics.gravity, up);
        // Adding back the gravity component along the ground plane leaves only the part pressing
        // into the suspension, so a parked truck does not creep down a slope.
        _rb.AddForce(-lateralG, ForceMode.Acceleration);
    }

    private void Update()
    {
        if (CheckLeftBehind())
        {
            return;
        }

        // Non-owners, and a truck on the magnet, pose wheels from synced data, since their
        // WheelColliders are not simulated locally.
        if (!IsPhysicsOwner || MagnetAttached)
        {
            PoseRemoteWheels();
        }
        else
        {
            foreach ((WheelCollider wc, Transform wheel) in _wheels)
            {
                wc.GetWorldPose(out Vector3 pos, out Quaternion rot);
                wheel.SetPositionAndRotation(pos, rot);
            }
        }

        UpdateTrunk(Time.deltaTime);

        // non-owners rev the engine in Park from the synced throttle
        if (!IsPhysicsOwner && !MagnetAttached)
        {
            // On the owner _throttle is only 0 or 1, so 0.5 splits the two.
            UpdateOverrev(
                Driver != null && EngineOn && _gear == Gear.Park && _throttle > 0.5f,
                Time.deltaTime, false);
        }

        SendPhysIfOwner();
        SendLookIfSeated();
        UpdateArmsDrop(TruckDebugSpawner.LocalPlayer);
        UpdateMonitor();
        UpdateSearchlight();
        UpdateInsideMute();
        GiantSightStep();
        UpdatePanelLevers(Time.deltaTime);
        RefreshPlayerCollisions();

        UpdateDriverAnimation();
        if (_steeringWheel != null)
        {
            // _steerAnim stays within ±0.99, so the wheel turns at most 198 degrees either way.
            _steeringWheel.localRotation = Quaternion.AngleAxis(_steerAnim * 200f, SteeringAxis)
                                           * _steeringRest;
        }

        UpdateDoors();
        UpdateAudio();
        UpdateFeatures();

        PlayerControllerB driver = Driver;
        if (driver != null && driver == TruckDebugSpawner.LocalPlayer
            && !TruckDebugSpawner.UiBlocksInput(driver) && !_seatEntering)
        {
            InputAction jumpAct = Act("Jump");
            if (jumpAct != null && jumpAct.WasPressedThisFrame() && Time.time >= _nextHopTime)
            {
                Vector2 dir = Act("Move")?.ReadValue<Vector2>() ?? Vector2.zero;
                Hop(dir);
            }
        }
    }

    // ---- Gearbox ----

    // Animator value -> stick pitch: Drive (0) at +23.3 deg through to Park (1) at -23.3 deg.
    internal static float GearLeverAngle(float gearAnim)
    {
        // Reverse (0.5) leaves the stick upright at 0 degrees.
        return Mathf.Lerp(23.3f, -23.3f, gearAnim);
    }

    internal static float GearAnimOf(int idx)
    {
        // 0 is Drive and 1 is Reverse; any other index is Park.
        return idx == 0 ? 0f : (idx == 1 ? 0.5f : 1f);
    }

    private void SelectGear(int idx)
    {
        Gear g = idx == 0 ? Gear.Drive : (idx == 1 ? Gear.Reverse : Gear.Park);
        if (g != _gear)
        {
            SetGear(g);
        }
    }

    private void ShiftGear()
    {
        Gear next;
        if (_gear == Gear.Park)
        {
            next = Gear.Reverse;
        }
        else if (_gear == Gear.Reverse)
        {
            // _gearDirectionUp remembers which way the lever is travelling, so repeated shifts
            // sweep Park → Reverse → Drive → Reverse → Park.
            next = _gearDirectionUp ? Gear.Drive : Gear.Park;
        }
        else
        {
            next = Gear.Reverse;              // Drive
        }
        SetGear(next);
    }

    private void SetGear(Gear g)
    {
        if (g == _gear)
        {
            return;
        }

        _gear = g;
        if (_gear == Gear.Drive)
        {
            _gearDirectionUp = false;
        }
        if (_gear == Gear.Park)
        {
            _gearDirectionUp = true;
        }

        // Real time is used so the lever and hand timing keeps running while game time is scaled.
        _lastShiftTime = Time.realtimeSinceStartup;
        PlayGearSound();
        Plugin.Log.LogInfo("Gear -> " + GearName);
    }

    private void UpdateDriverAnimation()
    {
        float dt = Time.deltaTime;
        float steer = 0f;
        PlayerControllerB driver = Driver;
        if (driver != null && driver == TruckDebugSpawner.LocalPlayer
            && !TruckDebugSpawner.UiBlocksInput(driver))
        {
            InputAction act = Act("Move");
            if (act != null)
            {
                steer = act.ReadValue<Vector2>().x;
            }
        }

        // the steering wheel animation follows the driver's input
        if (driver != null)
        {
            _steerAnim = Mathf.Clamp(_steerAnim + steer * _tune.SteeringWheelTurnSpeed * dt / 6f, -0.99f, 0.99f);
        }

        float gapped = Time.realtimeSinceStartup - _lastShiftTime;
        float toward = _gear == Gear.Drive ? 0f : (_gear == Gear.Reverse ? 0.5f : 1f);
        // The rate grows with the time since the shift, so the lever starts slowly and speeds up.
        // At 60 fps and 0.1 s after a shift it moves 0.025 per frame.
        _gearAnim = Mathf.MoveTowards(_gearAnim, toward, 15f * dt * gapped);
        if (_gearStick != null)
        {
            _gearStick.localRotation = _gearStickRest * Quaternion.Euler(GearLeverAngle(_gearAnim), 0f, 0f);
        }

        if (_cruiserGearAnim != null)
        {
            // the cruiser's gear animator is kept inside 0.01..0.99
            float g = Mathf.Clamp(_gearAnim, 0.01f, 0.99f);
            _cruiserGearAnim.SetFloat("gear", g);
        }

        UpdateSwitchVisual();

        if (driver == null || !LocalIsDriver || driver.playerBodyAnimator == null || _seatEntering)
        {
            return;
        }

        Animator a = driver.playerBodyAnimator;
        a.SetFloat("animationSpeed", 0.5f);
        // The body animator follows the lever only for 1.7 s after a shift.
        if (gapped < 1.7f)
        {
            a.SetFloat("SA_CarMotionTime", _gearAnim);
        }

        // the right hand goes to the lever for a moment after each shift
        _rightHandTask = gapped < 0.85f ? 1 : 0;

        // the car animation is pinned to 0 every frame
        a.SetInteger("SA_CarAnim", 0);
    }

    /// <summary>
    /// Per-hand IK targets for the local player: the wheel rim for the driver, the gun grips in
    /// the standing seat, the hatch handle for a passenger, or a control being reached for.
    /// </summary>
    internal bool GetHandTargets(out Vector3 left, out Vector3 right)
    {
        right = left = Vector3.zero;
        if (_steeringWheel == null || _seatEntering)
        {
            return false;
        }

        UseLeftHand = true;
        NoHandSmoothing = false;

        if (_localSeat >= 0 && !_seats[_localSeat].IsDriver && !_seats[_localSeat].Standing)
        {
            // the hatchway passenger: right hand on the round handle, click held on it
            bool wants = CurrentTarget.Kind == TargetKind.Hatch && Plugin.HandFollowsAim.Value;
            // A tap keeps the hand on the hatch until _rightHandUntil even after the look moves
            // away.
            bool holding = _rightHandKey == "Hatch" && Time.time < _rightHandUntil;
            if (_hatchHandle == null || (!wants && !holding))
            {
                return false;
            }

            if (wants && _hoverKey != "Hatch")
            {
                _hoverKey = "Hatch";
                _hoverStart = Time.time;
            }

            right = Reach(PoseTarget("Hatch"), Time.time - (holding ? _rightHandStart : _hoverStart));
            // Left mirrors right only to fill the out value; UseLeftHand = false keeps it unused.
            left = right;
            UseLeftHand = false;
            _gripL = 0f;
            _gripR = HandTuner.Grip("Hatch");
            RotR = HandTuner.Rot("Hatch");
            TwistR = Quaternion.identity;
            return true;
        }

        if (_localSeat >= 0 && _seats[_localSeat].Standing)
        {
            left = PoseTarget("GunL");
            right = PoseTarget("GunR");
            _gripL = HandTuner.Grip("GunL");
            _gripR = HandTuner.Grip("GunR");
            RotL = HandTuner.Rot("GunL");
            RotR = HandTuner.Rot("GunR");
            TwistL = TwistR = GunTwist;
            NoHandSmoothing = true;      // the IK must track the mount frame for frame
            // Without a gun the grips are still filled in, but false reports no targets.
            return _turretGun != null;
        }

        // the rim slips in the hands once a hand passes its limit
        UpdateRimGrip(ref _rimL, 70f);
        UpdateRimGrip(ref _rimR, 55f);

        left = PoseTarget("WheelL");
        right = PoseTarget("WheelR");

        // both hands twist with the cab wheel
        Vector3 axisW = _modelRoot.TransformDirection(SteeringAxis).normalized;
        TwistL = Quaternion.AngleAxis(_rimL + HandWheelTurn, axisW);
        TwistR = Quaternion.AngleAxis(_rimR + HandWheelTurn, axisW);

        _gripL = HandTuner.Grip("WheelL");
        _gripR = HandTuner.Grip("WheelR");
        RotL = HandTuner.Rot("WheelL");
        RotR = HandTuner.Rot("WheelR");

        // right hand: horn over a tap over the gear lever; a hover only fills an empty hand
        string rightHand = null, leftHand = null;
        // Later assignments win: the horn beats a timed tap, which beats the gear lever.
        if (_rightHandTask == 1 && (_cruiserGear != null || _gearStick != null))
        {
            rightHand = "Gear";
        }

        if (_rightHandKey != null && Time.time < _rightHandUntil)
        {
            rightHand = _rightHandKey;
        }

        if (_hornHeld)
        {
            rightHand = "Horn";
        }

        if (_leftHandKey != null && Time.time < _leftHandUntil)
        {
            leftHand = _leftHandKey;
        }

        string hover = HoverPose(CurrentTarget.Kind, out bool hoverLeft);
        if (hover != _hoverKey)
        {
            _hoverKey = hover;
            // Resetting the start here makes each new look-at reach from the 7 cm back position
            // again.
            _hoverStart = Time.time;     // every fresh look-at reaches from where the hand is
        }

        if (hover != null && Plugin.HandFollowsAim.Value)
        {
            if (hoverLeft && leftHand == null)
            {
                leftHand = hover;
                _leftHandStart = _hoverStart;
            }
            if (!hoverLeft && rightHand == null)
            {
                rightHand = hover;
                _rightHandStart = _hoverStart;
            }
        }

        var pen = HandTuner.Current;     // the pose being tuned is shown under its current offsets
        if (pen != null && pen.Name.StartsWith("3P_"))
        {
            pen = null;                  // 3P-only poses belong to the model's own hands, never ours
        }

        // The wheel poses are skipped because the hands already sit on the rim.
        if (pen != null && pen.Name != "WheelL" && pen.Name != "WheelR")
        {
            if (pen.Left)
            {
                leftHand = pen.Name;
            }
            else
            {
                rightHand = pen.Name;
            }
        }

        if (rightHand != null)
        {
            // A pose being tuned passes 1 s, past the 0.25 s reach, so it shows at its final place
            // with no lag.
            right = Reach(PoseTarget(rightHand), pen != null && pen.Name == rightHand
                             ? 1f : Time.time - _rightHandStart);
            _gripR = HandTuner.Grip(rightHand);
            RotR = HandTuner.Rot(rightHand);
            TwistR = Quaternion.identity;
        }

        if (leftHand != null)
        {
            left = Reach(PoseTarget(leftHand), pen != null && pen.Name == leftHand
                            ? 1f : Time.time - _leftHandStart);
            _gripL = HandTuner.Grip(leftHand);
            RotL = HandTuner.Rot(leftHand);
            TwistL = Quaternion.identity;
        }

        return true;
    }

    /// <summary>The pose a hand takes while the player only looks at a control;
    /// <paramref name="left"/> tells which hand reaches for it.</summary>
    private static string HoverPose(TargetKind k, out bool left)
    {
        left = true;
        switch (k)
        {
            case TargetKind.Ignition:  return "Ignition";
            case TargetKind.Lights:    return "Lights";
            case TargetKind.ParkBrake: return "ParkBrake";
            case TargetKind.Wipers:    return "Wipers";
            case TargetKind.Transfer:  left = false; return "Transfer";
            case TargetKind.GearStick: left = false; return "Gear";
            case TargetKind.Hatch:     left = false; return "Hatch";
        }

        return null;
    }

    // Hands stay on the wheel. Rim slip is how they both spin it without slicing through the rim.
    private float HandWheelTurn => _steerAnim * 200f;

    private void UpdateRimGrip(ref float rim, float limit)
    {
        // w is the hand's angle on the rim. Past the limit the grip jumps to half the limit on the
        // other side. With limit 70, HandWheelTurn 100 and rim 0, w = 100, so rim becomes -135 and
        // the hand sits at -35.
        float w = rim + HandWheelTurn;
        if (w > limit)
        {
            rim = -HandWheelTurn - limit * 0.5f;
        }
        else if (w < -limit)
        {
            rim = -HandWheelTurn + limit * 0.5f;
        }
        else if (Mathf.Abs(_steerAnim) < 0.02f)
        {
            // With the wheel nearly centred, the hand slides back to the top of its arc at 90
            // degrees per second.
            rim = Mathf.MoveTowards(rim, -HandWheelTurn, 90f * Time.deltaTime);
        }
    }

    /// <summary>How firmly each hand grips its current target.</summary>
    internal bool GetGrips(out float left, out float right)
    {
        left = _gripL;
        right = _gripR;
        return _steeringWheel != null && !_seatEntering;
    }

    /// <summary>A fresh reach starts 7 cm back along the truck's axis and settles onto the pose
    /// over a quarter second.</summary>
    private Vector3 Reach(Vector3 p, float since)
    {
        // since 0 starts the hand 7 cm back. At 0.125 s SmoothStep gives 0.5, so 3.5 cm back. From
        // 0.25 s on it sits exactly on p.
        float f = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / 0.25f));
        return p - transform.forward * 0.07f * (1f - f);
    }

    private Vector3 PoseTarget(string name)
    {
        Vector3 hub = _steeringWheel.position;
        Vector3 axis = _modelRoot.TransformDirection(SteeringAxis).normalized;
        Vector3 c;
        switch (name)
        {
            case "WheelL":
            case "WheelR":
            {
                // on the live rim, turning with the wheel
                Vector3 u = Vector3.ProjectOnPlane(transform.up, axis).normalized;
                Vector3 side = Vector3.Cross(u, axis).normalized;
                // This flips the side vector so WheelL always lands on the truck's left, whichever
                // way the steering axis points.
                if (Vector3.Dot(side, transform.right) < 0f)
                {
                    side = -side;
                }

                float r = _tune.WheelDiameter * 0.5f * 0.92f;
                Quaternion twist = Quaternion.AngleAxis(
                    name == "WheelL" ? _rimL + HandWheelTurn : _rimR + HandWheelTurn, axis);
                float ang = Mathf.Deg2Rad * 60f;
                float sign = name == "WheelL" ? -1f : 1f;
                // The rim point lies 60 degrees off the top of the wheel, on the left for WheelL
                // and the right for WheelR. It is 2 cm back along the axis. r is 0.46 of the
                // diameter, so a 0.4 m wheel gives 0.184 m.
                c = hub + twist * (u * Mathf.Cos(ang) + sign * side * Mathf.Sin(ang)) * r
                    - axis * 0.02f;
                break;
            }

            case "Horn":
            {
                // on the hub
                c = hub - axis * 0.06f;
                break;
            }

            case "GunL":
            case "GunR":
            {
                // the right hand on the trigger, the left on the forestock
                c = _turretGun != null
                    ? _turretGun.TransformPoint(name == "GunL" ? new Vector3(-0.065f, 0.274f, -0.644f)
                                                               : new Vector3(0.035f, 0.274f, -0.644f))
                    : hub;
                break;
            }

            case "Gear":
            {
                // on the lever's grip
                c = (_cruiserGear != null || _gearStick != null) ? LeverGrip()
                    : hub;
                break;
            }

            case "Transfer":
            {
                c = (_transferGrip != null ? _transferGrip.position : hub) - transform.forward * 0.03f;
                break;
            }

            case "Ignition":
            {
                c = (_ignition != null ? _ignition.position : hub) - transform.forward * 0.04f;
                break;
            }

            case "Lights":
            {
                c = (_lightSwitch != null ? _lightSwitch.position : hub) - transform.forward * 0.04f;
                break;
            }

            case "ParkBrake":
            {
                c = (_parkBrake != null ? _parkBrake.position : hub) - transform.forward * 0.04f;
                break;
            }

            case "Wipers":
            {
                c = (_wiperKnob != null ? _wiperKnob.position : hub) - transform.forward * 0.04f;
                break;
            }

            case "Hatch":
            {
                // the passenger hatchway's round handle
                c = _hatchHandle != null
                    ? _hatchHandle.position - transform.up * 0.09f * S
                    : hub;
                break;
            }

            default:
            {
                c = hub;
                break;
            }
        }

        Vector3 o = HandTuner.Offset(name);
        Vector3 right = transform.right, up = transform.up, fwd = transform.forward;
        // Gun offsets rotate with GunTwist so the grips stay on the gun as it turns.
        if (name == "GunL" || name == "GunR")
        {
            right = GunTwist * right;
            up = GunTwist * up;          // the gun's turn rotates the offset frame too,
            fwd = GunTwist * fwd;        // so the hands follow the gun
        }

        return c + right * o.x + up * o.y + fwd * o.z;
    }

    /// <summary>Where the palm meets the lever: a quarter down from the top of the cruiser
    /// lever's rendered bounds, or 27 cm up our own stick.</summary>
    private Vector3 LeverGrip()
    {
        if (_cruiserGear != null)
        {
            Bounds b = CruiserParts.RenderBounds(_cruiserGear);
            // extents is half the size, so this is an eighth of the full height below the top.
            // Bounds 0.4 m tall put the grip 5 cm below the top.
            return new Vector3(b.center.x, b.max.y - b.extents.y * 0.25f, b.center.z);
        }
        return _gearStick.TransformPoint(new Vector3(0f, 0.27f, 0f));
    }

    /// <summary>When the driver leaves, shift to Park so it does not crawl off in Drive.</summary>
    internal void ParkOnDriverExit()
    {
        if (Plugin.AutoGearbox.Value)
        {
            SetGear(Gear.Park);
        }
    }

    /// <summary>Jump while driving: a hop in the steered direction.</summary>
    private void Hop(Vector2 mv)
    {
        // Jump is ignored until this time passes.
        _nextHopTime = Time.time + 0.7f;     // cooldown between hops
        StartCoroutine(HopRoutine(mv));
    }

    internal void PlayHopSound()
    {
        VehicleController vc = _tune != null ? _tune.Vc : null;
        if (vc == null || vc.jumpInCarSFX == null || _oneShotAudio == null)
        {
            return;
        }

        _oneShotAudio.PlayOneShot(vc.jumpInCarSFX, 1f);
    }

    private System.Collections.IEnumerator HopRoutine(Vector2 mv)
    {
        PlayHopSound();
        // Peers hear the hop at once; the force follows after the 0.16 s delay.
        TruckNet.Send(TruckNet.Msg.Hop, null, true);
        yield return new WaitForSeconds(0.16f);
        // The truck may be gone by the time the wait ends.
        if (_rb == null || Destroyed)
        {
            yield break;
        }

        // A negative HopStrength gives no hop at all, never a push downward.
        float boostGate = Mathf.Max(0f, Plugin.HopStrength.Value);
        Vector3 along = transform.TransformDirection(new Vector3(mv.x, 0f, mv.y));
        _rb.AddForce((along * _tune.TurboBoostForce * 0.22f
                      + Vector3.up * _tune.TurboBoostUpwardForce * 0.1f) * boostGate,
                     ForceMode.Impulse);
        // a little ahead of the centre of mass, so the nose lifts
        Vector3 c = _rb.worldCenterOfMass + transform.forward * (0.25f * S);
        _rb.AddForceAtPosition(Vector3.up * _tune.JumpForce * boostGate,
                               c, ForceMode.Impulse);
        // This opens the window during which FixedUpdate keeps lifting the body.
        _hopLiftUntil = Time.time + 0.35f;
    }

    private void OnDestroy()
    {
        if (Current == this)
        {
            Current = null;
        }

        RestoreArms();
        foreach (CargoItem item in _cargo)
        {
            DropCargo(item);
        }

        // The game-wide magnet flag is cleared only if this truck set it.
        if (MagnetAttached && _magClaimed && StartOfRound.Instance != null)
        {
            StartOfRound.Instance.isObjectAttachedToMagnet = false;
        }

        ForceExitLocal();
        foreach (Casing casing in _casings)
        {
            if (casing.T != null)
            {
                Destroy(casing.T.gameObject);
            }
        }

        DestroyMonitor();
        DestroyPanel();
    }

    // ---- Sounds ----

    /// <summary>
    /// Mutes every sound of the truck while the local player is inside the facility and
    /// unmutes them once the player is out; the list of sources is rescanned every 3 s.
    /// </summary>
    private void UpdateInsideMute()
    {
        PlayerControllerB p = TruckDebugSpawner.LocalPlayer;
        bool inside = p != null && p.isInsideFactory && !p.isPlayerDead;
        // Outside and already unmuted: there is nothing to undo, so the scan is skipped.
        if (!inside && !_insideMuted)
        {
            return;
        }

        if (Time.time >= _audioScanAt || _allAudio == null)
        {
            _audioScanAt = Time.time + 3f;
            // true includes inactive children, so sources enabled later are muted too.
            _allAudio = GetComponentsInChildren<AudioSource>(true);
        }

        foreach (AudioSource a in _allAudio)
        {
            // Only sources whose state differs are written.
            if (a != null && a.mute != inside)
            {
                a.mute = inside;
            }
        }

        _insideMuted = inside;
    }

    // ---- Enemy bumps ----

    /// <summary>
    /// An enemy closing in on the truck, or one chasing a player, shoves the truck away from
    /// itself and plays a crash. Each enemy can hit again only after 0.55-0.9 s; the scan runs
    /// every 0.1 s over a box around the body.
    /// </summary>
    private void EnemyBumpStep()
    {
        // The scan runs every 0.1 s, never while kinematic.
        if (Time.time < _nextEnemyScan || Destroyed
            || _rb == null || _rb.isKinematic)
        {
            return;
        }

        _nextEnemyScan = Time.time + 0.1f;
        Vector3 c = transform.TransformPoint(L(0f, -0.1f, 0.95f));
        var half = new Vector3(1.35f, 0.95f, 2.65f) * S;
        // Only layer 19 is hit, triggers included. At most _enemyHits.Length colliders are read
        // per scan.
        int n = Physics.OverlapBoxNonAlloc(c, half, _enemyHits, transform.rotation,
                                           1 << 19,
                                           QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
        {
            EnemyAICollisionDetect col = _enemyHits[i] != null
                ? _enemyHits[i].GetComponentInParent<EnemyAICollisionDetect>() : null;
            EnemyAI e = col != null ? col.mainScript : null;
            // && binds tighter than ||: an enemy is skipped if missing, dead, or still inside its
            // own cooldown.
            if (e == null || e.isEnemyDead || _enemyBumpAt.TryGetValue(e, out float next)
                && Time.time < next)
            {
                continue;
            }

            // only an enemy closing in on the truck, or one on a chase, counts
            var rel = transform.position - e.transform.position;
            rel.y = 0f;
            var ag = e.agent != null ? e.agent.velocity : Vector3.zero;
            // This is the enemy's speed along the line toward the truck. It is zero when the two
            // are within 10 cm horizontally, since there is no direction to take there.
            float closing = rel.sqrMagnitude > 0.01f ? Vector3.Dot(ag, rel.normalized) : 0f;
            if (!(closing > 1.2f || e.movingTowardsTargetPlayer
                  || (e.currentBehaviourStateIndex > 0 && closing > 0.3f)))
            {
                continue;
            }

            // Each enemy gets its own random 0.55-0.9 s cooldown.
            _enemyBumpAt[e] = Time.time + Random.Range(0.55f, 0.9f);
            float mul = e.enemyType != null && e.enemyType.EnemySize == EnemySize.Medium ? 2.5f
                      : e.enemyType != null && e.enemyType.EnemySize == EnemySize.Giant ? 1.4f : 1f;
            // away from the enemy, from a point between the contact and the box centre,
            // lifted off the ground
            var away = rel.sqrMagnitude > 0.01f ? rel.normalized : -transform.forward;
            Vector3 cp = _enemyHits[i].ClosestPoint(c);
            cp = Vector3.Lerp(cp, c, 0.25f) + transform.up * (0.35f * S);
            // The impulse is scaled by mass, so the velocity change is the same for any mass. At
            // mul 1 and a random factor of 1 that is 0.75 m/s away and 0.6 m/s up. Applying it
            // off-centre adds a tumble.
            _rb.AddForceAtPosition((away * 0.75f + Vector3.up * 0.6f) * _rb.mass * mul
                                   * Random.Range(0.8f, 1.2f),
                                   cp, ForceMode.Impulse);
            // Only sizes with mul above 1.2 pick crash set 1. Volume is 0.45 * mul within 0.4..1,
            // so Giant gives 0.63.
            PlayCrash(mul > 1.2f ? 1 : 0, -1, Mathf.Clamp(0.45f * mul, 0.4f, 1f), true);
        }
    }

    // ---- Screen shake (the game's cam shake, for riders) ----

    /// <summary>Only when this truck is the one you are inside (captain or rider).</summary>
    private void ShakeIfInside(int set)
    {
        if ((_localSeat < 0 && !_riding) || HUDManager.Instance == null)
        {
            return;
        }

        try
        {
            HUDManager.Instance.ShakeCamera(set >= 1 ? ScreenShakeType.Big : ScreenShakeType.Small);
        }
        catch
        {
        }
    }

    // ---- Air drop ----

    internal void StartDrop()
    {
        _dropping = true;
        // The drop assist gives up after 25 s even without touchdown.
        _dropUntil = Time.time + 25f;
    }

    /// <summary>While dropping: fall no faster than 7 m/s, damp the spin and level out, until two
    /// wheels touch down or the time runs out.</summary>
    private void DropStep()
    {
        if (!_dropping)
        {
            return;
        }

        int grounded = 0;
        foreach ((WheelCollider wc, _) in _wheels)
        {
            if (wc.isGrounded)
            {
                grounded++;
            }
        }

        // Touchdown counts at two grounded wheels, fewer than the three the parking hold needs.
        if (grounded >= 2 || Time.time > _dropUntil)
        {
            _dropping = false;
            PlayCrash(1, -1, 0.7f, true);
            return;
        }

        Vector3 v = _rb.velocity;
        if (v.y < -7f)
        {
            v.y = -7f;
        }

        _rb.velocity = v;
        _rb.angularVelocity *= 0.8f;
        // Each step the body closes 8 % of the gap to level, keeping only its heading.
        _rb.MoveRotation(Quaternion.Slerp(_rb.rotation,
                                          Quaternion.Euler(0f, _rb.rotation.eulerAngles.y, 0f), 0.08f));
    }
}
