using ELNEVEX.MilitaryTruck;
using Unity.Netcode;
using UnityEngine;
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
}
