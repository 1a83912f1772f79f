/*
 * Plays the game menu, the weapon wheel and the go-kart through scripted input and checks the log.
 * OpenAndPoint opens the menu with Tab and moves the cursor onto the Spawnables button. Sit turns
 * 1125 px right and 380 px down, about 90 and 30 degrees at 0.08 degrees per pixel, and presses E
 * on the driver's seat.
 */
using System.Linq;
using Xunit;
using static Tests.Play;

namespace Tests;

/// <summary>The game menu, the wheel and vehicles, and the rules they rest on.</summary>
public class MenuWheelVehicleTests
{
    // With the menu open, the Spawnables button sits 81 px left of and 90 px below the screen's centre.
    const string OpenAndPoint = "wait 10;key tap Tab;wait 20;mouse -81 90;wait 90;";
    // The driver's seat is 90 degrees right and 30 degrees down.
    const string Sit = "wait 10;mouse 1125 380;wait 3;key tap E;wait 10;";

    [Fact]
    public void GameMenu_TabOpens_LaserBendsOntoTheCursor_ClickPicks_LockRefusesTheGamesClose_BAndEscClose()
    {
        // menus[0] to menus[4] follow the five show menu steps. With the lock on, the game's own
        // close is refused; a click then picks Spawnables and closes the menu, and B and then Esc
        // each close a reopened menu.
        var o = Run(OpenAndPoint + "show menu;key down PgUp;wait 3;show devices;key up PgUp;menu close;wait 2;show menu;key tap LMB;wait 10;show menu;" +
                    "key tap Tab;wait 20;key tap B;wait 20;show menu;key tap Tab;wait 20;key tap Esc;wait 20;show menu;key tap Esc;wait 3");
        var menus = Lines(o, "menu open");
        Assert.Contains("laser on Button Spawnables", menus[0]);
        // Page up scrolls the menu through both sticks.
        Assert.Equal(1f, Vec(Line(o, "right read"), "stick").y);
        Assert.Contains("menu open True", menus[1]);
        Assert.Contains("picked Button Spawnables", o);
        Assert.Contains("menu open False", menus[2]);
        Assert.Contains("menu open False", menus[3]);
        Assert.Contains("menu open False", menus[4]);
        Assert.Contains("pointer mode on", o);

        // With MenuLock off, the same close goes through.
        var unlocked = RunIn(Dir("[FlatPlayer]\nMenuLock = false\n"), OpenAndPoint + "menu close;wait 2;show menu");
        Assert.Contains("menu open False", Line(unlocked, "menu open"));

        var spawn = Run("wait 10;key tap T;wait 120;key tap Tab;wait 40;show menu");
        Assert.Contains("spawnList True", Line(spawn, "menu open"));
    }

    [Fact]
    public void GameMenu_PadDPadScrollsWhileTheRigStaysPut_StickMovesTheCursor_APicks()
    {
        // Up is held for 30 frames and Down for 10, so the scroll ends part way down. The rig must
        // not move or turn while the d-pad is in use.
        var o = Run("pad plug;wait 10;pad tap Start;wait 20;pad down Up;wait 30;pad up Up;pad down Down;wait 10;pad up Down;wait 2;show menu;show rig;" +
                    "pad stick left -0.25 -0.28;wait 42;pad stick left 0 0;wait 60;pad tap A;wait 10");
        Assert.InRange(After(Line(o, "menu open"), "scroll"), 0.2f, 0.45f);
        var rig = Line(o, "rig pos");
        Assert.Contains("rig pos (0.00, 0.00, 0.00) yaw 0.0 crouched False", rig);
        Assert.Contains("picked Button Spawnables", o);
    }

    [Fact]
    public void MenuLock_AllowWindowRunsOut()
    {
        // A click on nothing opens a 0.6 s window: the game's close goes through inside it, not after.
        var o = Run("wait 10;key tap Tab;wait 20;mouse 400 0;wait 30;key tap LMB;wait 60;menu close;wait 2;show menu;key tap LMB;wait 10;menu close;wait 2;show menu");
        var menus = Lines(o, "menu open");
        Assert.Contains("menu open True", menus[0]);
        Assert.Contains("menu open False", menus[1]);
    }

    [Fact]
    public void Wheel_HoldQMoveToAFilledHolsterReleaseDraws_CentreDoesNothing()
    {
        // The pistol is taken and put in holster 1. Moving the mouse 100 px up with Q held points
        // at that slot, and a Q press with no move picks nothing.
        var o = Run("wait 10;mouse 221 333;wait 5;key tap F;wait 60;mouse -221 -333;wait 30;key tap 1;wait 30;" +
                    "key down Q;wait 3;mouse 0 -100;wait 3;show gui;key up Q;wait 60;show hands;key down Q;wait 3;key up Q;wait 30;show hands");
        Assert.Contains("\"1 Pistol\"", o);
        Assert.Contains("wheel: holster 1", o);
        Assert.Contains("wheel: nothing picked", o);
        Assert.All(Lines(o, "Hand (right)"), l => Assert.EndsWith("holds Pistol", l));
    }

    [Fact]
    public void Vehicles_ESits_WDrives_ADTurnTheWheelByTheAngle_EGetsOut()
    {
        // W drives forward for 60 frames and D is held for 30, which turns the wheel to the
        // default 90 degrees.
        var o = Run(Sit + "show rig;key down W;wait 60;key down D;wait 30;show vehicle;key up D;key up W;wait 10;key tap E;wait 10;show rig");
        Assert.Single(o.Split('\n').Where(l => l.Contains("vehicle: sat in Seat Driver (driving)")));
        Assert.Contains("seated Seat Driver", o.Split('\n').First(l => l.StartsWith("rig pos")));
        var v = Line(o, "vehicle Go Kart");
        Assert.True(After(v, "speed") > 3f && Vec(v, "pos").z > 2f, v);
        Assert.Equal(90f, After(v, "wheel"));
        Assert.Contains("got out of Seat Driver", o);
        Assert.Contains("seated -", Line(o, "rig pos"));

        // With a 45 degree angle and inversion on, D turns the wheel to -45.
        var inverted = RunIn(Dir("[FlatPlayer]\nVehicleSteerAngle = 45\nVehicleSteerInvert = true\n"), Sit + "key down D;wait 30;show vehicle");
        Assert.Equal(-45f, After(Line(inverted, "vehicle Go Kart"), "wheel"));
    }
}
