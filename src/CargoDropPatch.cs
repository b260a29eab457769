using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // Remaps where an object lands when the truck can take it: an object someone is holding lands
    // where that player aims, anything else lands on the cargo floor below where it was reported.
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.GetItemFloorPosition))]
    internal static class CargoDropPatch
    {
        /// <summary>
        /// Patches where the game says an object will land. It returns early, keeping the game's
        /// result, when there is no current truck or the truck takes neither the holder's aim nor
        /// the reported point.
        /// </summary>
        private static void Postfix(GrabbableObject __instance, Vector3 __0, ref Vector3 __result)
        {
            TruckController truck = TruckController.Current;
            if (truck == null || __instance == null) return;

            // A zero __0 counts as unset, so the object's own position is used instead.
            Vector3 reported = __0 == Vector3.zero ? __instance.transform.position : __0;
            Vector3 landing;

            PlayerControllerB holder = __instance.playerHeldBy;
            // The holder's aim takes priority. With no holder, or an aim that misses the cargo,
            // the reported point is tried instead.
            if (holder != null && truck.LookCargoSpot(holder, out landing)) { /* using the player's aim */ }
            else if (!truck.CargoLanding(reported, out landing, out _)) return;

            // Keep vanilla's resting offset for this object - props are not all the same height.
            float rest = __instance.itemProperties != null ? __instance.itemProperties.verticalOffset : 0.1f;
            // Allow for the lowest point the object reaches below its pivot at its resting rotation on the truck.
            try
            {
                Vector3 restEuler = __instance.itemProperties != null ? __instance.itemProperties.restingRotation : Vector3.zero;
                Quaternion restRot = truck.transform.rotation * Quaternion.Euler(restEuler);
                // The larger value wins, so an object whose pivot sits above its lowest point does
                // not sink into the floor.
                rest = Mathf.Max(rest, TruckController.LowestBelowPivot(__instance, restRot));
            }
            catch { /* the vanilla offset alone applies */ }
            // Offset along the truck's up, not world up, so a tilted truck still lifts the object
            // off its floor. For example, rest 0.1 gives 0.125 above the landing point.
            __result = landing + truck.transform.up * (rest + 0.025f);
        }
    }

    // Keeps a player crouched while the truck holds them crouched by blocking the release.
    [HarmonyPatch(typeof(PlayerControllerB), "Crouch")]
    internal static class CrouchPatch
    {
        private static bool Prefix(PlayerControllerB __instance, bool __0)
        {
            // True means crouching down, which is never blocked. Only the release is considered.
            if (__0) return true;
            TruckController truck = TruckController.Current;
            // Returning false skips the game's Crouch, so the player stays crouched.
            return truck == null || !truck.HoldsCrouched(__instance);
        }
    }
}
