// Stand-in for the game's player controller: fields the plugin reads and writes, and the patched methods as plain bodies.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public bool isPlayerControlled, isPlayerDead, isInHangarShipRoom, isInElevator, inVehicleAnimation, isCrouching;
        public Transform thisPlayerBody;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        [MethodImpl(MethodImplOptions.NoInlining)] public void Crouch(bool crouch) { isCrouching = crouch; }
        [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }
    }
}
