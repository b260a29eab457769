// Stand-in for UnityEngine's audio: clips hold their float samples (SetData/GetData), sources keep their
// settings and a play clock on Time.time (isPlaying until Stop or the clip's end; time advances with pitch).
// Nothing is heard; PlayedOneShots lists the PlayOneShot calls for tests.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public sealed class AudioClip : Object, ICloneState
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        private AudioClip() { }
        /// <summary>
        /// The stream flag is ignored in this stub, unlike Unity, where it changes how the created
        /// clip gets its data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency of a created clip must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }
        // offsetSamples counts frames; data wraps around the end of the clip, as in the engine.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            for (int i = 0; i < data.Length && i < _data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(offsetSamples * channels + i) % _data.Length];
            return true;
        }
        void ICloneState.AfterClone() => _data = (float[])_data.Clone();
    }

    public class AudioSource : Behaviour, ICloneState
    {
        private bool _playing;
        private float _from, _start, _oneShotEnd = float.NegativeInfinity;
        public List<(AudioClip clip, float volume)> PlayedOneShots { get; private set; } = new List<(AudioClip, float)>();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        private readonly System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve>();
        /// <summary>
        /// Curves are only stored in this stub; Unity's AudioSource uses the custom rolloff curve
        /// to shape volume over distance.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves.TryGetValue(type, out AnimationCurve c) ? c : null;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        private float Len => clip != null ? clip.length : 0f;
        private float Raw => _playing ? _from + (Time.time - _start) * Mathf.Abs(pitch) : _from;
        public float time
        {
            get { float p = Raw, l = Len; return l <= 0f ? 0f : loop ? p % l : Mathf.Min(p, l); }
            set { _from = Mathf.Clamp(value, 0f, Len); _start = Time.time; }
        }
        public bool isPlaying => isActiveAndEnabled && ((_playing && clip != null && (loop || Raw < Len)) || Time.time < _oneShotEnd);
        public void Play()
        {
            // A source that is inactive or disabled does nothing here without a message, whereas
            // Unity also logs a warning that a disabled audio source cannot play.
            if (!isActiveAndEnabled || clip == null) return;
            if (_playing || _from >= Len) _from = 0f;
            _playing = true; _start = Time.time;
        }
        public void Stop() { _playing = false; _from = 0f; _oneShotEnd = float.NegativeInfinity; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            PlayedOneShots.Add((clip, volumeScale));
            _oneShotEnd = Mathf.Max(_oneShotEnd, Time.time + clip.length / Mathf.Max(Mathf.Abs(pitch), 1e-3f));
        }
        void ICloneState.AfterClone() { PlayedOneShots = new List<(AudioClip, float)>(); }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
    /// <summary>
    /// This stub has no members, unlike Unity's AudioHighPassFilter, which has cutoffFrequency and
    /// highpassResonanceQ.
    /// </summary>
    public class AudioHighPassFilter : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
