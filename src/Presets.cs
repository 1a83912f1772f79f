/*
 * Records the chosen preset in preferences and saves them. It then switches the Goku mode and
 * music accordingly and queues an on-screen notice. DrawMessage must be called each GUI pass to
 * show that notice for about 2.5 seconds of unscaled time.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer;

public static class Presets
{
    public static bool Goku => false;

    public static void Set(string name)
    {
        name = "Default";
        Prefs.Preset.Value = name;
        MelonLoader.MelonPreferences.Save();
        if (name != "Goku") { FlatPlayer.Goku.Off(); Sounds.StopMusic(); }
        else { GokuAvatars.Wear(FlatPlayer.Goku.Form); FlatPlayer.Goku.RetryAvatar(); }
        Show("Preset: " + name);
        Log.Msg("[FlatPlayer] preset " + name);
    }

    static string _msg; static float _msgT;
    /// <summary>
    /// Resets the timer, so a new message replaces the current one.
    /// </summary>
    public static void Show(string s) { _msg = s; _msgT = 2.5f; }
    public static void DrawMessage()
    {
        if (_msgT <= 0f) return;
        // The last pass can draw once after the timer goes negative.
        _msgT -= Time.unscaledDeltaTime;
        Hud.Label(new Rect(0, Screen.height * 0.2f, Screen.width, 40), _msg, 26, Color.white, TextAnchor.MiddleCenter);
    }
}
