using HarmonyLib;
using Il2Cpp;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(FlatPlayer.FlatMod), "FlatPlayer", "1.0.0", "guardpost")]
[assembly: MelonGame(null, "BONELAB")]

namespace FlatPlayer;

/// <summary>Debug tools (F4-F11, flight without the preset, diagnostics) exist only in a Debug build.</summary>
public static class Build
{
#if DEBUG
    public const bool DebugTools = true;
#else
    public const bool DebugTools = false;
#endif
}

/// <summary>
/// Every entry is null until Init runs, so reading any of them earlier throws. FlatMod calls Init
/// first in OnInitializeMelon.
/// </summary>
public static class Prefs
{
    private static MelonPreferences_Category? _cat;

    public static MelonPreferences_Entry<bool> Enabled = null!, InvertY = null!, ToggleAds = null!,
        ToggleCrouch = null!, Crosshair = null!, TwoHanded = null!, Debug = null!, Controller = null!,
        ExactHands = null!, CutJoints = null!, ThirdPerson = null!, GokuAvatar = null!, OwnKameSound = null!,
        MenuLock = null!, GunAnims = null!, Movement = null!;

    public static MelonPreferences_Entry<float> Sensitivity = null!, StickLook = null!, Fov = null!,
        AdsFov = null!, Height = null!, SightHeight = null!, Reach = null!, MeleeForce = null!,
        SteerAngle = null!, Strength = null!;
    public static MelonPreferences_Entry<string> TestCar = null!, TestLevel = null!, Preset = null!;
    public static MelonPreferences_Entry<bool> SteerInvert = null!;

    /// <summary>The flat player only runs when this is on and we are NOT in VR.</summary>
    public static bool On => Enabled.Value && !VrArg;

    /// <summary>
    /// This is read once, when the type is first touched, so "-vr" only takes effect at launch. It
    /// must be a whole argument in any case ("-VR" counts, "--vr" does not).
    /// </summary>
    private static readonly bool VrArg = System.Array.Exists(
        System.Environment.GetCommandLineArgs(), a => a.Equals("-vr", System.StringComparison.OrdinalIgnoreCase));

    public static void Init()
    {
        // The string identifiers are the keys saved in the preferences file. Renaming a field is
        // harmless, but renaming an identifier drops the player's saved value.
        _cat = MelonPreferences.CreateCategory("FlatPlayer");
        Enabled = _cat.CreateEntry("Enabled", true, description: "Play on the monitor with keyboard + mouse (false = normal VR)");
        Sensitivity = _cat.CreateEntry("MouseSensitivity", 1.0f);
        StickLook = _cat.CreateEntry("StickLookSpeed", 260f, description: "Controller right-stick turn speed, degrees per second at full tilt");
        Fov = _cat.CreateEntry("FieldOfView", 90f);
        AdsFov = _cat.CreateEntry("AimFieldOfView", 60f);
        InvertY = _cat.CreateEntry("InvertY", false);
        ToggleAds = _cat.CreateEntry("ToggleAim", false, description: "Right mouse toggles aim instead of hold");
        ToggleCrouch = _cat.CreateEntry("ToggleCrouch", true);
        Height = _cat.CreateEntry("EyeHeight", 1.65f, description: "Standing eye height in metres");
        SightHeight = _cat.CreateEntry("SightHeight", 0.06f, description: "How far below your eye the barrel sits when aiming");
        Reach = _cat.CreateEntry("Reach", 2.2f, description: "How far F / E reach, metres");
        MeleeForce = _cat.CreateEntry("MeleeShove", 35f, description: "Extra shove from a V melee hit");
        Crosshair = _cat.CreateEntry("Crosshair", true);
        TwoHanded = _cat.CreateEntry("TwoHandedGuns", false, description: "Left hand holds the front grip of rifles, SMGs and shotguns");
        Debug = _cat.CreateEntry("DebugLog", false, description: "Write hand / gun state to the log once a second");
        ExactHands = _cat.CreateEntry("ExactHands", true, description: "Place hands from the rig's own hand targets (false = older learned offset)");
        Controller = _cat.CreateEntry("UseController", true, description: "Read an Xbox-style controller (turn off if a virtual gamepad sends stray input)");
        // An empty string disables F5.
        TestLevel = _cat.CreateEntry("F5Level", "", description: "Level barcode F5 jumps to (empty = off)");
        SteerAngle = _cat.CreateEntry("VehicleSteerAngle", 90f, description: "How far A / D turn a vehicle's steering wheel (degrees)");
        SteerInvert = _cat.CreateEntry("VehicleSteerInvert", false, description: "Flip vehicle steering if A turns right");
        TestCar = _cat.CreateEntry("F4Vehicle", "SampleMaker.twinseatgokart.Spawnable.2seatGoKart", description: "Spawnable F4 puts in front of you (Debug build)");
        CutJoints = _cat.CreateEntry("CutLeftoverJoints", true, description: "Free an item left joined to an empty hand");
        Preset = _cat.CreateEntry("Preset", "Default", description: "Ability preset: Default or Goku (also in BoneMenu > Presets)");
        ThirdPerson = _cat.CreateEntry("ThirdPerson", false, description: "Camera over your shoulder (P to switch)");
        OwnKameSound = _cat.CreateEntry("OwnKamehamehaSound", true,
            description: "Play your own UserData/FlatPlayer/Kamehameha.mp3 (only you hear it) instead of the pallet's Kamehameha sound");
        MenuLock = _cat.CreateEntry("MenuLock", true, description: "BONELAB's menu stays open until you pick something or close it yourself");
        GunAnims = _cat.CreateEntry("GunAnimations", true, description: "Weapon sway, recoil kick, reload tilt, idle breathing");
        Movement = _cat.CreateEntry("MovementAddon", true,
            description: "Slide (crouch while sprinting), dash (Left Alt / pad B while sprinting), mantle (hold jump at a ledge)");
        Strength = _cat.CreateEntry("Strength", 4f,
            description: "How strong your body is (avatar arm, leg and grip strength x this; 1 = the avatar as made)");
        GokuAvatar = _cat.CreateEntry("GokuAvatar", true,
            description: "Goku preset: wear the Goku avatar from the FlatPlayer Goku pallet; its hair changes with the form");
    }
}

/// <summary>
/// FlatPlayer: turns BONELAB VR into a normal game you play with keyboard, mouse and
/// an Xbox controller while watching the monitor.
///
/// Launched with -vr the mod does nothing, so that is the way to get the game back
/// to normal VR.
/// </summary>
public class FlatMod : MelonMod
{
    public override void OnInitializeMelon()
    {
        // This must run before anything reads Prefs.On, since every hook below reads Enabled.
        Prefs.Init();
        LoggerInstance.Msg(Prefs.On ? "flat mode ON (launch with -vr to use a headset)" : "flat mode off (VR)");
        LoggerInstance.Msg("build: Default Access");
    }

    /// <summary>Where the per-frame work happens. Everything is exception-guarded so a
    /// change mid-loading can never take the game down.</summary>
    public override void OnUpdate()
    {
        // Enabled is read every frame, so switching it off stops the mod at once. VrArg stays
        // fixed for the whole run.
        if (!Prefs.On) return;
        try { Flat.Update(); }
        catch (System.Exception e) { Log.Once("update", e); }
    }

    public override void OnLateUpdate()
    {
        if (!Prefs.On) return;
        try { Flat.LateUpdate(); }
        catch (System.Exception e) { Log.Once("late", e); }
    }

    public override void OnGUI()
    {
        if (!Prefs.On) return;
        // Each overlay has its own try, so a failing crosshair does not hide the wheel. DrawHud
        // and DrawMessage share one, so a DrawHud fault also skips the message.
        try { Cameras.DrawCrosshair(); }
        catch (System.Exception e) { Log.Once("gui", e); }
        try { Wheel.Draw(); }
        catch (System.Exception e) { Log.Once("wheel gui", e); }
        try
        {
            Goku.DrawHud();
            Presets.DrawMessage();
        }
        catch (System.Exception e) { Log.Once("goku gui", e); }
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        // Scene setup only happens while the mod is on. Turning Enabled on mid-scene leaves these
        // unset until the next scene loads.
        if (Prefs.On)
        {
            Flat.OnScene(sceneName);
            Goku.OnScene();
            BoneMenuPage.TryCreate();
        }
    }
}

/// <summary>Logging that survives being called from the renderer every frame.</summary>
public static class Log
{
    public static void Msg(string s) => MelonLogger.Msg(s);

    /// <summary>Report an exception only the first time it happens, so a recurring
    /// fault shows up in the log instead of being swallowed, without flooding it.</summary>
    private static readonly System.Collections.Generic.HashSet<string> _seen = new();
    /// <summary>
    /// The key is site plus exception type plus message. The same type with a different message is
    /// logged again, and every key stays in the set for the session.
    /// </summary>
    public static void Once(string key, System.Exception e)
    {
        if (_seen.Add(key + e.GetType().Name + e.Message))
            MelonLogger.Error($"{key}: {e}");
    }
}
