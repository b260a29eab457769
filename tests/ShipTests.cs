using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

// Job 17 from the frame loop: a tree ahead of the moving truck breaks, and the ship leaving without the truck on
// its magnet removes it.
public class ShipTests
{
    [Fact]
    public void FastTruckBreaksATreeAheadAndIsRemovedWhenTheShipLeavesWithoutIt()
    {
        var s = new PlayerTruckScene();
        RoundManager rm = new GameObject("RoundManager").AddComponent<RoundManager>();
        GameObject tree = new GameObject("Tree");
        try
        {
            tree.AddComponent<BoxCollider>().isTrigger = true;
            tree.AddComponent<TerrainObstacleTrigger>();
            Rigidbody rb = s.Truck.GetComponent<Rigidbody>();
            tree.transform.position = s.Truck.transform.TransformPoint(new Vector3(0f, 0.5f, 2.5f));
            FrameLoop.StepUntil(() =>
            {
                if (tree == null) return true;
                rb.velocity = s.Truck.transform.forward * 10f;
                return false;
            }, 120);
            Assert.True(tree == null);
            Assert.True(rb.velocity.magnitude < 8f);

            s.Round.inShipPhase = true;
            FrameLoop.Step(2);
            Assert.True(s.Truck == null);
            Assert.Null(TruckController.Current);
        }
        finally
        {
            if (tree != null) Object.Destroy(tree);
            Object.Destroy(rm.gameObject);
            s.Dispose();
        }
    }
}
