// Test helper for the cab jobs: a small model file beside the plugin (the parts the truck's controls are
// named after), the local player with a camera the test aims, and a press of the Interact action.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

internal sealed class CabRig : IDisposable
{
    // Part name and glTF position (right-handed: z is negated by the loader).
    // Part name and its place under the model root (x right, y up, z forward); the file stores z negated.
    private static readonly (string name, float x, float y, float z)[] Parts =
    {
        ("Door_FL", -1.0f, 0.9f, 0.7f), ("Door_FR", 1.0f, 0.9f, 0.7f),
        ("Door_RL", -1.0f, 0.9f, -0.1f), ("Door_RR", 1.0f, 0.9f, -0.1f),
        ("Ctrl_LightSwitch", -0.7f, 1.1f, 0.9f), ("Ctrl_ParkBrake", -0.35f, 0.8f, 0.9f),
        ("Ctrl_WiperKnob", -0.5f, 1.4f, 0.9f), ("Ctrl_SteeringWheel", -0.62f, 1.2f, 1.2f),
        ("Ctrl_TransferLever", -0.9f, 0.8f, 0.9f), ("Trunk_Lid", 0f, 1.0f, -2.4f),
        ("Ctrl_Ignition", -0.2f, 1.25f, 0.9f), ("Turret_Gun", 0f, 2.0f, -0.3f),
        ("Hatch_Roof", 0f, 2.1f, -0.36f), ("Ctrl_HatchHandle", -0.35f, 1.75f, -0.35f), ("Tailgate", 0f, 0.8f, -2.6f),
    };

    internal readonly TruckController Truck;
    internal readonly PlayerControllerB Player;
    internal readonly Camera Cam;
    private readonly string _glb;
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
        _glb = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "GJ_MilitaryTruck_ROK.glb");
        File.WriteAllBytes(_glb, Glb());
        ResetModelCache();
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

    /// <summary>From outside: opens the driver's door and gets in through it.</summary>
    internal void BoardDriver()
    {
        Aim(new Vector3(-2.5f, 0.9f, 0.35f), new Vector3(-1f, 0.9f, 0.35f));
        Click();
        Aim(new Vector3(-1.5f, 0.9f, -0.07f), new Vector3(-0.64f, 0.9f, -0.07f));
        Click();
        FrameLoop.Step(120);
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
        UnityEngine.Object.Destroy(Truck.gameObject);
        UnityEngine.Object.Destroy(Player.gameObject);
        UnityEngine.Object.Destroy(_net);
        UnityEngine.Object.Destroy(_ground);
        if (Cruiser != null) UnityEngine.Object.Destroy(Cruiser.gameObject);
        FrameLoop.Step();
        File.Delete(_glb);
        ResetModelCache();
        // The game's vehicle values are kept once found; that vehicle is gone now.
        // (Cruiser is destroyed by now, so Unity's == would call it null: test the reference.)
        if (!(Cruiser is null)) typeof(Plugin).Assembly.GetType("ELNEVEX.MilitaryTruck.CruiserTuning")
            .GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    // The model is read once per process; other tests build trucks without it.
    private static void ResetModelCache()
    {
        Type t = typeof(Plugin).Assembly.GetType("ELNEVEX.MilitaryTruck.GlbModel");
        t.GetField("_tried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        t.GetField("_parts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    // One triangle per part, 0.2 across, in a binary glTF.
    private static byte[] Glb()
    {
        float[] tri = { -0.1f, -0.1f, 0f, 0.1f, -0.1f, 0f, 0f, 0.1f, 0f };
        byte[] bin = new byte[36];
        Buffer.BlockCopy(tri, 0, bin, 0, 36);
        string nodes = string.Join(",", Parts.Select(p => FormattableString.Invariant($"{{\"name\":\"{p.name}\",\"mesh\":0,\"translation\":[{p.x},{p.y},{-p.z}]}}")));
        string json = "{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"byteLength\":36}],"
            + "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":36}],"
            + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"}],"
            + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0}}]}],"
            + "\"nodes\":[" + nodes + "],\"scenes\":[{\"nodes\":[" + string.Join(",", Enumerable.Range(0, Parts.Length)) + "]}],\"scene\":0}";
        byte[] js = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        using MemoryStream ms = new MemoryStream();
        using BinaryWriter w = new BinaryWriter(ms);
        w.Write(0x46546C67); w.Write(2); w.Write(12 + 8 + js.Length + 8 + bin.Length);
        w.Write(js.Length); w.Write(0x4E4F534A); w.Write(js);
        w.Write(bin.Length); w.Write(0x004E4942); w.Write(bin);
        return ms.ToArray();
    }
}
