using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

public class RamTests
{
    private static EnemyAI Enemy(string name, EnemySize size)
    {
        GameObject g = new GameObject(name) { tag = "Enemy", layer = 19 };
        BoxCollider box = g.AddComponent<BoxCollider>();
        box.isTrigger = true;
        EnemyAI ai = g.AddComponent<EnemyAI>();
        ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        ai.enemyType.enemyName = name;
        ai.enemyType.EnemySize = size;
        ai.enemyHP = 10;
        g.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        g.transform.position = new Vector3(0f, -50f, 0f);
        return ai;
    }

    // Drives at a steady speed for a few frames, then the enemy is at the given truck-local spot for one frame.
    private static float Drive(TruckController t, float speed, EnemyAI e, Vector3 local)
    {
        Rigidbody rb = t.GetComponent<Rigidbody>();
        for (int i = 0; i < 8; i++) { rb.velocity = t.transform.forward * speed; FrameLoop.Step(); }
        e.transform.position = t.transform.TransformPoint(local);
        rb.velocity = t.transform.forward * speed;
        FrameLoop.Step();
        e.transform.position = new Vector3(0f, -50f, 0f);
        return Vector3.Dot(rb.velocity, t.transform.forward);
    }

    [Fact]
    public void AtSpeedTheTruckKillsBumpsOrRamsAnEnemyAheadOncePerSecondSlowOrFromBehindNothingAndWalkersNudgeIt()
    {
        var s = new PlayerTruckScene();
        EnemyAI small = Enemy("Small", EnemySize.Small), medium = Enemy("Medium", EnemySize.Medium), giant = Enemy("Giant", EnemySize.Giant);
        Vector3 ahead = new Vector3(0f, 1.5f, 4.5f), behind = new Vector3(0f, 1.5f, -4f);
        try
        {
            TruckController t = s.Truck;
            s.Rig.BoardDriver();
            Assert.Same(s.Player, t.Driver);

            // Slow with the engine off, or with the enemy behind: nothing.
            Drive(t, 3f, small, ahead);
            Drive(t, 8f, small, behind);
            Assert.False(small.isEnemyDead);
            // A small enemy ahead is run over; the truck loses 4 m/s.
            Assert.InRange(Drive(t, 8f, small, ahead), 3.5f, 4.5f);
            Assert.True(small.isEnemyDead);
            // A medium one below 15 m/s bounces the truck back at 9 m/s (2 x 0.4 scale: no whole point yet).
            Assert.InRange(Drive(t, 8f, medium, ahead), -9.5f, -8.5f);
            Assert.Equal(10, medium.enemyHP);
            // A giant at 9 m/s or more is rammed: 12 x 0.4 = 4.8, 4 dealt, 0.8 carried; the truck is thrown back.
            Assert.True(Drive(t, 12f, giant, ahead) < 0f);
            Assert.Equal(6, giant.enemyHP);
            // Within a second the same enemy is not hit again; after it, 5.6 deals 5.
            Assert.True(Drive(t, 12f, giant, ahead) > 11f);
            Assert.Equal(6, giant.enemyHP);
            FrameLoop.Step(50);
            Drive(t, 12f, giant, ahead);
            Assert.Equal(1, giant.enemyHP);

            // Standing still: a grazing enemy at the nose does nothing; one walking at the truck bumps it up.
            Rigidbody rb = t.GetComponent<Rigidbody>();
            foreach (bool walks in new[] { false, true })
            {
                medium.movingTowardsTargetPlayer = walks;
                rb.velocity = Vector3.zero;
                FrameLoop.Step(10);
                medium.transform.position = t.transform.TransformPoint(new Vector3(0f, 1.5f, 3f));
                Assert.Equal(walks, FrameLoop.StepUntil(() => rb.velocity.y > 0.5f, 6));
                medium.transform.position = new Vector3(0f, -50f, 0f);
            }
        }
        finally
        {
            Object.Destroy(small.gameObject); Object.Destroy(medium.gameObject); Object.Destroy(giant.gameObject);
            s.Dispose();
        }
    }
}
