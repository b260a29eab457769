using ELNEVEX.MilitaryTruck;
using UnityEngine;
using Xunit;

public class IgnitionTests
{
    [Fact]
    public void KeyRunsWaitCrankStartAndStopEnemiesHearItAndOverRevvingInParkExplodes()
    {
        var s = new PlayerTruckScene();
        var rm = new GameObject("RoundManager").AddComponent<RoundManager>();
        var enemyGo = new GameObject("Enemy");
        enemyGo.transform.position = new Vector3(3f, 0.5f, 0f);
        var enemy = enemyGo.AddComponent<EnemyAI>();
        enemyGo.AddComponent<BoxCollider>().isTrigger = true;
        enemyGo.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        var farGo = new GameObject("FarEnemy"); // beyond the 15 m WAIT pulses, within the 18 m catch burst
        farGo.transform.position = new Vector3(16.5f, 2.5f, 0.9f);
        var far = farGo.AddComponent<EnemyAI>();
        try
        {
            TruckController t = s.Truck;
            s.Rig.BoardDriver();
            Assert.Equal(TruckController.EngineSwitch.Off, t.SwitchPos);
            s.Rig.AimAtPart("Ctrl_Ignition");

            // OFF -> RUN lights the WAIT lamp; the glow-plug wait already makes noise enemies hear.
            s.Rig.Click();
            Assert.Equal(TruckController.EngineSwitch.Run, t.SwitchPos);
            Assert.True(t.WaitLampOn);
            FrameLoop.Step(5);
            Assert.Equal(2692, enemy.lastNoiseID);
            Assert.Equal(-1, far.lastNoiseID);

            // START while WAIT is lit cranks without catching and springs back to RUN.
            s.Rig.Click();
            Assert.Equal(TruckController.EngineSwitch.Start, t.SwitchPos);
            Assert.True(FrameLoop.StepUntil(() => t.SwitchPos == TruckController.EngineSwitch.Run, 200));
            Assert.False(t.EngineOn);
            Assert.Equal(-1, far.lastNoiseID);

            // After the lamp goes out, START catches: one loud burst, then the key turns the engine off.
            FrameLoop.StepUntil(() => !t.WaitLampOn, 300);
            s.Rig.Click();
            Assert.True(t.EngineOn);
            FrameLoop.Step();
            Assert.Equal(2692, far.lastNoiseID);
            Assert.Equal(0.6f, far.lastNoiseLoudness);
            FrameLoop.StepUntil(() => t.SwitchPos == TruckController.EngineSwitch.Run, 200);
            s.Rig.Click();
            Assert.False(t.EngineOn);
            Assert.Equal(TruckController.EngineSwitch.Stop, t.SwitchPos);

            // Start again and hold the pedal in Park: 5 s of over-revving blows the truck up.
            s.Rig.Click();
            FrameLoop.StepUntil(() => !t.WaitLampOn, 300);
            s.Rig.Click();
            Assert.True(t.EngineOn);
            s.SetMove(new Vector2(0f, 1f));
            Assert.True(FrameLoop.StepUntil(() => t.Destroyed, 400));
            Assert.False(t.EngineOn);
            Assert.Null(t.Driver);
            Assert.True(enemy.isEnemyDead);
        }
        finally
        {
            s.Dispose();
            Object.Destroy(enemyGo);
            Object.Destroy(farGo);
            Object.Destroy(rm.gameObject);
            FrameLoop.Step();
        }
    }
}
