using System.IO;
using System.Reflection;
using ELNEVEX.MilitaryTruck;
using Unity.Netcode;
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
    public void TheRadioStepsThroughStationsOrTheSongsBesideThePluginSkippingARejectedOneAndFollowsTheOtherSide()
    {
        using CabRig rig = new CabRig(cruiser: true);
        string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        string[] files = { Path.Combine(dir, "radio_1.wav"), Path.Combine(dir, "radio_2.wav"), Path.Combine(dir, "radio_3.wav"), Path.Combine(dir, "radio_4.wav") };
        NetworkManager host = NetworkManager.CreatePeer("host"), client = NetworkManager.CreatePeer("c1");
        try
        {
            ForgetSongs();
            rig.BoardDriver();
            AudioSource radio = rig.Truck.RadioProxy.radioAudio;
            AudioClip click = rig.Cruiser.headlightsToggleSFX;
            void Switch() { rig.Aim(new Vector3(-0.057f, 1.08f, 0.1f), new Vector3(-0.057f, 1.08f, 0.56f)); rig.Click(); }
            void Change() { rig.Aim(new Vector3(0.37f, 1.06f, 0.1f), new Vector3(0.37f, 1.06f, 0.4f)); rig.Click(); }

            // The game's clips only: Change station moves to the other one; off and on again resumes it (a few rounds, so a
            // station picked at random could not pass by chance).
            AudioClip[] stations = { AudioClip.Create("station1", 441000, 1, 44100, false), AudioClip.Create("station2", 441000, 1, 44100, false) };
            rig.Cruiser.radioClips = stations;
            Switch();
            for (int i = 0; i < 4; i++)
            {
                AudioClip was = radio.clip;
                Change();
                Assert.Contains(radio.clip, stations);
                Assert.NotSame(was, radio.clip);
                was = radio.clip;
                Switch();
                Switch();
                Assert.True(rig.Truck.RadioOn && radio.isPlaying);
                Assert.Same(was, radio.clip);
            }

            // Songs radio_1..3 and a 32-bit radio_4 that RadioSongs rejects: they take the stations' place.
            for (int i = 0; i < 4; i++) File.WriteAllBytes(files[i], RadioSongTests.Wave(i < 3 ? (short)16 : (short)32, 1, 8000, new byte[48000]));
            ForgetSongs();
            int Playing() => FrameLoop.StepUntil(() => radio.isPlaying && RadioSongs.IndexOf(radio.clip) >= 0, 300) ? RadioSongs.IndexOf(radio.clip) : -1;
            int Next(int s) => s == 2 ? 0 : s + 1;
            Switch();
            Switch();
            int song = Playing();
            // Each change plays the next song in turn, radio_4 skipped; the radio turned off and on goes on too.
            for (int i = 0; i < 4; i++)
            {
                if (i < 3) Change(); else { Switch(); Switch(); }
                Assert.Equal(Next(song), song = Playing());
            }
            // At a song's end the next one plays.
            FrameLoop.StepUntil(() => !radio.isPlaying || RadioSongs.IndexOf(radio.clip) != song, 200);
            Assert.Equal(Next(song), Playing());

            // Host and client (one truck serves both): the client takes the host's whole state without a click. The
            // host changes the song; the client's copy, put back on the old one, follows his Radio message, no click.
            int clicks = rig.Played(click);
            host.StartHost();
            client.StartClient();
            NetworkManager.DeliverImmediately = false;
            NetworkManager.Singleton = client; FrameLoop.Step();
            NetworkManager.Singleton = host; FrameLoop.Step();
            NetworkManager.DeliverPending();
            Assert.Equal(clicks, rig.Played(click));
            rig.BoardDriver();                   // the spawn the client took from the host left the seat
            song = Playing();
            Change();
            int sent = Playing();
            Assert.Equal(Next(song), sent);
            NetworkManager.Singleton = client;
            rig.Truck.SetRadio(true, 100 + song, 0f, false);
            Assert.Equal(song, Playing());
            clicks = rig.Played(click);
            NetworkManager.DeliverPending();
            Assert.Equal(sent, Playing());
            Assert.Equal(clicks, rig.Played(click));
        }
        finally
        {
            NetworkManager.ResetAll();
            Object.Destroy(host.gameObject);
            Object.Destroy(client.gameObject);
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
