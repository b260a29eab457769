/*
 * Tests how TruckController builds the truck. Without the model file it falls back to placeholder
 * cubes under Model/Body. With the file it uses the file's meshes and takes its Rigidbody mass
 * from a scene Cruiser times MassMultiplier. Private static caches in GlbModel and CruiserTuning
 * are cleared through reflection, so each test loads afresh.
 */
using System.IO;
using System.Reflection;
using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

public class TruckBuildTests
{
    [Fact]
    public void CreateBuildsATruckWithPlaceholderCubesThatRunsFrames()
    {
        Host.Load();
        // Without the model file beside the plugin (moved aside for this case only).
        string glb = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "GJ_MilitaryTruck_ROK.glb");
        // The file is renamed aside and moved back in finally, so a failing assertion still
        // restores it for the other tests.
        File.Move(glb, glb + ".aside");
        ForgetModel();
        try
        {
            TruckController truck = TruckController.Create(new Vector3(0f, 2f, 0f), Quaternion.identity);
            // Script exceptions are turned on only after Create, so they fail the test during the
            // 30 frames that follow.
            FrameLoop.ThrowScriptExceptions = true;
            FrameLoop.Step(30);
            Assert.NotNull(truck.GetComponent<Rigidbody>());
            Assert.NotNull(truck.transform.Find("Model/Body"));
            Object.Destroy(truck.gameObject);
            FrameLoop.Step();
        }
        finally { File.Move(glb + ".aside", glb); ForgetModel(); }
    }

    // The model is read once per process.
    private static void ForgetModel()
    {
        // Setting _tried to false and _parts to null makes the next build read the model file
        // again.
        System.Type t = typeof(Plugin).Assembly.GetType("ELNEVEX.MilitaryTruck.GlbModel");
        t.GetField("_tried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        t.GetField("_parts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    [Fact]
    public void TheModelFileGivesTheMeshesAndTheCruiserPrefabItsWeight()
    {
        // A VehicleController with a 3000 kg Rigidbody stands in the scene as the Cruiser prefab,
        // and the truck's mass is expected to be 3000 × MassMultiplier.
        VehicleController cruiser = new GameObject("Cruiser").AddComponent<VehicleController>();
        cruiser.gameObject.AddComponent<Rigidbody>().mass = 3000f;
        try
        {
            using var rig = new CabRig();
            Transform door = rig.Part("Door_FL");
            // The door mesh from the model file used here has 3 vertices.
            Assert.Equal(3, door.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.NotEmpty(door.GetComponent<MeshRenderer>().sharedMaterials);
            Assert.Null(rig.Truck.transform.Find("Model/Body")); // no placeholder cubes beside the model
            Assert.Equal(3000f * Plugin.MassMultiplier.Value, rig.Truck.GetComponent<Rigidbody>().mass);
        }
        finally
        {
            Object.Destroy(cruiser.gameObject);
            FrameLoop.Step();
            // The cached tuning is cleared so later tests do not keep this Cruiser's values.
            typeof(Plugin).Assembly.GetType("ELNEVEX.MilitaryTruck.CruiserTuning")
                .GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
