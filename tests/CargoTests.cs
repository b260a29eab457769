/*
 * Tests the truck's cargo bed through a CabRig scene, which places the player, aims from one point
 * at another in the truck model's space, and clicks or holds Interact. The first test works the
 * lid and tailgate, stores a held item where the aim meets the bed floor, lets the truck adopt a
 * loose item, and checks that both items move with the truck. The second checks where
 * GetItemFloorPosition lands an item: on the ground away from the truck, on the bed floor below a
 * point above it, or at the holder's aim spot.
 */
using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

public class CargoTests
{
    /// <summary>
    /// Builds a bare item at the given position with a 0.2 box collider; its half height of 0.1 is
    /// part of the 0.125 lift the tests expect above the bed floor.
    /// </summary>
    private static GrabbableObject NewItem(string name, Vector3 at)
    {
        GameObject g = new GameObject(name);
        g.transform.position = at;
        g.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
        GrabbableObject item = g.AddComponent<GrabbableObject>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name;
        return item;
    }

    /// <summary>
    /// Sets the hold on both the player and the item, so either side reads the item as held by this
    /// player.
    /// </summary>
    private static void Hold(PlayerControllerB p, GrabbableObject item)
    {
        p.currentlyHeldObjectServer = item; p.isHoldingObject = true;
        item.isHeld = true; item.playerHeldBy = p;
    }

    /// <summary>
    /// Positions pass within 0.02 units of each other.
    /// </summary>
    private static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 0.02f, $"{got} is not at {want}");

    [Fact]
    public void LidAndTailgateOpenAndCloseAHeldItemGoesInAtTheAimedSpotAndBedItemsRideAlong()
    {
        using CabRig rig = new CabRig();
        TruckController t = rig.Truck;
        Transform root = rig.Part("Model");
        GrabbableObject held = NewItem("Held", rig.Player.transform.position), loose = null;
        try
        {
            FrameLoop.Step(150);                                   // the truck settles on its wheels
            // Aiming at height 1 behind the truck finds the lid; aiming at height 0.8 finds the
            // tailgate.
            rig.Aim(new Vector3(0f, 1f, -3.5f), new Vector3(0f, 1f, -2.4f));
            rig.Click();
            Assert.True(t.TrunkOpen);
            rig.Click();
            Assert.False(t.TrunkOpen);
            rig.Aim(new Vector3(0f, 0.8f, -3.5f), new Vector3(0f, 0.8f, -2.6f));
            Assert.Equal("Open tailgate : [E]", rig.Tip);
            rig.Click();
            Assert.True(t.TailgateOpen);
            rig.Click();
            Assert.False(t.TailgateOpen);
            // Opens the lid again, so the storing steps below run with the trunk open.
            rig.Aim(new Vector3(0f, 1f, -3.5f), new Vector3(0f, 1f, -2.4f));
            rig.Click();

            // Holding Interact on the bed floor stores the held item where the aim meets the floor.
            Hold(rig.Player, held);
            Vector3 spot = new Vector3(0.3f, 0.705f, -1.6f);
            rig.Aim(new Vector3(0.3f, 1.6f, -3.0f), spot);
            Assert.Equal("Store item : [E]", rig.Tip);
            // A press held for 50 frames, not a single click, is what stores the item.
            rig.Press();
            FrameLoop.Step(50);
            rig.Release();
            Assert.True(t.Carries(held));
            Assert.False(rig.Player.isHoldingObject);
            // The aim spot is in model space, so it is turned into world space and lifted 0.125
            // along the truck's up.
            Near(root.TransformPoint(spot) + t.transform.up * 0.125f, held.transform.position); // half the box + 0.025

            // An item lying loose in the bed is adopted; both ride along as the truck moves.
            loose = NewItem("Loose", root.TransformPoint(new Vector3(-0.3f, 0.8f, -1.5f)));
            // Marks the item as landed, as a dropped item lying in the bed would be.
            loose.hasHitGround = true;
            FrameLoop.Step(20);
            Assert.True(t.Carries(loose));
            Vector3 a = held.transform.position, b = loose.transform.position;
            for (int i = 0; i < 10; i++)
            {
                t.ResetTo(t.transform.position + new Vector3(0.5f, 0f, 0f), t.transform.rotation);
                FrameLoop.Step();
            }
            Near(a + new Vector3(5f, 0f, 0f), held.transform.position);
            Near(b + new Vector3(5f, 0f, 0f), loose.transform.position);
        }
        finally
        {
            Object.Destroy(held.gameObject);
            if (loose != null) Object.Destroy(loose.gameObject);
        }
    }

    [Fact]
    public void ADroppedItemLandsOnTheBedFloorOrWhereItsHolderAimsAndElsewhereWhereTheGameSays()
    {
        using CabRig rig = new CabRig();
        TruckController t = rig.Truck;
        Transform root = rig.Part("Model");
        // At x 30 the item is well clear of the truck.
        GrabbableObject item = NewItem("Dropped", new Vector3(30f, 5f, 0f));
        try
        {
            FrameLoop.Step(150);
            rig.Aim(new Vector3(0f, 1f, -3.5f), new Vector3(0f, 1f, -2.4f));
            rig.Click();
            Assert.True(t.TrunkOpen);
            // The same 0.125 lift as in the first test, taken along the truck's current up.
            Vector3 lift = t.transform.up * 0.125f;

            // Away from the truck the game's own landing stands: the ground below.
            Near(new Vector3(30f, 0f, 0f), item.GetItemFloorPosition());
            // Released above the bed: it lands on the bed floor below that point.
            Vector3 above = root.TransformPoint(new Vector3(0.2f, 1.6f, -1.5f));
            // Only y changes: the point at model height 1.6 drops to the floor at 0.705, keeping
            // its x and z.
            Near(root.TransformPoint(new Vector3(0.2f, 0.705f, -1.5f)) + lift, item.GetItemFloorPosition(above));
            // Held by a player aiming into the bed: it lands where he aims.
            Hold(rig.Player, item);
            Vector3 spot = new Vector3(-0.3f, 0.705f, -1.4f);
            rig.Aim(new Vector3(-0.3f, 1.6f, -3.0f), spot);
            // The same point above the bed is passed in, but while the item is held the aim spot
            // wins over it.
            Near(root.TransformPoint(spot) + lift, item.GetItemFloorPosition(above));
        }
        finally { Object.Destroy(item.gameObject); }
    }
}
