/*
 * Reads one XInput controller through whichever XInput DLL loads, at most once per frame. It turns
 * the raw state into deadzoned sticks, 0–1 triggers and a D-pad vector. It keeps current and
 * previous button masks so Pressed, RawPressed and the trigger edges can detect transitions. When
 * no pad is known, it rescans slots 0–3 every two seconds. DriveMask and Combo hide some buttons
 * from Held and Pressed, but the Raw accessors still see them.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace FlatPlayer;

public static class GP
{
    /// <summary>
    /// Field order and sequential layout must match the native state that XInputGetState writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct State
    {
        public uint Packet; public ushort Buttons;
        public byte LT, RT; public short LX, LY, RX, RY;
    }
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")] static extern int Get14(int i, out State s);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")] static extern int Get910(int i, out State s);

    public const ushort Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008;
    public const ushort Start = 0x0010, Back = 0x0020, LS = 0x0040, RS = 0x0080;
    public const ushort LB = 0x0100, RB = 0x0200, A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000;

    static ushort _now, _prev;
    /// <summary>
    /// The last frame polled. It stops a second call in the same frame from copying _now into _prev
    /// and losing edges.
    /// </summary>
    static int _frame = -1;
    static float _retry;
    static bool _dllMissing;
    /// <summary>
    /// -1 means no controller slot is known.
    /// </summary>
    static int _pad = -1;
    static bool _use14 = true;

    public static bool Connected { get; private set; }
    public static Vector2 LStick { get; private set; }
    public static Vector2 RStick { get; private set; }
    public static float LT { get; private set; }
    public static float RT { get; private set; }
    public static bool Active { get; set; }
    static float _pLT, _pRT;

    public static void Poll(bool focused)
    {
        // Inputs are cleared each frame, so a skipped frame reads as no input.
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        _prev = _now; _pLT = LT; _pRT = RT;
        _now = 0; LStick = RStick = DPad = Vector2.zero; LT = RT = 0f;
        // Raw state is zeroed too, so buttons held before losing focus or the pad don't stay held.
        _rawPrev = _rawNow; _rawNow = 0; RawRT = 0f; Combo = false;
        if (!Prefs.Controller.Value) { Connected = false; return; }
        if (_dllMissing) return;

        State s;
        // _retry starts at 0, so the first poll scans at once. After a disconnect, _retry still
        // holds its last value, so the rescan waits about two seconds.
        if (_pad < 0)
        {
            _retry -= Time.unscaledDeltaTime;
            if (_retry > 0f) { Connected = false; return; }
            _retry = 2f;
            for (int i = 0; i < 4 && _pad < 0; i++) if (Read(i, out s)) _pad = i;
            if (_pad < 0) { Connected = false; return; }
            Log.Msg($"[FlatPlayer] controller found (slot {_pad + 1})");
        }
        if (!Read(_pad, out s)) { _pad = -1; Connected = false; Log.Msg("[FlatPlayer] controller disconnected"); return; }
        Connected = true;
        // When unfocused, the pad stays Connected but all inputs read zero.
        if (!focused) return;

        _now = s.Buttons;
        LStick = Stick(s.LX, s.LY, 0.24f);
        RStick = Stick(s.RX, s.RY, 0.20f);
        LT = s.LT / 255f; RT = s.RT / 255f;
        // DPad is built before DriveMask clears the D-pad bits, so it still reports them.
        DPad = new Vector2(((_now & Right) != 0 ? 1f : 0f) - ((_now & Left) != 0 ? 1f : 0f),
                           ((_now & Up) != 0 ? 1f : 0f) - ((_now & Down) != 0 ? 1f : 0f));
        if (DriveMask) _now = (ushort)(_now & ~(Up | Down | Left | Right));
        // Raw values are taken before the combo mask.
        _rawNow = _now; RawRT = RT;

        Combo = ComboEnabled;
        if (Combo)
        {
            // Down, A, Start, Back and the stick clicks stay visible.
            _now = (ushort)(_now & ~(Y | X | B | LB | RB | Up | Left | Right));
            RT = LT = 0f;
        }

        // Sets Active but never clears it.
        if (_now != 0 || LStick != Vector2.zero || RStick != Vector2.zero || LT > 0.2f || RT > 0.2f) Active = true;
    }

    // Falls back to xinput9_1_0 when xinput1_4 can't be loaded.
    static bool Read(int i, out State s)
    {
        s = default;
        // XInputGetState returns 0 on success.
        try { return (_use14 ? Get14(i, out s) : Get910(i, out s)) == 0; }
        catch (System.DllNotFoundException)
        { if (_use14) { _use14 = false; return Read(i, out s); } _dllMissing = true; return false; }
    }
    // Radial deadzone, rescaled to the remaining travel.
    static Vector2 Stick(short x, short y, float dead)
    {
        var v = new Vector2(x / 32767f, y / 32767f);
        float m = v.magnitude;
        if (m < dead) return Vector2.zero;
        // With dead 0.24 and magnitude 0.62, the result is (0.62 − 0.24) / 0.76 = 0.5, in the same
        // direction.
        return v / m * Mathf.Clamp01((m - dead) / (1f - dead));
    }

    public static string Raw => $"pad{_pad + 1} btn 0x{_now:X4} L{LStick} R{RStick} LT{LT:0.00} RT{RT:0.00}";
    public static bool Held(ushort b) => (_now & b) != 0;
    public static bool Pressed(ushort b) => (_now & b) != 0 && (_prev & b) == 0;
    /// <summary>
    /// RT uses a 0.5 threshold, LT uses 0.4. Both are true only on the frame the threshold is
    /// crossed.
    /// </summary>
    public static bool RTPressed => RT > 0.5f && _pRT <= 0.5f;
    public static bool LTPressed => LT > 0.4f && _pLT <= 0.4f;

    // While the combo is on, most buttons are masked and the triggers read zero.
    public static bool Combo;
    public static bool ComboEnabled;
    public static Vector2 DPad { get; private set; }
    public static float RawRT { get; private set; }

    public static bool DriveMask;
    static ushort _rawNow, _rawPrev;
    public static bool RawHeld(ushort b) => (_rawNow & b) != 0;
    public static bool RawPressed(ushort b) => (_rawNow & b) != 0 && (_rawPrev & b) == 0;
}

/// Pad buttons by name, as the Goku controls read them raw.
public static class GamepadButton
{
    public const ushort LeftThumb = GP.LS, RightThumb = GP.RS, A = GP.A, B = GP.B, X = GP.X, Y = GP.Y;
    public const ushort LeftShoulder = GP.LB, RightShoulder = GP.RB, DPadRight = GP.Right, DPadDown = GP.Down;
}
