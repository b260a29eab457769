/*
 * Runs the truck's mounted gun for the local gunner and echoes it for remote ones. Each frame
 * UpdateGunFire reads the mouse, paces rounds at one per 0.125 s, builds heat toward an overheat
 * lockout and sends aim and trigger state through TruckNet. FireRound raycasts the line of fire,
 * damages the first hittable target or hands the shot to a player, and launches a pooled tracer
 * that UpdateTracers animates. Remote peers take aim from ApplyNetGun and replay tracers, casings,
 * recoil and sound in UpdateRemoteGun without dealing damage. Shot forest giants are pushed toward
 * chasing the shooter on whichever peer owns them, and DrawGunHud paints heat and hit marks from
 * the shared heat and mark timers.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        /// <summary>
        /// Reuses the first tracer whose On flag is clear, and builds a new LineRenderer child only
        /// when every pooled tracer is in flight, so the pool grows to the peak number of tracers
        /// in flight and never shrinks. The caller must set From, To, Len, T0 and On; the renderer
        /// stays disabled until UpdateTracers positions it.
        /// </summary>
        Tracer GetTracer(){
            foreach(var t in _tracers) if(!t.On) return t;
            // The points are in world space (useWorldSpace below), so moving the truck does not
            // drag tracers that are already flying.
            var go=new GameObject("GJ_Tracer"); go.transform.SetParent(transform,false);
            var l=go.AddComponent<LineRenderer>();
            l.positionCount=2; l.useWorldSpace=true; l.numCapVertices=2;
            // Position 0 is the tail and position 1 is the head, so the line widens from 0.010 at
            // the tail to 0.045 at the leading end.
            l.widthCurve=new AnimationCurve(new Keyframe(0f,0.010f),
                new Keyframe(1f,0.045f));
            l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows=false;
            if(_tracerMat!=null) l.material=_tracerMat;
            l.enabled=false;
            var tr=new Tracer{L=l}; _tracers.Add(tr); return tr;
        }
        /// <summary>
        /// Slides each live tracer's visible window along its fixed From→To line. Tracers are
        /// retired here once the tail passes the end point, or all at once by StopGun, which frees
        /// them for GetTracer.
        /// </summary>
        void UpdateTracers(){
            foreach(var tr in _tracers){
                if(!tr.On) continue;
                float head=(Time.time-tr.T0)*TracerSpeed;          // how far the shot has travelled
                float tail=head-TracerLength;                                // keep a 7m tail behind it
                // Example: with Len 20 the tracer retires when head reaches 27 m. A zero-length
                // tracer, fired with the muzzle blocked, retires once head reaches 7 m.
                if(tail>=tr.Len){ tr.On=false; tr.L.enabled=false; continue; }
                // Head and tail reveal the line as it flies out - the whole line is never shown.
                Vector3 n=(tr.To-tr.From).normalized;
                // The clamps hold the tail at the muzzle for the first 7 m and the head at the end
                // point once it arrives, so the line grows, then slides, then shrinks into the hit
                // point.
                tr.L.SetPosition(0, tr.From + n*Mathf.Clamp(tail,0,tr.Len));
                tr.L.SetPosition(1, tr.From + n*Mathf.Min(head,tr.Len));
                tr.L.enabled=true;
            }
        }


        /// <summary>
        /// Owner-side gun step for one frame: decides whether the player is firing, throttles
        /// network updates, spends or recovers heat and drives the loop audio. It fires only when p
        /// is the local player.
        /// </summary>
        void UpdateGunFire(PlayerControllerB p)
{
if(_turretGun == null) return;
if(!_gunAudioReady) SetupGunAudio();
float dt = Time.deltaTime;
// An overheated gun cannot fire again until heat has fallen all the way back to 0.
bool firing = p == TruckDebugSpawner.LocalPlayer && !TruckDebugSpawner.UiBlocksInput(p) && !HandTuner.Editing && Mouse.current != null && Mouse.current.leftButton.isPressed
&& !GunOverheated;
_gunFiring = firing;
// Aim is sent at most every 66 ms, about 15 times a second, but a change of trigger state goes out
// at once, so remote echoes start and stop without waiting for the next tick.
if(Time.time >= _nextGunSend || firing != _lastSentFiring)
{
_nextGunSend = Time.time + 0.066f;
_lastSentFiring = firing;
TruckNet.SendGun(_gunYaw, _gunPitch, _gunAimYaw, firing);
}
if(firing)
{
if(Time.time >= _nextShot)
{
_nextShot = Mathf.Max(_nextShot + 1f / FireRate, Time.time);
FireRound(p);
// Heat is capped at 1. Reaching the cap sets the lockout that the trigger check reads on the next
// frame.
GunHeat = Mathf.Min(1f, GunHeat + HeatPerShot);
if(GunHeat >= 1f)
{
GunOverheated = true;
if(_overheatClip != null) _gunOneShot.PlayOneShot(_overheatClip, 0.8f);
HUDManager.Instance?.DisplayTip("M2", Lang.T("Overheated! Wait for it to cool down.", "과열! 식을 때까지 기다리세요."), true);
Plugin.Log.LogInfo("Gun overheated.");
}
}
}
else
{
// The schedule is pulled up to now, so the first round after a pause fires at once instead of
// replaying shots that were missed.
_nextShot = Mathf.Max(_nextShot, Time.time);
// The lockout cools at OverheatCoolPerSecond and normal use at CoolPerSecond. The lockout clears
// only at exactly 0 heat, not as soon as heat drops below 1.
GunHeat = Mathf.Max(0f, GunHeat - (GunOverheated ? OverheatCoolPerSecond : CoolPerSecond) * dt);
if(GunOverheated && GunHeat <= 0f) GunOverheated = false;
}
// With a loop clip loaded, sustained fire is a single looping source. FireRound plays a per-round
// clip only when no loop clip exists.
if(_gunLoop != null && _loopClip != null)
{
if(firing && !_gunLoop.isPlaying) _gunLoop.Play();
else if(!firing && _gunLoop.isPlaying)
{
_gunLoop.Stop(); // let the tail ring out
if(_tailClip != null) _gunOneShot.PlayOneShot(_tailClip, 1f);
}
}
UpdateCasingSound(firing);
_recoil = Mathf.MoveTowards(_recoil, 0f, dt * 12f);
}

        /// <summary>
        /// The capped increments and the decay in this code keep this value between 0 and 2.5.
        /// </summary>
        internal float GunRecoil { get { return _recoil; } }

        // Network-driven gun for remote players (non-owners).
        internal void ApplyNetGun(float yaw, float pitch, float aimYaw, bool firing)
        {
            // When seat is negative the guard below is skipped and the incoming aim is always
            // applied.
            int seat = GunnerSeat;
            // The local gunner runs his own gun; never apply someone else's aim over it.
            if (seat >= 0 && _localSeat == seat) return;
            _gunYaw = yaw;
            _gunPitch = pitch;
            _gunAimYaw = aimYaw;
            // On the first remote update, the gun's local rest pose is recorded once, before
            // ApplyGunYaw first moves it.
            if(_turretGun != null && !_gunRestSet){ _gunRestSet=true; _gunRestPos=_turretGun.localPosition; _gunRestRot=_turretGun.localRotation; }
            ApplyGunYaw();
            // The flag is only stored here; UpdateRemoteGun turns it into echoed shots on its own
            // schedule.
            _netFiring = firing;
        }

        // Local echo of a remote gunner's fire: tracers, casings, recoil and sound only.
        // The server also raises the noise enemies hear.
        void UpdateRemoteGun(float dt)
        {
            if(_turretGun == null) return;
            int seat = GunnerSeat;
            // Echo fire needs both the network flag and an occupant in the gunner seat, so a stale
            // firing flag produces no shots once the seat is empty.
            bool firing = _netFiring && seat >= 0 && _seats[seat].Occupant != null;
            // Audio is set up lazily, only when an echoed burst actually starts.
            if(firing && !_gunAudioReady) SetupGunAudio();
            if(firing)
            {
                // Fire-rate ticks advance on schedule (480/min = 125ms)
                if(Time.time >= _netNextShot)
                {
                    _netNextShot = Mathf.Max(_netNextShot + 1f / FireRate, Time.time);
                    _netShots++;
                    Vector3 from = _turretGun.TransformPoint(MuzzleLocal);
                    Vector3 dir = _turretGun.TransformDirection(GunBore).normalized;
                    // The echo aims along the posed gun's bore rather than at an aim point, and
                    // reaches at most 120 m.
                    Vector3 to = from + dir * 120f;
                    // With no round instance the mask is -1, which tests every layer.
                    int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersRoomMaskDefaultAndPlayers | (1 << 19) : -1;
                    int n = Physics.RaycastNonAlloc(from, dir, RayBuf, 120f, mask, QueryTriggerInteraction.Ignore);
                    // RaycastNonAlloc returns hits in no set order. Comparing each hit against the
                    // current shot length keeps the nearest hit that is not part of the truck.
                    for(int i=0;i<n;i++)
                    {
                        var h = RayBuf[i];
                        if(h.collider != null && !h.collider.transform.IsChildOf(transform)
                            && h.distance < Vector3.Distance(from, to)) to = h.point;
                    }
                    var tr = GetTracer(); tr.From = from; tr.To = to;
                    tr.Len = Vector3.Distance(from, to);
                    tr.T0 = Time.time; tr.On = true;
                    EjectCasing(); MuzzleKick();
                    _recoil = Mathf.Min(_recoil + 0.9f, 2.5f);
                    // Every second echoed round makes noise, the same rate as FireRound, but only
                    // on the server, and any exception from the call is swallowed.
                    if(_netShots % 2 == 0 && TruckNet.IsServer && RoundManager.Instance != null)
                    {
                        try { RoundManager.Instance.PlayAudibleNoise(
                            from, Plugin.GunNoiseRange.Value, 0.9f,
                            0, false, 9127); } catch { }
                    }
                }
            }
            else _netNextShot = Mathf.Max(_netNextShot, Time.time);
            if(_gunLoop != null && _loopClip != null)
            {
                if(firing && !_gunLoop.isPlaying) _gunLoop.Play();
                else if(!firing && _gunLoop.isPlaying)
                {
                    _gunLoop.Stop();
                    if(_tailClip != null) _gunOneShot.PlayOneShot(_tailClip, 1f);
                }
            }
            UpdateCasingSound(firing);
            // ApplyGunYaw runs only while recoil is above 0, so an idle remote gun is not re-posed
            // every frame.
            if(_recoil > 0f){ _recoil = Mathf.MoveTowards(_recoil, 0f, dt * 12f); ApplyGunYaw(); }
        }

        /// <summary>
        /// Loads a WAV file from the plugin assembly's folder into an AudioClip. A missing file, a
        /// decode error or an exception logs a warning and returns null, which callers must treat
        /// as having no clip.
        /// </summary>
        static AudioClip LoadWav(string file)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
                string path = System.IO.Path.Combine(dir, file);
                if(!System.IO.File.Exists(path)){ Plugin.Log.LogWarning(file + " not found"); return null; }
                var samples = Wav.Decode(System.IO.File.ReadAllBytes(path), out int ch, out int rate, out string err);
                if(samples == null){ Plugin.Log.LogWarning(file + ": " + err); return null; }
                // The clip length in frames is the interleaved sample count divided by the channel
                // count; for example, 88200 stereo samples make a 44100-frame clip. The clip is
                // created non-streaming so that SetData can fill it at once.
                var clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(file), samples.Length / ch, ch, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch(System.Exception e){ Plugin.Log.LogWarning(file + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Always cools at the normal rate, even during the lockout, unlike the not-firing branch
        /// of UpdateGunFire.
        /// </summary>
        void CoolGun(float dt)
        {
            GunHeat = Mathf.Max(0f, GunHeat - CoolPerSecond * dt);
            if(GunOverheated && GunHeat <= 0f) GunOverheated = false;
        }

        /// <summary>
        /// Fires one owner round. It aims from the muzzle toward GunAimPoint, makes noise and shot
        /// effects, finds what stops the round, applies damage there, and starts a tracer to that
        /// point.
        /// </summary>
        void FireRound(PlayerControllerB p)
        {
            _shotCount++;
            MuzzleKick();
            Vector3 from = _turretGun.TransformPoint(MuzzleLocal);
            // When the aim point lies within 1 m of the muzzle (squared distance 1), the gun falls
            // back to the bore direction instead of normalizing a tiny vector.
            Vector3 dir = (GunAimPoint - from).sqrMagnitude > 1f ? (GunAimPoint - from).normalized : _turretGun.TransformDirection(GunBore);

            // Gunfire is loud: every second round makes a noise enemies can hear.
            if(_shotCount % 2 == 0 && RoundManager.Instance != null)
            {
                try { RoundManager.Instance.PlayAudibleNoise(from, Plugin.GunNoiseRange.Value, 0.9f, 0, false, 9127); }
                catch(System.Exception e){ Plugin.Log.LogWarning("Gun noise: " + e.Message); }
            }

            EjectCasing();
            // A per-shot sound plays only when no loop clip exists, with pitch drawn between 1.35
            // and 1.5 for each round.
            if(_loopClip == null && _shotClip != null){ _gunOneShot.pitch = Random.Range(1.35f,1.5f); _gunOneShot.PlayOneShot(_shotClip, 0.7f); }
            _recoil = Mathf.Min(_recoil + 0.9f, 2.5f);
            // Every third round shakes the local camera.
            if(_shotCount % 3 == 0 && HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);

            // Walk the line of fire in range order until something solid stops the round.
            // The tracer and any hit use the same answer, so nothing is damaged through cover.
            Vector3 to = from + dir * 120f;
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersRoomMaskDefaultAndPlayers | (1 << 19) : -1;
            // Triggers are included so that hittable trigger colliders are reported. In the loop
            // below, only a hittable or a solid collider stops the round.
            int n = Physics.RaycastNonAlloc(from, dir, ShotBuf, 120f, mask, QueryTriggerInteraction.Collide);
            // The hits must be sorted because RaycastNonAlloc leaves them unordered, and the loop
            // stops at the first blocker.
            System.Array.Sort(ShotBuf, 0, n, ByDistance);
            // Players are found by a separate capsule test because player colliders are skipped in
            // the loop. victimDist then acts as a cutoff, so anything farther away than that
            // player is ignored.
            PlayerControllerB victim = ShotPlayer(p, from, dir, out float victimDist);
            for(int i=0;i<n;i++)
            {
                var h=ShotBuf[i];
                if(h.collider==null || h.collider.transform.IsChildOf(transform)) continue;
                if(victim != null && h.distance > victimDist) break;
                if(h.collider.GetComponentInParent<PlayerControllerB>()!=null) continue;
                var hittable=h.collider.GetComponentInParent<IHittable>();
                if(hittable!=null)
                {
                    // Fractional damage accumulates per target, and zero-damage flinches are
                    // throttled so a fast gun doesn't spam hits.
                    Object hitKey = (hittable as Component) ?? h.collider;
                    _dmgAcc.TryGetValue(hitKey, out float acc);
                    acc += Plugin.GunDamage.Value * Mathf.Max(0f, Plugin.GunDamageScale.Value);
                    // Example: damage 0.4 at scale 1 accumulates to 0.4, then 0.8, then 1.2 on the
                    // third hit, which deals 1 and carries 0.2 forward.
                    int d=Mathf.FloorToInt(acc);
                    _dmgAcc[hitKey] = acc - d;
                    _hitMarkUntil = Time.time + 0.18f;
                    var detect = (hittable as Component)!=null ? (hittable as Component).GetComponentInParent<EnemyAICollisionDetect>() : null;
                    _flinchAt.TryGetValue(hitKey, out float flinchT);
                    if(d>0)
                    {
                        try { hittable.Hit(d, dir, p, true); } catch(System.Exception e){ Plugin.Log.LogWarning("Gun hit: "+e.Message); }
                        // The kill mark reads isEnemyDead right after Hit, so it shows only when
                        // the enemy flags its death within that call.
                        if(detect!=null && detect.mainScript!=null && detect.mainScript.isEnemyDead) _killMarkUntil = Time.time + 0.45f;
                        _flinchAt[hitKey] = Time.time + 0.6f;
                    }
                    else if(Time.time >= flinchT) // 0-HP call: flinch, throttled like the damaging ones
                    {
                        // A zero-damage hit goes out at most once per 0.6 s per target, and a
                        // damaging hit also restarts that window.
                        try { hittable.Hit(0, dir, p, true); } catch { }
                        _flinchAt[hitKey] = Time.time + 0.6f;
                    }
                    // Forest giants turn on whoever shot them.
                    try
                    {
                        if(detect!=null && detect.mainScript is ForestGiantAI giant && !giant.isEnemyDead)
                            AggroGiant(giant, p);
                    } catch { }
                    // Let the enemy hear where the shooter is.
                    try
                    {
                        if(detect!=null && detect.mainScript!=null && !detect.mainScript.isEnemyDead)
                            detect.mainScript.DetectNoise(p.transform.position, 1f);
                    } catch { }
                    // A hittable always stops the round, whether or not damage was dealt. It also
                    // clears the player victim, because the cutoff above guarantees the hittable
                    // is no farther away than the player.
                    to = h.point; victim = null; break;
                }
                // Non-hittable triggers let the round pass through; any solid collider ends it.
                if(!h.collider.isTrigger) { to = h.point; victim = null; break; }
            }
            if(victim != null)
            {
                // Nothing blocked the round before the player, so the round ends at the capsule
                // distance.
                to = from + dir * victimDist;
                _hitMarkUntil = Time.time + 0.18f;
                // Player damage is rounded rather than accumulated, so a scaled value under 0.5
                // deals nothing and no shot is sent.
                int playerDamage = Mathf.Max(0, Mathf.RoundToInt(Plugin.GunPlayerDamage.Value * Mathf.Max(0f, Plugin.GunDamageScale.Value)));
                if(playerDamage > 0)
                {
                    // Mark the kill before routing the damage.
                    if(victim.health <= playerDamage && !victim.isPlayerDead) _killMarkUntil = Time.time + 0.45f;
                    // PlayerShot applies damage only when the victim is the local player.
                    TruckNet.SendPlayerShot(victim, playerDamage, dir);
                    if(victim == TruckDebugSpawner.LocalPlayer) PlayerShot(victim, playerDamage, dir);
                }
            }
            // Tracer runs to wherever the round stopped.
            var tr = GetTracer(); tr.From = from; tr.To = to; tr.Len = Vector3.Distance(from,to);
            tr.T0 = Time.time; tr.On = true;
        }

        /// <summary>
        /// Returns the nearest living, controlled player other than the shooter whose body capsule
        /// the ray crosses within 120 m. Anyone in one of the truck's seats is excluded, and dist
        /// stays float.MaxValue when no player is hit.
        /// </summary>
        PlayerControllerB ShotPlayer(PlayerControllerB shooter, Vector3 from, Vector3 dir, out float dist)
        {
            dist = float.MaxValue;
            PlayerControllerB hit = null;
            var round = StartOfRound.Instance;
            if(round == null || round.allPlayerScripts == null) return null;
            foreach(var p in round.allPlayerScripts)
            {
                if(p == null || p == shooter || !p.isPlayerControlled || p.isPlayerDead) continue;
                bool seated = false;
                foreach(var seat in _seats) if(seat.Occupant == p){ seated = true; break; }
                if(seated) continue; // no friendly fire toward anyone aboard

                Vector3 up = p.transform.up;
                // The capsule is 2.25 m tall standing or 1.45 m crouching, with radius 0.42, and
                // its core segment is inset 0.25 m from each end.
                float top = p.isCrouching ? 1.45f : 2.25f;
                Vector3 a = p.transform.position + up*0.25f;
                Vector3 b = p.transform.position + up*(top-0.25f);
                if(!RayCapsule(from, dir, a, b, 0.42f, out float t)) continue;
                // Using >= keeps the nearest player; on a tie, the player found earlier in the
                // list wins.
                if(t > 120f || t >= dist) continue;
                dist = t; hit = p;
            }
            return hit;
        }

        // Ray vs capsule (core segment a→b, radius r): slide the closest point along the ray
        // until the gap closes - a few rounds converge.
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = 0f;
            Vector3 seg=b-a, w0=o-a;
            // These dot products feed the closest-points formula for a line and a segment. The
            // formula assumes d has unit length, which is why den is A − B².
            float A=Vector3.Dot(seg,seg), B=Vector3.Dot(seg,d), C=Vector3.Dot(seg,w0), E=Vector3.Dot(d,w0);
            float den=A-B*B;
            // When the segment runs parallel to the ray, den is near 0 and the search starts from
            // endpoint a.
            float s=den>1e-6f?Mathf.Clamp01((C-B*E)/den):0f;
            for(int i=0;i<2;i++)
            {
                // The loop alternates two projections, each clamped to its range: the best ray
                // distance for the current segment point, then the best segment point for that ray
                // point.
                t=Mathf.Max(0f, Vector3.Dot(a+seg*s-o,d));
                s=A>1e-6f?Mathf.Clamp01(Vector3.Dot(o+d*t-a,seg)/A):0f;
            }
            t=Mathf.Max(0f, Vector3.Dot(a+seg*s-o,d));
            // The ray misses when the closest pair of points is farther apart than r.
            if((o+d*t-(a+seg*s)).sqrMagnitude>r*r) return false;
            // Example: with r 0.42, a hit found at 10 m is reported at 9.79 m.
            t=Mathf.Max(0f, t-r*0.5f); // bullet-radius allowance so the beam meets the body in view
            return true;
        }

        /// <summary>
        /// Damage is applied only on the victim's own machine and only while the victim is alive.
        /// The push force is the shot direction scaled by 8.
        /// </summary>
        internal static void PlayerShot(PlayerControllerB victim, int dmg, Vector3 dir)
        {
            if(victim == null || victim != TruckDebugSpawner.LocalPlayer || victim.isPlayerDead) return;
            try { victim.DamagePlayer(dmg, true, true, CauseOfDeath.Gunshots, 0, false, dir * 8f); }
            catch(System.Exception e){ Plugin.Log.LogWarning("Player shot: "+e.Message); }
        }

        /// <summary>
        /// Sends one final not-firing update so remote echoes stop, silences the loop with its tail
        /// clip, and hides every tracer at once instead of letting them finish. Heat and the
        /// overheat flag are left unchanged.
        /// </summary>
        void StopGun()
        {
            _gunFiring=false;
            TruckNet.SendGun(_gunYaw,_gunPitch,_gunAimYaw,false);
            if(_gunLoop != null && _gunLoop.isPlaying){ _gunLoop.Stop(); if(_tailClip != null) _gunOneShot.PlayOneShot(_tailClip, 1f); }
            foreach(var tr in _tracers){ tr.On=false; tr.L.enabled=false; }
        }

        // Heat gauge: 34 segments on an 80deg arc right of the crosshair, filling from the lower
        // end up, yellow->red as the gun heats and blinking red once it overheats. The percentage
        // sits at the lower end of the arc. Plus hit/kill marks around the crosshair.
        internal void DrawGunHud()
        {
            // The HUD draws only for a local player in a standing seat and only on Repaint,
            // because IMGUI calls also run for layout and input events.
            if(_localSeat < 0 || !_seats[_localSeat].Standing || Event.current.type != EventType.Repaint) return;
            // Sizes scale with screen height against 1080; for example, at 1440 the arc radius is
            // 85 × 1.333, about 113 px.
            float s = Screen.height/1080f;
            Vector2 c = new Vector2(Screen.width/2f, Screen.height/2f);
            float rad = 85f*s, lw = 7f*s, lh = 6.5f*s;
            Color was = GUI.color;
            Matrix4x4 mtx = GUI.matrix;
            Color heatC = GunOverheated ? new Color(1f,0.15f,0.1f,0.95f) : Color.Lerp(new Color(1f,0.9f,0.4f,0.9f), new Color(1f,0.25f,0.1f,0.95f), GunHeat);
            // Time × 4 repeats every 0.25 s, and alpha drops to 0.35 for the first 35% of each
            // cycle.
            if(GunOverheated && Mathf.Repeat(Time.time*4f, 1f) < 0.35f) heatC.a = 0.35f;
            for(int i=0;i<34;i++)
            {
                // A segment lights when its centre fraction is at or below GunHeat. At heat 0.5,
                // segments 0–16 light, since segment 16 sits at 16.5/34 ≈ 0.485 and segment 17 at
                // ≈ 0.515.
                float f = (i+0.5f)/34f;
                float ang = Mathf.Lerp(-40f, 40f, f);   // from lower-right (-40) up to upper-right (+40)
                float rr = ang*Mathf.Deg2Rad;
                // Y is negated because GUI coordinates grow downward, so positive angles point up
                // the screen.
                Vector2 p = c + new Vector2(Mathf.Cos(rr), -Mathf.Sin(rr))*rad;
                // The matrix is restored before each rotation so that rotations do not compound.
                GUI.matrix = mtx;
                GUIUtility.RotateAroundPivot(-ang, p);  // bars tangent to the ring
                GUI.color = f <= GunHeat ? heatC : new Color(0,0,0,0.45f);
                GUI.DrawTexture(new Rect(p.x-lw/2f, p.y-lh/2f, lw, lh*0.8f), Texture2D.whiteTexture);
            }
            GUI.matrix = mtx;
            // The style is built lazily because GUI.skin is only usable inside GUI calls.
            if(_heatStyle == null)
                _heatStyle = new GUIStyle(GUI.skin.label){ alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            _heatStyle.fontSize = Mathf.RoundToInt(13f*s);
            _heatStyle.normal.textColor = GunOverheated ? new Color(1f,0.3f,0.2f) : new Color(1f,1f,1f,0.85f);
            GUI.color = Color.white;
            // The label is anchored at the −40° end, the lowest segment, where the fill starts.
            Vector2 hp = c + new Vector2(Mathf.Cos(-40f*Mathf.Deg2Rad), -Mathf.Sin(-40f*Mathf.Deg2Rad))*rad;
            GUI.Label(new Rect(hp.x+6f*s, hp.y-2f*s, 140f*s, 20f*s), GunOverheated ? "과열" : string.Format("{0:0}%", GunHeat*100f), _heatStyle);
            bool kill = Time.time < _killMarkUntil;
            if(kill || Time.time < _hitMarkUntil)
            {
                // Hit-marker: four diagonal ticks around the crosshair; red and longer for a kill.
                float fade = kill ? (_killMarkUntil-Time.time)/0.45f : (_hitMarkUntil-Time.time)/0.18f;
                // fade runs from 1 to 0 over the mark's life, and alpha is fade × 2 clamped, so a
                // mark stays fully opaque for its first half and then fades out.
                GUI.color = kill ? new Color(1f,0.15f,0.15f, Mathf.Clamp01(fade*2f))
                    : new Color(1f,1f,1f, Mathf.Clamp01(fade*2f));
                float gap = (kill?9f:7f)*s, len = (kill?12f:9f)*s, wid = 2.5f*s;
                for(int i=0;i<4;i++)
                {
                    // Ticks sit at 45°, 135°, 225° and 315°, each rotated to lie along its
                    // diagonal.
                    float a = 45f+90f*i;
                    Vector2 d = new Vector2(Mathf.Cos(a*Mathf.Deg2Rad), Mathf.Sin(a*Mathf.Deg2Rad));
                    Vector2 cp = c + d*(gap+len/2f);
                    GUI.matrix = mtx;
                    GUIUtility.RotateAroundPivot(a, cp);
                    GUI.DrawTexture(new Rect(cp.x-len/2f, cp.y-wid/2f, len, wid), Texture2D.whiteTexture);
                }
                GUI.matrix = mtx;
            }
            GUI.color = was;
        }

        /// <summary>
        /// Allows one call per giant every 0.5 s. When this peer owns the giant, the shot is
        /// handled here; otherwise an Aggro message carries the giant's network id and the player
        /// index.
        /// </summary>
        void AggroGiant(ForestGiantAI g, PlayerControllerB p)
        {
            if(g == null || p == null) return;
            var id = g.NetworkObjectId;
            if(_aggroAt.TryGetValue(id, out float at) && Time.time < at) return; // dedupe burst
            _aggroAt[id] = Time.time + 0.5f;
            // The client id is used directly as an index into allPlayerScripts on the receiving
            // side.
            int pid=(int)p.playerClientId;
            if(g.IsOwner) GiantShot(g, pid);
            else TruckNet.Send(TruckNet.Msg.Aggro, (ref FastBufferWriter w) => { w.WriteValueSafe(id); w.WriteValueSafe(pid); }, true);
        }

        /// <summary>
        /// Receiving side of the Aggro message: looks up the id among spawned network objects and
        /// acts only if this peer owns a living giant.
        /// </summary>
        internal static void AggroOnOwner(ulong enemyId, int pid)
        {
            var nm=NetworkManager.Singleton;
            if(nm==null || nm.SpawnManager==null
                || !nm.SpawnManager.SpawnedObjects.TryGetValue(enemyId,out var o) || o==null) return;
            var g=o.GetComponent<ForestGiantAI>();
            if(g!=null && g.IsOwner && !g.isEnemyDead) GiantShot(g, pid);
        }

        // Owner-side: each shot fills the giant's stealth meter for the shooter and makes it
        // react to the noise; once the meter is full it starts chasing him.
        static void GiantShot(ForestGiantAI g, int pid)
        {
            var round=StartOfRound.Instance;
            // The player index is bounds-checked before the lookup.
            if(round==null || pid<0 || pid>=round.allPlayerScripts.Length) return;
            var p=round.allPlayerScripts[pid]; if(p==null || p.isPlayerDead) return;
            // The giant is already in behaviour state 1 chasing this player, so nothing more is
            // done.
            if(g.currentBehaviourStateIndex==1 && g.chasingPlayer==p) return;
            // newMeter starts at 1, so if the meter array is missing or unreadable the giant is
            // aggroed at once.
            float newMeter=1f;
            try
            {
                var arr=Traverse.Create(g).Field("playerStealthMeters").GetValue<float[]>();
                // Each shot adds 0.22, so an empty meter fills on the fifth shot: 0.22, 0.44,
                // 0.66, 0.88, then 1. With the 0.5 s throttle, that takes at least 2 s of fire.
                if(arr!=null && pid<arr.Length) { arr[pid]=Mathf.Min(1f, arr[pid]+0.22f); newMeter=arr[pid]; }
                float dist=Vector3.Distance(g.transform.position, p.transform.position);
                // Reflection calls the giant's non-public method by name, passing the distance and
                // the shooter's position.
                AccessTools.Method(typeof(ForestGiantAI),"ReactToNoise").Invoke(g, new object[]{dist, p.transform.position});
            } catch(System.Exception e){ Plugin.Log.LogWarning("Giant shot: "+e.Message); }
            if(newMeter>=1f) AggroGiantNow(g,pid);
        }

        /// <summary>
        /// Forces the meter full and starts the chase through the giant's own RPC, found by
        /// reflection. Failures are logged, not thrown.
        /// </summary>
        static void AggroGiantNow(ForestGiantAI g, int pid)
        {
            var round=StartOfRound.Instance;
            if(round==null || pid<0 || pid>=round.allPlayerScripts.Length) return;
            var p=round.allPlayerScripts[pid];
            if(p==null || p.isPlayerDead) return;
            if(g.currentBehaviourStateIndex==1 && g.chasingPlayer==p) return;
            try
            {
                var arr=Traverse.Create(g).Field("playerStealthMeters").GetValue<float[]>();
                if(arr!=null && pid<arr.Length) arr[pid]=1f;
                AccessTools.Method(typeof(ForestGiantAI),"BeginChasingNewPlayerServerRpc").Invoke(g, new object[]{pid});
                Plugin.Log.LogInfo($"Giant turns on {p.playerUsername} (shot).");
            } catch(System.Exception e){ Plugin.Log.LogWarning("Giant aggro: "+e.Message); }
        }

        // Eye lift while manning the gun, eased toward the configured maximum.
        float GunEyeLift(PlayerControllerB p)
        {
            // The lift moves 0.8 per second toward the configured maximum, with a negative maximum
            // treated as 0; for example, a 0.4 maximum is reached in 0.5 s.
            _gunEyeLift = Mathf.MoveTowards(_gunEyeLift, Mathf.Max(0f, Plugin.GunEyeLiftMax.Value), Time.deltaTime * 0.8f);
            return _gunEyeLift;
        }
    }
}
