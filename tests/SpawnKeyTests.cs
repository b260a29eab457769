/*
 * Tests the F8 debug spawn across three cases. With DevSpawnKey off nothing spawns. With the
 * setting on, running as a client nothing spawns. After the network peers are reset, a press
 * spawns a truck 6.5 m from the local player. Key presses come from the test input device, and
 * FrameLoop steps let the plugin see them. The finally block turns the setting off, destroys the
 * peers, player and truck, and clears TruckController.Current.
 */
using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class SpawnKeyTests
{
    [Fact]
    public void F8SpawnsATruckOnlyOnTheHostAndOnlyWithTheDebugSetting()
    {
        Host.Load();
        FrameLoop.ThrowScriptExceptions = true;
        GameObject net = new GameObject("GameNetworkManager");
        // An existing GameNetworkManager singleton is reused if there is one. Otherwise one is
        // added to the new object.
        GameNetworkManager gnm = GameNetworkManager.Instance;
        if (gnm == null) gnm = net.AddComponent<GameNetworkManager>();
        PlayerControllerB player = new GameObject("Player").AddComponent<PlayerControllerB>();
        gnm.localPlayerController = player;
        KeyControl f8 = Keyboard.current.f8Key;
        // Each press is stepped down and then up, so every call gives one fresh key-down frame.
        void PressF8() { f8.Press(); FrameLoop.Step(); f8.Release(); FrameLoop.Step(); }
        NetworkManager host = null, client = null;
        try
        {
            Plugin.DevSpawnKey.Value = false;
            PressF8();
            Assert.Null(TruckController.Current);

            Plugin.DevSpawnKey.Value = true;
            // A host and a client peer are started, and Singleton is pointed at the client so the
            // game runs as that client.
            host = NetworkManager.CreatePeer("host");
            client = NetworkManager.CreatePeer("c1");
            host.StartHost();
            client.StartClient();
            NetworkManager.Singleton = client;
            PressF8();
            Assert.Null(TruckController.Current); // a client has no spawn key

            // After the reset, the same press spawns a truck.
            NetworkManager.ResetAll();
            PressF8();
            Assert.NotNull(TruckController.Current);
            Vector3 ahead = TruckController.Current.transform.position - player.transform.position;
            // The distance is checked only on the horizontal plane, 6.5 m to one decimal.
            Assert.Equal(6.5f, new Vector2(ahead.x, ahead.z).magnitude, 1);
        }
        finally
        {
            NetworkManager.ResetAll();
            // Host and client are always created together, so checking host is enough to destroy
            // both.
            if (host != null) { Object.Destroy(host.gameObject); Object.Destroy(client.gameObject); }
            Plugin.DevSpawnKey.Value = false;
            if (TruckController.Current != null) Object.Destroy(TruckController.Current.gameObject);
            gnm.localPlayerController = null;
            Object.Destroy(player.gameObject);
            Object.Destroy(net);
            // Destroy is deferred to the end of the frame, so a step runs before the static is
            // cleared.
            FrameLoop.Step();
            TruckController.Current = null;
        }
    }
}
