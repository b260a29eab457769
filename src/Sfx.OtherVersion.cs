using System;
using System.Collections.Generic;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck;

/// <summary>
/// All the HMMWV's sounds, generated in code (no sound files needed):
/// power/dash switch, "plink" presets, gun-camera transitions, and a copyright-free sonar ping.
/// </summary>
internal static class Sfx
{
    private const int Rate = 44100;

    private static AudioClip _proClick;
    private static bool _proLooked;

    private static readonly Dictionary<string, AudioClip> Cache = new();

    /// <summary>
    /// Clips are cached by name and built only on a miss, so a later call with the same name
    /// returns the first clip whatever f it passes. A destroyed clip fails the check and is
    /// rebuilt.
    /// </summary>
    private static AudioClip Make(string name, float seconds, Func<float, float> f)
    {
        if (Cache.TryGetValue(name, out var c) && c) return c;
        // 0.2 s gives 8820 mono samples; never fewer than one.
        int n = Mathf.Max(1, (int)(seconds * Rate));
        var d = new float[n];
        for (int i = 0; i < n; i++) d[i] = Mathf.Clamp(f(i / (float)Rate), -1f, 1f);
        // The fade is 200 samples, about 4.5 ms, never longer than the clip, and the final sample
        // ends at zero.
        int fade = Mathf.Min(n, 200);
        for (int i = 0; i < fade; i++) d[n - 1 - i] *= i / 200f;    // no click at the end
        c = AudioClip.Create("GJ_" + name, n, 1, Rate, false);
        c.SetData(d, 0);
        Cache[name] = c;
        return c;
    }

    /// <summary>
    /// Fixed seed, but one generator is shared by all clips, so the noise in a clip depends on
    /// which clips were built before it.
    /// </summary>
    private static System.Random _rng = new(7);
    private static float Noise() => (float)(_rng.NextDouble() * 2.0 - 1.0);
    private static float Sin(float hz, float t) => Mathf.Sin(2f * Mathf.PI * hz * t);
    private static float Sq(float hz, float t) => Sin(hz, t) >= 0 ? 1 : -1;

    /// <summary>One soft electronic beep with a quick fade in/out (so it can't click).</summary>
    private static float Beep(float hz, float t, float start, float len)
    {
        float u = t - start;
        if (u < 0f || u > len + 0.03f) return 0f;
        // 4 ms rise, hold until len, then a 30 ms linear release: len 0.045 rings for 75 ms.
        float env = Mathf.Clamp01(u / 0.004f) * (u < len ? 1f : 1f - (u - len) / 0.03f);
        return (Sin(hz, t) * 0.7f + Sq(hz, t) * 0.12f + Sin(hz * 2f, t) * 0.1f) * env;
    }

    /// <summary>Button-detent body for the top switch: appears at the very start of the sound (one transient, so it can't double up with the click).</summary>
    private static float Snap(float t, float start, float pitch = 1f)
    {
        float u = t - start;
        if (u < 0f || u > 0.06f) return 0f;
        return Noise() * Mathf.Exp(-u * 420f) * 0.9f
             + Sin(170f * pitch, u) * Mathf.Exp(-u * 90f) * 0.5f
             + Sin(2400f * pitch, u) * Mathf.Exp(-u * 260f) * 0.25f;
    }

    /// <summary>Top-panel button: 0 power, 1 dash(prev), 2 dash(next), 3 gun camera, 4 and up keypad presets, 99 sonar ping.</summary>
    internal static AudioClip TopSwitch(int i, bool on)
    {
        switch (i)
        {
            // The off chirp's phase 900t - 900t² falls from 900 Hz to about 216 Hz at 0.38 s; the
            // on chirp's 300t + 900t² rises from 300 Hz to about 1056 Hz at 0.42 s. Both fade in
            // from 30 to 50 ms, after the detent's peak.
            case 0:
                // Power on/off: a key detent drops into place, then a confirmation chirp (and a starting level for "on").
                if (!on) return Make("pwr_off", 0.38f, t =>
                    Snap(t, 0f) + Mathf.Sin(2f * Mathf.PI * (900f * t - 900f * t * t)) * 0.35f * Mathf.Clamp01((t - 0.03f) / 0.02f) * Mathf.Exp(-t * 7f));
                return Make("pwr_on", 0.42f, t =>
                    Snap(t, 0f) + Mathf.Sin(2f * Mathf.PI * (300f * t + 900f * t * t)) * 0.35f * Mathf.Clamp01((t - 0.03f) / 0.02f) * Mathf.Clamp01((0.42f - t) / 0.12f)
                    + Beep(1760f, t, 0.30f, 0.05f) * 0.4f);

            case 1:
                // Dash page: light detent + a soft double chirp in the pointing direction.
                return Make("prev", 0.20f, t => Snap(t, 0f, 1.2f) * 0.6f + Beep(1320f, t, 0.02f, 0.045f) * 0.45f + Beep(990f, t, 0.09f, 0.06f) * 0.45f);
            case 2:
                return Make("next", 0.20f, t => Snap(t, 0f, 1.2f) * 0.6f + Beep(990f, t, 0.02f, 0.045f) * 0.45f + Beep(1320f, t, 0.09f, 0.06f) * 0.45f);

            case 3:
                // Gun camera open / close: detent + a rising (or falling) electronic whoosh.
                if (!on) return Make("zoom_in", 0.32f, t =>
                    Snap(t, 0f) * 0.6f + (t > 0.02f && t < 0.22f ? Mathf.Sin(2f * Mathf.PI * (1500f * t - 2200f * t * t)) * 0.28f * Mathf.Sin(Mathf.PI * (t - 0.02f) / 0.20f) : 0f) + Beep(660f, t, 0.23f, 0.05f) * 0.35f);
                // This sweep rises from 700 to about 1670 Hz between 0.02 and 0.22 s, and the
                // branch above falls from 1500 to about 530 Hz; both sit under a half-sine window
                // over those 0.2 s.
                return Make("zoom_out", 0.32f, t =>
                    Snap(t, 0f) * 0.6f + (t > 0.02f && t < 0.22f ? Mathf.Sin(2f * Mathf.PI * (700f * t + 2200f * t * t)) * 0.28f * Mathf.Sin(Mathf.PI * (t - 0.02f) / 0.20f) : 0f) + Beep(1980f, t, 0.23f, 0.04f) * 0.35f);

            case 99:
                // Sonar radar: a ping followed by a softer echo on, a dry tick off.
                if (!on) return Make("sonar_off", 0.20f, t => Snap(t, 0f) * 0.6f + Beep(520f, t, 0.02f, 0.08f) * 0.4f);
                // The echo repeats the 1480 Hz ping 0.45 s later at a third of its level.
                return Make("sonar", 1.10f, t =>
                    Snap(t, 0f) * 0.6f
                    + Sin(1480f, t) * Mathf.Exp(-Mathf.Max(0f, t - 0.02f) * 6f) * 0.45f * Mathf.Clamp01((t - 0.02f) / 0.003f)
                    + Sin(1480f, t) * Mathf.Exp(-Mathf.Max(0f, t - 0.45f) * 8f) * 0.15f * Mathf.Clamp01((t - 0.45f) / 0.003f));

            default:
            {
                // 3 + N = keypad preset 1..4 (a key detent + n confirmation beeps).
                int n = Mathf.Clamp(i - 3, 1, 4);
                return Make("pl" + n, 0.06f + n * 0.085f, t => Snap(t, 0f, 1.3f) * 0.5f + PresetBeeps(n, t));
            }
        }
    }

    /// <summary>The n-beep preset chirp (0.085s apart, 45ms each).</summary>
    private static float PresetBeeps(int n, float t)
    {
        float v = 0f;
        for (int i = 0; i < n; i++) v += Beep(1560f, t, 0.03f + i * 0.085f, 0.045f) * 0.4f;
        return v;
    }

    /// <summary>Gun camera mode switch: a rising electronic whoosh + two notes up (on), or a fading hiss + two notes down (off).</summary>
    internal static AudioClip GunCam(bool on)
    {
        if (!on)
            return Make("guncam_off", 0.45f, t =>
            {
                float s = Snap(t, 0f, 0.8f);
                if (t > 0.04f && t < 0.30f) s += Noise() * 0.12f * (1f - (t - 0.04f) / 0.26f);
                return s + Beep(1200f, t, 0.08f, 0.05f) * 0.30f + Beep(800f, t, 0.16f, 0.08f) * 0.30f;
            });
        return Make("guncam_on", 0.75f, t =>
        {
            float s = Snap(t, 0f, 0.8f);
            if (t > 0.05f && t < 0.45f)                       // rising filtered sweep, like a zoom lens
            {
                float k = (t - 0.05f) / 0.40f;
                float f = 180f + 260f * k;
                // Sawtooth from the wrapped phase, the time since 50 ms times the mean pitch so far;
                // f climbs from 180 to 440 Hz across the sweep.
                float saw = 2f * (0.2f * k * (180f + f) % 1f) - 1f;
                s += (saw * 0.18f + Noise() * 0.06f) * Mathf.Sin(Mathf.PI * k);
            }
            return s + Beep(2093f, t, 0.48f, 0.04f) * 0.35f + Beep(2637f, t, 0.56f, 0.06f) * 0.35f
                     + (t > 0.46f && t < 0.52f ? Noise() * 0.15f * (1f - (t - 0.46f) / 0.06f) : 0f);
        });
    }

    /// <summary>The game's own flashlight click (a "pro" flashlight preferred), looked up once; a soft synthesized click if none is loaded.</summary>
    internal static AudioClip ProFlashlightClick
    {
        get
        {
            // The search runs only once: if no flashlight is loaded at the first call, the
            // synthesized click is used for the rest of the session.
            if (!_proLooked)
            {
                _proLooked = true;
                FlashlightItem found = null;
                foreach (var light in Resources.FindObjectsOfTypeAll<FlashlightItem>())
                {
                    if (light == null || light.flashlightClips == null || light.flashlightClips.Length == 0) continue;
                    string itemName = light.itemProperties != null ? light.itemProperties.itemName ?? "" : "";
                    // Any item whose name contains "pro", in any case, wins at once; otherwise the
                    // first type-0 light found is kept.
                    if (itemName.IndexOf("pro", StringComparison.OrdinalIgnoreCase) >= 0) { found = light; break; }
                    if (found == null && light.flashlightTypeID == 0) found = light;
                }
                if (found != null)
                {
                    _proClick = found.flashlightClips[0];
                    Plugin.Log.LogInfo("Area light click: " + _proClick.name);
                }
            }
            // The fallback goes through Make, so it is cached under "snap".
            return _proClick != null ? _proClick : Make("snap", 0.08f, t => Snap(t, 0f));
        }
    }
}
