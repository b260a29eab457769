using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    // Puts a player's arms on the hands held on the truck, so the body reads as turning the wheel from any
    // angle. Uses its own small rig built from the avatar mesh's bone list.
    internal static class ThirdPersonArms
    {
        private class Arm
        {
            public Transform Upper, Lower, Hand;
        }

        private class Rig
        {
            public Arm L, R;
            public float Weight;                   // 0..1 fade of the whole override
            public float WeightL, WeightR;         // 0..1 fade of each arm, so a hand that lets go eases out
            public Vector3 HoldL, HoldR;           // where the hands are held, truck local
            public bool Init;
            // Finger bones of the avatar mesh, curled by the grip while holding something.
            public SkinnedMeshRenderer Smr;
            public Transform Head, Neck;
            public float Yaw, Pitch;               // how far the camera is looking, smoothed
            public Transform[] FingersL, FingersR; // finger bones of each hand
            public bool[] ThumbsL, ThumbsR;        // which of them are thumbs
            public float GripL, GripR;             // curl, smoothed
        }

        /// <summary>
        /// One rig per player, built on first use and cached here.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, Rig> Rigs = new Dictionary<PlayerControllerB, Rig>();

        private static Rig Get(PlayerControllerB p)
        {
            SkinnedMeshRenderer smr = p.thisPlayerModel;
            Transform Bone(string n)
            {
                // First bone in the mesh's list with this exact name.
                foreach (Transform x in smr.bones)
                {
                    if (x != null && x.name == n) return x;
                }
                return null;
            }

            Arm MakeArm(string s)
            {
                Arm a = new Arm { Upper = Bone("arm." + s + "_upper"), Lower = Bone("arm." + s + "_lower"), Hand = Bone("hand." + s) };
                // An arm is usable only if all three bones were found; a null arm is skipped by
                // Solve.
                return (a.Upper != null && a.Lower != null && a.Hand != null) ? a : null;
            }

            Transform[] Fingers(string s)
            {
                List<Transform> list = new List<Transform>();
                for (int i = 1; i <= 5; i++)
                {
                    // Each finger contributes its base bone and its ".001" segment when present,
                    // so the list is ordered by finger number, then segment.
                    foreach (string n in new[] { string.Format("finger{0}.{1}", i, s), string.Format("finger{0}.{1}.001", i, s) })
                    {
                        Transform f = Bone(n);
                        if (f != null) list.Add(f);
                    }
                }
                return list.ToArray();
            }

            // A new renderer on the same player means a different model, so the cached bones are
            // dropped and looked up again.
            if (!Rigs.TryGetValue(p, out Rig r) || r.Smr != smr)
            {
                r = new Rig { Smr = smr };
                // With no mesh or bone list the rig stays empty: Solve skips the null arms, Curl
                // skips the null finger lists, and Look returns on the null head.
                if (smr != null && smr.bones != null)
                {
                    r.L = MakeArm("L");
                    r.R = MakeArm("R");
                    r.Head = Bone("spine.004");
                    r.Neck = Bone("spine.003");
                    r.FingersL = Fingers("L");
                    r.FingersR = Fingers("R");
                    r.ThumbsL = FingerCurl.Thumbs(r.FingersL);
                    r.ThumbsR = FingerCurl.Thumbs(r.FingersR);
                    if (r.Head == null)
                    {
                        // Fallback: any bone whose name contains "head".
                        foreach (Transform x in smr.bones)
                        {
                            if (x != null && x.name.ToLowerInvariant().Contains("head")) { r.Head = x; break; }
                        }
                    }
                }
                Plugin.Log.LogInfo(string.Format("3rd-person arm bones for {0}: L={1} R={2} fingers={3}/{4}",
                    p.playerUsername, r.L != null, r.R != null, r.FingersL?.Length ?? 0, r.FingersR?.Length ?? 0));
                Rigs[p] = r;
            }
            return r;
        }

        // left/right are the world positions the hands should hold; useL/useR say whether each hand is on the truck.
        internal static void Apply(PlayerControllerB p, Transform truck,
            bool useL, Vector3 left, Vector3 rotL, Quaternion twL,
            bool useR, Vector3 right, Vector3 rotR, Quaternion twR, float gripL = 0f, float gripR = 0f)
        {
            if (p == null || truck == null) return;
            Rig r = Get(p);

            bool any = useL || useR;
            // Fades at 4 per second, so going from 0 to 1 takes a quarter of a second.
            r.Weight = Mathf.MoveTowards(r.Weight, any ? 1f : 0f, Time.deltaTime * 4f);
            // Clearing Init makes the next use snap to the new hand targets instead of easing in
            // from old ones.
            if (r.Weight <= 0f) { r.Init = false; return; }

            // Exponential smoothing of the hand targets in truck space, so they follow the moving truck.
            float a = 1f - Mathf.Exp(-Time.deltaTime * 10f);
            Vector3 tl = truck.InverseTransformPoint(left), tr = truck.InverseTransformPoint(right);
            if (!r.Init) { r.HoldL = tl; r.HoldR = tr; r.Init = true; }
            // A hand that has let go keeps its last hold while its arm eases out.
            if (useL) r.HoldL = Vector3.Lerp(r.HoldL, tl, a);
            if (useR) r.HoldR = Vector3.Lerp(r.HoldR, tr, a);
            r.WeightL = Mathf.MoveTowards(r.WeightL, useL ? 1f : 0f, Time.deltaTime * 4f);
            r.WeightR = Mathf.MoveTowards(r.WeightR, useR ? 1f : 0f, Time.deltaTime * 4f);

            Vector3 down = -truck.up, side = truck.right, back = -truck.forward;
            // The elbow goes down and a little back, outward on each side.
            if (r.WeightL > 0f) Solve(r.L, truck.TransformPoint(r.HoldL), down - side * 0.7f + back * 0.2f, rotL, twL, truck, r.WeightL);
            if (r.WeightR > 0f) Solve(r.R, truck.TransformPoint(r.HoldR), down + side * 0.7f + back * 0.2f, rotR, twR, truck, r.WeightR);

            // The grip fades out when a hand lets go and is also scaled by Weight, so the fingers relax
            // along with the arm.
            r.GripL = Mathf.MoveTowards(r.GripL, useL ? gripL : 0f, Time.deltaTime * 4f);
            r.GripR = Mathf.MoveTowards(r.GripR, useR ? gripR : 0f, Time.deltaTime * 4f);
            Curl(r.FingersL, r.ThumbsL, r.GripL * r.Weight);
            Curl(r.FingersR, r.ThumbsR, r.GripR * r.Weight);
        }

        // Rotates every finger bone about the configured axis by the grip-scaled angle; thumbs curl less.
        private static void Curl(Transform[] bones, bool[] thumbs, float grip)
        {
            if (bones == null || grip <= 0.001f) return;
            float deg = Plugin.FingerCurlDegrees.Value * grip;
            string ax = Plugin.FingerCurlAxis.Value;
            // Any value other than "Y" or "Z" curls about X.
            Vector3 axis = ax == "Y" ? Vector3.up : ax == "Z" ? Vector3.forward : Vector3.right;
            for (int i = 0; i < bones.Length; i++)
            {
                Transform b = bones[i];
                if (b == null) continue;
                // The curl is added to the bone's current pose. For example, 60 degrees at full
                // grip gives thumbs 27 degrees.
                b.localRotation = b.localRotation * Quaternion.AngleAxis(thumbs[i] ? deg * 0.45f : deg, axis);
            }
        }

        // Turns the head and the top of the spine so the model looks where the camera does.
        internal static void Look(PlayerControllerB p, float yaw, float pitch)
        {
            if (p == null) return;
            Rig r = Get(p);
            if (r.Head == null) return;
            // Smoothed and clamped so large camera turns don't twist the neck too far.
            float a = 1f - Mathf.Exp(-Time.deltaTime * 12f);
            r.Yaw = Mathf.Lerp(r.Yaw, Mathf.Clamp(yaw, -100f, 100f), a);
            r.Pitch = Mathf.Lerp(r.Pitch, Mathf.Clamp(pitch, -60f, 60f), a);
            Vector3 up = p.transform.up, right = p.transform.right;
            if (r.Neck != null)
            {
                // The neck takes 30% of the yaw and 25% of the pitch, and the head takes the rest.
                // For example, a yaw of 50 gives 15 at the neck and 35 at the head.
                Quaternion qn = Quaternion.AngleAxis(r.Yaw * 0.3f, up) * Quaternion.AngleAxis(r.Pitch * 0.25f, right);
                r.Neck.rotation = qn * r.Neck.rotation;
                // Head pitch uses the side axis already turned by the neck, so the nod follows the
                // turned head.
                right = qn * right;
            }
            r.Head.rotation = Quaternion.AngleAxis(r.Yaw * 0.7f, up) * Quaternion.AngleAxis(r.Pitch * 0.75f, right) * r.Head.rotation;
        }

        // Two-bone solve that moves the wrist toward the target by the weight w, then turns the hand by the
        // given rotation about the truck's own axes.
        private static void Solve(Arm a, Vector3 target, Vector3 poleDir, Vector3 rot, Quaternion twist, Transform truck, float w)
        {
            if (a == null) return;
            Vector3 upper = a.Upper.position, lower = a.Lower.position, hand = a.Hand.position;
            // The weight blends from where the animation put the wrist, so at w = 0 the arm is
            // left as animated.
            target = Vector3.Lerp(hand, target, w);
            float l1 = Vector3.Distance(upper, lower), l2 = Vector3.Distance(lower, hand);
            Vector3 axis = target - upper;
            // The lower bound avoids dividing by zero. The upper bound keeps the target just
            // inside reach, so the triangle always has a solution and the elbow never locks
            // straight.
            float d = Mathf.Clamp(axis.magnitude, 0.001f, (l1 + l2) * 0.999f);
            Vector3 dir = axis.normalized;
            // Law of cosines, giving how far along the shoulder-to-target line the elbow sits and
            // how far off it. For example, l1 = 0.3, l2 = 0.25, d = 0.4 gives proj ≈ 0.234 and
            // height ≈ 0.187.
            float proj = (l1 * l1 - l2 * l2 + d * d) / (2f * d), height = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - proj * proj));
            Vector3 pole = Vector3.ProjectOnPlane(poleDir, dir);
            // If the pole runs along the arm, nothing is left after projecting, so world down is
            // used instead.
            if (pole.sqrMagnitude < 1e-6f) pole = Vector3.ProjectOnPlane(Vector3.down, dir);
            Vector3 elbow = upper + dir * proj + pole.normalized * height;
            // Point the upper arm at the elbow, then the forearm at the wrist target, with FromToRotation
            // so neither bone is rolled about its own axis.
            Quaternion before = a.Hand.rotation;
            a.Upper.rotation = Quaternion.FromToRotation(lower - upper, elbow - upper) * a.Upper.rotation;
            // Rotating the upper arm moved its children, so their positions are read again.
            lower = a.Lower.position; hand = a.Hand.position;
            // Aims at the clamped point at distance d rather than the raw target.
            a.Lower.rotation = Quaternion.FromToRotation(hand - lower, (upper + dir * d) - lower) * a.Lower.rotation;
            Quaternion handTurn = Quaternion.AngleAxis(rot.y, truck.up) * Quaternion.AngleAxis(rot.x, truck.right) * Quaternion.AngleAxis(rot.z, truck.forward);
            a.Hand.rotation = Quaternion.Slerp(Quaternion.identity, twist * handTurn, w) * before;
        }
    }
}
