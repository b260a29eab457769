/*
 * Writes four small WAV files beside the plugin assembly, clears RadioSongs' cached state and
 * polls each index until it gives a clip or is marked failed, checking decoded values, channel and
 * frame counts, rejection of an 8-bit file and an unknown data length; the finally block deletes
 * the files and clears the cache so later tests find no songs.
 */
using System;
using System.IO;
using System.Threading;
using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

public class RadioSongTests
{
    /// <summary>
    /// Builds a 44-byte PCM header before the data: RIFF size is 36 plus the data length, byte rate
    /// is rate*channels*bits/8 and block align channels*bits/8, so 16-bit stereo at 44100 gives
    /// 176400 and 4; the data length field sits at byte 40.
    /// </summary>
    internal static byte[] Wave(short bits, short channels, int rate, byte[] data)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write("RIFF".ToCharArray()); w.Write(36 + data.Length); w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
        return m.ToArray();
    }

    /// <summary>
    /// Decoding is not ready at once, so this polls up to 200 times 10 ms apart and returns null
    /// for a failed index or on timeout.
    /// </summary>
    private static AudioClip Await(int i)
    {
        for (int n = 0; n < 200; n++)
        {
            AudioClip c = RadioSongs.Get(i);
            if (c != null || RadioSongs.HasFailed(i)) return c;
            Thread.Sleep(10);
        }
        return null;
    }

    [Fact]
    public void SongsBesideThePluginAreDecodedAndANonSixteenBitFileIsRejected()
    {
        Host.Load();
        string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        string[] files = { Path.Combine(dir, "radio_1.wav"), Path.Combine(dir, "radio_2.wav"), Path.Combine(dir, "radio_3.wav"), Path.Combine(dir, "radio_4.wav") };
        try
        {
            // 16384 over 32768 decodes to 0.5.
            File.WriteAllBytes(files[0], Wave(16, 1, 22050, BitConverter.GetBytes((short)16384)));
            // Bytes 0 and 0x80 form -32768, read as -1; eight bytes at a block align of 4 make two
            // frames.
            File.WriteAllBytes(files[1], Wave(16, 2, 44100, new byte[] { 0, 0x80, 0xFF, 0x7F, 0, 0, 0, 0 }));
            File.WriteAllBytes(files[2], Wave(8, 1, 8000, new byte[] { 1, 2, 3, 4 }));
            // A streaming writer's data length, 0xFFFFFFFF, is read as the rest of the file.
            byte[] streamed = Wave(16, 1, 8000, BitConverter.GetBytes((short)-16384));
            BitConverter.GetBytes(uint.MaxValue).CopyTo(streamed, 40);
            File.WriteAllBytes(files[3], streamed);
            RadioTests.ForgetSongs();
            Assert.Equal(4, RadioSongs.Count);

            AudioClip first = Await(0);
            var one = new float[1];
            first.GetData(one, 0);
            Assert.Equal((1, 22050, 0.5f), (first.samples, first.frequency, one[0]));

            AudioClip second = Await(1);
            var two = new float[4];
            second.GetData(two, 0);
            Assert.Equal((2, 2, -1f), (second.channels, second.samples, two[0]));
            Assert.Equal(1, RadioSongs.IndexOf(second));

            Assert.Null(Await(2));
            Assert.True(RadioSongs.HasFailed(2));

            AudioClip fourth = Await(3);
            fourth.GetData(one, 0);
            Assert.Equal((1, -0.5f), (fourth.samples, one[0]));
        }
        finally
        {
            foreach (string f in files) File.Delete(f);
            RadioTests.ForgetSongs();
        }
    }
}
