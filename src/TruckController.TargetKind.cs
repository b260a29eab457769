/*
 * Names the kinds of truck parts a player can aim at and use, as one enum nested inside the
 * partial TruckController.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ELNEVEX.MilitaryTruck
{
    internal partial class TruckController : MonoBehaviour
    {
        internal enum TargetKind
        {
            /// <summary>
            /// This is the first member, so its value is zero and an unset TargetKind field reads
            /// as None.
            /// </summary>
            None,
            Door,
            Seat,
            ExitDoor,
            GearStick,
            Ignition,
            Lights,
            Horn,
            ParkBrake,
            Transfer,
            Wipers,
            Radio,
            Hatch,
            StandUp,
            SitDown,
            Trunk,
            Cargo,
            Tailgate,
            Monitor,
            Panel,
            RadioNext,
            SendHome,
        }
    }
}
