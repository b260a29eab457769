/*
 * Seats the local player in the truck, keeps them pinned to the seat each frame, and gets them
 * back out; it also animates the trunk lid and tailgate, answers which items the truck carries or
 * shields, and drops held items into the cargo bay. EnterSeat sets _localSeat, _enterTime and the
 * truck-local pose in _seatRootLocal/_seatRotLocal, and LateUpdate then eases that pose toward the
 * seat target and writes it back to the player in world space. ExitSeat and ForceExitLocal both go
 * through StopSeatAnimation, which clears the seat, broadcasts seat -1 and drops
 * LocalHands/LocalDriven. Collision between a player and the truck is switched through
 * SetPlayerCollision, which records every ignored collider pair per player so it can be restored
 * later. Trunk and tailgate state changes are sent through TruckNet only when the call asks for
 * it, and UpdateTrunk eases the visible rotation toward that state.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        private void EnterSeat(PlayerControllerB p, int index)
        {
            // Only one local seat at a time: a call while already seated, with an out-of-range
            // index or for a taken seat does nothing.
            if (p == null || _localSeat >= 0 || index < 0 || index >= _seats.Count || _seats[index].Occupant != null)
                return;
            Seat seat = _seats[index];
            InteractTrigger trig = Template(seat);
            _localSeat = index;
            seat.Occupant = p;
            if (seat.Door >= 0) SetDoor(seat.Door, false, true);

            if (seat.Standing)
            {
                // As in the seated branch below, maxVerticalClamp takes the lower number and
                // minVerticalClamp the higher, so a GunLookUpDown of 60 gives a range of -60..60;
                // yaw is not taken from the clamp but set each frame from _gunYaw in LateUpdate.
                p.maxVerticalClamp = -Plugin.GunLookUpDown.Value;
                p.minVerticalClamp = Plugin.GunLookUpDown.Value;
                p.horizontalClamp = 0f;
                p.clampLooking = true;
                p.ladderCameraHorizontal = 0f;
                p.inVehicleAnimation = false;
                p.Crouch(false);
                // Eye height is measured along the truck's up axis, with 2.2 used when there is no
                // camera; LateUpdate then keeps smoothing it toward the live value.
                _standEyeHeight = p.gameplayCamera != null
                    ? Vector3.Dot(p.gameplayCamera.transform.position - p.transform.position, transform.up)
                    : 2.2f;
                p.UpdateSpecialAnimationValue(true, (short)transform.eulerAngles.y, 0f);
                p.inSpecialInteractAnimation = true;
                if (HUDManager.Instance != null)
                    HUDManager.Instance.ClearControlTips();
                // Collision is turned off before the pose is recorded, so the truck's colliders do
                // not push the player while LateUpdate pulls them into the hatch.
                SetPlayerCollision(p, false);
                // Recording the current pose in truck-local space lets LateUpdate lerp from where
                // the player stood instead of popping them into place.
                _seatRootLocal = transform.InverseTransformPoint(p.transform.position);
                _seatRotLocal = Quaternion.Inverse(transform.rotation) * p.transform.rotation;
                _seatEntering = true;
                _enterTime = Time.time;
                LocalHands = this;
                _gunLook = 0f;
                TruckNet.SendSeat(index, p);
                ShowGunnerTips();
                Plugin.Log.LogInfo("Standing in the roof hatch.");
                // The gunner returns here and skips the sit animation, the sit-down sound and the
                // driver handling below.
                return;
            }

            if (trig != null && trig.clampLooking)
            {
                // Trigger bounds may come in either order, so they are sorted first; SeatLookDown
                // can only widen the upper number, e.g. trigger values 20 and -30 with
                // SeatLookDown 45 give max -30 and min 45.
                float segMin = Mathf.Min(trig.minVerticalClamp, trig.maxVerticalClamp);
                float segMax = Mathf.Max(trig.minVerticalClamp, trig.maxVerticalClamp);
                p.maxVerticalClamp = segMin;
                p.minVerticalClamp = Mathf.Max(segMax, Plugin.SeatLookDown.Value);
                p.horizontalClamp = trig.horizontalClamp;
                p.clampLooking = true;
            }
            p.ladderCameraHorizontal = 0f;
            // A seat with no template trigger still gets the vehicle animation flag.
            if (trig == null || trig.setVehicleAnimation)
                p.inVehicleAnimation = true;
            if (trig != null && trig.hidePlayerItem && p.currentlyHeldObjectServer != null)
                p.currentlyHeldObjectServer.EnableItemMeshes(false);
            p.Crouch(false);
            p.UpdateSpecialAnimationValue(true, (short)transform.eulerAngles.y, 0f);
            p.inSpecialInteractAnimation = true;
            if (trig != null && !string.IsNullOrEmpty(trig.animationString) && p.playerBodyAnimator != null)
            {
                if (!string.IsNullOrEmpty(trig.stopAnimationString))
                    p.playerBodyAnimator.ResetTrigger(trig.stopAnimationString);
                p.playerBodyAnimator.ResetTrigger(trig.animationString);
                p.playerBodyAnimator.SetTrigger(trig.animationString);
            }
            if (HUDManager.Instance != null)
                HUDManager.Instance.ClearControlTips();
            if (p.playerBodyAnimator != null)
            {
                p.playerBodyAnimator.SetFloat("animationSpeed", 0.5f);
                p.playerBodyAnimator.SetInteger("SA_CarAnim", 0);
            }
            if (_tune.Vc != null && _tune.Vc.sitDown != null && p.movementAudio != null)
                p.movementAudio.PlayOneShot(_tune.Vc.sitDown);
            SetPlayerCollision(p, false);

            if (seat.IsDriver)
            {
                // Speeds under 3 are zeroed when the driver sits down, so 2.5 becomes 0 while 4 is
                // kept.
                _rb.velocity = _rb.velocity.magnitude < 3f ? Vector3.zero : _rb.velocity;
                _setControlTips = false; // 조종 팁은 다음 프레임에
            }
            _seatRootLocal = transform.InverseTransformPoint(p.transform.position);
            _seatRotLocal = Quaternion.Inverse(transform.rotation) * p.transform.rotation;
            _seatEntering = true;
            _enterTime = Time.time;
            LocalHands = this;
            // Only the driver's seat makes this truck the locally driven one; every seat sets
            // LocalHands.
            if (seat.IsDriver) LocalDriven = this;
            TruckNet.SendSeat(index, p);
            Plugin.Log.LogInfo("Sat down in " + seat.Name + ".");
        }

        // --- 포탑 사수 ---

        internal bool GunPoseSettled { get; private set; }

        /// <summary>
        /// Keeps the local gunner upright in the hatch: cancels jump/fall state and crouching, and clears the
        /// movement bools on the body animator until the pose has settled.
        /// </summary>
        private void KeepGunnerStanding(PlayerControllerB p)
        {
            // Only the local player is touched; the reflected fields belong to that player's own
            // movement state.
            if (p != TruckDebugSpawner.LocalPlayer) return;
            try
            {
                // A running jump coroutine is stopped and its field cleared; any reflection
                // failure is swallowed so the gunner update still goes on.
                Coroutine co = FJumpCo.GetValue(p) as Coroutine;
                if (co != null)
                {
                    p.StopCoroutine(co);
                    FJumpCo.SetValue(p, null);
                }
            }
            catch { }
            // The null-conditional calls skip fields that could not be found.
            FJumping?.SetValue(p, false);
            FFallJump?.SetValue(p, false);
            FFallNoJump?.SetValue(p, false);
            if (p.isCrouching)
                try { p.Crouch(false); } catch { }

            Animator a = p.playerBodyAnimator;
            // Quiet when the pose has had a moment to land and we're not pushing the gun or squatting.
            bool quiet = Time.time - _enterTime > 0.8f && Mathf.Abs(_gunLook) < 3f && !p.isCrouching;
            if (a != null)
            {
                // The list of bool parameter names is rebuilt only when the animator changes, so
                // only parameters that exist are read or reset.
                if (_paramsFor != a)
                {
                    _paramsFor = a;
                    _params.Clear();
                    foreach (AnimatorControllerParameter pr in a.parameters)
                        if (pr.type == AnimatorControllerParameterType.Bool) _params.Add(pr.name);
                }
                foreach (string name in StandingOff)
                    if (_params.Contains(name) && a.GetBool(name)) a.SetBool(name, false);

                // any layer mid-transition means the pose is not settled yet
                for (int i = 0; i < a.layerCount; i++)
                    if (a.IsInTransition(i)) { quiet = false; break; }
            }
            // Any frame that is not quiet restarts the timer, so the pose counts as settled only
            // after 0.35 s of unbroken quiet, which is at the earliest about 1.15 s after entering
            // (0.8 + 0.35).
            if (!quiet) _calmSince = Time.time;
            GunPoseSettled = Time.time - _calmSince > 0.35f;
        }

        private void ExitSeat(PlayerControllerB p)
        {
            if (_localSeat < 0 || p == null) return;
            Seat seat = _seats[_localSeat];
            // Ignition is cancelled and the truck parked while the seat still counts as the
            // driver's, before StopSeatAnimation clears it.
            if (seat.IsDriver)
            {
                CancelTryIgnition();
                ParkOnDriverExit();
            }
            // This clears _localSeat and the occupant, but the local seat reference stays valid
            // for the exit points below.
            StopSeatAnimation(p, seat);

            // pick an exit that is not blocked (this truck's own colliders are excluded)
            Vector3 head = p.gameplayCamera != null
                ? p.gameplayCamera.transform.position
                : p.transform.position + Vector3.up * 1.6f;
            // The candidates are the seat's own exit point, the same point pushed 25% further out
            // on x, the point with y replaced by 2.9 on the side that Exit.y already has, and a
            // fixed point as the last resort; e.g. an Exit of (1.2, 0.8, 0.3) also tries x 1.5,
            // then y 2.9.
            Vector3[] candidates =
            {
                transform.TransformPoint(L(seat.Exit)),
                transform.TransformPoint(L(seat.Exit.x * 1.25f, seat.Exit.y, seat.Exit.z)),
                transform.TransformPoint(L(seat.Exit.x, seat.Exit.y > 0f ? 2.9f : -2.9f, seat.Exit.z)),
                transform.TransformPoint(L(0f, -0.4f, 2.1f))
            };
            // The first three are tried in order with a ray from the head to 0.6 above each point;
            // the first clear one wins, and the last candidate is used without a test.
            Vector3 exit = candidates[candidates.Length - 1];
            for (int i = 0; i < candidates.Length - 1; i++)
                if (!LineBlocked(head, candidates[i] + Vector3.up * 0.6f)) { exit = candidates[i]; break; }
            // When only the fallback remains, a seat with a door calls SetDoor for that door.
            if (exit == candidates[candidates.Length - 1] && seat.Door >= 0)
                SetDoor(seat.Door, true, true); // no clear way out
            p.TeleportPlayer(exit, false, 0f, false, true);
            SetPlayerCollision(p, true);
            // Fall values are zeroed here as well, the same way LateUpdate zeroes them while
            // seated.
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            Plugin.Log.LogInfo("Got out of " + seat.Name + ".");
        }

        private bool LineBlocked(Vector3 a, Vector3 b)
        {
            // Trigger colliders are ignored, and any hit that is not one of the truck's own, walk
            // or rigidbody colliders counts as blocking, whatever order the hits come in.
            foreach (RaycastHit hit in Physics.RaycastAll(a, b - a, Vector3.Distance(a, b),
                         _tune.ExitCarLayerMask, QueryTriggerInteraction.Ignore))
            {
                if (IsOwnCollider(hit.collider) || IsWalkCollider(hit.collider) || hit.rigidbody == _rb) continue;
                return true;
            }
            return false;
        }

        private void StopSeatAnimation(PlayerControllerB p, Seat seat)
        {
            // The template is read before the occupant is cleared.
            InteractTrigger trig = Template(seat);
            seat.Occupant = null;
            _localSeat = -1;
            // Seat index -1 tells the other clients that this player has left.
            TruckNet.SendSeat(-1, p);
            if (LocalDriven == this) LocalDriven = null;
            if (LocalHands == this) LocalHands = null;
            _seatEntering = false;
            if (p.playerBodyAnimator != null)
            {
                p.playerBodyAnimator.SetInteger("SA_CarAnim", 0);
                p.playerBodyAnimator.SetFloat("animationSpeed", 1f);
                // A manual stop trigger is fired only for sitting seats, since the standing hatch
                // never starts a seat animation.
                if (!seat.Standing && trig != null && trig.stopAnimationManually && !string.IsNullOrEmpty(trig.stopAnimationString))
                    p.playerBodyAnimator.SetTrigger(trig.stopAnimationString);
            }
            if (p.currentlyHeldObjectServer != null)
                p.currentlyHeldObjectServer.EnableItemMeshes(true);
            p.inSpecialInteractAnimation = false;
            // The camera's local rotation is reset only when looking was clamped.
            if (p.clampLooking && p.gameplayCamera != null)
                p.gameplayCamera.transform.localEulerAngles = Vector3.zero;
            p.clampLooking = false;
            p.inVehicleAnimation = false;
            p.UpdateSpecialAnimationValue(false, 0, 0f);
            if (HUDManager.Instance != null)
            {
                // The held item's control tips come back if the player holds something; otherwise
                // the tips are cleared.
                if (p.isHoldingObject && p.currentlyHeldObjectServer != null)
                    p.currentlyHeldObjectServer.SetControlTipsForItem();
                else
                    HUDManager.Instance.ClearControlTips();
            }
            if (p.cursorTip != null) p.cursorTip.text = "";
            if (p.cursorIcon != null) p.cursorIcon.enabled = false;
            _tipShown = false;
        }

        /// <summary>
        /// Death or monster grab: untangle the local seat when the occupant is no longer valid.
        /// </summary>
        internal void ForceExitLocal()
        {
            if (_localSeat < 0) return;
            Seat seat = _seats[_localSeat];
            PlayerControllerB p = seat.Occupant;
            // Unlike ExitSeat, this only cancels ignition and neither parks nor looks for an exit
            // point.
            if (seat.IsDriver) CancelTryIgnition();
            // With an occupant, the normal cleanup runs and collision is restored; without one,
            // only the local seat is cleared and nothing is sent.
            if (p != null)
            {
                StopSeatAnimation(p, seat);
                SetPlayerCollision(p, true);
                return;
            }
            seat.Occupant = null;
            _localSeat = -1;
        }

        private void LateUpdate()
        {
            // These four run every frame whether or not the local player is seated.
            FollowMagnet();
            PlaceRemoteOccupants();
            PinCargo();
            CarryLocalWalker();
            if (_localSeat < 0) return;

            Seat seat = _seats[_localSeat];
            PlayerControllerB p = seat.Occupant;
            // A missing, dead or no longer controlled occupant releases the seat at once.
            if (p == null || p.isPlayerDead || !p.isPlayerControlled)
            {
                ForceExitLocal();
                return;
            }
            if (p.inAnimationWithEnemy != null)
            {
                // The gun is stopped before the seat is released while a monster animation holds
                // the player.
                if (seat.Standing) StopGun();
                ForceExitLocal();
                // ForceExitLocal has just cleared this flag, so it is set again here.
                p.inSpecialInteractAnimation = true;
                Plugin.Log.LogInfo("Taken out of the HMMWV by a monster.");
                return;
            }
            // The flag is set again every frame, so anything else that clears it cannot free the
            // seated player.
            p.inSpecialInteractAnimation = true;
            InteractTrigger trig = Template(seat);
            if (!seat.Standing && (trig == null || trig.setVehicleAnimation))
                p.inVehicleAnimation = true;

            Vector3 target;
            if (seat.Standing)
            {
                if (p.gameplayCamera != null)
                {
                    float eye = Vector3.Dot(p.gameplayCamera.transform.position - p.transform.position, transform.up);
                    // Eye height follows fast (rate 6) for the first 1.2 s and slowly (0.8) after;
                    // 1 - exp(-dt*rate) keeps the speed the same at any frame rate, about 0.095
                    // per frame at 60 fps with rate 6.
                    float rate = Time.time - _enterTime < 1.2f ? 6f : 0.8f;
                    _standEyeHeight = Mathf.Lerp(_standEyeHeight, eye, 1f - Mathf.Exp(-Time.deltaTime * rate));
                }
                // The root is placed so the smoothed eye height lands at the seat's eye point,
                // then raised by GunEyeLift.
                target = L(seat.Eye) - transform.InverseTransformDirection(transform.up) * _standEyeHeight
                         + Vector3.up * GunEyeLift(p);
            }
            else if (seat.HasRoot)
            {
                target = seat.RootLocal;
            }
            else
            {
                // Without a fixed root, the root is the seat's eye point minus the camera's offset
                // in truck space, with a 1.2 height used when there is no camera.
                Vector3 eyeOffset = p.gameplayCamera != null
                    ? transform.InverseTransformVector(p.gameplayCamera.transform.position - p.transform.position)
                    : new Vector3(0f, 1.2f, 0f);
                // For the first 0.15 s only the height of the offset is used, so the start of the
                // sit animation does not pull the body sideways.
                if (Time.time - _enterTime < 0.15f)
                    eyeOffset = new Vector3(0f, eyeOffset.y, 0f);
                target = L(seat.Eye) - eyeOffset;
            }
            // At 60 fps k is about 0.33 per frame; at 20 fps or less it reaches 1 and the pose
            // snaps straight to the target.
            float k = Mathf.Clamp01(Time.deltaTime * 20f);
            _seatRootLocal = Vector3.Lerp(_seatRootLocal, target, k);
            if (seat.Standing)
            {
                KeepGunnerStanding(p);
                UpdateGunTraverse(p);
                UpdateGunFire(p);
                // The gunner's rotation is not eased but replaced each frame by the current gun
                // yaw.
                _seatRotLocal = Quaternion.AngleAxis(_gunYaw, Vector3.up);
            }
            else
            {
                _seatRotLocal = Quaternion.Slerp(_seatRotLocal, Quaternion.identity, k);
            }
            // Writing the pose from truck-local space each frame carries the player along with the
            // truck's movement.
            p.transform.SetPositionAndRotation(transform.TransformPoint(_seatRootLocal), transform.rotation * _seatRotLocal);
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            // The entering phase ends 0.45 s after sitting down.
            if (_seatEntering && Time.time - _enterTime > 0.45f)
                _seatEntering = false;

            // EnterSeat resets _setControlTips for the driver, so the driving tips are set once
            // per entry, a frame after sitting down.
            if (seat.IsDriver && !_setControlTips && HUDManager.Instance != null)
            {
                _setControlTips = true;
                // Korean always uses the built-in tips; other languages use the tune's tips when
                // it has them.
                string[] tips = Lang.Ko ? null : _tune.CarTooltips;
                if (tips == null)
                    tips = Lang.Ko
                        ? new[] { "가속 페달: [W]", "브레이크 페달: [S]", "부스트: [Space]" }
                        : new[] { "Gas pedal: [W]", "Brake pedal: [S]", "Boost: [Space]" };
                HUDManager.Instance.ChangeControlTipMultiple(tips, false, null);
            }
        }

        /// <summary>
        /// The dictionary holds, per player, the colliders that were set to ignore the others list;
        /// a player with an entry is already ignoring, so asking again does nothing.
        /// </summary>
        private static void SetIgnore(Dictionary<PlayerControllerB, List<Collider>> dict, List<Collider> others,
            PlayerControllerB p, bool ignore)
        {
            if (dict.TryGetValue(p, out List<Collider> had))
            {
                // Un-ignoring restores the recorded colliders, not the current ones, so an item
                // dropped since then is still restored.
                if (ignore) return;
                foreach (Collider c in had)
                {
                    if (c == null) continue;
                    foreach (Collider o in others)
                        if (o != null) Physics.IgnoreCollision(c, o, false);
                }
                dict.Remove(p);
                return;
            }
            if (!ignore) return;
            // Inactive children are gathered too, along with the held item's colliders as they are
            // at this moment.
            List<Collider> mine = new List<Collider>(p.GetComponentsInChildren<Collider>(true));
            if (p.currentlyHeldObjectServer != null)
                mine.AddRange(p.currentlyHeldObjectServer.GetComponentsInChildren<Collider>(true));
            foreach (Collider c in mine)
            {
                if (c == null) continue;
                foreach (Collider o in others)
                    if (o != null) Physics.IgnoreCollision(c, o, true);
            }
            dict[p] = mine;
        }

        private void SetPlayerCollision(PlayerControllerB p, bool collide)
        {
            if (p == null) return;
            bool ignoreWalk = !collide;
            // The body colliders are ignored when the player should not collide, when the truck
            // has any walk colliders, or when this client owns the physics online and the player
            // is remote.
            bool ignoreBody = ignoreWalk || _walkColliders.Count > 0
                              || (IsPhysicsOwner && TruckNet.Online && p != TruckDebugSpawner.LocalPlayer);
            // Both sets are restored before being applied again, so each call collects the
            // player's colliders afresh, e.g. including a newly held item.
            SetIgnore(_bodyIgnored, _colliders, p, false);
            SetIgnore(_walkIgnored, _walkColliders, p, false);
            SetIgnore(_bodyIgnored, _colliders, p, ignoreBody);
            SetIgnore(_walkIgnored, _walkColliders, p, ignoreWalk);
        }

        // ------------------------------------------------------------------ 트렁크 문

        internal bool TrunkOpen { get; private set; }

        private void RegisterTrunkPart(string name, Transform t)
        {
            MeshFilter mf = t.GetComponent<MeshFilter>();
            // Parts are recognised by exact name; the rest rotation and mesh bounds are kept for
            // the animation and later checks.
            if (name == "Trunk_Lid")
            {
                _trunkLid = t;
                _trunkRest = t.localRotation;
                if (mf != null && mf.sharedMesh != null) _lidBounds = mf.sharedMesh.bounds;
            }
            else if (name == "Tailgate")
            {
                _tailgate = t;
                _tailRest = t.localRotation;
                if (mf != null && mf.sharedMesh != null) _tailBounds = mf.sharedMesh.bounds;
            }
        }

        /// <summary>트렁크 문을 연다/닫는다.</summary>
        internal void SetTrunk(bool open, bool send)
        {
            // Setting the state it already has does nothing, so a state received from the network
            // does not send or play a sound again.
            if (_trunkLid == null || open == TrunkOpen) return;
            TrunkOpen = open;
            if (send) TruckNet.SendTrunk(open);
            if (_trunkAudio == null)
            {
                // The audio source is made once, on the lid, on first use.
                _trunkAudio = MakeAudio(_trunkLid.gameObject, _tune.DriverDoor != null ? _tune.DriverDoor.thisAudioSource : null, false);
                _trunkAudio.volume = 1f;
            }
            // Loading the hatch sounds is tried only once; when a clip could not be loaded, the
            // door clip is used instead.
            if (!_hatchClipTried)
            {
                _hatchClipTried = true;
                _hatchOpenClip = LoadWav("hatch_open.wav");
                _hatchCloseClip = LoadWav("hatch_close.wav");
            }
            AudioClip c = open ? _hatchOpenClip : _hatchCloseClip;
            AudioClip clip = c != null ? c : DoorClip(open);
            if (clip != null) _trunkAudio.PlayOneShot(clip);
            Plugin.Log.LogInfo(open ? "Trunk opened." : "Trunk closed.");
        }

        /// <summary>
        /// Eases out: t 0.5 gives u 0.5 and 1 - 0.125 = 0.875.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            return 1f - u * u * u;
        }

        private void UpdateTrunk(float dt)
        {
            // Each step moves by dt/0.45, so a full swing takes 0.45 s (0.4 s for the tailgate).
            _trunkAnim = Mathf.MoveTowards(_trunkAnim, TrunkOpen ? 1f : 0f, dt / 0.45f);
            // Closing uses the mirrored curve, so both directions start fast and slow down near
            // the end; closing at anim 0.5 gives 1 - 0.875 = 0.125.
            float a = TrunkOpen ? EaseOutCubic(_trunkAnim) : 1f - EaseOutCubic(1f - _trunkAnim);
            if (_trunkLid != null) _trunkLid.localRotation = _trunkRest * Quaternion.Euler(80f * a, 0f, 0f);
            _tailAnim = Mathf.MoveTowards(_tailAnim, TailgateOpen ? 1f : 0f, dt / 0.4f);
            float b = TailgateOpen ? EaseOutCubic(_tailAnim) : 1f - EaseOutCubic(1f - _tailAnim);
            if (_tailgate != null) _tailgate.localRotation = _tailRest * Quaternion.Euler(-90f * b, 0f, 0f);
        }

        // ------------------------------------------------------------------ 화물칸 뒷문

        internal bool TailgateOpen { get; private set; }

        internal void SetTailgate(bool open, bool send)
        {
            // Like SetTrunk, this does nothing without the part or when the state is unchanged,
            // and it plays only the door clip.
            if (_tailgate == null || open == TailgateOpen) return;
            TailgateOpen = open;
            if (send) TruckNet.SendTailgate(open);
            if (_tailAudio == null)
            {
                _tailAudio = MakeAudio(_tailgate.gameObject, _tune.DriverDoor != null ? _tune.DriverDoor.thisAudioSource : null, false);
                _tailAudio.volume = 1f;
            }
            AudioClip clip = DoorClip(open);
            if (clip != null) _tailAudio.PlayOneShot(clip);
            Plugin.Log.LogInfo(open ? "Tailgate opened." : "Tailgate closed.");
        }

        // ------------------------------------------------------------------ 바닥에 놓이는 화물

        /// <summary>화물칸에 실린 물건인지 본다.</summary>
        internal bool Carries(GrabbableObject g) { if (g == null) return false; for (int i = 0; i < _cargo.Count; i++) if (_cargo[i].Item == g) return true; return false; }

        /// <summary>
        /// 노출된 금속 물건: 트렁크가 열렸을 때의 금속 화물과, 해치가 열렸을 때 차 안 사람이 가진 금속 물건.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<GrabbableObject> ExposedMetal()
        {
            // A destroyed truck exposes nothing; the results are produced lazily as the caller
            // iterates.
            if (Destroyed) yield break;
            // Cargo counts only while the trunk is open; the tailgate is not checked here.
            if (TrunkOpen)
                foreach (CargoItem cargo in _cargo)
                {
                    GrabbableObject it = cargo.Item;
                    if (it != null && it.itemProperties != null && it.itemProperties.isConductiveMetal) yield return it;
                }
            bool hatch = HatchOpen;
            if (hatch && StartOfRound.Instance != null)
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                {
                    // Only live, controlled players inside the truck are checked, and only while
                    // the hatch is open.
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.ItemSlots == null || !InTruck(p)) continue;
                    foreach (GrabbableObject it in p.ItemSlots)
                        if (it != null && it.itemProperties != null && it.itemProperties.isConductiveMetal) yield return it;
                }
        }

        /// <summary>
        /// 화물로 실렸거나, 차 안에 있는 사람이 들고 있는(또는 주머니에 넣은) 물건인지 본다.
        /// </summary>
        internal bool Holds(GrabbableObject g)
        {
            if (g == null) return false;
            if (Carries(g)) return true;
            PlayerControllerB holder = g.playerHeldBy;
            if (holder != null)
            {
                // A held or pocketed item belongs to the truck only while its holder is inside it.
                if (g.isHeld || g.isPocketed) return InTruck(holder);
            }
            return false;
        }

        /// <summary>
        /// 차폐 여부: 실린 화물은 트렁크가 닫혀 있을 때, 차 안 사람이 가진 물건은 해치가 닫혀 있을 때 가려진다.
        /// </summary>
        internal bool Shielded(GrabbableObject g)
        {
            if (g == null || Destroyed) return false;
            // Cargo is shielded while the trunk is closed, whatever the tailgate's state; items
            // held or pocketed inside the truck are shielded while the hatch is closed.
            if (Carries(g)) return !TrunkOpen;
            PlayerControllerB w = g.playerHeldBy;
            if (w != null && (g.isHeld || g.isPocketed) && InTruck(w)) return !HatchOpen;
            return false;
        }

        private void PutInTrunk(PlayerControllerB p)
        {
            GrabbableObject item = p != null ? p.currentlyHeldObjectServer : null;
            // 화물칸은 트렁크와 뒷문 하나의 공간이므로 어느 쪽 문이 열려 있으면 넣는다
            if (item == null || (!TrunkOpen && !TailgateOpen) || p.isGrabbingObjectAnimation) return;

            Transform head = p.gameplayCamera.transform;
            Vector3 lp = _modelRoot.InverseTransformPoint(head.position);
            Vector3 lf = _modelRoot.InverseTransformDirection(head.forward);
            // Y and z are swapped here and undone by SwapYZ() later, so in this block z is the height
            // axis that CargoFloorZ and ShelfZ are measured on.
            Vector3 origin = new Vector3(lp.x, lp.z, lp.y);
            Vector3 dir = new Vector3(lf.x, lf.z, lf.y);
            // 화물칸 바닥 높이에서 시선이 닿는 지점에 두고, 화물칸 안으로 잘라 맞춘다.
            Vector3 land = origin + dir * (Mathf.Abs(dir.z) > 0.001f ? (CargoFloorZ - origin.z) / dir.z : 1f);
            // The bay is inset by 0.2 on x and 0.12 on y, and the y floor is raised to
            // at least DeckBackY.
            Vector3 cMin = CargoCenter - CargoSize * 0.5f + new Vector3(0.2f, 0.12f, 0f);
            // The landing point is then clamped into the inset bay at floor height.
            Vector3 cMax = CargoCenter + CargoSize * 0.5f - new Vector3(0.2f, 0.12f, 0f);
            land = new Vector3(
                Mathf.Clamp(land.x, cMin.x, cMax.x),
                Mathf.Clamp(land.y, Mathf.Max(cMin.y, DeckBackY), cMax.y),
                CargoFloorZ);

            // 선반 쪽으로 향한 시선은 그 선반 위에 얹는다
            if (Mathf.Abs(dir.z) > 0.001f)
            {
                Vector3 shelf = origin + dir * ((ShelfZ - origin.z) / dir.z);
                // A hit on the shelf plane that lies in front of the player, between ShelfInnerX
                // and 1 on x and between -2 and -0.98 on y, replaces the floor point and is pulled
                // in to 0.67..0.84 on x and -1.95..-1.03 on y.
                if (Mathf.Abs(shelf.x) > ShelfInnerX && Mathf.Abs(shelf.x) < 1f
                                                      && shelf.y > -2f && shelf.y < -0.98f
                                                      && (ShelfZ - origin.z) / dir.z > 0f)
                    land = new Vector3(Mathf.Sign(shelf.x) * Mathf.Clamp(Mathf.Abs(shelf.x), 0.67f, 0.84f),
                        Mathf.Clamp(shelf.y, -1.95f, -1.03f), ShelfZ);
            }

            // The id is read before the item is discarded.
            ulong id = item.NetworkObjectId;

            Vector3 rest = item.itemProperties != null ? item.itemProperties.restingRotation : Vector3.zero;
            // The item keeps its resting rotation with a random yaw of up to 25 degrees either
            // way.
            Quaternion rot = Quaternion.Euler(rest.x, rest.y + UnityEngine.Random.Range(-25f, 25f), rest.z);

            // 바닥 접촉을 월드 기준으로 맞춘다.
            Vector3 landWorld = _modelRoot.TransformPoint(SwapYZ(land));
            float drop = LowestBelowPivot(item, transform.rotation * rot);
            // The item is raised by how far it reaches below its pivot plus 0.025, so it rests on
            // the floor instead of sinking into it.
            Vector3 wPos = landWorld + transform.up * (drop + 0.025f);
            Vector3 localPos = transform.InverseTransformPoint(wPos);

            // The world position goes to the discard, while the cargo record and the network
            // message use truck-local space, so the item follows the truck.
            p.DiscardHeldObject(true, null, wPos, false);
            AddCargo(item, localPos, rot, true);
            TruckNet.SendCargoAdd(id, localPos, rot);
            Plugin.Log.LogInfo("Put " + item.itemProperties?.itemName + " in the trunk.");
        }
    }
}
