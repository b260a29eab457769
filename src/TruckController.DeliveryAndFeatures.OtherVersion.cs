/*
 * Runs the military truck's in-game behaviour: it hangs under the item dropship until released,
 * restores join-time engine and magnet state, and hurts occupants on crashes. It also drives the
 * cab controls (lights, park brake, transfer case, wipers, horn, speedometer) and lets forest
 * giants spot players inside. Control methods flip state properties, which UpdateFeatures animates
 * each frame and ApplyDrivetrainFeatures turns into torque and brake. Gun audio and tracer
 * material are set up once, and spent casings come from a pool of at most 48 objects.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        // Hang under the dropship while it carries us in.
        internal void HangUnder(ItemDropship ds)
        {
            // CarryStep reads this carrier on every call; it stays non-null only while the
            // dropship still holds the truck.
            _carrier = ds;
            // The reflection accessors are built only on first use, while _untethered is still
            // null; _delivering is made alongside it so both are ready together.
            if (_untethered == null)
            {
                _untethered = AccessTools.FieldRefAccess<ItemDropship, bool>("untetheredVehicle");
                _delivering = AccessTools.FieldRefAccess<ItemDropship, bool>("deliveringVehicle");
            }
            // Kinematic so gravity and collisions can't pull the truck off the delivery point
            // while it is carried.
            _rb.isKinematic = true;
        }

        // We hang under the dropship until it lets go on its own schedule.
        private bool CarryStep()
        {
            // Once released, the carrier is null, so later calls return false at once and
            // StartDrop runs only one time per carry.
            if (_carrier == null) return false;
            bool carried = false;
            try
            {
                // Carried only while the dropship is delivering, has not untethered the vehicle
                // and still has a delivery point; if reading the fields throws, carried stays
                // false and the truck is dropped.
                carried = _delivering.Invoke(_carrier) && !_untethered.Invoke(_carrier) &&
                          _carrier.deliverVehiclePoint != null;
            }
            catch
            {
                // If the fields can't be read, let go.
            }
            if (!carried)
            {
                _carrier = null;
                _rb.isKinematic = false;
                // Zeroed so the freshly non-kinematic body starts falling from rest instead of
                // keeping stale velocity.
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                StartDrop();
                Plugin.Log.LogInfo("The dropship let the HMMWV go.");
                return false;
            }
            Transform t = _carrier.deliverVehiclePoint;
            // Kinematic is set again in case something cleared it mid-carry.
            if (!_rb.isKinematic) _rb.isKinematic = true;
            _rb.MovePosition(t.position);
            _rb.MoveRotation(t.rotation);
            // The transform is set as well as MovePosition and MoveRotation, so anything reading
            // the pose this frame already sees the delivery point.
            transform.SetPositionAndRotation(t.position, t.rotation);
            // Keeps the averaged velocity at zero while carried, so the motion of the dropship is
            // not counted as driving.
            AverageVelocity = Vector3.zero;
            return true;
        }

        // Remove a HMMWV another game left behind.
        internal static void RemoveForNewGame()
        {
            // Current is static, so clearing it after Destroy stops the next game from finding the
            // old truck.
            if (Current == null) return;
            Plugin.Log.LogInfo("A HMMWV from another game was still here: removed.");
            Object.Destroy(Current.gameObject);
            Current = null;
        }

        // Set the switch so the engine lands on `on` (restore join state).
        internal void RestoreEngine(bool on)
        {
            // Returning early when already in the requested state keeps SetIgnition from running
            // twice.
            if (on == EngineOn) return;
            // The switch position is set before ignition so the switch and engine agree; true maps
            // to Start, false to Off.
            SwitchPos = on ? EngineSwitch.Start : EngineSwitch.Off;
            SetIgnition(on);
        }

        // Ship left while we're aboard: put us in it so we follow and can exit.
        internal void BoardShipIfAboard()
        {
            PlayerControllerB player = TruckDebugSpawner.LocalPlayer;
            if (player == null || player.isPlayerDead) return;
            // Aboard: in a seat or riding, with the magnet on.
            if (!((_localSeat >= 0 || _riding) && MagnetAttached)) return;
            // Leaving the seat first releases it before the riding flag and ship-room flags are
            // changed.
            if (_localSeat >= 0) ExitSeat(player);
            _riding = false;
            player.isInElevator = true;
            player.isInHangarShipRoom = false;
            Plugin.Log.LogInfo("Ship left with us in the HMMWV: moving into the ship.");
        }

        /// <summary>
        /// Returns the magnet-relative pose, which AttachToMagnetNow can reapply elsewhere.
        /// </summary>
        internal void GetMagnetPose(out Vector3 lp, out Quaternion lr) { lp = _magLocalPos; lr = _magLocalRot; }
        internal void AttachToMagnetNow(Vector3 lp, Quaternion lr)
        {
            // Instant attach, then _magT at 1 marks the blend as finished and FollowMagnet snaps
            // the truck to the magnet at once.
            AttachToMagnet(lp, lr, instant: true);
            _magT = 1f;
            FollowMagnet();
        }

        // Magnet switch on, without the metal clunk that would fire for every client.
        internal static void MagnetOnQuiet()
        {
            StartOfRound sor = StartOfRound.Instance;
            // Returns if the magnet is already on, so the lever is only touched when the state
            // actually changes.
            if (sor == null || sor.magnetOn) return;
            sor.magnetOn = true;
            try
            {
                if (sor.magnetLever != null)
                {
                    // The lever's initial-state fields are set through reflection and
                    // SetInitialState is called, moving it to the on position without toggling it.
                    Traverse mt = Traverse.Create(sor.magnetLever);
                    mt.Field("initialBoolState").SetValue(true);
                    mt.Field("setInitialState").SetValue(true);
                    mt.Method("SetInitialState").GetValue();   // no audio
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Magnet lever: {e.Message}"); }
        }

        // A hard crash hurts whoever is in a seat or riding on the truck.
        internal void HurtOccupants(float speed, bool send)
        {
            // When send is true, the speed is broadcast as CrashHurt before any local checks, so
            // other clients are told even if the local player is dead or not aboard.
            if (send) TruckNet.Send(TruckNet.Msg.CrashHurt, new TruckNet.Writer(w => w.WriteValueSafe(speed)), true);
            PlayerControllerB player = TruckDebugSpawner.LocalPlayer;
            if (player == null || player.isPlayerDead) return;
            int dmg;
            // Seated damage by speed: 30 m/s gives 50, 26 gives 20, 20 gives 15; riding on the
            // truck always gives 5.
            if (_localSeat >= 0) dmg = speed > 28f ? 50 : (speed > 24f ? 20 : 15);
            else if (_riding) dmg = 5;
            else return;
            // A big shake for 20 damage or more, a small one for 5 or 15.
            if (dmg >= 20) HUDManager.Instance?.ShakeCamera(ScreenShakeType.Big);
            else HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
            // Damage is dealt as inertia, with a force along the truck's up axis scaled by 0.77.
            player.DamagePlayer(dmg, true, true, CauseOfDeath.Inertia, 0, false, transform.up * 0.77f);
            Plugin.Log.LogInfo($"Crash at {speed:0.0} m/s: {dmg} damage.");
        }

        private void RegisterFeaturePart(string name, Transform t)
        {
            // Each named part is offered to the hatch, trunk and panel registrars first; names the
            // switch below doesn't match are ignored here.
            RegisterHatchPart(name, t);
            RegisterTrunkPart(name, t);
            RegisterPanelPart(name, t);
            switch (name)
            {
                case "Ctrl_TransferLever":
                    _transferLever = t;
                    // A Grip child 0.18 up the lever gives the right hand a point on the handle;
                    // RightHandTo prefers it over the lever's pivot.
                    _transferGrip = new GameObject("Grip").transform;
                    _transferGrip.SetParent(t, false);
                    _transferGrip.localPosition = new Vector3(0f, 0.18f, 0f);
                    break;
                // Rest rotations and positions are stored so UpdateFeatures can animate relative
                // to them instead of building up offsets.
                case "Ctrl_WiperL": _wiperL = t; _wiperLRest = t.localRotation; break;
                case "Ctrl_WiperR": _wiperR = t; _wiperRRest = t.localRotation; break;
                case "Ctrl_WiperKnob":
                    _wiperKnob = t;
                    break;
                case "Ctrl_ParkBrake": _parkBrake = t; _parkBrakeRest = t.localPosition; break;
                case "Ctrl_SpeedNeedle": _speedNeedle = t; break;
            }
        }

        private void BuildFeatures()
        {
            VehicleController vc = _tune.Vc;
            // The horn source copies its settings from the stock vehicle's horn source when that
            // source exists.
            _hornAudio = MakeAudio(gameObject, vc != null ? vc.hornAudio : null, true);
            if (vc != null && vc.hornAudio != null) _hornAudio.clip = vc.hornAudio.clip;
            _radioAudio = MakeAudio(gameObject, vc != null ? vc.radioAudio : null, false);
            // The radio is fully 3D with linear falloff from 2.5 m to silence at 26 m.
            _radioAudio.spatialBlend = 1f;
            _radioAudio.rolloffMode = AudioRolloffMode.Linear;
            _radioAudio.minDistance = 2.5f; _radioAudio.maxDistance = 26f;
            _radioAudio.spread = 0f;
            // Remember each headlight's stock intensity and range.
            if (_headlights != null)
            {
                // Stock intensity and range arrays run parallel to _headLights, so SetLightMode
                // always scales from the stored values and repeated blackouts never compound.
                _headLights = _headlights.GetComponentsInChildren<Light>(true);
                _headIntensity = new float[_headLights.Length];
                _headRange = new float[_headLights.Length];
                for (int i = 0; i < _headLights.Length; i++)
                {
                    _headIntensity[i] = _headLights[i].intensity;
                    _headRange[i] = _headLights[i].range;
                }
            }
        }

        /// <summary>
        /// These state properties are changed only by the controls below; UpdateFeatures and
        /// ApplyDrivetrainFeatures read them.
        /// </summary>
        internal LightMode Lights { get; private set; }
        internal bool ParkBrake { get; private set; }
        internal bool LowRange { get; private set; }
        internal bool WipersOn { get; private set; }
        internal bool RadioOn { get; private set; }

        private void CycleLights()
        {
            // The cycle runs Off, Service, Blackout, then back to Off.
            LeftHandTo(_lightSwitch);
            SetLightMode(Lights == LightMode.Off ? LightMode.Service :
                         Lights == LightMode.Service ? LightMode.Blackout : LightMode.Off);
        }

        // Blackout dims the lamps and shortens their reach.
        internal void SetLightMode(LightMode mode)
        {
            // Setting the current mode again is a no-op, so no toggle sound plays.
            if (mode == Lights) return;
            Lights = mode;
            HeadlightsOn = Lights != LightMode.Off;
            if (_headlights != null) _headlights.SetActive(HeadlightsOn);
            if (_headLights != null)
                for (int i = 0; i < _headLights.Length; i++)
                {
                    if (_headLights[i] == null) continue;
                    bool blackout = Lights == LightMode.Blackout;
                    // Blackout example: a stock intensity of 1000 becomes 50 and a range of 20
                    // becomes 7; other modes restore the stock values.
                    _headLights[i].intensity = _headIntensity[i] * (blackout ? 0.05f : 1f);
                    _headLights[i].range = _headRange[i] * (blackout ? 0.35f : 1f);
                }
            VehicleController vc = _tune.Vc;
            if (vc != null && vc.headlightsToggleSFX != null) _oneShotAudio.PlayOneShot(vc.headlightsToggleSFX);
            Plugin.Log.LogInfo($"Light switch -> {Lights}");
        }

        private void ToggleParkBrake()
        {
            LeftHandTo(_parkBrake);
            ParkBrake = !ParkBrake;
            PlayGearSound();
        }

        private void ToggleTransfer()
        {
            // The hand goes to the grip when it exists, otherwise to the lever.
            RightHandTo(_transferGrip != null ? _transferGrip : _transferLever);
            LowRange = !LowRange;
            PlayGearSound();
            Plugin.Log.LogInfo("Transfer case -> " + (LowRange ? "L" : "H"));
        }

        private void ToggleWipers()
        {
            LeftHandTo(_wiperKnob);
            WipersOn = !WipersOn;
            VehicleController vc = _tune.Vc;
            if (vc != null && vc.twistKey != null && Driver != null)
                Driver.movementAudio.PlayOneShot(vc.twistKey, 0.6f);
        }

        private void HornDown()
        {
            _hornHeld = true;
            // Holding the horn doesn't restart a clip already playing; without a clip it stays
            // silent.
            if (_hornAudio.clip != null && !_hornAudio.isPlaying) _hornAudio.Play();
        }
        private void HornUp() { _hornHeld = false; _hornAudio.Stop(); }

        private void RightHandTo(Transform t)
        {
            if (t == null) return;
            _rightHandTarget = t;
            // The key picks how long HandTuner holds the hand on the target; targets other than
            // the transfer lever and hatch get a null key.
            _rightHandKey = t == _transferGrip || t == _transferLever ? "Transfer" :
                            t == _hatchHandle ? "Hatch" : null;
            _rightHandStart = Time.time;
            _rightHandUntil = Time.time + HandTuner.Hold(_rightHandKey);
        }

        private void UpdateFeatures()
        {
            float dt = Time.deltaTime;
            UpdateHatch();
            UpdateLamps();
            UpdateEngineNoise();
            if (WipersOn)
            {
                // The phase advances one full turn every 1.8 s, so the wipers sweep between -90
                // and 90 degrees once per 1.8 s.
                _wiperPhase += dt * Mathf.PI * 2f / 1.8f;
                _wiperAngle = Mathf.Cos(_wiperPhase) * 90f;
            }
            else
            {
                // Switched off, the wipers return to 90 degrees at 160 degrees per second; the
                // phase resets at rest so restarting begins at cos(0) = 90 with no jump.
                _wiperAngle = Mathf.MoveTowards(_wiperAngle, 90f, 160f * dt);
                if (_wiperAngle >= 89.9f) _wiperPhase = 0f;
            }
            if (_wiperL != null)
                _wiperL.localRotation = Quaternion.AngleAxis(_wiperAngle, WindshieldAxis) * _wiperLRest;
            if (_wiperR != null)
                _wiperR.localRotation = Quaternion.AngleAxis(_wiperAngle, WindshieldAxis) * _wiperRRest;
            if (_wiperKnob != null)
                _wiperKnob.localRotation = Quaternion.AngleAxis(WipersOn ? -60f : 0f, PanelAxis);
            // Speedometer: dial datum 120 deg at 0, -120 deg at 60, about the dial normal.
            float mph = (_rb != null ? _rb.velocity.magnitude : 0f) * 2.237f;
            // Speed is changed from m/s to mph, capped at 62 and smoothed at a rate of 6 per
            // second, so the needle eases rather than jitters.
            _needleMph = Mathf.Lerp(_needleMph, Mathf.Clamp(mph, 0f, 62f), Mathf.Clamp01(dt * 6f));
            // Needle angle is 120 - 240 * mph / 60: 0 mph gives 120, 30 gives 0, 60 gives -120,
            // and the 62 cap gives -128.
            if (_speedNeedle != null)
                _speedNeedle.localRotation = Quaternion.AngleAxis(120f - 240f * (_needleMph / 60f), PanelAxis);
            // The lever reaches low range in 0.2 s and tilts back 35 degrees.
            _transferAnim = Mathf.MoveTowards(_transferAnim, LowRange ? 1f : 0f, dt * 5f);
            if (_transferLever != null)
                _transferLever.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 35f, _transferAnim) * -1f, 0f, 0f);
            // The park brake handle takes 1/6 s to travel 6 cm along local -z.
            _parkAnim = Mathf.MoveTowards(_parkAnim, ParkBrake ? 1f : 0f, dt * 6f);
            if (_parkBrake != null)
                _parkBrake.localPosition = _parkBrakeRest + new Vector3(0f, 0f, -0.06f * _parkAnim);
            // Horn held locally but we are not the driver any more: let go.
            if (_hornHeld && !_hornFromNet)
            {
                // Horn presses that came over the network are left alone; only a local press is
                // released.
                if (Driver == null || !LocalIsDriver) HornUp();
            }
        }

        private void ApplyDrivetrainFeatures(ref float motor, ref float brake)
        {
            // The park brake holds braking at no less than 3000, whatever the driver asks.
            if (ParkBrake) brake = Mathf.Max(brake, 3000f);
            if (LowRange)
            {
                // Low range: scaled torque with a speed ceiling.
                motor *= 1.9f;
                // Above 8.5 m/s, torque is cut only when it pushes in the direction of travel, so
                // braking against the motion still works.
                if (_rb.velocity.magnitude > 8.5f &&
                    Mathf.Sign(motor) == Mathf.Sign(Vector3.Dot(_rb.velocity, transform.forward)))
                    motor = 0f;
            }
        }

        // Forest giants notice players inside the truck: each look fills the giant's
        // per-player sight meter, and a full meter makes it give chase.
        private void GiantSightStep()
        {
            // Runs on the server, or when there is no network session.
            if (!TruckNet.IsServer && TruckNet.Online) return;
            if (Time.time < _nextGiantLook || Destroyed) return;
            // Four looks per second; the per-look fill below assumes this 0.25 s interval.
            _nextGiantLook = Time.time + 0.25f;
            RoundManager rm = RoundManager.Instance;
            StartOfRound sor = StartOfRound.Instance;
            if (rm == null || rm.SpawnedEnemies == null || sor == null) return;
            foreach (EnemyAI e in rm.SpawnedEnemies)
            {
                if (!(e is ForestGiantAI big) || big.isEnemyDead || big.eye == null) continue;
                if (big.inSpecialAnimationWithPlayer != null || big.stunNormalizedTimer > 0f) continue;
                // Giants further than 45 m from the truck are skipped.
                if ((big.transform.position - transform.position).sqrMagnitude > 45f * 45f) continue;
                float[] store = null;
                // If the sight meter can't be read, store stays null and val remains 1, so one
                // look that passes the checks triggers the chase at once.
                try { store = FStealth?.GetValue(big) as float[]; } catch { }
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                    if (!InTruck(p)) continue;
                    // A player the giant is already chasing is skipped.
                    if (big.currentBehaviourStateIndex == 1 && big.chasingPlayer == p) continue;
                    Vector3 head = p.gameplayCamera != null ? p.gameplayCamera.transform.position
                                                            : p.transform.position + Vector3.up * 1.6f;
                    Vector3 to = head - big.eye.position;
                    float d = to.magnitude;
                    if (d > 45f) continue;
                    // The player's head must sit within 70 degrees of where the eye faces.
                    if (Vector3.Angle(big.eye.forward, to) > 70f) continue;
                    if (!GiantCanSee(big.eye.position, head)) continue;
                    // Fill per look: at 0 m it is 0.175, filling the meter in 6 looks (1.5 s); at
                    // 22.5 m it is 0.1125 (9 looks); at 45 m it is 0.05 (20 looks, 5 s).
                    int ci = (int)p.playerClientId;
                    // Each look adds 0.25 times a value that runs from 0.7 at distance 0
                    // to 0.2 at 45 m. The 0.25 matches the look interval, so the blend
                    // acts as a per-second rate.
                    float fill = 0.25f * Mathf.Lerp(0.7f, 0.2f, d / 45f);
                    float val = 1f;
                    // The client id indexes the meter array only when it is in range.
                    if (store != null && ci < store.Length)
                    {
                        store[ci] = Mathf.Min(1f, store[ci] + fill);
                        val = store[ci];
                    }
                    if (val < 1f) continue;
                    AggroGiantNow(big, ci);
                }
            }
        }

        // In a seat, or standing inside the cab box.
        bool InTruck(PlayerControllerB p)
        {
            // A seat occupant counts as inside whatever their position.
            foreach (Seat s in _seats)
                if (s.Occupant == p) return true;
            // The position is taken into truck space and divided by S; inside means |x| < 1, z
            // between -2.2 and 0.9, and y between 0.3 and 1.5.
            Vector3 ll = transform.InverseTransformPoint(p.transform.position) / S;
            if (Mathf.Abs(ll.x) >= 1f || ll.z <= -2.2f || ll.z >= 0.9f || ll.y <= 0.3f || ll.y >= 1.5f)
                return false;
            return true;
        }

        // Line of sight, ignoring the truck itself, players and enemies.
        bool GiantCanSee(Vector3 from, Vector3 to)
        {
            // Falls back to every layer when there is no StartOfRound.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            // Hits land in the shared RayBuf and are capped by its length; they come unordered, so
            // every hit is checked and any other blocker fails the sight line.
            int n = Physics.RaycastNonAlloc(from, to - from, RayBuf, Vector3.Distance(from, to),
                                            mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = RayBuf[i];
                if (h.collider == null) continue;
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (IsOwnCollider(h.collider)) continue;
                if (IsWalkCollider(h.collider)) continue;
                if (h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                if (h.collider.GetComponentInParent<EnemyAI>() != null) continue;
                return false;
            }
            return true;
        }

        internal bool HasInside(PlayerControllerB p) => p != null && InTruck(p);

        // Move the truck's colliders to the Ignore Raycast layer; returns the old layers
        // so they can be put back.
        internal List<KeyValuePair<GameObject, int>> HideWallsFromRays()
        {
            // Pairs of object and old layer are returned for the caller to restore.
            List<KeyValuePair<GameObject, int>> done = new List<KeyValuePair<GameObject, int>>();
            HashSet<GameObject> seen = new HashSet<GameObject>();
            void Hide(Collider c)
            {
                // The seen set stops an object from being recorded twice, which would save layer 2
                // as its old layer and lose the original.
                if (c == null || !seen.Add(c.gameObject)) return;
                done.Add(new KeyValuePair<GameObject, int>(c.gameObject, c.gameObject.layer));
                c.gameObject.layer = 2; // Ignore Raycast
            }
            foreach (Collider c in _colliders) Hide(c);
            foreach (Collider c in _walkColliders) Hide(c);
            return done;
        }

        /// <summary>
        /// Gun heat and overheat state are readable by other code but set only within this class.
        /// </summary>
        internal float GunHeat { get; private set; }
        internal bool GunOverheated { get; private set; }

        // Borrow the turret's and shotgun's clips; the mod's own wav files win when present.
        private void SetupGunAudio()
        {
            // Marked ready first, so the setup runs once even if later lookups find nothing.
            _gunAudioReady = true;
            foreach (Turret tr in Resources.FindObjectsOfTypeAll<Turret>())
            {
                Traverse t = Traverse.Create(tr);
                // The first non-null turret clips are kept; the scan stops once a firing loop is
                // found.
                _loopClip = _loopClip ?? t.Field("firingSFX").GetValue<AudioClip>();
                _tailClip = _tailClip ?? t.Field("turretDeactivate").GetValue<AudioClip>();
                if (_loopClip != null) break;
            }
            foreach (ShotgunItem sh in Resources.FindObjectsOfTypeAll<ShotgunItem>())
            {
                AudioClip[] bank = Traverse.Create(sh).Field("gunShootSFX").GetValue<AudioClip[]>();
                // The first shotgun with a non-empty bank supplies the single-shot clip.
                if (bank != null && bank.Length > 0) { _shotClip = bank[0]; break; }
            }
            AudioClip loop = LoadWav("gun_fire_loop.wav");
            // A custom loop wav replaces both turret clips; the tail is then taken only from its
            // own wav and may be null.
            if (loop != null) { _loopClip = loop; _tailClip = LoadWav("gun_fire_tail.wav"); }
            VehicleController vc = _tune.Vc;
            _overheatClip = vc != null ? vc.removeKey : null;
            _gunLoop = MakeAudio(_turretGun.gameObject, vc != null ? vc.engineAudio1 : null, true);
            _gunLoop.clip = _loopClip;
            _gunLoop.loop = true;
            _gunLoop.volume = 1f;
            // Both gun sources carry to at least 150 m.
            _gunLoop.maxDistance = Mathf.Max(_gunLoop.maxDistance, 150f);
            _gunOneShot = MakeAudio(_turretGun.gameObject, vc != null ? vc.engineAudio1 : null, false);
            _gunOneShot.maxDistance = Mathf.Max(_gunOneShot.maxDistance, 150f);
            Plugin.Log.LogInfo($"Gun sounds: loop={_loopClip?.name ?? "none"} shot={_shotClip?.name ?? "none"}");
            // Tracers use HDRP/Unlit, tinted through _UnlitColor.
            Shader s = Shader.Find("HDRP/Unlit");
            if (s != null)
            {
                _tracerMat = new Material(s) { name = "GJ_Tracer" };
                // The yellow tint is scaled by 4 so the tracer reads as bright in HDR.
                _tracerMat.SetColor("_UnlitColor", new Color(1f, 0.85f, 0.15f) * 4f);
                HdMat.Opaque(_tracerMat, false);
            }
        }

        // Throw a spent casing out of the gun, from a pool of up to 48.
        private void EjectCasing()
        {
            // The casing model is loaded only on the first ejection; if it fails, every casing
            // uses the small cylinder instead.
            if (!_casingTried)
            {
                _casingTried = true;
                var parts = GlbModel.LoadFile("casing_762.glb");
                if (parts != null && parts.Count > 0)
                    _casingPart = parts.Find(q => q.Name == "Casing_762") ?? parts[0];
                Plugin.Log.LogInfo($"Casing model: {(_casingPart != null ? _casingPart.Name : "none (yellow box)")}");
            }
            Casing pick = null;
            // An inactive casing is reused before a new one is made.
            foreach (Casing c in _casings) if (!c.On) { pick = c; break; }
            if (pick == null)
            {
                if (_casings.Count < 48)
                {
                    GameObject root = new GameObject("GJ_Casing");
                    if (_casingPart != null)
                    {
                        GameObject mesh = GlbModel.Spawn(_casingPart, root.transform);
                        // The mesh is offset by its bounds centre, so the root pivot and spin sit
                        // at the casing's middle.
                        mesh.transform.localPosition = -_casingPart.Mesh.bounds.center;
                        mesh.GetComponent<MeshRenderer>().shadowCastingMode =
                            UnityEngine.Rendering.ShadowCastingMode.Off;
                        root.transform.localScale = Vector3.one * CasingScale;
                    }
                    else
                    {
                        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        // The cylinder's collider is removed so the fallback casing can't hit the
                        // truck or players.
                        Object.Destroy(box.GetComponent<Collider>());
                        box.transform.SetParent(root.transform, false);
                        box.transform.localScale = new Vector3(0.02f, 0.05f, 0.02f);
                    }
                    pick = new Casing { T = root.transform };
                    _casings.Add(pick);
                }
                else
                {
                    pick = _casings[0];                 // all 48 still falling: recycle the oldest one
                    // The casing with the earliest Die time, the one closest to expiring, is
                    // recycled.
                    foreach (Casing c in _casings) if (c.Die < pick.Die) pick = c;
                }
            }
            Vector3 rt = _turretGun.right, up = _turretGun.up, fw = _turretGun.forward;
            pick.T.position = _turretGun.TransformPoint(EjectLocal);
            pick.T.rotation = Random.rotation;
            // Casings fly right at 1.6 to 2.6, up at 0.8 to 1.6 and back at 0.1 to 0.6 m/s from
            // the gun's frame.
            pick.V = rt * Random.Range(1.6f, 2.6f) + up * Random.Range(0.8f, 1.6f) - fw * Random.Range(0.1f, 0.6f);
            // The truck's velocity at the ejection point is added so casings keep up with a moving
            // truck.
            if (_rb != null) pick.V += _rb.GetPointVelocity(pick.T.position);
            pick.Spin = Random.onUnitSphere * Random.Range(600f, 1400f);
            // Each casing lives for 2.5 s, and its bounce count starts again at zero.
            pick.Die = Time.time + 2.5f;
            pick.Bounces = 0;
            pick.On = true;
            pick.T.gameObject.SetActive(true);
        }
    }
}
