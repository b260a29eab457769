using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

public class ArmsTests
{
    // An arms mesh with the bone names the plugin looks up: shoulder, elbow, wrist and two fingers (the
    // thumb finger1 and finger2) per side, hanging from the given parent, with a person's upper arm (0.45 m)
    // and forearm (0.42 m).
    private static SkinnedMeshRenderer Arms(Transform parent)
    {
        var bones = new List<Transform>();
        Transform Bone(string name, Transform under, Vector3 at)
        {
            var b = new GameObject(name).transform;
            b.SetParent(under, false);
            b.localPosition = at;
            bones.Add(b);
            return b;
        }
        foreach (var (s, x) in new[] { ("L", -0.25f), ("R", 0.25f) })
        {
            Transform hand = Bone("hand." + s, Bone("arm." + s + "_lower", Bone("arm." + s + "_upper", parent, new Vector3(x, -0.2f, 0f)), new Vector3(0f, -0.45f, 0f)), new Vector3(0f, -0.42f, 0f));
            Bone("finger1." + s, hand, new Vector3(0f, -0.05f, 0f));
            Bone("finger2." + s, hand, new Vector3(0f, -0.08f, 0f));
        }
        var smr = new GameObject("Arms").AddComponent<SkinnedMeshRenderer>();
        smr.transform.SetParent(parent, false);
        smr.bones = bones.ToArray();
        return smr;
    }

    // The plugin looks the bones up once per player; CabRig's first frame already did, before the mesh was given.
    private static void ForgetBones()
    {
        foreach (string t in new[] { "ArmBoneIK", "FingerCurl" })
            typeof(Plugin).Assembly.GetType("ELNEVEX.MilitaryTruck." + t).GetField("_for", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    private static Transform Bone(SkinnedMeshRenderer smr, string name) => smr.bones.First(b => b.name == name);

    [Fact]
    public void TheDriversHandsGoToTheWheelAndTheFingersCurlByTheConfiguredAngle()
    {
        using CabRig rig = new CabRig();
        SkinnedMeshRenderer arms = rig.Player.thisPlayerModelArms = Arms(rig.Cam.transform);
        Transform handL = Bone(arms, "hand.L"), handR = Bone(arms, "hand.R");
        Transform thumb = Bone(arms, "finger1.L"), finger = Bone(arms, "finger2.R");
        Quaternion thumbRest = thumb.localRotation, fingerRest = finger.localRotation;
        ForgetBones();
        rig.BoardDriver();
        rig.Aim(new Vector3(-0.62f, 1.5f, 0.4f), new Vector3(-0.62f, 1.5f, 10f));
        FrameLoop.Step(60);
        Assert.Same(rig.Truck, TruckController.LocalDriven);
        // Both hands are on the wheel targets; each finger turns from rest by the configured angle times its
        // hand's grip about the configured axis, the thumb by 0.45 of it.
        Assert.True(rig.Truck.GetHandTargets(out Vector3 l, out Vector3 r));
        Assert.True(Vector3.Distance(handL.position, l) < 0.01f && Vector3.Distance(handR.position, r) < 0.01f);
        rig.Truck.GetGrips(out float gl, out float gr);
        Assert.True(gl > 0f && gr > 0f);
        float deg = Plugin.FingerCurlDegrees.Value;
        Assert.True(Quaternion.Angle(thumb.localRotation, thumbRest * Quaternion.AngleAxis(deg * gl * 0.45f, Vector3.right)) < 0.01f);
        Assert.True(Quaternion.Angle(finger.localRotation, fingerRest * Quaternion.AngleAxis(deg * gr, Vector3.right)) < 0.01f);

        // Out of the seat the fingers go back to rest.
        rig.Leave(0);
        Assert.Null(TruckController.LocalDriven);
        Assert.Equal(fingerRest, finger.localRotation);
        ForgetBones();
    }

    [Fact]
    public void WithTheGamesRigIKTheProceduralRightArmTakesTheWheelAndLetsGoWhenTheDriverLeaves()
    {
        using CabRig rig = new CabRig();
        PlayerControllerB p = rig.Player;
        p.rightArmProceduralRig = p.gameObject.AddComponent<UnityEngine.Animations.Rigging.Rig>();
        p.rightArmProceduralRig.weight = 0f;
        p.rightArmProceduralTarget = new GameObject("RightArmTarget").transform;
        p.rightArmProceduralTarget.SetParent(p.transform, false);
        Plugin.UseRigIK.Value = true;
        try
        {
            rig.BoardDriver();
            FrameLoop.Step(60);
            Assert.True(rig.Truck.GetHandTargets(out _, out Vector3 r));
            Assert.Equal(r, p.rightArmProceduralTarget.position);
            Assert.True(p.rightArmProceduralRig.weight > 0.99f);
            rig.Leave(0);
            Assert.Equal(0f, p.rightArmProceduralRig.weight);
        }
        finally { Plugin.UseRigIK.Value = false; }
    }

    [Fact]
    public void AnAimedControlTakesTheHandThatWorksIt()
    {
        // The driver's left hand goes to the key, light switch, park brake and wiper knob, the right to the
        // transfer lever and gear stick; the rear-left passenger's right hand goes to the roof hatch handle.
        using CabRig rig = new CabRig();
        SkinnedMeshRenderer arms = rig.Player.thisPlayerModelArms = Arms(rig.Cam.transform);
        Transform handL = Bone(arms, "hand.L"), handR = Bone(arms, "hand.R");
        MethodInfo target = typeof(TruckController).GetMethod("PoseTarget", BindingFlags.NonPublic | BindingFlags.Instance);
        void Reaches(string part, string pose, Transform hand, Vector3 grip = default)
        {
            rig.AimAtPart(part, grip);
            FrameLoop.Step(60);
            Assert.True(Vector3.Distance(hand.position, (Vector3)target.Invoke(rig.Truck, new object[] { pose })) < 0.01f, part);
        }
        ForgetBones();
        rig.BoardDriver();
        Reaches("Ctrl_Ignition", "Ignition", handL);
        Reaches("Ctrl_LightSwitch", "Lights", handL);
        Reaches("Ctrl_ParkBrake", "ParkBrake", handL);
        Reaches("Ctrl_WiperKnob", "Wipers", handL);
        Reaches("Ctrl_TransferLever", "Transfer", handR, new Vector3(0f, 0.17f, 0f));
        Reaches("Ctrl_GearStick", "Gear", handR, new Vector3(0f, 0.22f, 0f));
        rig.Leave(0);
        rig.Board(2);
        Reaches("Ctrl_HatchHandle", "Hatch", handR);
        ForgetBones();
    }

    [Fact]
    public void ARemoteDriversArmsAreSolvedOntoTheWheel()
    {
        // Another player whom the network seats at the wheel: the truck places his body and puts his avatar's
        // hands on the third-person wheel poses.
        using CabRig rig = new CabRig();
        var remote = new GameObject("Remote").AddComponent<PlayerControllerB>();
        remote.isPlayerControlled = true;
        var head = new GameObject("Head").transform;
        head.SetParent(remote.transform, false);
        head.localPosition = new Vector3(0f, 1.6f, 0.4f);
        remote.thisPlayerModel = Arms(head);
        Transform handL = Bone(remote.thisPlayerModel, "hand.L"), handR = Bone(remote.thisPlayerModel, "hand.R");
        try
        {
            rig.Truck.NetSeat(0, remote);
            FrameLoop.Step(60);
            MethodInfo target = typeof(TruckController).GetMethod("PoseTarget3P", BindingFlags.NonPublic | BindingFlags.Instance);
            Vector3 l = (Vector3)target.Invoke(rig.Truck, new object[] { "WheelL" }), r = (Vector3)target.Invoke(rig.Truck, new object[] { "WheelR" });
            Assert.True(Vector3.Distance(handL.position, l) < 0.01f && Vector3.Distance(handR.position, r) < 0.01f);
        }
        finally
        {
            Object.Destroy(remote.gameObject);
            ((System.Collections.IDictionary)typeof(Plugin).Assembly.GetType("ELNEVEX.MilitaryTruck.ThirdPersonArms")
                .GetField("Rigs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }
    }
}
