using System;
using Xunit;
using static Tests.Play;

namespace Tests;

/// <summary>The movement addon, played in the game stand-in.</summary>
public class MovementTests
{
    const string SlideDash = "wait 10;key down LShift;key down W;wait 40;key tap C;wait 5;key up W;key up LShift;wait 30;" +
        // A tap dashes; held too long, or with Tab, it does not. Then the keys are let go.
        "key down W;wait 20;key tap LAlt;wait 5;key down LAlt;wait 30;key up LAlt;wait 3;key down LAlt;key tap Tab;wait 3;key up LAlt;wait 20;" +
        // Tab opened the menu; it closes again before the keys are let go.
        "key tap Tab;wait 40;key up W;wait 3;show rig";
    // Facing the ledge on the left, 0.9 m from it, jump held.
    const string Mantle = "wait 10;mouse -1125 0;wait 30;key down W;wait 40;key up W;wait 20;key down Space;wait 30;key up Space;wait 60;show rig";
    // The pistol holstered and drawn again.
    const string Fling = "wait 10;mouse 221 333;wait 5;key tap F;wait 60;mouse -221 -333;wait 30;key tap 1;wait 60;show rig;key tap 1;wait 40;show rig";

    static string[] Rigs(string o) => Array.FindAll(o.Split('\n'), l => l.StartsWith("rig pos"));

    [Fact]
    public void MovementAddon_SlideDashMantle_PlantedFeet_FlingDamped_AndNoneOfItWhenOff()
    {
        var o = Run(SlideDash);
        Assert.Contains("[FlatPlayer] slide", o);
        Assert.Single(Array.FindAll(o.Split('\n'), l => l.Contains("[FlatPlayer] dash")));
        // Let go of the keys, the body stands still at once.
        Assert.Equal((0f, 0f, 0f), Vec(Line(o, "rig pos"), "v"));
        var m = Run(Mantle);
        Assert.Contains("mantle onto Ledge", m);
        Assert.Equal(1.5f, Vec(Line(m, "rig pos"), "pos").y, 1);
        var f = Rigs(Run(Fling));
        Assert.True(Math.Abs(Vec(f[1], "pos").x - Vec(f[0], "pos").x) < 0.3f, f[0] + "\n" + f[1]);

        var prefs = "[FlatPlayer]\nMovementAddon = false\n";
        var off = RunIn(Dir(prefs), SlideDash);
        Assert.DoesNotContain("[FlatPlayer] slide", off);
        Assert.DoesNotContain("[FlatPlayer] dash", off);
        Assert.NotEqual((0f, 0f, 0f), Vec(Line(off, "rig pos"), "v"));
        Assert.DoesNotContain("mantle", RunIn(Dir(prefs), Mantle));
        var g = Rigs(RunIn(Dir(prefs), Fling));
        Assert.True(Vec(g[1], "pos").x - Vec(g[0], "pos").x > 1f, g[0] + "\n" + g[1]);
    }
}
