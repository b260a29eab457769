/*
 * Loads as a BepInEx plugin that puts a handful of settings in the user's config file and binds
 * every other tuning value to a separate internal config, then applies Harmony patches and creates
 * a persistent runtime object. The static config entries stay null until Awake runs, and from then
 * on other code reads them through Plugin's static fields. The runtime object is created at the
 * end of Awake and again from a postfix on StartOfRound.Start. EnsureRuntime makes the repeat call
 * do nothing while the object still exists.
 */
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck;

/// <summary>
/// BepInEx reads the GUID, name and version from these constants, and Awake also uses the same Guid
/// as the Harmony instance id.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "BelbeZa.Gj_HMMWV";
    public const string Name = "Gj_HMMWV";
    public const string Version = "0.0.8";

    internal static ManualLogSource Log;
    internal static Plugin Instance;
    /// <summary>
    /// This is the single hidden holder object. Unity's null check is also true for a destroyed
    /// object, so EnsureRuntime rebuilds it if it was destroyed.
    /// </summary>
    internal static GameObject Runtime;

    /// <summary>
    /// Awake binds every entry below. Language, EnableHumvee, HumveePrice, GunDamageScale and
    /// FlashCooldown go to the user's config file, and all the others go to Hidden.
    /// </summary>
    internal static ConfigEntry<float> Scale;
    internal static ConfigEntry<float> TorqueMultiplier;
    internal static ConfigEntry<float> MassMultiplier;
    internal static ConfigEntry<bool> AutoGearbox;
    internal static ConfigEntry<float> SeatHeight;
    internal static ConfigEntry<float> SeatForward;
    internal static ConfigEntry<float> SeatLookDown;
    internal static ConfigEntry<float> FingerCurlDegrees;
    internal static ConfigEntry<string> FingerCurlAxis;
    internal static ConfigEntry<bool> HandFollowsAim;
    internal static ConfigEntry<bool> StableRide;
    internal static ConfigEntry<bool> HollowCabin;
    internal static ConfigEntry<bool> DevSpawnKey;
    internal static ConfigEntry<float> GlassOpacity;
    internal static ConfigEntry<float> GunTraverse;
    internal static ConfigEntry<float> GunTraverseSpeed;
    internal static ConfigEntry<float> GunElevation;
    internal static ConfigEntry<float> GunLookUpDown;
    internal static ConfigEntry<float> GunLookDown;
    internal static ConfigEntry<float> GunDamage;
    internal static ConfigEntry<float> GunNoiseRange;
    internal static ConfigEntry<int> HumveePrice;
    internal static ConfigEntry<TextLanguage> Language;
    internal static ConfigEntry<bool> EnableHumvee;
    internal static ConfigEntry<float> FlashCooldown;
    internal static ConfigEntry<float> GunDamageScale;
    internal static ConfigEntry<int> GunPlayerDamage;
    internal static ConfigEntry<float> RamDamageScale;
    internal static ConfigEntry<float> HopStrength;
    internal static ConfigEntry<float> CabinLight;
    internal static ConfigEntry<float> GunEyeLiftMax;
    internal static ConfigEntry<float> GlassFog;
    internal static ConfigEntry<bool> UseCruiserGlass;
    internal static ConfigEntry<float> StableRideStrength;
    internal static ConfigEntry<float> DashGlow;

    /// <summary>
    /// Backing field for Hidden. It stays null until the first Hidden.Bind in Awake creates the
    /// file object in the system temp folder.
    /// </summary>
    private static ConfigFile _hidden;

    /// <summary>Internal tuning values, kept out of the user's config file and never saved on change.</summary>
    private static ConfigFile Hidden =>
        _hidden ??= new ConfigFile(Path.Combine(Path.GetTempPath(), "gj.militarytruck.internal.cfg"), false) { SaveOnConfigSet = false };

    private void Awake()
    {
        Instance = this;
        // These bindings must come before the orphan cleanup below. A key read from the file stays
        // orphaned until it is bound, so clearing first would discard the user's saved values for
        // these five settings.
        Language = Config.Bind("General", "Language", TextLanguage.Auto, "Language of the HMMWV's text (terminal, tips, controls): Korean or English. Auto = Korean when a Korean translation mod is installed, otherwise English. / 험비 글자 언어 (터미널, 안내 문구, 조작 표시): Korean(한국어) 또는 English(영어). Auto = 한국어 번역 모드가 있으면 한국어, 없으면 영어.");
        EnableHumvee = Config.Bind("HMMWV", "Enable", true, "Off: the HMMWV is not sold at the terminal. / 끄면 터미널에서 험비를 팔지 않습니다.");
        HumveePrice = Config.Bind("HMMWV", "Price", 800, "Price of the HMMWV at the terminal. / 터미널 험비 가격.");
        // Only an exact stored price of 650 is moved to 800. Any other value, such as 700, is kept
        // as the user set it.
        if (HumveePrice.Value == 650) HumveePrice.Value = 800;
        GunDamageScale = Config.Bind("HMMWV", "GunDamage", 1f, "Roof gun damage to monsters and players (1 = default, 2 = double). / 지붕 기관총 데미지 배율 (1 = 기본, 2 = 2배).");
        FlashCooldown = Config.Bind("HMMWV", "FlashCooldown", 500f, "Seconds before the radar seat's flash can be used again. / 레이더 좌석 섬광 쿨타임(초).");

        // Forget entries that are no longer bound in the user's config file.
        try
        {
            // OrphanedEntries is not public, so it is read through Harmony's Traverse reflection.
            // Any failure lands in the empty catch, and Awake goes on with the file unchanged.
            var orphans = Traverse.Create(Config).Property("OrphanedEntries").GetValue<IDictionary>();
            if (orphans != null && orphans.Count > 0)
            {
                // Clearing leaves only the bound entries, and Save then rewrites the file without
                // the old keys. Save runs only when something was removed.
                orphans.Clear();
                Config.Save();
            }
        }
        catch
        {
        }

        // Log stays null until this line, so code that runs during the user-config bindings above
        // cannot log through Plugin.Log.
        Log = Logger;

        // Hidden is never saved on change, and some key names carry suffixes such as 2 or 4
        // (DashGlow2, GunDamagePerRound4). A value stored under a differently named key is
        // therefore not read into these entries.
        Scale = Hidden.Bind("Vehicle", "VehicleSize", 1.8f, "Overall size of the truck (1 = real Humvee size, 1.8 = 80% bigger). Players keep their size.");
        TorqueMultiplier = Hidden.Bind("Vehicle", "TorqueMultiplier", 1f, "Engine power relative to the vanilla Company Cruiser.");
        MassMultiplier = Hidden.Bind("Vehicle", "MassMultiplier", 1f, "Weight relative to the vanilla Company Cruiser.");
        AutoGearbox = Hidden.Bind("Vehicle", "PedalShifting", false, "Off (default): shift P-R-D with the automatic gear selector like the cruiser (look at it, [E]). On: W/S change between D and R by themselves.");
        SeatHeight = Hidden.Bind("Seats", "SeatHeight", 0.12f, "Raise (+) or lower (-) everyone sitting in the HMMWV (your view height when seated), in metres.");
        SeatLookDown = Hidden.Bind("Seats", "LookDownAngle", 80f, "How far down you can look while seated (degrees).");
        FingerCurlDegrees = Hidden.Bind("Hands", "FingerCurlDegrees", 70f, "How far the fingers bend at full grip (negative = the other way). Grip per function is set in game with F6.");
        DashGlow = Hidden.Bind("Vehicle", "DashGlow2", 0.6f, "Brightness of the lit gauges and labels when the engine switch is on RUN (0 = off, 1 = full colour).");
        GunDamage = Hidden.Bind("Vehicle", "GunDamagePerRound4", 0.35f, "Damage of each roof-gun round (8 rounds a second). Fractions add up per target: 0.35 = one game hit about every 3 rounds.");
        GunNoiseRange = Hidden.Bind("Vehicle", "GunNoiseRange2", 15f, "How far monsters (eyeless dogs etc.) hear the roof gun, in metres. 15 = like a shotgun / turret burst.");
        GunPlayerDamage = Hidden.Bind("Vehicle", "GunPlayerDamage", 5, "HP each roof-gun round takes off a player it hits (players have 100 HP). Every round that hits counts.");
        RamDamageScale = Hidden.Bind("Vehicle", "RamDamageScale2", 0.4f, "Damage to monsters when the HMMWV runs into them, relative to the Company Cruiser (0.4 = 40 %).");
        GlassFog = Hidden.Bind("Vehicle", "GlassFog", 0.45f, "How milky / reflective the cruiser glass in the windows is (1 = like the cruiser, 0 = almost clear).");
        GunEyeLiftMax = Hidden.Bind("Vehicle", "GunEyeLift", 0.3f, "How much taller the gunner stands in the hatch (metres): the gun and hands stay low in the view.");
        CabinLight = Hidden.Bind("Vehicle", "CabinLight", 1f, "Brightness of the soft lights inside the cab and cargo space (0 = off, 2 = twice as bright).");
        HopStrength = Hidden.Bind("Vehicle", "HopStrength", 1.7f, "Space-bar hop strength relative to the Company Cruiser's (the HMMWV is bigger and steadier, so it needs more).");
        GunLookUpDown = Hidden.Bind("Vehicle", "GunLookUpDown", 6f, "How far the gunner can look (and aim) up, in degrees.");
        GunLookDown = Hidden.Bind("Vehicle", "GunLookDown", 22f, "How far the gunner can look (and aim the gun) down, in degrees.");
        GunElevation = Hidden.Bind("Vehicle", "GunElevation2", 4f, "How far the roof gun tilts up / down with your view (degrees).");
        GunTraverseSpeed = Hidden.Bind("Vehicle", "GunTraverseSpeed", 70f, "How fast A / D turn the roof gun (degrees per second).");
        GunTraverse = Hidden.Bind("Vehicle", "GunTraverse", 90f, "How far the roof gun turns left/right from straight ahead (90 = half circle in front, 180 = all the way round).");
        GlassOpacity = Hidden.Bind("Vehicle", "GlassOpacity", 0.06f, "How visible the window glass is (0 = invisible, 0.3 = quite tinted).");
        UseCruiserGlass = Hidden.Bind("Vehicle", "UseCruiserGlass2", true, "Windows use the Company Cruiser's own windshield glass (bulletproof here: it never breaks). Off: an almost clear glass of our own.");
        DevSpawnKey = Hidden.Bind("Debug", "F8SpawnKey", false, "Testing only: [F8] puts a HMMWV in front of you for free (host only).");
        HollowCabin = Hidden.Bind("Vehicle", "HollowCabin", true, "On: the cab and cargo space are hollow, so you can crouch in through an open door or the trunk and ride inside. Off: one solid block (old behaviour).");
        StableRide = Hidden.Bind("Vehicle", "StableRide", true, "On: low centre of mass and roll damping, so the truck doesn't sway or tip at speed like the cruiser. Off: cruiser behaviour.");
        StableRideStrength = Hidden.Bind("Vehicle", "StableRideStrength", 1f, "How strongly rolling is damped (0.5 = softer, 2 = rock solid).");
        HandFollowsAim = Hidden.Bind("Hands", "HandFollowsAim", true, "Like the cruiser: looking at a control in the cab (the [E] tip shows) moves the hand over to it.");
        FingerCurlAxis = Hidden.Bind("Hands", "FingerCurlAxis", "X", "Bone axis the fingers bend around (X, Y or Z), in case they twist sideways instead of closing.");
        SeatForward = Hidden.Bind("Seats", "SeatForward", 0.14f, "Move everyone sitting in the HMMWV forward (+) or back (-), in metres, so the view isn't inside the seat back.");

        // PatchAll applies every Harmony patch class in this assembly, including
        // StartOfRoundStartPatch below, and HumveeShop.Patch then receives the same Harmony
        // instance.
        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        HumveeShop.Patch(harmony);
        // The runtime is created only after patching is done. The string passed in shows up only
        // in the log line.
        EnsureRuntime("Awake");
        Log.LogInfo("Gj_HMMWV 0.0.8 loaded. Buy it at the terminal: \"humvee\".");
    }

    /// <summary>
    /// Does nothing while Runtime exists. Otherwise it builds a GameObject that carries
    /// TruckDebugSpawner, is hidden from the hierarchy and from scene saving, and survives scene
    /// loads. The from argument only names the caller in the log.
    /// </summary>
    internal static void EnsureRuntime(string from)
    {
        if (Runtime != null) return;
        Runtime = new GameObject("GJ_MilitaryTruck_Runtime");
        Runtime.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(Runtime);
        Runtime.AddComponent<TruckDebugSpawner>();
        Log?.LogInfo("Runtime created from " + from + ".");
    }
}

/// <summary>
/// Runs after every StartOfRound.Start and recreates the runtime if it no longer exists. The patch
/// is applied by PatchAll in Awake.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class StartOfRoundStartPatch
{
    private static void Postfix()
    {
        Plugin.EnsureRuntime("StartOfRound.Start");
    }
}
