using System.Reflection;
using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// A local player on the ground beside a truck the plugin built. The placeholder truck (no .glb beside the plugin
// in tests) has no door or key parts, so there is nothing to aim Interact at: the press's own targets
// (EnterSeat, OnEngineSwitch) are called the way OnInteractPressed calls them.
internal sealed class PlayerTruckScene
{
    internal TruckController Truck;
    internal PlayerControllerB Player;
    internal StartOfRound Round;
    private GameObject _ground, _gnm;
    private GameNetworkManager _net;

    internal PlayerTruckScene()
    {
        Host.Load();
        FrameLoop.ThrowScriptExceptions = true;
        GameNetworkManager gnm = GameNetworkManager.Instance;
        if (gnm == null) { _gnm = new GameObject("GameNetworkManager"); gnm = _gnm.AddComponent<GameNetworkManager>(); }
        _ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _ground.transform.localScale = new Vector3(200f, 1f, 200f);
        _ground.transform.position = new Vector3(0f, -0.5f, 0f);
        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        Player.transform.position = new Vector3(-4f, 0f, 0f);
        Player.isPlayerControlled = true;
        Player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        Player.gameplayCamera.transform.SetParent(Player.transform, false);
        Player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        gnm.localPlayerController = Player;
        _net = gnm;
        // Landed on a moon: a truck that sees the ship phase begin without it is left behind.
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Round.inShipPhase = false;
        Round.shipHasLanded = true;
        Truck = TruckController.Create(new Vector3(0f, 1f, 0f), Quaternion.identity);
        TruckController.Current = Truck; // as SpawnOrMove records it: the spawner's hover/interact pass runs on it
        FrameLoop.Step(60);
    }

    internal object Call(string method, params object[] args) =>
        typeof(TruckController).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Truck, args);

    internal void SetMove(Vector2 v) => InputSystem.actions.FindAction("Move").Value = v;

    internal void Dispose()
    {
        SetMove(Vector2.zero);
        InputSystem.actions.FindAction("Jump").Button.Release();
        if (Truck != null) Object.Destroy(Truck.gameObject);
        Object.Destroy(Player.gameObject);
        Object.Destroy(_ground);
        Object.Destroy(Round.gameObject);
        _net.localPlayerController = null;
        if (_gnm != null) Object.Destroy(_gnm);
        FrameLoop.Step();
        TruckController.Current = null;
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
            // Driver's seat: the body is pinned in the cab and the truck is driven from here; leaving puts the
            // player down outside the driver's side.
            s.Call("EnterSeat", p, 0);
            FrameLoop.Step(30);
            Assert.Same(p, t.Driver);
            Assert.Same(t, TruckController.LocalDriven);
            Assert.True(p.inVehicleAnimation && p.inSpecialInteractAnimation);
            Assert.True(Vector3.Distance(p.transform.position, t.transform.position) < 3f);
            s.Call("ExitSeat", p);
            FrameLoop.Step();
            Assert.Null(t.Driver);
            Assert.Null(TruckController.LocalDriven);
            Assert.False(p.inSpecialInteractAnimation);
            Assert.True(t.transform.InverseTransformPoint(p.transform.position).x < -2f);

            // The passenger, rear and gunner places take the player in turn.
            for (int i = 1; i <= 4; i++)
            {
                s.Call("EnterSeat", p, i);
                FrameLoop.Step(30);
                Assert.Same(p, t.SeatOccupant(i));
                s.Call("ExitSeat", p);
                FrameLoop.Step();
                Assert.Null(t.SeatOccupant(i));
            }

            // Dying in a seat forces the player out.
            s.Call("EnterSeat", p, 1);
            FrameLoop.Step(5);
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
