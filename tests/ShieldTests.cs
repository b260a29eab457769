using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

// The dog, the giant (its grab and its sight) and the storm meet a player in the truck through the game's own methods the plugin patches;
// the grabs come from the enemies' collision relays touching the player on the physics steps.
public class ShieldTests
{
    [Fact]
    public void SeatedPlayerIsNotGrabbedByTheDogTheGiantSeesThroughTheWallsAndHeldMetalLeavesTheStormList()
    {
        var s = new PlayerTruckScene();
        var dog = new GameObject("Dog").AddComponent<MouthDogAI>();
        var giant = new GameObject("Giant").AddComponent<ForestGiantAI>();
        var storm = new GameObject("Storm").AddComponent<StormyWeather>();
        // An enemy's collision relay: a trigger on a kinematic body, kept away until it is put on the player.
        Transform Relay(EnemyAI e)
        {
            var g = new GameObject("Collision");
            g.transform.SetParent(e.transform, false);
            g.transform.position = new Vector3(50f, 0f, 0f);
            g.AddComponent<BoxCollider>().isTrigger = true;
            g.AddComponent<Rigidbody>().isKinematic = true;
            g.AddComponent<EnemyAICollisionDetect>().mainScript = e;
            return g.transform;
        }
        Transform dogTouch = Relay(dog), giantTouch = Relay(giant);
        try
        {
            PlayerControllerB p = s.Player;
            p.gameObject.AddComponent<BoxCollider>();
            p.gameObject.tag = "Player";
            s.Rig.Board(1);

            // The dog's grab is skipped for the seated player.
            dogTouch.position = p.transform.position;
            FrameLoop.Step();
            Assert.Null(dog.inSpecialAnimationWithPlayer);

            // A giant looking at the cab spots the rider over a few quarter-second looks and gives chase.
            giant.eye = new GameObject("Eye").transform;
            giant.eye.position = s.Truck.transform.TransformPoint(new Vector3(4f, 6f, 0f));
            giant.eye.rotation = Quaternion.LookRotation(p.gameplayCamera.transform.position - giant.eye.position);
            s.Round.allPlayerScripts = new[] { p };
            var rm = new GameObject("RoundManager").AddComponent<RoundManager>();
            rm.SpawnedEnemies.Add(giant);
            FrameLoop.Step(20);
            Assert.Null(giant.chasingPlayer);
            FrameLoop.Step(120);
            Assert.Same(p, giant.chasingPlayer);
            Object.Destroy(rm.gameObject);

            // The giant's sight line from above crosses the cab roof, yet the walls are hidden for its check only.
            List<int> layers = new List<int>();
            foreach (Collider c in s.Truck.GetComponentsInChildren<Collider>(true)) layers.Add(c.gameObject.layer);
            giantTouch.position = p.transform.position;
            FrameLoop.Step();
            Assert.Same(p, giant.inSpecialAnimationWithPlayer);
            int i = 0;
            foreach (Collider c in s.Truck.GetComponentsInChildren<Collider>(true)) Assert.Equal(layers[i++], c.gameObject.layer);

            // Metal in the seated player's hand is taken off the storm's list, and put back once the player is out.
            var metal = GameObject.CreatePrimitive(PrimitiveType.Cube).AddComponent<GrabbableObject>();
            metal.itemProperties = ScriptableObject.CreateInstance<Item>();
            metal.itemProperties.isConductiveMetal = true;
            metal.playerHeldBy = p; metal.isHeld = true;
            storm.enabled = false; storm.enabled = true;
            var list = (List<GrabbableObject>)typeof(StormyWeather).GetField("metalObjects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(storm);
            Assert.Contains(metal, list);
            FrameLoop.Step(40);
            Assert.DoesNotContain(metal, list);
            s.Rig.Leave(1);
            p.transform.position = new Vector3(-10f, 0f, 0f);
            FrameLoop.Step(40);
            Assert.Contains(metal, list);
            Object.Destroy(metal.gameObject);
            Object.Destroy(giant.eye.gameObject);

            // Out of the truck, the dog grabs.
            dogTouch.position = p.transform.position;
            FrameLoop.Step();
            Assert.Same(p, dog.inSpecialAnimationWithPlayer);
        }
        finally
        {
            Object.Destroy(dog.gameObject); Object.Destroy(giant.gameObject); Object.Destroy(storm.gameObject);
            s.Dispose();
        }
    }
}
