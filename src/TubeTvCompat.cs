/*
 * Finds the other mod's plugin type by name and, when it is loaded, adds Harmony postfixes to two
 * of its methods. DiscoverPost puts the truck's radio proxy into that mod's device dictionary,
 * keyed by instance ID and built with its own factory method. NearPost makes its nearby lookup
 * report the radio when the local player is close. TryPatch runs once, and both postfixes catch
 * their exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // LethalTubeTV does not know about this mod's radio. Its device discovery and its
    // nearby-device lookup are patched so the HMMWV radio is included.
    internal static class TubeTvCompat
    {
        static bool _tried;
        static FieldInfo _sync;
        static MethodInfo _create;

        internal static void TryPatch()
        {
            // The flag is set before the attempt, so a failed lookup is never retried.
            if (_tried) return;
            _tried = true;

            try
            {
                Type t = AccessTools.TypeByName("LethalTubeTV.Plugin");
                if (t == null) return;

                _sync = AccessTools.Field(t, "_cruiserSync");
                _create = AccessTools.Method(t, "CreateSyncedAudioDevice");

                var harmony = new Harmony("BelbeZa.Gj_HMMWV.tubetv");

                MethodInfo discover = AccessTools.Method(t, "DiscoverSyncedDevices");
                // DiscoverPost uses the field and the factory without checking them, so it is only
                // hooked when both were found.
                if (discover != null && _sync != null && _create != null)
                    harmony.Patch(discover, postfix: new HarmonyMethod(typeof(TubeTvCompat), nameof(DiscoverPost)));

                MethodInfo near = AccessTools.Method(t, "TryFindNearbyControlDevice");
                if (near != null)
                    harmony.Patch(near,
                        postfix: new HarmonyMethod(typeof(TubeTvCompat), nameof(NearPost)));

                Plugin.Log.LogInfo("LethalTubeTV found: the HMMWV radio is shared with it.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"LethalTubeTV hook: {e.Message}"); }
        }

        // Adds our radio to its synced device list, using its own device factory.
        static void DiscoverPost(object __instance)
        {
            try
            {
                TruckController truck = TruckController.Current;
                VehicleController v = truck != null ? truck.RadioProxy : null;
                if (v == null || v.radioAudio == null) return;

                var dict = _sync.GetValue(__instance) as IDictionary;
                if (dict == null) return;

                int id = v.GetInstanceID();
                // Skips adding the radio a second time when the discover method runs again.
                if (dict.Contains(id)) return;

                dict[id] = _create.Invoke(__instance, new object[] { v, v.radioAudio, v.radioInterference, "Cruiser radio" });
            }
            catch (Exception e) { Plugin.Log.LogDebug($"LethalTubeTV discover: {e.Message}"); }
        }

        // When nothing else was found, reports our radio if the local player is within
        // its configured interaction distance (at least 3 m).
        static void NearPost(object __instance, ref string __0, ref bool __result)
        {
            try
            {
                // A device the original lookup already found is left untouched.
                if (__result) return;

                TruckController truck = TruckController.Current;
                PlayerControllerB me = TruckDebugSpawner.LocalPlayer;
                if (truck == null || truck.RadioProxy == null || truck.RadioProxy.radioAudio == null || me == null) return;

                // The default is 2.5 m, and a configured value is clamped to at least 0.5. The
                // check below then uses at least 3 m. For example, a config of 2 gives 3 m, and 5
                // gives 5 m.
                float range = 2.5f;
                FieldInfo f = AccessTools.Field(__instance.GetType(), "_interactionDistance");
                if (f != null && f.GetValue(__instance) is ConfigEntry<float> ce)
                    range = Mathf.Max(0.5f, ce.Value);

                if (Vector3.Distance(me.transform.position, truck.RadioProxy.radioAudio.transform.position) > Mathf.Max(range, 3f)) return;

                // The first by-ref argument is given the radio's display label in the chosen
                // language.
                __0 = Lang.T("HMMWV radio", "험비 라디오");
                __result = true;
            }
            catch { }
        }
    }
}
