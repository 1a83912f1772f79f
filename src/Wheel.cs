using Il2CppSLZ.Marrow;

namespace FlatPlayer;

/// <summary>Hold Q (pad RB) for a wheel of the holsters; release to draw the one picked.</summary>
public static class Wheel
{
    public static bool Open => false;
    public static void Draw() { }
    public static bool Update(RigManager rig, ref bool holdR, ref float grabWait) => false;
}
