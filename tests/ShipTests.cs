/*
 * Three frame-loop tests of the truck against ship systems and crashes. Each builds a
 * PlayerTruckScene or CabRig, sets game fields directly to stand the round, magnet or dropship in
 * a given phase, and then steps FrameLoop and checks the result. The finally blocks destroy what
 * each test added, so no truck or manager is left for the next test.
 */
using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

// From the frame loop: a tree ahead of the moving truck breaks, the ship's magnet over it hangs it on and
// keeps it through the flight until a player pulls the magnet lever, and the ship leaving without the truck on its
// magnet removes it.
public class ShipTests
{
    [Fact]
    public void FastTruckBreaksATreeAheadHangsOnTheMagnetUntilTheLeverAndIsRemovedWhenTheShipLeavesWithoutIt()
    {
        // The scene gives the truck, the local player, the round (s.Round) and the seat rig, and
        // Dispose in finally tears them down.
        var s = new PlayerTruckScene();
        RoundManager rm = new GameObject("RoundManager").AddComponent<RoundManager>();
        GameObject tree = new GameObject("Tree");
        try
        {
            tree.AddComponent<BoxCollider>().isTrigger = true;
            tree.AddComponent<TerrainObstacleTrigger>();
            Rigidbody rb = s.Truck.GetComponent<Rigidbody>();
            // The tree sits 2.5 m ahead of the truck and 0.5 m up, in the truck's local space, so
            // forward motion reaches it within a few steps.
            tree.transform.position = s.Truck.transform.TransformPoint(new Vector3(0f, 0.5f, 2.5f));
            // Velocity is set back to 10 m/s forward before each step, so contacts cannot stall
            // the truck before it reaches the tree. The loop stops once the tree is destroyed, or
            // after at most 120 steps.
            FrameLoop.StepUntil(() =>
            {
                if (tree == null) return true;
                rb.velocity = s.Truck.transform.forward * 10f;
                return false;
            }, 120);
            // Unity's overloaded == makes a destroyed object compare equal to null.
            Assert.True(tree == null);
            // Once the tree is gone the lambda stops restoring speed, so the drop below 8 m/s
            // shows that the break itself took speed off the truck.
            Assert.True(rb.velocity.magnitude < 8f);

            // The magnet point is placed 3 m above the truck, and both the lever's bool and
            // magnetOn are set on, as when the lever is pulled.
            s.Round.magnetPoint = new GameObject("MagnetPoint").transform;
            s.Round.magnetPoint.SetParent(s.Round.transform, false);
            s.Round.magnetPoint.position = s.Truck.transform.position + Vector3.up * 3f;
            s.Round.magnetLever = s.Round.gameObject.AddComponent<AnimatedObjectTrigger>();
            s.Round.magnetLever.boolValue = s.Round.magnetOn = true;
            FrameLoop.Step(60);
            Assert.True(s.Truck.MagnetAttached);
            s.Round.inShipPhase = true; // the ship leaves with the truck on its magnet
            FrameLoop.Step(2);
            Assert.True(s.Truck.MagnetAttached);
            s.Round.magnetLever.TriggerAnimation(s.Player); // in orbit the player's pull releases it
            FrameLoop.Step(2);
            // The lever pull both releases the truck and turns magnetOn off.
            Assert.False(s.Truck.MagnetAttached);
            Assert.False(s.Round.magnetOn);

            // inShipPhase is turned off and then back on to make a second departure, this time
            // with the truck no longer on the magnet. That departure destroys the truck and clears
            // the static Current.
            s.Round.inShipPhase = false;
            FrameLoop.Step(2);
            s.Round.inShipPhase = true;
            FrameLoop.Step(2);
            Assert.True(s.Truck == null);
            Assert.Null(TruckController.Current);
        }
        finally
        {
            // The tree is normally destroyed by the truck already, so it is only removed here when
            // the test failed before the break.
            if (tree != null) Object.Destroy(tree);
            Object.Destroy(rm.gameObject);
            s.Dispose();
        }
    }

    [Fact]
    public void DropshipCarriesTheTruckThenLetsItFallAndLand()
    {
        var s = new PlayerTruckScene();
        var ds = new GameObject("Dropship").AddComponent<ItemDropship>();
        try
        {
            // The hang point is a child of the dropship at its local origin, so it moves with the
            // dropship.
            ds.deliverVehiclePoint = new GameObject("HangPoint").transform;
            ds.deliverVehiclePoint.SetParent(ds.transform, false);
            ds.transform.position = new Vector3(10f, 12f, 5f);
            // An order at the terminal arms the dropship for the HMMWV; the game then calls its delivery.
            typeof(Plugin).Assembly.GetType("ELNEVEX.MilitaryTruck.HumveeShop")
                .GetField("_viaDropship", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, true);
            ds.DeliverVehicleOnServer();
            FrameLoop.Step(10);
            // The dropship is lowered 4 m. The truck then ending exactly at the new position shows
            // it is held at the hang point and not left to physics.
            ds.transform.position = new Vector3(10f, 8f, 5f);
            FrameLoop.Step(10);
            Assert.Equal(new Vector3(10f, 8f, 5f), TruckController.Current.transform.position);

            // Untethering lets the truck fall about 8 m. It has 240 steps to land, and its x must
            // stay at 10 to one decimal.
            ds.untetheredVehicle = true;
            FrameLoop.Step(240);
            Vector3 landed = TruckController.Current.transform.position;
            Assert.InRange(landed.y, -0.5f, 1f); // on the ground, where the truck rests
            Assert.Equal(10f, landed.x, 1);
        }
        finally
        {
            Object.Destroy(ds.gameObject);
            s.Dispose();
        }
    }

    [Fact]
    public void AHardCrashAtSpeedHurtsTheSeatedDriver()
    {
        using CabRig rig = new CabRig(cruiser: true);
        // Both the max and the medium collision clip arrays get the same 0.1-second clip (4410
        // samples at 44100 Hz).
        AudioClip hard = AudioClip.Create("hard", 4410, 1, 44100, false);
        rig.Cruiser.maxCollisions = new[] { hard };
        rig.Cruiser.medCollisions = new[] { hard };
        var wall = new GameObject("Wall");
        try
        {
            rig.BoardDriver();
            Assert.Same(rig.Player, rig.Truck.Driver);
            Rigidbody rb = rig.Truck.GetComponent<Rigidbody>();
            // The wall is parked 50 m below while the truck speeds up, so it is not hit early.
            wall.transform.position = new Vector3(0f, -50f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(10f, 6f, 1f);
            for (int i = 0; i < 10; i++) { rb.velocity = rig.Truck.transform.forward * 25f; FrameLoop.Step(); }
            // The wall is then put 3.5 m ahead and 1.5 m up in the truck's space. The speed is
            // held at 25 m/s for up to 20 steps, until the driver loses health.
            wall.transform.position = rig.Truck.transform.TransformPoint(new Vector3(0f, 1.5f, 3.5f));
            FrameLoop.StepUntil(() => { rb.velocity = rig.Truck.transform.forward * 25f; return rig.Player.health < 100; }, 20);
            Assert.Equal(80, rig.Player.health); // 25 m/s in a seat: 20
            Assert.Equal(CauseOfDeath.Inertia, rig.Player.lastCauseOfDeath);
        }
        finally { Object.Destroy(wall); }
    }
}
