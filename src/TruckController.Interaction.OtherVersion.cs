using System;
using ELNEVEX.MilitaryTruck.Patches;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        // -- model build: the cruiser's dashboard / control instances ----------

        /// <summary>
        /// Fit the replica's driving controls to the cruiser's pose: the steering wheel is rescaled to
        /// this hull and the seats are placed relative to it.
        /// </summary>
        private void FitControlsToCruiserDriver() {
            if (!_tune.HasSeatGeometry || _steeringWheel == null) return;

            // 1) The wheel: size it in metres first (by its mesh bounds) and then to the diameter
            //    the tune calls for.
            MeshFilter wm = _steeringWheel.GetComponent<MeshFilter>();
            if (wm != null && wm.sharedMesh != null) {
                Vector3 fs = wm.sharedMesh.bounds.size;
                float worldSize = Mathf.Max(fs.x, fs.y, fs.z) * S;
                // The 0.01 floor keeps a degenerate mesh from causing a divide-by-near-zero. The
                // factor is clamped to 0.6–1.8. For example, a 0.5 m diameter on a wheel measuring
                // 0.4 gives 1.25, but on one measuring 0.2 it would give 2.5, which clamps to 1.8.
                if (worldSize > 0.01f) _steeringWheel.localScale = Vector3.one *
                    Mathf.Clamp(_tune.WheelDiameter / worldSize, 0.6f, 1.8f);
            }

            // 2) The step from the authored wheel node to wherever the wheel instance sits, plus the
            //    configured view offset.
            Vector3 viewOffset = new Vector3(0f, Plugin.SeatHeight.Value, Plugin.SeatForward.Value);
            Vector3 wheelLocal = transform.InverseTransformPoint(_steeringWheel.position);
            Vector3 step = wheelLocal - _tune.WheelFromNode
                         + viewOffset;          // where your eyes should be, relative to where you are
            // Index 0 is taken as the driver, so _seats must not be empty here.
            Seat drv = _seats[0];
            foreach (Seat p in _seats) {
                if (p.Standing) { p.HasRoot = false; continue; }   // keep its floor point, no correction
                // Align the *eyes* rather than the floor points, relative to the driver's.
                p.RootLocal = step + (L(p.Eye) - L(drv.Eye));
                p.HasRoot   = true;
            }
            // This matches the driver's own RootLocal, because the eye difference is zero for seat
            // 0.
            _driverRootLocal = step;

            Plugin.Log.LogInfo("Driver seat fitted to the cruiser pose: root=" + step
                + " wheel=" + wheelLocal + " wheelScale=" + _steeringWheel.localScale.x.ToString("0.00"));
        }

        private void SetDoor(int i, bool open, bool send = true) {
            if (i < 0 || i >= _doors.Count) return;
            Door d = _doors[i];
            // A repeated request for the state the door is already in changes nothing, sends
            // nothing and plays no sound.
            if (d.Open == open) return;
            d.Open = open;
            // Pass send = false when this change must not go out over TruckNet again.
            if (send) TruckNet.SendDoor(i, open);
            AudioClip c = DoorClip(open);
            if (c != null && d.Audio != null) d.Audio.PlayOneShot(c);
        }

        /// <summary>
        /// The door's open/close sound, tried in order:
        /// 1) the two explicit clips,
        /// 2) the cruiser door trigger's clips,
        /// 3) failing that, the clip on its audio source.
        /// </summary>
        private AudioClip DoorClip(bool open) {
            // The int overload of Random.Range excludes its maximum, so the index is always valid.
            // A null or empty array gives null so the next fallback is tried.
            AudioClip Pick(AudioClip[] cs) => cs == null || cs.Length == 0
                ? null : cs[UnityEngine.Random.Range(0, cs.Length)];

            AudioClip explicitClip = open ? _tune.DoorOpenClip : _tune.DoorCloseClip;
            if (explicitClip != null) return explicitClip;

            AnimatedObjectTrigger t = _tune.DriverDoor;
            if (t == null) return null;
            // Try both arrays, prefer the one that matches.
            AudioClip c = Pick(open ? t.boolTrueAudios : t.boolFalseAudios);
            // Order of fallbacks: the matching array, then the opposite one, then secondaryAudios,
            // then the source's own clip.
            if (c == null) { c = Pick(open ? t.boolFalseAudios : t.boolTrueAudios);
            if (c == null) { c = Pick(t.secondaryAudios);
            if (c == null) { if (t.thisAudioSource == null) return null; c = t.thisAudioSource.clip; } } }
            return c;
        }

        private void UpdateDoors() {
            foreach (Door d in _doors) {
                // A full 68° swing in either direction takes 0.38 s.
                d.Angle = Mathf.MoveTowards(d.Angle, d.Open ? 68f : 0f,
                    68f / 0.38f * Time.deltaTime);
                // Left and right doors turn with opposite signs, so a right door's angle mirrors a
                // left door's.
                d.T.localRotation = Quaternion.Euler(0f, d.Left ? d.Angle : -d.Angle, 0f);
                if (d.Col != null) {
                    // The collider only blocks while the door is within 0.5° of shut. Once it
                    // starts opening, players can pass through it.
                    bool shut = d.Angle < 0.5f;
                    if (d.Col.enabled != shut) d.Col.enabled = shut;
                }
            }
        }

        /// <summary>Slab test against a box on a child (a seat or a door), bounds in its own space.</summary>
        private static bool RayBox(Transform space, Vector3 center, Vector3 size,
                                   Vector3 origin, Vector3 dir, out float dist) {
            Vector3 o = space.InverseTransformPoint(origin);
            Vector3 d = space.InverseTransformDirection(dir);
            Vector3 ls = space.lossyScale;   // keep the world-space length of dir
            // InverseTransformDirection ignores scale, so dividing by lossyScale puts dir in local
            // box units. Because Ray normalises its direction, the t below is a local-space
            // distance.
            d = new Vector3(d.x / ls.x, d.y / ls.y, d.z / ls.z);
            var b = new Bounds(center, size);
            // A miss reports float.MaxValue, so any "dist < best" test by a caller fails.
            dist = float.MaxValue;
            if (!b.IntersectRay(new Ray(o, d), out float t)) return false;
            // Dividing by d's length (local units per world metre) turns t back into metres. With
            // a uniform lossyScale of 2, d has length 0.5, so a local hit at 1 becomes 2 m. The
            // 1e-6 floor avoids dividing by zero.
            dist = t / Mathf.Max(d.magnitude, 1e-6f);
            return true;
        }

        /// <summary>Swaps the model's Y and Z axes into Unity's convention.</summary>
        private static Vector3 SwapYZ(Vector3 m) => new Vector3(m.x, m.z, m.y);

        /// <summary>The two spots in the roof hatch where a player can stand up.</summary>
        private void TryHatchStand(Action<TargetKind, int, Transform, Vector3, Vector3> tryBox) {
            tryBox(TargetKind.StandUp, 0, _modelRoot, SwapYZ(new Vector3(0f, -0.085f, 1.58f)),
                SwapYZ(new Vector3(0.7f, 0.7f, 0.16f)));
            tryBox(TargetKind.StandUp, 1, _modelRoot, SwapYZ(new Vector3(0f, GunnerStepY, 0.86f)),
                SwapYZ(new Vector3(0.58f, 0.58f, 0.2f)));
        }

        /// <summary>The nearest truck part under the local player's crosshair, with its prompt.</summary>
        internal Target FindTarget(PlayerControllerB p) {
            Target none = new Target { Kind = TargetKind.None, Index = -1 };
            if (p == null || p.gameplayCamera == null || p.isPlayerDead) return none;
            Transform cam = p.gameplayCamera.transform;
            // Reach is the larger of the player's grab distance and 2.5, times max(1,
            // S·0.85). It is never shorter than that larger value.
            float reach = Mathf.Max(p.grabDistance, 2.5f) * Mathf.Max(1f, S * 0.85f);
            Target best = none;
            // Starting at reach means anything farther is ignored. TryBox only replaces the
            // current best with a strictly nearer hit, so among equal distances the earlier call
            // wins.
            float bestDist = reach;

            void TryBox(TargetKind k, int i, Transform space, Vector3 center, Vector3 size) {
                if (RayBox(space, center, size, cam.position, cam.forward, out float dist) && dist < bestDist) {
                    bestDist = dist;
                    best = new Target { Kind = k, Index = i };
                }
            }

            // A player standing in the hatch gets no target at all. E then always sits them back
            // down in OnInteractPressed.
            if (_localSeat < 0 || !_seats[_localSeat].Standing) {
                if (_localSeat >= 0) {
                    Seat s = _seats[_localSeat];
                    if (s.Door >= 0)
                        TryBox(TargetKind.ExitDoor, s.Door, _doors[s.Door].T, _doors[s.Door].BoxCenter, _doors[s.Door].BoxSize);
                    if (s.IsDriver && _ignition != null)
                        TryBox(TargetKind.Ignition, 0, _ignition, Vector3.zero, new Vector3(0.08f, 0.08f, 0.08f));
                    if (s.IsDriver && _lightSwitch != null)
                        TryBox(TargetKind.Lights, 0, _lightSwitch, Vector3.zero, new Vector3(0.07f, 0.07f, 0.07f));
                    if (s.IsDriver && _parkBrake != null)
                        TryBox(TargetKind.ParkBrake, 0, _parkBrake, new Vector3(0f, 0f, -0.04f), new Vector3(0.07f, 0.05f, 0.08f));
                    if (s.IsDriver && _transferLever != null)
                        TryBox(TargetKind.Transfer, 0, _transferLever, new Vector3(0f, 0.17f, 0f), new Vector3(0.06f, 0.07f, 0.06f));
                    if (s.IsDriver && _wiperKnob != null)
                        TryBox(TargetKind.Wipers, 0, _wiperKnob, Vector3.zero, new Vector3(0.05f, 0.05f, 0.05f));
                    if (s.IsDriver && _steeringWheel != null)
                        TryBox(TargetKind.Horn, 0, _steeringWheel, Vector3.zero, new Vector3(0.11f, 0.11f, 0.11f));
                    // Only seats 0 and 1 get the radio boxes.
                    if (_localSeat <= 1)
                        TryBox(TargetKind.Radio, 0, _modelRoot, SwapYZ(new Vector3(0.002f, 0.587f, 1.085f)), SwapYZ(new Vector3(0.37f, 0.32f, 0.19f)));
                    if (_localSeat <= 1)
                        TryBox(TargetKind.RadioNext, 0, _modelRoot, SwapYZ(new Vector3(0.154f, 0.331f, 0.732f)), SwapYZ(new Vector3(0.09f, 0.097f, 0.058f)));
                    if (_hatchHandle != null)
                        TryBox(TargetKind.Hatch, 0, _hatchHandle, new Vector3(0f, -0.07f, 0f), new Vector3(0.12f, 0.17f, 0.12f));
                    // Panel targets are offered only to seats from index 2 up.
                    if (_localSeat >= 2) TryPanelTargets(TryBox);
                    if (HatchOpen && GunnerSeat >= 0 && _seats[GunnerSeat].Occupant == null) TryHatchStand(TryBox);
                    if (s.IsDriver && !Plugin.AutoGearbox.Value) {
                        if (_cruiserGear != null) {
                            Bounds gb = CruiserParts.RenderBounds(_cruiserGear);
                            // The render bounds are grown to at least 0.12 per axis, then padded
                            // by 0.04. A size of (0.05, 0.2, 0.05) becomes (0.16, 0.24, 0.16).
                            TryBox(TargetKind.GearStick, 0, transform, transform.InverseTransformPoint(gb.center),
                                Vector3.Max(gb.size, Vector3.one * 0.12f) + Vector3.one * 0.04f);
                        } else if (_gearStick != null && _gearStick.parent != null) {
                            // One box per gate position, around the knob's end.
                            for (int g = 0; g < 3; g++) {
                                // The gate index g is what the tip reads later: 0 is D, 1 is R, 2
                                // is P.
                                Vector3 knob = _gearStick.localPosition + _gearStickRest
                                    * Quaternion.Euler(GearLeverAngle(GearAnimOf(g)), 0f, 0f) * new Vector3(0f, 0.22f, 0f);
                                TryBox(TargetKind.GearStick, g, _gearStick.parent, knob, new Vector3(0.075f, 0.13f, 0.075f));
                            }
                        }
                    }
                } else {
                    for (int i = 0; i < _doors.Count; i++)
                        TryBox(TargetKind.Door, i, _doors[i].T, _doors[i].BoxCenter, _doors[i].BoxSize);
                    if (_trunkLid != null)
                        TryBox(TargetKind.Trunk, 0, _trunkLid, _lidBounds.center, _lidBounds.size + Vector3.one * 0.03f);
                    if (_tailgate != null)
                        TryBox(TargetKind.Tailgate, 0, _tailgate, _tailBounds.center, _tailBounds.size + Vector3.one * 0.03f);
                    if ((TrunkOpen || TailgateOpen) && p.isHoldingObject && p.currentlyHeldObjectServer != null)
                        TryBox(TargetKind.Cargo, 0, _modelRoot, SwapYZ(CargoCenter), SwapYZ(CargoSize));

                    // Seats are reachable from inside the cab, or through an open door beside them.
                    Vector3 local = transform.InverseTransformPoint(cam.position) / S;
                    bool inside = Mathf.Abs(local.x) < 1f && local.z > -1.45f && local.z < 0.9f
                               && local.y > 0.3f && local.y < 2.4f;
                    for (int i = 0; i < _seats.Count; i++) {
                        Seat q = _seats[i];
                        if (q.Occupant != null || q.Standing || q.Door < 0) continue;
                        // Seat and camera must be on the same side (Mathf.Sign gives 1 for 0), at
                        // least 0.8 out from the centreline and no higher than 1.75.
                        bool throughDoor = _doors[q.Door].Open && Mathf.Sign(local.x) == Mathf.Sign(q.BoxCenter.x)
                                        && Mathf.Abs(local.x) >= 0.8f && local.y <= 1.75f;
                        if (!inside && !throughDoor) continue;
                        // Seats are capped at 2.1 even when reach is longer.
                        if (RayBox(_modelRoot, SwapYZ(q.BoxCenter), SwapYZ(q.BoxSize), cam.position, cam.forward, out float sd)
                            && sd < Mathf.Min(bestDist, 2.1f)) {
                            bestDist = sd;
                            best = new Target { Kind = TargetKind.Seat, Index = i };
                        }
                    }
                    // The hatch spots are tried from inside only when nothing else was hit, and
                    // only within 1.8.
                    if (inside && best.Kind == TargetKind.None && HatchOpen && GunnerSeat >= 0
                        && _seats[GunnerSeat].Occupant == null) {
                        float keep = bestDist;
                        bestDist = Mathf.Min(bestDist, 1.8f);
                        TryHatchStand(TryBox);
                        // On a miss the earlier limit is put back, so the hatch cap doesn't
                        // shorten later checks.
                        if (best.Kind == TargetKind.None) bestDist = keep;
                    }
                    // A closed door in front of the seat wins.
                    if (best.Kind == TargetKind.Seat) {
                        int di = _seats[best.Index].Door;
                        // The 0.05 tolerance lets a closed door's face win even when its hit is
                        // slightly behind the seat box.
                        if (di >= 0 && !_doors[di].Open
                            && RayBox(_doors[di].T, _doors[di].BoxCenter, _doors[di].BoxSize, cam.position, cam.forward, out float dd)
                            && dd < bestDist + 0.05f)
                            best = new Target { Kind = TargetKind.Door, Index = di };
                    }
                }
            }

            switch (best.Kind) {
                case TargetKind.Door:
                    best.Tip = Tip(_tune.DriverDoorTrigger, _doors[best.Index].Open
                        ? Lang.T("Close door : [E]", "문 닫기 : [E]") : Lang.T("Open door : [E]", "문 열기 : [E]"), true);
                    best.Icon = Icon(_tune.DriverDoorTrigger);
                    break;
                case TargetKind.Seat:
                    best.Tip = _seats[best.Index].IsDriver
                        ? Tip(_tune.DriverSeat, Lang.T("Drive : [E]", "운전하기 : [E]"))
                        : Tip(_tune.PassengerSeat, Lang.T("Sit : [E]", "앉기 : [E]"));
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
                    best.Tip = ParkBrake ? Lang.T("Release parking brake : [E]", "주차 브레이크 해제 : [E]")
                                         : Lang.T("Parking brake : [E]", "주차 브레이크 : [E]");
                    best.Icon = Icon(_tune.StartKey);
                    break;
                case TargetKind.Transfer:
                    best.Tip = LowRange ? Lang.T("Transfer: H (high) : [E]", "변속: H (고속) : [E]")
                                        : Lang.T("Transfer: L (low, more power) : [E]", "변속: L (저속, 힘 강함) : [E]");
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
                    best.Tip = RadioOn ? Lang.T("Next song : [E]", "다음 곡 : [E]") : Lang.T("Radio on : [E]", "라디오 켜기 : [E]");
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
                    best.Tip = HatchOpen
                        ? (GunnerSeat >= 0 && _seats[GunnerSeat].Occupant != null
                            ? Lang.T("Hatch: someone is standing in it", "해치: 누군가 서 있음")
                            : Lang.T("Close roof hatch : [E]", "지붕 해치 닫기 : [E]"))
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
                    string gear = best.Index == 0 ? Lang.T("D (drive)", "D (주행)")
                                : best.Index == 1 ? Lang.T("R (reverse)", "R (후진)")
                                : Lang.T("P (park)", "P (주차)");
                    // Both language versions start with the Latin D/R/P, so the first character
                    // can be compared with GearName. The current gear is shown without "[E]".
                    best.Tip = GearName == gear.Substring(0, 1)
                        ? Lang.T("Gear: " + gear, "기어: " + gear)
                        : Lang.T("Gear " + gear + " : [E]", "기어 " + gear + " : [E]");
                    best.Icon = Icon(_tune.DriverSeat);
                    break;
            }
            return best;
        }

        /// <summary>The game trigger's own prompt with [LMB] read as [E], or the fallback.</summary>
        private static string Tip(InteractTrigger t, string fallback, bool doorStyle = false) {
            // In Korean the game's own hoverTip is never used. Doors always use the fallback,
            // whose text follows the open state.
            if (Lang.Ko || t == null || string.IsNullOrEmpty(t.hoverTip) || doorStyle) return fallback;
            return t.hoverTip.Replace("[LMB]", "[E]");
        }

        private static Sprite Icon(InteractTrigger t) => t != null ? t.hoverIcon : null;

        /// <summary>
        /// What the local player is looking at, and what that thing would say if it could talk.
        /// Refreshed once per frame from the local player's update; consumed by the crosshair and E.
        /// </summary>
        internal void UpdateLocalHover(PlayerControllerB p) {
            // No truck targets while a menu holds the input or a seat is being entered.
            CurrentTarget = p != null && !TruckDebugSpawner.UiBlocksInput(p) && !_seatEntering
                ? FindTarget(p) : new Target { Kind = TargetKind.None, Index = -1 };
            // Moving the aim to any other target, or a different index, cancels a running hold.
            if (_holding && (CurrentTarget.Kind != _holdKind || CurrentTarget.Index != _holdIndex)) CancelHold();   // let go
            // Once nothing is being held, a fill left showing is cleared a single time.
            if (!_holding && _fillShown) ClearHoldFill();
            if (p == null) return;

            // Chained store: while E stays down and the cargo space is still the aim, re-arm the hold
            // as soon as the player holds the next item.
            if (_chainStore && _eHeld && !_holding
              && CurrentTarget.Kind == TargetKind.Cargo
              && p.isHoldingObject && p.currentlyHeldObjectServer != null
              && !p.isGrabbingObjectAnimation
              && !Carries(p.currentlyHeldObjectServer)
              && InteractStillHeld())
                StartHold(TargetKind.Cargo, 0, StoreHoldTime);

            if (CurrentTarget.Kind != TargetKind.None) {
                if (p.cursorIcon != null) {
                    p.cursorIcon.enabled = CurrentTarget.Icon != null;
                    if (CurrentTarget.Icon != null) p.cursorIcon.sprite = CurrentTarget.Icon;
                }
                string tip = CurrentTarget.Tip;
                if (_holding && CurrentTarget.Kind == _holdKind) {
                    _fillShown = true;
                    // Completion is only checked here, while the aim still matches the held
                    // target. A hold fires only through this per-frame update.
                    if (Time.time - _holdStart >= _holdTime) {
                        // Held through: the hold's action runs now.
                        _holding = false;
                        ClearHoldFill();
                        if (_holdKind == TargetKind.Cargo) {
                            PutInTrunk(p);
                            _chainStore = true;   // the next item in hand follows on its own
                        } else PressPanel(_holdIndex);
                    }
                }
                if (p.cursorTip != null) p.cursorTip.text = tip;
                _tipShown = true;
            } else if (_tipShown) {
                if (p.cursorIcon != null) p.cursorIcon.enabled = false;
                if (p.cursorTip != null) p.cursorTip.text = "";
                _tipShown = false;
            }
        }

        /// <summary>E was pressed while its line was showing. Returns true if the truck used it.</summary>
        internal bool OnInteractPressed(PlayerControllerB p) {
            // Standing in the hatch, E always sits back down.
            if (_localSeat >= 0 && _seats[_localSeat].Standing) { SitBackDown(p); return true; }
            Target t = CurrentTarget;
            switch (t.Kind) {
                case TargetKind.Door:      SetDoor(t.Index, !_doors[t.Index].Open); return true;
                case TargetKind.Seat:      EnterSeat(p, t.Index); return true;
                case TargetKind.ExitDoor:  StartCoroutine(ExitThroughDoor(p)); return true;
                case TargetKind.Hatch:     ToggleHatch(); return true;
                case TargetKind.Trunk:     SetTrunk(!TrunkOpen); return true;
                case TargetKind.Tailgate:  SetTailgate(!TailgateOpen); return true;
                case TargetKind.Cargo:
                    // The press starts the store hold.
                    _eHeld = true;
                    _chainStore = false;   // a fresh press starts a fresh chain
                    StartHold(TargetKind.Cargo, 0, StoreHoldTime);
                    return true;
                case TargetKind.StandUp:   StandUpInHatch(p); return true;
                case TargetKind.SitDown:   SitBackDown(p); return true;
                case TargetKind.GearStick:
                    if (_cruiserGear != null) ShiftGear(); else SelectGear(t.Index);
                    return true;
                case TargetKind.Ignition:  OnEngineSwitch(); return true;
                case TargetKind.Lights:    CycleLights(); return true;
                case TargetKind.ParkBrake: ToggleParkBrake(); return true;
                case TargetKind.Transfer:  ToggleTransfer(); return true;
                case TargetKind.Wipers:    ToggleWipers(); return true;
                case TargetKind.Horn:      HornDown(); return true;
                case TargetKind.Radio:     ToggleRadio(); return true;
                case TargetKind.RadioNext: NextSong(); return true;
                case TargetKind.Monitor:   if (EngineOn) NextMonitorTarget(); return true;   // radar picks target
                case TargetKind.Panel:
                    // Pressing the lever turns the alarm on at once. CancelHold turns it back off
                    // if E is let go before 2 s.
                    if (t.Index == FlashSwitch) {   // the red lever needs 2 s of holding
                        if (Time.time >= _flashReadyAt) {   // still cooling down: the press does nothing
                            StartHold(TargetKind.Panel, FlashSwitch, FlashHoldTime);
                            SetAlarm(true);
                        }
                    }
                    else PressPanel(t.Index);
                    return true;
            }
            // False leaves E to the game's own handling.
            return false;
        }

        /// <summary>E let go: ends the chained store, the horn and any hold in progress.</summary>
        internal void OnInteractReleased() {
            _eHeld = false;
            _chainStore = false;
            if (_hornHeld) HornUp();
            if (_holding) CancelHold();
        }

        /// <summary>Whether the game's Interact action is still pressed; true when it can't be found.</summary>
        private static bool InteractStillHeld() {
            // The lookup is cached once found. While it stays null, it is retried on every call.
            if (_interactAct == null)
                _interactAct = UnityEngine.InputSystem.InputSystem.actions?.FindAction("Interact", false);
            // With no Interact action, the chain only ends through OnInteractReleased.
            return _interactAct == null || _interactAct.IsPressed();
        }

        /// <summary>Arm a stationary hold: fills for `time` seconds and fires on completion; letting go cancels it.</summary>
        private void StartHold(TargetKind k, int i, float time) {
            _holdKind = k;
            _holdIndex = i;
            _holdTime = time;
            _holdStart = Time.time;
            _holding = true;
            // A fresh hold starts from an empty bar rather than the last one's fill.
            ClearHoldFill();
        }

        /// <summary>Interact let go before the fill completed: stand down without the action.</summary>
        private void CancelHold() {
            // The lever only counts if it was held to completion — otherwise back to black.
            bool lever = _holding && _holdKind == TargetKind.Panel && _holdIndex == FlashSwitch;
            _holding = false;
            if (lever) SetAlarm(false);
        }

        /// <summary>
        /// While a truck hold runs, drives the HUD's hold-fill bar by hand, since the game only
        /// fills it for its own triggers.
        /// </summary>
        internal void LateHoldFill() {
            if (!_holding) return;
            HUDManager h = HUDManager.Instance;
            if (h == null) return;
            // This assumes _holdTime > 0. Halfway through a 2 s hold, p is 0.5 and holdFillAmount
            // is 1 (seconds).
            float p = Mathf.Clamp01((Time.time - _holdStart) / _holdTime);
            try {
                // Both the fill amount and the cursor's fill image.
                h.holdFillAmount = p * _holdTime;
                if (h.holdInteractionFillAmount != null) h.holdInteractionFillAmount.fillAmount = p;
                if (h.holdInteractionCanvasGroup != null) h.holdInteractionCanvasGroup.alpha = 1f;
            } catch { /* swallow: a cosmetic HUD call isn't worth stopping the truck */ }
        }

        private void ClearHoldFill() {
            _fillShown = false;
            HUDManager h = HUDManager.Instance;
            if (h == null) return;
            try {
                h.holdFillAmount = 0f;
                if (h.holdInteractionFillAmount != null) h.holdInteractionFillAmount.fillAmount = 0f;
            } catch { }
        }

        /// <summary>The stock seat trigger matching a seat, the other one as fallback.</summary>
        private InteractTrigger Template(Seat s) => s.IsDriver
            ? (_tune.DriverSeat != null ? _tune.DriverSeat : _tune.PassengerSeat)
            : (_tune.PassengerSeat != null ? _tune.PassengerSeat
               : _tune.DriverSeat);
    }
}
