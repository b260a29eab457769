using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck;

/// <summary>
/// Bends the fingers of our own visible hands around whatever they are touching,
/// instead of letting the rigid arms meet a control like a stick.
///
/// Each finger bone is turned from its rest rotation by an angle scaled by the
/// grip; a grip of zero puts the bones back to rest.
/// </summary>
internal static class FingerCurl
{
    private static PlayerControllerB _for;
    private static Transform[] _l, _r;
    private static bool[] _lThumb, _rThumb;
    private static Quaternion[] _lRest, _rRest;
    private static bool _lOn, _rOn;

    /// <summary>Marks the thumb bones (finger1), which curl less than the
    /// other fingers.</summary>
    internal static bool[] Thumbs(Transform[] bones)
    {
        // A null bone list gives a null flag array, which Curl never reads, because it returns
        // first on null bones.
        if (bones == null) return null;
        var t = new bool[bones.Length];
        for (int i = 0; i < bones.Length; i++)
            t[i] = bones[i] != null && bones[i].name.StartsWith("finger1");
        return t;
    }

    /// <summary>
    /// Collects up to ten bones per side, a base and a ".001" bone for each of fingers 1 to 5.
    /// Missing names are skipped, so the array can be shorter; it is null if none are found.
    /// </summary>
    private static Transform[] Find(PlayerControllerB p, string side, out Quaternion[] rest)
    {
        rest = null;
        var sk = p.thisPlayerModelArms;
        if (sk == null || sk.bones == null) return null;
        var list = new List<Transform>();
        for (int f = 1; f <= 5; f++)
        {
            foreach (var name in new[] { $"finger{f}.{side}", $"finger{f}.{side}.001" })
            {
                foreach (var b in sk.bones)
                    if (b != null && b.name == name) { list.Add(b); break; }
            }
        }
        if (list.Count == 0) return null;
        rest = new Quaternion[list.Count];
        // Rest is whatever local rotation each bone has at the moment it is found.
        for (int i = 0; i < list.Count; i++) rest[i] = list[i].localRotation;
        return list.ToArray();
    }

    internal static void Apply(PlayerControllerB p, float left, float right)
    {
        if (p == null) return;
        if (_for != p)
        {
            // The model can be rebuilt between scenes, which leaves last time's
            // Transforms pointing at destroyed bones.
            _for = p;
            _l = Find(p, "L", out _lRest);
            _r = Find(p, "R", out _rRest);
            _lThumb = Thumbs(_l);
            _rThumb = Thumbs(_r);
            // New bones start at rest, so there is nothing to undo on them.
            _lOn = _rOn = false;
            Plugin.Log.LogInfo($"Finger bones: L={_l?.Length ?? 0} R={_r?.Length ?? 0}");
        }
        Curl(_l, _lThumb, _lRest, left, ref _lOn);
        Curl(_r, _rThumb, _rRest, right, ref _rOn);
    }

    private static void Curl(Transform[] bones, bool[] thumbs, Quaternion[] rest, float grip, ref bool on)
    {
        if (bones == null) return;
        if (grip <= 0.001f)
        {
            // The flag makes the rest rotation be written once when a grip ends, not every frame.
            if (on) { for (int i = 0; i < bones.Length; i++) bones[i].localRotation = rest[i]; on = false; }
            return;
        }
        on = true;
        // If FingerCurlDegrees is 80, a grip of 0.5 gives 40°, and thumbs turn 18°.
        float d = Plugin.FingerCurlDegrees.Value * grip;
        string ax = Plugin.FingerCurlAxis.Value;
        // Any value other than "Y" or "Z" uses the X axis.
        Vector3 a = ax == "Y" ? Vector3.up : ax == "Z" ? Vector3.forward : Vector3.right;
        // Each bone is built from its rest rotation every call, so the bend does not add up across
        // frames.
        for (int i = 0; i < bones.Length; i++)
            bones[i].localRotation = rest[i] * Quaternion.AngleAxis(
                thumbs[i] ? d * 0.45f : d, a);
    }
}
