/*
 * Loads the radio songs one at a time from WAV files beside the plugin. Get starts a background
 * decode on the first request and returns null until the decode ends, so a caller has to ask
 * again. The clip is then built on the calling thread. Only one decoded clip and one pending job
 * are held at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    /// <summary>
    /// The song list, taken straight off the drive:
    /// radio_1.wav … radio_N.wav next to the dll (at most 12).
    /// </summary>
    internal static class RadioSongs
    {
        private const int Max = 12;

        // The file is read on a thread so a song change doesn't freeze the game.
        private class Job { public int Index; public volatile bool Done; public float[] Data;
                            public int Channels; public int Rate; public string Error; }
        /// <summary>
        /// The pending decode. Requesting a different index overwrites it, and the old task's
        /// result is dropped.
        /// </summary>
        private static Job _job;
        private static AudioClip _clip;          // the one song we currently hold
        private static int _clipIndex = -1;

        private static string PathOf(int i)
        {
            string dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
            return System.IO.Path.Combine(dir, "radio_" + (i + 1) + ".wav");
        }

        private static int _count = -1;
        internal static int Count
        {
            get
            {
                // Counted once and cached. Files are probed from radio_1 upward and counting stops
                // at the first gap, so with radio_1, radio_2 and radio_4 present, Count is 2.
                if (_count < 0)
                {
                    _count = 0;
                    while (_count < Max && System.IO.File.Exists(PathOf(_count))) _count++;
                    Plugin.Log.LogInfo("HMMWV radio: " + _count + " song(s).");
                }
                return _count;
            }
        }

        internal static AudioClip Get(int i)
        {
            if (i < 0 || i >= Count || Failed.Contains(i)) return null;
            if (_clip != null && _clipIndex == i) return _clip;
            if (_job == null || _job.Index != i)
            {
                Job job = new Job { Index = i };
                _job = job;
                string path = PathOf(i);
                Task.Run(() => Decode(path, job));
                return null;
            }
            // While the decode is still running the caller gets null. Once it is done the job is
            // cleared, so the next index can start its own.
            if (!_job.Done) return null;
            Job done = _job; _job = null;
            if (done.Error != null || done.Data == null)
            {
                Failed.Add(i);
                Plugin.Log.LogWarning("radio_" + (i + 1) + ".wav: " + (done.Error ?? "unreadable"));
                return null;
            }
            // Data holds interleaved samples, so the length per channel is Data.Length / Channels:
            // 88200 floats in stereo make a clip of 44100 samples.
            AudioClip clip = AudioClip.Create("radio_" + (i + 1),
                done.Data.Length / done.Channels, done.Channels, done.Rate, false);
            clip.SetData(done.Data, 0);
            // Only the newest clip is kept, so a clip handed out earlier is destroyed here.
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
            _clip = clip; _clipIndex = i;
            return clip;
        }

        internal static bool HasFailed(int i) { return Failed.Contains(i); }

        /// <summary>Songs that can't be read are skipped, and stay skipped until
        /// the game restarts.</summary>
        private static readonly HashSet<int> Failed = new HashSet<int>();

        internal static int IndexOf(AudioClip c)
        {
            return c != null && c == _clip ? _clipIndex : -1;
        }

        private static void Decode(string path, Job job)
        {
            // Runs on the thread pool and writes only to job. Done is volatile and is set in
            // finally, so even a read that throws ends the wait.
            try { job.Data = Wav.Decode(System.IO.File.ReadAllBytes(path),
                  out job.Channels, out job.Rate, out job.Error); }
            catch (Exception e) { job.Error = e.Message; }
            finally { job.Done = true; }
        }
    }
}
