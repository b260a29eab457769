using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        private void TryPanelTargets(Action<TargetKind, int, Transform, Vector3, Vector3> tryBox)
        {
            // Top switches take ids from 0 and bottom switches from 8, which are the ids that
            // PanelTip and PressPanel switch on. The top row must therefore hold at most 8
            // switches, or its ids run into the bottom ones.
            for (int i = 0; i < TopSwX.Length; i++)
                tryBox(TargetKind.Panel, i, _modelRoot, SwapYZ(new Vector3(TopSwX[i], TopSwY, TopSwZ)), SwapYZ(new Vector3(0.022f, 0.035f, 0.03f)));
            for (int i = 0; i < BotSwX.Length; i++)
                tryBox(TargetKind.Panel, 8 + i, _modelRoot, SwapYZ(new Vector3(BotSwX[i], BotSwY, BotSwZ)), SwapYZ(new Vector3(0.034f, 0.045f, 0.045f)));
        }

        private string PanelTip(int i)
        {
            string OnOff(bool on) => on ? Lang.T("ON", "켜짐") : Lang.T("OFF", "꺼짐");
            switch (i)
            {
                case 0:
                    return Lang.T("Monitor power (" + OnOff(MonitorPower) + ") : [E]", "모니터 전원 (" + OnOff(MonitorPower) + ") : [E]");
                case 1:
                    return Lang.T("< Previous on radar : [E]", "< 이전 레이더 대상 : [E]");
                case 2:
                    return Lang.T("> Next on radar : [E]", "> 다음 레이더 대상 : [E]");
                case 3:
                    return RadarFar
                        ? Lang.T("Radar: zoom in (near) : [E]", "레이더: 가까이 보기 : [E]")
                        : Lang.T("Radar: zoom out (far) : [E]", "레이더: 멀리 보기 : [E]");
                case 4: case 5: case 6: case 7:
                {
                    // Buttons 4..7 map to players 1..4. For example, button 5 shows player 2,
                    // which is allPlayerScripts[1].
                    PlayerControllerB p = PlayerN(i - 3);
                    if (p == null)
                        return Lang.T($"Player {i - 3}: nobody", $"{i - 3}번 플레이어: 없음");
                    return Lang.T("Radar: " + p.playerUsername + " : [E]", "레이더: " + p.playerUsername + " : [E]");
                }
                case 8:
                    return Lang.T("Gun camera (" + OnOff(GunCamMode) + ") : [E]", "기관총 카메라 (" + OnOff(GunCamMode) + ") : [E]");
                case FlashSwitch:
                {
                    // CeilToInt keeps the read-out at 1 until the flash is ready. For example,
                    // 12.3 s left shows 13 s.
                    float left = _flashReadyAt - Time.time;
                    if (left > 0f)
                        return Lang.T($"Flash: recharging ({Mathf.CeilToInt(left)} s)", $"섬광: 충전 중 ({Mathf.CeilToInt(left)}초)");
                    return Lang.T("FLASH (stuns everything around) : [Hold E]", "섬광 (주변 전부 기절) : [E 꾹 누르기]");
                }
                case 10:
                    return Lang.T("Area lights (" + OnOff(SearchlightOn) + ") : [E]", "주변 조명 (" + OnOff(SearchlightOn) + ") : [E]");
                default:
                    // Ids outside 0..10 get no tooltip.
                    return "";
            }
        }

        /// <summary>Player n (1-based), if controlled or dead; otherwise null.</summary>
        private static PlayerControllerB PlayerN(int n)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null || n < 1 || n > sor.allPlayerScripts.Length) return null;
            PlayerControllerB p = sor.allPlayerScripts[n - 1];
            // Dead players still count so the radar can follow them. Slots that are neither
            // controlled nor dead give null.
            if (p == null || (!p.isPlayerControlled && !p.isPlayerDead)) return null;
            return p;
        }

        // Interior panel levers: gun camera, flash and area light.
        private void UpdatePanelLevers(float dt)
        {
            for (int i = 0; i < 3; i++)
            {
                if (_panelLever[i] == null) continue;
                // Lever 0 follows the gun cam, lever 1 the flash or siren hold window, and lever 2
                // the area light.
                bool on = i == 0 ? GunCamMode : i == 1 ? Time.time < _flashLeverUntil : SearchlightOn;
                // A speed of 8 per second takes a full swing from 0 to 1 in 1/8 s.
                _panelLeverAnim[i] = Mathf.MoveTowards(_panelLeverAnim[i], on ? 1f : 0f, dt * 8f);
                // At full swing the lever is 36 degrees about local X from its rest pose.
                _panelLever[i].localRotation = _panelLeverRest[i] * Quaternion.AngleAxis(36f * _panelLeverAnim[i], Vector3.right);
            }
        }

        // Monster dots are red squares on the MapRadar layer, drawn by our own
        // monitor camera only.
        private void PlaceEnemyMarks(Vector3 centre)
        {
            _markCentre = centre;
            _markWanted = !GunCamMode;       // the radar shows them, the gun camera doesn't
            if (!_markWanted)                    // nothing on the screen: skip cost
            {
                foreach (var old in _enemyMarks)
                    if (old != null) old.enabled = false;
                return;
            }

            if (!_markHooked)
            {
                _markHooked = true;
                UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += OnBeginCam;
                UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += OnEndCam;
            }

            if (_markMat == null)
            {
                _markMat = new Material(Shader.Find("HDRP/Unlit")) { name = "GJ_RadarEnemy" };
                _markMat.SetColor("_UnlitColor", new Color(1f, 0.1f, 0.05f));
                HdMat.Opaque(_markMat, doubleSided: true);
            }

            RoundManager rm = RoundManager.Instance;
            int n = 0;
            if (rm != null && rm.SpawnedEnemies != null)
            {
                foreach (EnemyAI e in rm.SpawnedEnemies)
                {
                    if (e == null || e.isEnemyDead) continue;
                    Vector3 at = e.transform.position;
                    if ((at - centre).sqrMagnitude > 2025f) continue; // 45 m
                    if (n >= _enemyMarks.Count)
                    {
                        GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Quad);
                        UnityEngine.Object.Destroy(dot.GetComponent<Collider>());
                        dot.name = "GJ_RadarEnemyMark";
                        int lyr = LayerMask.NameToLayer("MapRadar");
                        if (lyr >= 0) dot.layer = lyr;
                        MeshRenderer r = dot.GetComponent<MeshRenderer>();
                        r.sharedMaterial = _markMat;
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        _enemyMarks.Add(r);
                    }
                    var m = _enemyMarks[n++];
                    m.transform.SetPositionAndRotation(at + Vector3.up * 1.5f, Quaternion.Euler(90, 0, 0));
                    m.transform.localScale = Vector3.one * 1.6f;
                    m.enabled = false;        // on only while OUR camera renders (below)
                }
            }
            // Excess dots move far away rather than disable: spares keep recycling.
            for (int i = n; i < _enemyMarks.Count; i++)
                if (_enemyMarks[i] != null)
                    _enemyMarks[i].transform.position = new Vector3(0, -9999, 0);
            _markCount = n;
        }

        // Only OUR monitor camera (_monCam) sees the dots: beginCameraRendering
        // below flips them on, endCameraRendering off.
        private void OnBeginCam(UnityEngine.Rendering.ScriptableRenderContext ctx, Camera cam)
        {
            if (cam == null || cam != _monCam || !_markWanted) return;
            for (int i = 0; i < _markCount && i < _enemyMarks.Count; i++)
                if (_enemyMarks[i] != null) _enemyMarks[i].enabled = true;
        }

        private void OnEndCam(UnityEngine.Rendering.ScriptableRenderContext ctx, Camera cam)
        {
            // Switches every dot off, not only the first _markCount, so none stays visible to any
            // other camera.
            if (cam == null || cam != _monCam) return;
            foreach (var m in _enemyMarks)
                if (m != null) m.enabled = false;
        }

        private void DestroyPanel()
        {
            // The pipeline events are static, so handlers left attached would keep firing for this
            // destroyed controller.
            if (_markHooked)
            {
                UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= OnBeginCam;
                UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= OnEndCam;
            }
            foreach (var m in _enemyMarks)
                if (m != null) UnityEngine.Object.Destroy(m.gameObject);
            if (_gunCam != null) UnityEngine.Object.Destroy(_gunCam.gameObject);
        }

        /// <summary>
        /// A disabled camera behind the turret gun's muzzle that renders into the
        /// monitor texture, without fog and volumetrics.
        /// </summary>
        private bool MakeGunCamera()
        {
            // Returns false without creating anything when either the turret gun or the monitor
            // texture is missing.
            if (_turretGun == null || _monRT == null) return false;
            GameObject go = new GameObject("GJ_HMMWV_GunCamera");
            go.transform.SetParent(_turretGun, false);
            // 0.16 above and 0.85 behind the muzzle, in turret gun space.
            go.transform.localPosition = MuzzleLocal + new Vector3(0f, 0.16f, -0.85f);
            go.transform.localRotation = Quaternion.identity;
            _gunCam = go.AddComponent<Camera>();
            _gunCam.fieldOfView = 55f;
            _gunCam.nearClipPlane = 0.4f;
            _gunCam.farClipPlane = 250f;
            Camera player = TruckDebugSpawner.LocalPlayer != null ? TruckDebugSpawner.LocalPlayer.gameplayCamera : null;
            // Copies the player camera's layers. With no local player the default culling mask
            // stays.
            if (player != null) _gunCam.cullingMask = player.cullingMask;
            _gunCam.targetTexture = _monRT;
            try
            {
                UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData hd =
                    go.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>()
                    ?? go.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
                hd.customRenderingSettings = true;
                foreach (UnityEngine.Rendering.HighDefinition.FrameSettingsField f in new[]
                {
                    UnityEngine.Rendering.HighDefinition.FrameSettingsField.AtmosphericScattering,
                    UnityEngine.Rendering.HighDefinition.FrameSettingsField.Volumetrics
                })
                {
                    // The override mask bit must be set, or the per-camera setting below is
                    // ignored.
                    hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f] = true;
                    hd.renderingPathCustomFrameSettings.SetEnabled(f, false);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gun camera fog: " + e.Message);
            }
            // A disabled camera does not render each frame on its own.
            _gunCam.enabled = false;
            return true;
        }

        private void PressPanel(int i)
        {
            List<TransformAndName> list = RadarTargets;
            int n = list != null ? list.Count : 0;
            switch (i)
            {
                case 0: MonitorPower = !MonitorPower; break;
                // Adding n keeps the result non-negative, because C# % keeps the sign of a
                // negative left side. For example, _monTarget 0 with n 5 gives 4, not -1.
                case 1: if (n > 0) _monTarget = (_monTarget - 1 + n) % n; break;
                case 2: if (n > 0) _monTarget = (_monTarget + 1) % n; break;
                case 3: RadarFar = !RadarFar; break;
                case 4: case 5: case 6: case 7:
                {
                    PlayerControllerB p = PlayerN(i - 3);
                    // If the player is not in the radar list, nothing changes, no click plays and
                    // nothing is sent.
                    if (p == null || list == null) return;
                    // Casting to object compares the references directly, bypassing
                    // UnityEngine.Object's == overload.
                    int at = list.FindIndex(e => (object)e.transform == p.transform);
                    if (at < 0) return;
                    _monTarget = at;
                    GunCamMode = false;                        // dot view, not through the turret
                    break;
                }
                // Returns before PlayPanelSound and SendPanel, because the flash reaches other
                // clients through Msg.Flash rather than the panel state.
                case FlashSwitch: // FLASH: panel E hold
                    if (Time.time < _flashReadyAt) return;
                    // Must come before DoFlash, because SetAlarm(false) zeroes _flashLeverUntil
                    // and DoFlash then sets it again for the lever swing.
                    SetAlarm(false, false);    // the flash replaces, not overlaps, the siren
                    TruckNet.Send(TruckNet.Msg.Flash, null, true);
                    DoFlash();
                    return;
                case 8: GunCamMode = !GunCamMode; break;
                case 10: SearchlightOn = !SearchlightOn; break;
            }
            PlayPanelSound(i);
            // ulong.MaxValue means the state goes to everyone rather than to one joiner.
            SendPanel(ulong.MaxValue, i);
        }

        /// <summary>
        /// Switch clicks for the panel buttons; the flash (9) has none here.
        /// Runs locally and, for remote players, on the receiving side of
        /// Msg.Panel (NetPanel), so everyone hears who pressed it.
        /// </summary>
        private void PlayPanelSound(int i)
        {
            var aud = _oneShotAudio;
            if (aud == null) return;
            AudioClip clip; float vol = 0.7f;
            // PressPanel toggles first, so the clip is picked from the new state.
            if (i == 0) clip = Sfx.TopSwitch(0, MonitorPower);
            else if (i == 3) clip = Sfx.TopSwitch(3, RadarFar);
            else if (i < 8) clip = Sfx.TopSwitch(i, true);
            else if (i == 8) clip = Sfx.GunCam(GunCamMode);
            else if (i == 10) { clip = Sfx.ProFlashlightClick; vol = 1.5f; }  // turn it up
            else return;   // flash (9) plays its own sound
            if (clip != null) aud.PlayOneShot(clip, vol);
        }

        /// <summary>The one replicated bitmask: monitor power / far / gun cam / area light.</summary>
        internal int PanelFlags
        {
            get
            {
                // Bits: 1 monitor power, 2 radar far, 4 gun cam, 8 area light. For example, power
                // on plus gun cam gives 5. NetPanel decodes the same bits.
                return (MonitorPower ? 1 : 0)
                     | (RadarFar ? 2 : 0)
                     | (GunCamMode ? 4 : 0)
                     | (SearchlightOn ? 8 : 0);
            }
        }

        /// <summary>The shared panel state; onlyTo targets one joiner.</summary>
        private void SendPanel(ulong onlyTo = ulong.MaxValue, int pressed = -1)
            => TruckNet.SendPanel(_monTarget, PanelFlags, Mathf.Max(0f, _flashReadyAt - Time.time), pressed, onlyTo);

        /// <summary>Apply a received panel state (see TruckNet.Msg.Panel).</summary>
        internal void NetPanel(int target, int flags, float flashLeft, int pressed)
        {
            // A negative target clamps to 0. The upper bound against the radar list is not checked
            // here.
            _monTarget = Mathf.Max(0, target);
            MonitorPower = (flags & 1) != 0;
            RadarFar = (flags & 2) != 0;
            GunCamMode = (flags & 4) != 0;
            SearchlightOn = (flags & 8) != 0;
            // Our own flash presses go through TruckNet.Msg.Flash; this is only
            // the foreign cooldown clock (and keeps late joiners' read-outs).
            if (flashLeft > 0f) _flashReadyAt = Time.time + flashLeft;
            // pressed is -1 for a state-only sync, such as a sync sent to one joiner, so no click
            // plays.
            if (pressed >= 0) PlayPanelSound(pressed);
        }

        // ---------------- FLASH BUTTON (panel E hold) -------------------------

        /// <summary>
        /// Runs on every client: stops the siren, starts the cooldown, plays the
        /// stun grenade's explosion effect and sound at the front of the hull and
        /// sets off a stun explosion there.
        /// </summary>
        internal void DoFlash()
        {
            var aud = _alarmAudio;
            if (aud != null) aud.Stop();   // a flash replaces the siren
            // The cooldown is set here rather than in PressPanel, so clients running DoFlash from
            // Msg.Flash start the same clock.
            _flashReadyAt = Time.time + FlashCooldown;
            _flashLeverUntil = Time.time + 0.6f;
            Vector3 center = transform.TransformPoint(L(0f, -0.2f, 1.95f));

            // The search runs once even if nothing is found, which spares repeated
            // FindObjectsOfTypeAll scans.
            if (!_stunLooked)     // cache a stun grenade prefab for its sounds
            {
                _stunLooked = true;
                foreach (StunGrenadeItem f in Resources.FindObjectsOfTypeAll<StunGrenadeItem>())
                    if (f != null) { _stunPrefab = f; break; }
            }
            try
            {
                // The stun grenade's own explosion effect.
                GameObject explosionPrefab = _stunPrefab != null
                    ? Traverse.Create(_stunPrefab).Field("stunGrenadeExplosion").GetValue<GameObject>() : null;
                if (explosionPrefab != null)
                {
                    GameObject ex = UnityEngine.Object.Instantiate(explosionPrefab, center, Quaternion.identity);
                    ex.SetActive(true);
                    // The effect copy is removed after 6 s.
                    UnityEngine.Object.Destroy(ex, 6f);
                }
                AudioClip explodeClip = _stunPrefab != null ? _stunPrefab.explodeSFX : null;
                if (explodeClip != null && _oneShotAudio != null)
                    _oneShotAudio.PlayOneShot(explodeClip, 1f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Flash effect: " + e.Message);
            }

            // Aboard, the local player gets the extra flash severity.
            bool nearFlash = _localSeat >= 0 || _riding;
            try
            {
                StunGrenadeItem.StunExplosion(center, true, 1f, 3f, 1f, false, null, null, nearFlash ? 1f : 0f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Flash: " + e.Message);
            }
            Plugin.Log.LogInfo("HMMWV flash fired.");
        }

        // ---------------- WARNING SIREN ----------------------

        /// <summary>
        /// Turns the siren on or off; send also tells the other clients.
        /// send=false for the received mirror.
        /// </summary>
        internal void SetAlarm(bool on, bool send)
        {
            // The siren source is made on first use from the cruiser horn source's settings, if
            // there is one.
            if (_alarmAudio == null)
            {
                _alarmAudio = MakeAudio(gameObject, _tune.Vc != null ? _tune.Vc.hornAudio : null);
                _alarmAudio.minDistance = 6f;
                // The range is only ever raised, never cut below the copied one.
                _alarmAudio.maxDistance = Mathf.Max(_alarmAudio.maxDistance, 45f);
            }
            if (_alarmClip == null) _alarmClip = MakeAlarmClip();
            if (on)
            {
                _alarmAudio.clip = _alarmClip;
                _alarmAudio.volume = 0.9f;
                _alarmAudio.Play();
                // Holds the lever for the 2 s clip plus the usual 0.6 s swing.
                _flashLeverUntil = Time.time + 2f + 0.6f;
            }
            else
            {
                _alarmAudio.Stop();
                // Zero drops the lever at once, including a flash hold in progress.
                _flashLeverUntil = 0f;
            }
            if (send) TruckNet.Send(TruckNet.Msg.FlashAlarm, new TruckNet.Writer(w => w.B(on)), true);
        }

        /// <summary>
        /// Two seconds of siren, 8-bit: every 0.5 s a sweep from 520 Hz up to
        /// 1420 Hz, a short blip, then silence until the next bar.
        /// </summary>
        private static AudioClip MakeAlarmClip()
        {
            const int rate = 44100;
            // 2 s at 44100 Hz is 88200 mono samples.
            const int frames = (int)(2.0f * rate);  // 2 s
            float[] d = new float[frames];
            double phase = 0, blipPhase = 0;
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)rate;
                // The clip holds four 0.5 s bars.
                float u = t % 0.5f;                      // position in the half-second bar
                float s = Mathf.Clamp01(u / 0.42f);      // 520..1420 Hz up, for 42% of the bar
                // Squared for an ease-in. For example, u = 0.21 gives s = 0.5 and f = 520 +
                // 900·0.25 = 745 Hz. From u = 0.42 on, f stays at 1420 Hz.
                float f = 520f + 900f * s * s;           // (ease-in) then off for the rest
                // Phase is accumulated rather than computed as sin(2πft), so the changing
                // frequency never makes the wave jump.
                phase += 2 * Math.PI * f / rate;
                // Overdriving the sine 2.2 times and clipping it gives a near-square wave, and a
                // third harmonic is added on top.
                float sq = Mathf.Clamp((float)Math.Sin(phase) * 2.2f, -1f, 1f) * 0.75f
                         + (float)Math.Sin(phase * 3) * 0.15f;       // bright 8-bit square
                // The gate opens over 20 ms and closes over 30 ms after 0.42, so it is silent from
                // 0.45 on.
                float gate = u < 0.42f ? Mathf.Clamp01(u / 0.02f)
                                       : Mathf.Clamp01(1f - (u - 0.42f) / 0.03f);   // soft gate edges
                // A short 2200 Hz blip after each sweep, outside the siren's gate.
                float snap = 0f;
                // A 50 ms window per bar, starting after the gate has closed.
                if (u > 0.44f && u < 0.49f)
                {
                    // blipPhase only advances inside the window, so each blip picks up where the last
                    // one stopped.
                    blipPhase += 2 * Math.PI * 2200 / rate;
                    snap = (float)Math.Sin(blipPhase) * 0.35f;
                }
                // Only the very start of the clip fades in. Later bars rely on the gate.
                float ramp = Mathf.Clamp01(t / 0.05f);   // 50 ms fade-in
                d[i] = (sq * gate * 0.55f + snap) * ramp;
            }
            AudioClip c = AudioClip.Create("GJ_FlashAlarm", frames, 1, rate, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// The area light: a clone of the first head light, high over the hull,
        /// aimed straight down, with a wide cone, range 50 and shadows on.
        /// </summary>
        private void UpdateSearchlight()
        {
            if (_searchlights == null)
            {
                // With no head light nothing is built, and it is retried on every call because
                // _searchlights stays null.
                if (_headLights == null || _headLights.Length == 0 || _headLights[0] == null) return;
                Light mod = _headLights[0];
                float baseI = (_headIntensity != null && _headIntensity.Length > 0) ? _headIntensity[0] : mod.intensity;
                GameObject go = UnityEngine.Object.Instantiate(mod.gameObject, transform, false);
                // The clone brings the head light's children. Only the light itself is kept.
                foreach (Transform c in go.transform) UnityEngine.Object.Destroy(c.gameObject);
                go.name = "AreaLight";
                go.transform.localPosition = L(0f, 0f, 1.9f) + Vector3.up * 4.5f;
                // Points straight down in world space, with the truck's forward as up.
                go.transform.rotation = Quaternion.LookRotation(Vector3.down, transform.forward);
                Light l = go.GetComponent<Light>();
                // An empty array marks the build as done, so a clone with no Light is not retried.
                if (l == null) { UnityEngine.Object.Destroy(go); _searchlights = new Light[0]; return; }
                l.color = new Color(1f, 0.97f, 0.9f);
                // Eight times the first head light's base intensity.
                l.intensity = baseI * 8f;
                l.range = 50f;
                if (l.type == LightType.Spot) { l.spotAngle = 150f; l.innerSpotAngle = 122f; }
                l.shadows = LightShadows.Hard;   // one per hull: worth it for the cone shadow
                try
                {
                    UnityEngine.Rendering.HighDefinition.HDAdditionalLightData hd =
                        go.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                    if (hd != null) hd.EnableShadows(true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Area light shadows: " + e.Message);
                }
                // Starts off. The loop below turns it on only when wanted.
                go.SetActive(false);
                _searchlights = new[] { l };
            }

            // The light is never on while the truck is destroyed.
            bool want = SearchlightOn && !Destroyed;
            foreach (Light l in _searchlights)
            {
                if (l == null) continue;
                if (want)                                 // keep it pointing down as the hull rocks
                    l.transform.rotation = Quaternion.LookRotation(Vector3.down, transform.forward);
                // SetActive is only called when the state actually changes.
                if (l.gameObject.activeSelf != want) l.gameObject.SetActive(want);
            }
        }

        // ------------------------- seats and doors ---------------------------

        internal PlayerControllerB Driver => _seats.Count > 0 ? _seats[0].Occupant : null;

        internal bool LocalSeated => _localSeat >= 0;

        internal bool LocalIsDriver => _localSeat == 0;

        internal Target CurrentTarget { get; private set; }

        /// <summary>Every door the truck can open, name and handle.</summary>
        private void RegisterDoor(string name, Transform t)
        {
            // Names ending in FL or FR are front doors 0.745 long. All others are 0.86. Left is
            // true for any name ending in L.
            float length = name.EndsWith("FL") || name.EndsWith("FR") ? 0.745f : 0.86f;
            const float width = 0.28f;
            const float height = 0.95f;
            // The box runs back from the hinge along -Z. For example, a front door's centre z is
            // -0.3725.
            _doors.Add(new Door
            {
                Name = name,
                T = t,
                Left = name.EndsWith("L"),
                BoxCenter = new Vector3(0f, 0f, -length / 2f),
                BoxSize = new Vector3(width, height, length),
            });
        }

        /// <summary>
        /// Returns -1 for an unregistered name, which the seats treat like the gunner's lack of a
        /// door.
        /// </summary>
        private int DoorIndex(string name) => _doors.FindIndex(d => d.Name == name);

        /// <summary>5 seats: driver at the wheel, passenger, two rear seats, and a
        /// gunner standing in the turret ring.</summary>
        private void BuildSeats()
        {
            // The order fixes the seat index. Driver and LocalIsDriver assume the driver is seat
            // 0.
            _seats.Add(new TruckController.Seat
            {
                Name = "Driver",
                IsDriver = true,
                Door = DoorIndex("Door_FL"),
                Eye = new Vector3(-0.62f, 0.18f, 1.40f),
                Exit = new Vector3(-1.85f, 0.38f, 0.05f),
                BoxCenter = new Vector3(-0.64f, 0.22f, 0.86f),
                BoxSize = new Vector3(0.50f, 0.62f, 0.80f)
            });
            _seats.Add(new TruckController.Seat
            {
                Name = "Passenger",
                Door = DoorIndex("Door_FR"),
                Eye = new Vector3(0.62f, 0.18f, 1.40f),
                Exit = new Vector3(1.85f, 0.38f, 0.05f),
                BoxCenter = new Vector3(0.64f, 0.22f, 0.86f),
                BoxSize = new Vector3(0.50f, 0.62f, 0.80f)
            });
            _seats.Add(new TruckController.Seat
            {
                Name = "RearLeft",
                Door = DoorIndex("Door_RL"),
                Eye = new Vector3(-0.62f, -0.56f, 1.40f),
                Exit = new Vector3(-1.85f, -0.45f, 0.05f),
                BoxCenter = new Vector3(-0.64f, -0.52f, 0.86f),
                BoxSize = new Vector3(0.50f, 0.62f, 0.80f)
            });
            _seats.Add(new TruckController.Seat
            {
                Name = "RearRight",
                Door = DoorIndex("Door_RR"),
                Eye = new Vector3(0.62f, -0.56f, 1.40f),
                Exit = new Vector3(1.85f, -0.45f, 0.05f),
                BoxCenter = new Vector3(0.64f, -0.52f, 0.86f),
                BoxSize = new Vector3(0.50f, 0.62f, 0.80f)
            });
            _seats.Add(new TruckController.Seat
            {
                Name = "Gunner",
                // Open-top turret: no door, standing in the ring.
                Door = -1,
                Standing = true,
                Eye = new Vector3(-0.012f, -0.36f, 2.09f),
                Exit = new Vector3(-1.85f, -0.30f, 0.05f),
                BoxCenter = Vector3.zero,   // no door to pull or knock: standing up in the ring
                BoxSize = Vector3.zero
            });

            // Each door gets an audio source copied from the cruiser driver door's.
            AudioSource src = _tune.DriverDoor != null ? _tune.DriverDoor.thisAudioSource : null;
            // Doors must already be registered. Every door gets its own source, with volume raised
            // to at least 0.9.
            foreach (Door d in _doors)
            {
                d.Audio = MakeAudio(d.T.gameObject, src);
                d.Audio.volume = Mathf.Max(d.Audio.volume, 0.9f);
            }
            AnimatedObjectTrigger ut = _tune.DriverDoor;
            Plugin.Log.LogInfo($"Cruiser door sounds: open={ut?.boolTrueAudios?.Length ?? -1} close={ut?.boolFalseAudios?.Length ?? -1} secondary={ut?.secondaryAudios?.Length ?? -1} source={(src != null ? src.clip?.name : "none")}");
            FitControlsToCruiserDriver();
        }
    }
}
