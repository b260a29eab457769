using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;

namespace ELNEVEX.MilitaryTruck
{
    // Per-frame driver for the truck: network ticks, the host's spawn key, the hand/arm IK passes and the
    // interact input.
    [DefaultExecutionOrder(30000)]
    internal class TruckDebugSpawner : MonoBehaviour
    {
        private static TruckController Truck { get { return TruckController.Current; } }

        internal static PlayerControllerB LocalPlayer { get { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; } }

        // Anything that uses the keyboard or mouse for something else while in gameplay:
        // the chat box, the terminal, and the quick menu.
        internal static bool UiBlocksInput(PlayerControllerB p)
        {
            // No local player counts as blocked.
            if (p == null) return true;
            if (p.isTypingChat || p.inTerminalMenu) return true;
            if (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen) return true;
            return false;
        }

        private void Update()
        {
            // The network and shop ticks run before the player and keyboard checks, so they run
            // even without either.
            TruckNet.Tick();
            HumveeShop.Tick();
            PlayerControllerB player = LocalPlayer;
            Keyboard kb = Keyboard.current;
            if (player == null || kb == null) return;

            // A truck that fell far below the map is put back near the local player by its physics owner.
            if (Truck != null && Truck.transform.position.y < -300f && Truck.IsPhysicsOwner)
            {
                Plugin.Log.LogInfo("Truck fell out of the world; putting it back near you.");
                TruckController.SpawnOrMove(player.transform.position + Vector3.up * 3f, Truck.transform.rotation, true);
            }

            // Typing in the chat box or a terminal, or an open menu, shouldn't also run the truck's keys.
            if (UiBlocksInput(player) || player.isPlayerDead) return; // a corpse doesn't drive or fly
            HandTuner.Update(player);
            // F8 on the host spawns the truck in front of the player, or moves it there.
            if (Plugin.DevSpawnKey.Value && kb.f8Key.wasPressedThisFrame && TruckNet.IsServer)
            {
                Vector3 fwd = player.transform.forward; fwd.y = 0f;
                // Looking straight up or down leaves almost no flat forward, so world forward is
                // used.
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();
                // 6.5 units ahead and 1.2 up.
                Vector3 pos = player.transform.position + fwd * 6.5f + Vector3.up * 1.2f;
                // Cross(up, fwd) is the player's right, so negating it makes the truck face the
                // player's left, side-on across the view.
                Quaternion rot = Quaternion.LookRotation(Vector3.Cross(Vector3.up, fwd) * -1f, Vector3.up);
                TruckController.SpawnOrMove(pos, rot, true);
            }
        }

        private void OnGUI()
        {
            HandTuner.OnGUI();
            TruckController.LocalHands?.DrawGunHud();
        }

        private void LateUpdate()
        {
            // Hand IK runs in LateUpdate, after the player's camera chain has been updated, so the grip
            // shape and the held item update in the same pass.
            PlayerControllerB lp = LocalPlayer;
            if (lp != null)
            {
                TruckController handsTruck = TruckController.LocalHands;
                bool handsOn = handsTruck != null && handsTruck.GetHandTargets(out _, out _);
                Vector3 posL = Vector3.zero, posR = Vector3.zero;
                if (handsOn)
                {
                    handsTruck.GetHandTargets(out posL, out posR);
                }
                ArmBoneIK.Apply(
                    lp, handsOn, posL, posR,
                    handsOn ? handsTruck.RotL : Vector3.zero, handsOn ? handsTruck.RotR : Vector3.zero,
                    handsOn ? handsTruck.TwistL : Quaternion.identity,
                    handsOn ? handsTruck.TwistR : Quaternion.identity,
                    handsTruck != null ? handsTruck.transform : null,
                    !handsOn || handsTruck.UseLeftHand, handsOn && handsTruck.NoHandSmoothing, handsOn && handsTruck.NoHandSmoothing, handsOn && handsTruck.GunPoseSettled);
                if (handsOn && handsTruck.GetGrips(out float gl, out float gr))
                {
                    FingerCurl.Apply(lp, gl, gr);
                }
                else
                {
                    // Called with zero grip rather than skipped whenever there is no truck grip.
                    FingerCurl.Apply(lp, 0f, 0f);
                }

                // After the arm IK above, so the shoulders and torso are where they'll be drawn rather
                // than where they were last frame.
                TruckController.Current?.UpdateThirdPersonArms();
                // After the arm/hand/grip passes above and the third-person arm rig.
                TruckController.Current?.LateHoldFill();
            }
            // Hover and interact need both a truck and a local player.
            if (Truck == null || lp == null) return;
            Truck.UpdateLocalHover(lp);
            // Hover is updated before this check, so it still runs while typing or dead.
            if (UiBlocksInput(lp) || lp.isPlayerDead) return; // a dead body doesn't jump out

            // Returns null instead of throwing when there is no "Interact" action, and both uses
            // below check for that.
            InputAction interact = InputSystem.actions?.FindAction("Interact", throwIfNotFound: false);
            if (interact != null && interact.WasPressedThisFrame()) { Truck.OnInteractPressed(lp); }
            if (interact != null && interact.WasReleasedThisFrame()) { Truck.OnInteractReleased(); }
        }
    }
}
