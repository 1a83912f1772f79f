using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;

namespace FlatPlayer
{
    /// <summary>Keys and mouse buttons read through Win32, polled once a frame, with the cursor lock.</summary>
    public static class K
    {
        // Virtual key codes.
        public const int Shift = 0xA0;
        /// <summary>
        /// Shift and Ctrl here are the left-hand keys only. The right-hand keys have their own
        /// codes.
        /// </summary>
        public const int Ctrl = 0xA2;
        public const int Space = 0x20;
        public const int Tab = 9;
        public const int Esc = 0x1B;
        /// <summary>
        /// Mouse buttons share the same 256-entry table as keys.
        /// </summary>
        public const int LMB = 1;
        public const int RMB = 2;
        public const int MMB = 4;
        public const int PgUp = 0x21;
        public const int PgDn = 0x22;
        public const int Up = 0x26;
        public const int Down_ = 0x28;

        static Vector2 _delta;
        static Vector2 _pos;
        static bool _locked;
        static bool _hasCenter;
        static POINT _center;

        /// <summary>When set, the keys the game itself acts on are withheld from Held and Down.</summary>
        public static bool Override;

        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h, ref POINT p);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern int ShowCursor(bool show);
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }

        static readonly bool[] _now = new bool[256], _prev = new bool[256];
        // A press that began and ended between two slow frames.
        static readonly bool[] _tap = new bool[256];
        static readonly float[] _lastDown = new float[256];
        static readonly uint _pid = (uint)Process.GetCurrentProcess().Id;
        static int _frame = -1;

        /// <summary>
        /// Mouse buttons, letters and digits that are withheld while Override is set.
        /// </summary>
        static readonly bool[] _goku = Make(LMB, RMB, 'E', 'Q', 'R', 'F', 'G', 'T', 'B', 'M', '1', '2', '3', '4', '5', '6');
        static bool _legacyOk = true;

        /// <summary>
        /// Codes are masked to 0..255 to stay inside the tables.
        /// </summary>
        static bool[] Make(params int[] keys) { var a = new bool[256]; foreach (var k in keys) a[k & 255] = true; return a; }

        /// <summary>Whether the foreground window belongs to this process.</summary>
        public static bool Focused { get; private set; }

        /// <summary>Poll once per frame, before reading any keys.</summary>
        public static void Poll(bool lockMouse)
        {
            // Later calls in the same frame return at once. A second pass would copy _now into
            // _prev again and lose this frame's press edge.
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            var fg = GetForegroundWindow();
            uint pid;
            GetWindowThreadProcessId(fg, out pid);

            // Keys only count while the game's window is in the foreground.
            Focused = pid == _pid;
            for (int vk = 1; vk < 256; vk++)
            {
                short s = GetAsyncKeyState(vk);
                _prev[vk] = _now[vk];
                _now[vk] = Focused && (s & 0x8000) != 0;
                if (_now[vk]) _lastDown[vk] = Time.unscaledTime;
                // Low bit 1 reports a press since the previous query. It counts as a tap only when
                // the key is up in both frames, the frame took over 45 ms, and the key was last
                // seen held more than 0.5 s ago.
                _tap[vk] = Focused && !_now[vk] && !_prev[vk]
                    && (s & 1) != 0
                    && Time.unscaledDeltaTime > 0.045f
                    && Time.unscaledTime - _lastDown[vk] > 0.5f;
            }

            _delta = Vector2.zero;
            // Dropping the centre makes the first locked frame after regaining focus report no
            // motion instead of a jump.
            if (!Focused) { _hasCenter = false; SetLock(false); return; }
            RECT cr; GetClientRect(fg, out cr);
            var origin = new POINT { X = 0, Y = 0 };
            ClientToScreen(fg, ref origin);
            POINT cur; GetCursorPos(out cur);
            // Y is flipped to a bottom-left origin. With a 1080 px client area, a cursor 100 px
            // below the top gives y 980.
            _pos = new Vector2(cur.X - origin.X, (cr.B - cr.T) - (cur.Y - origin.Y));
            var center = new POINT { X = origin.X + (cr.R - cr.L) / 2, Y = origin.Y + (cr.B - cr.T) / 2 };
            if (lockMouse)
            {
                // Motion is measured against the centre set on the last Poll, so the first locked
                // frame gives zero. Y is negated so that moving up is positive.
                if (_hasCenter && _locked) _delta = new Vector2(cur.X - _center.X, -(cur.Y - _center.Y));
                SetCursorPos(center.X, center.Y);
                _center = center; _hasCenter = true;
            }
            SetLock(lockMouse);
        }

        static void SetLock(bool on)
        {
            if (on == _locked) return;
            _locked = on;
            // ShowCursor moves a display counter, and the cursor is hidden while the counter is
            // below zero. The loops push it across zero whatever value it started at.
            if (on) while (ShowCursor(false) >= 0) { } else while (ShowCursor(true) < 0) { }
        }

        /// <summary>Keys the game itself acts on, withheld while Override is set.</summary>
        static bool Blocked(int vk) { return Override && _goku[vk & 255]; }

        /// <summary>Held state, never withheld.</summary>
        public static bool RawHeld(int vk) { return _now[vk & 255]; }
        /// <summary>Pressed this frame, never withheld.</summary>
        public static bool RawDown(int vk) { return (_now[vk & 255] && !_prev[vk & 255]) || _tap[vk & 255]; }

        /// <summary>
        /// Letter keys use the uppercase character codes. Lowercase 'e' (0x65) is the numpad 5
        /// code.
        /// </summary>
        public static bool RawHeld(char c) { return RawHeld((int)char.ToUpperInvariant(c)); }
        public static bool RawDown(char c) { return RawDown((int)char.ToUpperInvariant(c)); }

        public static bool Held(int vk) { return !Blocked(vk) && _now[vk & 255]; }
        /// <summary>True only on the frame the key goes down.</summary>
        public static bool Down(int vk) { return !Blocked(vk) && ((_now[vk & 255] && !_prev[vk & 255]) || _tap[vk & 255]); }
        /// <summary>True only on the frame the key comes up.</summary>
        public static bool Released(int vk) { return !_now[vk & 255] && _prev[vk & 255]; }

        public static bool Held(char c) { return Held((int)char.ToUpperInvariant(c)); }
        public static bool Down(char c) { return Down((int)char.ToUpperInvariant(c)); }

        /// <summary>Left mouse button held, or tapped between two frames.</summary>
        public static bool Lmb { get { return Held(LMB) || (!Blocked(LMB) && _tap[LMB]); } }
        /// <summary>Left mouse button pressed this frame.</summary>
        public static bool LmbDown { get { return Down(LMB); } }
        /// <summary>Right mouse button held.</summary>
        public static bool Rmb { get { return Held(RMB); } }
        /// <summary>Right mouse button pressed this frame.</summary>
        public static bool RmbDown { get { return Down(RMB); } }
        /// <summary>Middle mouse button pressed this frame.</summary>
        public static bool MmbDown { get { return Down(MMB); } }
        /// <summary>Mouse motion since the last Poll while the cursor is locked.</summary>
        public static Vector2 Delta { get { return _delta; } }
        /// <summary>Mouse position inside the window, bottom-left origin.</summary>
        public static Vector2 Pos { get { return _pos; } }
        /// <summary>Whether the legacy scroll axis still answers.</summary>
        public static bool LegacyScroll { get { return _legacyOk; } }
        /// <summary>Mouse wheel from the legacy input, plus page and arrow keys.</summary>
        public static float Scroll
        {
            get
            {
                // The legacy call is dropped for good once it throws.
                float sc = 0f;
                if (_legacyOk) { try { sc = Input.mouseScrollDelta.y; } catch { _legacyOk = false; } }
                // Each held key adds or subtracts 1 per frame, and opposing keys cancel.
                if (Held(PgUp) || Held(Up)) sc += 1f;
                if (Held(PgDn) || Held(Down_)) sc -= 1f;
                return sc;
            }
        }
    }
}
