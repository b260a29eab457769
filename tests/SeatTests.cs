using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// A truck the plugin built from its model file on a moon the ship has landed on, with the local player on the
// ground beside it (CabRig aims and presses for him).
internal sealed class PlayerTruckScene
{
    internal readonly CabRig Rig;
    internal TruckController Truck => Rig.Truck;
    internal PlayerControllerB Player => Rig.Player;
    internal StartOfRound Round;

    internal PlayerTruckScene()
    {
        // Landed on a moon: a truck that sees the ship phase begin without it is left behind.
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Round.inShipPhase = false;
        Round.shipHasLanded = true;
        Rig = new CabRig(round: Round);
        FrameLoop.Step(60);
    }

    internal void SetMove(Vector2 v) => InputSystem.actions.FindAction("Move").Value = v;

    internal void Dispose()
    {
        SetMove(Vector2.zero);
        InputSystem.actions.FindAction("Jump").Button.Release();
        Rig.Dispose();
        Object.Destroy(Round.gameObject);
        FrameLoop.Step();
    }
}

public class SeatTests
{
    [Fact]
    public void SeatsTakeAndReleaseThePlayerDeathForcesAnExitAndTheBedCarriesAWalker()
    {
        var s = new PlayerTruckScene();
        try
        {
            TruckController t = s.Truck;
            PlayerControllerB p = s.Player;
            // Driver's seat, through its door: the body is pinned in the cab and the truck is driven from here;
            // leaving through the door puts the player down outside the driver's side.
            s.Rig.BoardDriver();
            Assert.Same(p, t.Driver);
            Assert.Same(t, TruckController.LocalDriven);
            Assert.True(p.inVehicleAnimation && p.inSpecialInteractAnimation);
            Assert.True(Vector3.Distance(p.transform.position, t.transform.position) < 3f);
            s.Rig.Leave(0);
            Assert.Null(t.Driver);
            Assert.Null(TruckController.LocalDriven);
            Assert.False(p.inSpecialInteractAnimation);
            Assert.True(t.transform.InverseTransformPoint(p.transform.position).x < -2f);

            // The passenger and rear seats take the player in turn, each through its own door.
            for (int i = 1; i <= 3; i++)
            {
                s.Rig.Board(i);
                Assert.Same(p, t.SeatOccupant(i));
                s.Rig.Leave(i);
                Assert.Null(t.SeatOccupant(i));
            }

            // Dying in a seat forces the player out.
            s.Rig.Board(1);
            p.DamagePlayer(200);
            FrameLoop.Step();
            Assert.Null(t.SeatOccupant(1));
            Assert.False(p.inSpecialInteractAnimation);

            // A (living) player standing in the bed rides along as the truck moves.
            p.isPlayerDead = false; p.health = 100; p.isPlayerControlled = true;
            p.transform.position = t.transform.TransformPoint(new Vector3(0f, 1.6f, -3.6f));
            FrameLoop.Step(2);
            Vector3 before = p.transform.position;
            for (int i = 0; i < 10; i++)
            {
                t.ResetTo(t.transform.position + new Vector3(0.5f, 0f, 0f), t.transform.rotation);
                FrameLoop.Step();
            }
            Assert.InRange(p.transform.position.x - before.x, 4.5f, 5.5f);
        }
        finally { s.Dispose(); }
    }

    [Fact]
    public void HoldingTheSendHomeButtonMovesCollectedScrapToTheShipFloor()
    {
        NetworkManager.CreatePeer("host").StartHost();
        var s = new PlayerTruckScene();
        var item = GameObject.CreatePrimitive(PrimitiveType.Cube);
        try
        {
            TruckController t = s.Truck;
            // A scrap item lying in the bed is collected.
            item.AddComponent<NetworkObject>().Spawn();
            GrabbableObject scrap = item.AddComponent<GrabbableObject>();
            scrap.itemProperties = ScriptableObject.CreateInstance<Item>();
            scrap.itemProperties.isScrap = true;
            scrap.hasHitGround = true;
            item.transform.position = t.transform.TransformPoint(new Vector3(0f, 1.9f, -1.4f));
            FrameLoop.Step(20);
            Assert.True(t.Carries(scrap));

            // The ship's magnet takes the truck.
            var elevator = new GameObject("Elevator").transform;
            elevator.position = new Vector3(0f, 0.5f, -12f);
            s.Round.elevatorTransform = elevator;
            s.Round.magnetPoint = new GameObject("Magnet").transform;
            s.Round.magnetPoint.position = t.transform.position + Vector3.up * 4f;
            s.Round.magnetOn = true;
            FrameLoop.Step(200);
            Assert.True(t.MagnetAttached);

            // Aim at the send-home button from behind the truck and hold Interact for a second.
            Transform button = t.transform.Find("GJ_SendHomeButton");
            Vector3 eye = button.position - t.transform.forward * 1.5f;
            s.Player.transform.position = eye - Vector3.up * 1.6f;
            s.Player.gameplayCamera.transform.rotation = Quaternion.LookRotation(t.transform.forward);
            FrameLoop.Step();
            Assert.Equal(TruckController.TargetKind.SendHome, t.CurrentTarget.Kind);
            InputAction interact = InputSystem.actions.FindAction("Interact");
            interact.Button.Press();
            FrameLoop.Step(60);
            interact.Button.Release();
            FrameLoop.Step();
            Assert.False(t.Carries(scrap));
            Assert.Same(elevator, item.transform.parent);
            Assert.True(scrap.isInShipRoom && scrap.isInElevator);
            Assert.InRange(item.transform.position.y, -0.1f, 0.6f);
            Object.Destroy(elevator.gameObject);
            Object.Destroy(s.Round.magnetPoint.gameObject);
        }
        finally
        {
            InputSystem.actions.FindAction("Interact").Button.Release();
            s.Dispose();
            Object.Destroy(item);
            FrameLoop.Step();
            NetworkManager.ResetAll();
            FrameLoop.Step(); // the plugin sees the session end now, not in the next test
        }
    }
}
