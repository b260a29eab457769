using System.Collections;
using System.Reflection;
using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class NetTests
{
    // Host and client share one process, one static TruckNet channel and one truck (TruckController.Current).
    // The sides take turns: each side's frame runs with NetworkManager.Singleton set to it, messages are queued
    // and delivered once the other side's frame has opened its channel. Before delivery the shared truck is put
    // where the client's stale copy would be.
    private static void AsSide(NetworkManager side, int frames = 1) { NetworkManager.Singleton = side; FrameLoop.Step(frames); }

    [Fact]
    public void TheOwnersPhysMessagesMoveTheOtherSidesTruckAndAShortOneIsDropped()
    {
        Host.Load();
        FrameLoop.ThrowScriptExceptions = true;
        NetworkManager host = NetworkManager.CreatePeer("host"), client = NetworkManager.CreatePeer("c1");
        host.StartHost();
        client.StartClient();
        NetworkManager.DeliverImmediately = false;
        try
        {
            AsSide(host);
            TruckController.SpawnOrMove(new Vector3(0f, 2f, 0f), Quaternion.identity, true);
            TruckController truck = TruckController.Current;
            AsSide(host, 5);                     // empty truck: the host owns its physics and sends Phys
            Vector3 hostPos = truck.GetComponent<Rigidbody>().position;

            AsSide(client);
            Assert.False(truck.IsPhysicsOwner);
            // the client's copy of the truck is elsewhere
            Vector3 stale = hostPos + new Vector3(40f, 0f, 0f);
            truck.GetComponent<Rigidbody>().position = stale;
            truck.transform.position = stale;
            NetworkManager.DeliverPending();
            AsSide(client, 5);
            Assert.True(Vector3.Distance(truck.transform.position, hostPos) < 1f);

            // A Phys message cut short (only the id) is dropped and leaves the truck where it is.
            var w = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe((byte)TruckNet.Msg.Phys);
            AsSide(host);
            host.CustomMessagingManager.SendNamedMessage("GJ_MilitaryTruck", client.LocalClientId, w);
            w.Dispose();
            AsSide(client);
            Vector3 before = truck.transform.position;
            NetworkManager.DeliverPending();
            Assert.Equal(before, truck.transform.position);
        }
        finally
        {
            NetworkManager.ResetAll();
            Object.Destroy(host.gameObject);
            Object.Destroy(client.gameObject);
            FrameLoop.Step(2);
        }
    }

    private static FieldInfo Field(string name) => typeof(TruckController).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

    [Fact]
    public void SeatHatchGunPanelTrunkTailgateAndCargoChangesOnTheHostReachTheClient()
    {
        StartOfRound round = new GameObject("Round").AddComponent<StartOfRound>();
        PlayerControllerB other = new GameObject("Client player").AddComponent<PlayerControllerB>();
        other.playerClientId = 1;
        other.isPlayerControlled = true;
        NetworkManager host = NetworkManager.CreatePeer("host"), client = NetworkManager.CreatePeer("c1");
        InputAction move = InputSystem.actions.FindAction("Move");
        GameObject box = null;
        try
        {
            using CabRig rig = new CabRig(round: round);
            round.allPlayerScripts = new[] { rig.Player, other };
            TruckController t = rig.Truck;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            host.StartHost();
            client.StartClient();
            NetworkManager.DeliverImmediately = false;
            // The client's first frame opens its channel and says hello; the host answers with the whole state.
            NetworkManager.Singleton = client; gnm.localPlayerController = other; FrameLoop.Step();
            NetworkManager.Singleton = host; gnm.localPlayerController = rig.Player; FrameLoop.Step();
            NetworkManager.DeliverPending();

            // On the host: from behind, the player opens the lid and the tailgate and stores the box he holds in
            // the bed; then he gets in, opens the roof hatch, stands up in it and swings the gun right, and the
            // monitor is switched.
            NetworkManager.Singleton = host; gnm.localPlayerController = rig.Player;
            FrameLoop.Step(150);
            rig.Aim(new Vector3(0f, 1f, -3.5f), new Vector3(0f, 1f, -2.4f));
            rig.Click();
            rig.Aim(new Vector3(0f, 0.8f, -3.5f), new Vector3(0f, 0.8f, -2.6f));
            rig.Click();
            box = new GameObject("Box");
            box.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            GrabbableObject item = box.AddComponent<GrabbableObject>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            box.AddComponent<NetworkObject>().Spawn();
            rig.Player.currentlyHeldObjectServer = item; rig.Player.isHoldingObject = true;
            item.isHeld = true; item.playerHeldBy = rig.Player;
            rig.Aim(new Vector3(0.3f, 1.6f, -3.0f), new Vector3(0.3f, 0.705f, -1.6f));
            rig.Press();
            FrameLoop.Step(50);
            rig.Release();
            Assert.True(t.Carries(item));
            rig.BoardDriver();
            rig.AimAtPart("Ctrl_HatchHandle", new Vector3(0f, -0.07f, 0f));
            rig.Click();
            rig.Aim(Vector3.zero, new Vector3(0f, 1.58f, -0.085f));
            rig.Click();
            FrameLoop.Step(60);
            move.Value = new Vector2(1f, 0f);
            FrameLoop.Step(20);
            move.Value = Vector2.zero;
            FrameLoop.Step(5);                                     // the aim goes out every 66 ms
            float gunYaw = (float)Field("_gunYaw").GetValue(t);
            Assert.NotEqual(0f, gunYaw);
            typeof(TruckController).GetMethod("PressPanel", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, new object[] { 0 });
            bool monitor = t.MonitorPower;
            AudioClip click = Sfx.TopSwitch(0, monitor);

            // The client's copy still has none of it (and its own player is not the gunner) until the messages land.
            NetworkManager.Singleton = client; gnm.localPlayerController = other;
            object gunnerSeat = ((IList)Field("_seats").GetValue(t))[4];
            gunnerSeat.GetType().GetField("Occupant").SetValue(gunnerSeat, null);
            Field("_localSeat").SetValue(t, -1);
            Field("_gunYaw").SetValue(t, 0f);
            typeof(TruckController).GetProperty("MonitorPower", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(t, !monitor);
            t.SetHatch(false, false);
            t.SetTrunk(false, false);
            t.SetTailgate(false, false);
            ((IList)Field("_cargo").GetValue(t)).Clear();
            int clicks = rig.Played(click);
            NetworkManager.DeliverPending();
            Assert.Equal(clicks + 1, rig.Played(click));    // the pressed switch clicks here too
            Assert.Same(rig.Player, t.SeatOccupant(4));
            Assert.Equal(gunYaw, (float)Field("_gunYaw").GetValue(t));
            Assert.Equal(monitor, t.MonitorPower);
            Assert.True(t.HatchOpen);
            Assert.True(t.TrunkOpen);
            Assert.True(t.TailgateOpen);
            Assert.True(t.Carries(item));

            // On the host the player takes the box back out of the bed; the client's copy lets it go when the
            // message lands.
            IList cargo = (IList)Field("_cargo").GetValue(t);
            object entry = cargo[0];
            NetworkManager.Singleton = host; gnm.localPlayerController = rig.Player;
            item.isHeld = true; item.playerHeldBy = rig.Player;
            Assert.True(FrameLoop.StepUntil(() => !t.Carries(item), 200));
            NetworkManager.Singleton = client; gnm.localPlayerController = other;
            cargo.Add(entry);
            NetworkManager.DeliverPending();
            Assert.False(t.Carries(item));
        }
        finally
        {
            move.Value = Vector2.zero;
            NetworkManager.ResetAll();
            Object.Destroy(host.gameObject);
            Object.Destroy(client.gameObject);
            Object.Destroy(other.gameObject);
            Object.Destroy(round.gameObject);
            if (box != null) Object.Destroy(box);
            FrameLoop.Step(2);
        }
    }
}
