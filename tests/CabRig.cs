// Test helper for the cab jobs: a truck the plugin builds from the model file it ships beside the plugin, the
// local player with a camera the test aims, and a press of the Interact action.
using System;
using System.Linq;
using System.Reflection;
using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

internal sealed class CabRig : IDisposable
{
    internal readonly TruckController Truck;
    internal readonly PlayerControllerB Player;
    internal readonly Camera Cam;
    private readonly GameObject _net, _ground;

    internal readonly VehicleController Cruiser;

    /// <param name="cruiser">Puts the game's own vehicle in the scene first: the truck takes its sounds and headlights.</param>
    internal CabRig(bool cruiser = false, StartOfRound round = null)
    {
        Host.Load();
        FrameLoop.ThrowScriptExceptions = true;
        if (cruiser)
        {
            Cruiser = new GameObject("Cruiser").AddComponent<VehicleController>();
            Cruiser.headlightsToggleSFX = AudioClip.Create("headlights", 4410, 1, 44100, false);
            Cruiser.twistKey = AudioClip.Create("twist", 4410, 1, 44100, false);
            Cruiser.gearStickAudios = new[] { AudioClip.Create("gear", 4410, 1, 44100, false) };
            Cruiser.hornAudio = Cruiser.gameObject.AddComponent<AudioSource>();
            Cruiser.hornAudio.clip = AudioClip.Create("horn", 44100, 1, 44100, false);
            Cruiser.headlightsContainer = new GameObject("Headlights");
            Cruiser.headlightsContainer.transform.SetParent(Cruiser.transform, false);
            Light beam = Cruiser.headlightsContainer.AddComponent<Light>();
            beam.intensity = 100f;
        }
        _ground = new GameObject("Ground");
        _ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        _ground.transform.position = new Vector3(0f, -0.5f, 0f);
        _net = new GameObject("GameNetworkManager");
        GameNetworkManager gnm = _net.AddComponent<GameNetworkManager>();
        GameObject pg = new GameObject("Player");
        pg.transform.position = new Vector3(-4f, 0f, 0f);
        Player = pg.AddComponent<PlayerControllerB>();
        Player.isPlayerControlled = true;
        Player.cursorTip = pg.AddComponent<TextMeshProUGUI>();
        Player.cursorIcon = pg.AddComponent<Image>();
        Player.movementAudio = pg.AddComponent<AudioSource>();
        Cam = new GameObject("PlayerCamera").AddComponent<Camera>();
        Cam.transform.SetParent(pg.transform, false);
        Cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Player.gameplayCamera = Cam;
        gnm.localPlayerController = Player;
        if (round != null) round.allPlayerScripts = new[] { Player };
        TruckController.SpawnOrMove(new Vector3(0f, 0.5f, 0f), Quaternion.identity, false);
        Truck = TruckController.Current;
        FrameLoop.Step();
    }

    internal Transform Part(string name) => Truck.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    /// <summary>
    /// Standing: puts the camera at a truck-model point looking at another. Seated, the seat holds the
    /// camera at its eye point, so the player only turns the head towards the point.
    /// </summary>
    internal void Aim(Vector3 modelFrom, Vector3 modelAt)
    {
        Transform root = Part("Model");
        Vector3 at = root.TransformPoint(modelAt);
        if (!Player.inSpecialInteractAnimation) Cam.transform.position = root.TransformPoint(modelFrom);
        Cam.transform.rotation = Quaternion.LookRotation(at - Cam.transform.position, Vector3.up);
        FrameLoop.Step();
    }

    /// <summary>Aims at a point of a part (its own units) from 0.4 model units behind it (truck-forward direction).</summary>
    internal void AimAtPart(string name, Vector3 local = default)
    {
        Vector3 at = Part("Model").InverseTransformPoint(Part(name).TransformPoint(local));
        Aim(at - new Vector3(0f, 0f, 0.4f), at);
    }

    internal string Tip => Player.cursorTip.text;

    internal void BoardDriver() => Board(0);

    /// <summary>From outside: opens the seat's door (0 driver, 1 passenger, 2 and 3 rear) and gets in through it.</summary>
    internal void Board(int seat)
    {
        float x = seat % 2 == 0 ? -1f : 1f, z = seat < 2 ? 0.35f : -0.5f, sz = seat < 2 ? -0.07f : -0.8f;
        Aim(new Vector3(2.5f * x, 0.9f, z), new Vector3(x, 0.9f, z));
        Click();
        FrameLoop.Step(30);
        Aim(new Vector3(1.5f * x, 0.9f, sz), new Vector3(0.64f * x, 0.9f, sz));
        Click();
        FrameLoop.Step(120);
    }

    /// <summary>Seated: gets out through the seat's own door.</summary>
    internal void Leave(int seat)
    {
        AimAtPart(new[] { "Door_FL", "Door_FR", "Door_RL", "Door_RR" }[seat], new Vector3(0f, 0f, -0.3f));
        Click();
        FrameLoop.Step(60);
    }

    /// <summary>From the driver's seat: turns the key to RUN, waits out the glow plugs and starts.</summary>
    internal void StartEngine()
    {
        AimAtPart("Ctrl_Ignition");
        Click();
        FrameLoop.StepUntil(() => !Truck.WaitLampOn, 1000);
        Click();
    }

    /// <summary>How many times the clip was played as a one-shot by the truck or the player.</summary>
    internal int Played(AudioClip clip) =>
        Truck.GetComponentsInChildren<AudioSource>(true).Concat(Player.GetComponents<AudioSource>())
            .Sum(a => a.PlayedOneShots.Count(o => o.clip == clip));

    internal static InputAction Interact => InputSystem.actions.FindAction("Interact");

    internal void Press() { Interact.Button.Press(); FrameLoop.Step(); }
    internal void Release() { Interact.Button.Release(); FrameLoop.Step(); }
    internal void Click() { Press(); Release(); }

    public void Dispose()
    {
        Interact.Button.Release();
        if (Truck != null) UnityEngine.Object.Destroy(Truck.gameObject);
        UnityEngine.Object.Destroy(Player.gameObject);
        UnityEngine.Object.Destroy(_net);
        UnityEngine.Object.Destroy(_ground);
        if (Cruiser != null) UnityEngine.Object.Destroy(Cruiser.gameObject);
        FrameLoop.Step();
        // The game's vehicle values are kept once found; that vehicle is gone now.
        // (Cruiser is destroyed by now, so Unity's == would call it null: test the reference.)
        if (!(Cruiser is null)) typeof(Plugin).Assembly.GetType("ELNEVEX.MilitaryTruck.CruiserTuning")
            .GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }
}
