/*
 * Plays hand and weapon handling in the game: each script takes an item with F, then holsters,
 * drops, fires or reloads it, and the shown hand, gun and body lines are checked. Most tests share
 * TakePistol, whose mouse counts at 0.08 degrees per pixel give the table pistol's angles (221 px
 * is 17.7 degrees and 333 px is 26.6). After the grab, the same counts in reverse bring the view
 * back to where it started.
 */
using System;
using Xunit;
using static Tests.Play;

namespace Tests;

/// <summary>Hands and guns, pick up and drop, reload, melee, holsters, the spawn gun and strength, played in the game stand-in.</summary>
public class HandsTests
{
    // From the start, the pistol on the table is 17.7 degrees right and 26.6 degrees down.
    const string TakePistol = "wait 10;mouse 221 333;wait 5;key tap F;wait 60;mouse -221 -333;wait 30;";

    [Fact]
    public void RightHandAndGuns_HipAndSights_TriggerFires_AnimationsAddSwayAndKickOnlyWhenOn()
    {
        // guns[0] is at the hip, guns[1] after 40 frames of aiming, guns[2] six frames after one
        // shot, and guns[3] while turning 150 px right.
        var o = Run(TakePistol + "show hands;key down RMB;wait 40;show hands;key tap LMB;wait 6;show hands;wait 30;mouse 150 0;wait 2;show hands");
        var guns = Lines(o, "gun Pistol");
        // At the hip: low right of the eye, along the view.
        var hip = Vec(guns[0], "muzzle");
        Assert.True(hip.x > 0.1f && hip.y < -0.1f, guns[0]);
        Assert.Equal((0f, 0f, 1f), Vec(guns[0], "along"));
        // Aimed: on the view line, the measured sight post (2.25 cm over the bore) at the eye.
        var ads = Vec(guns[1], "muzzle");
        Assert.Equal(0f, ads.x, 2);
        Assert.Equal(-0.02f, ads.y, 2);
        Assert.Contains("Pistol fired", o);
        Assert.Contains("fired 1", guns[2]);
        Assert.True(Vec(guns[2], "along").y > 0.02f, "recoil kick: " + guns[2]);

        // With GunAnimations off, the same shot gives no upward kick and the turn gives no lag, so
        // these lines serve as the baseline for the sway check.
        var off = RunIn(Dir("[FlatPlayer]\nGunAnimations = false\n"), TakePistol + "key down RMB;wait 40;key tap LMB;wait 6;show hands;wait 30;mouse 150 0;wait 2;show hands");
        var still = Lines(off, "gun Pistol");
        Assert.True(Math.Abs(Vec(still[0], "along").y) < 0.01f, still[0]);
        // Turning right, the swaying gun lags behind to the left.
        Assert.True(Vec(guns[3], "along").x < Vec(still[1], "along").x - 0.03f, guns[3] + " / " + still[1]);
    }

    [Fact]
    public void LeftHand_EReachesAndGrabs_TwoHandedOnTheRiflesHandguardOnly()
    {
        // The heavy crate is behind on the left, its handle 141 degrees round and 24 degrees down.
        var o = Run("wait 10;mouse -1766 295;wait 90;key down E;wait 40;show hands");
        Assert.Contains("holds Heavy Crate", Line(o, "Hand (left)"));

        var two = RunIn(Dir("[FlatPlayer]\nTwoHandedGuns = true\n"),
            "wait 10;mouse -250 250;wait 5;key tap F;wait 60;mouse 250 -250;wait 40;show hands;key tap G;wait 30;" + TakePistol.Substring(8) + "show hands");
        Assert.Contains("Rifle: two-handed on HandguardGrip", two);
        var left = Lines(two, "Hand (left)");
        // On the rifle the left hand reaches forward to the handguard, while with the pistol it
        // hangs low.
        Assert.True(Vec(left[0], "at").z > 0.4f, left[0]);
        Assert.True(Vec(left[1], "at").y < -0.6f, left[1]);
    }

    [Fact]
    public void PickUpAndDrop_AimAssist_ForceGrab_Drop_FreeBothHands_HeavyCrateRefused()
    {
        // The pull target stands 8 m away, 187 degrees round and 4.6 degrees down.
        var o = Run(TakePistol + "key tap G;wait 30;show hands;mouse 2339 58;wait 3;key tap F;wait 60;show hands;" +
                    "key down G;wait 50;key up G;wait 5;show hands");
        var crate = Run("wait 10;mouse -1766 295;wait 3;key tap F;wait 30;show hands");
        var right = Lines(o, "Hand (right)");
        Assert.Contains("grabbed Pistol", o);
        Assert.EndsWith("holds -", right[0]);
        Assert.Contains("force grab Pull Target (pull)", o);
        Assert.EndsWith("holds Pull Target", right[1]);
        Assert.Contains("freed both hands", o);
        Assert.EndsWith("holds -", right[2]);
        Assert.Contains("nothing to force grab there", crate);
        Assert.EndsWith("holds -", Line(crate, "Hand (right)"));
    }

    [Fact]
    public void CutLeftoverJoints_DroppedItemFallsOnlyWithTheSettingOn()
    {
        // G drops the pistol. With the setting on, the leftover joint is reported and the pistol
        // falls below 1 m; with it off, the pistol stays kinematic.
        var on = Run(TakePistol + "key tap G;wait 40;show bodies");
        Assert.Contains("empty hand still has FixedJoint", on);
        Assert.True(Vec(Line(on, "body Pistol"), "pos").y < 1f);
        var off = RunIn(Dir("[FlatPlayer]\nCutLeftoverJoints = false\n"), TakePistol + "key tap G;wait 40;show bodies");
        Assert.Contains("kinematic", Line(off, "body Pistol"));
    }

    [Fact]
    public void Reload_RRefillsTheHeldGun()
    {
        // Two shots leave 9 rounds, and R brings the gun back to 12.
        var o = Run(TakePistol + "key tap LMB;wait 10;key tap LMB;wait 10;show hands;key tap R;wait 5;show hands");
        Assert.Contains("rounds 9", Lines(o, "gun Pistol")[0]);
        Assert.Contains("reloaded Pistol", o);
        Assert.Contains("rounds 12", Lines(o, "gun Pistol")[1]);
    }

    [Fact]
    public void Melee_VShovesTheBoxAhead()
    {
        // The light box lies 1.2 m to the right, 51 degrees down.
        var o = Run("wait 10;mouse 1125 638;wait 5;key tap V;wait 30;show bodies");
        Assert.Contains("melee: Punch", o);
        var v = Vec(Line(o, "body Light Box"), "pos");
        Assert.True(v.x > 1.5f, Line(o, "body Light Box"));
    }

    [Fact]
    public void Holsters_PutAwayAndDrawBack_PadYWalksTheFilledSlots()
    {
        // Key 1 holsters the pistol into SideLf and a second key 1 draws it back. After key 3 and
        // the pad's Y, the hand still holds the pistol and BeltLf stays empty.
        var o = Run(TakePistol + "key tap 1;wait 30;show slots;key tap 1;wait 60;show hands;key tap 3;wait 30;pad plug;wait 130;pad tap Y;wait 60;show hands;show slots");
        Assert.Contains("slot SideLf: Pistol offBody True", o);
        Assert.EndsWith("holds Pistol", Lines(o, "Hand (right)")[0]);
        Assert.EndsWith("holds Pistol", Lines(o, "Hand (right)")[1]);
        Assert.Contains("slot BeltLf: empty", o);
    }

    [Fact]
    public void SpawnGun_TSpawnsIntoAFreeHolsterAndDraws_ThenDrawsTheHolsteredOne()
    {
        // The second T must draw the holstered spawn gun, so the game logs exactly one spawn.
        var o = Run("wait 10;key tap T;wait 120;show hands;key tap 1;wait 30;show slots;key tap T;wait 60;show hands");
        Assert.Contains("spawn gun -> holster 1", o);
        Assert.EndsWith("holds Spawn Gun", Lines(o, "Hand (right)")[0]);
        Assert.Contains("Spawn Gun", Line(o, "slot SideLf"));
        Assert.EndsWith("holds Spawn Gun", Lines(o, "Hand (right)")[1]);
        Assert.Single(Lines(o, "[game] spawned Spawn Gun"));
    }

    [Fact]
    public void Strength_AvatarStrengthsFollowTheFactor_OncePerChange()
    {
        // Strength is set to 2 through the BoneMenu. The upper strength goes from 4.8 to 2.4, and
        // the calibration count reads 2.
        var o = Run("wait 10;show rig;bonemenu Presets/Settings/Strength 2;wait 30;show rig");
        var av = Lines(o, "avatar ");
        Assert.Equal(4.8f, After(av[0], "upper"), 2);
        Assert.Equal(6f, After(av[0], "lower"), 2);
        Assert.Equal(2.4f, After(av[1], "upper"), 2);
        Assert.Equal(2f, After(av[1], "calibrations"));
    }
}
