using HarmonyLib;
using Il2CppSLZ.Bonelab;
using UnityEngine;

namespace FlatPlayer;

/// <summary>Keeps the game's menu open until you pick something or close it yourself (MenuLock).</summary>
public static class MenuLock
{
    /// <summary>How many of the game's own closes were refused.</summary>
    public static int Blocked;
    private static float _until = -1f;

    /// <summary>Lets the menu close during the next seconds: a pick, or a close of your own.</summary>
    public static void Allow(float seconds) => _until = Mathf.Max(_until, Time.unscaledTime + seconds);

    /// <summary>False refuses the close.</summary>
    internal static bool Let()
    {
        if (!Prefs.On || !Prefs.MenuLock.Value || Time.unscaledTime <= _until) return true;
        Blocked++;
        return false;
    }
}

[HarmonyPatch(typeof(PopUpMenuView), nameof(PopUpMenuView.Deactivate))]
internal static class MenuLockPatch
{
    private static bool Prefix() => MenuLock.Let();
}
