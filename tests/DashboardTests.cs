/*
 * Works each dashboard control from the driver's seat of a CabRig built with the cruiser option.
 * Each step checks the tip text, the truck state the control sets, and the running count of plays
 * of the borrowed VehicleController sound.
 */
using System.Linq;
using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

public class DashboardTests
{
    [Fact]
    public void DriverSwitchesChangeStateClickAndDriveTheHeadlights()
    {
        using CabRig rig = new CabRig(cruiser: true);
        rig.BoardDriver();
        VehicleController vc = rig.Cruiser;
        // The headlight is found by its intensity of 100, which it has before blackout.
        Light beam = rig.Truck.GetComponentsInChildren<Light>(true).First(l => l.intensity == 100f);
        Assert.True(beam.gameObject.activeInHierarchy); // the switch starts at SERVICE: the beams shine from the spawn

        rig.AimAtPart("Ctrl_LightSwitch");
        Assert.Equal("Lights: BLACKOUT : [E]", rig.Tip);
        rig.Click();
        Assert.Equal(TruckController.LightMode.Blackout, rig.Truck.Lights);
        Assert.Equal(5f, beam.intensity, 3);
        Assert.Equal(1, rig.Played(vc.headlightsToggleSFX));

        rig.AimAtPart("Ctrl_ParkBrake");
        rig.Click();
        Assert.True(rig.Truck.ParkBrake);
        rig.AimAtPart("Ctrl_TransferLever", new Vector3(0f, 0.17f, 0f));
        Assert.Equal("Transfer: L (low, more power) : [E]", rig.Tip);
        rig.Click();
        Assert.True(rig.Truck.LowRange);
        // By this point the first gear stick clip has been played twice.
        Assert.Equal(2, rig.Played(vc.gearStickAudios[0]));

        rig.AimAtPart("Ctrl_WiperKnob");
        rig.Click();
        Assert.True(rig.Truck.WipersOn);
        Assert.Equal(1, rig.Played(vc.twistKey));

        rig.AimAtPart("Ctrl_SteeringWheel");
        AudioSource horn = rig.Truck.GetComponents<AudioSource>().First(a => a.clip == vc.hornAudio.clip);
        // The horn sounds only while Interact is held, and it stops on release.
        rig.Press();
        FrameLoop.Step(30);
        Assert.True(horn.isPlaying);
        rig.Release();
        Assert.False(horn.isPlaying);

        rig.Aim(new Vector3(-0.057f, 1.08f, 0.1f), new Vector3(-0.057f, 1.08f, 0.56f));
        Assert.Equal("Radio on : [E]", rig.Tip);
        // A 10 s mono clip, 441000 samples at 44100 Hz, gives the radio a station to play.
        vc.radioClips = new[] { AudioClip.Create("station", 441000, 1, 44100, false) };
        rig.Click();
        Assert.True(rig.Truck.RadioOn);
        // This is the second play, the first being the light switch.
        Assert.Equal(2, rig.Played(vc.headlightsToggleSFX));
    }
}
