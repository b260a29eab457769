/*
 * Runs the truck's ignition sequence, engine and rolling sounds, dashboard visuals and the noise
 * creatures can hear. The engine key steps Off→Run, which starts the glow-plug wait, and then
 * Run→Start through the Crank coroutine, which calls SetIgnition only if the WAIT lamp was already
 * out when the key was pressed. The update methods step by Time.deltaTime and read the shared
 * EngineOn, SwitchPos and _engineRpm01 state. UpdateAudio eases the rev value toward speed and
 * throttle, and UpdateEngineNoise turns those revs into audible-noise pulses. _crankCo blocks
 * overlapping presses, and _wasCranking carries the catch burst from the crank to the next noise
 * update.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck;

internal partial class TruckController
{
    /// <summary>
    /// Makes the source fully 3D with linear falloff up to max, 32 by default. minDistance is only
    /// ever lowered, to at most 4, so a source with a tighter value keeps it. A null source is
    /// ignored.
    /// </summary>
    internal static void NearOnly(AudioSource a, float max = 32f)
    {
        if (a == null) return;
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = Mathf.Min(a.minDistance, 4f);
        a.maxDistance = max;
    }

    /// <summary>
    /// Adds a source that does not play on awake, with 3D defaults: linear rolloff from 4 to 40 and
    /// no doppler. A template's mixer group, spatial settings, priority and volume then override
    /// those defaults.
    /// </summary>
    private static AudioSource MakeAudio(GameObject host, AudioSource template, bool loop)
    {
        var a = host.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.loop = loop;
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 4f;
        a.maxDistance = 40f;
        a.dopplerLevel = 0f;
        if (template != null)
        {
            a.outputAudioMixerGroup = template.outputAudioMixerGroup;
            a.spatialBlend = template.spatialBlend;
            a.rolloffMode = template.rolloffMode;
            a.minDistance = template.minDistance;
            a.maxDistance = template.maxDistance;
            a.dopplerLevel = template.dopplerLevel;
            a.spread = template.spread;
            a.priority = template.priority;
            // The rolloff curve is copied only when the template uses Custom rolloff; the other
            // modes use their built-in curves.
            if (template.rolloffMode == AudioRolloffMode.Custom)
                a.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                    template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            a.volume = template.volume;
        }
        return a;
    }

    // ---------------- Engine on/off ----------------

    internal string EngineSwitchTip()
    {
        // The checks run in priority order: a running engine offers STOP, an Off selector offers
        // RUN, then a crank in progress, then the glow wait, and only after all of these START.
        if (EngineOn) return Lang.T("ENG STOP : [E]", "엔진 정지 : [E]");
        if (SwitchPos == EngineSwitch.Off)
            return Lang.T("Switch to RUN : [E]", "RUN으로 돌리기 : [E]");
        if (_crankCo != null) return Lang.T("Starting...", "시동 거는 중...");
        if (WaitLampOn) return Lang.T("WAIT TO START...", "예열 중... 기다리세요");
        return Lang.T("START : [E]", "시동 : [E]");
    }

    // One key, three moments: ENG STOP kills the engine, OFF→RUN arms the ignition and starts
    // the glow wait, RUN→START cranks. START while the WAIT lamp is still burning does nothing.
    private void OnEngineSwitch()
    {
        // A press during a crank is dropped, not queued, and only the local driver of an intact
        // truck can use the switch.
        if (!LocalIsDriver || _crankCo != null || Destroyed) return;
        LeftHandTo(_ignition);
        var vc = _tune.Vc;
        if (EngineOn)
        {
            // The key goes to Stop rather than Off, so the next press skips the Off→Run step and
            // goes straight to Crank.
            SwitchPos = EngineSwitch.Stop;
            SetIgnition(false);
            PlayClick(vc != null ? vc.removeKey : null);
            return;
        }
        if (SwitchPos == EngineSwitch.Off)
        {
            SwitchPos = EngineSwitch.Run;
            // _glowUntil marks the end of the glow wait, GlowPlugTime seconds after this press.
            _glowUntil = Time.time + GlowPlugTime;
            PlayClick(vc != null ? vc.twistKey : null);
            return;
        }
        // warm is fixed when the key is pressed: a press during the glow wait runs a cold crank,
        // which leaves the engine off.
        _crankCo = StartCoroutine(Crank(!WaitLampOn));
    }

    private void PlayClick(AudioClip c)
    {
        // Clicks play on the driver's movementAudio, so they sound from the player rather than the
        // truck. Nothing plays if the clip, the driver or that source is missing.
        var p = Driver;
        if (c != null && p != null && p.movementAudio != null) p.movementAudio.PlayOneShot(c);
    }

    /// <summary>
    /// Shows START for 0.35 s and then returns to RUN. Only a warm crank
    /// turns the ignition on; a cold one just logs. Clearing _crankCo at the end lets the next
    /// press through.
    /// </summary>
    private IEnumerator Crank(bool warm)
    {
        var vc = _tune.Vc;
        SwitchPos = EngineSwitch.Start;
        PlayClick(vc != null ? vc.twistKey : null);
        // The key stood at START with the engine off, so the next UpdateEngineNoise sends the catch burst.
        if (warm) { _wasCranking = true; SetIgnition(true); }
        else Plugin.Log.LogInfo("START while the WAIT lamp was still on: nothing happens, wait for the lamp.");
        yield return new WaitForSeconds(0.35f);
        SwitchPos = EngineSwitch.Run; // the selector snaps back on release, the ignition stays on
        _crankCo = null;
    }

    /// <summary>
    /// The glow loop is built the first time it is wanted, with engineAudio1 as its template. After
    /// that it is only started or stopped when the wanted state changes.
    /// </summary>
    private void UpdateGlowSound()
    {
        var vc = _tune != null ? _tune.Vc : null;
        bool want = WaitLampOn && vc != null && vc.engineRev != null;
        if (want && _glowAudio == null)
        {
            _glowAudio = MakeAudio(gameObject, vc.engineAudio1, true);
            _glowAudio.clip = vc.engineRev;
            _glowAudio.loop = true;
            // Set after MakeAudio copies the template volume, so 0.7 wins; NearOnly below then
            // caps the range at 32.
            _glowAudio.volume = 0.7f;
            NearOnly(_glowAudio);
        }
        if (_glowAudio == null) return;
        if (want && !_glowAudio.isPlaying) _glowAudio.Play();
        else if (!want && _glowAudio.isPlaying) _glowAudio.Stop();
    }

    /// <summary>
    /// Stops a crank in progress before its own snap-back can run. The engine source is silenced
    /// only if the engine never caught, and the selector returns to Run. Without a crank this does
    /// nothing.
    /// </summary>
    private void CancelTryIgnition()
    {
        if (_crankCo == null) return;
        StopCoroutine(_crankCo);
        _crankCo = null;
        if (!EngineOn) _engineAudio.Stop();
        SwitchPos = EngineSwitch.Run;
    }

    private void SetIgnition(bool on)
    {
        var vc = _tune.Vc;
        // Asking for the current state returns early, so the start clip and run loop restart only
        // on a real change.
        if (on == EngineOn) return;
        EngineOn = on;
        if (on)
        {
            if (vc != null && vc.engineStartSuccessful != null)
                _engineAudio.PlayOneShot(vc.engineStartSuccessful);
            if (vc != null && vc.engineRun != null)
            {
                _engineAudio.clip = vc.engineRun;
                _engineAudio.loop = true;
                _engineAudio.Play();
            }
            Plugin.Log.LogInfo("Engine started.");
        }
        else
        {
            _engineAudio.Stop();
            Plugin.Log.LogInfo("Engine off.");
        }

        // On both start and stop the local driver's car animation integer is reset to 0.
        var p = Driver;
        if (p != null && p.playerBodyAnimator != null && LocalIsDriver)
            p.playerBodyAnimator.SetInteger("SA_CarAnim", 0);
    }

    // ---------------- Dashboard buttons ----------------

    // Every dashboard action goes through LeftHandTo, so the hand reaches for the control.
    private void LeftHandTo(Transform t)
    {
        // A null target leaves the previous reach in place. The key tells HandTuner.Hold how long
        // the hand stays on the control, and any other transform gets a null key.
        if (t == null) return;
        _leftHandTarget = t;
        _leftHandKey = t == _ignition ? "Ignition"
            : t == _lightSwitch ? "Lights"
            : t == _parkBrake ? "ParkBrake"
            : t == _wiperKnob ? "Wipers" : null;
        _leftHandStart = Time.time;
        _leftHandUntil = Time.time + HandTuner.Hold(_leftHandKey);
    }

    private void UpdateSwitchVisual()
    {
        UpdateGlowSound();
        // The selector rotates around the panel's axis, not around Z.
        float target = SwitchPos == EngineSwitch.Start ? 60f : SwitchPos == EngineSwitch.Run ? 0f : -60f;
        _knobAngle = Mathf.MoveTowards(_knobAngle, target, 400f * Time.deltaTime);
        if (_ignition != null) _ignition.localRotation = Quaternion.AngleAxis(-_knobAngle, PanelAxis);
        if (_lightSwitch != null)
            _lightSwitch.localRotation = Quaternion.AngleAxis(
                -(Lights == LightMode.Service ? 35f : Lights == LightMode.Blackout ? 70f : 0f), PanelAxis);
        // The panel backlight comes on with the ignition, dimmed in blackout.
        float targetLit = (SwitchPos != EngineSwitch.Off || EngineOn)
            ? (Lights == LightMode.Blackout ? 0.35f : 1f) : 0f;
        // The level fades at 3 per second. A negative stored level is treated as 0, so the
        // Approximately check below still does one material pass even when the target is 0.
        float lvl = Mathf.MoveTowards(Mathf.Max(_panelLevel, 0f), targetLit, Time.deltaTime * 3f);
        if (!Mathf.Approximately(lvl, _panelLevel))
        {
            _panelLevel = lvl;
            // Brightness runs from 15% to 100% of the base colour, times DashGlow. In blackout the
            // level is 0.35, which gives Lerp(0.15, 1, 0.35) ≈ 0.45 of the base.
            for (int i = 0; i < _panelMats.Count; i++)
                _panelMats[i].SetColor("_UnlitColor", _panelBase[i] * Mathf.Lerp(0.15f, 1f, lvl) * Plugin.DashGlow.Value);
            // The lit set is a swap of shared materials, done only when the panel crosses the
            // line either way.
            bool glow = lvl > 0.01f && Plugin.DashGlow.Value > 0f;
            if (glow != _panelOn)
            {
                _panelOn = glow;
                foreach (var pr in _panelRenderers)
                    if (pr.r != null) pr.r.sharedMaterials = glow ? pr.litMats : pr.baseMats;
            }
        }

        // The ENG WAIT lamp swaps between its lit and dark material.
        if (_waitLampRenderer != null && _lampOn != null)
        {
            var lampMat = WaitLampOn ? _lampOn : _lampOff;
            // The material is assigned only when it differs, so no change is written on frames
            // where the lamp state is the same.
            if (_waitLampRenderer.sharedMaterial != lampMat) _waitLampRenderer.sharedMaterial = lampMat;
        }
    }

    private void PlayGearSound()
    {
        var vc = _tune.Vc;
        if (vc == null) return;
        var clips = vc.gearStickAudios;
        // The integer Random.Range excludes its upper bound, so any index in the array can be
        // picked.
        if (clips != null && clips.Length > 0)
            _oneShotAudio.PlayOneShot(clips[Random.Range(0, clips.Length)]);
    }

    // ---------------- Sounds ----------------

    private void UpdateAudio()
    {
        if (_engineAudio == null) return;
        float vel = _rb != null ? _rb.velocity.magnitude : 0f;
        // rev = speed + throttle.
        if (EngineOn)
        {
            // Speed adds up to 0.75, reaching it at 18 units/s, and throttle adds up to 0.25. For
            // example, speed 9 with throttle 0.4 gives 0.375 + 0.1 = 0.475.
            float rev = Mathf.Clamp01(vel / 18f) * 0.75f + _throttle * 0.25f;
            // Revs move at 1.2 per second, so going from 0 to full takes about 0.83 s.
            _engineRpm01 = Mathf.MoveTowards(_engineRpm01, rev, Time.deltaTime * 1.2f);
            // Pitch and volume follow the revs only while the run loop is playing.
            if (_engineAudio.clip == _tune.Vc?.engineRun || _tune.Vc == null)
            {
                // At 0.475 revs, pitch is 0.85 + 0.8 × 0.475 ≈ 1.23 and volume is about 0.74.
                _engineAudio.pitch = Mathf.Lerp(0.85f, 1.65f, _engineRpm01);
                _engineAudio.volume = Mathf.Lerp(0.55f, 0.95f, _engineRpm01);
            }
        }
        else
        {
            // Revs drop to 0 at once when the engine is off, so a restart climbs from idle.
            _engineRpm01 = 0f;
        }

        if (_rollingAudio != null && _rollingAudio.clip != null)
        {
            bool grounded = false;
            // The rolling sound is heard only while at least one wheel is on the ground.
            foreach (var (wc, _) in _wheels) if (wc.isGrounded) { grounded = true; break; }
            // Volume starts above 1 unit/s and reaches its full 0.8 at 15. At speed 8 it is 7/14 ×
            // 0.8 = 0.4.
            float want = grounded ? Mathf.Clamp01((vel - 1f) / 14f) * 0.8f : 0f;
            _rollingAudio.volume = Mathf.MoveTowards(_rollingAudio.volume, want, Time.deltaTime * 2f);
            _rollingAudio.pitch = Mathf.Lerp(0.8f, 1.3f, Mathf.Clamp01(vel / 20f));
            // A fading source is stopped once it is nearly silent, at 0.01 or less.
            if (_rollingAudio.volume > 0.01f && !_rollingAudio.isPlaying) _rollingAudio.Play();
            else if (_rollingAudio.volume <= 0.01f && _rollingAudio.isPlaying) _rollingAudio.Stop();
        }
    }

    // Creatures hear the engine: louder with the revs, a burst when it catches.
    private void UpdateEngineNoise()
    {
        if (RoundManager.Instance == null || Destroyed) return;
        var pos = transform.TransformPoint(L(0f, 1.6f, 0.9f));
        // Cranking means the engine is off and the glow wait is running or the key is at Start.
        bool cranking = !EngineOn && (WaitLampOn || SwitchPos == EngineSwitch.Start);
        if (EngineOn && _wasCranking)
            RoundManager.Instance.PlayAudibleNoise(pos, 18f, 0.6f, 0, false, 2692);
        _wasCranking = cranking && !EngineOn;
        if (!(EngineOn || cranking) || Time.time < _nextEngineNoise) return;
        // After the burst, noise comes in pulses at most every 0.75 s.
        _nextEngineNoise = Time.time + 0.75f;
        float range, loudness;
        // Cranking is louder than a running idle: 15/0.6 against 11/0.5. Above 0.25 revs the range
        // rises to 25, and above 0.6 to 32.
        if (!EngineOn) { range = 15f; loudness = 0.6f; }
        else if (_engineRpm01 > 0.6f) { range = 32f; loudness = 0.75f; }
        else if (_engineRpm01 > 0.25f) { range = 25f; loudness = 0.6f; }
        else { range = 11f; loudness = 0.5f; }
        RoundManager.Instance.PlayAudibleNoise(pos, range, loudness, 0, false, 2692);
    }

    internal void PlayOneShot(AudioClip clip, float volume = 1f)
    {
        // A missing clip or source is ignored.
        if (clip != null && _oneShotAudio != null) _oneShotAudio.PlayOneShot(clip, volume);
    }
}
