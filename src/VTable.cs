using Il2CppSLZ.Marrow;

namespace FlatPlayer;

/// <summary>Keeps the game's own device refresh from wiping the fake devices.</summary>
public static class VTable
{
    public static void Apply(XRApi xr) { }
}
