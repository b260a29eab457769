/*
 * Tests the dash monitor. It builds a StartOfRound with a map screen, a second radar target Bob at
 * (40, 0, 40) with an enemy 3 m from him, and two render pipeline hooks. One hook records which
 * cameras drawing to a render texture render; the other records where enabled enemy marks sit
 * while the radar camera renders. The player leaves the driver's seat for the rear left seat. The
 * test then checks that the radar follows the player, that the next button moves it over Bob, that
 * gun camera mode replaces the radar, and that the flash switch stuns and blinds. The hooks are
 * removed in the finally block.
 */
using System.Collections.Generic;
using System.Linq;
using ELNEVEX.MilitaryTruck;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class MonitorTests
{
    [Fact]
    public void DashScreenShowsTheRadarTargetThenTheGunCamera()
    {
        StartOfRound round = new GameObject("Round").AddComponent<StartOfRound>();
        round.mapScreen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
        round.mapScreen.mapCamera = new GameObject("MapCamera").AddComponent<Camera>();
        round.mapScreen.mapCamera.enabled = false;
        Transform bob = new GameObject("Bob").transform;
        bob.position = new Vector3(40f, 0f, 40f);
        List<string> rendered = new List<string>();
        // Only cameras with a target texture are recorded, so the main view camera stays out of
        // the list.
        void Seen(ScriptableRenderContext c, Camera cam) { if (cam.targetTexture != null) rendered.Add(cam.name); }
        RenderPipelineManager.beginCameraRendering += Seen;
        // Where the enemy marks are lit while the radar camera renders.
        List<Vector3> marks = new List<Vector3>();
        void Lit(ScriptableRenderContext c, Camera cam)
        {
            // Marks are sampled only during the radar camera's render, when they are lit.
            if (cam.name == "GJ_HMMWV_RadarCamera")
                marks.AddRange(Object.FindObjectsOfType<MeshRenderer>().Where(m => m.name == "GJ_RadarEnemyMark" && m.enabled).Select(m => m.transform.position));
        }
        RenderPipelineManager.endCameraRendering += Lit;
        RoundManager rm = new GameObject("RoundManager").AddComponent<RoundManager>();
        EnemyAI near = new GameObject("NearBob").AddComponent<EnemyAI>();
        near.transform.position = new Vector3(43f, 0f, 40f);
        // The enemy is listed in SpawnedEnemies, 3 m east of Bob.
        rm.SpawnedEnemies.Add(near);
        try
        {
            using CabRig rig = new CabRig(round: round);
            // The player is the first radar target and Bob the second, so the next button moves
            // from the player to Bob.
            round.mapScreen.radarTargets.Add(new TransformAndName(rig.Player.transform, "Alice"));
            round.mapScreen.radarTargets.Add(new TransformAndName(bob, "Bob"));
            rig.BoardDriver();
            rig.StartEngine();
            Assert.True(rig.Truck.EngineOn);

            // Out through the driver's door, in at the rear left, where the dash panel is in reach.
            rig.Aim(new Vector3(-0.5f, 0.9f, 0.35f), new Vector3(-1f, 0.9f, 0.35f));
            // Interact here leaves the driver's seat; the next aims open the rear left door and
            // take that seat.
            Assert.Equal("Exit : [E]", rig.Tip);
            rig.Click();
            FrameLoop.Step(120);
            rig.Aim(new Vector3(-2.5f, 0.9f, -0.5f), new Vector3(-1f, 0.9f, -0.5f));
            rig.Click();
            FrameLoop.Step(30);
            rig.Aim(new Vector3(-1.5f, 0.9f, -0.8f), new Vector3(-0.64f, 0.9f, -0.8f));
            Assert.Equal("Sit : [E]", rig.Tip);
            rig.Click();
            FrameLoop.Step(120);

            // The list is cleared, so only frames rendered from the rear seat count.
            rendered.Clear();
            FrameLoop.Step(30);
            Camera radar = Object.FindObjectsOfType<Camera>().Single(c => c.name == "GJ_HMMWV_RadarCamera");
            Assert.Contains("GJ_HMMWV_RadarCamera", rendered);
            Assert.DoesNotContain("GJ_HMMWV_GunCamera", rendered);
            // On the first target, the radar camera follows the player's x.
            Assert.Equal(rig.Player.transform.position.x, radar.transform.position.x, 3);

            rig.Aim(new Vector3(-0.704f, 1.227f, -0.5f), new Vector3(-0.704f, 1.227f, -0.101f));
            Assert.Equal("> Next on radar : [E]", rig.Tip);
            rig.Click();
            FrameLoop.Step(30);
            Assert.Equal("Bob", rig.Truck.MonitorTargetName);
            // The radar now sits over Bob's x and z.
            Assert.Equal(new Vector3(40f, 3.636f, 40f), radar.transform.position);
            // The mark keeps the enemy's x and z.
            Assert.Contains(new Vector3(43f, 1.5f, 40f), marks);   // the enemy beside Bob is a red mark

            rig.Aim(new Vector3(-0.722f, 1.153f, -0.5f), new Vector3(-0.722f, 1.153f, -0.12f));
            // The tip shows the current mode, so it reads OFF before the click turns gun camera
            // mode on.
            Assert.Equal("Gun camera (OFF) : [E]", rig.Tip);
            rig.Click();
            Assert.True(rig.Truck.GunCamMode);
            rendered.Clear();
            FrameLoop.Step(30);
            Assert.Contains("GJ_HMMWV_GunCamera", rendered);
            Assert.DoesNotContain("GJ_HMMWV_RadarCamera", rendered);

            // The panel's flash switch, held: an enemy beside the truck is stunned, the seated player is blinded
            // for 4 s, and the switch recharges.
            HUDManager hud = new GameObject("HUD").AddComponent<HUDManager>();
            EnemyAI enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
            // The enemy is placed 4 m beside the truck, within the flash's reach.
            enemy.transform.position = rig.Truck.transform.position + new Vector3(4f, 0f, 0f);
            rig.Aim(new Vector3(-0.644f, 1.153f, -0.5f), new Vector3(-0.644f, 1.153f, -0.12f));
            Assert.Equal("FLASH (stuns everything around) : [Hold E]", rig.Tip);
            rig.Press();
            FrameLoop.Step(130); // a 2 s hold
            rig.Release();
            // The enemy is destroyed before its stun timer is read; the script object can still be
            // read.
            Object.Destroy(enemy.gameObject);
            Assert.True(enemy.stunNormalizedTimer > 0f);
            Assert.StartsWith("Flash: recharging", rig.Tip);
            // Resetting the filter to 0 shows whether the truck writes it back to 1 on the next
            // frame while the player is blind.
            hud.flashFilter = 0f;                      // the HUD fades it; the truck holds it
            FrameLoop.Step();
            Assert.Equal(1f, hud.flashFilter);
            // After 200 more frames the blinding is over, so a reset to 0 is left alone.
            FrameLoop.Step(200);
            hud.flashFilter = 0f;
            FrameLoop.Step();
            Assert.Equal(0f, hud.flashFilter);
            Object.Destroy(hud.gameObject);
        }
        finally
        {
            // Both hooks are removed, so they do not keep recording in later tests.
            RenderPipelineManager.beginCameraRendering -= Seen;
            RenderPipelineManager.endCameraRendering -= Lit;
            Object.Destroy(near.gameObject);
            Object.Destroy(rm.gameObject);
            Object.Destroy(round.mapScreen.mapCamera.gameObject);
            Object.Destroy(round.mapScreen.gameObject);
            Object.Destroy(round.gameObject);
            Object.Destroy(bob.gameObject);
            FrameLoop.Step();
        }
    }
}
