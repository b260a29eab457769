/*
 * Adds the truck's roof-hatch gunner position and related vehicle effects: forest giants reacting
 * to gunfire, the gunner's view, arms and turret aim, the roof hatch, window glass, crash sounds,
 * door exits, and audio, lamp and headlight setup. SetHatch changes the hatch state, switches the
 * cover parts, forwards the change through TruckNet and plays a sound, while UpdateHatch eases the
 * hatch and handle each frame. Each frame UpdateGunTraverse turns input into look and yaw, then
 * calls ApplyGunYaw, AimBarrelAtView and ApplyGunYaw again. StandUpInHatch and SitBackDown move
 * the local player between a seat and GunnerSeat. OnCollisionEnter picks a crash sound set for
 * PlayCrash, which can also forward it through TruckNet, and BuildAudio creates the sources and
 * then calls BuildLamps and SetupGlass.
 */
using System;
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
        // -------- Giants react to gunfire --------

        private static void GiantShot(ForestGiantAI giant, int playerId)
        {
            // Each shot adds 0.22 to the giant's stealth meter for this player, capped at 1, and
            // makes the giant react to noise at the player's position. A full meter turns the
            // giant on the player. Starting from 0.5, the meter reads 0.72, then 0.94, then 1, so
            // the third shot starts the chase. An invalid player id or a dead or missing player
            // ends the method early.
            StartOfRound round = StartOfRound.Instance;
            if (round == null || playerId < 0 || playerId >= round.allPlayerScripts.Length)
                return;
            PlayerControllerB player = round.allPlayerScripts[playerId];
            if (player == null || player.isPlayerDead)
                return;
            // If the behaviour state index is 1 and chasingPlayer is already this player, nothing
            // changes.
            if (giant.currentBehaviourStateIndex == 1 && giant.chasingPlayer == player)
                return;

            // Stays 1 when the meter array is null or too short, or when reading it throws, so the
            // shot then goes straight to AggroGiantNow.
            float stealth = 1f;
            try
            {
                // Reads a private field through Harmony's Traverse. Arrays are reference types, so
                // the write below changes the giant's own meter.
                float[] meters = Traverse.Create(giant).Field("playerStealthMeters").GetValue<float[]>();
                if (meters != null && playerId < meters.Length)
                {
                    meters[playerId] = Mathf.Min(1f, meters[playerId] + 0.22f);
                    stealth = meters[playerId];
                }
                float distance = Vector3.Distance(giant.transform.position, player.transform.position);
                // ReactToNoise is not public, so it is called by reflection with the distance and
                // the player's position.
                AccessTools.Method(typeof(ForestGiantAI), "ReactToNoise").Invoke(giant, new object[] { distance, player.transform.position });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Giant shot: " + e.Message);
            }
            if (stealth >= 1f)
                AggroGiantNow(giant, playerId);
        }

        private static void AggroGiantNow(ForestGiantAI giant, int playerId)
        {
            // Checks the player again so it does not depend on the caller. It then fills the meter
            // to 1 and asks the giant to chase through BeginChasingNewPlayerServerRpc by
            // reflection. Any exception is logged as a warning and not rethrown.
            StartOfRound round = StartOfRound.Instance;
            if (round == null || playerId < 0 || playerId >= round.allPlayerScripts.Length)
                return;
            PlayerControllerB player = round.allPlayerScripts[playerId];
            if (player == null || player.isPlayerDead)
                return;
            if (giant.currentBehaviourStateIndex == 1 && giant.chasingPlayer == player)
                return;

            try
            {
                float[] meters = Traverse.Create(giant).Field("playerStealthMeters").GetValue<float[]>();
                if (meters != null && playerId < meters.Length)
                    meters[playerId] = 1f;
                AccessTools.Method(typeof(ForestGiantAI), "BeginChasingNewPlayerServerRpc").Invoke(giant, new object[] { playerId });
                Plugin.Log.LogInfo("Giant turns on " + player.playerUsername + " (shot).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Giant aggro: " + e.Message);
            }
        }

        // -------- Gunner view and arms --------

        private float GunEyeLift(PlayerControllerB p)
        {
            // Eases toward the configured maximum, with negative settings treated as 0, at 0.8
            // units per second. A maximum of 0.4 is reached in 0.5 seconds.
            _gunEyeLift = Mathf.MoveTowards(_gunEyeLift, Mathf.Max(0f, Plugin.GunEyeLiftMax.Value), Time.deltaTime * 0.8f);
            return _gunEyeLift;
        }

        private void UpdateArmsDrop(PlayerControllerB p)
        {
            // The arms are lowered only for a living local player in the gunner seat who has both
            // a camera and an arms model.
            bool active = p != null && !p.isPlayerDead && _localSeat >= 0 && _localSeat == GunnerSeat &&
                          p.gameplayCamera != null && p.thisPlayerModelArms != null;
            if (!active)
            {
                // On leaving, the saved rest position is written back only if the arms were
                // actually lowered.
                if (_armsDropped && _armsRoot != null)
                    _armsRoot.localPosition = _armsRest;
                _armsDropped = false;
                return;
            }

            if (_armsRoot == null)
            {
                // Climbs from the arms root bone until the next parent is the player or holds the
                // camera. The result is the highest ancestor that moves the arms without moving
                // the view.
                Transform root = p.thisPlayerModelArms.rootBone != null ? p.thisPlayerModelArms.rootBone : p.thisPlayerModelArms.transform;
                Transform cam = p.gameplayCamera.transform;
                while (root.parent != null && root.parent != p.transform && !cam.IsChildOf(root.parent))
                    root = root.parent;
                // If this node still holds the camera, moving it would move the view as well. The
                // method gives up without caching the node, so the search runs again next frame.
                if (cam.IsChildOf(root))
                    return;
                _armsRoot = root;
                _armsRest = root.localPosition;
                Plugin.Log.LogInfo("Gunner arms root: " + root.name);
            }
            // The rest position is taken again each time lowering begins, so changes made while
            // the arms are up are kept.
            if (!_armsDropped)
            {
                _armsRest = _armsRoot.localPosition;
                _armsDropped = true;
            }
            // World down is converted into the parent's space so the arms drop straight down
            // whatever the truck's tilt. The distance is the last value computed by GunEyeLift.
            Vector3 down = _armsRoot.parent != null ? _armsRoot.parent.InverseTransformDirection(Vector3.down) : Vector3.down;
            _armsRoot.localPosition = _armsRest + down * _gunEyeLift;
        }

        private void RestoreArms()
        {
            if (_armsDropped && _armsRoot != null)
                _armsRoot.localPosition = _armsRest;
            _armsDropped = false;
        }

        // -------- Roof hatch --------

        internal bool HatchOpen { get; private set; }

        private void UpdateHatchCover()
        {
            // Both cover components are enabled only while the hatch is closed.
            if (_hatchCover != null)
                _hatchCover.enabled = !HatchOpen;
            if (_hatchCoverWalk != null)
                _hatchCoverWalk.enabled = !HatchOpen;
        }

        private void RegisterHatchPart(string name, Transform t)
        {
            // Matches exact object names and stores each part's rest pose. Any other name is
            // ignored.
            if (name == "Hatch_Roof")
            {
                _hatch = t;
                _hatchRest = t.localRotation;
                return;
            }
            if (name == "Ctrl_HatchHandle")
            {
                _handleRest = t.localPosition;
                _hatchHandle = t;
                return;
            }
            if (name == "Turret_Mount")
            {
                _turretMount = t;
                _mountRestPos = t.localPosition;
                _mountRestRot = t.localRotation;
            }
        }

        private void ToggleHatch()
        {
            // Does nothing without a hatch model. An open hatch cannot be closed while someone is
            // in the gunner seat.
            if (_hatch == null)
                return;
            if (HatchOpen && GunnerSeat >= 0 && _seats[GunnerSeat].Occupant != null)
                return;
            RightHandTo(_hatchHandle);
            SetHatch(!HatchOpen, true, null);
        }

        internal void SetHatch(bool open, bool send, PlayerControllerB who = null)
        {
            // Returns early when the state does not change, so repeated calls play no sound and
            // send nothing. The send flag decides whether the change is forwarded through
            // TruckNet.
            if (_hatch == null || open == HatchOpen)
                return;
            HatchOpen = open;
            UpdateHatchCover();
            // Marks when the handle pull starts, for the animation in UpdateHatch.
            _handlePullT = Time.time;
            if (send)
                TruckNet.SendHatch(open);

            if (_hatchAudio == null)
            {
                // Created once on the hatch object, using the driver door's audio source as a
                // template when one exists.
                _hatchAudio = MakeAudio(_hatch.gameObject, _tune.DriverDoor != null ? _tune.DriverDoor.thisAudioSource : null, false);
                _hatchAudio.volume = 1f;
            }
            if (!_hatchClipTried)
            {
                // The two wav files are tried only once. If a clip failed to load, DoorClip
                // supplies the sound on every toggle.
                _hatchClipTried = true;
                _hatchOpenClip = LoadWav("hatch_open.wav");
                _hatchCloseClip = LoadWav("hatch_close.wav");
            }
            AudioClip own = HatchOpen ? _hatchOpenClip : _hatchCloseClip;
            AudioClip clip = own != null ? own : DoorClip(HatchOpen);
            if (clip != null)
                _hatchAudio.PlayOneShot(clip);
            Plugin.Log.LogInfo(HatchOpen ? "Roof hatch opened." : "Roof hatch closed.");
        }

        private void UpdateHatch()
        {
            float dt = Time.deltaTime;
            // Gun cooling and the remote gun update are skipped while the local player sits in a
            // standing seat.
            if (_localSeat < 0 || !_seats[_localSeat].Standing)
            {
                CoolGun(dt);
                UpdateRemoteGun(dt);
            }
            UpdateCasings(dt);
            UpdateTracers();

            // The hatch moves between 0 and 1 over 0.9 seconds. SmoothStep eases the motion, and
            // the hatch swings up to -110 degrees about its local X axis.
            _hatchAnim = Mathf.MoveTowards(_hatchAnim, HatchOpen ? 1f : 0f, dt / 0.9f);
            if (_hatch != null)
                _hatch.localRotation = _hatchRest * Quaternion.Euler(-110f * Mathf.SmoothStep(0f, 1f, _hatchAnim), 0f, 0f);
            if (_hatchHandle != null)
            {
                // The handle dips 0.05 down and comes back along half a sine over 0.45 seconds. At
                // 0.225 seconds, t is 0.5 and the dip is deepest, and outside 0 to 1 the handle
                // stays at rest.
                float t = (Time.time - _handlePullT) / 0.45f;
                float pull = t >= 0f && t <= 1f ? Mathf.Sin(t * Mathf.PI) : 0f;
                _hatchHandle.localPosition = _handleRest + Vector3.down * 0.05f * pull;
            }
        }

        // -------- Turret gun --------

        private void UpdateGunTraverse(PlayerControllerB p)
        {
            if (_turretGun == null || p.gameplayCamera == null)
                return;
            // The gun's rest pose is captured on the first call, and every later yaw and tilt is
            // applied relative to it.
            if (!_gunRestSet)
            {
                _gunRestSet = true;
                _gunRestPos = _turretGun.localPosition;
                _gunRestRot = _turretGun.localRotation;
            }

            float turn = 0f;
            float look = 0f;
            // Input is read only for the local player and only when no UI or hand-tuner editing
            // blocks it. Otherwise turn and look stay 0 and the gun holds still.
            if (p == TruckDebugSpawner.LocalPlayer && !TruckDebugSpawner.UiBlocksInput(p) && !HandTuner.Editing)
            {
                // The Move action drives the gun: x turns it and y aims it up or down.
                InputAction move = Act("Move");
                if (move != null)
                {
                    Vector2 value = move.ReadValue<Vector2>();
                    turn = value.x;
                    look = value.y;
                }
            }

            float lookUp = Mathf.Max(0f, Plugin.GunLookUpDown.Value);
            float lookDown = Mathf.Max(0f, Plugin.GunLookDown.Value);
            // With look-up 20 and look-down 10, the gun look stays within -10 to 20 degrees.
            _gunLook = Mathf.Clamp(_gunLook + look * GunLookSpeed * Time.deltaTime, -lookDown, lookUp);
            // Setting both clamps to the same value locks the camera pitch to the gun look. Unity
            // treats positive X as downward, so the value is negated.
            p.maxVerticalClamp = -_gunLook;
            p.minVerticalClamp = -_gunLook;
            p.clampLooking = true;
            FCameraUp?.SetValue(p, -_gunLook);
            Vector3 euler = p.gameplayCamera.transform.localEulerAngles;
            p.gameplayCamera.transform.localEulerAngles = new Vector3(-_gunLook, euler.y, euler.z);

            // Traverse is limited to 0–180 degrees. At 180 the yaw wraps instead of stopping, so
            // 190 becomes -170. Below 180 it is clamped, so a limit of 90 turns a yaw of 100 into
            // 90.
            float traverse = Mathf.Clamp(Plugin.GunTraverse.Value, 0f, 180f);
            // Turning is scaled by FiringTraverseFactor while firing.
            float speed = Plugin.GunTraverseSpeed.Value * (_gunFiring ? FiringTraverseFactor : 1f);
            _gunYaw += turn * speed * Time.deltaTime;
            if (traverse >= 180f)
                _gunYaw = Mathf.DeltaAngle(0f, _gunYaw);
            else
                _gunYaw = Mathf.Clamp(_gunYaw, -traverse, traverse);
            p.ladderCameraHorizontal = 0f;

            // The first call places the gun at the new yaw so that AimBarrelAtView measures from
            // the current muzzle position. The second call applies the pitch it computed.
            ApplyGunYaw();
            AimBarrelAtView(p);
            ApplyGunYaw();
        }

        internal Vector3 GunAimPoint { get; private set; }

        private void AimBarrelAtView(PlayerControllerB p)
        {
            Transform cam = p.gameplayCamera.transform;
            float distance = 120f;
            // Layer 19 is added to the game's usual mask. Without StartOfRound, -1 hits every
            // layer.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersRoomMaskDefaultAndPlayers | (1 << 19) : -1;

            // The results come in no particular order, so the loop keeps the nearest hit, skipping
            // the truck's own colliders and the gunner's own colliders.
            int hits = Physics.RaycastNonAlloc(cam.position, cam.forward, RayBuf, 120f, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = RayBuf[i];
                if (hit.distance < distance && hit.collider != null && !hit.collider.transform.IsChildOf(transform) &&
                    hit.collider.GetComponentInParent<PlayerControllerB>() != p)
                    distance = hit.distance;
            }
            // The aim point lies at least 40 and at most 120 units along the view.
            distance = Mathf.Max(distance, 40f);
            GunAimPoint = cam.position + cam.forward * distance;

            Vector3 muzzle = _turretGun.TransformPoint(MuzzleLocal);
            Quaternion yaw = Quaternion.AngleAxis(_gunYaw, Vector3.up);
            Quaternion parentRot = _turretGun.parent != null ? _turretGun.parent.rotation : Quaternion.identity;
            // Finds the direction to the aim point in the gun's yawed rest frame. Pitch is that
            // direction's elevation minus the bore's own elevation. If localDir.y is 0.1 and the
            // bore is level, pitch is about 5.74 degrees.
            Vector3 localDir = Quaternion.Inverse(parentRot * yaw * _gunRestRot) * (GunAimPoint - muzzle).normalized;
            float pitch = Mathf.Asin(Mathf.Clamp(localDir.y, -1f, 1f)) * Mathf.Rad2Deg - Mathf.Asin(GunBore.y) * Mathf.Rad2Deg;
            // Pitch is held between -max(12, GunLookDown + 8) and 12 degrees and
            // eased by 1 - exp(-dt * 12), which gives the same settling speed at any frame
            // rate.
            _gunPitch = Mathf.Lerp(_gunPitch, Mathf.Clamp(pitch, -Mathf.Max(12f, Plugin.GunLookDown.Value + 8f), 12f),
                                   1f - Mathf.Exp(-Time.deltaTime * 12f));
            // Only pitch follows the view, and sideways aim comes from the yaw alone.
            _gunAimYaw = 0f;
        }

        internal Vector3 GunGripPoint(Vector3 gunLocal)
        {
            // Before the rest pose is captured, this falls back to the gun's current transform, or
            // to the truck's position when there is no gun.
            if (_turretGun == null || !_gunRestSet)
                return _turretGun != null ? _turretGun.TransformPoint(gunLocal) : transform.position;

            int seat = GunnerSeat;
            // The pivot comes from the gunner seat's Eye, with its height replaced by the rest
            // height. The grip turns with yaw only, leaving out pitch and recoil.
            Vector3 pivot = seat >= 0 ? SwapYZ(new Vector3(_seats[seat].Eye.x, _seats[seat].Eye.y, 0f)) : Vector3.zero;
            pivot.y = _gunRestPos.y;
            Quaternion yaw = Quaternion.AngleAxis(_gunYaw, Vector3.up);
            Vector3 local = pivot + yaw * (_gunRestPos + _gunRestRot * gunLocal - pivot);
            return _turretGun.parent != null ? _turretGun.parent.TransformPoint(local) : local;
        }

        internal Quaternion GunYawTwist
        {
            get
            {
                Quaternion parentRot = _turretGun != null && _turretGun.parent != null ? _turretGun.parent.rotation : Quaternion.identity;
                // Expresses the local yaw as a world rotation by wrapping it in the parent's
                // rotation and its inverse.
                return parentRot * Quaternion.AngleAxis(_gunYaw, Vector3.up) * Quaternion.Inverse(parentRot);
            }
        }

        private void ApplyGunYaw()
        {
            if (_turretGun == null || !_gunRestSet)
                return;

            int seat = GunnerSeat;
            Vector3 pivot = seat >= 0 ? SwapYZ(new Vector3(_seats[seat].Eye.x, _seats[seat].Eye.y, 0f)) : Vector3.zero;
            Quaternion yaw = Quaternion.AngleAxis(_gunYaw, Vector3.up);
            // Recoil adds to the pitch, and both are negated for Unity's downward-positive X.
            Quaternion tilt = Quaternion.Euler(-(_gunPitch + GunRecoil), _gunAimYaw, 0f);
            pivot.y = _gunRestPos.y;
            _turretGun.localRotation = yaw * _gunRestRot * tilt;
            // The offset keeps the GunTrunnion point fixed while the gun tilts, and then the
            // result is yawed about the seat pivot. With zero tilt the offset is zero.
            _turretGun.localPosition = pivot + yaw * (_gunRestPos + _gunRestRot * (GunTrunnion - tilt * GunTrunnion) - pivot);

            if (_turretMount != null)
            {
                // The mount follows the yaw only and never tilts.
                Vector3 mountPivot = pivot;
                mountPivot.y = _mountRestPos.y;
                _turretMount.localRotation = yaw * _mountRestRot;
                _turretMount.localPosition = mountPivot + yaw * (_mountRestPos - mountPivot);
            }
            Quaternion parentRot = _turretGun.parent != null ? _turretGun.parent.rotation : Quaternion.identity;
            // GunTwist is the gun's world rotation relative to its rest orientation in world
            // space.
            GunTwist = _turretGun.rotation * Quaternion.Inverse(parentRot * _gunRestRot);
        }

        internal int GunnerSeat
        {
            get
            {
                // Cached as the first Standing seat. When no seat stands, the result is -1 and the
                // search runs again on every call.
                if (_gunnerSeat < 0)
                    _gunnerSeat = _seats.FindIndex(s => s.Standing);
                return _gunnerSeat;
            }
        }

        private void StandUpInHatch(PlayerControllerB p)
        {
            int gunner = GunnerSeat;
            // Standing up needs a gunner seat, an open hatch and an empty gunner seat.
            if (p == null || gunner < 0 || !HatchOpen || _seats[gunner].Occupant != null)
                return;
            if (_localSeat < 0)
            {
                // A player entering from outside the truck returns to seat 2 later.
                _lastSeatBeforeGunner = 2;
                EnterSeat(p, gunner);
                return;
            }
            Seat current = _seats[_localSeat];
            _lastSeatBeforeGunner = _localSeat;
            if (current.IsDriver)
            {
                // A driver who leaves for the gun cancels the ignition attempt and parks the
                // truck.
                CancelTryIgnition();
                ParkOnDriverExit();
            }
            StopSeatAnimation(p, current);
            EnterSeat(p, gunner);
        }

        private void ShowGunnerTips()
        {
            try
            {
                // Shows the control tips in Korean or English depending on Lang.Ko. A failure is
                // only logged.
                HUDManager.Instance?.ChangeControlTipMultiple(Lang.Ko
                    ? new string[] { "사격 : [LMB]", "총 회전 : [A / D]", "위/아래 조준 : [W / S]", "내려가기 : [E]" }
                    : new string[] { "Fire : [LMB]", "Turn gun : [A / D]", "Aim up/down : [W / S]", "Get down : [E]" }, false, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Control tips: " + e.Message);
            }
        }

        private void SitBackDown(PlayerControllerB p)
        {
            // Stopping the gun and clearing the tips happen even when the player is not the
            // gunner.
            StopGun();
            HUDManager.Instance?.ClearControlTips();
            if (p == null || _localSeat != GunnerSeat)
                return;

            int target = -1;
            // Seats are tried in order: the seat used before the gun, then 2, 3 and 1. The first
            // one that exists, is not standing and is empty is taken.
            foreach (int candidate in new int[] { _lastSeatBeforeGunner, 2, 3, 1 })
            {
                if (candidate >= 0 && candidate < _seats.Count && !_seats[candidate].Standing && _seats[candidate].Occupant == null)
                {
                    target = candidate;
                    break;
                }
            }
            StopSeatAnimation(p, _seats[_localSeat]);
            if (target >= 0)
            {
                EnterSeat(p, target);
                return;
            }

            // When every seat is taken, the player is placed on the hatch step with collision on.
            // Fall values are zeroed after the teleport, and a crouch is attempted.
            Vector3 step = transform.TransformPoint(L(0f, GunnerStepY, 0.62f));
            p.TeleportPlayer(step, false, 0f, false, true);
            SetPlayerCollision(p, true);
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            try
            {
                // The empty catch keeps a failed crouch from stopping the rest of the exit.
                p.Crouch(true);
            }
            catch
            {
            }
            Plugin.Log.LogInfo("Down from the gun onto the hatch step (all seats taken).");
        }

        // -------- Window glass --------

        private void SetupGlass()
        {
            // When enabled, the first material on the vehicle whose name mentions windshield,
            // glass or window is chosen, skipping the broken windshield and names with broken or
            // shatter. Up to 40 distinct names are logged.
            Material glass = null;
            VehicleController vc = _tune.Vc;
            if (vc != null && Plugin.UseCruiserGlass.Value)
            {
                List<string> names = new List<string>();
                foreach (Renderer renderer in vc.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material mat in renderer.sharedMaterials)
                    {
                        if (mat == null)
                            continue;
                        string lower = mat.name.ToLowerInvariant();
                        if (names.Count < 40 && !names.Contains(mat.name))
                            names.Add(mat.name);
                        if (glass == null && mat != vc.windshieldBrokenMat && !lower.Contains("broken") && !lower.Contains("shatter") &&
                            (lower.Contains("windshield") || lower.Contains("glass") || lower.Contains("window")))
                            glass = mat;
                    }
                }
                Plugin.Log.LogInfo("Cruiser materials: " + string.Join(", ", names));

                if (glass != null)
                {
                    // A copy is edited so the vehicle's own material stays unchanged. Fog scales
                    // alpha and smoothness, so fog 0.5 turns alpha 0.8 into 0.4, and metallic is
                    // set to 0.
                    glass = new Material(glass) { name = glass.name + " (HMMWV)" };
                    float fog = Mathf.Clamp01(Plugin.GlassFog.Value);
                    if (glass.HasProperty("_BaseColor"))
                    {
                        Color color = glass.GetColor("_BaseColor");
                        color.a *= fog;
                        glass.SetColor("_BaseColor", color);
                    }
                    if (glass.HasProperty("_Smoothness"))
                        glass.SetFloat("_Smoothness", glass.GetFloat("_Smoothness") * fog);
                    if (glass.HasProperty("_Metallic"))
                        glass.SetFloat("_Metallic", 0f);
                }
            }

            int panes = 0;
            foreach (Renderer renderer in _modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = renderer.sharedMaterials;
                bool found = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Every slot named Glass, after removing " (Instance)", is counted. Its
                    // material is replaced only when a vehicle glass material was found.
                    if (mats[i] != null && mats[i].name.Replace(" (Instance)", "") == "Glass")
                    {
                        if (glass != null)
                            mats[i] = glass;
                        found = true;
                        panes++;
                    }
                }
                if (found)
                    renderer.sharedMaterials = mats;
            }
            Plugin.Log.LogInfo(string.Format("Window glass: {0} panes, material '{1}'.", panes, glass != null ? glass.name : "own clear glass"));
        }

        // -------- Crashes --------

        private void OnCollisionEnter(Collision collision)
        {
            // Hits by players make no sound.
            if (_tune == null || _tune.Vc == null || _oneShotAudio == null)
                return;
            if (collision.collider != null && collision.collider.GetComponentInParent<PlayerControllerB>() != null)
                return;

            // Impulse divided by mass, with mass at least 1, gives the change in speed. Without a
            // rigidbody, the relative speed is used instead.
            float impact = _rb != null ? collision.impulse.magnitude / Mathf.Max(_rb.mass, 1f) : collision.relativeVelocity.magnitude;
            // Impacts below 2.2 and crashes within 0.9 seconds of the last one are ignored. The
            // time is recorded before the ownership check, so every client keeps the same
            // cooldown.
            if (impact < 2.2f || Time.time - _lastCrashSound < 0.9f)
                return;
            _lastCrashSound = Time.time;
            if (!IsPhysicsOwner)
                return;

            float speed = AverageVelocity.magnitude;
            // A heavy set needs both a speed over 22 and an impact over 10. Occupants
            // are hurt at most once per second.
            int set = speed > 22f && impact > 10f ? 2 : 1;
            if (set == 2 && Time.time > _nextHurt)
            {
                _nextHurt = Time.time + 1f;
                HurtOccupants(speed, true);
            }
            // Heavy volume is 0.6 + impact/20, so impact 12 gives 1.2, clamped to 1. Light volume
            // with impact 3 and speed 1 is 0.2 + 3/6 = 0.7.
            PlayCrash(set, -1, set == 2
                ? Mathf.Clamp(0.6f + impact / 20f, 0.6f, 1f)
                : Mathf.Clamp(0.2f + Mathf.Max(impact, speed) / 6f, 0.25f, 1f), true);
        }

        internal void PlayCrash(int @set, int clip, float vol, bool send)
        {
            VehicleController vc = _tune != null ? _tune.Vc : null;
            if (vc == null || _oneShotAudio == null)
                return;
            // Set 2 picks maxCollisions, 1 picks medCollisions and any other value picks
            // minCollisions.
            AudioClip[] clips = @set == 2 ? vc.maxCollisions : @set == 1 ? vc.medCollisions : vc.minCollisions;
            if (clips == null || clips.Length == 0)
                return;
            // An invalid index chooses a random clip. The chosen index is what gets sent, so other
            // players hear the same clip.
            if (clip < 0 || clip >= clips.Length)
                clip = UnityEngine.Random.Range(0, clips.Length);
            _oneShotAudio.PlayOneShot(clips[clip], vol);
            ShakeIfInside(@set);
            if (send)
                TruckNet.SendCrash(@set, clip, vol);
        }

        private IEnumerator ExitThroughDoor(PlayerControllerB p)
        {
            // The _exiting flag stops a second exit from starting while one is running.
            if (_exiting || _localSeat < 0)
                yield break;
            _exiting = true;
            int door = _seats[_localSeat].Door;
            // A closed door is opened first, and the exit waits 0.35 seconds.
            // Seats with no door (-1) exit at once.
            if (door >= 0 && !_doors[door].Open)
            {
                SetDoor(door, true, true);
                yield return new WaitForSeconds(0.35f);
            }
            ExitSeat(p);
            _exiting = false;
        }

        // -------- Engine, lamps and audio --------

        internal bool EngineOn { get; private set; }

        internal EngineSwitch SwitchPos { get; private set; }

        /// <summary>
        /// The lamp is lit only while the switch is not Off, the engine is off and _glowUntil has
        /// not passed.
        /// </summary>
        internal bool WaitLampOn => SwitchPos != EngineSwitch.Off && !EngineOn && Time.time < _glowUntil;

        internal bool HeadlightsOn { get; private set; }

        private void BuildAudio()
        {
            VehicleController vc = _tune.Vc;
            // The new sources take their settings from the vehicle's sources when a vehicle is
            // present. The rolling sound prefers the tire clip.
            _engineAudio = MakeAudio(gameObject, vc != null ? vc.engineAudio1 : null, true);
            _oneShotAudio = MakeAudio(gameObject, vc != null ? vc.engineAudio2 : null, false);
            _rollingAudio = MakeAudio(gameObject, vc != null ? vc.rollingAudio : null, true);
            if (vc != null && vc.tireAudio != null && vc.tireAudio.clip != null)
                _rollingAudio.clip = vc.tireAudio.clip;
            else if (vc != null && vc.rollingAudio != null)
                _rollingAudio.clip = vc.rollingAudio.clip;
            // Rolling starts silent, and the engine and rolling sources are limited by NearOnly
            // with 32.
            _rollingAudio.volume = 0f;
            NearOnly(_engineAudio, 32f);
            NearOnly(_rollingAudio, 32f);
            // Lamps are built before the glass is set up.
            BuildLamps();
            SetupGlass();
        }

        private void BuildLamps()
        {
            if (_waitLamp != null)
            {
                // Two HDRP Lit materials are made for the wait lamp. The emissive colour is set
                // only when the shader has that property, and the lamp starts with the off
                // material.
                _waitLampRenderer = _waitLamp.GetComponent<Renderer>();
                Shader lit = Shader.Find("HDRP/Lit");
                if (_waitLampRenderer != null && lit != null)
                {
                    _lampOff = new Material(lit);
                    _lampOff.SetColor("_BaseColor", new Color(0.3f, 0.16f, 0.05f));
                    _lampOn = new Material(lit);
                    _lampOn.SetColor("_BaseColor", new Color(1f, 0.55f, 0.1f));
                    if (_lampOn.HasProperty("_EmissiveColor"))
                        _lampOn.SetColor("_EmissiveColor", new Color(1f, 0.5f, 0.08f) * 40f);
                    HdMat.Opaque(_lampOff, true);
                    HdMat.Opaque(_lampOn, true);
                    _waitLampRenderer.sharedMaterial = _lampOff;
                }
            }

            // Dash labels and needles get unlit copies so the backlight can tint them.
            Shader unlit = Shader.Find("HDRP/Unlit");
            // Each source material gets a single copy shared by every renderer that uses it.
            // _panelBase records white when a texture carries the colour, and the material's base
            // colour otherwise.
            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
            foreach (Renderer renderer in _modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                Material[] original = renderer.sharedMaterials;
                bool changed = false;
                Material[] lit = new Material[original.Length];
                for (int i = 0; i < original.Length; i++)
                {
                    Material mat = original[i];
                    lit[i] = mat;
                    // When the unlit shader cannot be found, no material is replaced.
                    if (mat == null || unlit == null)
                        continue;
                    string name = mat.name.Replace(" (Instance)", "");
                    if (name != "Labels" && name != "Needle")
                        continue;
                    if (!copies.TryGetValue(mat, out Material copy))
                    {
                        copy = new Material(unlit) { name = name + "_Lit" };
                        HdMat.Opaque(copy, true);
                        Texture tex = mat.HasProperty("_BaseColorMap") ? mat.GetTexture("_BaseColorMap") : null;
                        if (tex != null)
                            copy.SetTexture("_UnlitColorMap", tex);
                        _panelBase.Add(tex != null ? Color.white : mat.GetColor("_BaseColor"));
                        _panelMats.Add(copy);
                        copies[mat] = copy;
                    }
                    lit[i] = copy;
                    changed = true;
                }
                if (changed)
                    _panelRenderers.Add((renderer, original, lit));
            }
            Plugin.Log.LogInfo(string.Format("Dash backlight: {0} materials on {1} renderers", copies.Count, _panelRenderers.Count));

            VehicleController vc = _tune.Vc;
            if (vc != null && vc.headlightsContainer != null)
            {
                // The vehicle's headlights are cloned under the truck. They take the source's
                // world scale and its rotation relative to the vehicle, and start switched off.
                _headlights = CruiserParts.CloneVisual(vc.headlightsContainer, "Headlights", true);
                if (_headlights != null)
                {
                    _headlights.transform.SetParent(transform, false);
                    _headlights.transform.localScale = vc.headlightsContainer.transform.lossyScale;
                    _headlights.transform.localPosition = L(0f, 2.22f, 0.98f);
                    _headlights.transform.localRotation = Quaternion.Inverse(vc.transform.rotation) * vc.headlightsContainer.transform.rotation;
                    _headlights.SetActive(false);
                }
            }
        }
    }
}
