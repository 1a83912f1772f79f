/*
 * Runs the FlatPlayer mod with commands and checks its output: a fresh start writes a FlatPlayer
 * preferences section, while the -vr argument or a saved Enabled = false stops it before "found
 * player rig".
 */
using System.IO;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void Start_CreatesPreferences_AndVrArgumentTurnsTheModOff()
    {
        var dir = Play.Dir();
        var output = Play.RunIn(dir, "wait 3");
        Assert.Contains("[FlatPlayer] flat mode ON", output);
        var prefs = File.ReadAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"));
        Assert.Contains("[FlatPlayer]", prefs);
        Assert.Contains("MouseSensitivity", prefs);

        var vr = Play.Run("wait 3", "-vr");
        Assert.Contains("flat mode off (VR)", vr);
        Assert.DoesNotContain("found player rig", vr);
    }

    [Fact]
    public void Start_EnabledFalseInTheSavedFile_StopsTheModAtOnce()
    {
        // The string passed to Play.Dir is preferences-file text, so both settings come from the
        // saved file.
        var output = Play.RunIn(Play.Dir("[FlatPlayer]\nEnabled = false\nFieldOfView = 75.0\n"), "wait 3;show prefs");
        Assert.DoesNotContain("found player rig", output);
        // Read back from the file, not the default.
        Assert.Contains("FieldOfView = 75.0", output);
    }
}
