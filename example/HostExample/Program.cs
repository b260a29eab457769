// The host example: does BepInEx's part (a GameObject with the plugin added, so its Awake runs) and the game's part (StartOfRound.Start, then some frames) on the stand-ins.
using System.IO;
using ELNEVEX.MilitaryTruck;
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
    }
}
