using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer;

/// <summary>Vehicle seats: getting in and out, and steering the driver's wheel.</summary>
public static class Vehicles
{
    public static bool Seated => false;
    public static bool Driving => false;
    /// <summary>The frame whose interact press a vehicle used.</summary>
    public static int Consumed = -1;

    public static bool TryInteract(RigManager rig, Vector3 eye, Vector3 fwd) => false;
    public static void Drive(float steer, float dt) { }
    public static void Trace(float dt) { }
    public static void OnScene() { }
}
