/*
 * Runs the truck's cab systems: the ignition key, engine and road sounds, lamp building and
 * switching, engine noise that enemies hear, and the dashboard radar screen. The E action calls
 * OnEngineSwitch, which moves SwitchPos from OFF to RUN and starts the glow timer, then to START
 * through the Crank coroutine. Crank calls SetIgnition only if the WAIT lamp was already off, and
 * _crankCo blocks further presses until the key springs back. EngineOn, SwitchPos and the WAIT
 * lamp are the state read by the update methods: UpdateSwitchVisual turns the knobs and sets the
 * panel glow and glow-plug hum, UpdateAudio tunes the engine and rolling tone, UpdateEngineNoise
 * pulses noise to RoundManager, and UpdateLamps builds the lamps on its first call and then swaps
 * materials when the light mode changes. The monitor is a quad fed by a render texture and a
 * stripped copy of the ship map's camera, and its target index wraps through the map's own target
 * list and goes out through TruckNet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        /// <summary>
        /// Creates an extra AudioSource on host. The defaults make a 3D linear source from 4 to 40
        /// m, and a non-null template's mixer group, spatial settings and volume are copied over
        /// them. The last lines then force full 3D linear rolloff again, cap minDistance at 4 m and
        /// clamp maxDistance between 10 and 45 m. For example, a template with
        /// minDistance 10 and maxDistance 60 ends at 4 m and 45 m. loop comes from the argument,
        /// not the template.
        /// </summary>
        private static AudioSource MakeAudio(GameObject host, AudioSource template, bool loop)
        {
            var a = host.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.loop = loop;
            a.spatialBlend = 1f; // positional wherever it's played from
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 4f;
            a.maxDistance = 40f;
            a.dopplerLevel = 0f;
            if (template != null)
            {
                a.outputAudioMixerGroup = template.outputAudioMixerGroup; // same mixer
                a.spatialBlend = template.spatialBlend;
                a.rolloffMode = template.rolloffMode;
                a.minDistance = template.minDistance;
                a.maxDistance = template.maxDistance;
                a.dopplerLevel = template.dopplerLevel;
                a.spread = template.spread;
                a.priority = template.priority;
                if (template.rolloffMode == AudioRolloffMode.Custom)
                    a.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                                     template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                a.volume = template.volume;
            }
            // Hearable whether we're at the engine, in the cab, or walking
            // nearby: full 3D, linear from 4 m out.
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = Mathf.Min(a.minDistance, 4f);
            a.maxDistance = Mathf.Clamp(a.maxDistance, 10f, 45f);
            return a;
        }



        /// <summary>
        /// Picks the key prompt in priority order: a running engine shows STOP first, then a key at
        /// OFF, then an active crank, then the WAIT lamp. A crank in progress therefore reads
        /// "Starting..." even while the lamp is still lit.
        /// </summary>
        internal string EngineSwitchTip()
        {
            if (EngineOn) return Lang.T("ENG STOP : [E]", "엔진 정지 : [E]");
            if (SwitchPos == EngineSwitch.Off) return Lang.T("Switch to RUN : [E]", "RUN으로 돌리기 : [E]");
            if (_crankCo != null) return Lang.T("Starting...", "시동 거는 중...");
            if (WaitLampOn) return Lang.T("WAIT TO START...", "예열 중... 기다리세요");
            return Lang.T("START : [E]", "시동 : [E]");
        }

        // The single E action: cycles the key. STOP->RUN->
        // START(cranks; with the WAIT lamp on it does nothing, with it off
        // the engine turns over and catches). E again stops from anywhere.
        private void OnEngineSwitch()
        {
            // Only the local driver can turn the key. A press during a running crank or on a
            // destroyed truck is ignored, and that also skips the hand reach, so a second crank
            // cannot overlap the first.
            if (!LocalIsDriver || _crankCo != null || Destroyed) return;
            LeftHandTo(_ignition);
            var vc = _tune.Vc;
            // A running engine stops from any key position: SetIgnition(false) silences it and the
            // remove-key click plays.
            if (EngineOn)
            {
                SwitchPos = EngineSwitch.Stop; SetIgnition(false);
                PlayClick(vc != null ? vc.removeKey : null);
                return;
            }
            // A press from OFF only moves the key to RUN and starts the glow-plug period,
            // GlowPlugTime seconds long. It returns without cranking.
            if (SwitchPos == EngineSwitch.Off)
            {
                SwitchPos = EngineSwitch.Run;
                _glowUntil = Time.time + GlowPlugTime;
                PlayClick(vc != null ? vc.twistKey : null);
                return;
            }
            // Any other press cranks. The WAIT lamp state is captured now, so a press made while
            // the lamp is lit fails for the whole crank, even if the lamp goes out mid-crank.
            _crankCo = StartCoroutine(Crank(!WaitLampOn));
        }

        /// <summary>
        /// Key clicks play as one-shots through the driver's movement AudioSource, so they come
        /// from the driver. Nothing plays if the clip, the driver or that source is missing.
        /// </summary>
        private void PlayClick(AudioClip c)
        {
            var dr = Driver;
            if (c != null && dr != null && dr.movementAudio != null)
                dr.movementAudio.PlayOneShot(c);
        }

        // Cranking: the switch sits at START for a moment; if the
        // wait lamp is off (warm) the engine catches, if not nothing happens
        // and the key springs back to RUN.
        private IEnumerator Crank(bool warm)
        {
            var vc = _tune.Vc;
            SwitchPos = EngineSwitch.Start;
            PlayClick(vc != null ? vc.twistKey : null);
            // With warm true the engine starts as soon as the key reaches START. The wait below
            // only holds the key there before it returns to RUN.
            // The key stood at START with the engine off, so the next UpdateEngineNoise sends the catch burst.
            if (warm) { _wasCranking = true; SetIgnition(true); }
            else Plugin.Log.LogInfo("START while the WAIT lamp was still on: nothing happens, wait for the lamp.");
            yield return new WaitForSeconds(0.35f);
            SwitchPos = EngineSwitch.Run;
            // Clearing _crankCo is what lets OnEngineSwitch accept presses again and lets
            // EngineSwitchTip stop showing "Starting...".
            _crankCo = null;
        }

        // Glow-plug hum while the WAIT lamp is on.
        private void UpdateGlowSound()
        {
            // A null _tune or Vc, or no engineRev clip, means no hum.
            var vc = _tune != null ? _tune.Vc : null;
            bool want = WaitLampOn && vc != null && vc.engineRev != null;
            // The hum source is created the first time the lamp is lit and then kept. It takes
            // engineAudio1's mixer and distance settings through MakeAudio, with volume
            // 0.7.
            if (want && _glowAudio == null)
            {
                _glowAudio = MakeAudio(gameObject, vc.engineAudio1, true);
                _glowAudio.clip = vc.engineRev;
                _glowAudio.loop = true;
                _glowAudio.volume = 0.7f;
                NearOnly(_glowAudio, 32f); // inside the truck only
            }
            if (_glowAudio == null) return;
            // Play and Stop are called only when want changes, so the looping hum is not restarted
            // each frame.
            if (want && !_glowAudio.isPlaying) _glowAudio.Play();
            else if (!want && _glowAudio.isPlaying) _glowAudio.Stop();
        }

        /// <summary>
        /// Aborts a crank in progress. Stopping the coroutine skips its final step, so this method
        /// clears _crankCo and puts the key back at RUN itself. The engine sound is stopped only if
        /// the engine has not caught, so a crank that already started it keeps running.
        /// </summary>
        private void CancelTryIgnition()
        {
            if (_crankCo == null) return;
            StopCoroutine(_crankCo);
            _crankCo = null;
            if (!EngineOn) _engineAudio.Stop();
            SwitchPos = EngineSwitch.Run;
        }

        // on: true = ignition on (engine start/run sound), false = off.
        private void SetIgnition(bool on)
        {
            var vc = _tune.Vc;
            // Returning when the state is unchanged keeps a second call from replaying the start
            // clip or restarting the run loop.
            if (on == EngineOn) return;
            EngineOn = on;
            if (on)
            {
                // The start clip plays as a one-shot on _engineAudio, and the run clip then loops
                // on the same source. UpdateAudio retunes pitch and volume only while engineRun is
                // the clip.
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
            // Driving pose: back to the seated idle.
            var dr = Driver;
            // On both start and stop, only the local driver's animator is reset, with SA_CarAnim
            // set to 0.
            if (dr != null && dr.playerBodyAnimator != null && LocalIsDriver)
                dr.playerBodyAnimator.SetInteger("SA_CarAnim", 0);
        }

        // --- Left hand control-reach -------------------------------------

        // Aim the hand at a control (held for HandTuner's hold time). Null
        // or a control we don't animate leaves the hand on the wheel.
        private void LeftHandTo(Transform t)
        {
            if (t == null) return;
            _leftHandTarget = t;
            // which control this is, so HandTuner can hold us there
            _leftHandKey =
                t == _ignition   ? "Ignition"  :
                t == _lightSwitch? "Lights"    :
                t == _parkBrake  ? "ParkBrake" :
                t == _wiperKnob  ? "Wipers"    : null;
            // Hold the reach, drop on release.
            _leftHandStart = Time.time;
            // The hold ends HandTuner.Hold seconds after the press, looked up by the key. A
            // control outside the four matched above passes a null key.
            _leftHandUntil = Time.time + HandTuner.Hold(_leftHandKey);
        }

        // Drive the dash switch: knob angle (START kicked to +60 while
        // held), panel level, wait lamp.
        private void UpdateSwitchVisual()
        {
            // The glow-plug hum is driven from here, so it follows the lamp for as long as this
            // visual update runs.
            UpdateGlowSound();
            // START is +60, RUN is 0 and any other position is -60 degrees. The knob turns toward
            // the target at 400 degrees per second, so RUN to START takes 0.15 s and OFF to START
            // 0.3 s. The angle is applied negated about PanelAxis.
            float targetAngle = SwitchPos == EngineSwitch.Start ? 60f :
                            SwitchPos == EngineSwitch.Run   ? 0f : -60f;
            _knobAngle = Mathf.MoveTowards(_knobAngle, targetAngle, 400f * Time.deltaTime);
            if (_ignition != null)
                _ignition.localRotation = Quaternion.AngleAxis(-_knobAngle, PanelAxis);
            // Headlight switch knob: OFF / SERVICE / BLACKOUT.
            if (_lightSwitch != null)
                _lightSwitch.localRotation = Quaternion.AngleAxis(
                    -(Lights == LightMode.Service ? 35f :
                      Lights == LightMode.Blackout ? 70f : 0f), PanelAxis);

            // Target panel level: 0 while the key is at OFF and the engine is stopped,
            // 0.35 in BLACKOUT, and 1 otherwise.
            float want = (SwitchPos != EngineSwitch.Off || EngineOn)
                ? (Lights == LightMode.Blackout ? 0.35f : 1f) : 0f;
            // Panel goes live once the key leaves OFF or the engine runs,
            // and the glow eases in rather than snapping on.
            float level = Mathf.MoveTowards(Mathf.Max(_panelLevel, 0f), want,
                                          Time.deltaTime * 3f);
            // The level moves 3 per second, so dark to full takes about 0.33 s, and materials are
            // rewritten only when it changes. Taking Max with 0 above means a negative stored
            // _panelLevel still counts as a change and forces the first write. Each colour is its
            // base scaled from 0.15 at level 0 to 1 at full, times DashGlow. At level 0.5 with
            // DashGlow 1, that is 0.575 of base. _panelBase needs one entry per _panelMats entry,
            // since both are read by the same index.
            if (!Mathf.Approximately(level, _panelLevel))
            {
                _panelLevel = level;
                for (int i = 0; i < _panelMats.Count; i++)
                    _panelMats[i].SetColor("_UnlitColor",
                        _panelBase[i] * Mathf.Lerp(0.15f, 1f, level)
                        * Plugin.DashGlow.Value);
                // Renderers swap material arrays only when the panel crosses 0.01 or DashGlow is
                // 0: Item3 while lit, Item2 while dark.
                bool panelOn = level > 0.01f && Plugin.DashGlow.Value > 0f;
                if (panelOn != _panelOn)
                {
                    _panelOn = panelOn;
                    foreach (var pr in _panelRenderers)
                        if (pr.r != null) pr.r.sharedMaterials = panelOn ? pr.litMats : pr.baseMats;
                }
            }
            // WAIT lamp follows the glow plugs.
            if (_waitLampRenderer != null && _lampOn != null)
            {
                // The lamp material is assigned only when it differs. With _lampOn null, the lamp
                // is left untouched.
                var wantMat = WaitLampOn ? _lampOn : _lampOff;
                if (_waitLampRenderer.sharedMaterial != wantMat)
                    _waitLampRenderer.sharedMaterial = wantMat;
            }
        }

        /// <summary>
        /// Picks one gear-stick clip at random. The int Random.Range excludes its upper bound, so
        /// any index from 0 to Length-1 can play. Nothing plays when Vc or the array is missing or
        /// empty.
        /// </summary>
        private void PlayGearSound()
        {
            var vc = _tune.Vc;
            if (vc == null) return;
            var arr = vc.gearStickAudios;
            if (arr != null && arr.Length > 0)
                _oneShotAudio.PlayOneShot(arr[UnityEngine.Random.Range(0, arr.Length)]);
        }

        // Engine + rolling/wind tone from the running vehicle.
        private void UpdateAudio()
        {
            if (_engineAudio == null) return;
            // Speed is the rigidbody's speed in any direction, or 0 with no rigidbody.
            float speed = _rb != null ? _rb.velocity.magnitude : 0f;

            if (EngineOn)
            {
                // The target rev mixes speed (75%, full at speed 18) and throttle (25%). For
                // example, speed 9 with throttle 1 gives 0.375 + 0.25 = 0.625, and the rev then
                // moves toward it at 1.2 per second.
                float target = Mathf.Clamp01(speed / 18f) * 0.75f + _throttle * 0.25f;
                _engineRpm01 = Mathf.MoveTowards(_engineRpm01, target, Time.deltaTime * 1.2f);
                // Pitch and volume are set only while the run loop is the clip, or when there is
                // no Vc. At rev 0.625 that gives pitch 1.35 and volume 0.8.
                if (_engineAudio.clip == _tune.Vc?.engineRun || _tune.Vc == null)
                {
                    _engineAudio.pitch = Mathf.Lerp(0.85f, 1.65f, _engineRpm01);
                    _engineAudio.volume = Mathf.Lerp(0.55f, 0.95f, _engineRpm01);
                }
            }
            else _engineRpm01 = 0f; // engine off: no rev

            // Rolling/wind tone scales with speed and only plays while a
            // wheel is on the ground.
            if (_rollingAudio != null && _rollingAudio.clip != null)
            {
                // The rolling target volume is 0 in the air or below speed 1, rising linearly to
                // 0.8 at speed 15; speed 8 gives 7/14 * 0.8 = 0.4. Volume fades toward the target
                // at 2 per second, and pitch runs from 0.8 at rest to 1.3 at speed 20.
                bool grounded = false;
                foreach (var w in _wheels) if (w.wc.isGrounded) { grounded = true; break; }
                float tVol = grounded ? Mathf.Clamp01((speed - 1f) / 14f) * 0.8f : 0f;
                _rollingAudio.volume = Mathf.MoveTowards(_rollingAudio.volume, tVol, Time.deltaTime * 2f);
                _rollingAudio.pitch = Mathf.Lerp(0.8f, 1.3f, Mathf.Clamp01(speed / 20f));
                // The source starts once the faded volume passes 0.01 and stops once it falls
                // back, so it does not keep playing silently.
                if (_rollingAudio.volume > 0.01f && !_rollingAudio.isPlaying) _rollingAudio.Play();
                else if (_rollingAudio.volume <= 0.01f && _rollingAudio.isPlaying) _rollingAudio.Stop();
            }
        }

        internal void PlayOneShot(AudioClip clip, float volume = 1f)
        {
            // A null clip or missing one-shot source is ignored.
            if (clip != null && _oneShotAudio != null) _oneShotAudio.PlayOneShot(clip, volume);
        }

        // --- Headlights + tail lights ------------------------------------

        private static Material Unlit(Color c)
        {
            // Returns null when the HDRP/Unlit shader cannot be found; BuildLampLenses checks
            // _headOn for this and builds no lamps. The colour goes to both _UnlitColor and the
            // main colour. The on colours, multiplied by 3, go above 1, which makes them much
            // brighter than the off ones.
            var sh = UnityEngine.Shader.Find("HDRP/Unlit");
            if (sh == null) return null;
            var m = new Material(sh);
            m.SetColor("_UnlitColor", c);
            m.color = c;
            HdMat.Opaque(m, true);
            return m;
        }

        // One side's lens: a bare emissive disc at the lamp position.
        private Renderer Lens(Vector3 m, bool front, Material mat)
        {
            // A cylinder primitive flattened to a disc, with its collider destroyed immediately so
            // the lens has no physics. The 90-degree X rotation turns the cylinder's Y axis along
            // local Z. The scale gives a disc 0.17 across for heads and 0.11 for tails.
            var g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            var col = g.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            g.name = front ? "HeadLens" : "TailLens";
            g.transform.SetParent(_modelRoot, false);
            g.transform.localPosition = SwapYZ(m); // the beam-head pos the lights sit at
            g.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            g.transform.localScale = front
                ? new Vector3(0.17f, 0.012f, 0.17f) : new Vector3(0.11f, 0.012f, 0.11f);
            var r = g.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.allowOcclusionWhenDynamic = false;
            return r;
        }

        // One side's lamp: bezel + trim + lens + dome + four screws. The
        // lens disc and the dome carry the lamp's on/off material.
        private Renderer LampAssembly(Vector3 m, bool front)
        {
            // The local Part function makes a collider-less, shadowless primitive under root,
            // placed in root's own space, with cylinders turned to lie along Z.
            var root = new GameObject(front ? "HeadLamp" : "TailLamp").transform;
            Transform Part(PrimitiveType t, string partName, Vector3 pos, Vector3 scale, Material mat)
            {
                var g = GameObject.CreatePrimitive(t);
                var col = g.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.DestroyImmediate(col);
                g.name = partName;
                g.transform.SetParent(root, false);
                g.transform.localPosition = pos;
                g.transform.localScale = scale;
                if (t == PrimitiveType.Cylinder) g.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                var rr = g.GetComponent<MeshRenderer>();
                rr.sharedMaterial = mat;
                rr.shadowCastingMode = ShadowCastingMode.Off;
                rr.allowOcclusionWhenDynamic = false;
                return g.transform;
            }

            // The root faces forward for a head lamp and backward for a tail lamp, so each part's
            // +Z offset points away from the truck. Head lamps are also scaled to 0.56.
            root.SetParent(_modelRoot, false);
            root.localPosition = SwapYZ(m); // base at the bumper, glass face forward
            root.localRotation = Quaternion.LookRotation(
                front ? Vector3.forward : Vector3.back, Vector3.up);
            if (front) root.localScale = Vector3.one * 0.56f; // smaller bullet headlamp

            // Three new materials are made per assembly, and a null one is skipped. Black plastic
            // gets smoothness 0.2 and metallic 0. Chrome and the dark screw material get
            // smoothness 0.75 and metallic 0.9.
            var blackPlastic = MakeMat(new Color(0.05f, 0.05f, 0.05f));
            var chrome       = MakeMat(new Color(0.62f, 0.63f, 0.60f));
            var dark         = MakeMat(new Color(0.40f, 0.40f, 0.38f));
            foreach (var mm in new[] { blackPlastic, chrome, dark })
            {
                if (mm == null) continue;
                if (mm.HasProperty("_Smoothness")) mm.SetFloat("_Smoothness", mm == blackPlastic ? 0.2f : 0.75f);
                if (mm.HasProperty("_Metallic"))   mm.SetFloat("_Metallic", mm == blackPlastic ? 0f : 0.9f);
                HdMat.Opaque(mm, true);
            }

            // Black bezel, chrome trim ring, lens disc and a domed cover.
            Part(PrimitiveType.Cylinder, "Bezel", new Vector3(0f,0f,0.012f), new Vector3(0.19f,0.014f,0.19f), blackPlastic);
            Part(PrimitiveType.Cylinder, "Trim",  new Vector3(0f,0f,0.028f), new Vector3(0.158f,0.006f,0.158f), chrome);
            // The lens and dome start with their side's off material, so _headOff and _tailOff
            // must be set before the first assembly.
            var lensMat = front ? _headOff : _tailOff;
            var lensT = Part(PrimitiveType.Cylinder, "Lens", new Vector3(0f,0f,0.035f), new Vector3(0.138f,0.008f,0.138f), lensMat);
            var domeT = Part(PrimitiveType.Sphere, "LensDome", new Vector3(0f,0f,0.040f), new Vector3(0.128f,0.128f,0.035f), lensMat);
            for (int k = 0; k < 4; k++) // four retaining screws around the ring
            {
                // The screws sit at 45, 135, 225 and 315 degrees on a circle of radius 0.084. The
                // first is at about (0.059, 0.059).
                float th = (45f + 90f * k) * Mathf.Deg2Rad;
                Part(PrimitiveType.Sphere, "Screw", new Vector3(Mathf.Cos(th)*0.084f, Mathf.Sin(th)*0.084f, 0.024f), Vector3.one * 0.012f, dark);
            }

            // The lens disc goes straight into the lens list; the dome is
            // returned for the caller to add.
            (front ? _headLensR : _tailLensR).Add(lensT.GetComponent<Renderer>());
            // Both renderers end up in the side's lens list, the lens here and the dome through
            // the caller, so UpdateLamps recolours both.
            return domeT.GetComponent<Renderer>();
        }

        // Once, on the first update: build a lamp on every head and tail
        // position and clone the headlight into a red light per tail lamp.
        private void BuildLampLenses()
        {
            // Set first so the build is attempted once, even when the shader is missing and the
            // method returns early.
            _lampsBuilt = true;
            // The four materials are made before any assembly, because LampAssembly reads the off
            // ones.
            _headOn  = Unlit(new Color(1f, 0.97f, 0.85f) * 3f);
            _headOff = Unlit(new Color(0.55f, 0.55f, 0.50f));
            _tailOn  = Unlit(new Color(1f, 0.05f, 0.03f) * 3f);
            _tailOff = Unlit(new Color(0.28f, 0.03f, 0.02f));
            if (_headOn == null) return;
            foreach (var p in HeadLens) _headLensR.Add(LampAssembly(p, true));
            foreach (var p in TailLens) _tailLensR.Add(LampAssembly(p, false));
            // Tail lights: a dim red wash behind each lens, on when lit.
            if (_headLights != null && _headLights.Length > 0 && _headLights[0] != null)
                foreach (var p in TailLens)
                {
                    // Each tail light is a clone of the first headlight, parented to _modelRoot
                    // and pointed backward. It is red, with no shadows, range 7, and 6% of the
                    // first stored head intensity (or the clone's own when _headIntensity is
                    // empty); 1000 gives 60. It starts inactive until UpdateLamps turns it on.
                    var go = UnityEngine.Object.Instantiate(_headLights[0].gameObject,
                                                 _modelRoot, false);
                    go.name = "TailLight";
                    go.transform.localPosition = SwapYZ(p - new Vector3(0f, 0.06f, 0f)); // just behind the lens
                    go.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
                    var l = go.GetComponent<Light>();
                    // A clone with no Light is destroyed and skipped, so _tailLights can hold
                    // fewer entries than TailLens.
                    if (l == null) { UnityEngine.Object.Destroy(go); continue; }
                    l.color = new Color(1f, 0.08f, 0.05f);
                    l.intensity = (_headIntensity != null && _headIntensity.Length > 0 ? _headIntensity[0] : l.intensity) * 0.06f;
                    l.range = 7f;
                    if (l.type == LightType.Spot) l.spotAngle = 120f; // a wash, not a beam
                    l.shadows = LightShadows.None;
                    go.SetActive(false);
                    _tailLights.Add(l);
                }
            // Cab lights: warm interior spots, only while the engine is
            // running.
            if (_headLights != null && _headLights.Length > 0 && _headLights[0] != null
                && Plugin.CabinLight.Value > 0f)
            {
                // Two cab positions, each with its own base range. They are built only when the
                // CabinLight setting is above 0.
                var cab = new (Vector3 pos, float range)[]
                {
                    (new Vector3(0f,  0.05f, 1.42f), 3.2f),
                    (new Vector3(0f, -1.55f, 1.30f), 2.6f),
                };
                foreach (var c in cab)
                {
                    var go = UnityEngine.Object.Instantiate(_headLights[0].gameObject,
                                                 _modelRoot, false);
                    go.name = "CabinLight";
                    go.transform.localPosition = SwapYZ(c.pos);
                    go.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
                    var l = go.GetComponent<Light>();
                    if (l == null) { UnityEngine.Object.Destroy(go); continue; }
                    l.color = new Color(1f, 0.93f, 0.80f);
                    // Intensity is 3.5% of the head intensity times CabinLight. Range is the base
                    // range times S times 0.6, so 3.2 becomes 1.92 * S.
                    l.intensity = (_headIntensity != null && _headIntensity.Length > 0
                        ? _headIntensity[0] : l.intensity) * 0.035f * Plugin.CabinLight.Value;
                    l.range = c.range * S * 0.6f;
                    if (l.type == LightType.Spot) l.spotAngle = 165f; // a wash, not a beam
                    l.shadows = LightShadows.None;
                    go.SetActive(false);
                    // Cab lights are kept as GameObjects and stay inactive until UpdateLamps sees
                    // the engine running.
                    _cabinLights.Add(go);
                }
            }
            // Highbeam cone tracks its lenses.
            if (_headlights != null)
                _headlights.transform.localPosition = L(0f, 2.1f, 0.84f);
            Plugin.Log.LogInfo($"Lamps: {_headLensR.Count} head lenses, {_tailLensR.Count} tail lenses, {_tailLights.Count} red lights.");
        }

        // Lamps follow the light switch; a destroyed truck goes dark.
        private void UpdateLamps()
        {
            // The first call builds the lamps, so _modelRoot and the headlight references must be
            // set by then.
            if (!_lampsBuilt) BuildLampLenses();
            // Cabin lights are on whenever the engine is running,
            // regardless of the lamp switch.
            bool engOn = EngineOn && !Destroyed;
            // Cab lights are switched only when the running-and-not-destroyed state changes.
            if (engOn != _cabinOn)
            {
                _cabinOn = engOn;
                foreach (var go in _cabinLights) if (go != null) go.SetActive(engOn);
            }
            // OFF = all dark, SERVICE = head and tail lamps,
            // BLACKOUT = tail lamps only.
            var eff = Destroyed ? LightMode.Off : Lights;
            // Everything below runs only when the effective mode changes, so materials and lights
            // are not rewritten each frame.
            if (eff == _lampState) return;
            _lampState = eff;
            bool anyOn = eff != LightMode.Off;
            // blackout is true in BLACKOUT. It keeps the head lenses on the off material while the
            // tail lenses and red lights stay lit.
            bool blackout       = eff == LightMode.Blackout;
            foreach (var r in _headLensR) if (r != null)
                r.sharedMaterial = anyOn && !blackout ? _headOn : _headOff;
            foreach (var r in _tailLensR) if (r != null)
                r.sharedMaterial = anyOn ? _tailOn : _tailOff;
            foreach (var l in _tailLights) if (l != null)
                l.gameObject.SetActive(anyOn);
        }

        // --- Sound ---------------------------------------------------------

        // Engine noise the enemies can hear: a pulse every 0.75 s while
        // cranking or running, louder with the revs, and one burst the
        // moment the engine catches.
        private void UpdateEngineNoise()
        {
            // A destroyed truck makes no engine noise, and this also skips updating _wasCranking.
            if (RoundManager.Instance == null || Destroyed) return;
            // The noise comes from a fixed point on the truck, converted to world space on each
            // call.
            var at = transform.TransformPoint(L(0f, 1.6f, 0.9f));
            // Cranking covers the glow-plug wait as well as START, so the WAIT period already
            // makes noise.
            bool cranking = !EngineOn && (WaitLampOn || SwitchPos == EngineSwitch.Start);
            // the engine catching is a big sudden racket -- emit it once
            if (EngineOn && _wasCranking)
                RoundManager.Instance.PlayAudibleNoise(at, 18f, 0.6f, 0, false, 2692);
            // After the check above, _wasCranking records this call's cranking state, and it is
            // false while the engine runs. The catch burst therefore fires once, on the first call
            // that finds the engine on after a cranking call, and it ignores the 0.75 s timer.
            _wasCranking = cranking && !EngineOn;
            if ((!EngineOn && !cranking) || Time.time < _nextEngineNoise) return;
            _nextEngineNoise = Time.time + 0.75f;
            float range; float noiseLevel;
            // The pulse picks range and level by state: cranking uses 15 at
            // 0.60, and the running bands split at revs 0.6 and 0.25. For example, rev 0.625 falls
            // in the 32 band at 0.75.
            if (!EngineOn)   { range = 15f; noiseLevel = 0.60f; } // dry stutter while she turns over
            else if (_engineRpm01 > 0.6f) { range = 32.0f; noiseLevel = 0.75f; } // hard revving
            else if (_engineRpm01 > 0.25f) { range = 25.0f; noiseLevel = 0.60f; } // cruising
            else { range = 11.0f; noiseLevel = 0.50f; } // idle
            RoundManager.Instance.PlayAudibleNoise(at, range, noiseLevel, 0, false, 2692);
        }

        // --- Monitor targets -----------------------------------------------
        // One target on screen at a time; the list is the ship map's.

        private static List<TransformAndName> RadarTargets
        {
            get
            {
                // Reads the map screen's target list by reflection through FRadarTargets. It
                // returns null when there is no round, map screen or field, or when the value is
                // not a List<TransformAndName>. The list is the map's own object, so its contents
                // and count follow the map.
                var mr = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
                if (mr == null || FRadarTargets == null) return null;
                return FRadarTargets.GetValue(mr) as List<TransformAndName>;
            }
        }

        // Who the screen is covering -- shown in the label above it.
        internal string MonitorTargetName
        {
            get
            {
                var list = RadarTargets;
                if (list == null || list.Count == 0) return "-";
                // The index is clamped into range, so a stale _monTarget past the end names the
                // last entry; 5 with three targets shows entry 2. Null entries or empty names show
                // "-".
                var t = list[Mathf.Clamp(_monTarget, 0, list.Count - 1)];
                return t != null && !string.IsNullOrEmpty(t.name) ? t.name : "-";
            }
        }

        // Advance to the next target and tell the others.
        private void NextMonitorTarget()
        {
            var list = RadarTargets;
            int n = list != null ? list.Count : 0;
            if (n == 0) return;
            // Wraps to 0 after the last target: index 2 of 3 becomes 0, and a stale 5 with 3
            // targets gives 6 % 3 = 0.
            SetMonitorTarget((_monTarget + 1) % n, send: true);
        }

        internal void SetMonitorTarget(int index, bool send)
        {
            // Negative indexes become 0. There is no upper bound here, so readers clamp.
            _monTarget = Mathf.Max(0, index);
            // With send true, the index goes to TruckNet.SendMonitor with ulong.MaxValue as its
            // second argument. With send false, it is only applied here.
            if (send) TruckNet.SendMonitor(_monTarget);
            // A quiet click, the first gear-stick clip at volume 0.25, marks the change whether
            // sent or not, when the source and clips exist.
            if (_oneShotAudio != null && _tune.Vc != null
                && _tune.Vc.gearStickAudios != null && _tune.Vc.gearStickAudios.Length > 0)
                _oneShotAudio.PlayOneShot(_tune.Vc.gearStickAudios[0], 0.25f);
        }

        // --- Exterior monitor --------------------------------------------

        // The screen: a quad with the radar camera's render texture on it
        // while it runs, a dark rectangle when it doesn't.
        private void BuildMonitor()
        {
            // Set at the start so the screen is built once.
            _monBuilt = true;
            var scrGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            scrGo.name = "RadarScreen";
            UnityEngine.Object.Destroy(scrGo.GetComponent<Collider>());
            // Parented to the truck's own transform rather than _modelRoot, at ScreenCenter and
            // sized ScreenW by ScreenH times S. Destroy removes the quad's collider at the end of
            // the frame.
            scrGo.transform.SetParent(transform, false);
            scrGo.transform.localPosition = L(ScreenCenter);
            scrGo.transform.localRotation = Quaternion.identity;
            scrGo.transform.localScale = new Vector3(ScreenW * S, ScreenH * S, 1f);
            _monScreen = scrGo.GetComponent<MeshRenderer>();
            _monScreen.shadowCastingMode = ShadowCastingMode.Off;
            var uShader = Shader.Find("HDRP/Unlit");
            _monOff = new Material(uShader) { name = "GJ_RadarOff" };
            _monOff.SetColor("_UnlitColor", new Color(0.02f, 0.03f, 0.02f));
            HdMat.Opaque(_monOff, true);
            // The radar renders into a 384x384 texture with a 24-bit depth buffer. The on material
            // shows it under a white tint so the image is unchanged, and the screen starts on the
            // dark material.
            _monRT = new RenderTexture(384, 384, 24) { name = "GJ_HMMWV_Radar" };
            _monOn = new Material(uShader) { name = "GJ_RadarOn" };
            _monOn.SetColor("_UnlitColor", Color.white);
            _monOn.SetTexture("_UnlitColorMap", _monRT);
            HdMat.Opaque(_monOn, true);
            _monScreen.sharedMaterial = _monOff;
        }

        // The ship map's camera, copied and rendered into _monRT.
        private bool MakeMonitorCamera()
        {
            // Looks for the map's camera in a field named mapCamera, then cam, read through
            // Harmony's Traverse. It returns false and makes nothing when there is no round, map
            // screen or camera.
            var mr = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
            Camera src = null;
            if (mr != null)
            {
                var t = Traverse.Create(mr);
                src = t.Field("mapCamera").GetValue<Camera>()
                    ?? t.Field("cam").GetValue<Camera>();
            }
            if (src == null) return false;
            var go = UnityEngine.Object.Instantiate(src.gameObject);
            go.name = "GJ_HMMWV_RadarCamera";
            // The copy's children are destroyed, and every Behaviour except the Camera and an
            // HDAdditionalCameraData is destroyed, so the copy runs none of the source's scripts.
            // Destroy takes effect at the end of the frame.
            foreach (Transform ch in go.transform) UnityEngine.Object.Destroy(ch.gameObject);
            // Strip every behaviour but the Camera and its HDRP data.
            foreach (var bh in go.GetComponents<Behaviour>())
                if (!(bh is Camera) && bh.GetType().Name != "HDAdditionalCameraData")
                    UnityEngine.Object.Destroy(bh);
            _monCam = go.GetComponent<Camera>();
            _monCam.targetTexture = _monRT;
            // Pointed at _monRT and disabled, the camera does not render on its own; a frame
            // reaches the texture only through an explicit Render call.
            _monCam.enabled = false;
            go.transform.rotation = src.transform.rotation;
            Plugin.Log.LogInfo($"HMMWV radar camera made from '{src.name}'.");
            return true;
        }
    }
}
