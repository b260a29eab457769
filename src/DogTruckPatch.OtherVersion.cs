/*
 * Blocks the dog's collision handler for a player whom the current truck shields from dogs, and
 * leaves every other collision untouched.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    [HarmonyPatch(typeof(MouthDogAI), "OnCollideWithPlayer")]
    internal static class DogTruckPatch
    {
        private static bool Prefix(Collider other)
        {
            var truck = TruckController.Current;
            if (truck == null || other == null) return true;
            var player = other.GetComponent<PlayerControllerB>();
            // Harmony skips the original method when a prefix returns false. Colliders that carry
            // no player still reach the game's handler.
            return player == null || !truck.ShieldsFromDogs(player);
        }
    }
}
