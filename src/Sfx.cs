/*
 * Synthesises the cab's clicks and beeps from small functions of time. Each getter picks a name, a
 * length and a formula, and Make samples it once at 44.1 kHz, clamps it, fades the tail and caches
 * the clip under that name, so later calls return the same AudioClip. Every clip draws its noise
 * from one seeded generator, so the noise in a clip depends on which clips were built before it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    /// <summary>
    /// Small procedural sounds for cab controls, generated once and cached
    /// as 44.1 kHz mono AudioClips.
    /// </summary>
    internal static class Sfx
    {
        private const int Rate = 44100;
        /// <summary>
        /// Keyed by sound name. A clip that Unity has destroyed compares equal to null and is
        /// rebuilt on the next request.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static System.Random _rng = new System.Random(7);

        private static AudioClip Make(string name, float seconds, Func<float, float> f)
        {
            if (Cache.TryGetValue(name, out AudioClip c) && c != null) return c;
            int n = Mathf.Max(1, (int)(seconds * Rate));
            var s = new float[n];
            for (int i = 0; i < n; i++)
                s[i] = Mathf.Clamp(f(i / (float)Rate), -1f, 1f);
            // A short ramp ends every sound at zero so it doesn't pop.
            int ramp = Mathf.Min(n, 200);
            // 200 samples is about 4.5 ms. In a clip shorter than 200 samples the factor never
            // reaches 1, so the whole clip is attenuated.
            for (int i = 0; i < ramp; i++) s[n - 1 - i] *= i / 200f;
            c = AudioClip.Create("GJ_" + name, n, 1, Rate, false);
            c.SetData(s, 0);
            Cache[name] = c;
            return c;
        }

        private static float Noise() { return (float)(_rng.NextDouble() * 2.0 - 1.0); }

        private static float Sin(float hz, float t) { return Mathf.Sin(2f * Mathf.PI * hz * t); }
        // Square waves read as a reed/clarinet: fundamental plus odd harmonics.
        private static float Sq(float hz, float t) { return Sin(hz, t) < 0f ? -1f : 1f; }

        // Reed beep with a 4 ms attack and a 30 ms tail after its length.
        private static float Beep(float hz, float t, float start, float len)
        {
            // For example, with start 0.02 and len 0.045 the beep is silent before 0.02 s, full by
            // 0.024 s, full until 0.065 s, then fades to zero at 0.095 s. The tones use absolute
            // t, so their phase doesn't restart at start.
            float lt = t - start;
            if (lt < 0f || lt > len + 0.03f) return 0f;
            float env = Mathf.Clamp01(lt / 0.004f) * (lt < len ? 1f : 1f - (lt - len) / 0.03f);
            return (Sin(hz, t) * 0.7f + Sq(hz, t) * 0.12f + Sin(hz * 2f, t) * 0.1f) * env;
        }

        private static float Snap(float t, float start, float pitch = 1f)
        {
            float lt = t - start;
            if (lt < 0f || lt > 0.06f) return 0f;
            // filtered noise + hollow body tone = a dry plastic click
            float n = Noise() * Mathf.Exp(-lt * 420f);
            // The body and tick sines use lt, so each click starts at zero phase. Noise() draws
            // from the shared generator once per sample.
            float body = Sin(170f * pitch, lt) * Mathf.Exp(-lt * 90f);
            float tick = Sin(2400f * pitch, lt) * Mathf.Exp(-lt * 260f);
            return n * 0.9f + body * 0.5f + tick * 0.25f;
        }

        /// <summary>Cab switch sounds.</summary>
        internal static AudioClip TopSwitch(int i, bool on)
        {
            // i selects the sound: 0 is power, 1 and 2 are previous and next, 3 is zoom, 99 is
            // sonar, and any other value gives the numbered beeps. on matters only for 0, 3 and
            // 99.
            switch (i)
            {
                case 0:    // power: a sliding sweep
                    // The phase 900t - 900t² gives a frequency that falls from 900 Hz at t = 0 to
                    // about 216 Hz at 0.38 s. The sweep fades in between 30 and 50 ms, after the
                    // snap.
                    if (!on) return Make("pwr_off", 0.38f, t =>
                        Snap(t, 0f) + Mathf.Sin(2 * Mathf.PI * (900 * t - 900 * t * t)) * 0.35f *
                        Mathf.Clamp01((t - 0.03f) / 0.02f) * Mathf.Exp(-t * 7f));
                    // Rises from 300 Hz to about 1056 Hz over 0.42 s, fades out over the last 0.12
                    // s, and adds a short 1760 Hz beep at 0.30 s.
                    return Make("pwr_on", 0.42f, t =>
                        Snap(t, 0f) + Mathf.Sin(2 * Mathf.PI * (300 * t + 900 * t * t)) * 0.35f *
                        Mathf.Clamp01((t - 0.03f) / 0.02f) * Mathf.Clamp01((0.42f - t) / 0.12f) +
                        Beep(1760f, t, 0.30f, 0.05f) * 0.4f);
                case 1:    // prev/next radar target
                    // Both clips use the same two pitches in opposite order: prev plays 1320 Hz
                    // then 990 Hz, next plays 990 Hz then 1320 Hz.
                    return Make("prev", 0.2f, t => Snap(t, 0f, 1.2f) * 0.6f + Beep(1320f, t, 0.02f, 0.045f) * 0.45f + Beep(990f, t, 0.09f, 0.06f) * 0.45f);
                case 2:
                    return Make("next", 0.2f, t => Snap(t, 0f, 1.2f) * 0.6f + Beep(990f, t, 0.02f, 0.045f) * 0.45f + Beep(1320f, t, 0.09f, 0.06f) * 0.45f);
                case 3:    // zoom +/-
                    // With on false this builds the clip named zoom_in, which sweeps from about
                    // 1412 Hz down to 532 Hz between 20 and 220 ms under a half-sine swell.
                    // zoom_out sweeps from about 788 Hz up to 1668 Hz.
                    if (!on) return Make("zoom_in", 0.32f, t =>
                        Snap(t, 0f) * 0.6f + (t > 0.02f && t < 0.22f ? Mathf.Sin(2 * Mathf.PI * (1500 * t - 2200 * t * t)) * 0.28f * Mathf.Sin(Mathf.PI * (t - 0.02f) / 0.2f) : 0f) + Beep(660f, t, 0.23f, 0.05f) * 0.35f);
                    return Make("zoom_out", 0.32f, t =>
                        Snap(t, 0f) * 0.6f + (t > 0.02f && t < 0.22f ? Mathf.Sin(2 * Mathf.PI * (700 * t + 2200 * t * t)) * 0.28f * Mathf.Sin(Mathf.PI * (t - 0.02f) / 0.2f) : 0f) + Beep(1980f, t, 0.23f, 0.04f) * 0.35f);
                case 99:   // sonar: a ringing bell tone when on, struck
                           // and then ringing on with a slower decay.
                    if (!on) return Make("sonar_off", 0.20f, t =>
                        Snap(t, 0f) * 0.6f + Beep(520f, t, 0.02f, 0.08f) * 0.4f);
                    // Two 1480 Hz strikes, at 20 ms and at 0.45 s, each with a 3 ms attack; the
                    // second is a third as loud as the first.
                    return Make("sonar", 1.1f, t =>
                        Snap(t, 0f) * 0.6f +
                        Sin(1480f, t) * Mathf.Exp(-Mathf.Max(0f, t - 0.02f) * 6.0f) * 0.45f * Mathf.Clamp01((t - 0.02f) / 0.003f) +
                        Sin(1480f, t) * Mathf.Exp(-Mathf.Max(0f, t - 0.45f) * 8.0f) * 0.15f * Mathf.Clamp01((t - 0.45f) / 0.003f));
                default:   // player numbers: one beep per step, up to four
                {
                    // For example, i = 5 gives 2 beeps in a 0.23 s clip, at 30 ms and 115 ms.
                    // Every i of 7 and above gives 4 beeps and shares the cached pl4 clip.
                    int n = Mathf.Clamp(i - 3, 1, 4);
                    return Make("pl" + n, 0.06f + n * 0.085f, t =>
                    {
                        float click = Snap(t, 0f, 1.3f) * 0.5f;
                        for (int k = 0; k < n; k++) click += Beep(1560f, t, 0.03f + k * 0.085f, 0.045f) * 0.4f;
                        return click;
                    });
                }
            }
        }

        /// <summary>Gun camera power on / off sounds.</summary>
        internal static AudioClip GunCam(bool on)
        {
            // A snap, then a noise hiss fading from 40 to 300 ms, then a falling pair of beeps at
            // 1200 Hz and 800 Hz.
            if (!on) return Make("guncam_off", 0.45f, t =>
            {
                float s = Snap(t, 0f, 0.8f);
                if (t > 0.04f && t < 0.30f) s += Noise() * 0.12f * (1f - (t - 0.04f) / 0.26f);
                s += Beep(1200f, t, 0.08f, 0.05f) * 0.3f + Beep(800f, t, 0.16f, 0.08f) * 0.3f;
                return s;
            });
            // ramp from 180 Hz to 440 Hz, then two beeps
            return Make("guncam_on", 0.75f, t =>
            {
                float s = Snap(t, 0f, 0.8f);
                // f runs from 0 to 1 between 50 and 450 ms, and sin(πf) makes the whine swell to
                // full at 250 ms and then die away.
                if (t > 0.05f && t < 0.45f)
                {
                    float f = (t - 0.05f) / 0.4f;
                    float hz = 180f + 260f * f;
                    // saw: the whine; its phase is the time since 50 ms times the mean pitch so far
                    float saw = 2f * ((0.2f * f * (180f + hz)) % 1f) - 1f;
                    s += (saw * 0.18f + Noise() * 0.06f) * Mathf.Sin(Mathf.PI * f);
                }
                s += Beep(2093f, t, 0.48f, 0.04f) * 0.35f + Beep(2637f, t, 0.56f, 0.06f) * 0.35f;
                if (t > 0.46f && t < 0.52f) s += Noise() * 0.15f * (1f - (t - 0.46f) / 0.06f);
                return s;
            });
        }

        /// <summary>The area light's button sound: the game's pro flashlight
        /// click, or a plain snap when none is found.</summary>
        internal static AudioClip ProFlashlightClick
        {
            get
            {
                // The search runs only once because _proLooked is set first. If no flashlight is
                // loaded at the first call, the fallback snap is used for the rest of the session.
                if (!_proLooked)
                {
                    _proLooked = true;
                    FlashlightItem pick = null;
                    foreach (FlashlightItem f in Resources.FindObjectsOfTypeAll<FlashlightItem>())
                    {
                        if (f == null || f.flashlightClips == null || f.flashlightClips.Length == 0) continue;
                        string name = f.itemProperties != null ? f.itemProperties.itemName ?? "" : "";
                        // A flashlight whose item name contains "pro" wins at once; otherwise the
                        // first one found with flashlightTypeID 0 is kept.
                        if (name.IndexOf("pro", StringComparison.OrdinalIgnoreCase) >= 0) { pick = f; break; }
                        if (pick == null && f.flashlightTypeID == 0) pick = f;
                    }
                    if (pick != null)
                    {
                        _proClick = pick.flashlightClips[0];
                        Plugin.Log.LogInfo("Area light click: " + _proClick.name);
                    }
                }
                return _proClick != null ? _proClick : Make("snap", 0.08f, t => Snap(t, 0f));
            }
        }

        private static AudioClip _proClick;
        private static bool _proLooked;
    }
}
