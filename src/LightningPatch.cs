using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // The vanilla storm keeps a list of metal objects and picks targets for lightning from it
    // (StormyWeather.Update). Objects the truck shields are taken off that list every half second and
    // cleared as the pending target; once they are no longer shielded they go back on the list, and the
    // truck's exposed metal is added to it.
    [HarmonyPatch(typeof(StormyWeather), "Update")]
    internal static class LightningPatch
    {
        /// <summary>
        /// Objects this patch took off the storm's list, kept so they can be put back once they are
        /// no longer shielded.
        /// </summary>
        private static readonly HashSet<GrabbableObject> Removed = new HashSet<GrabbableObject>();
        private static float _next;
        private static bool _unmuffled;
        private static readonly AccessTools.FieldRef<StormyWeather, List<GrabbableObject>> Metal =
            AccessTools.FieldRefAccess<StormyWeather, List<GrabbableObject>>("metalObjects");
        private static readonly AccessTools.FieldRef<StormyWeather, GrabbableObject> Targeting =
            AccessTools.FieldRefAccess<StormyWeather, GrabbableObject>("targetingMetalObject");
        private static readonly AccessTools.FieldRef<StormyWeather, GameObject> StaticTo =
            AccessTools.FieldRefAccess<StormyWeather, GameObject>("setStaticToObject");
        private static readonly AccessTools.FieldRef<StormyWeather, GrabbableObject> StaticItem =
            AccessTools.FieldRefAccess<StormyWeather, GrabbableObject>("setStaticGrabbableObject");

        internal static GrabbableObject TargetOf(StormyWeather w) => Targeting(w);
        internal static void ClearTarget(StormyWeather w) => Targeting(w) = null;

        private static void Prefix(StormyWeather __instance)
        {
            var truck = TruckController.Current;
            if (truck == null || __instance == null) return;
            try
            {
                var t = Targeting(__instance);
                // This runs every frame, ahead of the half-second throttle. The item already
                // carrying static is left as the target.
                if (t != null && t != StaticItem(__instance) && truck.Shielded(t)) Targeting(__instance) = null;
                // When the charged item is held by the truck, take the muffling off the static effect's audio once.
                var charged = StaticItem(__instance);
                // The latch resets only when no item carries static, so each new charged item is
                // unmuffled once.
                if (charged != null && truck.Holds(charged) && !_unmuffled)
                {
                    _unmuffled = true;
                    var effect = Traverse.Create(__instance).Field("staticElectricityParticle").GetValue<Component>();
                    if (effect != null)
                        foreach (var s in effect.GetComponentsInChildren<AudioSource>(true))
                        {
                            var occ = s.GetComponent<OccludeAudio>();
                            if (occ != null) occ.enabled = false;
                            var lp = s.GetComponent<AudioLowPassFilter>();
                            if (lp != null) lp.cutoffFrequency = 20000f;
                            // Raises the volume to at least 1 and never lowers it.
                            s.volume = Mathf.Max(s.volume, 1f);
                            Plugin.Log.LogInfo("Static crackle in the HMMWV: unmuffled.");
                        }
                }
                else if (charged == null) _unmuffled = false;
                if (Time.time < _next) return;
                _next = Time.time + 0.5f;
                var list = Metal(__instance);
                if (list == null) return;
                // Walks backwards so RemoveAt does not shift entries not yet visited. The current
                // target stays on the list.
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x != null && x != Targeting(__instance) && truck.Shielded(x))
                    {
                        list.RemoveAt(i);
                        Removed.Add(x);
                    }
                }
                // Destroyed Unity objects compare equal to null and are dropped here.
                Removed.RemoveWhere(g => g == null);
                // Collected first because removing from the set while enumerating it would throw.
                var back = new List<GrabbableObject>();
                foreach (var x in Removed) if (!truck.Shielded(x)) back.Add(x);
                foreach (var x in back)
                {
                    Removed.Remove(x);
                    // Skips objects the storm has already re-added, so none appears twice.
                    if (!list.Contains(x)) list.Add(x);
                }
                foreach (var x in truck.ExposedMetal())
                    if (x != null && !list.Contains(x)) list.Add(x);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lightning: " + e.Message);
                // After a failure the list pass pauses for ten seconds, while the per-frame target
                // check still runs.
                _next = Time.time + 10f;
            }
        }
    }

    // Blocks the static-electricity warning for a shielded object and clears it as the storm's target,
    // so the storm does not charge up a strike on it.
    [HarmonyPatch(typeof(StormyWeather), "SetStaticElectricityWarning")]
    internal static class LightningWarnPatch
    {
        /// <summary>
        /// __0 is the object about to get the warning. Returning false skips the vanilla warning;
        /// returning true lets it run.
        /// </summary>
        private static bool Prefix(StormyWeather __instance, NetworkObject __0)
        {
            var truck = TruckController.Current;
            if (truck == null || __0 == null) return true;
            var o = __0.GetComponent<GrabbableObject>();
            if (o == null || !truck.Shielded(o)) return true;
            try
            {
                if (LightningPatch.TargetOf(__instance) == o) LightningPatch.ClearTarget(__instance);
            }
            catch { }
            return false;
        }
    }
}
