/*
 * Decides what the local player is aiming at on the truck, shows the matching hover tip and icon,
 * and turns Interact presses, holds and releases into truck actions. FindTarget ray-tests the
 * camera against small boxes placed in the local spaces of doors, controls and the model root, and
 * keeps the nearest hit. UpdateLocalHover runs it every frame, stores the result in CurrentTarget,
 * draws the tip and completes timed holds. OnInteractPressed acts on that stored CurrentTarget and
 * OnInteractReleased ends holds, so hover must run before a press. The hold fields (_holding,
 * _holdKind, _holdIndex, _holdTime, _holdStart, _eHeld, _chainStore) are shared by all of
 * these. It also fits the seat roots to the steering wheel and swings the doors each frame.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        /// <summary>
        /// Scales the wheel so its largest mesh extent, times S, matches _tune.WheelDiameter. The
        /// factor is clamped to 0.6–1.8: a native size of 0.5 with diameter 0.4 gives 0.8, while
        /// 0.2 with diameter 0.5 would give 2.5 and is held at 1.8. It then derives each seat's
        /// root from the wheel's position.
        /// </summary>
        private void FitControlsToCruiserDriver()
        {
            // Without seat geometry or a wheel nothing changes, and seats keep whatever root state
            // they already had.
            if (!_tune.HasSeatGeometry || _steeringWheel == null) return;

            MeshFilter mf = _steeringWheel.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                Vector3 s = mf.sharedMesh.bounds.size;
                // The 0.01 floor stops a degenerate mesh from producing a huge scale through
                // division by a near-zero size.
                float native = Mathf.Max(s.x, s.y, s.z) * S;
                if (native > 0.01f)
                    _steeringWheel.localScale = Vector3.one * Mathf.Clamp(_tune.WheelDiameter / native, 0.6f, 1.8f);
            }

            Vector3 off = new Vector3(0f, Plugin.SeatHeight.Value, Plugin.SeatForward.Value);
            // The wheel is measured after rescaling, in truck space; subtracting WheelFromNode
            // gives the root that would put the wheel in place, and the config offsets then shift
            // the view up and forward.
            Vector3 wheelLocal = transform.InverseTransformPoint(_steeringWheel.position);
            Vector3 rootLocal = (wheelLocal - _tune.WheelFromNode) + off;
            // The first seat is taken as the driver, so the seat list must not be empty here.
            Seat driver = _seats[0];
            foreach (Seat s in _seats)
            {
                // Standing spots get no root and are marked so, even if they had one before.
                if (s.Standing) { s.HasRoot = false; continue; }
                // Other seats keep the same offset from the driver root as the difference between
                // their Eye and the driver's Eye, both passed through L.
                s.RootLocal = rootLocal + (L(s.Eye) - L(driver.Eye));
                s.HasRoot = true;
            }
            _driverRootLocal = rootLocal;

            Plugin.Log.LogInfo($"Driver seat fitted to the cruiser pose: root={rootLocal} wheel={wheelLocal} " +
                               $"wheelScale={_steeringWheel.localScale.x:0.00}");
        }
        /// <summary>
        /// Ignores out-of-range indices and requests that match the current state, so a repeated
        /// request neither resends nor replays a clip. With send false the state and sound change
        /// only locally.
        /// </summary>
        private void SetDoor(int i, bool open, bool send = true)
        {
            if (i < 0 || i >= _doors.Count) return;
            Door d = _doors[i];
            if (d.Open == open) return;
            d.Open = open;
            if (send) TruckNet.SendDoor(i, open);
            AudioClip clip = DoorClip(open);
            if (clip != null && d.Audio != null) d.Audio.PlayOneShot(clip);
        }

        /// <summary>
        /// Falls back in order: the tuned open or close clip, a random clip from the driver-door
        /// trigger's matching list, then its opposite list, then its secondary list, then its audio
        /// source's clip. It returns null when no driver-door trigger is set.
        /// </summary>
        private AudioClip DoorClip(bool open)
        {
            // Returns null for a null or empty array; Random.Range with int arguments excludes the
            // upper bound, so the index is always valid.
            AudioClip Pick(AudioClip[] c) => (c != null && c.Length > 0) ? c[UnityEngine.Random.Range(0, c.Length)] : null;

            AudioClip own = open ? _tune.DoorOpenClip : _tune.DoorCloseClip;
            if (own != null) return own;

            AnimatedObjectTrigger t = _tune.DriverDoor;
            if (t == null) return null;
            AudioClip a = Pick(open ? t.boolTrueAudios : t.boolFalseAudios);
            if (a == null) a = Pick(open ? t.boolFalseAudios : t.boolTrueAudios);
            if (a == null) a = Pick(t.secondaryAudios);
            if (a == null && t.thisAudioSource != null) a = t.thisAudioSource.clip;
            return a;
        }

        private void UpdateDoors()
        {
            foreach (Door d in _doors)
            {
                // At about 178.9 degrees per second, a full swing to 68 degrees takes 0.38 s. Left
                // doors turn with positive yaw and right doors with negative yaw, so both swing
                // outward from the same angle value.
                d.Angle = Mathf.MoveTowards(d.Angle, d.Open ? 68f : 0f, 68f / 0.38f * Time.deltaTime);
                d.T.localRotation = Quaternion.Euler(0f, d.Left ? d.Angle : -d.Angle, 0f);

                if (d.Col != null)
                {
                    // The door's collider is on only while the door is within half a degree of
                    // closed, so it does not block anyone while opening, open or closing.
                    bool want = d.Angle < 0.5f;
                    if (d.Col.enabled != want) d.Col.enabled = want;
                }
            }
        }

        /// <summary>
        /// Moves the ray into the local frame of space and divides the direction by lossyScale so
        /// it is in the same local units as center and size. Ray normalises its direction, so t is
        /// a local distance. Dividing by the scaled direction's length turns it back into world
        /// metres: at uniform scale 2, d has length 0.5, so a local hit at 1 is 2 m away. Misses
        /// report float.MaxValue.
        /// </summary>
        private static bool RayBox(Transform space, Vector3 center, Vector3 size, Vector3 origin, Vector3 dir,
                                   out float dist)
        {
            Vector3 o = space.InverseTransformPoint(origin);
            Vector3 d = space.InverseTransformDirection(dir);
            Vector3 sc = space.lossyScale;
            d = new Vector3(d.x / sc.x, d.y / sc.y, d.z / sc.z);
            Bounds b = new Bounds(center, size);
            dist = float.MaxValue;
            if (!b.IntersectRay(new Ray(o, d), out float t)) return false;
            dist = t / Mathf.Max(d.magnitude, 1e-6f);
            return true;
        }
        /// <summary>
        /// Swaps the y and z components; boxes placed under _modelRoot are written with those two
        /// exchanged and passed through this.
        /// </summary>
        private static Vector3 SwapYZ(Vector3 m) => new Vector3(m.x, m.z, m.y);

        /// <summary>
        /// Offers both standing boxes under _modelRoot, as indices 0 and 1, through the caller's
        /// distance-checked callback, so the closer hit wins.
        /// </summary>
        private void TryHatchStand(Action<TargetKind, int, Transform, Vector3, Vector3> tryBox)
        {
            tryBox(TargetKind.StandUp, 0, _modelRoot, SwapYZ(new Vector3(0f, -0.085f, 1.58f)), SwapYZ(new Vector3(0.44f, 0.44f, 0.22f)));
            tryBox(TargetKind.StandUp, 1, _modelRoot, SwapYZ(new Vector3(0f, 0.45f, 0.86f)), SwapYZ(new Vector3(0.30f, 0.30f, 0.12f)));
        }
        /// <summary>
        /// Range scales with the truck: with grabDistance 3 and S 2 the reach is max(3,7) ×
        /// max(1,1.7) = 11.9 m; at S 1 it is 7 m.
        /// </summary>
        internal Target FindTarget(PlayerControllerB p)
        {
            Target none = new Target { Kind = TargetKind.None, Index = -1 };
            if (p == null || p.gameplayCamera == null || p.isPlayerDead) return none;

            Transform cam = p.gameplayCamera.transform;
            float maxDist = Mathf.Max(p.grabDistance, 7f) * Mathf.Max(1f, S * 0.85f);

            Target best = none;
            float bestDist = maxDist;

            // Replaces the best only on a strictly closer hit, so among equal distances the
            // candidate tried first is kept; bestDist starting at maxDist caps the reach.
            void Consider(TargetKind k, int i, Transform space, Vector3 center, Vector3 size)
            {
                if (RayBox(space, center, size, cam.position, cam.forward, out float dist) && dist < bestDist)
                {
                    bestDist = dist;
                    best = new Target { Kind = k, Index = i };
                }
            }

            // A player standing in the hatch gets no aim targets; any press then sits them back
            // down in OnInteractPressed.
            if (_localSeat >= 0 && _seats[_localSeat].Standing)
            {
                return none;
            }
            else if (_localSeat >= 0)
            {
                Seat mine = _seats[_localSeat];
                if (mine.Door >= 0) Consider(TargetKind.ExitDoor, mine.Door, _doors[mine.Door].T,
                                             _doors[mine.Door].BoxCenter, _doors[mine.Door].BoxSize);
                if (mine.IsDriver && _ignition != null)
                    Consider(TargetKind.Ignition, 0, _ignition, Vector3.zero, new Vector3(0.08f, 0.08f, 0.08f));
                if (mine.IsDriver && _lightSwitch != null)
                    Consider(TargetKind.Lights, 0, _lightSwitch, Vector3.zero, new Vector3(0.07f, 0.07f, 0.07f));
                if (mine.IsDriver && _parkBrake != null)
                    Consider(TargetKind.ParkBrake, 0, _parkBrake, new Vector3(0f, 0f, -0.04f), new Vector3(0.07f, 0.05f, 0.08f));
                if (mine.IsDriver && _transferLever != null)
                    Consider(TargetKind.Transfer, 0, _transferLever, new Vector3(0f, 0.17f, 0f), new Vector3(0.06f, 0.07f, 0.06f));
                if (mine.IsDriver && _wiperKnob != null)
                    Consider(TargetKind.Wipers, 0, _wiperKnob, Vector3.zero, new Vector3(0.05f, 0.05f, 0.05f));
                if (mine.IsDriver && _steeringWheel != null)
                    Consider(TargetKind.Horn, 0, _steeringWheel, Vector3.zero, new Vector3(0.11f, 0.11f, 0.11f));
                // Seats 0 and 1 reach the radio and station buttons; seats 2 and up get the panel
                // targets instead.
                if (_localSeat <= 1)
                    Consider(TargetKind.Radio, 0, _modelRoot, SwapYZ(new Vector3(-0.057f, 0.56f, 1.08f)), SwapYZ(new Vector3(0.25f, 0.41f, 0.27f)));
                if (_localSeat <= 1)
                    Consider(TargetKind.RadioNext, 0, _modelRoot, SwapYZ(new Vector3(0.237f, 0.565f, 1.06f)), SwapYZ(new Vector3(0.28f, 0.38f, 0.23f)));
                if (_hatchHandle != null)
                    Consider(TargetKind.Hatch, 0, _hatchHandle, new Vector3(0f, -0.07f, 0f), new Vector3(0.12f, 0.17f, 0.12f));
                if (_localSeat >= 2)
                    TryPanelTargets(Consider);
                // The standing spot is offered only while the hatch is open and nobody stands in
                // it.
                if (HatchOpen && GunnerSeat >= 0 && _seats[GunnerSeat].Occupant == null)
                {
                    TryHatchStand(Consider);
                }
                // Gear targets exist only with the manual gearbox. The cruiser lever uses its
                // render bounds moved into truck space, at least 0.12 per side plus 0.04 padding.
                if (mine.IsDriver && !Plugin.AutoGearbox.Value)
                {
                    if (_cruiserGear != null)
                    {
                        Bounds gearBounds = CruiserParts.RenderBounds(_cruiserGear);
                        Consider(TargetKind.GearStick, 0, transform,
                            transform.InverseTransformPoint(gearBounds.center),
                            Vector3.Max(gearBounds.size, Vector3.one * 0.12f) + Vector3.one * 0.04f);
                    }
                    else if (_gearStick != null && _gearStick.parent != null)
                    {
                        // One box per lever position: each sits 0.22 along the lever, turned to
                        // that gear's angle, so aiming where the knob would rest picks that gear.
                        // Index 0 is D, 1 is R and 2 is P in the tips below.
                        for (int g = 0; g < 3; g++)
                        {
                            Vector3 c = _gearStick.localPosition +
                                         _gearStickRest *
                                         Quaternion.Euler(GearLeverAngle(GearAnimOf(g)), 0f, 0f) *
                                         new Vector3(0f, 0.22f, 0f);
                            Consider(TargetKind.GearStick, g, _gearStick.parent, c, new Vector3(0.075f, 0.13f, 0.075f));
                        }
                    }
                }
            }
            else
            {
                // Outside the truck: doors, trunk lid, tailgate and the send-home button compete
                // by distance.
                for (int i = 0; i < _doors.Count; i++)
                    Consider(TargetKind.Door, i, _doors[i].T, _doors[i].BoxCenter, _doors[i].BoxSize);
                if (_trunkLid != null)
                    Consider(TargetKind.Trunk, 0, _trunkLid, _lidBounds.center, _lidBounds.size + Vector3.one * 0.03f);
                if (_tailgate != null)
                    Consider(TargetKind.Tailgate, 0, _tailgate, _tailBounds.center, _tailBounds.size + Vector3.one * 0.03f);

                Transform homeButton = HomeButton();
                if (homeButton != null)
                    Consider(TargetKind.SendHome, 0, homeButton, Vector3.zero, new Vector3(0.30f, 0.30f, 0.30f));

                // While the closed tailgate is under the aim, storing is not offered, so a press
                // goes to the tailgate rather than the cargo box.
                bool aimAtTailgate = !TailgateOpen && _tailgate != null &&
                                     RayBox(_tailgate, _tailBounds.center, _tailBounds.size + Vector3.one * 0.03f,
                                            cam.position, cam.forward, out _);
                if ((TrunkOpen || TailgateOpen) && !aimAtTailgate && p.isHoldingObject && p.currentlyHeldObjectServer != null)
                    Consider(TargetKind.Cargo, 0, _modelRoot, SwapYZ(CargoCenter), SwapYZ(CargoSize));

                // A loose item hit no more than 0.1 m beyond the truck target takes priority so it
                // can be picked up. Keeping its distance as bestDist also rules out seats further
                // away than the item.
                if (best.Kind != TargetKind.None && ItemUnderAim(p, cam, out float itemDist) && itemDist <= bestDist + 0.1f)
                { best = none; bestDist = itemDist; }

                // Camera position in truck space divided by S, so the cab box below is in
                // unscaled units. A camera at local (0.5, 1.2, 0) with S 1 counts as in the cab.
                Vector3 camLocal = transform.InverseTransformPoint(cam.position) / S;
                bool inCab = Mathf.Abs(camLocal.x) < 1f && camLocal.z > -1.45f && camLocal.z < 0.9f && camLocal.y > 0.3f && camLocal.y < 2.4f;
                for (int i = 0; i < _seats.Count; i++)
                {
                    Seat st = _seats[i];
                    if (st.Occupant != null || st.Standing || st.Door < 0) continue;
                    Door d = _doors[st.Door];
                    // Peeking means standing beside an open door on the same side as the seat, at
                    // least 0.8 out from the centre line and no higher than 1.75.
                    bool peek = d.Open && Mathf.Sign(camLocal.x) == Mathf.Sign(st.BoxCenter.x) &&
                                Mathf.Abs(camLocal.x) >= 0.8f && camLocal.y <= 1.75f;
                    if (!inCab && !peek) continue;
                    // Seats are only taken within 2.1, and only when nearer than the current best.
                    if (RayBox(_modelRoot, SwapYZ(st.BoxCenter), SwapYZ(st.BoxSize), cam.position, cam.forward, out float seatHit)
                        && seatHit < Mathf.Min(bestDist, 2.1f))
                    {
                        bestDist = seatHit;
                        best = new Target { Kind = TargetKind.Seat, Index = i };
                    }
                }

                // From the cab, the standing spot is tried only when nothing else was found. Its
                // reach is briefly capped at 1.8 and restored if it misses.
                if (inCab && best.Kind == TargetKind.None && HatchOpen && GunnerSeat >= 0 &&
                    _seats[GunnerSeat].Occupant == null)
                {
                    float saved = bestDist;
                    bestDist = Mathf.Min(bestDist, 1.8f);
                    TryHatchStand(Consider);
                    if (best.Kind == TargetKind.None) bestDist = saved;
                }

                // A seat behind a closed door gives way to the door when the door box is hit at
                // most 0.05 further, so the player opens it first.
                if (best.Kind == TargetKind.Seat)
                {
                    int doorIdx = _seats[best.Index].Door;
                    if (doorIdx >= 0 && !_doors[doorIdx].Open)
                    {
                        Door dd = _doors[doorIdx];
                        if (RayBox(dd.T, dd.BoxCenter, dd.BoxSize, cam.position, cam.forward, out float dHit)
                            && dHit < bestDist + 0.05f)
                            best = new Target { Kind = TargetKind.Door, Index = doorIdx };
                    }
                }
            }

            // Fills the tip and icon for the chosen kind; a None result keeps its empty tip and
            // icon.
            switch (best.Kind)
            {
                case TargetKind.Door:
                    best.Tip = Tip(_tune.DriverDoorTrigger, _doors[best.Index].Open ? Lang.T("Close door : [E]", "문 닫기 : [E]") : Lang.T("Open door : [E]", "문 열기 : [E]"), true);
                    best.Icon = Icon(_tune.DriverDoorTrigger);
                    break;
                case TargetKind.Seat:
                    best.Tip = _seats[best.Index].IsDriver ? Tip(_tune.DriverSeat, Lang.T("Drive : [E]", "운전하기 : [E]")) : Tip(_tune.PassengerSeat, Lang.T("Sit : [E]", "앉기 : [E]"));
                    best.Icon = Icon(_seats[best.Index].IsDriver ? _tune.DriverSeat : _tune.PassengerSeat);
                    break;
                case TargetKind.ExitDoor:
                    best.Tip = Lang.T("Exit : [E]", "내리기 : [E]");
                    best.Icon = Icon(_tune.DriverDoorTrigger);
                    break;
                case TargetKind.Ignition:
                    best.Tip = EngineSwitchTip();
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Lights:
                    best.Tip = Lights == LightMode.Off ? Lang.T("Lights: SERVICE DRIVE : [E]", "라이트: 일반 주행등 : [E]")
                             : Lights == LightMode.Service ? Lang.T("Lights: BLACKOUT : [E]", "라이트: 등화관제 : [E]")
                             : Lang.T("Lights: OFF : [E]", "라이트: 끄기 : [E]");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.ParkBrake:
                    best.Tip = ParkBrake ? Lang.T("Release parking brake : [E]", "주차 브레이크 해제 : [E]") : Lang.T("Parking brake : [E]", "주차 브레이크 : [E]");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Transfer:
                    best.Tip = LowRange ? Lang.T("Transfer: H (high) : [E]", "변속: H (고속) : [E]") : Lang.T("Transfer: L (low, more power) : [E]", "변속: L (저속, 힘 강함) : [E]");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Wipers:
                    best.Tip = WipersOn ? Lang.T("Wipers off : [E]", "와이퍼 끄기 : [E]") : Lang.T("Wipers on : [E]", "와이퍼 켜기 : [E]");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Horn:
                    best.Tip = Lang.T("Horn : [E] (hold)", "경적 : [E] (누르고 있기)");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Radio:
                    best.Tip = RadioOn ? Lang.T("Radio off : [E]", "라디오 끄기 : [E]") : Lang.T("Radio on : [E]", "라디오 켜기 : [E]");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.RadioNext:
                    best.Tip = Lang.T("Change station : [E]", "채널 변경 : [E]");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Panel:
                    best.Tip = PanelTip(best.Index);
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Monitor:
                    best.Tip = EngineOn
                        ? Lang.T("Radar: " + MonitorTargetName + " - next : [E]", "레이더: " + MonitorTargetName + " - 다음 : [E]")
                        : Lang.T("Radar (engine off)", "레이더 (시동 꺼짐)");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Hatch:
                    best.Tip = HatchOpen ? (GunnerSeat >= 0 && _seats[GunnerSeat].Occupant != null ? Lang.T("Hatch: someone is standing in it", "해치: 누군가 서 있음") : Lang.T("Close roof hatch : [E]", "지붕 해치 닫기 : [E]"))
                                         : Lang.T("Open roof hatch : [E]", "지붕 해치 열기 : [E]");
                    best.Icon = Icon(_tune.DriverDoorTrigger);
                    break;
                case TargetKind.Trunk:
                    best.Tip = TrunkOpen ? Lang.T("Close trunk : [E]", "트렁크 닫기 : [E]") : Lang.T("Open trunk : [E]", "트렁크 열기 : [E]");
                    best.Icon = Icon(_tune.DriverDoorTrigger);
                    break;
                case TargetKind.Cargo:
                    best.Tip = Lang.T("Store item : [E]", "아이템 넣기 : [E]");
                    best.Icon = Icon(_tune.DriverDoorTrigger);
                    break;
                case TargetKind.SendHome:
                    // The hold itself is only started in OnInteractPressed when attached and this
                    // count is above zero; otherwise the tip just explains why.
                    int carried = ScrapAboard();
                    best.Tip = !MagnetAttached
                        ? Lang.T("The vehicle is not attached to the ship.", "차량이 함선에 붙어있지 않습니다.")
                        : carried > 0
                            ? Lang.T($"Send all scrap to the ship ({carried}) : [E] (hold)", $"폐품 전부 함선으로 보내기 ({carried}개) : [E] 길게")
                            : Lang.T("Send all scrap to the ship : no scrap on board", "폐품 전부 함선으로 보내기 : 실린 폐품 없음");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Tailgate:
                    best.Tip = TailgateOpen ? Lang.T("Close tailgate : [E]", "뒷문 닫기 : [E]") : Lang.T("Open tailgate : [E]", "뒷문 열기 : [E]");
                    best.Icon = Icon(_tune.DriverDoorTrigger);
                    break;
                case TargetKind.StandUp:
                    best.Tip = Lang.T("Stand up in the hatch : [E]", "해치에서 일어서기 : [E]");
                    best.Icon = Icon(_tune.PassengerSeat);
                    break;
                case TargetKind.SitDown:
                    best.Tip = Lang.T("Sit back down : [E]", "다시 앉기 : [E]");
                    best.Icon = Icon(_tune.PassengerSeat);
                    break;
                case TargetKind.GearStick:
                    // gear[..1] is the letter D, R or P in both languages. When it matches
                    // GearName the tip shows the current gear without a key prompt.
                    string gear = best.Index == 0 ? Lang.T("D (drive)", "D (주행)") : best.Index == 1 ? Lang.T("R (reverse)", "R (후진)") : Lang.T("P (park)", "P (주차)");
                    best.Tip = GearName == gear[..1] ? Lang.T("Gear: " + gear, "기어: " + gear) : Lang.T("Gear " + gear + " : [E]", "기어 " + gear + " : [E]");
                    best.Icon = Icon(_tune.DriverSeat);
                    break;
            }
            return best;
        }
        /// <summary>
        /// Uses the game trigger's own text, with [LMB] shown as [E], only in English, when the
        /// trigger has a tip and when door styling is not requested; otherwise it uses the
        /// fallback.
        /// </summary>
        private static string Tip(InteractTrigger t, string fallback, bool doorStyle = false)
        {
            if (Lang.Ko || t == null || string.IsNullOrEmpty(t.hoverTip) || doorStyle) return fallback;
            return t.hoverTip.Replace("[LMB]", "[E]");
        }
        private static Sprite Icon(InteractTrigger t) => t != null ? t.hoverIcon : null;
        /// <summary>
        /// Runs every frame. With no player, an input-blocking UI open or a seat entry in progress,
        /// the target is None, so tips clear and any hold is cancelled.
        /// </summary>
        internal void UpdateLocalHover(PlayerControllerB p)
        {
            CurrentTarget = (p != null && !TruckDebugSpawner.UiBlocksInput(p) && !_seatEntering) ? FindTarget(p)
                                                                                                : new Target { Kind = TargetKind.None, Index = -1 };

            // A hold survives only while the same kind and index stay under the aim; looking away
            // cancels it.
            if (_holding && (CurrentTarget.Kind != _holdKind || CurrentTarget.Index != _holdIndex)) CancelHold();
            if (!_holding && _fillShown) ClearHoldFill();

            if (p == null) return;

            // Chain storing: after a completed store, if Interact is still down and the player now
            // holds another item the truck does not already carry, the next store hold starts
            // without a new press.
            if (_chainStore && _eHeld && !_holding && CurrentTarget.Kind == TargetKind.Cargo && p.isHoldingObject &&
                p.currentlyHeldObjectServer != null && !p.isGrabbingObjectAnimation &&
                !Carries(p.currentlyHeldObjectServer) && InteractStillHeld())
                StartHold(TargetKind.Cargo, 0, StoreHoldTime);

            if (CurrentTarget.Kind != TargetKind.None)
            {
                if (p.cursorIcon != null)
                {
                    p.cursorIcon.enabled = CurrentTarget.Icon != null;
                    if (CurrentTarget.Icon != null) p.cursorIcon.sprite = CurrentTarget.Icon;
                }
                string tipText = CurrentTarget.Tip;
                if (_holding && CurrentTarget.Kind == _holdKind)
                {
                    _fillShown = true;
                    // On completion the hold is cleared before acting. Cargo stores the item and
                    // allows chaining, SendHome sends the scrap, and any other kind presses the
                    // panel at _holdIndex.
                    if (Time.time - _holdStart >= _holdTime)
                    {
                        _holding = false;
                        ClearHoldFill();
                        if (_holdKind == TargetKind.Cargo) { PutInTrunk(p); _chainStore = true; }
                        else if (_holdKind == TargetKind.SendHome) { PressSendHome(p); }
                        else PressPanel(_holdIndex);
                    }
                }
                if (p.cursorTip != null) p.cursorTip.text = tipText;
                _tipShown = true;
            }
            else if (_tipShown)
            {
                if (p.cursorIcon != null) p.cursorIcon.enabled = false;
                if (p.cursorTip != null) p.cursorTip.text = "";
                _tipShown = false;
            }
        }
        /// <summary>
        /// Returns true when the press was used, so a None target leaves the press to the game. A
        /// standing player always sits back down first, whatever is aimed at.
        /// </summary>
        internal bool OnInteractPressed(PlayerControllerB p)
        {
            if (_localSeat >= 0 && _seats[_localSeat].Standing) { SitBackDown(p); return true; }
            Target t = CurrentTarget;
            switch (t.Kind)
            {
                case TargetKind.Door:
                    SetDoor(t.Index, !_doors[t.Index].Open);
                    return true;
                case TargetKind.Seat:
                    EnterSeat(p, t.Index);
                    return true;
                case TargetKind.ExitDoor:
                    StartCoroutine(ExitThroughDoor(p));
                    return true;
                case TargetKind.Hatch:
                    ToggleHatch();
                    return true;
                case TargetKind.Trunk:
                    SetTrunk(!TrunkOpen, true);
                    return true;
                case TargetKind.Tailgate:
                    SetTailgate(!TailgateOpen, true);
                    return true;
                case TargetKind.SendHome:
                    // Sending home needs a 1 s hold and starts only when attached with scrap
                    // aboard.
                    if (MagnetAttached && ScrapAboard() > 0) StartHold(TargetKind.SendHome, 0, 1f);
                    return true;
                case TargetKind.Cargo:
                    // Marks Interact as held and resets chaining; chaining turns on only after
                    // this store completes.
                    _eHeld = true;
                    _chainStore = false;
                    StartHold(TargetKind.Cargo, 0, StoreHoldTime);
                    return true;
                case TargetKind.StandUp:
                    StandUpInHatch(p);
                    return true;
                case TargetKind.SitDown:
                    SitBackDown(p);
                    return true;
                case TargetKind.GearStick:
                    if (_cruiserGear != null) ShiftGear();
                    else SelectGear(t.Index);
                    return true;
                case TargetKind.Ignition:
                    OnEngineSwitch();
                    return true;
                case TargetKind.Lights:
                    CycleLights();
                    return true;
                case TargetKind.ParkBrake:
                    ToggleParkBrake();
                    return true;
                case TargetKind.Transfer:
                    ToggleTransfer();
                    return true;
                case TargetKind.Wipers:
                    ToggleWipers();
                    return true;
                case TargetKind.Horn:
                    HornDown();
                    return true;
                case TargetKind.Radio:
                    ToggleRadio();
                    return true;
                case TargetKind.RadioNext:
                    NextSong();
                    return true;
                case TargetKind.Monitor:
                    if (EngineOn) NextMonitorTarget();
                    return true;
                case TargetKind.Panel:
                    // The flash needs a 2 s hold once _flashReadyAt has passed. The alarm starts at
                    // once and is turned off again if the hold is cancelled.
                    if (t.Index == FlashSwitch)
                    {
                        if (Time.time >= _flashReadyAt)
                        {
                            StartHold(TargetKind.Panel, FlashSwitch, FlashHoldTime);
                            SetAlarm(true, true);
                        }
                    }
                    else PressPanel(t.Index);
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Ends chaining, releases the horn and cancels any running hold. A hold that already
        /// completed has cleared _holding, so it is left alone.
        /// </summary>
        internal void OnInteractReleased()
        {
            _eHeld = false;
            _chainStore = false;
            if (_hornHeld) HornUp();
            if (_holding) CancelHold();
        }

        /// <summary>
        /// Caches the Interact action lookup. If the action cannot be found the key counts as held,
        /// and chaining then depends only on _eHeld.
        /// </summary>
        private static bool InteractStillHeld()
        {
            if (_interactAct == null)
                _interactAct = UnityEngine.InputSystem.InputSystem.actions?.FindAction("Interact", false);
            return _interactAct == null || _interactAct.IsPressed();
        }
        /// <summary>
        /// Starting a hold replaces any earlier one and restarts its timer from now.
        /// </summary>
        private void StartHold(TargetKind k, int i, float time)
        {
            _holdKind = k;
            _holdIndex = i;
            _holdTime = time;
            _holdStart = Time.time;
            _holding = true;
            ClearHoldFill();
        }
        private void CancelHold()
        {
            // The alarm is turned off only when a flash switch hold is still running; a completed
            // one has already cleared _holding, so its alarm stays on.
            bool wasFlash = _holding && _holdKind == TargetKind.Panel && _holdIndex == FlashSwitch;
            _holding = false;
            if (wasFlash) SetAlarm(false, true);
        }
    }
}
