/*
 * Runs the truck's roof hatch and gunner turret, and sets up its glass, dash lamps, headlights,
 * engine audio and crash sounds. SetHatch flips HatchOpen, toggles the roof cover, plays a sound
 * and can broadcast the change, while UpdateHatch eases the roof and handle toward that state
 * using frame time. UpdateGunTraverse reads Move input into _gunLook and _gunYaw, then runs
 * ApplyGunYaw, AimBarrelAtView and ApplyGunYaw again, all working from a rest pose it captures on
 * its first call. Collisions pass a chain of filters before PlayCrash picks a clip, plays it and
 * can send it over TruckNet. BuildAudio creates the audio sources and then calls BuildLamps and
 * SetupGlass.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        private void UpdateArmsDrop(PlayerControllerB p)
        {
            // The arms are lowered only while the local player is alive, sits in the gunner seat
            // and has both a camera and an arms model.
            bool want = p != null && !p.isPlayerDead && _localSeat >= 0 && _localSeat == GunnerSeat
                && p.gameplayCamera != null && p.thisPlayerModelArms != null;
            if (want)
            {
                if (_armsRoot == null)
                {
                    // Starts at the arms root bone and climbs to the highest ancestor below the
                    // player that still does not hold the camera, so moving it cannot drag the
                    // view along.
                    Transform a = p.thisPlayerModelArms.rootBone != null ? p.thisPlayerModelArms.rootBone : p.thisPlayerModelArms.transform;
                    Transform cam = p.gameplayCamera.transform;
                    while (a.parent != null && a.parent != p.transform && !cam.IsChildOf(a.parent))
                        a = a.parent;
                    // _armsRoot stays null here, so the search runs again on the next call.
                    if (cam.IsChildOf(a)) return; // could not find an arms part that does not contain the camera
                    _armsRoot = a;
                    _armsRest = a.localPosition;
                    Plugin.Log.LogInfo("Gunner arms root: " + a.name);
                }
                if (!_armsDropped)
                {
                    // The rest position is read again at the start of each drop, so changes made
                    // while the arms were up are kept as the new rest.
                    _armsRest = _armsRoot.localPosition;
                    _armsDropped = true;
                }
                // World down is converted into the parent's local space, so the offset points
                // straight down however the parent is turned; with _gunEyeLift of 0.3 the arms sit
                // 0.3 units below their rest.
                Vector3 down = _armsRoot.parent != null ? _armsRoot.parent.InverseTransformDirection(Vector3.down) : Vector3.down;
                _armsRoot.localPosition = _armsRest + down * _gunEyeLift;
                return;
            }
            // Leaving the gunner seat, or any failed condition, puts the arms back once and clears
            // the dropped flag.
            if (_armsDropped && _armsRoot != null) _armsRoot.localPosition = _armsRest;
            _armsDropped = false;
        }

        /// <summary>
        /// Puts the arms back whatever the seat state, for callers that need them restored right
        /// away.
        /// </summary>
        private void RestoreArms()
        {
            if (_armsDropped && _armsRoot != null) _armsRoot.localPosition = _armsRest;
            _armsDropped = false;
        }
        /// <summary>
        /// Read by the seat and gun code; only SetHatch changes it.
        /// </summary>
        internal bool HatchOpen { get; private set; }

        private void UpdateHatchCover()
        {
            // The cover parts are enabled only while the hatch is shut.
            if (_hatchCover != null) _hatchCover.enabled = !HatchOpen;
            if (_hatchCoverWalk != null) _hatchCoverWalk.enabled = !HatchOpen;
        }

        /// <summary>
        /// Records each named part together with its rest pose, which the animation code offsets
        /// from; any other name is ignored.
        /// </summary>
        private void RegisterHatchPart(string name, Transform t)
        {
            if (name == "Hatch_Roof") { _hatch = t; _hatchRest = t.localRotation; }
            else if (name == "Ctrl_HatchHandle") { _handleRest = t.localPosition; _hatchHandle = t; }
            else if (name == "Turret_Mount") { _turretMount = t; _mountRestPos = t.localPosition; _mountRestRot = t.localRotation; }
        }

        private void ToggleHatch()
        {
            if (_hatch == null) return;
            // Closing is refused while the gunner seat is occupied; opening is always allowed.
            if (HatchOpen && GunnerSeat >= 0 && _seats[GunnerSeat].Occupant != null) return; // the gunner has to climb out first
            RightHandTo(_hatchHandle);                                                       // same hand motion as the doors, on the hatch handle
            SetHatch(!HatchOpen, true);
        }

        internal void SetHatch(bool open, bool send, PlayerControllerB who = null)
        {
            // A call that asks for the current state does nothing, so a repeated request plays no
            // second sound.
            if (_hatch == null || open == HatchOpen) return;
            HatchOpen = open;
            UpdateHatchCover();
            // Starts the handle dip that UpdateHatch plays out over 0.45 seconds.
            _handlePullT = Time.time;
            // send decides whether the new state also goes out through TruckNet.
            if (send) TruckNet.SendHatch(open);
            if (_hatchAudio == null)
            {
                _hatchAudio = MakeAudio(_hatch.gameObject, _tune.DriverDoor != null ? _tune.DriverDoor.thisAudioSource : null, false);
                _hatchAudio.volume = 1f;
            }
            // The flag is set before loading, so missing wav files are looked up only once and are
            // not retried later.
            if (!_hatchClipTried)
            {
                _hatchClipTried = true;
                _hatchOpenClip = LoadWav("hatch_open.wav");
                _hatchCloseClip = LoadWav("hatch_close.wav");
            }
            AudioClip c = HatchOpen ? _hatchOpenClip : _hatchCloseClip;
            // Without its own clip the hatch uses the door sound for the same open or closed
            // state.
            if (c == null) c = DoorClip(HatchOpen);
            if (c != null) _hatchAudio.PlayOneShot(c);
            Plugin.Log.LogInfo(HatchOpen ? "Roof hatch opened." : "Roof hatch closed.");
        }
        private void UpdateHatch()
        {
            float dt = Time.deltaTime;
            // the gun keeps cooling and the remote gun keeps running while the local player is not the standing gunner
            if (_localSeat < 0 || !_seats[_localSeat].Standing) { CoolGun(dt); UpdateRemoteGun(dt); }

            UpdateCasings(dt);                                       // falling brass even off-duty / with the hatch shut
            UpdateTracers();
            UpdateMuzzle();

            // _hatchAnim moves the full 0 to 1 range in 0.9 seconds; halfway, SmoothStep gives
            // 0.5, so the roof stands at -55 degrees out of -110.
            _hatchAnim = Mathf.MoveTowards(_hatchAnim, HatchOpen ? 1f : 0f, dt / 0.9f);
            if (_hatch != null)
            {
                // open = the roof flips up
                float e = -110f * Mathf.SmoothStep(0f, 1f, _hatchAnim);
                // The flip is applied on top of the rest rotation about the hatch's local X axis.
                _hatch.localRotation = _hatchRest * Quaternion.Euler(e, 0f, 0f);
            }

            if (_hatchHandle != null)                                // the cockpit handle dips when it is used
            {
                // pull runs from 0 to 1 over 0.45 seconds after the last change; the sine peaks at
                // 0.225 seconds with a 0.05 unit drop and is 0 outside that window.
                float pull = (Time.time - _handlePullT) / 0.45f;
                float dip = pull >= 0f && pull <= 1f ? Mathf.Sin(pull * Mathf.PI) : 0f;
                _hatchHandle.localPosition = _handleRest + Vector3.down * (0.05f * dip);
            }
        }
        private void UpdateGunTraverse(PlayerControllerB p)
        {
            if (_turretGun == null || p.gameplayCamera == null) return;
            // The gun's first pose is stored once as its rest pose; ApplyGunYaw and GunGripPoint
            // work from it and do nothing until it exists.
            if (!_gunRestSet)
            {
                _gunRestSet = true;
                _gunRestPos = _turretGun.localPosition;
                _gunRestRot = _turretGun.localRotation;
            }

            float turn = 0f, look = 0f;
            // Input is read only for the local player, and only when no UI or the hand tuner is
            // using it; otherwise the gun holds still.
            if (p == TruckDebugSpawner.LocalPlayer && !TruckDebugSpawner.UiBlocksInput(p) && !HandTuner.Editing)
            {
                InputAction mv = Act("Move");
                // Move is reused: X turns the ring and Y raises or lowers the aim.
                if (mv != null) { Vector2 v = mv.ReadValue<Vector2>(); turn = v.x; look = v.y; }
            }

            float upMax = Mathf.Max(0f, Plugin.GunLookUpDown.Value);      // camera UP limit (degrees)
            float downMax = Mathf.Max(0f, Plugin.GunLookDown.Value);      // camera DOWN limit (degrees)
            // Negative values look down, so the range is -GunLookDown to +GunLookUpDown, with
            // negative settings treated as 0.
            _gunLook = Mathf.Clamp(_gunLook + look * GunLookSpeed * Time.deltaTime, -downMax, upMax);
            // Setting both bounds to the same value pins the camera's pitch to the gun view.
            p.maxVerticalClamp = -_gunLook;                      // clamp bounds are negated
            p.minVerticalClamp = -_gunLook;
            p.clampLooking = true;
            FCameraUp?.SetValue(p, -_gunLook);                   // keeps the view from being reset next frame

            Vector3 e = p.gameplayCamera.transform.localEulerAngles;
            // Pitch is written straight into the camera, while its yaw and roll are kept.
            p.gameplayCamera.transform.localEulerAngles = new Vector3(-_gunLook, e.y, e.z);

            // traverse on the turret ring
            float yawMax = Mathf.Clamp(Plugin.GunTraverse.Value, 0f, 180f);
            // The ring turns slower while firing, scaled by FiringTraverseFactor.
            float speed = Plugin.GunTraverseSpeed.Value * (_gunFiring ? FiringTraverseFactor : 1f);
            // GunTraverse is clamped to 0..180, so the ring swings at most that many degrees each
            // way from rest; at 180 it turns all the way round.
            _gunYaw += turn * speed * Time.deltaTime;
            if (yawMax >= 180f) _gunYaw = Mathf.DeltaAngle(0f, _gunYaw);   // wrap instead of hitting the clamp
            else _gunYaw = Mathf.Clamp(_gunYaw, -yawMax, yawMax);

            p.ladderCameraHorizontal = 0f;
            // The first pass moves the gun to the new ring angle, so AimBarrelAtView measures from
            // the current muzzle position; the second pass applies the new pitch.
            ApplyGunYaw();
            AimBarrelAtView(p);
            ApplyGunYaw();
        }

        internal Vector3 GunAimPoint { get; private set; }

        private void AimBarrelAtView(PlayerControllerB p)
        {
            Transform cam = p.gameplayCamera.transform;
            // The aim point lies at the nearest hit along the view, or 120 units out if nothing is
            // hit.
            float dist = 120f;
            // Room, default and player layers plus layer 19, or every layer when no StartOfRound
            // instance exists.
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersRoomMaskDefaultAndPlayers | (1 << 19)
                : ~0;

            // Hits come back unordered, so the loop keeps the smallest distance and skips the
            // truck and the gunner.
            int count = Physics.RaycastNonAlloc(cam.position, cam.forward, RayBuf, 120f, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = RayBuf[i];
                if (h.distance >= dist || h.collider == null) continue;
                if (h.collider.transform.IsChildOf(transform)) continue;                  // our own body
                if (h.collider.GetComponentInParent<PlayerControllerB>() == p) continue;  // the gunner's own body
                dist = h.distance;
            }
            // The aim point is never closer than 40 units.
            dist = Mathf.Max(dist, 40f);
            GunAimPoint = cam.position + cam.forward * dist;                              // the spot bullets will actually hit

            Vector3 muzzle = _turretGun.TransformPoint(MuzzleLocal);
            Quaternion ring = Quaternion.AngleAxis(_gunYaw, Vector3.up);
            // The gun's world rest rotation at the current ring angle, with no pitch, is used as
            // the frame for measuring elevation.
            Quaternion restWorld = (_turretGun.parent != null ? _turretGun.parent.rotation : Quaternion.identity) * ring * _gunRestRot;
            Vector3 aim = Quaternion.Inverse(restWorld) * (GunAimPoint - muzzle).normalized;
            // Elevation is the asin of the aim's up part minus the bore's own tilt; an aim.y of
            // 0.5 with a level bore gives 30 degrees.
            float want = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg - Mathf.Asin(GunBore.y) * Mathf.Rad2Deg;
            float downLimit = Mathf.Max(12f, Plugin.GunLookDown.Value + 8f);       // camera limit, +8 margin
            // The target is clamped between -downLimit and 12 and approached by an exponential
            // blend that depends on frame time.
            _gunPitch = Mathf.Lerp(_gunPitch, Mathf.Clamp(want, -downLimit, 12f), 1f - Mathf.Exp(-Time.deltaTime * 12f));
            _gunAimYaw = 0f;
        }

        internal Vector3 GunGripPoint(Vector3 gunLocal)
        {
            // Before the rest pose exists it falls back to the gun's current transform, or to the
            // truck's position if there is no gun.
            if (_turretGun == null || !_gunRestSet) return _turretGun != null ? _turretGun.TransformPoint(gunLocal) : transform.position;
            int gs = GunnerSeat;
            // The ring hinge sits under the gunner's eye X and Y at the gun's rest height.
            Vector3 hingeRest = gs >= 0 ? SwapYZ(new Vector3(_seats[gs].Eye.x, _seats[gs].Eye.y, 0f)) : Vector3.zero;
            hingeRest.y = _gunRestPos.y;
            Quaternion twist = Quaternion.AngleAxis(_gunYaw, Vector3.up);
            // Applies only the ring yaw around that hinge, with no pitch or recoil, so a grip
            // point follows the turning gun but not its elevation.
            Vector3 inParent = hingeRest + twist * (_gunRestPos + _gunRestRot * gunLocal - hingeRest);
            return _turretGun.parent != null ? _turretGun.parent.TransformPoint(inParent) : inParent;
        }

        internal Quaternion GunYawTwist
        {
            get
            {
                Quaternion pr = _turretGun != null && _turretGun.parent != null ? _turretGun.parent.rotation : Quaternion.identity;
                // Conjugating by the parent rotation turns the parent-space yaw into a world-space
                // rotation.
                return pr * Quaternion.AngleAxis(_gunYaw, Vector3.up) * Quaternion.Inverse(pr);
            }
        }

        private void ApplyGunYaw()
        {
            if (_turretGun == null || !_gunRestSet) return;
            int gs = GunnerSeat;
            Vector3 hingeRest = gs >= 0 ? SwapYZ(new Vector3(_seats[gs].Eye.x, _seats[gs].Eye.y, 0f)) : Vector3.zero;
            Quaternion ring = Quaternion.AngleAxis(_gunYaw, Vector3.up);                  // the ring spins around the up axis
            // Pitch and recoil add together; with 10 degrees of pitch and 2 of recoil, the gun
            // tips 12 degrees about its local X axis.
            Quaternion twist = Quaternion.Euler(-(_gunPitch + GunRecoil), _gunAimYaw, 0f); // elevation + recoil
            hingeRest.y = _gunRestPos.y;
            _turretGun.localRotation = ring * _gunRestRot * twist;
            // The GunTrunnion term moves the gun so that it pitches about the trunnion point and
            // not its origin; with no twist that term is zero, leaving only the ring rotation
            // about the hinge.
            _turretGun.localPosition = hingeRest + ring * (_gunRestPos + _gunRestRot * (GunTrunnion - twist * GunTrunnion) - hingeRest);
            if (_turretMount != null)             // the mount turns with the ring
            {
                Vector3 hinge = hingeRest;
                hinge.y = _mountRestPos.y;        // the ring's plane
                _turretMount.localRotation = ring * _mountRestRot;
                // The mount rotates about the same hinge but in its own rest plane, so it turns
                // with the ring and does not pitch.
                _turretMount.localPosition = hinge + ring * (_mountRestPos - hinge);
            }
            Quaternion pr = _turretGun.parent != null ? _turretGun.parent.rotation : Quaternion.identity;
            // GunTwist is the gun's current world rotation relative to its world rest rotation.
            GunTwist = _turretGun.rotation * Quaternion.Inverse(pr * _gunRestRot);
        }
        internal int GunnerSeat
        {
            get
            {
                // Caches the first Standing seat; while none is found the value stays -1 and the
                // search runs again on every read.
                if (_gunnerSeat < 0) _gunnerSeat = _seats.FindIndex(s => s.Standing);
                return _gunnerSeat;
            }
        }

        private void StandUpInHatch(PlayerControllerB p)
        {
            int g = GunnerSeat;
            // Needs an open hatch and an empty gunner seat.
            if (p == null || g < 0 || !HatchOpen || _seats[g].Occupant != null) return;
            if (_localSeat < 0)                                  // off duty: climb up and man it in one go if the hatch is open
            {
                // A player who was in no seat has seat 2 recorded as the seat to return to.
                _lastSeatBeforeGunner = 2;
                EnterSeat(p, g);
                return;
            }
            Seat was = _seats[_localSeat];
            _lastSeatBeforeGunner = _localSeat;
            if (was.IsDriver)
            {
                // The driver's ignition attempt is cancelled and the truck parked before the seat
                // is left.
                CancelTryIgnition();
                ParkOnDriverExit();
            }
            StopSeatAnimation(p, was);
            EnterSeat(p, g);
        }

        /// The gunner's control card, on the tips HUD while he is in the turret.
        private void ShowGunnerTips()
        {
            // Any error from the HUD is logged as a warning and the tips are skipped.
            try
            {
                // The Korean or the English card is picked by Lang.Ko.
                HUDManager.Instance?.ChangeControlTipMultiple(Lang.Ko
                    ? new[] { "사격 : [LMB]", "총 회전 : [A / D]", "위/아래 조준 : [W / S]", "내려가기 : [E]" }
                    : new[] { "Fire : [LMB]", "Turn gun : [A / D]", "Aim up/down : [W / S]", "Get down : [E]" }, false);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Control tips: " + ex.Message); }
        }

        /// Gets the gunner out of the hatch, into a free seat or else onto the hatch step.
        private void SitBackDown(PlayerControllerB p)
        {
            // The gun stops and the tips are cleared before the seat check, so this happens even
            // when the player is not the gunner.
            StopGun();
            HUDManager.Instance?.ClearControlTips();
            if (p == null || _localSeat != GunnerSeat) return;

            int into = -1;
            // Seats are tried in order: the one held before gunning, then 2, 3 and 1, skipping
            // out-of-range, standing and occupied seats.
            foreach (int s in new[] { _lastSeatBeforeGunner, 2, 3, 1 })
                if (s >= 0 && s < _seats.Count && !_seats[s].Standing && _seats[s].Occupant == null) { into = s; break; }

            StopSeatAnimation(p, _seats[_localSeat]);
            if (into >= 0) { EnterSeat(p, into); return; }

            // With no free seat the player is teleported onto the step beside the hatch and gets
            // collision back.
            Vector3 spot = transform.TransformPoint(L(0f, GunnerStepY, 0.62f));   // no free seat: hatch step it is
            p.TeleportPlayer(spot, false, 0f, false, true);
            SetPlayerCollision(p, true);
            // Clears the player's stored fall values after the teleport.
            p.fallValue = 0f; p.fallValueUncapped = 0f;
            // A failed crouch is ignored.
            try { p.Crouch(true); } catch { }
            Plugin.Log.LogInfo("Down from the gun onto the hatch step (all seats taken).");
        }
        private void SetupGlass()
        {
            Material glass = null;
            VehicleController vc = _tune.Vc;
            // Cruiser glass is used only when a vehicle controller exists and UseCruiserGlass is
            // on; otherwise the model keeps its own glass.
            if (vc != null && Plugin.UseCruiserGlass.Value)
            {
                // Take the first cruiser material that looks like window glass (never the broken-glass one).
                List<string> seen = new List<string>();
                foreach (Renderer r in vc.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        string lower = m.name.ToLowerInvariant();
                        // Up to 40 distinct material names are collected for the log.
                        if (seen.Count < 40 && !seen.Contains(m.name)) seen.Add(m.name);
                        // The first material named like windshield, glass or window that is not
                        // the broken windshield and has no broken or shatter in its name wins.
                        if (glass == null && m != vc.windshieldBrokenMat
                            && !lower.Contains("broken") && !lower.Contains("shatter")
                            && (lower.Contains("windshield") || lower.Contains("glass") || lower.Contains("window")))
                            glass = m;
                    }
                }
                Plugin.Log.LogInfo("Cruiser materials: " + string.Join(", ", seen));
                if (glass != null)                                           // own copy: never dim the cruiser's shared windscreen
                {
                    glass = new Material(glass) { name = glass.name + " (HMMWV)" };
                    // GlassFog, clamped to 0..1, scales alpha and smoothness; at 0.5, an alpha of
                    // 0.4 becomes 0.2.
                    float haze = Mathf.Clamp01(Plugin.GlassFog.Value);
                    if (glass.HasProperty("_BaseColor"))
                    {
                        Color bc = glass.GetColor("_BaseColor");
                        bc.a *= haze;
                        glass.SetColor("_BaseColor", bc);                    // hazy/dirty glass
                    }
                    if (glass.HasProperty("_Smoothness")) glass.SetFloat("_Smoothness", glass.GetFloat("_Smoothness") * haze);
                    if (glass.HasProperty("_Metallic")) glass.SetFloat("_Metallic", 0f);
                }
            }
            int panes = 0;
            foreach (Renderer r in _modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Only slots named exactly Glass, with any " (Instance)" suffix ignored, are
                    // matched.
                    if (mats[i] == null || mats[i].name.Replace(" (Instance)", "") != "Glass") continue;
                    // Without a cruiser material, the slot still counts as a pane but keeps its
                    // material.
                    if (glass != null) mats[i] = glass;   // else keep the model's own clear glass
                    changed = true;
                    panes++;
                }
                // The array is written back only when a slot was matched.
                if (changed) r.sharedMaterials = mats;
            }
            Plugin.Log.LogInfo($"Window glass: {panes} panes, material '{glass?.name ?? "own clear glass"}'.");
        }
        private void OnCollisionEnter(Collision c)
        {
            if (_tune == null || _tune.Vc == null || _oneShotAudio == null) return;
            // a player brushing the body is not a crash
            if (c.collider != null && c.collider.GetComponentInParent<PlayerControllerB>() != null) return;
            // A contact while the magnet is attached, or during the magnet's quiet window, makes
            // no crash sound.
            if (MagnetAttached || Time.time < _magQuietUntil) return;       // the magnet went bang
            if (Time.time < _crashQuietUntil) return;                       // an enemy got mowed down: that was NOT a crash
            if (c.collider != null && (c.collider.CompareTag("Enemy") || c.collider.GetComponentInParent<EnemyAI>() != null
                || c.collider.GetComponentInParent<EnemyAICollisionDetect>() != null
                || c.collider.GetComponentInParent<TerrainObstacleTrigger>() != null)) return; // breakable obstacles do not make a crash sound
            // Hits next to an obstacle or a living enemy are ignored too.
            if (c.contactCount > 0 && SomethingSoftAt(c.GetContact(0).point)) return;
            // Impulse over mass is the change in speed; an impulse of 6000 on a body of 1500 gives
            // 4.
            float speed = _rb != null ? c.impulse.magnitude / Mathf.Max(_rb.mass, 1f) : c.relativeVelocity.magnitude;
            if (speed < 2.2f) return;                    // only a proper knock: no constant ticking while ramming a wall
            // The timer is stamped on every machine that gets this far, before the physics owner
            // check, so hits within 0.9 seconds are dropped everywhere.
            if (Time.time - _lastCrashSound < 0.9f) return;      // one hit is ONE crash, not four
            _lastCrashSound = Time.time;
            // Only the physics owner plays and sends the crash.
            if (!IsPhysicsOwner) return;                         // the physics owner plays the crash
            float truckSpeed = AverageVelocity.magnitude;
            // Set 2 needs the truck's average speed above 22 and a hit harder than 10;
            // any other hit uses set 1.
            int set = truckSpeed > 22f && speed > 10f ? 2 : 1;  // fast at a real hit: the hard crash sound too
            // Occupants are hurt at most once a second.
            if (set == 2 && Time.time > _nextHurt) { _nextHurt = Time.time + 1f; HurtOccupants(truckSpeed, true); }
            // Set 2 volume is 0.6 plus speed/20 within 0.6..1, so a speed of 4 gives 0.8 and a
            // speed of 8 or more gives 1; set 1 is 0.2 plus the larger speed divided by
            // 6, within 0.25..1.
            PlayCrash(set, -1, set == 2 ? Mathf.Clamp(0.6f + speed / 20f, 0.6f, 1f) : Mathf.Clamp(0.2f + Mathf.Max(speed, truckSpeed) / 6f, 0.25f, 1f), true);
        }

        /// True when a breakable obstacle or a living enemy is near the contact.
        private bool SomethingSoftAt(Vector3 p)
        {
            const float r = 1.6f;                                // radius around the contact
            // Trigger colliders are included so obstacle triggers are found; the radius is 1.6
            // scaled by S.
            int n = Physics.OverlapSphereNonAlloc(p, r * S, SoftBuf, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = SoftBuf[i];
                if (c == null) continue;
                // Any obstacle trigger counts right away.
                if (c.GetComponent<TerrainObstacleTrigger>() != null) return true;
                if (!c.CompareTag("Enemy")) continue;
                EnemyAICollisionDetect d = c.GetComponent<EnemyAICollisionDetect>();
                // An enemy-tagged collider counts unless its script says the enemy is dead.
                if (d == null || d.mainScript == null || !d.mainScript.isEnemyDead) return true;
            }
            return false;
        }

        /// Suppresses crash sounds for a while.
        internal void QuietCrash(float seconds)
        {
            // Only extends the quiet window, so a shorter request never cuts a longer one.
            _crashQuietUntil = Mathf.Max(_crashQuietUntil, Time.time + seconds);
        }

        internal void PlayCrash(int set, int clip, float vol, bool send)
        {
            VehicleController vc = _tune != null ? _tune.Vc : null;
            if (vc == null || _oneShotAudio == null) return;
            // Set 2 uses the heaviest clips, set 1 the medium ones, and any other value the
            // lightest.
            AudioClip[] clips = set == 2 ? vc.maxCollisions : set == 1 ? vc.medCollisions : vc.minCollisions;
            if (clips == null || clips.Length == 0) return;
            // An out-of-range index picks a random clip, and that index is what gets sent, so
            // other machines hear the same clip.
            if (clip < 0 || clip >= clips.Length) clip = Random.Range(0, clips.Length);
            _oneShotAudio.PlayOneShot(clips[clip], vol);
            ShakeIfInside(set);
            if (send) TruckNet.SendCrash(set, clip, vol);
        }
        private IEnumerator ExitThroughDoor(PlayerControllerB p)
        {
            // _exiting stops a second exit from starting while one is running; a player in no seat
            // does nothing.
            if (_exiting || _localSeat < 0) yield break;
            _exiting = true;
            int d = _seats[_localSeat].Door;
            // A seat with no door, or with the door already open, exits at once.
            if (d >= 0 && !_doors[d].Open)
            {
                SetDoor(d, true, true);                          // the door has to be open to get out through it
                // Waits 0.35 seconds before leaving.
                yield return new WaitForSeconds(0.35f);        // time for it to swing open
            }
            ExitSeat(p);
            _exiting = false;
        }
        internal bool EngineOn { get; private set; }
        internal EngineSwitch SwitchPos { get; private set; }

        // the red wait lamp is only a countdown indicator while the glow runs
        internal bool WaitLampOn => SwitchPos != EngineSwitch.Off && !EngineOn && Time.time < _glowUntil;
        /// <summary>
        /// Follows the light switch: on in every mode but Off.
        /// </summary>
        internal bool HeadlightsOn => Lights != LightMode.Off;
        private void BuildAudio()
        {
            VehicleController vc = _tune.Vc;
            _engineAudio   = MakeAudio(gameObject, vc != null ? vc.engineAudio1   : null, true);
            // The one-shot source is left at its copied settings and is not limited by NearOnly.
            _oneShotAudio  = MakeAudio(gameObject, vc != null ? vc.engineAudio2   : null, false);
            _rollingAudio  = MakeAudio(gameObject, vc != null ? vc.rollingAudio   : null, true);
            // Rolling audio prefers the cruiser's tire clip and starts silent.
            if (vc != null && vc.tireAudio != null && vc.tireAudio.clip != null) _rollingAudio.clip = vc.tireAudio.clip;
            else if (vc != null && vc.rollingAudio != null) _rollingAudio.clip = vc.rollingAudio.clip;
            _rollingAudio.volume = 0f;
            NearOnly(_engineAudio);
            NearOnly(_rollingAudio);
            // Lamps and glass depend on _modelRoot and _tune, which must already be set.
            BuildLamps();
            SetupGlass();
        }

        private void BuildLamps()
        {
            if (_waitLamp != null)
            {
                _waitLampRenderer = _waitLamp.GetComponent<Renderer>();
                Shader litShader = Shader.Find("HDRP/Lit");
                if (_waitLampRenderer != null && litShader != null)
                {
                    // Both lamp materials are built from HDRP/Lit; the on material glows through a
                    // bright emissive color when the shader has one.
                    _lampOff = new Material(litShader); _lampOff.SetColor("_BaseColor", new Color(0.30f, 0.16f, 0.05f));
                    _lampOn = new Material(litShader); _lampOn.SetColor("_BaseColor", new Color(1f, 0.55f, 0.10f));
                    if (_lampOn.HasProperty("_EmissiveColor")) _lampOn.SetColor("_EmissiveColor", new Color(1f, 0.50f, 0.08f) * 40f);
                    HdMat.Opaque(_lampOff, true); HdMat.Opaque(_lampOn, true);
                    // The lamp starts unlit.
                    _waitLampRenderer.sharedMaterial = _lampOff;
                }
            }

            // Dash labels and needle get an unlit duplicate of their materials so they stay readable.
            Shader unlit = Shader.Find("HDRP/Unlit");
            // Maps each source material to one unlit copy, so renderers that share a material also
            // share its copy.
            Dictionary<Material, Material> map = new Dictionary<Material, Material>();
            foreach (Renderer r in _modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool any = false;
                Material[] lit = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    lit[i] = mats[i];
                    // Without the HDRP/Unlit shader, no material is replaced.
                    if (mats[i] == null || unlit == null) continue;
                    string n = mats[i].name.Replace(" (Instance)", "");
                    if (n != "Labels" && n != "Needle") continue;
                    if (!map.TryGetValue(mats[i], out Material u))
                    {
                        u = new Material(unlit) { name = n + "_Lit" };
                        HdMat.Opaque(u, true);
                        Texture tex = mats[i].HasProperty("_BaseColorMap") ? mats[i].GetTexture("_BaseColorMap") : null;
                        if (tex != null) u.SetTexture("_UnlitColorMap", tex);
                        // _panelBase and _panelMats grow together, so the same index points to a
                        // material and its base tint: white when textured, else the original base
                        // color.
                        _panelBase.Add(tex != null ? Color.white : mats[i].GetColor("_BaseColor"));
                        _panelMats.Add(u);
                        map[mats[i]] = u;
                    }
                    lit[i] = u;
                    any = true;
                }
                // Each entry keeps the renderer with its original and unlit arrays; the renderer
                // itself is not changed here.
                if (any) _panelRenderers.Add((r, mats, lit));
            }
            Plugin.Log.LogInfo($"Dash backlight: {map.Count} materials on {_panelRenderers.Count} renderers");

            VehicleController vc = _tune.Vc;                    // the cruiser's headlights: cloned once, lit with the lights switch
            if (vc != null && vc.headlightsContainer != null)
            {
                _headlights = CruiserParts.CloneVisual(vc.headlightsContainer, "Headlights", true);
                if (_headlights != null)
                {
                    _headlights.transform.SetParent(transform, false);
                    // The clone takes the cruiser lights' world scale as its local scale.
                    _headlights.transform.localScale = vc.headlightsContainer.transform.lossyScale;
                    _headlights.transform.localPosition = L(0f, 2.22f, 0.98f);
                    // The clone's rotation relative to the truck matches the cruiser lights'
                    // rotation relative to the cruiser body.
                    _headlights.transform.localRotation = Quaternion.Inverse(vc.transform.rotation) * vc.headlightsContainer.transform.rotation;
                    // The clone is lit from the start when the switch starts at a lit mode.
                    _headlights.SetActive(HeadlightsOn);
                }
            }
        }

        internal static void NearOnly(AudioSource a, float max = 32f)
        {
            if (a == null) return;
            a.spatialBlend = 1f;                                 // 3D: each machine hears the truck where it drives
            a.rolloffMode = AudioRolloffMode.Linear;
            // minDistance is at most 4, and the sound fades linearly to silence at max, 32 units
            // by default.
            a.minDistance = Mathf.Min(a.minDistance, 4f);
            a.maxDistance = max;
        }
    }
}
