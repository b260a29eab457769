using ELNEVEX.MilitaryTruck;
using UnityEngine;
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
    }
}
