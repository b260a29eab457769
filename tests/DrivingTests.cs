using ELNEVEX.MilitaryTruck;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class DrivingTests
{
    [Fact]
    public void MoveSteersShiftsAndDrivesTheWheelsParkHoldsAndJumpHops()
    {
        var s = new PlayerTruckScene();
        bool auto = Plugin.AutoGearbox.Value;
        Plugin.AutoGearbox.Value = true; // pedal shifting: the pedal picks Drive or Reverse
        try
        {
            TruckController t = s.Truck;
            s.Rig.BoardDriver();
            Assert.Same(s.Player, t.Driver);
            WheelCollider[] wheels = t.GetComponentsInChildren<WheelCollider>();

            // Engine off: the park hold keeps the truck still whatever the pedal says.
            s.SetMove(new Vector2(0f, -1f));
            FrameLoop.Step(50);
            Assert.All(wheels, w => Assert.True(w.brakeTorque >= 1e6f));
            Assert.True(t.GetComponent<Rigidbody>().velocity.magnitude < 0.5f);

            // Engine on (key to RUN, wait out the WAIT lamp, START), then full right and forward.
            s.SetMove(Vector2.zero);
            s.Rig.StartEngine();
            Assert.True(t.EngineOn);
            s.SetMove(new Vector2(1f, 1f));
            FrameLoop.Step(10);
            Assert.Equal("D", t.GearName);
            Assert.True(wheels[0].steerAngle > 0f);
            Assert.Contains(wheels, w => w.motorTorque > 0f && w.brakeTorque == 0f);
            Vector3 start = t.transform.position;
            FrameLoop.Step(100);
            Assert.True(Vector3.Distance(start, t.transform.position) > 1f);

            // Jump starts a hop: the truck rises.
            s.SetMove(Vector2.zero);
            float y = t.transform.position.y;
            InputSystem.actions.FindAction("Jump").Button.Press();
            FrameLoop.Step(20);
            Assert.True(t.transform.position.y > y + 0.2f);

            // Rolled 25 degrees onto its side, the upright torques bring it back towards level.
            InputSystem.actions.FindAction("Jump").Button.Release();
            FrameLoop.Step(100);
            Rigidbody rb = t.GetComponent<Rigidbody>();
            rb.rotation = t.transform.rotation * Quaternion.Euler(0f, 0f, 25f);
            t.transform.rotation = rb.rotation;
            FrameLoop.Step(100);
            Assert.True(Vector3.Angle(t.transform.up, Vector3.up) < 10f, $"still tilted {Vector3.Angle(t.transform.up, Vector3.up)}");
        }
        finally { s.Dispose(); Plugin.AutoGearbox.Value = auto; }
    }
}
