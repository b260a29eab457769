using System.IO;
using BepInEx.Configuration;
using ELNEVEX.MilitaryTruck;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class ConfigSyncTests
{
    // Host and client share one process, one static TruckNet channel and one Plugin config. The sides take
    // turns: each side's frame (TruckNet.Tick through the runtime's TruckDebugSpawner) runs with
    // NetworkManager.Singleton set to that side, and queued messages are then delivered. The shared file on disk
    // stands for the client's file; the host's changed value is set in memory only.
    private static void AsSide(NetworkManager side) { NetworkManager.Singleton = side; FrameLoop.Step(); }

    [Fact]
    public void TheHostsSettingsReachTheClientInMemoryAndTheClientsOwnComeBackWhenTheHostIsGone()
    {
        Host.Load();
        FrameLoop.ThrowScriptExceptions = true;
        ConfigFile main = Plugin.Instance.Config;
        string cfg = Path.Combine(Host.Dir, Plugin.Guid + ".cfg");
        int own = Plugin.HumveePrice.Value;
        string onDisk = File.ReadAllText(cfg);
        NetworkManager host = NetworkManager.CreatePeer("host"), client = NetworkManager.CreatePeer("c1");
        host.StartHost();
        client.StartClient();
        NetworkManager.DeliverImmediately = false;
        try
        {
            AsSide(host);
            AsSide(client);                 // the client's channel opens and says hello
            AsSide(host);
            NetworkManager.DeliverPending(); // the host answers with its settings; the client records its own
            main.SaveOnConfigSet = false;
            Plugin.HumveePrice.Value = 950; // the host's price
            main.SaveOnConfigSet = true;
            AsSide(host);
            AsSide(client);                 // a new hello brings the host's new price
            AsSide(host);
            NetworkManager.DeliverPending();
            Assert.Contains(NetworkManager.Traffic, t => t.from == 0 && t.to == client.LocalClientId && t.bytes > 100);
            Assert.Equal(950, Plugin.HumveePrice.Value);
            Assert.True(main.SaveOnConfigSet);
            Assert.Equal(onDisk, File.ReadAllText(cfg));

            host.Shutdown();
            AsSide(client);                 // host gone: the client's own price, recorded at the first sync
            Assert.Equal(own, Plugin.HumveePrice.Value);
            Assert.Equal(onDisk, File.ReadAllText(cfg));

            // A client joins and gets the host's truck; the host is gone before its settings come, just as the
            // client's next hello is due: the client's session still ends, and its copy of the truck goes.
            host.StartHost();
            client.StartClient();
            AsSide(client);                 // the channel opens and says hello
            TruckController.SpawnOrMove(Vector3.zero, Quaternion.identity, false);
            float due = Time.time + 2f;
            FrameLoop.StepUntil(() => Time.time + Time.deltaTime > due, 200);
            host.Shutdown();
            AsSide(client);
            Assert.Null(TruckController.Current);
        }
        finally
        {
            if (TruckController.Current != null) Object.Destroy(TruckController.Current.gameObject);
            TruckController.Current = null;
            NetworkManager.ResetAll();
            Object.Destroy(host.gameObject);
            Object.Destroy(client.gameObject);
            FrameLoop.Step();
            Plugin.HumveePrice.Value = own;
        }
    }
}
