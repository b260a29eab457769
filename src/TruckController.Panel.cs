/*
 * Runs the truck's dashboard switches and what they trigger. Top-row switches are numbered from 0
 * and bottom-row switches from 8. TryPanelTargets registers their hit boxes, PanelTip builds the
 * bilingual prompt, and PressPanel changes the state, plays a click and sends it to the other
 * players. NetPanel applies state received from others: the monitor target, four booleans packed
 * by PanelFlags, and the remaining flash cooldown. The flash switch runs DoFlash locally and sends
 * its own message, and both paths read the cooldown from _flashReadyAt. Per-frame helpers drive
 * the area light and three levers from this state; the rest builds the gun camera, radar marks, a
 * synthesized alarm clip, and the seats and doors.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using System;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        /// <summary>
        /// Reports each switch as a box under _modelRoot, with position and size passed through SwapYZ.
        /// The indices match the cases of PanelTip and PressPanel.
        /// </summary>
        private void TryPanelTargets(Action<TargetKind, int, Transform, Vector3, Vector3> tryBox)
        {
            // Top-row switches take indices 0 upward, in TopSwX order, and share one Y and Z.
            for (int i = 0; i < TopSwX.Length; i++)
                tryBox(TargetKind.Panel, i, _modelRoot, SwapYZ(new Vector3(TopSwX[i], TopSwY, TopSwZ)), SwapYZ(new Vector3(0.022f, 0.035f, 0.030f)));
            // Bottom-row switches start at 8 whatever the top-row count, so 8 is the gun camera, 9
            // the flash and 10 the area lights. They get larger boxes than the top row.
            for (int i = 0; i < BotSwX.Length; i++)
                tryBox(TargetKind.Panel, 8 + i, _modelRoot, SwapYZ(new Vector3(BotSwX[i], BotSwY, BotSwZ)), SwapYZ(new Vector3(0.034f, 0.045f, 0.045f)));
        }

        /// <summary>
        /// Builds the hover prompt for switch i. Each Lang.T call gets an English and a Korean
        /// string, and state-dependent switches show their current state. An index with no case
        /// returns an empty string.
        /// </summary>
        private string PanelTip(int i)
        {
            string onoff(bool on) => on ? Lang.T("ON", "켜짐") : Lang.T("OFF", "꺼짐");
            switch (i)
            {
                case 0:
                    return Lang.T("Monitor power (" + onoff(MonitorPower) + ") : [E]", "모니터 전원 (" + onoff(MonitorPower) + ") : [E]");
                case 1:
                    return Lang.T("< Previous on radar : [E]", "< 이전 레이더 대상 : [E]");
                case 2:
                    return Lang.T("> Next on radar : [E]", "> 다음 레이더 대상 : [E]");
                case 3:
                    return RadarFar ? Lang.T("Radar: zoom in (near) : [E]", "레이더: 가까이 보기 : [E]") : Lang.T("Radar: zoom out (far) : [E]", "레이더: 멀리 보기 : [E]");
                // Switches 4 to 7 stand for players 1 to 4, so for example switch 6 gives
                // PlayerN(3). A seat with no player shows "nobody" instead of a name.
                case 4: case 5: case 6: case 7:
                    {
                        var pl = PlayerN(i - 3);
                        return pl != null ? Lang.T("Radar: " + pl.playerUsername + " : [E]", "레이더: " + pl.playerUsername + " : [E]")
                                         : Lang.T(string.Format("Player {0}: nobody", i - 3), string.Format("{0}번 플레이어: 없음", i - 3));
                    }
                case 8:
                    return Lang.T("Gun camera (" + onoff(GunCamMode) + ") : [E]", "기관총 카메라 (" + onoff(GunCamMode) + ") : [E]");
                case FlashSwitch:
                    // The remaining cooldown is rounded up for display. For example, 12.3 s left
                    // shows as 13; at or below zero the ready prompt appears.
                    float cd = _flashReadyAt - Time.time;
                    return cd <= 0f ? Lang.T("FLASH (stuns everything around) : [Hold E]", "섬광 (주변 전부 기절) : [E 꾹 누르기]")
                                    : Lang.T(string.Format("Flash: recharging ({0} s)", Mathf.CeilToInt(cd)), string.Format("섬광: 충전 중 ({0}초)", Mathf.CeilToInt(cd)));
                case 10:
                    return Lang.T("Area lights (" + onoff(SearchlightOn) + ") : [E]", "주변 조명 (" + onoff(SearchlightOn) + ") : [E]");
                default:
                    return "";
            }
        }

        /// <summary>
        /// Takes a 1-based player number and returns that entry of allPlayerScripts. It returns
        /// null if the round is missing, the number is out of range, or the slot holds no player
        /// who is either controlling or dead. Keeping dead players lets the radar still pick them.
        /// </summary>
        private static GameNetcodeStuff.PlayerControllerB PlayerN(int n)
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null || n < 1 || n > round.allPlayerScripts.Length) return null;
            var pl = round.allPlayerScripts[n - 1];
            return pl != null && (pl.isPlayerControlled || pl.isPlayerDead) ? pl : null;
        }
        /// <summary>
        /// Applies a press of switch i. Unless the case returns early, it then plays the click for
        /// the new state and broadcasts the full panel with the pressed index, so other clients
        /// play the same sound.
        /// </summary>
        private void PressPanel(int i)
        {
            var entries = RadarTargets;
            // With no radar entries, n is 0 and the previous/next cases do nothing, which avoids a
            // modulo by zero.
            int n = entries != null ? entries.Count : 0;
            switch (i)
            {
                case 0: MonitorPower = !MonitorPower; break;
                // Wraps backwards. For example, with target 0 and 5 entries, (0 - 1 + 5) % 5 = 4,
                // the last entry.
                case 1: if (n > 0) _monTarget = (_monTarget - 1 + n) % n; break;
                case 2: if (n > 0) _monTarget = (_monTarget + 1) % n; break;
                case 3: RadarFar = !RadarFar; break;
                case 4: case 5: case 6: case 7:
                    {
                        var pl = PlayerN(i - 3);
                        // If the player is absent or has no radar entry, the method returns before
                        // the sound and the send, so a press on an empty slot has no effect
                        // anywhere.
                        if (pl == null || entries == null) return;
                        int idx = entries.FindIndex(e => e.transform == pl.transform);
                        if (idx < 0) return;
                        _monTarget = idx;
                        // Picking a player switches the monitor back from the gun camera to the
                        // radar view.
                        GunCamMode = false;
                        break;
                    }
                case 8: GunCamMode = !GunCamMode; break;
                case FlashSwitch:
                    // A press during cooldown is ignored without any click.
                    if (Time.time < _flashReadyAt) return;
                    // Stops the alarm locally without sending. The flash message then carries the
                    // event, and DoFlash runs here because the sender does not wait for its own
                    // message. This case returns before the shared panel sound and send.
                    SetAlarm(false, false);
                    TruckNet.Send(TruckNet.Msg.Flash, null, true);
                    DoFlash();
                    return;
                case 10: SearchlightOn = !SearchlightOn; break;
            }
            PlayPanelSound(i);
            SendPanel(ulong.MaxValue, i);
        }

        /// <summary>
        /// Plays the click for switch i, read after the state has already been toggled. Switch 0
        /// and 3 clips depend on their new on/off value, the other top switches use the "on" clip,
        /// and the area lights use the flashlight click at 1.5 volume. Switch 9 and unknown indices
        /// are silent.
        /// </summary>
        private void PlayPanelSound(int i)
        {
            if (_oneShotAudio == null) return;
            AudioClip c; float v = 0.7f;
            if (i == 0) c = Sfx.TopSwitch(0, MonitorPower);
            else if (i == 3) c = Sfx.TopSwitch(3, RadarFar);
            else if (i < 8)
            { 
                c = Sfx.TopSwitch(i, true); 
            }
            else if (i == 8) c = Sfx.GunCam(GunCamMode);
            else if (i == 10) { c = Sfx.ProFlashlightClick; v = 1.5f; }
            else return;
            if (c != null) _oneShotAudio.PlayOneShot(c, v);
        }
        /// <summary>
        /// Packs the four toggles into bits: monitor 1, radar far 2, gun camera 4, area lights 8.
        /// For example, monitor and lights on gives 1 | 8 = 9. NetPanel unpacks the same bits.
        /// </summary>
        internal int PanelFlags
        {
            get
            {
                return (MonitorPower ? 1 : 0) | (RadarFar ? 2 : 0) | (GunCamMode ? 4 : 0) | (SearchlightOn ? 8 : 0);
            }
        }

        /// <summary>
        /// Sends the target, the flags, the seconds of flash cooldown left (clamped so it is never
        /// negative) and the pressed index (-1 for none). The onlyTo value is passed through
        /// unchanged.
        /// </summary>
        private void SendPanel(ulong onlyTo = ulong.MaxValue, int pressed = -1) => TruckNet.SendPanel(_monTarget, PanelFlags, Mathf.Max(0f, _flashReadyAt - Time.time), pressed, onlyTo);

        /// <summary>
        /// Overwrites local panel state with received values. A negative target becomes 0.
        /// </summary>
        internal void NetPanel(int target, int flags, float flashLeft, int pressed)
        {
            _monTarget = Mathf.Max(0, target);
            MonitorPower = (flags & 1) != 0; RadarFar = (flags & 2) != 0;
            GunCamMode = (flags & 4) != 0; SearchlightOn = (flags & 8) != 0;
            // Only a positive remainder is applied, so a zero sent by a client that is already
            // ready never clears a cooldown that is still running here.
            if (flashLeft > 0f) _flashReadyAt = Time.time + flashLeft;
            // Pressed is -1 for pure state syncs, which stay silent.
            if (pressed >= 0) PlayPanelSound(pressed); 
        }

        /// <summary>
        /// Fires the stun flash on this client. It starts the cooldown and a 0.6 s lever pull, then
        /// spawns the game's stun grenade visuals and sound at a point in front of the truck.
        /// Failures are logged in two separate blocks, so a missing effect does not stop the stun
        /// itself.
        /// </summary>
        internal void DoFlash()
        {
            if (_alarmAudio != null) _alarmAudio.Stop();
            _flashReadyAt = Time.time + FlashCooldown;
            _flashLeverUntil = Time.time + 0.6f;
            Vector3 burst = transform.TransformPoint(L(0f, -0.20f, 1.95f));
            // Searches loaded assets for a StunGrenadeItem only once. Even when none is found,
            // _stunLooked stays true and the search is not repeated.
            if (!_stunLooked)
            {
                _stunLooked = true;
                foreach (var s in Resources.FindObjectsOfTypeAll<StunGrenadeItem>())
                    if (s != null) { _stunPrefab = s; break; }
            }
            try
            {
                // Reads the grenade's explosion prefab from its "stunGrenadeExplosion" field by
                // reflection. The spawned copy is destroyed after 6 s.
                GameObject effect = _stunPrefab != null ? Traverse.Create(_stunPrefab).Field("stunGrenadeExplosion").GetValue<GameObject>() : null;
                if (effect != null)
                {
                    GameObject go = UnityEngine.Object.Instantiate(effect, burst, Quaternion.identity);
                    go.SetActive(true);
                    UnityEngine.Object.Destroy(go, 6f);
                }
                AudioClip snd = _stunPrefab != null ? _stunPrefab.explodeSFX : null;
                if (snd != null && _oneShotAudio != null) _oneShotAudio.PlayOneShot(snd, 1f);
            } catch (Exception e) { Plugin.Log.LogWarning("Flash effect: " + e.Message); }

            // The last StunExplosion argument is 1 when the local player is seated or riding on
            // this truck, and 0 otherwise.
            bool aboard = _localSeat >= 0 || _riding;
            try
            {
                StunGrenadeItem.StunExplosion(burst, true, 1f, 5f, 1f, false, null, null, aboard ? 1f : 0f);

                HUDManager hud = HUDManager.Instance;
                // If the stun left a visible flash filter, it is raised to 2.5 times its value,
                // kept between 0.6 and 1, and held for 4 s. For example, 0.3 becomes 0.75, 0.1
                // becomes 0.6 and 0.5 becomes 1.
                if (hud != null && hud.flashFilter > 0.05f)
                {
                    _blindLevel = Mathf.Clamp(hud.flashFilter * 2.5f, 0.6f, 1f);
                    hud.flashFilter = _blindLevel;
                    _blindUntil = Time.time + 4f;
                }
            } catch (Exception e) { Plugin.Log.LogWarning("Flash: " + e.Message); }
            Plugin.Log.LogInfo("HMMWV flash fired.");
        }

        /// <summary>
        /// Starts or stops the flash warning siren, and broadcasts the on/off value when send is
        /// true. The audio source is created on first use from the horn audio of _tune.Vc when that
        /// exists, with a hearing range of at least 45 m.
        /// </summary>
        internal void SetAlarm(bool on, bool send)
        {
            if (_alarmAudio == null)
            {
                _alarmAudio = MakeAudio(gameObject, _tune.Vc != null ? _tune.Vc.hornAudio : null, false);
                _alarmAudio.minDistance = 6f;
                _alarmAudio.maxDistance = Mathf.Max(_alarmAudio.maxDistance, 45f);
            }
            if (_alarmClip == null) _alarmClip = MakeAlarmClip();
            if (on)
            {
                _alarmAudio.clip = _alarmClip;
                _alarmAudio.volume = 0.9f;
                _alarmAudio.Play();
                // Keeps the flash lever pulled for the 2 s clip plus 0.6 s. Stopping resets it to
                // 0 so the lever returns at once.
                _flashLeverUntil = Time.time + FlashHoldTime + 0.6f;
            }
            else
            {
                _alarmAudio.Stop();
                _flashLeverUntil = 0f;
            }
            if (send) TruckNet.Send(TruckNet.Msg.FlashAlarm, (ref FastBufferWriter w) => w.WriteValueSafe(on), true);
        }

        /// <summary>
        /// Synthesizes a 2 s mono siren at 44.1 kHz, 88200 samples, made of four identical 0.5 s
        /// cycles.
        /// </summary>
        private static AudioClip MakeAlarmClip()
        {
            const int rate = 44100;
            int n = rate * 2;
            var data = new float[n];
            double p1 = 0, p2 = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // u is the time inside the current 0.5 s cycle.
                float u = t % 0.5f;
                float sweep = Mathf.Clamp01(u / 0.42f);
                // For the first 0.42 s the pitch rises on a squared curve from 520 Hz to 1420 Hz.
                // For example, at u = 0.21 the sweep is 0.5 and f = 520 + 900 * 0.25 = 745 Hz.
                float f = 520f + 900f * sweep * sweep; 
                // Accumulating phase rather than computing sin(f * t) keeps the wave continuous
                // while the frequency changes.
                p1 += 2 * Math.PI * f / rate;
                // The sine is overdriven by 2.2 and clipped to give a harsher, square-like tone,
                // and a little of the third harmonic is added.
                float warble = Mathf.Clamp((float)Math.Sin(p1) * 2.2f, -1f, 1f) * 0.75f + (float)Math.Sin(p1 * 3) * 0.15f;

                // The envelope rises over 20 ms, then fades over 30 ms after 0.42 s and is silent
                // from 0.45 s.
                float env = u < 0.42f ? Mathf.Clamp01(u / 0.02f) : Mathf.Clamp01(1f - (u - 0.42f) / 0.03f);

                float bip = 0f;
                // In the silent gap a short 2200 Hz beep plays from 0.44 s to 0.49 s of each
                // cycle.
                if (u > 0.44f && u < 0.49f) { p2 += 2 * Math.PI * 2200f / rate; bip = (float)Math.Sin(p2) * 0.35f; }

                // A 50 ms fade-in at the start of the clip avoids a click when it starts.
                float rampIn = Mathf.Clamp01(t / 0.05f);
                data[i] = (warble * env * 0.55f + bip) * rampIn;
            }
            var clip = AudioClip.Create("GJ_FlashAlarm", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Shows or hides the overhead area light each frame. The light is built once by copying
        /// the first headlight.
        /// </summary>
        private void UpdateSearchlight()
        {
            if (_searchlights == null)
            {
                // With no headlight there is nothing to copy yet, so the method returns and tries
                // again on later calls.
                if (!(_headLights != null && _headLights.Length > 0 && _headLights[0] != null)) return;
                var orig = _headLights[0];
                float headI = (_headIntensity != null && _headIntensity.Length > 0) ? _headIntensity[0] : orig.intensity;
                GameObject go = UnityEngine.Object.Instantiate(orig.gameObject, transform, false);
                // The copy's children are removed so that only the light itself remains.
                foreach (Transform r in go.transform) UnityEngine.Object.Destroy(r.gameObject);
                go.name = "AreaLight";
                // The light sits 4.5 m above a point near the front of the truck and points
                // straight down.
                go.transform.localPosition = L(0f, 0f, 1.9f) + Vector3.up * 4.5f;
                go.transform.rotation = Quaternion.LookRotation(Vector3.down, transform.forward);
                Light light = go.GetComponent<Light>();
                if (light == null)
                {
                    // A copy with no Light component leaves an empty array, so the copy is not
                    // attempted again.
                    UnityEngine.Object.Destroy(go);
                    _searchlights = new Light[0];
                    return;
                }
                light.color = new Color(1f, 0.97f, 0.9f);
                // The light is eight times the first headlight's stored intensity and has a wide
                // cone when it is a spot light.
                light.intensity = headI * 8f;
                light.range = 50f;
                if (light.type == LightType.Spot) { light.spotAngle = 150f; light.innerSpotAngle = 122f; }
                light.shadows = LightShadows.Hard;
                try
                {
                    var hdl = go.GetComponent<HDAdditionalLightData>();
                    if (hdl != null) hdl.EnableShadows(true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Area light shadows: " + e.Message); }
                go.SetActive(false);
                _searchlights = new Light[] { light };
            }
            // The light is off whenever the truck is destroyed, whatever the switch says.
            bool show = SearchlightOn && !Destroyed;
            foreach (var lamp in _searchlights)
            {
                if (lamp == null) continue;
                // The light is a child of the truck, so its rotation is reset each frame to keep
                // it pointing straight down when the truck tilts.
                if (show) lamp.transform.rotation = Quaternion.LookRotation(Vector3.down, transform.forward);
                if (lamp.gameObject.activeSelf != show) lamp.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// Moves the three panel levers toward their targets: gun camera, a timed flash pull, and
        /// area lights. At 8 units per second a full swing of 36 degrees takes 0.125 s.
        /// </summary>
        private void UpdatePanelLevers(float dt)
        {
            for (int i = 0; i < 3; i++)
            {
                if (_panelLever[i] == null) continue;
                bool on = (i == 0) ? GunCamMode : (i == 1) ? (Time.time < _flashLeverUntil) : SearchlightOn;
                _panelLeverAnim[i] = Mathf.MoveTowards(_panelLeverAnim[i], on ? 1f : 0f, dt * 8f);
                _panelLever[i].localRotation = _panelLeverRest[i] * Quaternion.AngleAxis(36f * _panelLeverAnim[i], Vector3.right);
            }
        }

        /// <summary>
        /// Moves pooled red quads onto living enemies within 45 m of centre, lifted 1.5 m and laid
        /// flat on the MapRadar layer. Quads left over are parked far below the map.
        /// </summary>
        private void PlaceEnemyMarks(Vector3 centre)
        {
            _markCentre = centre;
            _markWanted = !GunCamMode;       // the radar shows them, the gun camera doesn't
            if (!_markWanted)
            {
                foreach (var mr in _enemyMarks) if (mr != null) mr.enabled = false;
                return;
            }
            if (!_markHooked)
            {
                _markHooked = true;
                // The render callbacks are added only once and are removed in DestroyPanel.
                RenderPipelineManager.beginCameraRendering += OnBeginCam;
                RenderPipelineManager.endCameraRendering += OnEndCam;
            }
            if (_markMat == null)
            {
                _markMat = new Material(Shader.Find("HDRP/Unlit")) { name = "GJ_RadarEnemy" };
                _markMat.SetColor("_UnlitColor", new Color(1f, 0.10f, 0.05f));
                HdMat.Opaque(_markMat, true);
            }
            var rm = RoundManager.Instance;
            int n = 0;
            if (rm != null && rm.SpawnedEnemies != null)
                foreach (var e in rm.SpawnedEnemies)
                {
                    if (e == null || e.isEnemyDead) continue;
                    Vector3 p = e.transform.position;
                    if ((p - centre).sqrMagnitude > 45f * 45f) continue;
                    // The pool grows only when there are more enemies than existing quads. Quads
                    // are reused across calls and have no collider.
                    if (n >= _enemyMarks.Count)
                    {
                        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                        go.name = "GJ_RadarEnemyMark";
                        int ml = LayerMask.NameToLayer("MapRadar");
                        if (ml >= 0) go.layer = ml;
                        var mr = go.GetComponent<MeshRenderer>();
                        mr.sharedMaterial = _markMat;
                        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        _enemyMarks.Add(mr);
                    }
                    var m = _enemyMarks[n++];
                    m.transform.SetPositionAndRotation(p + Vector3.up * 1.5f, Quaternion.Euler(90f, 0f, 0f)); 
                    m.transform.localScale = Vector3.one * 1.6f;
                    // Renderers stay off here and are switched on only while the monitor camera
                    // renders.
                    m.enabled = false; 
                }
            for (int k = n; k < _enemyMarks.Count; k++)
                if (_enemyMarks[k] != null) _enemyMarks[k].transform.position = new Vector3(0f, -9999f, 0f);
            _markCount = n;
        }
        /// <summary>
        /// Turns on the placed marks just before _monCam renders. OnEndCam turns all of them off
        /// afterwards, so other cameras never draw them.
        /// </summary>
        private void OnBeginCam(ScriptableRenderContext ctx, Camera cam)
        {
            if (cam == null || cam != _monCam || !_markWanted) return;
            for (int k = 0; k < _markCount && k < _enemyMarks.Count; k++)
                if (_enemyMarks[k] != null) _enemyMarks[k].enabled = true;
        }
        private void OnEndCam(ScriptableRenderContext ctx, Camera cam)
        {
            if (cam == null || cam != _monCam) return;
            foreach (var m in _enemyMarks) if (m != null) m.enabled = false;
        }

        /// <summary>
        /// Removes the callbacks from the static render pipeline events so they do not keep calling
        /// this destroyed controller. It also destroys the pooled marks and the gun camera.
        /// </summary>
        private void DestroyPanel()
        {
            if (_markHooked)
            {
                RenderPipelineManager.beginCameraRendering -= OnBeginCam;
                RenderPipelineManager.endCameraRendering -= OnEndCam;
            }
            foreach (var m in _enemyMarks) if (m != null) UnityEngine.Object.Destroy(m.gameObject);
            if (_gunCam != null) UnityEngine.Object.Destroy(_gunCam.gameObject);
        }

        /// <summary>
        /// Builds a camera on the turret gun that renders into the monitor texture, so the view
        /// follows the gun's aim. It returns false if either the gun or the texture is missing. The
        /// camera starts disabled.
        /// </summary>
        private bool MakeGunCamera()
        {
            if (_turretGun == null || _monRT == null) return false;
            var go = new GameObject("GJ_HMMWV_GunCamera");
            go.transform.SetParent(_turretGun, false);
            // The camera sits 0.16 above the muzzle and 0.85 m behind it.
            go.transform.localPosition = MuzzleLocal + new Vector3(0f, 0.16f, -0.85f);
            go.transform.localRotation = Quaternion.identity;
            _gunCam = go.AddComponent<Camera>();
            _gunCam.fieldOfView = 55f;
            _gunCam.nearClipPlane = 0.4f;
            _gunCam.farClipPlane = 250f;
            Camera src = TruckDebugSpawner.LocalPlayer != null ? TruckDebugSpawner.LocalPlayer.gameplayCamera : null;
            // Copying the local player's culling mask makes the camera see the same layers as the
            // player.
            if (src != null) _gunCam.cullingMask = src.cullingMask;
            _gunCam.targetTexture = _monRT;
            try
            {
                var hdc = go.GetComponent<HDAdditionalCameraData>() ?? go.AddComponent<HDAdditionalCameraData>();
                hdc.customRenderingSettings = true;
                // Turns off atmospheric scattering and volumetrics for this camera only. The
                // override mask bit must be set, or HDRP ignores the custom value.
                foreach (FrameSettingsField f in new[] { FrameSettingsField.AtmosphericScattering, FrameSettingsField.Volumetrics })
                {
                    hdc.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f] = true;
                    hdc.renderingPathCustomFrameSettings.SetEnabled(f, false);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gun camera fog: " + e.Message); }
            _gunCam.enabled = false;
            return true;
        }

        /// <summary>
        /// Seat 0 is the driver because BuildSeats adds it first.
        /// </summary>
        internal GameNetcodeStuff.PlayerControllerB Driver => _seats.Count > 0 ? _seats[0].Occupant : null;
        internal bool LocalSeated => _localSeat >= 0;
        internal bool LocalIsDriver => _localSeat == 0;

        internal Target CurrentTarget { get; private set; } = new Target();
        private void RegisterDoor(string name, Transform t)
        {
            // Front doors are 0.745 m wide and rear doors 0.86 m. A name ending in "L" marks a
            // left door.
            float width = name.EndsWith("FL") || name.EndsWith("FR") ? 0.745f : 0.86f;
            // The hit box is centred half a width along local -Z. For example, a front door box
            // spans z from 0 to -0.745 from its hinge.
            _doors.Add(new Door
            {
                Name = name,
                T = t,
                Left = name.EndsWith("L"),
                BoxCenter = new Vector3(0f, 0f, -width / 2f),
                BoxSize = new Vector3(0.28f, 0.95f, width),
            });
        }

        private int DoorIndex(string name) => _doors.FindIndex(d => d.Name == name);

        /// <summary>
        /// Seats must stay in this order: 0 driver, 1 passenger, 2 and 3 rear, 4 gunner. Doors must
        /// be registered first, or DoorIndex returns -1.
        /// </summary>
        private void BuildSeats()
        {
            _seats.Add(new Seat
            {
                Name = "Driver",
                IsDriver = true,
                Door = DoorIndex("Door_FL"),
                Eye = new Vector3(-0.62f, 0.18f, 1.4f),
                Exit = new Vector3(-1.85f, 0.38f, 0.05f),
                BoxCenter = new Vector3(-0.64f, 0.22f, 0.86f),
                BoxSize = new Vector3(0.50f, 0.62f, 0.8f),
            });
            _seats.Add(new Seat
            {
                Name = "Passenger",
                Door = DoorIndex("Door_FR"),
                Eye = new Vector3(0.62f, 0.18f, 1.4f),
                Exit = new Vector3(1.85f, 0.38f, 0.05f),
                BoxCenter = new Vector3(0.64f, 0.22f, 0.86f),
                BoxSize = new Vector3(0.50f, 0.62f, 0.8f),
            });
            // The rear seats use the same layout as the front ones, 0.74 m lower on local Y.
            _seats.Add(new Seat
            {
                Name = "RearLeft",
                Door = DoorIndex("Door_RL"),
                Eye = new Vector3(-0.62f, -0.56f, 1.4f),
                Exit = new Vector3(-1.85f, -0.45f, 0.05f),
                BoxCenter = new Vector3(-0.64f, -0.52f, 0.86f),
                BoxSize = new Vector3(0.50f, 0.62f, 0.8f),
            });
            _seats.Add(new Seat
            {
                Name = "RearRight",
                Door = DoorIndex("Door_RR"),
                Eye = new Vector3(0.62f, -0.56f, 1.4f),
                Exit = new Vector3(1.85f, -0.45f, 0.05f),
                BoxCenter = new Vector3(0.64f, -0.52f, 0.86f),
                BoxSize = new Vector3(0.50f, 0.62f, 0.8f),
            });
            // The gunner stands, has no door, and has a zero-size box, so there is no seat hit
            // area.
            _seats.Add(new Seat
            {
                Name = "Gunner",
                Door = -1,        
                Standing = true,
                Eye = new Vector3(-0.012f, -0.36f, 2.09f),
                Exit = new Vector3(-1.85f, -0.30f, 0.05f),
                BoxCenter = Vector3.zero,       
                BoxSize = Vector3.zero,
            });

            AudioSource cruiserDoor = _tune.DriverDoor != null ? _tune.DriverDoor.thisAudioSource : null;
            foreach (var d in _doors)
            {
                // Each door gets its own audio source, copied from the game cruiser's driver door
                // when that exists, with volume at least 0.9.
                d.Audio = MakeAudio(d.T.gameObject, cruiserDoor, false);
                d.Audio.volume = Mathf.Max(d.Audio.volume, 0.9f);   
            }
            var da = _tune.DriverDoor;
            // A count of -1 in the log means the source array or door is missing.
            Plugin.Log.LogInfo(string.Format(
                "Cruiser door sounds: open={0} close={1} secondary={2} source={3}",
                da != null && da.boolTrueAudios != null ? da.boolTrueAudios.Length : -1,
                da != null && da.boolFalseAudios != null ? da.boolFalseAudios.Length : -1,
                da != null && da.secondaryAudios != null ? da.secondaryAudios.Length : -1,
                cruiserDoor != null ? cruiserDoor.clip?.name : "none"));
            FitControlsToCruiserDriver();
        }
    }
}
