/*
 * Loads the plugin and checks that startup wrote its config file, bound the price and gun noise
 * settings, patched StartOfRound.Start under the plugin's id and created a runtime with a debug
 * spawner; it then destroys that runtime and shows Start rebuilds it.
 */
using System.IO;
using ELNEVEX.MilitaryTruck;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class PluginTests
{
    [Fact]
    public void AwakeBindsBothConfigsPatchesAndTheStartPostfixRebuildsTheRuntime()
    {
        Host.Load();
        string main = File.ReadAllText(Path.Combine(Host.Dir, Plugin.Guid + ".cfg"));
        Assert.Equal(700, Plugin.HumveePrice.Value);
        Assert.Contains("Language = Auto", main);
        Assert.DoesNotContain("OldKey", main);
        Assert.Equal(18f, Plugin.GunNoiseRange.Value);
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "Start")).Owners);
        Assert.NotNull(Plugin.Runtime.GetComponent<TruckDebugSpawner>());

        Object.Destroy(Plugin.Runtime);
        FrameLoop.Step();
        // Unity's overloaded equality reports a destroyed object as null, which Assert.Null would
        // not see.
        Assert.True(Plugin.Runtime == null);
        new GameObject("StartOfRound").AddComponent<StartOfRound>().Start();
        Assert.NotNull(Plugin.Runtime.GetComponent<TruckDebugSpawner>());
    }
}
