using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace ELNEVEX.MilitaryTruck
{
    /// <summary>
    /// Drives the local player's arm rigs while driving the truck, so the hands rest on the
    /// steering wheel / throttle. Local-only: humanoid IK does not replicate, so remote players
    /// see no hand pose.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class ArmIKPatch
    {
        private static bool _active;

        // GameNetcodeStuff.PlayerControllerB is referenced directly rather than by a type-name string.
        private static void Postfix(PlayerControllerB __instance)
        {
            if (__instance != TruckDebugSpawner.LocalPlayer) return;
            if (!Plugin.UseRigIK.Value) return;
            TruckController t = TruckController.LocalDriven;
            bool on = t != null && t.GetHandTargets(out _, out _);
            // Runs one more frame after driving stops so the rig weights get dropped to zero.
            if (!on && !_active) return;
            Vector3 lp = Vector3.zero, rp = Vector3.zero;
            // Out values from the check above would not be definitely assigned when t is null, so
            // the targets are fetched here.
            if (on) t.GetHandTargets(out lp, out rp);
            // Fraction of the remaining gap closed per frame; at 60 fps, 0.0167 × 12 ≈ 0.2. The
            // clamp keeps a long frame from overshooting past 1.
            float k = Mathf.Clamp01(Time.deltaTime * 12f);
            bool drivenR = Drive(__instance.rightArmRigSecondaryLocal, rp, on, k);
            Drive(__instance.leftArmRigSecondaryLocal, lp, on, k);
            // When the secondary right-arm rig could not be driven, ramp the procedural
            // right-arm rig onto the wheel instead, and drop it at once on release.
            if (!drivenR && __instance.rightArmProceduralRig != null && __instance.rightArmProceduralTarget != null)
            {
                if (on) __instance.rightArmProceduralTarget.position = rp;
                __instance.rightArmProceduralRig.weight = Mathf.Lerp(__instance.rightArmProceduralRig.weight, on ? 1f : 0f, on ? k : 1f);
            }
            _active = on;
        }

        private static bool Drive(ChainIKConstraint rig, Vector3 pos, bool on, float k)
        {
            // False tells the caller to fall back to the procedural rig.
            if (rig == null) return false;
            Transform target = rig.data.target;
            if (target == null) return false;
            if (on) target.position = pos;
            // Ramp the weight up while driving; drop it back to zero at once on release.
            rig.weight = Mathf.Lerp(rig.weight, on ? 1f : 0f, on ? k : 1f);
            return true;
        }
    }
}
