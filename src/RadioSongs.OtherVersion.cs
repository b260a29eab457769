/*
 * Finds radio_1.wav, radio_2.wav and so on beside the plugin assembly and turns them into
 * AudioClips on demand, one song at a time. Get is meant to be polled. The first call for an index
 * starts a background decode and returns null, later calls return null until the job is done, and
 * the call after that builds the clip on the calling thread and caches it. Only the latest clip is
 * kept, and indices whose decode failed are never retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck;

/// <summary>Music files dropped next to the plugin: radio_N.wav (N = 1, 2, 3...).</summary>
internal static class RadioSongs
{
    private const int Max = 12;
    private static Job _job;
    private static AudioClip _clip;
    private static int _count = -1;
    private static int _clipIndex = -1;
    private static readonly HashSet<int> Failed = new();

    private static string PathOf(int i) =>
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", $"radio_{i + 1}.wav");

    internal static int Count
    {
        get
        {
            if (_count < 0)
            {
                // The count is taken once and cached, and it stops at the first missing number:
                // with radio_1, radio_2 and radio_4 present, the count is 2.
                _count = 0;
                while (_count < Max && File.Exists(PathOf(_count))) _count++;
                Plugin.Log.LogInfo($"HMMWV radio: {_count} song(s).");
            }
            return _count;
        }
    }

    internal static AudioClip Get(int i)
    {
        if (i < 0 || i >= Count || Failed.Contains(i)) return null;
        if (_clip != null && _clipIndex == i) return _clip;
        // Asking for another index replaces the job. The older task still finishes, but its result
        // is never used.
        if (_job == null || _job.Index != i)
        {
            // Reading 44.1kHz stereo files is slow enough to stutter the game: decode off-thread.
            _job = new Job { Index = i };
            var job = _job; var p = PathOf(i);
            Task.Run(() => Decode(p, job));
            return null;
        }
        if (!_job.Done) return null;
        var j = _job; _job = null;
        if (j.Error != null || j.Data == null)
        {
            Failed.Add(i);
            Plugin.Log.LogWarning($"radio_{i + 1}.wav: {j.Error ?? "unreadable"}");
            return null;
        }
        // Clip length is given in frames, so 88200 stereo samples give 44100 frames, which is one
        // second at 44100 Hz.
        var c = AudioClip.Create($"radio_{i + 1}", j.Data.Length / j.Channels, j.Channels, j.Rate, false);
        c.SetData(j.Data, 0);
        // The previous clip is destroyed, so a caller still holding it ends up with a destroyed
        // clip.
        if (_clip != null) UnityEngine.Object.Destroy(_clip);
        _clip = c; _clipIndex = i;
        return c;
    }

    internal static bool HasFailed(int i) => Failed.Contains(i);
    internal static int IndexOf(AudioClip c) => c != null && c == _clip ? _clipIndex : -1;

    private class Job { public int Index; public volatile bool Done; public float[] Data; public int Channels; public int Rate; public string Error; }

    private static void Decode(string path, Job job)
    {
        try { job.Data = Wav.Decode(File.ReadAllBytes(path), out job.Channels, out job.Rate, out job.Error); }
        catch (Exception e) { job.Error = e.Message; }
        finally { job.Done = true; }
    }
}

/// <summary>PCM wav to samples (16bit only, the format songs ship in).</summary>
internal static class Wav
{
    /// <summary>
    /// Skips the 12-byte RIFF header and walks the chunks, each padded to an even length. In the
    /// fmt chunk, offsets 10, 12 and 22 hold channels, rate and bits. Without a fmt chunk it
    /// assumes 16-bit mono at 44100 Hz.
    /// </summary>
    internal static float[] Decode(byte[] b, out int channels, out int rate, out string error)
    {
        channels = 1; rate = 44100; error = null;
        int bits = 16, p = 12, dataAt = -1, dataLen = 0;
        while (p + 8 <= b.Length)
        {
            bool fmt = b[p] == 'f' && b[p + 1] == 'm' && b[p + 2] == 't' && b[p + 3] == ' ';
            bool data = b[p] == 'd' && b[p + 1] == 'a' && b[p + 2] == 't' && b[p + 3] == 'a';
            int len = BitConverter.ToInt32(b, p + 4);
            if (fmt) { channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
            else if (data) { dataAt = p + 8; dataLen = len < 0 ? b.Length - dataAt : Math.Min(len, b.Length - dataAt); break; }
            if (len < 0) break;
            p += 8 + len + (len & 1);
        }
        if (dataAt < 0 || bits != 16 || channels < 1)
        { error = "unsupported wav (16-bit PCM only)"; return null; }
        int n = dataLen / 2;
        var raw = new short[n];
        Buffer.BlockCopy(b, dataAt, raw, 0, n * 2);
        var f = new float[n];
        for (int i = 0; i < n; i++) f[i] = raw[i] * (1f / 32768f);
        return f;
    }
}
