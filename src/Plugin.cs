/*
 * Entry point of the plugin. Awake binds a few player settings in the main BepInEx config and
 * drops stale keys from it. It then binds the tuning entries in a separate config file in the temp
 * folder, applies every Harmony patch in the assembly plus HumveeShop.Patch, and builds a hidden,
 * persistent runtime object. The static ConfigEntry fields are the state shared with other
 * classes, and all of them are bound before any patch is applied. A StartOfRound.Start postfix
 * calls EnsureRuntime again, which rebuilds the runtime object if it has been destroyed.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id in Awake, so every patch is registered under it.
        /// </summary>
        public const string Guid = "BelbeZa.Gj_HMMWV";
        public const string Name = "Gj_HMMWV";
        public const string Version = "0.0.14";

        /// <summary>
        /// Assigned from Logger partway through Awake and null before that, which is why
        /// EnsureRuntime logs through Log?.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// Built by EnsureRuntime. A GameObject that Unity has destroyed compares equal to null
        /// here, which lets EnsureRuntime rebuild it.
        /// </summary>
        internal static GameObject Runtime;

        /// <summary>
        /// The key names, not the field names, decide which stored value is read: DashGlow reads
        /// key DashGlow2, and GunDamage reads GunDamagePerRound4. Language, EnableHumvee,
        /// HumveePrice, GunDamageScale and FlashCooldown live in the main config, and every other
        /// entry lives in Hidden.
        /// </summary>
        internal static ConfigEntry<float> Scale, TorqueMultiplier, MassMultiplier;
        internal static ConfigEntry<bool> AutoGearbox;
        internal static ConfigEntry<float> SeatHeight, SeatForward, SeatLookDown, FingerCurlDegrees;
        internal static ConfigEntry<string> FingerCurlAxis;
        internal static ConfigEntry<bool> UseRigIK, HandFollowsAim, StableRide, HollowCabin, DevSpawnKey;
        internal static ConfigEntry<float> GlassOpacity;
        internal static ConfigEntry<float> GunTraverse, GunTraverseSpeed, GunElevation, GunLookUpDown, GunLookDown;
        internal static ConfigEntry<float> GunDamage, GunNoiseRange;
        internal static ConfigEntry<int> HumveePrice;
        internal static ConfigEntry<TextLanguage> Language;
        internal static ConfigEntry<bool> EnableHumvee;
        internal static ConfigEntry<float> FlashCooldown;
        /// <summary>
        /// This is a multiplier kept in the main config, separate from the per-round GunDamage
        /// value kept in Hidden.
        /// </summary>
        internal static ConfigEntry<float> GunDamageScale;
        internal static ConfigEntry<int> GunPlayerDamage;
        internal static ConfigEntry<float> RamDamageScale;
        internal static ConfigEntry<float> HopStrength;
        internal static ConfigEntry<float> TopSpeed;
        internal static ConfigEntry<float> CabinLight;
        internal static ConfigEntry<float> GunSeeThrough;
        internal static ConfigEntry<float> GunEyeLiftMax;
        internal static ConfigEntry<float> GlassFog;
        internal static ConfigEntry<bool> UseCruiserGlass;
        internal static ConfigEntry<float> StableRideStrength;
        internal static ConfigEntry<float> DashGlow;

        // Tuning values and the debug key live in a separate cfg in the temp
        // folder that isn't saved when a value is set.
        private static ConfigFile _hidden;
        /// <summary>
        /// Created on first access, so the first Hidden.Bind in Awake creates it. Because
        /// saveOnInit is false, no file is written at creation; stored values are read when the
        /// file exists, and otherwise the defaults apply.
        /// </summary>
        private static ConfigFile Hidden
        {
            get
            {
                if (_hidden == null) _hidden = new ConfigFile(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gj.militarytruck.internal.cfg"), false)
                    { SaveOnConfigSet = false };
                return _hidden;
            }
        }

        private void Awake()
        {
            Instance = this;
            // The main-config bindings have to come first: only keys bound before the orphan
            // cleanup below survive it, so a new main-config entry must be bound above that
            // cleanup.
            Language = Config.Bind("General", "Language", TextLanguage.Auto,
                "Language of the HMMWV's text (terminal, tips, controls): Korean or English. " +
                "Auto = Korean when a Korean translation mod is installed, otherwise English. / " +
                "험비 글자 언어 (터미널, 안내 문구, 조작 표시): Korean(한국어) 또는 English(영어). " +
                "Auto = 한국어 번역 모드가 있으면 한국어, 없으면 영어.");
            EnableHumvee = Config.Bind("HMMWV", "Enable", true,
                "Off: the HMMWV is not sold at the terminal. / 끄면 터미널에서 험비를 팔지 않습니다.");
            // A stored 650 is rewritten right after binding, and the main config saves when a
            // value is set, so 650 can't be kept as a price.
            HumveePrice = Config.Bind("HMMWV", "Price", 800,
                "Price of the HMMWV at the terminal. / 터미널 험비 가격.");
            // The old default was 650 and some people keep the regenerated config.
            if (HumveePrice.Value == 650) HumveePrice.Value = 800;
            GunDamageScale = Config.Bind("HMMWV", "GunDamage", 1f,
                "Roof gun damage to monsters and players (1 = default, 2 = double). / 지붕 기관총 데미지 배율 (1 = 기본, 2 = 2배).");
            FlashCooldown = Config.Bind("HMMWV", "FlashCooldown", 500f,
                "Seconds before the radar seat's flash can be used again. / 레이더 좌석 섬광 쿨타임(초).");
            // Drop keys the main config no longer binds.
            try
            {
                // OrphanedEntries is read with Traverse and holds keys found in the file that no
                // Bind call has claimed. Clearing it and saving rewrites the cfg without those
                // keys, and Save runs only when something was removed. If the lookup throws, the
                // empty catch leaves the file as it was.
                var orphans = HarmonyLib.Traverse.Create(Config)
                    .Property("OrphanedEntries").GetValue<System.Collections.IDictionary>();
                if (orphans != null && orphans.Count > 0) { orphans.Clear(); Config.Save(); }
            }
            catch { }
            // From here on Log is usable; EnsureRuntime, called at the end of Awake, logs through
            // it.
            Log = Logger;

            Scale = Hidden.Bind("Vehicle", "VehicleSize", 2f,
                "Overall size of the truck (1 = real Humvee size, 2 = twice as big). Players keep their size.");
            // A stored VehicleSize of 1.8 becomes 2 for this session only. The temp file keeps
            // holding 1.8, so the swap runs again on every start.
            if (Mathf.Approximately(Scale.Value, 1.8f)) Scale.Value = 2f;
            TorqueMultiplier = Hidden.Bind("Vehicle", "TorqueMultiplier", 1f,
                "Engine power relative to the vanilla Company Cruiser.");
            MassMultiplier = Hidden.Bind("Vehicle", "MassMultiplier", 1f,
                "Weight relative to the vanilla Company Cruiser.");
            AutoGearbox = Hidden.Bind("Vehicle", "PedalShifting", false,
                "Off (default): shift P-R-D with the automatic gear selector like the cruiser " +
                "(look at it, [E]). On: W/S change between D and R by themselves.");
            SeatHeight = Hidden.Bind("Seats", "SeatHeight", 0.12f,
                "Raise (+) or lower (-) everyone sitting in the HMMWV (your view height when seated), in metres.");
            SeatLookDown = Hidden.Bind("Seats", "LookDownAngle", 80f,
                "How far down you can look while seated (degrees).");
            FingerCurlDegrees = Hidden.Bind("Hands", "FingerCurlDegrees", 70f,
                "How far the fingers bend at full grip (negative = the other way). Grip per function is set in game with F6.");
            DashGlow = Hidden.Bind("Vehicle", "DashGlow2", 0.6f,
                "Brightness of the lit gauges and labels when the engine switch is on RUN " +
                "(0 = off, 1 = full colour).");
            GunDamage = Hidden.Bind("Vehicle", "GunDamagePerRound4", 0.35f,
                "Damage of each roof-gun round (8 rounds a second). Fractions add up per target: " +
                "0.35 = one game hit about every 3 rounds.");
            GunNoiseRange = Hidden.Bind("Vehicle", "GunNoiseRange2", 15f,
                "How far monsters (eyeless dogs etc.) hear the roof gun, in metres. 15 = like a shotgun / turret burst.");
            GunPlayerDamage = Hidden.Bind("Vehicle", "GunPlayerDamage", 5,
                "HP each roof-gun round takes off a player it hits (players have 100 HP). Every round that hits counts.");
            RamDamageScale = Hidden.Bind("Vehicle", "RamDamageScale2", 0.4f,
                "Damage to monsters when the HMMWV runs into them, relative to the Company Cruiser " +
                "(0.4 = 40 %).");
            GunSeeThrough = Hidden.Bind("Vehicle", "GunSeeThrough2", 1f,
                "1 = the gun and your arms never turn see-through (default). " +
                "Less than 1: how visible they stay while shooting / when in the way.");
            GlassFog = Hidden.Bind("Vehicle", "GlassFog", 0.45f,
                "How milky / reflective the cruiser glass in the windows is (1 = like the cruiser, 0 = almost clear).");
            GunEyeLiftMax = Hidden.Bind("Vehicle", "GunEyeLift", 0.3f,
                "How much taller the gunner stands in the hatch (metres): the gun and hands stay low in the view.");
            CabinLight = Hidden.Bind("Vehicle", "CabinLight", 1f,
                "Brightness of the soft lights inside the cab and cargo space (0 = off, 2 = twice as bright).");
            TopSpeed = Hidden.Bind("Vehicle", "TopSpeed", 27f,
                "Top speed in m/s (27 = about 97 km/h).");
            // Stored values of 17 or 20 (within Mathf.Approximately) are replaced with 27, again
            // only in memory, so those two speeds can't be chosen through the file.
            if (Mathf.Approximately(TopSpeed.Value, 17f) || Mathf.Approximately(TopSpeed.Value, 20f)) TopSpeed.Value = 27f;
            HopStrength = Hidden.Bind("Vehicle", "HopStrength2", 1.32f,
                "Space-bar hop strength relative to the Company Cruiser's (the HMMWV is bigger and steadier, so it needs more).");
            GunLookUpDown = Hidden.Bind("Vehicle", "GunLookUpDown", 6f,
                "How far the gunner can look (and aim) up, in degrees.");
            GunLookDown = Hidden.Bind("Vehicle", "GunLookDown", 22f,
                "How far the gunner can look (and aim the gun) down, in degrees.");
            GunElevation = Hidden.Bind("Vehicle", "GunElevation2", 4f,
                "How far the roof gun tilts up / down with your view (degrees).");
            GunTraverseSpeed = Hidden.Bind("Vehicle", "GunTraverseSpeed", 70f,
                "How fast A / D turn the roof gun (degrees per second).");
            GunTraverse = Hidden.Bind("Vehicle", "GunTraverse", 90f,
                "How far the roof gun turns left/right from straight ahead (90 = half circle in front, 180 = all the way round).");
            GlassOpacity = Hidden.Bind("Vehicle", "GlassOpacity", 0.06f,
                "How visible the window glass is (0 = invisible, 0.3 = quite tinted).");
            UseCruiserGlass = Hidden.Bind("Vehicle", "UseCruiserGlass2", true,
                "Windows use the Company Cruiser's own windshield glass (bulletproof here: it never breaks). " +
                "Off: an almost clear glass of our own.");
            // The F8SpawnKey key lives in the temp-folder file, so turning it on means editing
            // that file rather than the main cfg.
            DevSpawnKey = Hidden.Bind("Debug", "F8SpawnKey", false,
                "Testing only: [F8] puts a HMMWV in front of you for free (host only).");
            HollowCabin = Hidden.Bind("Vehicle", "HollowCabin", true,
                "On: the cab and cargo space are hollow, so you can crouch in through an open door or the trunk " +
                "and ride inside. Off: one solid block (old behaviour).");
            StableRide = Hidden.Bind("Vehicle", "StableRide", true,
                "On: low centre of mass and roll damping, so the truck doesn't sway or tip at speed like the cruiser. " +
                "Off: cruiser behaviour.");
            StableRideStrength = Hidden.Bind("Vehicle", "StableRideStrength", 1f,
                "How strongly rolling is damped (0.5 = softer, 2 = rock solid).");
            HandFollowsAim = Hidden.Bind("Hands", "HandFollowsAim", true,
                "Like the cruiser: looking at a control in the cab (the [E] tip shows) moves the hand over to it.");
            UseRigIK = Hidden.Bind("Hands", "UseGameRigIK", false,
                "Old method (the game's arm IK rigs) instead of moving the arm bones directly.");
            FingerCurlAxis = Hidden.Bind("Hands", "FingerCurlAxis", "X",
                "Bone axis the fingers bend around (X, Y or Z), in case they twist sideways instead of closing.");
            SeatForward = Hidden.Bind("Seats", "SeatForward", 0.14f,
                "Move everyone sitting in the HMMWV forward (+) or back (-), in metres, so the view isn't inside the seat back.");

            // One Harmony instance serves both the attribute patches that PatchAll finds, such as
            // DogTruckPatch and the StartOfRound postfix below, and HumveeShop.Patch. Patching
            // runs after every config entry is bound, so patched methods find the entries already
            // set.
            var h = new Harmony(Guid);
            h.PatchAll(typeof(Plugin).Assembly);
            HumveeShop.Patch(h);
            // Builds the runtime object at load; the StartOfRound postfix repeats this call later.
            EnsureRuntime("Awake");
            Log.LogInfo("Gj_HMMWV " + Version + " loaded. Buy it at the terminal: \"humvee\".");
        }

        /// <summary>
        /// Returns at once while Runtime still exists. Otherwise it creates a GameObject that is
        /// kept across scene loads and carries a TruckDebugSpawner. The from argument only names
        /// the caller in the log.
        /// </summary>
        internal static void EnsureRuntime(string from)
        {
            if (Runtime != null) return;
            Runtime = new GameObject("GJ_MilitaryTruck_Runtime");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            Runtime.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(Runtime);
            Runtime.AddComponent<TruckDebugSpawner>();
            Log?.LogInfo("Runtime created from " + from + ".");
        }
    }

    /// <summary>
    /// Makes sure the runtime object exists once a round starts.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class StartOfRoundStartPatch
    {
        /// <summary>
        /// Runs after every StartOfRound.Start and rebuilds the runtime object only if it was
        /// destroyed since Awake.
        /// </summary>
        private static void Postfix() { Plugin.EnsureRuntime("StartOfRound.Start"); }
    }
}
