using System.IO;
using System.Reflection;
using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

public class RadioTests
{
    // RadioSongs counts the files once per process and keeps the last decoded song and the failures.
    internal static void ForgetSongs()
    {
        System.Type t = typeof(RadioSongs);
        void Set(string f, object v) => t.GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
        Set("_count", -1); Set("_job", null); Set("_clip", null); Set("_clipIndex", -1);
        ((System.Collections.Generic.HashSet<int>)t.GetField("Failed", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
    }

    [Fact]
    public void TheRadioSwitchPlaysTheSongsBesideThePluginInTurnAndStaysSilentWithoutThem()
    {
        using CabRig rig = new CabRig();
        string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        string[] files = { Path.Combine(dir, "radio_1.wav"), Path.Combine(dir, "radio_2.wav") };
        try
        {
            foreach (string f in files) File.WriteAllBytes(f, RadioSongTests.Wave(16, 1, 8000, new byte[16000]));
            ForgetSongs();
            rig.BoardDriver();
            AudioSource radio = rig.Truck.RadioProxy.radioAudio;
            rig.Aim(new Vector3(-0.057f, 1.08f, 0.1f), new Vector3(-0.057f, 1.08f, 0.56f));

            // Each time the radio is turned on, the next song plays once it has been decoded.
            int first = -1;
            for (int i = 0; i < 3; i++)
            {
                rig.Click();
                Assert.True(FrameLoop.StepUntil(() => radio.isPlaying && RadioSongs.IndexOf(radio.clip) >= 0, 300));
                int song = RadioSongs.IndexOf(radio.clip);
                if (i > 0) Assert.Equal((first + i) % 2, song); else first = song;
                Assert.True(rig.Truck.RadioOn);
                rig.Click();
                Assert.False(rig.Truck.RadioOn || radio.isPlaying);
            }

            // Without song files (and no game radio clips) turning it on plays nothing and it stays off.
            foreach (string f in files) File.Delete(f);
            ForgetSongs();
            rig.Click();
            FrameLoop.Step(10);
            Assert.False(rig.Truck.RadioOn || radio.isPlaying);
        }
        finally
        {
            foreach (string f in files) File.Delete(f);
            ForgetSongs();
        }
    }

    [Fact]
    public void TheOtherTvModListsTheTruckRadioAndFindsItNearby()
    {
        typeof(RadioSongs).Assembly.GetType("ELNEVEX.MilitaryTruck.TubeTvCompat")
            .GetField("_tried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        var s = new PlayerTruckScene();   // building the radio patches the mod's plugin type, loaded here
        try
        {
            var tv = new LethalTubeTV.Plugin();
            tv.DiscoverSyncedDevices();
            tv.DiscoverSyncedDevices();
            Assert.Equal("Cruiser radio", Assert.Single(tv.Devices).Value);
            Assert.False(tv.TryFindNearbyControlDevice(out _)); // 4 m from the radio
            s.Player.transform.position = new Vector3(-1f, 0f, 0f);
            Assert.True(tv.TryFindNearbyControlDevice(out string label));
            Assert.Equal("HMMWV radio", label);
        }
        finally { s.Dispose(); }
    }
}

namespace LethalTubeTV
{
    // The other TV mod's plugin type, as far as TubeTvCompat reaches into it: a device list and a nearby lookup.
    public class Plugin
    {
        private readonly System.Collections.Generic.Dictionary<int, object> _cruiserSync = new System.Collections.Generic.Dictionary<int, object>();
        internal System.Collections.Generic.Dictionary<int, object> Devices => _cruiserSync;
        private object CreateSyncedAudioDevice(VehicleController v, AudioSource radio, AudioSource interference, string label) => label;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DiscoverSyncedDevices() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool TryFindNearbyControlDevice(out string label) { label = null; return false; }
    }
}
