/*
 * Runs the truck controller's helpers for riders, walkers, giants and the mounted gun. It clears
 * the local player's item grab-pose flags while seated and restores them on leaving. It lifts a
 * grounded walker onto truck surfaces they push into, and lets nearby forest giants spot people
 * riding in the truck. For the gun it shows a short muzzle flash, keeps a blinding filter held,
 * sets up sounds, and pools ejected shell casings with their own simple physics and clatter.
 * Fields hold the shared state: timers such as _mzUntil, _blindUntil, _nextGiantLook, _burstStart
 * and _casingTailAt, plus objects built on first use, so MuzzleKick and EjectCasing can run before
 * any setup of their own.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace ELNEVEX.MilitaryTruck
{
	internal partial class TruckController : MonoBehaviour
	{
		// While you're seated the held item's hold pose is switched off so the arms stay
		// free; on leaving the seat it is switched back on.
		private void UpdateHoldPose()
		{
			PlayerControllerB p = TruckDebugSpawner.LocalPlayer;
			if (p == null || p.playerBodyAnimator == null) return;
			Animator a = p.playerBodyAnimator;
			GrabbableObject held = p.currentlyHeldObjectServer;
			// _localSeat is negative when not seated. On every call while seated, both the generic
			// Grab flag and the held item's own grab flag are cleared, and _holdPoseOff records
			// that a restore is owed.
			if (_localSeat >= 0 && !p.isPlayerDead)
			{
				// seated: drop the hold pose
				SetAnimBool(a, "Grab", false);
				if (held != null && held.itemProperties != null)
					SetAnimBool(a, held.itemProperties.grabAnim, false);
				_holdPoseOff = true;
				return;
			}
			// Only the first call after leaving the seat restores the flags. A dead player or
			// empty hands skip the restore but still clear the owed flag, so nothing is forced on
			// later.
			if (_holdPoseOff)
			{
				// just left the seat: restore the hold pose of the held item
				_holdPoseOff = false;
				if (held != null && !p.isPlayerDead)
				{
					SetAnimBool(a, "Grab", true);
					if (held.itemProperties != null)
						SetAnimBool(a, held.itemProperties.grabAnim, true);
				}
			}
		}

		// Height of the lid surface at model-local y (linear along the lid's slope),
		// or a huge number without a lid.
		private float LidTopZ(float y)
		{
			// The 99 puts the surface far above any reachable point, so a height comparison
			// against it fails.
			if (_trunkLid == null || _modelRoot == null) return 99f;
			Vector3 hinge = _modelRoot.InverseTransformPoint(_trunkLid.position);
			// Linear in y around the lid's own point, with the model's y and z swapped. E.g. a lid
			// at local (0, 0.8, -1.5) and y = -2.0 gives 0.8 + (-0.5 × 0.40186915) + 0.03 ≈ 0.629.
			return hinge.y + (y - hinge.z) * 0.40186915f + 0.03f;
		}

		// Over the closed trunk lid?
		internal bool AboveClosedLid(Vector3 m)
		{
			// m uses the same swapped axes as LidTopZ. The result is true only when the trunk is
			// shut, m lies between -2.45 and -1.3 along the truck, within 1.1 of the centre line,
			// and no more than 0.25 below the lid surface at that spot.
			return !TrunkOpen && _trunkLid != null
				&& m.y < -1.3f && m.y > -2.45f
				&& Mathf.Abs(m.x) < 1.1f && m.z > LidTopZ(m.y) - 0.25f;
		}

		/// <summary>
		/// Lets the local player walk up onto the truck. When moving into a truck surface, it finds
		/// a tread within reach and checks that the landing has room. It then arms _stepLiftLeft,
		/// which later calls spend a little at a time.
		/// </summary>
		private void StepAssist()
		{
			PlayerControllerB p = TruckDebugSpawner.LocalPlayer;
			// Any state that disables normal walking also cancels a lift in progress.
			if (p == null || _localSeat >= 0 || p.isPlayerDead || !p.isPlayerControlled
				|| p.inSpecialInteractAnimation || p.isClimbingLadder)
			{ _stepLiftLeft = 0f; return; }
			CharacterController cc = p.thisController;
			if (cc == null) return;
			float dt = Time.deltaTime;

			// mid-step: rise a little each frame
			if (_stepLiftLeft > 0f)
			{
				// Rises at most 7 per second; e.g. a 0.5 lift at 60 fps takes about 0.0117 per
				// frame. The push scales with lift/0.6, so rise 0.5 carries the player 0.12 × 0.53
				// / 0.6 ≈ 0.106 forward overall.
				float lift = Mathf.Min(_stepLiftLeft, 7f * dt);
				_stepLiftLeft -= lift;
				p.transform.position += transform.up * lift + _stepPush * (lift / 0.6f);
				// The player's fall values are reset on each lift frame so the rise doesn't build
				// up downward speed.
				p.fallValue = 0f; p.fallValueUncapped = 0f;
				return;
			}

			Vector2 moveInput = p.moveInputVector;
			if (moveInput.sqrMagnitude < 0.2f) return;
			if (!cc.isGrounded) return;
			Vector3 pos = p.transform.position;
			// Only players within 8·S of the truck's origin are considered; the check compares
			// squared distances.
			if ((pos - transform.position).sqrMagnitude > 64f * S * S) return;

			Vector3 up = transform.up;
			// Input direction is flattened against the truck's up, so a tilted truck still gets a
			// level probe. Zero input normalizes to zero and fails the 0.5 test below.
			Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward * moveInput.y + p.transform.right * moveInput.x, up).normalized;
			if (fwd.sqrMagnitude < 0.5f) return;

			// Something of the truck right ahead at low, middle or high leg height?
			float rad = cc.radius;
			bool hitTruck = false;
			// Three forward rays at different leg heights, each reaching the capsule radius plus
			// 0.3. The first hit on a truck surface ends the search.
			foreach (float h in new float[] { 0.12f, 0.35f, 0.6f })
			{
				int aheadHits = Physics.RaycastNonAlloc(pos + up * h, fwd, StepBuf, rad + 0.3f, -1, QueryTriggerInteraction.Ignore);
				for (int i = 0; i < aheadHits && !hitTruck; i++) if (IsTruckSurface(StepBuf[i].collider)) { hitTruck = true; }
				if (hitTruck) break;
			}
			if (!hitTruck) return;

			// The tread: nearest truck surface straight down just past the front of the body.
			int downHits = Physics.RaycastNonAlloc(pos + fwd * (rad + 0.35f) + up * 1.3f, -up, StepBuf, 1.35f, -1, QueryTriggerInteraction.Ignore);
			float bestDist = float.MaxValue; Vector3 point = Vector3.zero;
			for (int i = 0; i < downHits; i++)
			{
				RaycastHit h = StepBuf[i];
				if (!IsTruckSurface(h.collider)) continue;
				if (h.distance >= bestDist) continue;   // earliest hit wins, whichever the array order
				bestDist = h.distance; point = h.point;
			}
			if (bestDist == float.MaxValue) return;
			float rise = Vector3.Dot(point - pos, up);
			if (rise < 0.08f || rise > 1.25f) return;

			// Model-local limits; standing over the closed lid allows a taller step.
			Vector3 step = _modelRoot.InverseTransformPoint(point);
			Vector3 stepModel = new Vector3(step.x, step.z, step.y);          // zup-local
			Vector3 feet = _modelRoot.InverseTransformPoint(pos);
			Vector3 feetModel = new Vector3(feet.x, feet.z, feet.y);
			// overLid means the feet already stand over the lid region and the tread lies further
			// back (stepModel.y below -1.9). There the tread may sit up to 1.15 high in model space
			// instead of 0.8.
			bool overLid = feetModel.y < -1.15f && feetModel.y > -2.2f && Mathf.Abs(feetModel.x) < 1f && feetModel.z > 0.55f && feetModel.z < 0.95f && stepModel.y < -1.9f;
			float maxRise = overLid ? 1.15f : 0.8f;
			// Treads outside the truck's footprint (|x| over 1.3, or along-truck position outside
			// -2.5 to 0.9) are rejected.
			if (Mathf.Abs(stepModel.x) > 1.3f || stepModel.y < -2.5f || stepModel.y > 0.9f || stepModel.z > maxRise) return;

			// The landing spot must have room for the whole body.
			Vector3 land = point + up * 0.03f + fwd * 0.12f;
			// The height is at least the diameter plus 0.1, so the capsule's two end points never
			// cross.
			float bodyH = Mathf.Max(cc.height, 2f * rad + 0.1f);
			int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
			// The capsule starts just above the landing and is 85% of the player's radius, so a
			// wall merely touching the landing doesn't block the step.
			if (Physics.CheckCapsule(land + up * (rad + 0.05f), land + up * (bodyH - rad), rad * 0.85f, mask, QueryTriggerInteraction.Ignore))
				return;

			// The extra 0.03 matches the landing offset, so the feet end up just clear of the
			// tread.
			_stepLiftLeft = rise + 0.03f;
			_stepPush = fwd * 0.12f;
		}

		private void BuildMuzzleFlash()
		{
			// Builds only once, and not at all without a gun to hang the flash on.
			if (_mzRoot != null || _turretGun == null) return;
			Transform root = new GameObject("GJ_MuzzleFlash").transform;
			root.SetParent(_turretGun, false);
			// Sits slightly past the muzzle point along the bore, facing down it.
			root.localPosition = MuzzleLocal + GunBore * 0.06f; root.localRotation = Quaternion.LookRotation(GunBore, Vector3.up);
			_mzRoot = root;

			// The material is built only when HDRP/Unlit is found. Without it, the quads keep the
			// primitive's default material.
			if (_mzMat == null)
			{
				Shader sh = Shader.Find("HDRP/Unlit");
				if (sh != null)
				{
					_mzMat = new Material(sh) { name = "GJ_MuzzleFlash" };
					_mzMat.SetColor("_UnlitColor", new Color(1f, 0.62f, 0.2f, 1f) * 6f);
					Texture2D tex = FlashTexture();
					_mzMat.SetTexture("_UnlitColorMap", tex);
					// Switches the material to additive blending: source and destination weights
					// of 1 add the flash onto whatever lies behind it. Depth writes are off, so
					// the crossed quads don't hide each other.
					HdMat.Transparent(_mzMat, 1f);
					_mzMat.SetFloat("_BlendMode", 1f);
					_mzMat.DisableKeyword("_BLENDMODE_ALPHA"); _mzMat.EnableKeyword("_BLENDMODE_ADD");
					_mzMat.SetFloat("_SrcBlend", 1f); _mzMat.SetFloat("_DstBlend", 1f);
					_mzMat.SetFloat("_AlphaSrcBlend", 1f); _mzMat.SetFloat("_AlphaDstBlend", 1f);
					_mzMat.SetFloat("_ZWrite", 0f); _mzMat.SetFloat("_TransparentZWrite", 0f);
					_mzMat.SetInt("_SrcBlend", 1); _mzMat.SetInt("_DstBlend", 1);
				}
			}

			List<Renderer> rends = new List<Renderer>();
			// Makes a quad under root with its collider removed and no shadows, sharing the flash
			// material. Each renderer is collected for SetMuzzle.
			void Quad(Vector3 pos, Vector3 euler, Vector3 scale)
			{
				GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
				Collider col = q.GetComponent<Collider>(); if (col != null) UnityEngine.Object.DestroyImmediate(col);
				q.name = "Flash";
				q.transform.SetParent(root, false);
				q.transform.localPosition = pos; q.transform.localEulerAngles = euler; q.transform.localScale = scale;
				Renderer r = q.GetComponent<Renderer>();
				r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				r.receiveShadows = false;
				if (_mzMat != null) r.sharedMaterial = _mzMat;
				rends.Add(r);
			}
			// One quad faces along the bore, and two lengthwise quads crossed at 90° keep the
			// flash visible from the side.
			Quad(Vector3.zero, Vector3.zero, new Vector3(0.32f, 0.32f, 1f));
			Quad(new Vector3(0f, 0f, 0.2f), new Vector3(0f, 90f, 0f), new Vector3(0.45f, 0.2f, 1f));
			Quad(new Vector3(0f, 0f, 0.2f), new Vector3(0f, 90f, 90f), new Vector3(0.45f, 0.2f, 1f));
			_mzRenderers = rends.ToArray();

			// light travelling with the muzzle, copied from a headlight
			if (_headLights != null && _headLights.Length > 0 && _headLights[0] != null)
			{
				GameObject ls = UnityEngine.Object.Instantiate(_headLights[0].gameObject, root, false);
				ls.name = "MuzzleLight"; ls.transform.localPosition = new Vector3(0f, 0f, 0.15f); ls.transform.localRotation = Quaternion.identity;
				foreach (Transform c in ls.transform) UnityEngine.Object.Destroy(c.gameObject);   // the bulb child
				Light l = ls.GetComponent<Light>();
				if (l != null)
				{
					l.color = new Color(1f, 0.6f, 0.25f);
					// Brightness is the first stored headlight intensity when there is one, else
					// the copied light's own, scaled by 0.35. It is kept in
					// _mzBaseI for the per-shot jitter.
					_mzBaseI = (_headIntensity != null && _headIntensity.Length > 0 ? _headIntensity[0] : l.intensity) * 0.35f;
					l.intensity = _mzBaseI; l.range = 14f;
					if (l.type == LightType.Spot) l.spotAngle = 170f;
					l.shadows = LightShadows.None;
					_mzLight = l;
				}
				else UnityEngine.Object.Destroy(ls);
			}

			// Starts hidden; MuzzleKick shows it.
			SetMuzzle(false);
		}

		private static Texture2D FlashTexture()
		{
			// Built once and kept in a static field, so every instance shares the same texture.
			if (_flashTex != null) return _flashTex;
			Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "GJ_FlashTex" };
			Color[] px = new Color[64 * 64];
			for (int y = 0; y < 64; y++)
			{
				for (int x = 0; x < 64; x++)
				{
					// Pixel centres map to -1..1, e.g. x = 0 gives -0.984 and x = 63 gives 0.984.
					float nx = (x + 0.5f) / 64f * 2f - 1f, ny = (y + 0.5f) / 64f * 2f - 1f;
					float r = Mathf.Sqrt(nx * nx + ny * ny);
					// ragged star: angular lobes pushing the edge out
					float lobes = Mathf.Pow(Mathf.Abs(Mathf.Cos(Mathf.Atan2(ny, nx) * 2.5f)), 6f) * 0.55f + 0.45f;
					// The core's reach varies with angle between 0.45 and 1.0 of the half-width,
					// and squaring it sharpens the spikes. The halo fades to zero at r ≈ 0.31
					// (1/3.2).
					float core = Mathf.Clamp01(1f - r / lobes);
					float spikes = core * core;
					float halo = Mathf.Clamp01(1f - r * 3.2f);   // round soft falloff behind it
					float a = Mathf.Clamp01(spikes + halo);
					// Colour is multiplied by alpha. Where the halo is strong the colour tends to
					// pale yellow, and toward the edges to orange.
					px[y * 64 + x] = new Color(a, Mathf.Lerp(0.55f, 0.95f, halo) * a, Mathf.Lerp(0.15f, 0.8f, halo) * a, a);
				}
			}
			// The second argument makes the texture unreadable afterwards, dropping its CPU copy.
			tex.SetPixels(px); tex.Apply(false, true);
			_flashTex = tex;
			return tex;
		}

		private void SetMuzzle(bool on)
		{
			if (_mzRenderers != null) foreach (Renderer r in _mzRenderers) if (r != null) r.enabled = on;
			if (_mzLight != null) _mzLight.gameObject.SetActive(on);
		}

		private void MuzzleKick()
		{
			if (_mzRoot == null) BuildMuzzleFlash();
			if (_mzRoot == null) return;
			// The flash stays visible for 45 ms. Shots closer together than that keep it lit
			// without a gap.
			_mzUntil = Time.time + 0.045f;
			// a random turn and size each shot so steady fire doesn't look like a fixed loop
			_mzRoot.localRotation = Quaternion.LookRotation(GunBore, Vector3.up) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
			_mzRoot.localScale = Vector3.one * UnityEngine.Random.Range(0.8f, 1.25f);
			if (_mzLight != null) _mzLight.intensity = _mzBaseI * UnityEngine.Random.Range(0.75f, 1.2f);
			SetMuzzle(true);
		}

		private void UpdateMuzzle()
		{
			// A _mzUntil of 0 means nothing is pending, so the flash is hidden once per kick.
			if (_mzRoot != null && _mzUntil > 0f && Time.time > _mzUntil) { _mzUntil = 0f; SetMuzzle(false); }
		}

		/// <summary>
		/// While _blindUntil is in the future, keeps the HUD flash filter at least _blindLevel and
		/// ear ringing at least 0.6. It never lowers higher values set elsewhere. Past the time, or
		/// without a HUD, it clears the timer.
		/// </summary>
		private void HoldBlind()
		{
			if (_blindUntil <= 0f) return;
			HUDManager h = HUDManager.Instance;
			if (h == null || Time.time > _blindUntil) { _blindUntil = 0f; return; }
			if (h.flashFilter < _blindLevel) h.flashFilter = _blindLevel;
			if (SoundManager.Instance != null && SoundManager.Instance.earsRingingTimer < 0.6f) SoundManager.Instance.earsRingingTimer = 0.6f;
		}

		private void GiantSightStep()
		{
			if (!TruckNet.IsServer && TruckNet.Online) return;   // giants are host's
			if (Time.time < _nextGiantLook || Destroyed) return;
			// Runs at most four times a second.
			_nextGiantLook = Time.time + 0.25f;
			RoundManager rm = RoundManager.Instance;
			StartOfRound round = StartOfRound.Instance;
			if (rm == null || rm.SpawnedEnemies == null || round == null) return;
			foreach (EnemyAI e in rm.SpawnedEnemies)
			{
				ForestGiantAI g = e as ForestGiantAI;
				if (g == null || g.isEnemyDead || g.eye == null
					|| g.inSpecialAnimationWithPlayer != null || g.stunNormalizedTimer > 0f) continue;
				// Giants farther than 45 from the truck are skipped before any per-player work.
				if ((g.transform.position - transform.position).sqrMagnitude > 45f * 45f) continue;
				float[] stealth = null;
				// The value read through FStealth is used as a per-player array indexed by client
				// id. If the read fails it stays null, watched stays 1, and a seen player triggers
				// the giant at once.
				try { stealth = FStealth?.GetValue(g) as float[]; } catch { }
				foreach (PlayerControllerB p in round.allPlayerScripts)
				{
					if (p == null || !p.isPlayerControlled || p.isPlayerDead || !InTruck(p)) continue;
					// Skipped when the giant is in behaviour state 1 with this player as its
					// chasingPlayer.
					if (g.currentBehaviourStateIndex == 1 && g.chasingPlayer == p) continue;
					Vector3 target = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
					Vector3 toP = target - g.eye.position;
					float d = toP.magnitude;
					// View cone of 70° either side of the eye's forward, out to 45.
					if (d > 45f || Vector3.Angle(g.eye.forward, toP) > 70f) continue;
					if (!GiantCanSee(g.eye.position, target)) continue;
					int pid = (int)p.playerClientId;
					// Gain goes from 0.7 next to the eye to 0.2 at 45, times
					// 0.25, added on each quarter-second check.
					float gain = 0.25f * Mathf.Lerp(0.7f, 0.2f, d / 45f);
					float watched = 1f;
					if (stealth != null && pid < stealth.Length)
					{ stealth[pid] = Mathf.Min(1f, stealth[pid] + gain); watched = stealth[pid]; }
					if (watched >= 1f) AggroGiantNow(g, pid);
				}
			}
		}

		private bool InTruck(PlayerControllerB p)
		{
			foreach (Seat s in _seats) if (s.Occupant == p) return true;
			Vector3 lo = transform.InverseTransformPoint(p.transform.position) / S;   // wheel-local, ~metres
			// Besides seated occupants, anyone inside the bed box counts: |x| < 1, z between -2.2
			// and 0.9, height 0.3 to 1.5 after dividing by S. E.g. (0.5, 1.0, -1) is inside, but a
			// height of 1.6 is not.
			return Mathf.Abs(lo.x) < 1f && lo.z > -2.2f && lo.z < 0.9f && lo.y > 0.3f && lo.y < 1.5f;
		}

		// Line of sight from the giant's eye: the truck's own parts, players and enemies
		// don't block it.
		private bool GiantCanSee(Vector3 from, Vector3 to)
		{
			int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
			// Every hit is checked, because the hits come back unordered.
			int n = Physics.RaycastNonAlloc(from, to - from, RayBuf, Vector3.Distance(from, to), mask, QueryTriggerInteraction.Ignore);
			for (int i = 0; i < n; i++)
			{
				Collider c = RayBuf[i].collider;
				if (c == null || c.transform.IsChildOf(transform) || IsOwnCollider(c) || IsWalkCollider(c)) continue;
				if (c.GetComponentInParent<PlayerControllerB>() != null || c.GetComponentInParent<EnemyAI>() != null) continue;
				return false;   // terrain or wall
			}
			return true;
		}

		internal bool HasInside(PlayerControllerB p) => p != null && InTruck(p);

		// Moves the truck's colliders to the Ignore Raycast layer and returns each
		// object with its previous layer.
		internal List<KeyValuePair<GameObject, int>> HideWallsFromRays()
		{
			// The caller restores layers from the returned pairs. seen keeps an object from being
			// stored twice when it is in both lists, which would otherwise record layer 2 as its
			// previous layer.
			List<KeyValuePair<GameObject, int>> oldLayers = new List<KeyValuePair<GameObject, int>>();
			HashSet<GameObject> seen = new HashSet<GameObject>();
			void Hide(Collider co)
			{
				if (co == null || !seen.Add(co.gameObject)) return;
				oldLayers.Add(new KeyValuePair<GameObject, int>(co.gameObject, co.gameObject.layer));
				co.gameObject.layer = 2;   // Ignore Raycast
			}
			foreach (Collider c in _colliders) Hide(c);
			foreach (Collider c in _walkColliders) Hide(c);
			return oldLayers;
		}

		internal float GunHeat { get; private set; }
		internal bool GunOverheated { get; private set; }

		private void SetupGunAudio()
		{
			// Marked done before the lookups, so setup counts as finished even if no clip is
			// found.
			_gunAudioReady = true;
			foreach (Turret t in Resources.FindObjectsOfTypeAll<Turret>())
			{
				Traverse tt = Traverse.Create(t);
				// Searches every loaded Turret, including ones not in the scene; ?? keeps the
				// first clip found. The loop stops once a firing loop is found.
				_loopClip = _loopClip ?? tt.Field("firingSFX").GetValue<AudioClip>();
				_tailClip = _tailClip ?? tt.Field("turretDeactivate").GetValue<AudioClip>();
				if (_loopClip != null) break;
			}
			foreach (ShotgunItem sg in Resources.FindObjectsOfTypeAll<ShotgunItem>())
			{
				AudioClip[] shots = Traverse.Create(sg).Field("gunShootSFX").GetValue<AudioClip[]>();
				if (shots != null && shots.Length > 0) { _shotClip = shots[0]; break; }
			}
			// our own loop and tail, if present
			AudioClip loop = LoadWav("gun_fire_loop.wav");
			// A loop file replaces the borrowed loop and tail together, even if the tail file is
			// missing.
			if (loop != null) { _loopClip = loop; _tailClip = LoadWav("gun_fire_tail.wav"); }
			_overheatClip = _tune.Vc != null ? _tune.Vc.removeKey : null;
			_gunLoop = MakeAudio(_turretGun.gameObject, _tune.Vc != null ? _tune.Vc.engineAudio1 : null, true);
			// Range raised to at least 150 so the gun is heard far off.
			_gunLoop.clip = _loopClip; _gunLoop.loop = true; _gunLoop.volume = 1f; _gunLoop.maxDistance = Mathf.Max(_gunLoop.maxDistance, 150f);
			_gunOneShot = MakeAudio(_turretGun.gameObject, _tune.Vc != null ? _tune.Vc.engineAudio1 : null, false);
			_gunOneShot.maxDistance = Mathf.Max(_gunOneShot.maxDistance, 150f);
			Plugin.Log.LogInfo("Gun sounds: loop=" + (_loopClip?.name ?? "none") + " shot=" + (_shotClip?.name ?? "none"));

			// unlit tracer material
			Shader sh = Shader.Find("HDRP/Unlit");
			if (sh != null)
			{
				_tracerMat = new Material(sh) { name = "GJ_Tracer" };
				_tracerMat.SetColor("_UnlitColor", new Color(1f, 0.85f, 0.15f) * 4f);
				HdMat.Opaque(_tracerMat, false);
			}
		}

		private void EjectCasing()
		{
			// Model loading is tried only once. On failure _casingPart stays null and each new
			// casing uses a small cylinder.
			if (!_casingTried)
			{
				_casingTried = true;
				List<GlbModel.Part> parts = GlbModel.LoadFile("casing_762.glb");
				if (parts != null && parts.Count > 0)
					_casingPart = parts.Find(q => q.Name == "Casing_762") ?? parts[0];
				Plugin.Log.LogInfo("Casing model: " + (_casingPart != null ? _casingPart.Name : "none (yellow box)"));
			}
			Casing c = null;
			// Pool order: reuse an idle casing first. At 48, recycle the one with the earliest Die
			// time even if it is still flying. Otherwise add a new one.
			foreach (Casing k in _casings) if (!k.On) { c = k; break; }
			if (c == null)
			{
				if (_casings.Count >= 48)
				{
					c = _casings[0];
					foreach (Casing k in _casings) if (k.Die < c.Die) c = k;   // oldest on the floor
				}
				else
				{
					GameObject g = new GameObject("GJ_Casing");
					if (_casingPart != null)
					{
						GameObject v = GlbModel.Spawn(_casingPart, g.transform);
						// Centres the mesh on its parent so the spin turns it about its middle.
						v.transform.localPosition = -_casingPart.Mesh.bounds.center;
						v.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
						g.transform.localScale = Vector3.one * CasingScale;
					}
					else
					{
						GameObject x = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
						UnityEngine.Object.Destroy(x.GetComponent<Collider>());
						x.transform.SetParent(g.transform, false);
						x.transform.localScale = new Vector3(0.02f, 0.05f, 0.02f);
					}
					c = new Casing { T = g.transform };
					_casings.Add(c);
				}
			}
			Vector3 right = _turretGun.right, up = _turretGun.up, fwd = _turretGun.forward;
			c.T.position = _turretGun.TransformPoint(EjectLocal);
			c.T.rotation = UnityEngine.Random.rotation;
			// Thrown to the gun's right and up, slightly backward; e.g. middle picks give about
			// (2.1, 1.2, -0.35) in gun axes.
			c.V = right * Random.Range(1.6f, 2.6f) + up * Random.Range(0.8f, 1.6f) - fwd * Random.Range(0.1f, 0.6f);
			if (_rb != null) c.V += _rb.GetPointVelocity(c.T.position);   // leave with the truck's motion
			c.Spin = UnityEngine.Random.onUnitSphere * Random.Range(600f, 1400f);
			// Lives for 2.5 seconds; after that UpdateCasings hides it.
			c.Die = Time.time + 2.5f; c.Bounces = 0; c.On = true;
			c.T.gameObject.SetActive(true);
		}

		private void UpdateCasings(float dt)
		{
			if (_casings.Count == 0 || dt <= 0f) return;
			int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
			foreach (Casing c in _casings)
			{
				if (!c.On) continue;
				if (Time.time > c.Die) { c.On = false; c.T.gameObject.SetActive(false); continue; }
				c.V += Physics.gravity * dt;
				Vector3 from = c.T.position, delta = c.V * dt;
				// The ray covers the frame's whole step plus 0.01, so a surface along the path is
				// caught rather than passed.
				if (delta.sqrMagnitude > 1e-8f && Physics.Raycast(from, delta.normalized, out RaycastHit h, delta.magnitude + 0.01f, mask, QueryTriggerInteraction.Ignore))
				{
					c.T.position = h.point + h.normal * 0.01f;
					// keep most of the sliding motion, bounce back part of the impact;
					// spin damps per bounce.
					Vector3 tangential = Vector3.ProjectOnPlane(c.V, h.normal);
					Vector3 normalPart = c.V - tangential;
					// E.g. velocity (2, -3, 0) on flat ground: the sliding part becomes 1.1, and
					// the impact bounces back up at 0.75 to 1.2.
					c.V = tangential * 0.55f - normalPart * Random.Range(0.25f, 0.4f);
					if (h.rigidbody != null) c.V += h.rigidbody.GetPointVelocity(h.point) * 0.9f;   // carry the hit body's motion
					c.Spin *= 0.5f;
					c.Bounces++;
					// settled: ride along with the surface it lies on
					if (c.V.magnitude < 0.3f || c.Bounces > 4) c.V = h.rigidbody != null ? h.rigidbody.GetPointVelocity(h.point) : Vector3.zero;
				}
				else
				{
					c.T.position = from + delta;
				}
				c.T.Rotate(c.Spin * dt, Space.World);
			}
		}

		// Casing clatter at random intervals while firing, and once more shortly after a
		// burst longer than a tenth of a second.
		private void UpdateCasingSound(bool firing)
		{
			// Up to six clips are loaded once, and missing files are skipped. With none loaded the
			// method does nothing.
			if (!_casingClipTried)
			{
				_casingClipTried = true;
				for (int k = 1; k <= 6; k++)
				{
					AudioClip c = LoadWav($"gun_casings_{k}.wav");
					if (c != null) _casingClips.Add(c);
				}
			}
			if (_casingClips.Count == 0) return;
			if (_casingAudio == null && _turretGun != null)
			{
				_casingAudio = MakeAudio(_turretGun.gameObject, _tune.Vc != null ? _tune.Vc.engineAudio1 : null, false);
				_casingAudio.maxDistance = Mathf.Max(_casingAudio.maxDistance, 35f);
			}
			if (_casingAudio == null) return;
			float now = Time.time;
			if (firing)
			{
				// The first clatter comes half a second into a burst, then every 0.7 to
				// 1.1 seconds.
				if (_burstStart < 0f) { _burstStart = now; _nextCasingSound = now + .5f; }
				_casingTailAt = -1f;
				if (now >= _nextCasingSound) { PlayCasings(); _nextCasingSound = now + UnityEngine.Random.Range(0.7f, 1.1f); }
			}
			else
			{
				// At a burst's end, one longer than 0.1 s schedules a tail clatter 0.5 s later;
				// firing again cancels it.
				if (_burstStart >= 0f) { if (now - _burstStart > .1f) { _casingTailAt = now + .5f; } _burstStart = -1f; }
			}
			if (!firing && _casingTailAt > 0f && now >= _casingTailAt) { _casingTailAt = -1f; PlayCasings(); }
		}

		private void PlayCasings()
		{
			// Only called after UpdateCasingSound has checked that clips and an audio source
			// exist.
			int n = _casingClips.Count;
			int i = UnityEngine.Random.Range(0, n);
			// Avoids repeating the last clip by shifting i by 1 to n-1; e.g. n = 6, i = last = 2
			// and an offset of 3 give 5.
			if (n > 1 && i == _lastCasingClip) i = (i + 1 + UnityEngine.Random.Range(0, n - 1)) % n;
			_lastCasingClip = i;
			_casingAudio.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
			_casingAudio.PlayOneShot(_casingClips[i], UnityEngine.Random.Range(0.75f, 1f));
		}
	}
}
