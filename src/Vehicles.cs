using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer;

/// <summary>Vehicle seats: E in view of a seat sits in it, E again gets out; A / D turn the driver's wheel.</summary>
public static class Vehicles
{
    private static Seat _seat;
    private static HingeJoint _wheel;
    private static int _frame = -1;
    private static bool _answer;
    private static float _traceT;

    /// <summary>The rig is in a seat.</summary>
    public static bool Seated => _seat != null && Flat.Rig != null && _seat.rigManager == Flat.Rig;
    /// <summary>That seat is the driver's: it carries the steering wheel.</summary>
    public static bool Driving => Seated && _wheel != null;
    /// <summary>The frame whose interact press a vehicle used.</summary>
    public static int Consumed = -1;

    /// <summary>Gets out when seated, else sits in the nearest seat along the view within reach; acts once a frame.</summary>
    public static bool TryInteract(RigManager rig, Vector3 eye, Vector3 fwd)
    {
        // The same press reaches here from the left hand and from Update: the second call repeats the first's answer.
        if (_frame == Time.frameCount) return _answer;
        _frame = Time.frameCount;
        return _answer = Interact(rig, eye, fwd);
    }

    private static bool Interact(RigManager rig, Vector3 eye, Vector3 fwd)
    {
        if (rig == null) return false;
        if (Seated)
        {
            _seat.EgressRig(true);
            Log.Msg("[FlatPlayer] vehicle: got out of " + _seat.name);
            _seat = null; _wheel = null;
            return true;
        }
        Seat best = null;
        float bestD = Prefs.Reach.Value + 0.5f;
        foreach (var s in Object.FindObjectsOfType<Seat>())
        {
            if (s == null || s.rigManager != null) continue;
            var to = s.transform.position - eye;
            // Along the view: within 30 degrees of it.
            if (to.magnitude < bestD && Vector3.Angle(fwd, to) < 30f) { bestD = to.magnitude; best = s; }
        }
        if (best == null) return false;
        best.IngressRig(rig);
        _seat = best;
        _wheel = best.GetComponentInChildren<HingeJoint>();
        Log.Msg($"[FlatPlayer] vehicle: sat in {best.name}{(_wheel != null ? " (driving)" : "")}");
        return true;
    }

    /// <summary>Turns the steering wheel toward steer × VehicleSteerAngle degrees through its hinge.</summary>
    public static void Drive(float steer, float dt)
    {
        if (!Driving) return;
        var spring = _wheel.spring;
        spring.targetPosition = steer * Prefs.SteerAngle.Value * (Prefs.SteerInvert.Value ? -1f : 1f);
        spring.spring = 1000f;
        spring.damper = 50f;
        _wheel.spring = spring;
        _wheel.useSpring = true;
    }

    /// <summary>With DebugLog, once a second: the seat, wheel angle and speed.</summary>
    public static void Trace(float dt)
    {
        if (!Prefs.Debug.Value || !Seated || (_traceT -= dt) > 0f) return;
        _traceT = 1f;
        var rb = _seat.GetComponentInParent<Rigidbody>();
        Log.Msg($"[FlatPlayer] vehicle: {_seat.name} wheel {(_wheel != null ? _wheel.angle : 0f):0} speed {(rb != null ? rb.velocity.magnitude : 0f):0.0} m/s");
    }

    public static void OnScene() { _seat = null; _wheel = null; }
}
