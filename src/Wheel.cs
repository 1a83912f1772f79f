using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace FlatPlayer;

/// <summary>
/// Hold Q (pad RB) for a wheel of the holsters; move the mouse or the right stick toward one and
/// release to draw it. Released in the centre, nothing happens.
/// </summary>
public static class Wheel
{
    public static bool Open { get; private set; }
    private const float Radius = 160f;
    // The pointer, in pixels from the wheel's centre, and the holster it points at (-1: none).
    private static Vector2 _at;
    private static int _pick = -1;

    /// <summary>True while the wheel is open and on the frame it is let go, so no other item input acts.</summary>
    public static bool Update(RigManager rig, ref bool holdR, ref float grabWait)
    {
        // Q and RB are withheld while the Goku preset holds the controls.
        if (K.Held('Q') || GP.Held(GP.RB))
        {
            if (!Open) { Open = true; _at = Vector2.zero; _pick = -1; Log.Msg("[FlatPlayer] wheel open"); }
            _at = Vector2.ClampMagnitude(_at + K.Delta, Radius);
            if (GP.RStick.magnitude > 0.5f) _at = GP.RStick * Radius;
            var slots = Slots.All(rig);
            // Past a third of the radius the pointer picks the sector it is in, counted clockwise from the top.
            if (_at.magnitude > Radius / 3f && slots.Length > 0)
            {
                float a = Mathf.Repeat(Mathf.Atan2(_at.x, _at.y) * Mathf.Rad2Deg + 180f / slots.Length, 360f);
                _pick = Mathf.FloorToInt(a / (360f / slots.Length)) % slots.Length;
            }
            return true;
        }
        if (!Open) return false;
        Open = false;
        Log.Msg("[FlatPlayer] wheel: " + (_pick >= 0 ? "holster " + (_pick + 1) : "nothing picked"));
        if (_pick >= 0)
        {
            Flat.ReleaseLeftFromGun();
            Slots.Use(_pick, rig, ref holdR, ref grabWait);
        }
        return true;
    }

    /// <summary>The holsters around a circle with their items' names; the picked one stands out.</summary>
    public static void Draw()
    {
        if (!Open || Flat.Rig == null) return;
        var slots = Slots.All(Flat.Rig);
        float cx = Screen.width / 2f, cy = Screen.height / 2f;
        Hud.Box(new Rect(cx - 4f, cy - 4f, 8f, 8f), new Color(1f, 1f, 1f, 0.8f));
        for (int i = 0; i < slots.Length; i++)
        {
            float a = i * 360f / slots.Length * Mathf.Deg2Rad;
            var w = slots[i]._slottedWeapon;
            string name = w == null ? "empty" : (w.GetComponentInParent<MarrowEntity>()?.name ?? w.name);
            // GUI y runs down the screen, so the top sector sits above the centre.
            var r = new Rect(cx + Mathf.Sin(a) * Radius - 80f, cy - Mathf.Cos(a) * Radius - 15f, 160f, 30f);
            Hud.Box(r, i == _pick ? new Color(1f, 0.75f, 0.2f, 0.6f) : new Color(0f, 0f, 0f, 0.5f));
            Hud.Label(r, $"{i + 1} {name}", 16, Color.white, TextAnchor.MiddleCenter);
        }
    }
}
