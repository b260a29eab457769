using ELNEVEX.MilitaryTruck;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class GunTests
{
    [Fact]
    public void HatchOpensTurretTraversesWithinLimitsFiringHeatsLocksOutAndHitsEnemyOrPlayer()
    {
        Host.Load();
        StartOfRound round = new GameObject("Round").AddComponent<StartOfRound>();
        GameObject foe = new GameObject("Enemy");
        PlayerControllerB victim = new GameObject("Victim").AddComponent<PlayerControllerB>();
        NetworkManager host = NetworkManager.CreatePeer("host"), client = NetworkManager.CreatePeer("c1");
        ButtonControl trigger = Mouse.current.leftButton;
        InputAction move = InputSystem.actions.FindAction("Move");
        float scale = Plugin.GunDamageScale.Value, traverse = Plugin.GunTraverse.Value;
        Turret turret = new GameObject("Turret").AddComponent<Turret>();   // the game's turret lends its firing loop
        turret.firingSFX = AudioClip.Create("loop", 8000, 1, 8000, false);
        turret.turretDeactivate = AudioClip.Create("tail", 8000, 1, 8000, false);
        try
        {
            using CabRig rig = new CabRig(round: round);
            TruckController t = rig.Truck;
            // From the driver's seat: the handle opens the roof hatch, then the player stands up in it.
            rig.BoardDriver();
            rig.AimAtPart("Ctrl_HatchHandle", new Vector3(0f, -0.07f, 0f));
            Assert.Equal("Open roof hatch : [E]", rig.Tip);
            rig.Click();
            Assert.True(t.HatchOpen);
            rig.Aim(Vector3.zero, new Vector3(0f, 1.58f, -0.085f));
            Assert.Equal("Stand up in the hatch : [E]", rig.Tip);
            rig.Click();
            rig.Cam.transform.localRotation = Quaternion.identity; // looking along the body, as the game's camera does
            FrameLoop.Step(60);
            Assert.Same(rig.Player, t.SeatOccupant(4));

            // An enemy ahead. Config scale 3: each 0.35 round adds 1.05 to its damage.
            foe.transform.position = new Vector3(0f, 2.5f, 20f);
            foe.AddComponent<BoxCollider>().size = new Vector3(2f, 5f, 1f);
            EnemyAI ai = foe.AddComponent<EnemyAI>();
            ai.enemyHP = 200;
            foe.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            Plugin.GunDamageScale.Value = 3f;
            trigger.Press();
            FrameLoop.Step(45);                                   // 0.9 s at one round per 0.125 s: 8 rounds
            Assert.Equal(8f / 60f, t.GunHeat, 4);
            Assert.Equal(192, ai.enemyHP);
            // Firing shows tracers, the muzzle flash and flying brass, and plays the turret's loop.
            Transform gunT = rig.Part("Turret_Gun");
            Assert.Contains(t.GetComponentsInChildren<LineRenderer>(), l => l.name == "GJ_Tracer" && l.enabled);
            Assert.Contains(gunT.Find("GJ_MuzzleFlash").GetComponentsInChildren<Renderer>(), r => r.name == "Flash" && r.enabled);
            Assert.True(GameObject.Find("GJ_Casing").activeSelf);
            Assert.Contains(gunT.GetComponents<AudioSource>(), a => a.clip == turret.firingSFX && a.isPlaying);
            FrameLoop.StepUntil(() => t.GunOverheated, 1000);
            float lockedAt = Time.time;
            Assert.Equal(1f, t.GunHeat);                          // 60 rounds
            int hp = ai.enemyHP;
            Assert.InRange(200 - hp, 63, 64);                     // 60 x 1.05, carried in floats
            FrameLoop.Step(50);                                   // still held: locked out, cooling
            Assert.True(t.GunOverheated);
            Assert.Equal(hp, ai.enemyHP);
            FrameLoop.StepUntil(() => !t.GunOverheated, 200);     // 3 s to cool all the way
            Assert.InRange(Time.time - lockedAt, 3f, 3.1f);
            FrameLoop.Step();
            Assert.Equal(hp - 1, ai.enemyHP);                     // fires again
            trigger.Release();
            FrameLoop.Step();                                     // the loop stops and its tail rings out
            Assert.Contains(gunT.GetComponents<AudioSource>(), a => a.clip == turret.firingSFX && !a.isPlaying);
            Assert.Contains(gunT.GetComponents<AudioSource>(), a => a.PlayedOneShots.Exists(o => o.clip == turret.turretDeactivate));
            Object.Destroy(foe);

            // A/D turn the ring up to its 90-degree limit; W/S pitch the view down to its 22-degree limit.
            move.Value = new Vector2(1f, -1f);
            FrameLoop.Step(150);
            move.Value = Vector2.zero;
            FrameLoop.Step();
            Assert.Equal(90f, t.GunYawTwist.eulerAngles.y, 2);
            Assert.Equal(22f, rig.Cam.transform.localEulerAngles.x, 2);
            Assert.True(rig.Part("Turret_Gun").forward.x > 0.9f);

            // Another player in the line of fire: the shot goes to his machine, which applies the damage.
            host.StartHost();
            client.StartClient();
            NetworkManager.Singleton = client;
            FrameLoop.Step();
            NetworkManager.Singleton = host;
            FrameLoop.Step();
            NetworkManager.DeliverImmediately = false;
            Vector3 gun = rig.Part("Turret_Gun").position, dir = (t.GunAimPoint - gun).normalized;
            victim.transform.position = gun + dir * ((gun.y - 1.2f) / -dir.y) - Vector3.up * 1.2f;
            victim.isPlayerControlled = true;
            victim.playerClientId = client.LocalClientId;
            round.allPlayerScripts = new[] { rig.Player, victim };
            trigger.Press();
            FrameLoop.Step();
            trigger.Release();
            FrameLoop.Step();
            Assert.Equal(100, victim.health);
            GameNetworkManager.Instance.localPlayerController = victim;
            NetworkManager.DeliverPending();
            GameNetworkManager.Instance.localPlayerController = rig.Player;
            Assert.Equal(100 - 5 * 3, victim.health);

            // At a 180-degree traverse the ring turns on past the rear: 90 + 2 s at 70 degrees a second.
            Plugin.GunTraverse.Value = 180f;
            move.Value = new Vector2(1f, 0f);
            FrameLoop.Step(100);
            move.Value = Vector2.zero;
            FrameLoop.Step();
            Assert.Equal(230f, t.GunYawTwist.eulerAngles.y, 0);

            // Interact takes the gunner back down to his seat; the handle then closes the hatch.
            rig.Click();
            FrameLoop.Step(60);
            Assert.Same(rig.Player, t.Driver);
            rig.AimAtPart("Ctrl_HatchHandle", new Vector3(0f, -0.07f, 0f));
            Assert.Equal("Close roof hatch : [E]", rig.Tip);
            rig.Click();
            Assert.False(t.HatchOpen);
        }
        finally
        {
            trigger.Release();
            move.Value = Vector2.zero;
            Plugin.GunDamageScale.Value = scale;
            Plugin.GunTraverse.Value = traverse;
            NetworkManager.ResetAll();
            Object.Destroy(host.gameObject);
            Object.Destroy(client.gameObject);
            Object.Destroy(round.gameObject);
            Object.Destroy(foe);
            Object.Destroy(victim.gameObject);
            Object.Destroy(turret.gameObject);
            FrameLoop.Step(2);
        }
    }
}
