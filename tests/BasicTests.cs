/*
 * Drives the played game through Play's scripts: Run or RunIn takes semicolon-separated commands
 * (frame waits, key and mouse input, pad actions, show requests), plus optional flags or a prefs
 * folder, and returns the whole log as one string. Each test picks lines out of that log by their
 * prefix and reads the numbers after labels to check flat-screen play without a headset. Mouse
 * moves are counted in pixels, and the scripts choose pixel counts that land on given view angles.
 */
using Xunit;
using static Tests.Play;

namespace Tests;

/// <summary>No headset, fake devices, look, move, camera, overlays, the BoneMenu page and the pad, played in the game stand-in.</summary>
public class BasicTests
{
    [Fact]
    public void NoHeadsetNeeded_LoaderSkipped_PauseIgnored_GamePauseResumed()
    {
        // The rig is shown both before and after the headset-off pause, so the last rig line shows
        // the game running on, unpaused at time scale 1.
        var o = Run("wait 3;show rig;pause;wait 2;show rig");
        Assert.Contains("skipping the OpenXR loader", o);
        Assert.Contains("ignored a headset-off pause", o);
        Assert.Contains("game was paused for the missing headset - resuming", o);
        Assert.Contains("paused False timeScale 1", Line(o, "rig pos"));
    }

    [Fact]
    public void FakeDevices_TheRigReadsWhatThePadsWrote()
    {
        // Holding W and the left mouse button must show up as a left stick and a right trigger at
        // 1 in what the rig reads back from the fake controllers.
        var o = Run("wait 5;key down W;key down LMB;wait 2;show devices");
        var head = Line(o, "head read");
        Assert.Contains("connected True", head);
        Assert.Equal(1.65f, Vec(head, "pos").y, 2);
        Assert.Equal(1f, Vec(Line(o, "left read"), "stick").y, 2);
        var right = Line(o, "right read");
        Assert.Equal(1f, After(right, "trigger"), 2);
        Assert.Contains("connected True", right);
    }

    [Fact]
    public void Look_MouseTurnsTheView_BodyFollows_PitchHeldAndFocusCounts()
    {
        // There are three look phases in one run: 500 px right, then 9000 px up to reach the pitch
        // limit, then a move with focus off that must change nothing.
        var o = Run("wait 3;mouse 500 0;wait 40;show camera;show rig;mouse 0 -9000;wait 2;show camera;focus off;mouse 500 0;wait 2;show camera;show rig");
        var lines = o.Split('\n');
        var cams = System.Array.FindAll(lines, l => l.StartsWith("camera "));
        // 500 px at 0.08 degrees each: 40 degrees to the right.
        Assert.Equal(System.MathF.Sin(40f * System.MathF.PI / 180f), Vec(cams[0], "forward").x, 2);
        // The body yaw trails the view, so anything from 38 to 42 degrees passes rather than
        // exactly 40.
        Assert.InRange(After(System.Array.Find(lines, l => l.StartsWith("rig pos")), "yaw"), 38f, 42f);
        Assert.Contains("cursor hidden True", System.Array.Find(lines, l => l.StartsWith("rig pos")));
        // Straight up is held at 85 degrees.
        Assert.Equal(System.MathF.Sin(85f * System.MathF.PI / 180f), Vec(cams[1], "forward").y, 2);
        // Out of focus the mouse is ignored and the cursor is given back.
        Assert.Equal(Vec(cams[1], "forward"), Vec(cams[2], "forward"));
        Assert.Contains("cursor hidden False", Line(o, "rig pos"));

        // A snap-turning rig is found out and the body follows the view in its steps.
        var snap = Run("wait 10;mouse 2000 0;wait 120;show rig", "--snap-turn");
        Assert.Contains("snap turning detected (30 deg steps)", snap);
        Assert.Equal(150f, After(Line(snap, "rig pos"), "yaw"));
    }

    [Fact]
    public void Move_WalkWhereTheViewFaces_SprintCrouchJump()
    {
        // 1125 px at 0.08 degrees turns the view 90 degrees before walking. Walk and sprint each
        // hold for 60 frames and settle for 30, so both cover equal time.
        var o = Run("wait 3;mouse 1125 0;wait 60;key down W;wait 60;key up W;wait 30;show rig;" +
                    "key down LShift;key down W;wait 60;key up W;key up LShift;wait 30;show rig;" +
                    "key tap C;wait 5;show rig;key tap C;wait 60;key tap Space;wait 6;show rig");
        var lines = System.Array.FindAll(o.Split('\n'), l => l.StartsWith("rig pos"));
        var walk = Vec(lines[0], "pos");
        // Turned 90 degrees right, W walks along +x.
        Assert.True(walk.x > 1.5f && System.Math.Abs(walk.z) < 0.2f, lines[0]);
        var sprint = Vec(lines[1], "pos");
        // The sprinted distance is the gain over the walk position, and it must exceed one and a
        // half times the walked distance.
        Assert.True(sprint.x - walk.x > (walk.x) * 1.5f, lines[1]);
        Assert.Contains("crouched True", lines[2]);
        Assert.Contains("crouched False", lines[3]);
        // C toggles the crouch on and then off, and the jump is read 6 frames after Space, while
        // the rig is still above 0.1 m.
        Assert.True(Vec(lines[3], "pos").y > 0.1f, lines[3]);
    }

    [Fact]
    public void Camera_AimZoom_OwnHeadHidden_ThirdPersonSavedAndPulledInByTheWall()
    {
        var dir = Dir("[FlatPlayer]\nEyeHeight = 1.8\n");
        var o = RunIn(dir, "wait 200;show camera;key down RMB;wait 30;show camera;key up RMB;wait 30;key tap P;wait 5;show camera;" +
                          "mouse 1125 0;wait 90;show camera;show prefs");
        var cams = System.Array.FindAll(o.Split('\n'), l => l.StartsWith("camera "));
        Assert.Equal(1.8f, Vec(cams[0], "pos").y, 2);
        // Hip view uses 90 degrees and aiming with the right button narrows it to 60. P then
        // switches to third person, where the own head mesh changes from shadows-only to drawn.
        Assert.Equal(90f, After(cams[0], "fov"));
        Assert.Contains("renderer HeadMesh enabled True shadow ShadowsOnly", o);
        Assert.Equal(60f, After(cams[1], "fov"));
        Assert.Contains("thirdPerson True", cams[2]);
        Assert.True(After(cams[2], "behind") > 2.5f, cams[2]);
        Assert.Contains("renderer HeadMesh enabled True shadow On forcedOff False layer 0 drawn True", o);
        // Turned to face away from the wall, the camera comes in short of it.
        Assert.True(After(cams[3], "behind") < 2.5f, cams[3]);
        Assert.Contains("ThirdPerson = true", o);
    }

    [Fact]
    public void Overlays_CrosshairSpreadsWithWalkAndFadesWhileAiming_PadMenuCursor_Messages()
    {
        var o = Run("wait 5;show gui;key down W;wait 40;show gui;key up W;key down RMB;wait 30;show gui;key up RMB;" +
                    "key tap P;wait 2;show gui;pad plug;wait 130;key tap Tab;wait 20;pad stick left 1 0;wait 10;show gui;pad stick left 0 0;mouse 50 0;wait 2;show gui");
        // Splitting on "gui " leaves the log before the first overlay in index 0, so guis[1] to
        // guis[6] follow the six show gui steps in order.
        var guis = o.Split("gui ");
        // Still: the top arm's outline ends 8 px above the centre; walking pushes it out.
        Assert.Contains("box (x:958, y:522, width:4, height:12) a 0.55", guis[1]);
        Assert.DoesNotContain("y:522,", guis[2]);
        Assert.Contains("0 draws", guis[3]);
        Assert.Contains("\"Third person\"", guis[4]);
        // Once the pad is plugged, Tab opens the menu and the left stick moves the pad cursor,
        // which is drawn as a 14 px box.
        Assert.Contains("width:14, height:14) a 0.70", guis[5]);
        // Real mouse use takes the cursor back from the pad.
        Assert.Contains("0 draws", guis[6]);
    }

    [Fact]
    public void BoneMenuPage_ChangeAppliesAndIsSaved_AndWithoutBoneLibNothing()
    {
        // BoneMenu paths write spaces as underscores. Setting the field of view to 100 reaches
        // both the camera and the saved prefs.
        var o = Run("wait 3;show bonemenu;bonemenu Presets/Settings/Field_of_view 100;bonemenu Presets/Settings/Movement_addon_(slide_/_dash_/_mantle) false;wait 2;show camera;show prefs");
        Assert.Contains("Presets/", o);
        Assert.Contains("Field of view = 100", o);
        Assert.Equal(100f, After(Line(o, "camera "), "fov"));
        Assert.Contains("FieldOfView = 100.0", o);
        Assert.Contains("MovementAddon = false", o);

        var none = Run("wait 3;show bonemenu", "--no-bonelib");
        Assert.DoesNotContain("BoneMenu", none);
        Assert.DoesNotContain("ERROR", none);
    }

    [Fact]
    public void Pad_FoundInAnySlot_LostAndFoundAgain_IgnoredWhenOff()
    {
        // The pad goes into slot 3, is unplugged, then goes into slot 1, and each plug gets 130
        // frames to be found. The right stick, held for 30 frames, turns the view right.
        var o = Run("wait 3;pad plug 3;wait 130;pad stick right 1 0;wait 30;show camera;pad stick right 0 0;pad unplug;wait 3;pad plug 1;wait 130");
        Assert.Contains("controller found (slot 3)", o);
        Assert.Contains("controller disconnected", o);
        Assert.Contains("controller found (slot 1)", o);
        Assert.True(Vec(Line(o, "camera "), "forward").x > 0.3f);

        // With UseController off, the same stick input leaves the view facing straight ahead.
        var off = RunIn(Dir("[FlatPlayer]\nUseController = false\n"), "pad plug;wait 130;pad stick right 1 0;wait 30;show camera");
        Assert.DoesNotContain("controller found", off);
        Assert.Equal(0f, Vec(Line(off, "camera "), "forward").x, 2);
    }
}
