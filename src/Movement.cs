using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer;

/// <summary>Slide, dash and mantle (MovementAddon).</summary>
public static class Movement
{
    public static bool Sliding => false;
    /// <summary>Seconds since the body was last pushed on purpose.</summary>
    public static float SincePush = 9f;

    public static void Update(RigManager rig, float dt, Vector3 move, Vector3 forward, bool sprint, bool down, bool dash, bool jumpHeld) { }
}

/// <summary>Keeps the feet planted while there is no movement input.</summary>
public static class Plant
{
    public static bool On => false;
    public static Vector3 LastPush;
    public static void Update(RigManager rig, float dt, bool resist) { }
}

/// <summary>Damps sudden speed that a held or holstered item gives the body.</summary>
public static class AntiFling
{
    public static void Guard(float seconds) { }
    public static void Cancel() { }
    public static List<Rigidbody> Bodies(RigManager rig) => new();
}
