// The keyboard, mouse and pad stand-in (stubs/Native/input.c) as the game feeds it, and the mapping
// that makes the mod's user32.dll and xinput1_4.dll imports land on it.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Game;

public static class Native
{
    const string Lib = "flatinput";
    static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "libinput.so");

    /// <summary>Points the assembly's user32.dll and xinput1_4.dll imports (and this class's) at the C stand-in.</summary>
    public static void Map(Assembly asm)
    {
        try
        {
            NativeLibrary.SetDllImportResolver(asm, (name, _, _) =>
                name is "user32.dll" or "xinput1_4.dll" or Lib ? NativeLibrary.Load(Path) : IntPtr.Zero);
        }
        catch (InvalidOperationException) { } // already mapped
    }

    static Native() => Map(typeof(Native).Assembly);

    [DllImport(Lib)] public static extern void stub_key(int vk, int down);
    [DllImport(Lib)] public static extern void stub_mouse_move(int dx, int dy);
    [DllImport(Lib)] public static extern void stub_cursor(out int x, out int y);
    [DllImport(Lib)] public static extern void stub_focus(int on);
    [DllImport(Lib)] public static extern int stub_show_count();
    [DllImport(Lib)] public static extern void stub_pad_plug(int slot);
    [DllImport(Lib)] public static extern void stub_pad_buttons(int mask);
    [DllImport(Lib)] public static extern void stub_pad_sticks(int lx, int ly, int rx, int ry);
    [DllImport(Lib)] public static extern void stub_pad_triggers(int lt, int rt);
}
