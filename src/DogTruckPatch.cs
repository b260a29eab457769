/*
 * Harmony prefix on the eyeless dog's collision with a player. When a truck exists and
 * TruckController.ShieldsFromDogs returns true for that player, returning false skips the game's
 * own method, so no grab happens.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    /// <summary>The eyeless dog doesn't grab a player the truck shields from it.
    /// Vanilla grabs are untouched everywhere else.</summary>
    [HarmonyPatch(typeof(MouthDogAI), "OnCollideWithPlayer")]
    internal static class DogTruckPatch
    {
        private static bool Prefix(Collider other)
        {
            TruckController t = TruckController.Current;
            // With no truck or no collider, the original method runs unchanged.
            if (t == null || other == null) return true;
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (player != null && t.ShieldsFromDogs(player)) return false;
            return true;
        }
    }
}
