/*
 * Adds a set of behaviours to the truck's controller: nudging the truck when walking enemies hit
 * its nose, the fall and landing after a dropship delivery, following the dropship and the ship
 * magnet, crash damage to whoever is inside, and the cab features (lights, park brake, transfer
 * case, wipers, horn, radio, speed needle). The ship steps run in order: HangUnder marks the
 * carrier, CarryStep follows it until it lets go and then calls StartDrop, and DropStep controls
 * the fall until the truck lands. The radio keeps its station, song position and signal quality in
 * shared fields that the local controls and network updates both change.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck;

internal partial class TruckController : MonoBehaviour
{
    private void EnemyBumpStep()
    {
        // Enemies bump the HMMWV
        if (Time.time < _nextEnemyScan || Destroyed || _rb == null || _rb.isKinematic) return;
        _nextEnemyScan = Time.time + 0.1f;     // 10Hz
        // The box sits near the nose and is scaled by S, so bumps only register at the front half
        // of the truck.
        var nose = transform.TransformPoint(L(0f, -0.1f, 0.95f));
        var half = new Vector3(1.35f, 0.95f, 2.65f) * S;
        // NonAlloc fills the shared _enemyHits buffer, so n is capped by its length and entries
        // past n are stale from earlier scans.
        int n = Physics.OverlapBoxNonAlloc(nose, half, _enemyHits, transform.rotation,
            1 << 19, QueryTriggerInteraction.Collide);     // layer 19 = enemy bodies
        for (int i = 0; i < n; i++)
        {
            var d = _enemyHits[i] != null ? _enemyHits[i].GetComponentInParent<EnemyAICollisionDetect>() : null;
            var e = d != null ? d.mainScript : null;
            // An enemy still in its cooldown is skipped, so one enemy with several colliders in
            // the box bumps the truck only once per window.
            if (e == null || e.isEnemyDead || _enemyBumpAt.TryGetValue(e, out var at) && Time.time < at) continue;
            var fromMe = transform.position - e.transform.position; fromMe.y = 0f;
            var ev = e.agent != null ? e.agent.velocity : Vector3.zero;
            // fromMe points from the enemy to the truck, so a positive dot means the enemy moves
            // toward us; an enemy walking straight at the truck at 2 m/s gives approach 2, above
            // the 1.2 threshold.
            float approach = fromMe.sqrMagnitude > 0.01f ? Vector3.Dot(ev, fromMe.normalized) : 0f;
            bool walking = approach > 1.2f || e.movingTowardsTargetPlayer ||
                           (e.currentBehaviourStateIndex > 0 && approach > 0.3f);   // non-search state: stepping aside counts
            if (!walking) continue;                       // grazers standing in our way: no
            _enemyBumpAt[e] = Time.time + UnityEngine.Random.Range(0.55f, 0.9f);   // cooldown per enemy
            // Medium enemies use 2.5, giants 1.4 and the rest 1; this factor scales both
            // the push and the crash sound.
            float mul = e.enemyType != null && e.enemyType.EnemySize == EnemySize.Medium ? 2.5f :
                        e.enemyType != null && e.enemyType.EnemySize == EnemySize.Giant ? 1.4f : 1f;
            // When the enemy stands at the truck's centre there is no usable direction, so the
            // push goes backward along the truck.
            var away = fromMe.sqrMagnitude > 0.01f ? fromMe.normalized : -transform.forward;
            var contact = _enemyHits[i].ClosestPoint(nose);
            // The force is applied between the contact and the nose and lifted along the truck's
            // up, so the push tips the body as well as sliding it.
            var pushAt = Vector3.Lerp(contact, nose, 0.25f) + transform.up * (0.35f * S);
            // Impulse times mass makes the speed change the same for any truck mass: for mul 1 the
            // vector is about 0.96 m/s, times 0.8 to 1.2, before the torque from the off-centre
            // point.
            _rb.AddForceAtPosition((away * 0.75f + Vector3.up * 0.6f) * _rb.mass * mul * UnityEngine.Random.Range(0.8f, 1.2f), pushAt, ForceMode.Impulse);
            // mul 1 gives crash set 0 at volume 0.45, and a giant's 1.4 gives set 1 at volume
            // 0.63; the clamp keeps volume between 0.4 and 1.
            PlayCrash(mul > 1.2f ? 1 : 0, -1, Mathf.Clamp(0.45f * mul, 0.4f, 1f), send: true);
        }
    }

    // Shake the camera for the local player when seated or riding
    private void ShakeIfInside(int set)
    {
        // Only the local player's camera is shaken, and only when seated or riding on the truck.
        if (_localSeat < 0 && !_riding) return;     
        if (HUDManager.Instance == null) return;
        // Set 0 gives a small shake and 1 or more a big one; errors from the HUD are ignored so a
        // shake cannot interrupt the caller.
        try { HUDManager.Instance.ShakeCamera(set >= 1 ? ScreenShakeType.Big : ScreenShakeType.Small); } catch { }
    }
}

//  ===== Ship sequences ======
internal partial class TruckController
{
    /// <summary>
    /// The 25 second limit ends the drop phase even if the wheels never report ground.
    /// </summary>
    internal void StartDrop() { _dropping = true; _dropUntil = Time.time + 25f; }
    private void DropStep()
    {
        if (!_dropping) return;
        // Landing counts once two wheels are grounded.
        int grounded = 0; foreach (var w in _wheels) if (w.wc.isGrounded) grounded++;
        if (grounded >= 2 || Time.time > _dropUntil)
        {
            _dropping = false;
            // The landing plays crash set 1 with 0.7 as its third argument and is sent
            // to other clients.
            PlayCrash(1, -1, 0.7f, true);
            return;
        }
        var v = _rb.velocity;
        // The fall speed is capped at 7 m/s downward, while horizontal speed is left as it is.
        if (v.y < -7f) v.y = -7f;
        _rb.velocity = v;
        // Each call removes 20% of the spin and turns the body 8% of the way toward level while
        // keeping its heading, so it lands upright.
        _rb.angularVelocity *= 0.8f;
        _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, Quaternion.Euler(0f, _rb.rotation.eulerAngles.y, 0f), 0.08f));
    }

    // Carried under the dropship
    internal void HangUnder(ItemDropship ds)
    {
        _carrier = ds;
        // The reflected field accessors are built on first use and reused on later calls.
        if (_untethered == null)
        {
            _untethered = AccessTools.FieldRefAccess<ItemDropship, bool>("untetheredVehicle");
            _delivering = AccessTools.FieldRefAccess<ItemDropship, bool>("deliveringVehicle");
        }
        // Kinematic so gravity and collisions do not fight the pose CarryStep sets each call.
        _rb.isKinematic = true;
    }

    /// <summary>
    /// Returns true while the truck is carried and its pose was set, false when there is no carrier
    /// or it has just let go.
    /// </summary>
    private bool CarryStep()
    {
        if (_carrier == null) return false;
        bool carried = false;
        // Any failure in the reflected reads leaves carried false, so the truck is released rather
        // than left stuck in the air.
        try { carried = _delivering(_carrier) && !_untethered(_carrier) && _carrier.deliverVehiclePoint != null; }
        catch { }
        if (!carried)
        {
            _carrier = null;
            _rb.isKinematic = false;
            // Speed is zeroed so the fall starts at rest under the ship, then StartDrop hands
            // control to DropStep.
            _rb.velocity = Vector3.zero; _rb.angularVelocity = Vector3.zero;
            StartDrop();
            Plugin.Log.LogInfo("The dropship let the HMMWV go.");
            return false;
        }
        var hook = _carrier.deliverVehiclePoint;
        // Re-applied each call in case something else turned physics back on while carried.
        if (!_rb.isKinematic) _rb.isKinematic = true;
        _rb.MovePosition(hook.position);
        _rb.MoveRotation(hook.rotation);
        // The transform is set as well as the body moves, so the truck is at the hang point in
        // this same frame and does not lag behind the ship.
        transform.SetPositionAndRotation(hook.position, hook.rotation);
        // The reported velocity stays zero while carried, since the truck is only following the
        // ship.
        AverageVelocity = Vector3.zero;
        return true;
    }

    // New game: remove a truck left over from another save
    internal static void RemoveForNewGame()
    {
        if (Current == null) return;
        Plugin.Log.LogInfo("A HMMWV from another game was still here: removed.");
        // Current is cleared after the destroy call so later code does not keep the old truck.
        GameObject.Destroy(Current.gameObject);
        Current = null;
    }

    internal void RestoreEngine(bool on)
    {
        // Nothing happens when the engine is already in the requested state, so the switch and
        // ignition are not run again.
        if (on == EngineOn) return;
        SwitchPos = on ? EngineSwitch.Start : EngineSwitch.Off;
        SetIgnition(on);
    }

    // Ship leaves with the local player in the HMMWV: take them home with us
    internal void BoardShipIfAboard()
    {
        var p = TruckDebugSpawner.LocalPlayer;
        if (p == null || p.isPlayerDead) return;
        // Only when the local player is seated or riding and the truck hangs on the magnet.
        if (!(_localSeat >= 0 || _riding) || !MagnetAttached) return;
        // A seated player leaves the seat first, then riding is cleared, so the player is not tied
        // to the truck any more when the flags mark them as in the elevator.
        if (_localSeat >= 0) ExitSeat(p);
        _riding = false;
        p.isInElevator = true;
        p.isInHangarShipRoom = false;
        Plugin.Log.LogInfo("Ship left with us in the HMMWV: moving into the ship.");
    }

    /// <summary>
    /// Returns the stored local pose on the magnet, the same pair AttachToMagnetNow takes.
    /// </summary>
    internal void GetMagnetPose(out Vector3 lp, out Quaternion lr) { lp = _magLocalPos; lr = _magLocalRot; }
    internal void AttachToMagnetNow(Vector3 lp, Quaternion lr)
    {
        // _magT is set to 1 after attaching so FollowMagnet places the truck at the end pose at
        // once instead of blending toward it.
        AttachToMagnet(lp, lr, true);
        _magT = 1f;     // remote clients: attach at the final pose
        FollowMagnet();
    }

    internal static void MagnetOnQuiet()    
    {
        var sor = StartOfRound.Instance;
        // Does nothing when there is no round or the magnet is already on.
        if (sor == null || sor.magnetOn) return;
        sor.magnetOn = true;
        try
        {
            // The lever's state fields are set by reflection and its SetInitialState method is
            // run, so the lever shows on to match the flag set above; any failure is only logged.
            if (sor.magnetLever != null)
            {
                var t = Traverse.Create(sor.magnetLever);
                t.Field("initialBoolState").SetValue(true);
                t.Field("setInitialState").SetValue(true);
                t.Method("SetInitialState").GetValue();
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Magnet lever: " + e.Message); }
    }

    internal void HurtOccupants(float speed, bool send)
    {
        // The message is sent before the local checks, so other clients hear of the crash even
        // when the local player is not in the truck.
        if (send) TruckNet.Send(TruckNet.Msg.CrashHurt, (ref FastBufferWriter w) => w.WriteValueSafe(speed), true);
        var p = TruckDebugSpawner.LocalPlayer;
        if (p == null || p.isPlayerDead) return;
        int dmg;
        // Seated players take 50 above 28 m/s, 20 above 24 m/s and 15 below: at 30 m/s 50, at 25
        // m/s 20, at 20 m/s 15; riders take 5 at any speed.
        if (_localSeat >= 0) dmg = speed > 28f ? 50 : speed > 24f ? 20 : 15;
        else if (_riding) dmg = 5;      // attached to the cabin
        else return;
        // Damage of 20 or more gives a big shake; 15 and 5 give a small one.
        HUDManager.Instance?.ShakeCamera(dmg >= 20 ? ScreenShakeType.Big : ScreenShakeType.Small);
        p.DamagePlayer(dmg, hasDamageSFX: true, callRPC: true, causeOfDeath: CauseOfDeath.Inertia, force: transform.up * 0.77f);
        Plugin.Log.LogInfo($"Crash at {speed:0.0} m/s: {dmg} damage.");
    }
}

internal partial class TruckController
{
    internal LightMode Lights { get; private set; } = LightMode.Service;
    internal bool ParkBrake { get; private set; }
    internal bool LowRange { get; private set; }
    internal bool WipersOn { get; private set; }
    internal bool RadioOn { get; private set; }

    private void RegisterFeaturePart(string name, Transform t)
    {
        // Each part name is offered to the hatch, trunk and panel registrars first, then matched
        // here, so one name can serve several features.
        RegisterHatchPart(name, t);
        RegisterTrunkPart(name, t);
        RegisterPanelPart(name, t);
        switch (name)
        {
            case "Ctrl_TransferLever":
                _transferLever = t;
                // A grip child 0.18 up the lever gives the hand a target on the handle instead of
                // at the lever's pivot.
                _transferGrip = new GameObject("Grip").transform;
                _transferGrip.SetParent(t, false);
                _transferGrip.localPosition = new Vector3(0f, 0.18f, 0f);
                break;
            // Rest poses are saved because the wiper and park brake animations apply offsets on
            // top of them.
            case "Ctrl_WiperL": _wiperL = t; _wiperLRest = t.localRotation; break;
            case "Ctrl_WiperR": _wiperR = t; _wiperRRest = t.localRotation; break;
            case "Ctrl_WiperKnob": _wiperKnob = t; break;
            case "Ctrl_ParkBrake": _parkBrake = t; _parkBrakeRest = t.localPosition; break;
            case "Ctrl_SpeedNeedle": _speedNeedle = t; break;
        }
    }

    private void BuildFeatures()
    {
        // horn and radio sounds come from the vehicle's audio sources
        var vc = _tune.Vc;
        // The horn loops so it sounds as long as the key is held.
        _hornAudio = MakeAudio(gameObject, vc != null ? vc.hornAudio : null, loop: true);
        if (vc != null && vc.hornAudio != null) _hornAudio.clip = vc.hornAudio.clip;
        _hornAudio.maxDistance = 60f;
        _radioAudio = MakeAudio(gameObject, vc != null ? vc.radioAudio : null, loop: false);
        _radioAudio.spatialBlend = 1f;
        _radioAudio.rolloffMode = AudioRolloffMode.Linear;
        // Linear rolloff with a 26 m maximum makes the radio fade out fully at that distance.
        _radioAudio.minDistance = 2.5f;
        _radioAudio.maxDistance = 26f;      
        _radioAudio.spread = 0f;
        // BuildRadio runs after _radioAudio exists, since it sets that source to loop and hands it
        // to the proxy.
        BuildRadio();
        if (_headlights != null)
        {
            // Base intensity and range are stored once so blackout dimming scales from these
            // values each time and does not compound.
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
    /// The switch cycles Off, Service, Blackout, then back to Off.
    /// </summary>
    private void CycleLights() { LeftHandTo(_lightSwitch); SetLightMode(Lights == LightMode.Off ? LightMode.Service : Lights == LightMode.Service ? LightMode.Blackout : LightMode.Off); }

    internal void SetLightMode(LightMode mode)
    {
        // A repeated mode is ignored, so the toggle sound and the log entry only occur on a real
        // change.
        if (mode == Lights) return;
        Lights = mode;
        if (_headlights != null) _headlights.SetActive(HeadlightsOn);
        if (_headLights != null) for (int i = 0; i < _headLights.Length; i++)
        {
            if (_headLights[i] == null) continue;
            bool dim = Lights == LightMode.Blackout;
            // Blackout keeps the lamps on at 5% of their base intensity, with range scaled by
            // 0.35; the other modes restore the base values.
            _headLights[i].intensity = _headIntensity[i] * (dim ? 0.05f : 1f);
            _headLights[i].range = _headRange[i] * (dim ? 0.35f : 1f);
        }
        var vc = _tune.Vc;
        if (vc != null && vc.headlightsToggleSFX != null) _oneShotAudio.PlayOneShot(vc.headlightsToggleSFX);
        Plugin.Log.LogInfo($"Light switch -> {Lights}");
    }

    private void ToggleParkBrake()      { LeftHandTo(_parkBrake); ParkBrake = !ParkBrake; PlayGearSound(); }
    private void ToggleTransfer()       { RightHandTo(_transferGrip != null ? _transferGrip : _transferLever); LowRange = !LowRange; PlayGearSound(); Plugin.Log.LogInfo("Transfer case -> " + (LowRange ? "L" : "H")); }
    /// <summary>
    /// The knob sound plays on the driver's movement audio only when there is a driver.
    /// </summary>
    private void ToggleWipers()         { LeftHandTo(_wiperKnob); WipersOn = !WipersOn; var vc = _tune.Vc; if (vc != null && vc.twistKey != null && Driver != null) Driver.movementAudio.PlayOneShot(vc.twistKey, 0.6f); }

    int _radioPending = -1;
    int _lastSong = -1;
    float _radioPendingTime = -1f, _radioPendingAt;

    internal VehicleController RadioProxy { get; private set; }
    /// <summary>
    /// Keeps the proxy's radio-on field equal to ours; does nothing when the proxy or the reflected
    /// field is missing.
    /// </summary>
    private void ProxyRadioOn(bool on) { if (RadioProxy != null && _fRadioOn != null) _fRadioOn.SetValue(RadioProxy, on); }

    private AudioClip[] Stations => _tune.Vc != null ? _tune.Vc.radioClips : null;
    private void BuildRadio()
    {
        var vc = _tune.Vc;
        _radioInterf = MakeAudio(gameObject, vc != null ? vc.radioInterference : null, loop: true);
        if (vc != null && vc.radioInterference != null) _radioInterf.clip = vc.radioInterference.clip;
        _radioInterf.spatialBlend = 1f;
        _radioInterf.rolloffMode = AudioRolloffMode.Linear;
        _radioInterf.minDistance = 2.5f;
        _radioInterf.maxDistance = 26f;
        _radioInterf.spread = 0f;       
        _radioInterf.volume = 0f;        
        _radioAudio.loop = true;
        if (vc != null) _sigTurb = vc.radioSignalTurbulence;
        var st = Stations;
        // Starts on a random station; with no clips the index is 0 and clip selection is skipped
        // later.
        _curStation = st != null && st.Length > 0 ? UnityEngine.Random.Range(0, st.Length) : 0;

        // keep proxy VehicleController("off") under TubeTvCompat handling
        try
        {
            // The proxy is made on an inactive object with the component disabled, so it holds the
            // radio sources and clips without running its own vehicle logic.
            var go = new GameObject("GJ_HMMWV_RadioProxy");
            go.SetActive(false);
            go.transform.position = transform.position;
            RadioProxy = go.AddComponent<VehicleController>();
            RadioProxy.enabled = false;       
            RadioProxy.radioAudio = _radioAudio;
            RadioProxy.radioInterference = _radioInterf;
            RadioProxy.radioClips = st;
            ProxyRadioOn(false);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Radio stand-in: " + e.Message); }
        TubeTvCompat.TryPatch();
    }

    private void SetStationClip(bool setClip)
    {
        var st = Stations;               
        // The modulo keeps the index in range if the station list is shorter than the stored
        // index.
        if (setClip && st != null && st.Length > 0) _radioAudio.clip = st[_curStation % st.Length];
    }

    /// <summary>
    /// After switching, the new state, station and playback time are sent so other clients can play
    /// the same song from the same point. With songs beside the plugin, turning on plays the next
    /// one (the first time a random one) through SetRadio, which sends it.
    /// </summary>
    private void ToggleRadio()
    {
        if (!RadioOn && RadioSongs.Count > 0) { SetRadio(true, 100 + (_lastSong < 0 ? UnityEngine.Random.Range(0, RadioSongs.Count) : _lastSong + 1), 0f, true); return; }
        SetRadioLocal(!RadioOn, true); var vc = _tune.Vc; if (vc != null && vc.headlightsToggleSFX != null) _oneShotAudio.PlayOneShot(vc.headlightsToggleSFX, 0.6f); TruckNet.SendRadio(RadioOn, _curStation, _radioAudio.time);
    }

    private void NextSong()
    {
        // With songs beside the plugin they take the stations' place: SetRadio plays the next one,
        // turning the radio on if it was off, and sends it.
        if (RadioSongs.Count > 0) { SetRadio(true, 101 + _lastSong, 0f, true); return; }
        var st = Stations; if (st == null || st.Length == 0) return;
        // Turning on without setting a clip here leaves the station change below to pick the clip
        // once.
        if (!RadioOn) SetRadioLocal(true, false); // turns on with the current Station
        _curStation = (_curStation + 1) % st.Length;
        _radioAudio.clip = st[_curStation];
        // The song resumes at the running song time wrapped to the clip length, as if the station
        // had kept playing: 200 s of song time on a 180 s clip starts at 20 s; the clamp keeps it
        // between 0.01 s and 0.1 s before the end.
        _radioAudio.time = Mathf.Clamp(_songTime % _radioAudio.clip.length, 0.01f, _radioAudio.clip.length - 0.1f);
        _radioAudio.Play();
        int q = Mathf.RoundToInt(_sigQ);
        // Changing station also changes the signal: quality 0 jumps to 3, 1 to 2, and 2 or 3 to 1,
        // each with a new dropout threshold.
        if (q == 3) { _sigQ = 1f; _sigThr = 10f; }      
        else if (q == 0) { _sigQ = 3f; _sigThr = 90f; }       
        else if (q == 1) { _sigQ = 2f; _sigThr = 70f; }       
        else if (q == 2) { _sigQ = 1f; _sigThr = 30f; }
        var vc = _tune.Vc; if (vc != null && vc.headlightsToggleSFX != null) _oneShotAudio.PlayOneShot(vc.headlightsToggleSFX, 0.4f);
        TruckNet.SendRadio(true, _curStation, _radioAudio.time);
        // The new quality is sent even if it rounds to the value last sent.
        SendSignal(force: true);
    }

    private void SetRadioLocal(bool on, bool setClip)
    {
        RadioOn = on;
        ProxyRadioOn(on);                
        if (on) { SetStationClip(setClip); if (_radioAudio.clip != null) _radioAudio.Play(); _radioInterf.Play(); }
        else { _radioAudio.Stop(); _radioInterf.Stop(); }
    }

    internal void SetRadio(bool on, int clip, float time, bool send)
    {
        // Clips 100 and up are the songs beside the plugin, 100+i song i wrapped to their count. A
        // song RadioSongs rejected is skipped for the next one; with none left, 100+i is stock clip i.
        int n = RadioSongs.Count, song = -1;
        for (int k = 0; on && clip >= 100 && song < 0 && k < n; k++) if (!RadioSongs.HasFailed((clip - 100 + k) % n)) song = (clip - 100 + k) % n;
        if (clip >= 100 && song < 0) clip -= 100;
        // A negative clip index keeps the current station; others wrap to the station count.
        var st = Stations; if (song < 0 && clip >= 0 && st != null && st.Length > 0) _curStation = clip % st.Length;
        bool was = RadioOn;
        // Any new radio call cancels a song that was still waiting to load. A song plays once (then
        // UpdateRadio plays the next), a station loops.
        _radioPending = -1;
        _radioAudio.loop = song < 0;
        SetRadioLocal(on, song < 0);
        AudioClip c = song >= 0 ? RadioSongs.Get(song) : null;
        if (song >= 0) _lastSong = song;
        // The song is still loading. Wait for it instead of starting silent.
        if (song >= 0 && c == null)
        {
            _radioPending = 100 + song;
            _radioPendingTime = time;
            _radioPendingAt = Time.time;
            _radioAudio.Stop();
        }
        else if (c != null) { _radioAudio.clip = c; _radioAudio.volume = 0.55f; _radioAudio.Play(); }
        // The received time is clamped to the clip, leaving 0.1 s before its end.
        if (on && _radioAudio.clip != null && _radioPending < 0) _radioAudio.time = Mathf.Clamp(time, 0f, Mathf.Max(0f, _radioAudio.clip.length - 0.1f));
        var vc = _tune.Vc;
        // The switch sound plays only when the on state really changes, so repeated updates stay
        // silent.
        if (was != on && vc != null && vc.headlightsToggleSFX != null) _oneShotAudio.PlayOneShot(vc.headlightsToggleSFX, 0.6f);

        // Callers applying state that came from the network can pass false so it is not sent back.
        if (send) TruckNet.SendRadio(RadioOn, song >= 0 ? 100 + song : _curStation, song >= 0 ? time : _radioAudio.time);
    }

    // Song isn't loaded yet. Take it when it arrives; skip it if it never does.
    private void UpdateRadioPending()
    {
        if (_radioPending < 0) return;
        // Turning the radio off during the wait drops the pending song.
        if (!RadioOn) { _radioPending = -1; return; }
        int n = RadioSongs.Count;
        int s = n > 0 ? (_radioPending - 100) % n : -1;
        // A song RadioSongs rejected (or none to load) is skipped: SetRadio takes the next one.
        if (s < 0 || RadioSongs.HasFailed(s)) { SetRadio(true, _radioPending + 1, 0f, false); return; }
        AudioClip c = RadioSongs.Get(s);
        // Still loading: try again next frame.
        if (c == null) return;
        _radioPending = -1;
        _radioAudio.clip = c;
        // The start time moves on by however long the load took. For example, a song asked for
        // at 10 s that arrives 3 s later starts at 13 s.
        _radioAudio.time = Mathf.Clamp(_radioPendingTime + (Time.time - _radioPendingAt), 0f, Mathf.Max(0f, c.length - 1f));
        _radioAudio.volume = 0.55f;
        _radioAudio.Play();
    }

    /// <summary>
    /// Quality from the network is clamped to 0 to 3 so it always indexes the volume tables in
    /// UpdateRadio.
    /// </summary>
    internal void NetRadioSignal(int q) => _sigQ = Mathf.Clamp(q, 0, 3);

    private void SendSignal(bool force = false)
    {
        int q = Mathf.RoundToInt(_sigQ);
        // Unless forced, only a change in the rounded quality is sent, which limits traffic to
        // real steps.
        if (!force && q == _sentSig) return;
        _sentSig = q;
        TruckNet.Send(TruckNet.Msg.RadioSignal, (ref FastBufferWriter w) => w.WriteValueSafe(q), true);
    }

    private void UpdateRadio()
    {
        float dt = Time.deltaTime;
        // Song time advances only after the radio has been on once, and keeps advancing while it
        // is off, so NextSong resumes later in the song.
        if (_radioUsedBefore) _songTime += dt;        // song position keeps ticking
        ProxyRadioOn(RadioOn);            
        UpdateRadioPending();
        if (!RadioOn || _radioAudio == null) return;  
        // When a song ends on the physics owner, the next one plays and is sent (see SetRadio).
        if (!_radioAudio.loop && !_radioAudio.isPlaying && _radioPending < 0 && IsPhysicsOwner) SetRadio(true, 101 + _lastSong, 0f, true);
        if (!_radioAudio.isPlaying && _radioAudio.clip != null && _radioPending < 0) _radioAudio.Play();
        _radioUsedBefore = true;
        // Signal: the physics owner drives random dropouts and sends the quality to the others
        if (IsPhysicsOwner)
        {
            // The factor (1.5 minus quality) is positive below quality 1.5 and negative above: at
            // quality 0 the threshold rises by up to about 268 times _sigTurb per second, at
            // quality 3 it falls by the same amount.
            float bump = UnityEngine.Random.Range(0, 180) * (3f - _sigQ - 1.5f) * _sigTurb;
            _sigThr = Mathf.Clamp(_sigThr + dt * bump, 0f, 100f);
            // While the threshold is above 0 the quality falls by 1 per second; at 0 it rises by 1
            // per second, both within 0 to 3.
            _sigQ = _sigThr > 0f ? Mathf.Clamp(_sigQ - dt, 0f, 3f) : Mathf.Clamp(_sigQ + dt, 0f, 3f);
            if (Time.realtimeSinceStartup - _sigChangeAt > 0.3f)        // at most every 0.3s
            {
                _sigChangeAt = Time.realtimeSinceStartup;
                // Below quality 1.2 there is a 6% chance per check to jump up 1.5 steps, and the
                // threshold is raised by 30.
                if (_sigQ < 1.2f && UnityEngine.Random.Range(0, 100) < 6) { _sigQ = Mathf.Min(_sigQ + 1.5f, 3f); _sigThr = Mathf.Min(_sigThr + 30f, 100f); }       // interference handoff
                SendSignal();
            }
        }
        // Every client, owner or not, sets volumes from the rounded quality: 0 gives radio 0.4
        // with full interference, 3 gives full radio with no interference.
        int q = Mathf.Clamp(Mathf.RoundToInt(_sigQ), 0, 3);
        float[] vol = { 0.4f, 0.6f, 0.85f, 1f }, interfVol = { 1f, 0.8f, 0.4f, 0f };
        // Lerp at 2 times dt eases the volume over about half a second instead of stepping.
        _radioAudio.volume = Mathf.Lerp(_radioAudio.volume, vol[q], 2f * dt);
        _radioInterf.volume = Mathf.Lerp(_radioInterf.volume, interfVol[q], 2f * dt);
    }

    private void HornDown()
    {
        _hornHeld = true;
        // Play only when not already playing, so a held key does not restart the loop.
        if (_hornAudio.clip != null && !_hornAudio.isPlaying) _hornAudio.Play();
    }
    private void HornUp() { _hornHeld = false; _hornAudio.Stop(); }

    private void RightHandTo(Transform t)
    {
        if (t == null) return;
        _rightHandTarget = t;
        // The key picks the hold time from HandTuner: "Transfer" for the lever or its grip,
        // "Hatch" for the hatch handle, null for anything else.
        _rightHandKey = t == _transferGrip || t == _transferLever ? "Transfer" : t == _hatchHandle ? "Hatch" : null;
        _rightHandStart = Time.time;
        _rightHandUntil = Time.time + HandTuner.Hold(_rightHandKey);
    }

    private void UpdateFeatures()
    {
        float dt = Time.deltaTime;
        UpdateHatch();
        UpdateLamps();
        UpdateEngineNoise();
        // wipers: swing while on, return to rest when off
        if (WipersOn)
        {
            // One full sweep takes 1.8 s; the angle swings between +90 and -90 degrees.
            _wiperPhase += dt * Mathf.PI * 2f / 1.8f;
            _wiperAngle = Mathf.Cos(_wiperPhase) * 90f;
        }
        else
        {
            // When switched off the wipers return to 90 degrees at 160 degrees per second, and the
            // phase resets at rest so the next start at cos(0) begins from the rest angle without
            // a jump.
            _wiperAngle = Mathf.MoveTowards(_wiperAngle, 90f, 160f * dt);
            if (_wiperAngle >= 89.9f) _wiperPhase = 0f;
        }
        if (_wiperL != null) _wiperL.localRotation = Quaternion.AngleAxis(_wiperAngle, WindshieldAxis) * _wiperLRest;
        if (_wiperR != null) _wiperR.localRotation = Quaternion.AngleAxis(_wiperAngle, WindshieldAxis) * _wiperRRest;
        if (_wiperKnob != null) _wiperKnob.localRotation = Quaternion.AngleAxis(WipersOn ? -60f : 0f, PanelAxis);
        // speed needle: 2.237 mph per m/s
        float mph = (_rb != null ? _rb.velocity.magnitude : 0f) * 2.237f;
        // The needle is smoothed toward the speed, capped at 62 mph.
        _needleMph = Mathf.Lerp(_needleMph, Mathf.Clamp(mph, 0f, 62f), Mathf.Clamp01(dt * 6f));
        if (_speedNeedle != null)
            _speedNeedle.localRotation = Quaternion.AngleAxis(120f - 240f * (_needleMph / 60f), PanelAxis);
        // transfer case lever
        _transferAnim = Mathf.MoveTowards(_transferAnim, LowRange ? 1f : 0f, dt * 5f);
        if (_transferLever != null) _transferLever.localRotation = Quaternion.Euler(Mathf.Lerp(0f, -35f, _transferAnim), 0f, 0f);
        // park brake lever
        _parkAnim = Mathf.MoveTowards(_parkAnim, ParkBrake ? 1f : 0f, dt * 6f);
        // The handle slides 0.06 back along its local z when set, over about 0.17 s.
        if (_parkBrake != null) _parkBrake.localPosition = _parkBrakeRest + new Vector3(0f, 0f, -0.06f * _parkAnim);
        UpdateRadio();
        // safety: KeyUp may be missed when leaving the seat
        if (_hornHeld && !_hornFromNet) { if (Driver == null || !LocalIsDriver) HornUp(); }
    }

    // ===== Drivetrain =====
    //  transfer case / park brake / top speed / reverse limit
    private void ApplyDrivetrainFeatures(ref float motor, ref float brake)
    {
        // The park brake holds at least 3000 brake force, whatever the pedal gives.
        if (ParkBrake) brake = Mathf.Max(brake, 3000f);
        float fwdSpeed = Vector3.Dot(_rb.velocity, transform.forward);
        float cap = Mathf.Max(5f, Plugin.TopSpeed.Value);
        // Forward drive tapers to zero over the last 12% of the top speed, which is at least 5:
        // with a cap of 20 m/s the band is 2.4, so at 19 m/s drive is 0.42 and at 20 it is 0.
        if (motor > 0f && fwdSpeed > 0f) motor *= Mathf.Clamp01((cap - fwdSpeed) / (cap * 0.12f));
        // The 1.35 boost is applied after the taper, so near the top speed it scales an already
        // reduced drive.
        if (motor > 0f && fwdSpeed > 10f && !LowRange) motor *= 1.35f;   // high range at speed: extra pull
        // Reverse drive is full up to 6 m/s backward and fades to zero at 8: at -7 m/s it is
        // halved.
        if (motor < 0f && fwdSpeed < 0f) motor *= Mathf.Clamp01((8f + fwdSpeed) / 2f);
        if (Time.time < _treeSlowUntil && motor > 0f) motor *= 0.25f;   // wooded ground slows the drive
        if (LowRange)
        {
            motor *= 1.9f;
            // Above 8.5 m/s drive is cut only when it pushes in the direction of travel, so
            // reversing against the motion can still slow the truck.
            if (_rb.velocity.magnitude > 8.5f && Mathf.Sign(motor) == Mathf.Sign(Vector3.Dot(_rb.velocity, transform.forward)))
                motor = 0f;     // low range: no drive above 8.5 m/s
        }
    }

    // Hide the gunner's held item meshes
    private void HideGunnerItem()
    {
        int gi = GunnerSeat;
        // With no gunner seat, or nobody in it, nothing is hidden.
        var gunner = gi >= 0 ? _seats[gi].Occupant : null;
        var item = gunner != null ? gunner.currentlyHeldObjectServer : null;
        if (item != _gunnerHidden)
        {
            // When the gunner's held item changes, the previous item's meshes are shown again
            // unless it has been pocketed or deactivated.
            if (_gunnerHidden != null && !_gunnerHidden.isPocketed && !_gunnerHidden.deactivated) { try { _gunnerHidden.EnableItemMeshes(true); } catch { } }
            _gunnerHidden = item;
        }
        // The current item is hidden again on each call.
        if (item != null) { try { item.EnableItemMeshes(false); } catch { } }
    }

    // is there a grabbable item under the crosshair
    private bool ItemUnderAim(PlayerControllerB p, Transform cam, out float dist)
    {
        dist = float.MaxValue;
        int mask = 64;   // default; read the player's interact mask when available
        // A failed read of the interact mask keeps the default.
        try { if (FInteractMask != null) mask = (int)FInteractMask.GetValue(p); } catch { }
        int n = Physics.RaycastNonAlloc(cam.position, cam.forward, ItemBuf, p.grabDistance,
            mask, QueryTriggerInteraction.Collide);
        // RaycastNonAlloc returns hits in no set order, so the loop keeps the smallest distance
        // among free grabbable items.
        for (int i = 0; i < n; i++)
        {
            var g = ItemBuf[i].collider != null ? ItemBuf[i].collider.GetComponentInParent<GrabbableObject>() : null;
            // Items that are held, belong to a player, cannot be grabbed or are deactivated are
            // skipped.
            if (g == null || g.isHeld || g.playerHeldBy != null || !g.grabbable || g.deactivated) continue;
            if (ItemBuf[i].distance < dist) dist = ItemBuf[i].distance;
        }
        return dist < float.MaxValue;
    }

    // Driver animator params: setting non-existent params logs errors every call
    private static void SetAnimBool(Animator a, string name, bool v)
    {
        if (a == null || string.IsNullOrEmpty(name)) return;
        // The bool parameter names of each animator are read once and cached; a failed read leaves
        // an empty set, so that animator is never set.
        if (!AnimParams.TryGetValue(a, out var set))
        {
            set = new HashSet<string>();
            try { foreach (var p in a.parameters) if (p.type == AnimatorControllerParameterType.Bool) set.Add(p.name); } catch { }
            AnimParams[a] = set;
        }
        // Names the animator lacks are silently skipped.
        if (set.Contains(name)) a.SetBool(name, v);
    }
}
