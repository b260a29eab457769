using UnityEngine;

namespace ELNEVEX.MilitaryTruck
{
    /// <summary>
    /// Taut arms for the driver. Runs in LateUpdate, after the animator and the networking
    /// code have written their bones, so the arms are solved against the finished results.
    /// </summary>
    internal static class ArmBoneIK
    {
        private static GameNetcodeStuff.PlayerControllerB _for;
        private static Arm _armL, _armR;
        private static float _weight;
        private static bool _logged;
        // Smoothed targets, kept in the truck's local frame.
        private static bool _init;
        private static Vector3 _posL, _posR, _rotL, _rotR;
        private static Quaternion _twistL = Quaternion.identity, _twistR = Quaternion.identity;
        private static bool _lock;
        private static Transform _body;
        private static bool _lockReady;

        private static Arm Find(GameNetcodeStuff.PlayerControllerB p, string side)
        {
            var smr = p.thisPlayerModelArms;
            Transform Bone(string n)
            {
                foreach (var b in smr.bones) if (b != null && b.name == n) return b;
                return null;
            }
            // Bone reads smr.bones, so it is only called after this check.
            if (smr == null || smr.bones == null) return null;
            var a = new Arm { Upper = Bone("arm." + side + "_upper"), Lower = Bone("arm." + side + "_lower"), Hand = Bone("hand." + side) };
            return a.Upper != null && a.Lower != null && a.Hand != null ? a : null;
        }

        internal static void Apply(GameNetcodeStuff.PlayerControllerB p, bool on,
            Vector3 left, Vector3 right, Vector3 rotL, Vector3 rotR,
            Quaternion twL, Quaternion twR, Transform truck, bool useLeft = true,
            bool noSmooth = false, bool lockWrists = false, bool lockReady = false)
        {
            if (p == null) return;
            // Bones are cached per player. A new player also gets fresh Arm objects, which clears
            // any captured wrist rotation.
            if (_for != p) { _for = p; _armL = Find(p, "L"); _armR = Find(p, "R"); _logged = false; }
            if (!_logged) { _logged = true; Plugin.Log.LogInfo("Arm bones: L=" + (_armL != null) + " R=" + (_armR != null)); }

            // Weight moves 4 per second, so a full fade in or out takes 0.25 s.
            _weight = Mathf.MoveTowards(_weight, on ? 1f : 0f, Time.deltaTime * 4f);
            // Clearing _init makes the next active frame snap to its targets instead of easing
            // from stale ones.
            if (_weight <= 0f || truck == null) { _init = false; return; }

            // Work in the truck's own frame, so the targets ride with it.
            Vector3 down = -truck.up, side = truck.right, back = -truck.forward;
            // No smoothing when asked, otherwise frame-rate independent.
            float s = noSmooth ? 1f : 1f - Mathf.Exp(-Time.deltaTime * 9f);
            // Smoothing in truck-local space keeps a moving truck from dragging the hands behind
            // it.
            Vector3 localL = truck.InverseTransformPoint(left), localR = truck.InverseTransformPoint(right);
            if (!_init) { _posL = localL; _posR = localR; _rotL = rotL; _rotR = rotR; _init = true; }
            _posL = Vector3.Lerp(_posL, localL, s); _posR = Vector3.Lerp(_posR, localR, s);
            _rotL = Vector3.Lerp(_rotL, rotL, s); _rotR = Vector3.Lerp(_rotR, rotR, s);
            _twistL = Quaternion.Slerp(_twistL, twL, s); _twistR = Quaternion.Slerp(_twistR, twR, s);
            twL = _twistL; twR = _twistR;
            left = truck.TransformPoint(_posL); right = truck.TransformPoint(_posR);
            rotL = _rotL; rotR = _rotR;
            _lock = lockWrists;
            _lockReady = lockReady;
            _body = p.transform;
            // Elbows point down and out, slightly back.
            if (useLeft) Solve(_armL, left, down - side * 0.7f + back * 0.2f, rotL, twL, truck);
            Solve(_armR, right, down + side * 0.7f + back * 0.2f, rotR, twR, truck);
        }

        private class Arm { public Transform Upper, Lower, Hand; public bool HasCanon; public Quaternion Canon; }

        private static void Solve(Arm a, Vector3 target, Vector3 poleDir, Vector3 rot, Quaternion twist, Transform truck)
        {
            if (a == null) return;
            Vector3 upper = a.Upper.position, lower = a.Lower.position, hand = a.Hand.position;
            // Blend the target from the current hand position by weight.
            target = Vector3.Lerp(hand, target, _weight);
            float lu = Vector3.Distance(upper, lower), lf = Vector3.Distance(lower, hand);
            Vector3 to = target - upper;
            // The lower bound keeps the division below finite. The upper bound keeps the arm just
            // short of straight, so the elbow still bends toward the pole.
            float dist = Mathf.Clamp(to.magnitude, 0.001f, (lu + lf) * 0.999f);
            Vector3 axis = to.normalized;
            // Law of cosines: c is the distance from shoulder to elbow along the axis. With lu =
            // lf = 0.3 and dist = 0.4, c = 0.2 and height ≈ 0.224.
            float c = (lu * lu - lf * lf + dist * dist) / (2f * dist);
            float height = Mathf.Sqrt(Mathf.Max(0f, lu * lu - c * c));
            Vector3 pole = Vector3.ProjectOnPlane(poleDir, axis);
            // A pole parallel to the reach projects to nothing, so straight down is used instead.
            if (pole.sqrMagnitude < 1e-6f) pole = Vector3.ProjectOnPlane(Vector3.down, axis);
            Vector3 elbow = upper + axis * c + pole.normalized * height;

            // With locked wrists, the hand rotation is captured once relative to the body
            // and then carried with the truck.
            Quaternion handRot = a.Hand.rotation;
            if (_lock)
            {
                // Captured once per Arm, and only on a frame flagged ready.
                if (!a.HasCanon && _lockReady && _body != null)
                {
                    a.HasCanon = true;
                    a.Canon = Quaternion.Inverse(_body.rotation) * handRot;
                }
                if (a.HasCanon) handRot = truck.rotation * a.Canon;
            }

            a.Upper.rotation = Quaternion.FromToRotation(lower - upper, elbow - upper) * a.Upper.rotation;
            // Rotating the upper bone moved its children, so their positions are read again.
            lower = a.Lower.position;
            hand = a.Hand.position;
            a.Lower.rotation = Quaternion.FromToRotation(hand - lower, upper + axis * dist - lower) * a.Lower.rotation;

            Quaternion handTurn = Quaternion.AngleAxis(rot.y, truck.up)
                               * Quaternion.AngleAxis(rot.x, truck.right)
                               * Quaternion.AngleAxis(rot.z, truck.forward);
            a.Hand.rotation = Quaternion.Slerp(Quaternion.identity, twist * handTurn, _weight) * handRot;
        }
    }
}
