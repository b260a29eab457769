using System.Reflection;
using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// A local player on the ground beside a truck the plugin built. The placeholder truck (no .glb beside the plugin
// in tests) has no door or key parts, so there is nothing to aim Interact at: the press's own targets
// (EnterSeat, OnEngineSwitch) are called the way OnInteractPressed calls them.
internal sealed class TruckScene
{
    internal TruckController Truck;
    internal PlayerControllerB Player;
    private GameObject _ground, _gnm;

    internal TruckScene()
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
        Truck = TruckController.Create(new Vector3(0f, 1f, 0f), Quaternion.identity);
        TruckController.Current = Truck;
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
        var s = new TruckScene();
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
}
