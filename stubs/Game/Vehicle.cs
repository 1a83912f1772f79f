// The game stand-in's vehicle: a body with a driver's seat (with a steering wheel on a hinge) and a
// passenger seat. The driver's throttle is the seated rig's right stick; the wheel's angle steers.
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Game;

public class Kart : MonoBehaviour
{
    public Seat Driver, Passenger;
    public HingeJoint Wheel;
    public float Speed;

    public static GameObject Build(Vector3 pos, Quaternion rot)
    {
        var go = Level.Make("Go Kart", null, pos, rot);
        go.AddComponent<MarrowEntity>();
        var rb = go.AddComponent<Rigidbody>(); rb.mass = 150f; rb.isKinematic = true;
        var c = go.AddComponent<BoxCollider>(); c.size = new Vector3(1.2f, 0.5f, 2f); c.center = new Vector3(0, 0.25f, 0);
        var k = go.AddComponent<Kart>();
        k.Driver = Level.Make("Seat Driver", go.transform, new Vector3(-0.3f, 0.3f, 0f)).AddComponent<Seat>();
        k.Passenger = Level.Make("Seat Passenger", go.transform, new Vector3(0.3f, 0.3f, 0f)).AddComponent<Seat>();
        foreach (var s in new[] { k.Driver, k.Passenger })
        {
            var sc = s.gameObject.AddComponent<BoxCollider>(); sc.size = new Vector3(0.45f, 0.5f, 0.45f); sc.center = new Vector3(0, 0.25f, 0);
        }
        var wheel = Level.Make("SteeringWheel", k.Driver.transform, new Vector3(0, 0.5f, 0.45f), Quaternion.Euler(-60, 0, 0));
        var wb = wheel.AddComponent<Rigidbody>(); wb.isKinematic = true; wb.mass = 2f;
        k.Wheel = wheel.AddComponent<HingeJoint>();
        k.Wheel.connectedBody = rb; k.Wheel.axis = Vector3.forward;
        k.Wheel.limits = new JointLimits { min = -180f, max = 180f };
        return go;
    }

    /// <summary>The hinge eases to its spring's target; the kart drives on the driver's throttle and wheel.</summary>
    public void Step(float throttle, float dt)
    {
        if (Wheel.useSpring)
        {
            float target = Mathf.Clamp(Wheel.spring.targetPosition, Wheel.limits.min, Wheel.limits.max);
            Wheel.angle = Mathf.MoveTowards(Wheel.angle, target, 360f * dt);
            Wheel.transform.localRotation = Quaternion.Euler(-60, 0, 0) * Quaternion.AngleAxis(-Wheel.angle, Vector3.forward);
        }
        Speed = Mathf.MoveTowards(Speed, throttle * 8f, 6f * dt);
        // Turning right for a positive wheel angle, faster the faster it goes.
        transform.rotation = Quaternion.Euler(0, Wheel.angle / 90f * 60f * dt * Mathf.Clamp(Speed / 4f, -1f, 1f), 0) * transform.rotation;
        transform.position += transform.forward * Speed * dt;
        GetComponent<Rigidbody>().velocity = transform.forward * Speed;
    }
}
