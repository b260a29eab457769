// Test helper: loads the plugin once, as BepInEx does, with both config files in a fresh folder.
using System;
using System.IO;
using BepInEx;
using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Test processes share one plugin instance and one config folder.
/// </summary>
internal static class Host
{
    /// <summary>
    /// The temporary folder that holds both config files.
    /// </summary>
    internal static string Dir;

    internal static void Load()
    {
        // Later calls return at once, so every test uses the first load's folder.
        if (Plugin.Instance != null) return;
        Dir = Path.Combine(Path.GetTempPath(), "militarytruck_tests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        // TMPDIR is pointed into the same folder.
        Environment.SetEnvironmentVariable("TMPDIR", Dir);
        Paths.ConfigPath = Dir;
        // Seeds the main config with a price of 700 and a key named OldKey.
        File.WriteAllText(Path.Combine(Dir, Plugin.Guid + ".cfg"), "[HMMWV]\nPrice = 700\nOldKey = 1\n");
        File.WriteAllText(Path.Combine(Dir, "gj.militarytruck.internal.cfg"), "[Vehicle]\nGunNoiseRange2 = 18\n");
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }
}
