/*
 * Plays preset selection, pallet effects and the debug keys through scripted input and checks the
 * log. The Goku preset named in the prefs must never take effect: choosing Default through the
 * BoneMenu is saved, and a hit still lowers health. Pallet effects are spawned locally or, in a
 * lobby, through Fusion, and are logged as missing when the pallet is absent.
 */
using System.Linq;
using Xunit;
using static Tests.Play;

namespace Tests;

/// <summary>Presets (the Goku preset stays locked), pallet effects and lobby, debug tools.</summary>
public class PresetsAndDebugTests
{
    [Fact]
    public void Presets_DefaultPresetSetsAndShows_AGokuPresetStillGivesDefault()
    {
        var o = RunIn(Dir("[FlatPlayer]\nPreset = \"Goku\"\n"),
            "wait 10;key tap L;key tap Q;wait 3;bonemenu Presets/Default_(Better_FlatPlayer);wait 2;show gui;damage 10 1 0 0;wait 2;show rig;show prefs");
        Assert.Contains("\"Preset: Default\"", o);
        Assert.Contains("Preset = \"Default\"", o);
        Assert.DoesNotContain("Goku preset on", o);
        Assert.DoesNotContain("GOKU", o);
        Assert.DoesNotContain("ERROR", o);
        // No dodging: the hit is taken.
        Assert.Contains("health 90/100", Line(o, "rig pos"));
    }

    [Fact]
    public void PalletEffects_SpawnedFromThePallet_OrLoggedMissing_InALobbyThroughFusionAndDespawned()
    {
        // F10 is pressed once alone and once with a lobby on, which gives two spawns in all and
        // one Fusion despawn.
        var o = Run("wait 10;key tap F10;wait 10;lobby on;key tap F10;wait 150");
        Assert.Contains("Goku pallet found", o);
        Assert.Equal(2, o.Split('\n').Count(l => l.StartsWith("[game] spawned Kamehameha Blue L")));
        Assert.Contains("[LabFusion] despawned entity 1 (Kamehameha Blue L)", o);

        var none = Run("wait 10;key tap F10;wait 10", "--no-pallet");
        Assert.Contains("pallet not installed: local effects only", none);
        Assert.DoesNotContain("[game] spawned", none);
    }

    [Fact]
    public void DebugTools_F4ToF11AndFlight()
    {
        // Two Space taps 5 frames apart turn gravity off, and two more turn it back on. F7 leaves
        // health at 0, and F5 loads the level named by F5Level.
        var o = RunIn(Dir("[FlatPlayer]\nF5Level = \"flatplayer.test.Level.Second\"\nDebugLog = true\n"),
            "wait 10;key tap F4;wait 10;key tap F6;wait 10;show slots;key tap F8;wait 10;key tap F9;wait 2;key down F11;wait 12;key up F11;" +
            "key tap Space;wait 5;key tap Space;wait 5;show rig;key tap Space;wait 5;key tap Space;wait 5;show rig;key tap F7;wait 2;show rig;key tap F5;wait 10");
        Assert.Contains("[game] spawned Go Kart", o);
        Assert.Contains("test loadout: 4 guns put in holsters", o);
        Assert.Contains("slot BackLf: Long Gun 1", o);
        Assert.Equal(3, o.Split('\n').Count(l => l.StartsWith("[game] spawned Null Body")));
        Assert.Contains("nearby:", o);
        Assert.Contains("[FlatPlayer] idle pel", o);
        var rigs = Lines(o, "rig pos");
        Assert.Contains("gravity False", rigs[0]);
        Assert.Contains("gravity True", rigs[1]);
        Assert.Contains("health 0/100", rigs[2]);
        Assert.Contains("[game] level loaded: Second Level", o);
        Assert.Contains("level Second Level = flatplayer.test.Level.Second", o);
    }
}
