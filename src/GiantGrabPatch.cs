using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // While the local player is inside the truck, the truck's walls are hidden from rays for the
    // duration of the giant's check, and their layers are restored afterwards.
    [HarmonyPatch(typeof(ForestGiantAI), nameof(ForestGiantAI.OnCollideWithPlayer))]
    internal static class GiantGrabPatch
    {
        /// <summary>
        /// A null state means nothing was hidden, and the Postfix then does nothing.
        /// </summary>
        private static void Prefix(out List<KeyValuePair<GameObject, int>> __state)
        {
            __state = null;
            TruckController truck = TruckController.Current;
            PlayerControllerB local = TruckDebugSpawner.LocalPlayer;
            // Walls are hidden only when the local player is inside the truck.
            if (truck == null || local == null || !truck.HasInside(local)) return;
            __state = truck.HideWallsFromRays();
        }

        private static void Postfix(List<KeyValuePair<GameObject, int>> __state)
        {
            if (__state == null) return;
            // Each object gets back the layer recorded before hiding. Objects destroyed in between
            // are skipped.
            foreach (KeyValuePair<GameObject, int> kv in __state)
                if (kv.Key != null) kv.Key.layer = kv.Value;
        }
    }
}
