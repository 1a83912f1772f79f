using Xunit;
using static Tests.Play;

namespace Tests;

/// <summary>The rules the hands rest on.</summary>
public class HandsRuleTests
{
    const string TakePistol = "wait 10;mouse 221 333;wait 5;key tap F;wait 60;mouse -221 -333;wait 30;";

    [Fact]
    public void AimAssist_LowGripsGetAWiderConeAndABonusWhenLookingDown()
    {
        // 40 degrees right: level, the pistol is nearer the aim; looking 45 degrees down, the box on the floor wins.
        Assert.Contains("grabbed Pistol", Run("wait 10;mouse 500 0;wait 3;key tap F;wait 30"));
        Assert.Contains("grabbed Light Box", Run("wait 10;mouse 500 563;wait 3;key tap F;wait 30"));
    }

    [Fact]
    public void EmptyRightHand_StaysAtTheSideWhileWalkingSprintingAndTurning_AndStillEases()
    {
        var o = Run("wait 30;show devices;key down W;wait 60;show devices;key down LShift;wait 2;show devices;wait 60;show devices;mouse 800 0;wait 3;show devices");
        var right = Lines(o, "right read");
        // In the tracking space the hand keeps beside the body instead of trailing behind it.
        foreach (var l in right) Assert.InRange(Vec(l, "pos").z, -0.1f, 0.25f);
        // Two frames into the sprint the hand is still on its way to the sprinting pose.
        Assert.True(Vec(right[2], "rot").x > Vec(right[3], "rot").x + 40f, right[2] + " / " + right[3]);
    }

    [Fact]
    public void Lighten_HeldGunIsAQuarter_RestoredAfterDrop_NeverShrinksOnRegrab()
    {
        var o = Run(TakePistol + "show bodies;key tap G;wait 10;mouse 0 400;wait 3;key tap F;wait 30;show bodies;key tap G;wait 120;show bodies");
        var lines = System.Array.FindAll(o.Split('\n'), l => l.StartsWith("body Pistol"));
        Assert.Equal(0.3f, After(lines[0], "mass"), 2);
        Assert.Equal(0.3f, After(lines[1], "mass"), 2);
        Assert.Equal(1.2f, After(lines[2], "mass"), 2);
    }

    [Fact]
    public void Drop_ASnatchStillInFlightIsNotKept()
    {
        var o = Run("wait 10;mouse 221 333;wait 5;key tap F;wait 2;key tap G;wait 90;show hands");
        Assert.Contains("picked up TriggerGrip", o);
        Assert.EndsWith("holds -", Line(o, "Hand (right)"));
    }

    [Fact]
    public void ExactHandsOff_TheLearnedOffsetAlsoLandsTheSightsAtTheEye()
    {
        var o = RunIn(Dir("[FlatPlayer]\nExactHands = false\n"), TakePistol + "key down RMB;wait 150;show hands");
        var ads = Vec(Line(o, "gun Pistol"), "muzzle");
        Assert.Equal(0f, ads.x, 2);
        Assert.Equal(-0.02f, ads.y, 2);
    }
}
