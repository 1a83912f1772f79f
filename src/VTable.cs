using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow;

namespace FlatPlayer;

/// <summary>
/// With no headset the runtime's device refresh zeroes the devices and marks them disconnected, wiping
/// the fake values before the rig reads them. Each device class's refresh is patched once to leave the
/// device as written while flat mode is on.
/// </summary>
public static class VTable
{
    private static readonly HashSet<System.Type> _done = new();
    private static Harmony _harmony;

    public static void Apply(XRApi xr)
    {
        foreach (XRDevice d in new XRDevice[] { xr.HMD, xr.LeftController, xr.RightController })
        {
            if (d == null || !_done.Add(d.GetType())) continue;
            // Harmony patches the class that declares the body the slot points at.
            var refresh = AccessTools.Method(d.GetType(), nameof(XRDevice.Refresh));
            if (refresh == null) continue;
            refresh = AccessTools.DeclaredMethod(refresh.DeclaringType, nameof(XRDevice.Refresh));
            _harmony ??= new Harmony("FlatPlayer.VTable");
            _harmony.Patch(refresh, prefix: new HarmonyMethod(typeof(VTable), nameof(Keep)));
            Log.Msg($"[FlatPlayer] {d.GetType().Name}: device refresh keeps the fake values");
        }
    }

    // Skips the runtime's refresh while flat mode is on.
    private static bool Keep() => !Prefs.On;
}
