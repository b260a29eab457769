// The host example: does BepInEx's part (a GameObject with the plugin added, so its Awake runs) and the game's part
// (StartOfRound.Start, the ship's terminal where the truck is ordered, the landing and the dropship, then frames) on
// the stand-ins.
using System;
using System.IO;
using ELNEVEX.MilitaryTruck;
using TMPro;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.Start();
        FrameLoop.Step(60);

        // The ship's terminal: the words the order needs and the crew's credits.
        Terminal terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.screenText = terminal.gameObject.AddComponent<TMP_InputField>();
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        TerminalNode store = ScriptableObject.CreateInstance<TerminalNode>();
        store.displayText = "Vehicles:[buyableVehiclesList]\n\n";
        terminal.terminalNodes.allKeywords = new[] { Word("confirm", null), Word("deny", null), Word("store", store) };
        terminal.groupCredits = 1500;
        terminal.terminalInUse = true;
        foreach (string typed in new[] { "store", "humvee", "confirm" })
        {
            terminal.TypeText(typed);
            terminal.OnSubmit();
            Console.WriteLine(terminal.screenText.text);
        }

        // The ship lands; the dropship brings the order.
        ItemDropship dropship = new GameObject("Dropship").AddComponent<ItemDropship>();
        dropship.deliverVehiclePoint = new GameObject("DeliverPoint").transform;
        dropship.deliverVehiclePoint.position = new Vector3(0f, 30f, 20f);
        round.inShipPhase = false;
        round.shipHasLanded = true;
        FrameLoop.Step(60);
        Console.WriteLine($"Truck wheels in the scene: {UnityEngine.Object.FindObjectsOfType<WheelCollider>().Length}.");
    }

    private static TerminalKeyword Word(string word, TerminalNode result)
    {
        TerminalKeyword k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.word = word;
        k.specialKeywordResult = result;
        return k;
    }
}
