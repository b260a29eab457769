using ELNEVEX.MilitaryTruck;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class InteractTests
{
    [Fact]
    public void AimingShowsTipsAndInteractOpensDoorAndTrunkAndTakesTheSeat()
    {
        using CabRig rig = new CabRig();
        rig.Aim(new Vector3(0f, 1f, -3.5f), new Vector3(0f, 1f, -2.4f));
        Assert.Equal("Open trunk : [E]", rig.Tip);
        rig.Click();
        Assert.True(rig.Truck.TrunkOpen);

        rig.Aim(new Vector3(-2.5f, 0.9f, 0.35f), new Vector3(-1f, 0.9f, 0.35f));
        Assert.Equal("Open door : [E]", rig.Tip);
        rig.Click();
        Assert.Equal("Close door : [E]", rig.Tip);

        rig.Aim(new Vector3(-1.5f, 0.9f, -0.07f), new Vector3(-0.64f, 0.9f, -0.07f));
        Assert.Equal("Drive : [E]", rig.Tip);
        rig.Press();
        FrameLoop.Step(120);
        rig.Release();
        Assert.Same(rig.Player, rig.Truck.Driver);

        // At speed, the aim at the parking brake finds it in the frame it is taken: the hover pass runs after the
        // truck has carried its driver along.
        bool auto = Plugin.AutoGearbox.Value;
        Plugin.AutoGearbox.Value = true; // pedal shifting: the pedal picks Drive
        InputAction move = InputSystem.actions.FindAction("Move");
        try
        {
            rig.StartEngine();
            move.Value = new Vector2(0f, 1f);
            Assert.True(FrameLoop.StepUntil(() => rig.Truck.GetComponent<Rigidbody>().velocity.magnitude > 13f, 3000));
            rig.AimAtPart("Ctrl_ParkBrake");
            Assert.Equal("Parking brake : [E]", rig.Tip);
        }
        finally { move.Value = Vector2.zero; Plugin.AutoGearbox.Value = auto; }
    }
}
