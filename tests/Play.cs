using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests;

/// <summary>Runs the game stand-in with the mod as a player starts it, typing the given commands.</summary>
public static class Play
{
    static readonly string GameDll = Path.Combine(AppContext.BaseDirectory, "Game.dll");

    /// <summary>A fresh folder for the run's UserData; prefs, if given, is the saved preferences file.</summary>
    public static string Dir(string prefs = null)
    {
        var d = Path.Combine(Path.GetTempPath(), "flatplayer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(d, "UserData"));
        if (prefs != null) File.WriteAllText(Path.Combine(d, "UserData", "MelonPreferences.cfg"), prefs);
        return d;
    }

    public static string Run(string script, params string[] args) => RunIn(Dir(), script, args);

    public static string RunIn(string dir, string script, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(GameDll);
        psi.ArgumentList.Add("--fast");
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        p.StandardInput.Write(script.Replace(";", "\n") + "\nquit\n");
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120_000)) { p.Kill(); throw new TimeoutException(output); }
        return output + err.Result;
    }

    /// <summary>The last line that starts with the prefix.</summary>
    public static string Line(string output, string prefix) =>
        output.Split('\n').Select(l => l.TrimEnd('\r')).LastOrDefault(l => l.StartsWith(prefix)) ?? throw new Exception($"no '{prefix}' line in:\n{output}");

    /// <summary>Every line that starts with the prefix, in order.</summary>
    public static string[] Lines(string output, string prefix) => output.Split('\n').Where(l => l.StartsWith(prefix)).ToArray();

    /// <summary>The number after a word in a line: "fov 90.0" gives 90.</summary>
    public static float After(string line, string word)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int i = Array.IndexOf(parts, word);
        return float.Parse(parts[i + 1].Trim('(', ')', ','), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The vector after a word: "pos (1.00, 2.00, 3.00)".</summary>
    public static (float x, float y, float z) Vec(string line, string word)
    {
        int i = line.IndexOf(word + " (", StringComparison.Ordinal);
        var inner = line.Substring(i + word.Length + 2, line.IndexOf(')', i) - i - word.Length - 2).Split(',');
        float P(int k) => float.Parse(inner[k], System.Globalization.CultureInfo.InvariantCulture);
        return (P(0), P(1), inner.Length > 2 ? P(2) : 0f);
    }
}
