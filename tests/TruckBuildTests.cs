using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

public class TruckBuildTests
{
    [Fact]
    public void CreateBuildsATruckWithPlaceholderCubesThatRunsFrames()
    {
        Host.Load();
        TruckController truck = TruckController.Create(new Vector3(0f, 2f, 0f), Quaternion.identity);
        FrameLoop.ThrowScriptExceptions = true;
        FrameLoop.Step(30);
        Assert.NotNull(truck.GetComponent<Rigidbody>());
        Assert.NotEmpty(truck.GetComponentsInChildren<MeshRenderer>(true));
        Object.Destroy(truck.gameObject);
        FrameLoop.Step();
    }
}
