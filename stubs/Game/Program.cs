// The game stand-in's start: loads the mods as the loader does, starts the game, builds the test
// level and runs frames at 60 per second, reading one command a line from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Game;

public static class Program
{
    public static readonly List<MelonMod> Mods = new();
    static readonly ConcurrentQueue<string> _lines = new();
    static volatile bool _eof;
    public static bool Quit;
    public static int WaitFrames;

    public static int Main(string[] args)
    {
        // Dots in numbers, whatever the machine's language.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        bool fast = args.Contains("--fast");
        Load(!args.Contains("--no-bonelib"), !args.Contains("--no-fusion"));
        World.Start(new Options(args));

        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) _lines.Enqueue(l);
            _eof = true;
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        long frames = 0;
        while (!Quit)
        {
            if (WaitFrames == 0)
            {
                if (_lines.TryDequeue(out var line)) { Commands.Run(line); continue; }
                if (_eof) break;
                // Fast runs only advance on wait; real time runs on regardless.
                if (fast) { Thread.Sleep(1); continue; }
            }
            World.Frame();
            if (WaitFrames > 0) WaitFrames--;
            frames++;
            if (!fast)
            {
                var ahead = frames * 1000 / 60 - clock.ElapsedMilliseconds;
                if (ahead > 0) Thread.Sleep((int)ahead);
            }
        }
        MelonPreferences.Save();
        return 0;
    }

    /// <summary>What the loader does: load each mod assembly, apply its patches, create its mod and start it.</summary>
    static void Load(bool boneLib, bool fusion)
    {
        var names = new List<string>();
        if (boneLib) names.Add("BoneLib");
        if (fusion) names.Add("LabFusion");
        names.Add("FlatPlayer");
        foreach (var n in names)
        {
            var asm = Assembly.Load(n);
            Native.Map(asm);
            new Harmony(n).PatchAll(asm);
            var mod = MelonMod.Create(asm);
            if (mod == null) continue;
            MelonLogger.Msg($"[loader] {mod.Info.Name} {mod.Info.Version} by {mod.Info.Author}");
            Mods.Add(mod);
        }
        foreach (var m in Mods) m.OnInitializeMelon();
        // The loader writes the preferences once every mod has created its own.
        MelonPreferences.Save();
    }
}

public class Options
{
    public readonly bool Snap, NoPallet;
    public Options(string[] args) { Snap = args.Contains("--snap-turn"); NoPallet = args.Contains("--no-pallet"); }
}
