/*
 * Tests the HMMWV order by driving the ship's terminal as a player would: TypeText then OnSubmit,
 * then reading the screen text. Each test checks credits, lastSyncedClip, HumveeShop.Pending and
 * the truck that arrives. Each test first calls Host.Load and sets ThrowScriptExceptions, so a
 * script error during a frame fails the test. Clean must run last: it destroys the truck and the
 * parts, steps one frame so the destroys take effect, and resets the statics Current and Pending
 * for the next test.
 */
using ELNEVEX.MilitaryTruck;
using TMPro;
using UnityEngine;
using Xunit;

// The ship's terminal with the words the order needs, in a round that lands after the order.
public class ShopTests
{
    /// <summary>
    /// Gives a keyword its word and an optional node. The node is null for confirm and deny, and is
    /// the store page for store.
    /// </summary>
    private static TerminalKeyword Word(string w, TerminalNode result = null)
    {
        TerminalKeyword k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.word = w;
        k.specialKeywordResult = result;
        return k;
    }

    private static Terminal MakeTerminal(int credits)
    {
        Terminal t = new GameObject("Terminal").AddComponent<Terminal>();
        t.screenText = t.gameObject.AddComponent<TMP_InputField>();
        TerminalNode store = ScriptableObject.CreateInstance<TerminalNode>();
        // The store page holds the [buyableVehiclesList] tag, where the test expects the HMMWV
        // line at $700 to be inserted.
        store.displayText = "Vehicles:[buyableVehiclesList]\n\n";
        t.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        // "humvee" is not among these keywords, so the test depends on the plugin answering that
        // word.
        t.terminalNodes.allKeywords = new[] { Word("confirm"), Word("deny"), Word("store", store) };
        t.groupCredits = credits;
        t.terminalInUse = true;
        return t;
    }

    private static string Enter(Terminal t, string words)
    {
        t.TypeText(words);
        t.OnSubmit();
        // Returns the screen text after the submit, which is what the assertions read.
        return t.screenText.text;
    }

    private static void Clean(params Component[] parts)
    {
        if (TruckController.Current != null) Object.Destroy(TruckController.Current.gameObject);
        foreach (Component c in parts) Object.Destroy(c.gameObject);
        FrameLoop.Step();
        TruckController.Current = null;
        HumveeShop.Pending = false;
    }

    [Fact]
    public void TheOrderIsListedPaidAndBroughtByTheDropshipOnceTheShipLands()
    {
        Host.Load();
        FrameLoop.ThrowScriptExceptions = true;
        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Terminal t = MakeTerminal(1000);
        ItemDropship ship = new GameObject("Dropship").AddComponent<ItemDropship>();
        ship.deliverVehiclePoint = new GameObject("DeliverPoint").transform;
        ship.deliverVehiclePoint.SetParent(ship.transform, false);
        ship.deliverVehiclePoint.position = new Vector3(10f, 30f, 0f);
        try
        {
            // 1000 credits minus the 700 price leaves the 300 checked below.
            Assert.Contains("* HMMWV  //  Price: $700", Enter(t, "store"));
            Assert.Contains("$700", Enter(t, "humvee"));
            Assert.Contains("Ordered a HMMWV! Your new balance is $300.", Enter(t, "confirm"));
            Assert.Equal(300, t.groupCredits);
            // The synced clip index is 0 after this paid order and 1 after the refused order
            // further down.
            Assert.Equal(0, t.lastSyncedClip);
            Assert.True(HumveeShop.Pending);
            FrameLoop.Step(30);
            Assert.Null(TruckController.Current); // in orbit: nothing comes yet

            // Landing the ship is what starts the delivery. The test waits up to 120 steps for the
            // truck.
            round.inShipPhase = false;
            round.shipHasLanded = true;
            FrameLoop.StepUntil(() => TruckController.Current != null, 120);
            Assert.NotNull(TruckController.Current);
            // The truck comes by dropship, and both the terminal's vehicleInDropship flag and the
            // shop's Pending flag are cleared.
            Assert.True(ship.deliveringVehicle);
            Assert.False(t.vehicleInDropship);
            Assert.False(HumveeShop.Pending);

            // One vehicle at a time: a second order is refused and costs nothing.
            Enter(t, "humvee");
            Assert.Contains("You already have a HMMWV", Enter(t, "confirm"));
            Assert.Equal(300, t.groupCredits);
            Assert.Equal(1, t.lastSyncedClip);
        }
        finally { Clean(round, t, ship); }
    }

    [Fact]
    public void AnOrderLeftInTheDropshipWhenTheHostQuitsDoesNotTakeTheNextSavesCruiser()
    {
        Host.Load();
        FrameLoop.ThrowScriptExceptions = true;
        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Terminal t = MakeTerminal(1000);
        Enter(t, "humvee");
        Enter(t, "confirm");
        Assert.True(t.vehicleInDropship);            // in orbit, armed in the dropship; then the host quits
        // Clean destroys the round and the terminal with the order still armed, and resets the
        // shop's statics, as when the host quits.
        Clean(round, t);

        round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        // The new round loads its items as a fresh save would.
        round.LoadShipGrabbableItems();              // another save, with no order in it
        t = MakeTerminal(1000);
        // The only buyable vehicle is a Cruiser at 400 credits, and its node points at index 0.
        // Typing "cruiser" alone takes 400 of the 1000 credits and leaves 600.
        t.buyableVehicles = new[] { new BuyableVehicle { vehicleDisplayName = "Cruiser", creditsWorth = 400 } };
        TerminalNode cruiser = ScriptableObject.CreateInstance<TerminalNode>();
        cruiser.buyVehicleIndex = 0;
        t.terminalNodes.allKeywords = new[] { Word("cruiser", cruiser) };
        ItemDropship ship = new GameObject("Dropship").AddComponent<ItemDropship>();
        // Here the delivery point is the dropship's own transform.
        ship.deliverVehiclePoint = ship.transform;
        try
        {
            Enter(t, "cruiser");
            Assert.Equal(600, t.groupCredits);
            round.inShipPhase = false;
            round.shipHasLanded = true;
            FrameLoop.Step(10);
            Assert.True(ship.deliveringVehicle);     // the game's own delivery brings the Cruiser
            // The dropship is delivering while no truck exists, so the earlier HMMWV order did not
            // carry over into the new save.
            Assert.Null(TruckController.Current);
        }
        finally { Clean(round, t, ship); }
    }

    [Fact]
    public void TooFewCreditsAreRefusedAndWithoutADropshipTheTruckIsDroppedNearTheShip()
    {
        Host.Load();
        FrameLoop.ThrowScriptExceptions = true;
        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        // The round has already landed, and the elevator sits at the world origin under the round,
        // so the fallback drop is measured from there.
        round.inShipPhase = false;
        round.shipHasLanded = true;
        round.elevatorTransform = new GameObject("Elevator").transform;
        round.elevatorTransform.SetParent(round.transform, false);
        Terminal t = MakeTerminal(500);
        try
        {
            Enter(t, "humvee");
            // 500 credits is less than the 700 price, so the order is refused and the balance is
            // unchanged.
            Assert.Contains("You could not afford this item!", Enter(t, "confirm"));
            Assert.Equal(500, t.groupCredits);
            Assert.False(HumveeShop.Pending);

            // 800 minus 700 leaves the 100 checked below.
            t.groupCredits = 800;
            Enter(t, "humvee");
            Enter(t, "confirm");
            Assert.Equal(100, t.groupCredits);
            FrameLoop.Step(120);
            Assert.Null(TruckController.Current); // the drop waits 4 s after landing
            // The test waits up to 300 more steps for the drop.
            FrameLoop.StepUntil(() => TruckController.Current != null, 300);
            Vector3 at = TruckController.Current.transform.position;
            // The truck is dropped 14 m from the origin on the horizontal plane, to one decimal.
            Assert.Equal(14f, new Vector2(at.x, at.z).magnitude, 1);
            Assert.True(at.y > 20f); // it falls from above the drop spot
        }
        finally { Clean(round, t); }
    }
}
