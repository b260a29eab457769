/*
 * Runs the truck's turret gun. The local gunner's trigger paces the rounds, builds heat and sets
 * an overheat lockout. Each round is resolved at once by a sorted raycast along the aim plus a
 * capsule test for players, and a pooled tracer, a casing and sounds follow as scenery. Trigger
 * and aim go out about every 0.066 s or on change, and other clients feed them through ApplyNetGun
 * into UpdateRemoteGun, which replays rounds visually without calling any Hit. Player hits and
 * giant aggro are sent to whichever client owns them, and DrawGunHud reads the shared heat and
 * marker timestamps.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        /// <summary>
        /// Steps every live casing as a simple particle: gravity, a ray-swept move, a lossy bounce
        /// and a spin.
        /// </summary>
        private void UpdateCasings(float dt)
        {
            // Nothing runs with no casings or with a zero or negative step, such as a paused
            // frame.
            if (_casings.Count == 0 || dt <= 0) return;
            // Without StartOfRound the ray tests every layer.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            foreach (Casing c in _casings) {
                if (!c.On) continue;
                // Expired casings are hidden and flagged off but stay in _casings.
                if (Time.time > c.Die) { c.On = false; c.T.gameObject.SetActive(false); continue; }
                c.V += Physics.gravity * dt;
                Vector3 p = c.T.position;
                Vector3 d = c.V * dt;
                // The ray covers this step plus 1 cm, so a fast casing stops on a surface instead
                // of passing through it in one frame; near-zero steps skip the test because
                // normalising them is meaningless.
                if (d.sqrMagnitude > 1e-8f && Physics.Raycast(p, d.normalized, out RaycastHit h, d.magnitude + 0.01f, mask, QueryTriggerInteraction.Ignore)) {
                    // Setting the casing 1 cm off the surface keeps the next frame's ray from
                    // starting inside the collider.
                    c.T.position = h.point + h.normal * 0.01f;
                    // n is the part of the velocity sliding along the surface and t the part into
                    // it. The bounce keeps 55% of the slide and reflects 25–40% of the impact, so
                    // on a floor (2,-5,0) becomes (1.1, 1.25..2.0, 0).
                    Vector3 n = Vector3.ProjectOnPlane(c.V, h.normal);
                    Vector3 t = c.V - n;
                    c.V = n * 0.55f - t * Random.Range(0.25f, 0.4f);
                    // Adding 90% of the struck body's point velocity lets casings landing on a
                    // moving truck bed move with it.
                    if (h.rigidbody != null) c.V += h.rigidbody.GetPointVelocity(h.point) * 0.9f;
                    c.Spin *= 0.5f;
                    c.Bounces++;
                    // A casing that is slower than 0.3 m/s or has bounced a fifth time settles: it
                    // matches the body under it or stops dead.
                    if (c.V.magnitude < 0.3f || c.Bounces > 4) c.V = h.rigidbody != null ? h.rigidbody.GetPointVelocity(h.point) : Vector3.zero;
                } else {
                    c.T.position = p + d;
                }
                // Spin is in degrees per second about world axes, and each bounce halves it.
                c.T.Rotate(c.Spin * dt, Space.World);
            }
        }

        /// <summary>
        /// Plays the casing clink during and after a burst on a source attached to the turret;
        /// clips and the source are created lazily on the first call.
        /// </summary>
        private void UpdateCasingSound(bool firing)
        {
            // The flag makes the load run only once, so if no clip is found the method returns at
            // the next check on every later call without touching the disk again.
            if (!_casingClipTried) {
                _casingClipTried = true;
                // Files gun_casings_1 to gun_casings_6 are tried, and any that are missing or fail
                // to decode are skipped.
                for (int i = 1; i <= 6; i++) { AudioClip c = LoadWav("gun_casings_" + i + ".wav"); if (c != null) _casingClips.Add(c); }
            }
            if (_casingClips.Count == 0) return;
            if (_casingAudio == null && _turretGun != null) {
                _casingAudio = MakeAudio(_turretGun.gameObject, _tune.Vc != null ? _tune.Vc.engineAudio1 : null, false);
                _casingAudio.maxDistance = Mathf.Max(_casingAudio.maxDistance, 35f);  // casings must be audible down the truck, not just at the turret
            }
            if (_casingAudio == null) return;
            float now = Time.time;
            if (firing) {
                // The first frame of a burst records its start and holds the first clink back 0.5
                // s, as the brass would need time to land.
                if (_burstStart < 0f) { _burstStart = now; _nextCasingSound = now + 0.5f; }
                // Firing again cancels any pending tail clink.
                _casingTailAt = -1f;
                // Casings keep tinkling for the whole burst, one clip after another.
                if (now >= _nextCasingSound) { PlayCasings(); _nextCasingSound = now + Random.Range(0.7f, 1.1f); }
            } else if (_burstStart >= 0f) {
                // Only bursts held longer than 0.1 s earn a tail clink 0.5 s after release; a
                // quick tap gets none.
                if (now - _burstStart > 0.1f) _casingTailAt = now + 0.5f;
                _burstStart = -1f;
            }
            // The tail plays once and is cleared.
            if (!firing && _casingTailAt > 0f && now >= _casingTailAt) { _casingTailAt = -1f; PlayCasings(); }
        }

        /// <summary>
        /// Picks a random casing clip at slightly varied pitch and volume; callers make sure clips
        /// and the source exist.
        /// </summary>
        private void PlayCasings()
        {
            int n = _casingClips.Count;
            int pick = Random.Range(0, n);
            // A repeat is moved on by 1..n-1 places modulo n, so the same clip never plays twice
            // in a row: with n=6 and last=2, the result is 3, 4, 5, 0 or 1.
            if (n > 1 && pick == _lastCasingClip) pick = (pick + 1 + Random.Range(0, n - 1)) % n;
            _lastCasingClip = pick;
            _casingAudio.pitch = Random.Range(0.92f, 1.08f);
            _casingAudio.PlayOneShot(_casingClips[pick], Random.Range(0.75f, 1.0f));
        }

        /// <summary>
        /// Returns the first idle tracer, or grows the pool by one LineRenderer childed to the
        /// truck. The pool therefore holds as many tracers as were ever live at once, and the
        /// caller must fill in From, To, Len, T0 and On.
        /// </summary>
        private Tracer GetTracer()
        {
            foreach (Tracer t in _tracers) if (!t.On) return t;
            GameObject go = new GameObject("GJ_Tracer");
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.numCapVertices = 2;
            // Point 0 is the tail and point 1 the head, so the streak widens toward the head.
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.01f), new Keyframe(1f, 0.045f));
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            if (_tracerMat != null) lr.material = _tracerMat;
            // A new line stays hidden until UpdateTracers positions it, so it never flashes at
            // stale points.
            lr.enabled = false;
            Tracer t = new Tracer { L = lr };
            _tracers.Add(t);
            return t;
        }

        /// <summary>
        /// Moves each live tracer as a streak of TracerLength travelling at TracerSpeed from T0,
        /// clipped to the path between From and To.
        /// </summary>
        private void UpdateTracers()
        {
            foreach (Tracer t in _tracers) {
                if (!t.On) continue;
                float travelled = (Time.time - t.T0) * TracerSpeed;
                float tail = travelled - TracerLength;
                // The tracer is retired once its tail passes the end of the path.
                if (tail >= t.Len) { t.On = false; t.L.enabled = false; continue; }
                Vector3 d = (t.To - t.From).normalized;
                // The tail is clamped at 0 early on, so the streak grows out of the muzzle, and
                // the head is clamped at Len, so it shrinks into the hit point.
                t.L.SetPosition(0, t.From + d * Mathf.Clamp(tail, 0f, t.Len));
                t.L.SetPosition(1, t.From + d * Mathf.Min(travelled, t.Len));
                t.L.enabled = true;
            }
        }

        /// <summary>
        /// Runs on the gunner's machine each frame: reads the trigger, broadcasts it, paces and
        /// fires rounds, tracks heat and drives the loop and casing sounds.
        /// </summary>
        private void UpdateGunFire(PlayerControllerB p)
        {
            if (_turretGun == null) return;
            if (!_gunAudioReady) SetupGunAudio();
            float dt = Time.deltaTime;
            // The trigger counts only for the local player with no UI or tuner holding input, the
            // left mouse button held and no overheat lockout.
            bool pull = p == TruckDebugSpawner.LocalPlayer
                && !TruckDebugSpawner.UiBlocksInput(p) && !HandTuner.Editing
                && Mouse.current != null && Mouse.current.leftButton.isPressed && !GunOverheated;
            _gunFiring = pull;
            // A heartbeat every 0.066 s, sent at once when the trigger changes, so remote clients
            // start and stop without waiting for the next tick.
            if (Time.time >= _nextGunSend || pull != _lastSentFiring) {
                _nextGunSend = Time.time + 0.066f;
                _lastSentFiring = pull;
                TruckNet.SendGun(_gunYaw, _gunPitch, _gunAimYaw, pull);
            }
            if (pull) {
                if (Time.time >= _nextShot) {
                    // Advancing from the previous due time keeps the average rate at FireRate, and
                    // the Max with Time.time stops a long hitch from saving up a burst. At most
                    // one round fires per frame.
                    _nextShot = Mathf.Max(_nextShot + 1f / FireRate, Time.time);
                    FireRound(p);
                    // Heat is capped at 1, and reaching it starts a lockout that blocks the
                    // trigger until heat is back to zero.
                    GunHeat = Mathf.Min(1f, GunHeat + HeatPerShot);
                    if (GunHeat >= 1f) {
                        GunOverheated = true;
                        if (_overheatClip != null) _gunOneShot.PlayOneShot(_overheatClip, 0.8f);
                        HUDManager.Instance?.DisplayTip("M2", Lang.T("Overheated! Wait for it to cool down.", "과열! 식을 때까지 기다리세요."), true);
                        Plugin.Log.LogInfo("Gun overheated.");
                    }
                }
            } else {
                // Keeps the schedule current while idle, so the next press fires on its first
                // frame.
                _nextShot = Mathf.Max(_nextShot, Time.time);
                // The lockout cools at its own OverheatCoolPerSecond rate instead of
                // CoolPerSecond.
                GunHeat = Mathf.Max(0f, GunHeat - (GunOverheated ? OverheatCoolPerSecond : CoolPerSecond) * dt);
                if (GunOverheated && GunHeat <= 0f) GunOverheated = false;
            }
            if (_gunLoop != null && _loopClip != null) {
                // Holding the trigger starts the loop, and letting go stops it and adds the tail
                // clip.
                if (pull && !_gunLoop.isPlaying) _gunLoop.Play();
                else if (!pull && _gunLoop.isPlaying) { _gunLoop.Stop(); if (_tailClip != null) _gunOneShot.PlayOneShot(_tailClip, 1f); }
            }
            UpdateCasingSound(pull);
            // Recoil decays at 12 units per second, so from its 2.5 cap it settles in about 0.21
            // s.
            _recoil = Mathf.MoveTowards(_recoil, 0f, dt * 12f);
        }

        // Screen-height recoil fraction the chase camera applies this frame.
        internal float GunRecoil => _recoil;

        // Remote crews never run UpdateGunFire, so in the gun seats this is what
        // keeps their turret -- and their view out of it -- swinging together.
        internal void ApplyNetGun(float yaw, float pitch, float aimYaw, bool firing)
        {
            // The seat we gun from is driven locally, so echoes of our own aim are ignored.
            int gs = GunnerSeat;
            if (gs >= 0 && _localSeat == gs) return;  // we drive that turret ourselves
            _gunYaw = yaw; _gunPitch = pitch; _gunAimYaw = aimYaw;
            // The turret's rest local pose is recorded once, on the first update, before
            // ApplyGunYaw first moves it.
            if (_turretGun != null && !_gunRestSet) {
                _gunRestSet = true;
                _gunRestPos = _turretGun.localPosition;
                _gunRestRot = _turretGun.localRotation;
            }
            ApplyGunYaw();
            // Read by UpdateRemoteGun, which fires the replayed rounds.
            _netFiring = firing;
        }

        /// <summary>
        /// Replays another client's fire: the same pacing, tracer, casing, recoil and sound as
        /// local fire, with no damage dealt.
        /// </summary>
        private void UpdateRemoteGun(float dt)
        {
            if (_turretGun == null) return;
            int gs = GunnerSeat;
            // Firing also needs someone in the gunner seat, so a last "firing" flag from a crew
            // member who has left is not replayed.
            bool pull = _netFiring && gs >= 0 && _seats[gs].Occupant != null;
            if (pull && !_gunAudioReady) SetupGunAudio();
            if (pull) {
                if (Time.time >= _netNextShot) {
                    _netNextShot = Mathf.Max(_netNextShot + 1f / FireRate, Time.time);
                    _netShots++;
                    Vector3 muzzle = _turretGun.TransformPoint(MuzzleLocal);
                    // Remote rounds follow the barrel's bore, not GunAimPoint.
                    Vector3 aimDir = _turretGun.TransformDirection(GunBore).normalized;
                    Vector3 hitPoint = muzzle + aimDir * 120f;
                    int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersRoomMaskDefaultAndPlayers | (1 << 19) : ~0;
                    // RaycastNonAlloc results are unordered, so the loop keeps the nearest by
                    // comparing each hit with the current end point. Triggers are ignored here.
                    int n = Physics.RaycastNonAlloc(muzzle, aimDir, RayBuf, 120f, mask, QueryTriggerInteraction.Ignore);
                    for (int j = 0; j < n; j++) {
                        RaycastHit h = RayBuf[j];
                        // The truck's own colliders never stop the replayed round.
                        if (h.collider != null && !h.collider.transform.IsChildOf(transform) && h.distance < Vector3.Distance(muzzle, hitPoint))
                            hitPoint = h.point;
                    }
                    Tracer tr = GetTracer();
                    tr.From = muzzle; tr.To = hitPoint; tr.Len = Vector3.Distance(muzzle, hitPoint); tr.T0 = Time.time; tr.On = true;
                    EjectCasing();
                    _recoil = Mathf.Min(_recoil + 0.9f, 2.5f);
                    // Only the server plays the enemy-audible noise, on every second replayed
                    // round.
                    if (_netShots % 2 == 0 && TruckNet.IsServer && RoundManager.Instance != null) {
                        try { RoundManager.Instance.PlayAudibleNoise(muzzle, Plugin.GunNoiseRange.Value, 0.9f, 0, false, 9127); } catch { }
                    }
                }
            } else _netNextShot = Mathf.Max(_netNextShot, Time.time);
            if (_gunLoop != null && _loopClip != null) {
                if (pull && !_gunLoop.isPlaying) _gunLoop.Play();
                else if (!pull && _gunLoop.isPlaying) { _gunLoop.Stop(); if (_tailClip != null) _gunOneShot.PlayOneShot(_tailClip, 1f); }
            }
            UpdateCasingSound(pull);
            // ApplyGunYaw is re-run only while recoil is decaying, so the visible kick settles.
            if (_recoil > 0f) { _recoil = Mathf.MoveTowards(_recoil, 0f, dt * 12f); ApplyGunYaw(); }
        }

        /// <summary>
        /// Loads a WAV beside the plugin assembly into an AudioClip, returning null and logging a
        /// warning on any failure.
        /// </summary>
        private static AudioClip LoadWav(string file)
        {
            try {
                // If the assembly directory is null, the bare file name is used as the path.
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", file);
                if (!System.IO.File.Exists(path)) { Plugin.Log.LogWarning(file + " not found"); return null; }
                // Wav.Decode returns interleaved float samples, or null with a message in err.
                float[] data = Wav.Decode(System.IO.File.ReadAllBytes(path), out int ch, out int rate, out string err);
                if (data == null) { Plugin.Log.LogWarning(file + ": " + err); return null; }
                // The sample count per channel is the array length divided by channels: 96000
                // stereo floats make 48000 frames.
                AudioClip clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(file), data.Length / ch, ch, rate, false);
                clip.SetData(data, 0);
                return clip;
            } catch (System.Exception e) { Plugin.Log.LogWarning(file + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Passive cooling, using CoolPerSecond even during a lockout, which ends when heat reaches
        /// zero.
        /// </summary>
        private void CoolGun(float dt)
        {
            GunHeat = Mathf.Max(0f, GunHeat - CoolPerSecond * dt);
            if (GunOverheated && GunHeat <= 0f) GunOverheated = false;
        }

        // M2: one .50 BMG round down the bore -- real muzzle flash and recoil, and the
        // hit is resolved the instant it's fired. The tracer that trails behind it is
        // pure scenery: the round has already landed wherever it landed.
        private void FireRound(PlayerControllerB p)
        {
            // The shot counter paces the noise (every second round) and the camera shake (every
            // third).
            _shotCount++;
            Vector3 muzzle = _turretGun.TransformPoint(MuzzleLocal);
            // Aims at GunAimPoint unless it lies within 1 m of the muzzle, where the direction
            // would be unreliable, in which case the bore is used.
            Vector3 aimDir = (GunAimPoint - muzzle).sqrMagnitude > 1.0f
                ? (GunAimPoint - muzzle).normalized
                : _turretGun.TransformDirection(GunBore);
            // Enemies hear every second round, and a failure is logged without stopping the shot.
            if (_shotCount % 2 == 0 && RoundManager.Instance != null) {
                try { RoundManager.Instance.PlayAudibleNoise(muzzle, Plugin.GunNoiseRange.Value, 0.9f, 0, false, 9127); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("Gun noise: " + ex.Message); }
            }
            EjectCasing();
            // Continuous burst keeps gun_loop.wav's own continuous fire going -- a
            // separate gun_shot.wav here is what made every shot sound like two guns
            // at once. The per-round thump is only for the single-round configs
            // where there's no loop.
            if (_loopClip == null && _shotClip != null) {
                // The single-shot clip is played pitched up by 35–50%.
                _gunOneShot.pitch = Random.Range(1.35f, 1.5f);
                _gunOneShot.PlayOneShot(_shotClip, 0.7f);
            }
            _recoil = Mathf.Min(_recoil + 0.9f, 2.5f);
            // A big camera shake on every third round.
            if (_shotCount % 3 == 0 && HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);

            // Hits along the bore are walked nearest first. Players are found separately by a
            // capsule test, since their colliders are easy for a thin ray to miss.
            Vector3 hit = muzzle + aimDir * 120f;
            // The same mask as the remote replay.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersRoomMaskDefaultAndPlayers | (1 << 19) : ~0;
            // Triggers are included here, and hits are sorted nearest first, so the walk below can
            // pass through triggers until it meets something hittable or solid.
            int n = Physics.RaycastNonAlloc(muzzle, aimDir, ShotBuf, 120f, mask, QueryTriggerInteraction.Collide);
            System.Array.Sort(ShotBuf, 0, n, ByDistance);
            // The nearest player on the line and their entry distance, found by capsule test
            // instead of by collider.
            PlayerControllerB victim = ShotPlayer(p, muzzle, aimDir, out float dist);
            for (int i = 0; i < n; i++) {
                RaycastHit h = ShotBuf[i];
                // Skips colliders belonging to the truck.
                if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
                if (victim != null && h.distance > dist) break;   // shot first, so nothing past this counts
                if (h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;   // players came from the capsule
                // M2: the enemy's own hit callback, so each monster reacts the way it's
                // meant to -- and its own HP bar drains as usual.
                IHittable hittable = h.collider.GetComponentInParent<IHittable>();
                // The nearest hittable nearer than any player takes the round.
                if (hittable != null) {
                    Component hitComp = hittable as Component;
                    // Damage and flinch timers are keyed by the hittable component, or by the
                    // collider if it isn't a Component.
                    Object key = hittable as Component ?? h.collider;
                    // Fractional damage carries over per target: 0.4 per round deals 0 and 0 (0.4,
                    // then 0.8 held), then 1 with 0.2 left over. A negative scale counts as zero.
                    _dmgAcc.TryGetValue(key, out float acc);
                    acc += Plugin.GunDamage.Value * Mathf.Max(0f, Plugin.GunDamageScale.Value);
                    int whole = Mathf.FloorToInt(acc);
                    _dmgAcc[key] = acc - whole;
                    // Any hit flashes the marker for 0.18 s.
                    _hitMarkUntil = Time.time + 0.18f;
                    EnemyAICollisionDetect enemyCol = hitComp != null ? hitComp.GetComponentInParent<EnemyAICollisionDetect>() : null;
                    _flinchAt.TryGetValue(key, out float nextFlinch);
                    // Hit is called only with whole damage, and a failure is logged.
                    if (whole > 0) {
                        try { hittable.Hit(whole, aimDir, p, true, -1); }
                        catch (System.Exception ex) { Plugin.Log.LogWarning("Gun hit: " + ex.Message); }
                        // If the enemy is dead after the hit, the longer kill marker shows.
                        if (enemyCol != null && enemyCol.mainScript != null && enemyCol.mainScript.isEnemyDead) _killMarkUntil = Time.time + 0.45f;
                        // A damaging hit also postpones the next zero-damage flinch.
                        _flinchAt[key] = Time.time + 0.6f;
                    } else if (Time.time >= nextFlinch) {
                        // A 0-damage flinch hit at most every 0.6s per target, so fast fire
                        // doesn't flood the log and the network.
                        try { hittable.Hit(0, aimDir, p, true, -1); } catch { }
                        // Resets the 0.6 s flinch window after a zero-damage hit.
                        _flinchAt[key] = Time.time + 0.6f;
                    }
                    // Shooting any forest giant turns it hostile toward its shooter.
                    try {
                        if (enemyCol != null) {
                            ForestGiantAI giant = enemyCol.mainScript as ForestGiantAI;
                            // Only a giant that is still alive is made hostile.
                            if (giant != null && !giant.isEnemyDead) AggroGiant(giant, p);
                        }
                    } catch { }
                    // and any enemy that's still alive hears where the shot came from.
                    try {
                        // Any enemy still alive is told of a noise at the shooter's position.
                        if (enemyCol != null && enemyCol.mainScript != null && !enemyCol.mainScript.isEnemyDead)
                            enemyCol.mainScript.DetectNoise(p.transform.position, 1f, 0, 0);
                    } catch { }
                    // One target per round: the monster stops the shot.
                    hit = h.point;
                    // The player is behind this hit, so they take nothing.
                    victim = null;
                    break;
                }
                // Any non-trigger collider ends the round and shields a player behind it.
                if (!h.collider.isTrigger) { hit = h.point; victim = null; break; }   // wall, car, prop: the shot stops against it
                // A trigger with nothing hittable on it: the round carries on past it.
            }
            // A player standing in the line of fire before anything solid takes the round.
            if (victim != null) {
                // The player was the first thing in line, so the round ends at their entry point.
                hit = muzzle + aimDir * dist;   // the tracer stops where it landed
                _hitMarkUntil = Time.time + 0.18f;
                // Player damage is GunPlayerDamage times the clamped scale, rounded and never
                // negative. If it rounds to 0, only the hit marker shows.
                int pd = Mathf.Max(0, Mathf.RoundToInt(Plugin.GunPlayerDamage.Value * Mathf.Max(0f, Plugin.GunDamageScale.Value)));
                if (pd > 0) {
                    // The kill marker is predicted here from the victim's current health, since
                    // the damage lands on their own client.
                    if (victim.health <= pd && !victim.isPlayerDead) _killMarkUntil = Time.time + 0.45f;
                    TruckNet.SendPlayerShot(victim, pd, aimDir);   // the victim's own client applies it
                    if (victim == TruckDebugSpawner.LocalPlayer) PlayerShot(victim, pd, aimDir);
                }
            }
            Tracer tr = GetTracer();
            // The tracer runs from the muzzle to wherever the round stopped.
            tr.From = muzzle; tr.To = hit; tr.Len = Vector3.Distance(muzzle, hit); tr.T0 = Time.time; tr.On = true;
        }

        /// <summary>
        /// Finds the nearest controlled, living player, other than the shooter and the truck's
        /// seated crew, whose body capsule the ray crosses within 120 m. It returns null with dist
        /// at float.MaxValue if there is none.
        /// </summary>
        private PlayerControllerB ShotPlayer(PlayerControllerB shooter, Vector3 from, Vector3 dir, out float dist)
        {
            dist = float.MaxValue;
            PlayerControllerB best = null;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;
            foreach (PlayerControllerB c in round.allPlayerScripts) {
                // Skips empty slots, the shooter, uncontrolled players and dead ones.
                if (c == null || c == shooter || !c.isPlayerControlled || c.isPlayerDead) continue;
                bool own = false;
                foreach (Seat ss in _seats) if (ss.Occupant == c) { own = true; break; }
                if (own) continue;   // crew in the seats are covered by the truck
                Vector3 up = c.transform.up;
                // The capsule runs from 0.25 m above the feet to 0.25 m below a height of 2.25 m
                // (1.45 m when crouching), with a 0.42 m radius.
                float standH = c.isCrouching ? 1.45f : 2.25f;
                Vector3 lo = c.transform.position + up * 0.25f;
                Vector3 hi = c.transform.position + up * (standH - 0.25f);
                // The nearest qualifying crossing along the ray wins.
                if (RayCapsule(from, dir, lo, hi, 0.42f, out float t) && t <= 120f && t < dist) { dist = t; best = c; }
            }
            return best;
        }

        // Distance along ray o + t*d to the capsule swept between a and b (radius r), by clamping
        // both segments onto each other. o and d are unit.
        private static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = 0f;
            Vector3 seg = b - a, w = o - a;
            float vv = Vector3.Dot(seg, seg), vd = Vector3.Dot(seg, d), vw = Vector3.Dot(seg, w);
            float dd = Vector3.Dot(d, w);
            float den = vv - vd * vd;
            // Starts from the closed-form closest point of the two lines, clamped to the segment;
            // a ray parallel to the axis (den near 0) starts at a.
            float tSeg = den > 1e-6f ? Mathf.Clamp01((vw - vd * dd) / den) : 0f;
            for (int i = 0; i < 2; i++) {      // nearest pair: twice settles it for a bullet this far out
                // Alternately projects the segment point onto the ray, which cannot go behind the
                // origin, and the ray point back onto the segment.
                t = Mathf.Max(0f, Vector3.Dot(a + seg * tSeg - o, d));
                tSeg = vv > 1e-6f ? Mathf.Clamp01(Vector3.Dot(o + d * t - a, seg) / vv) : 0f;
            }
            t = Mathf.Max(0f, Vector3.Dot(a + seg * tSeg - o, d));
            // A gap wider than the radius is a miss. For a ray along +x from the origin and
            // a=(10,-1,0), b=(10,1,0), tSeg is 0.5, t is 10 and the gap is 0, a hit.
            if ((o + d * t - (a + seg * tSeg)).sqrMagnitude > r * r) return false;
            // Pulls t back by half the radius to approximate the entry surface: with r=0.42, the
            // example gives 9.79.
            t = Mathf.Max(0f, t - r * 0.5f);   // entry surface, not the centreline
            return true;
        }

        // A .50 hit on a player, applied only on that player's own client.
        internal static void PlayerShot(PlayerControllerB victim, int dmg, Vector3 dir)
        {
            // Applies only on the victim's own machine and only while they are alive, which stops
            // the damage from being applied twice.
            if (victim == null || victim != TruckDebugSpawner.LocalPlayer || victim.isPlayerDead) return;
            // Deals gunshot damage with a push along the shot direction, scaled by 8; a failure is
            // logged.
            try { victim.DamagePlayer(dmg, true, true, CauseOfDeath.Gunshots, 0, false, dir * 8f); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Player shot: " + ex.Message); }
        }

        /// <summary>
        /// Stops local fire: sends one final not-firing update so remote replays stop, ends the
        /// loop with its tail and hides all tracers. Heat is left unchanged.
        /// </summary>
        private void StopGun()
        {
            _gunFiring = false;
            TruckNet.SendGun(_gunYaw, _gunPitch, _gunAimYaw, false);
            if (_gunLoop != null && _gunLoop.isPlaying) {
                _gunLoop.Stop();
                if (_tailClip != null) _gunOneShot.PlayOneShot(_tailClip, 1f);
            }
            foreach (Tracer t in _tracers) { t.On = false; t.L.enabled = false; }
        }

        // M2: gun HUD at screen centre, drawn by OnGUI after the world has rendered.
        // A heat gauge rides an arc around the centre and fills as the barrel heats up.
        private UnityEngine.GUIStyle _heatStyle;
        internal void DrawGunHud()
        {
            // Draws only for a seated local player whose seat is standing, and only during
            // Repaint, so layout events don't draw twice.
            if (_localSeat < 0 || !_seats[_localSeat].Standing || Event.current.type != EventType.Repaint) return;
            // All sizes scale against a 1080-pixel-high screen.
            float s = Screen.height / 1080f;
            UnityEngine.Vector2 c = new UnityEngine.Vector2(Screen.width / 2f, Screen.height / 2f);
            float r = 85f * s, tickLen = 7f * s, tickW = 6.5f * s;
            UnityEngine.Color prev = UnityEngine.GUI.color;
            UnityEngine.Matrix4x4 prevM = UnityEngine.GUI.matrix;
            // Heat fades the colour from yellow to red, and a lockout shows solid red.
            UnityEngine.Color hot = GunOverheated ? new UnityEngine.Color(1f, 0.15f, 0.1f, 0.95f)
                                                  : UnityEngine.Color.Lerp(new UnityEngine.Color(1f, 0.9f, 0.4f, 0.9f), new UnityEngine.Color(1f, 0.25f, 0.1f, 0.95f), GunHeat);
            // During a lockout, alpha drops for the first 35% of each quarter-second cycle.
            if (GunOverheated && UnityEngine.Mathf.Repeat(Time.time * 4f, 1f) < 0.35f) hot.a = 0.35f;   // strobe when locked out
            int segs = 34;   // ticks spread over the 80-degree arc
            for (int i = 0; i < segs; i++) {
                // Tick centres are spaced evenly from -40° to +40°. Sine is negated because GUI y
                // points down, so positive angles sit above centre on the right side.
                float f = (i + 0.5f) / segs, ang = UnityEngine.Mathf.Lerp(-40f, 40f, f);
                float rad = ang * Mathf.Deg2Rad;
                UnityEngine.Vector2 p = c + new UnityEngine.Vector2(UnityEngine.Mathf.Cos(rad), -UnityEngine.Mathf.Sin(rad)) * r;
                // The matrix is reset before each rotation so the rotations don't add up across
                // ticks.
                UnityEngine.GUI.matrix = prevM;
                UnityEngine.GUIUtility.RotateAroundPivot(-ang, p);
                // A tick lights when its centre fraction is at or below the heat, so 0.5 heat
                // lights the first 17 of 34.
                UnityEngine.GUI.color = f <= GunHeat ? hot : new UnityEngine.Color(0f, 0f, 0f, 0.45f);
                UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(p.x - tickLen / 2f, p.y - tickW / 2f, tickLen, tickW * 0.8f), UnityEngine.Texture2D.whiteTexture);
            }
            UnityEngine.GUI.matrix = prevM;
            // The style is built lazily here because GUI.skin can only be read inside OnGUI; its
            // size and colour are refreshed every frame.
            if (_heatStyle == null) _heatStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { alignment = UnityEngine.TextAnchor.MiddleLeft, fontStyle = UnityEngine.FontStyle.Bold };
            _heatStyle.fontSize = Mathf.RoundToInt(13f * s);
            _heatStyle.normal.textColor = GunOverheated ? new UnityEngine.Color(1f, 0.3f, 0.2f) : new UnityEngine.Color(1f, 1f, 1f, 0.85f);
            UnityEngine.GUI.color = UnityEngine.Color.white;
            // The readout sits at the -40° end, below and to the right of centre.
            UnityEngine.Vector2 tip = c + new UnityEngine.Vector2(UnityEngine.Mathf.Cos(-40f * Mathf.Deg2Rad), -UnityEngine.Mathf.Sin(-40f * Mathf.Deg2Rad)) * r;
            UnityEngine.GUI.Label(new UnityEngine.Rect(tip.x + 6f * s, tip.y - 2f * s, 140f * s, 20f * s),
                GunOverheated ? "과열" : (GunHeat * 100f).ToString("0") + "%", _heatStyle);

            // Hit marker: a white X that fades quickly. A kill holds longer, draws bigger
            // and turns red.
            bool kill = Time.time < _killMarkUntil;
            if (kill || Time.time < _hitMarkUntil) {
                // fade is the fraction of the marker's time remaining, and doubling it keeps the
                // mark fully opaque for the first half before it fades.
                float fade = kill ? (_killMarkUntil - Time.time) / 0.45f : (_hitMarkUntil - Time.time) / 0.18f;
                UnityEngine.GUI.color = kill ? new UnityEngine.Color(1f, 0.15f, 0.15f, Mathf.Clamp01(fade * 2f))
                                               : new UnityEngine.Color(1f, 1f, 1f, Mathf.Clamp01(fade * 2f));
                float off = (kill ? 9f : 7f) * s;     // small gap: ticks nearly touch the centre
                float len = (kill ? 12f : 9f) * s, wid = 2.5f * s;
                // Tilted 45 degrees so the mark reads as an X.
                for (int i = 0; i < 4; i++) {
                    // Four bars at 45°, 135°, 225° and 315° form the X.
                    float ang = 45f + 90f * i, rad = ang * Mathf.Deg2Rad;
                    UnityEngine.Vector2 dir = new UnityEngine.Vector2(UnityEngine.Mathf.Cos(rad), UnityEngine.Mathf.Sin(rad));
                    // Each bar is centred off + len/2 from the screen centre, leaving a gap in the
                    // middle.
                    UnityEngine.Vector2 p = c + dir * (off + len / 2f);
                    UnityEngine.GUI.matrix = prevM;
                    UnityEngine.GUIUtility.RotateAroundPivot(ang, p);
                    UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(p.x - len / 2f, p.y - wid / 2f, len, wid), UnityEngine.Texture2D.whiteTexture);
                }
                UnityEngine.GUI.matrix = prevM;
            }
            // Restores the GUI colour; the matrix was already reset above.
            UnityEngine.GUI.color = prev;
        }

        // M2: a forest giant that was shot turns on its shooter. Handled directly when this
        // machine owns the giant, otherwise sent to its owner.
        private void AggroGiant(ForestGiantAI g, PlayerControllerB p)
        {
            // Turns a giant on the shooter, at most once every 0.5 s per giant, keyed by its
            // network id.
            if (g == null || p == null) return;
            ulong id = g.NetworkObjectId;
            if (_aggroAt.TryGetValue(id, out float until) && Time.time < until) return;
            _aggroAt[id] = Time.time + 0.5f;
            int pid = (int)p.playerClientId;
            // The owner applies it directly; any other machine sends the giant's id and the
            // shooter's client id in an Aggro message.
            if (g.IsOwner) GiantShot(g, pid);
            else {
                TruckNet.Send(TruckNet.Msg.Aggro, new TruckNet.Writer(w => { w.WriteValueSafe(id); w.WriteValueSafe(pid); }), true);
            }
        }

        /// <summary>
        /// The receiving side of the Aggro message. It looks up the spawned object by id and acts
        /// only if this machine owns a living ForestGiantAI on it.
        /// </summary>
        internal static void AggroOnOwner(ulong enemyId, int pid)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out NetworkObject no) || no == null) return;
            ForestGiantAI g = no.GetComponent<ForestGiantAI>();
            if (g != null && g.IsOwner && !g.isEnemyDead) GiantShot(g, pid);
        }
    }
}
