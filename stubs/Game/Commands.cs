// The commands typed at the game stand-in, one a line: the player's keys, mouse and pad, waiting,
// showing the game's state, game events, the BoneMenu, the lobby, quitting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;

namespace Game;

public static class Commands
{
    static readonly Dictionary<string, int> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Space"] = 0x20, ["Tab"] = 9, ["Esc"] = 0x1B, ["LShift"] = 0xA0, ["LCtrl"] = 0xA2, ["LAlt"] = 0xA4,
        ["LMB"] = 1, ["RMB"] = 2, ["MMB"] = 4, ["PgUp"] = 0x21, ["PgDn"] = 0x22, ["Up"] = 0x26, ["Down"] = 0x28,
    };
    static readonly Dictionary<string, int> PadButtons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Up"] = 0x1, ["Down"] = 0x2, ["Left"] = 0x4, ["Right"] = 0x8, ["Start"] = 0x10, ["Back"] = 0x20, ["LS"] = 0x40, ["RS"] = 0x80,
        ["LB"] = 0x100, ["RB"] = 0x200, ["A"] = 0x1000, ["B"] = 0x2000, ["X"] = 0x4000, ["Y"] = 0x8000,
    };
    static int _padButtons;
    static int _lx, _ly, _rx, _ry;

    static void Out(string s) => MelonLogger.Msg(s);
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static int Vk(string name)
    {
        if (Keys.TryGetValue(name, out var vk)) return vk;
        if (name.Length == 1 && char.IsLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
        if (name.Length >= 2 && (name[0] == 'F' || name[0] == 'f') && int.TryParse(name[1..], out var f) && f >= 1 && f <= 12) return 0x6F + f;
        throw new ArgumentException("unknown key " + name);
    }

    public static void Run(string line)
    {
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        try { Exec(a); }
        catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException) { Out($"[game] bad command '{line}': {e.Message}"); }
    }

    static void Exec(string[] a)
    {
        switch (a[0].ToLowerInvariant())
        {
            case "key":
                int vk = Vk(a[2]);
                if (a[1] == "tap") { Native.stub_key(vk, 1); World.Later(2, () => Native.stub_key(vk, 0)); }
                else Native.stub_key(vk, a[1] == "down" ? 1 : 0);
                break;
            case "mouse": Native.stub_mouse_move((int)F(a[1]), (int)F(a[2])); break;
            case "wheel": Input.mouseScrollDelta = new Vector2(0, F(a[1])); break;
            case "focus": Native.stub_focus(a[1] == "on" ? 1 : 0); break;
            case "pad": Pad(a); break;
            case "wait": Program.WaitFrames = a.Length > 1 ? int.Parse(a[1]) : 1; break;
            case "show": Show(a.Length > 1 ? a[1] : ""); break;
            case "pause":
                // The game's own pause, not the headset's: time stops.
                TimeManager._isPaused = true; Time.timeScale = 0f; AudioListener.pause = true;
                Out("[game] paused");
                break;
            case "menu":
                // The game closes its own menu, as it does on its own now and then.
                UIRig.Instance?.popUpMenu?.Deactivate();
                break;
            case "damage": World.Rig?.health.ReceiveHit(F(a[1]), a.Length > 4 ? new Vector3(F(a[2]), F(a[3]), F(a[4])) : Vector3.forward); break;
            case "bonemenu": BoneMenu(a); break;
            case "lobby": LabFusion.Network.NetworkInfo.HasServer = a[1] == "on"; Out("[game] lobby " + a[1]); break;
            case "quit": Program.Quit = true; break;
            default: throw new ArgumentException("unknown command");
        }
    }

    static void Pad(string[] a)
    {
        switch (a[1])
        {
            case "plug": Native.stub_pad_plug(a.Length > 2 ? int.Parse(a[2]) - 1 : 0); break;
            case "unplug": Native.stub_pad_plug(-1); break;
            case "down": _padButtons |= PadButtons[a[2]]; break;
            case "up": _padButtons &= ~PadButtons[a[2]]; break;
            case "tap":
                int b = PadButtons[a[2]];
                _padButtons |= b;
                World.Later(2, () => { _padButtons &= ~b; Native.stub_pad_buttons(_padButtons); });
                break;
            case "stick":
                int x = (int)(Mathf.Clamp(F(a[3]), -1, 1) * 32767), y = (int)(Mathf.Clamp(F(a[4]), -1, 1) * 32767);
                if (a[2] == "left") { _lx = x; _ly = y; } else { _rx = x; _ry = y; }
                Native.stub_pad_sticks(_lx, _ly, _rx, _ry);
                break;
            case "trigger":
                int v = (int)(Mathf.Clamp01(F(a[3])) * 255);
                Native.stub_pad_triggers(a[2] == "left" ? v : -1, a[2] == "right" ? v : -1);
                break;
            default: throw new ArgumentException("unknown pad command");
        }
        Native.stub_pad_buttons(_padButtons);
    }

    static void BoneMenu(string[] a)
    {
        var path = a[1].Replace('_', ' ');
        var e = Page.Root.Find(path);
        switch (e)
        {
            case null: Out("[game] bonemenu: no " + path); return;
            case FunctionElement f: f.Invoke(); break;
            case BoolElement b: b.Set(bool.Parse(a[2])); break;
            case FloatElement fl: fl.Set(F(a[2])); break;
        }
        Out("[game] bonemenu: " + e.Show());
    }

    static string V(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";

    static void Show(string what)
    {
        var rig = World.Rig;
        switch (what)
        {
            case "rig":
                var av = rig.avatar;
                Out($"rig pos {V(rig.transform.position)} yaw {rig.transform.eulerAngles.y:0.0} crouched {World.Crouched} seated {World.SeatedIn?.name ?? "-"} " +
                    $"pelvis v {V(World.Pelvis.velocity)} gravity {World.Pelvis.useGravity} cursor hidden {Native.stub_show_count() < 0} health {rig.health.curr_Health:0}/{rig.health.max_Health:0} paused {TimeManager._isPaused} timeScale {Time.timeScale}");
                Out($"avatar upper {av._strengthUpper:0.00} lower {av._strengthLower:0.00} grip {av._strengthGrip:0.00} speed {av._speed:0.00} calibrations {rig.physicsRig.Calibrations}");
                break;
            case "devices":
                Out($"head read pos {V(World.HeadRead.pos)} rot {V(World.HeadRead.rot.eulerAngles)} connected {World.Xr.HMD.IsConnected}");
                foreach (var (n, c) in new[] { ("left", World.LeftRead), ("right", World.RightRead) })
                    Out($"{n} read pos {V(c._Position_k__BackingField)} rot {V(c._Rotation_k__BackingField.eulerAngles)} connected {c._IsConnected_k__BackingField} " +
                        $"stick {c._Joystick2DAxis_k__BackingField} click {c._JoystickButton_k__BackingField} trigger {c._Trigger_k__BackingField:0.00} grip {c._Grip_k__BackingField:0.00} " +
                        $"A {c._AButton_k__BackingField} B {c._BButton_k__BackingField} menu {c._MenuButton_k__BackingField} " +
                        $"down trig {c._TriggerButtonDown_k__BackingField} grip {c._GripButtonDown_k__BackingField} A {c._AButtonDown_k__BackingField} B {c._BButtonDown_k__BackingField}");
                break;
            case "hands":
                var cam = FlatPlayer.Cameras.Main != null ? FlatPlayer.Cameras.Main.transform : World.Ocr.headset;
                foreach (var h in new[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand })
                    Out($"{h.name} at {V(cam.InverseTransformPoint(h.transform.position))} from the eye, facing {V(cam.InverseTransformDirection(h.transform.forward))}, holds {(h.HasAttachedObject() ? Hands.Root(h.m_CurrentAttachedGO).name : "-")}");
                foreach (var g in UnityEngine.Object.FindObjectsOfType<Gun>())
                    Out($"gun {g.name} muzzle {V(cam.InverseTransformPoint(g.firePointTransform.position))} along {V(cam.InverseTransformDirection(g.firePointTransform.forward))} from the eye, fired {g.Fired}, rounds {g.rounds} chambered {g.chambered}");
                break;
            case "camera":
                var m = FlatPlayer.Cameras.Main;
                if (m == null) { Out("camera none"); break; }
                Out($"camera {m.name} pos {V(m.transform.position)} forward {V(m.transform.forward)} fov {m.fieldOfView:0.0} thirdPerson {FlatPlayer.Prefs.ThirdPerson.Value} " +
                    $"behind {(m.transform.position - World.Ocr.headset.position).magnitude:0.00} mask 0x{m.cullingMask:X}");
                foreach (var r in rig.avatar.GetComponentsInChildren<Renderer>(true))
                    Out($"  renderer {r.name} enabled {r.enabled} shadow {r.shadowCastingMode} forcedOff {r.forceRenderingOff} layer {r.gameObject.layer} drawn {r.enabled && !r.forceRenderingOff && r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly && (m.cullingMask & (1 << r.gameObject.layer)) != 0}");
                break;
            case "slots":
                var pelvisCol = World.Pelvis.GetComponent<Collider>();
                foreach (var c in rig.inventory.bodySlots)
                {
                    var w = c.inventorySlotReceiver._slottedWeapon;
                    var col = w != null ? Hands.Root(w.gameObject).GetComponentInChildren<Collider>() : null;
                    Out($"slot {c.name}: {(w != null ? Hands.Root(w.gameObject).name : "empty")}{(col != null ? $" offBody {Physics.GetIgnoreCollision(col, pelvisCol)}" : "")}");
                }
                break;
            case "menu":
                var pm = UIRig.Instance.popUpMenu;
                Out($"menu open {pm.m_IsActivated} spawnList {pm.SpawnMenuOpen} scroll {World.MenuScroll:0.00} laser on {World.LaserOn ?? "-"} tip {(pm.cursorEnd.activeInHierarchy ? V(pm.cursorEnd.transform.position) : "-")} " +
                    $"modCursor {FlatPlayer.Flat.MenuCursor} modMenu {FlatPlayer.Flat.MenuOpen}");
                break;
            case "gui":
                Out($"gui {GUI.Drawn.Count} draws");
                foreach (var d in GUI.Drawn)
                    Out($"  {d.kind} {d.rect} a {d.color.a:0.00}{(d.text != null ? " \"" + d.text + "\"" : "")}");
                break;
            case "bodies":
                foreach (var rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>().Where(b => !b.transform.IsChildOf(rig.transform)))
                    Out($"body {rb.name} pos {V(rb.transform.position)} v {V(rb.velocity)} mass {rb.mass:0.00}{(rb.isKinematic ? " kinematic" : "")}" +
                        (rb.GetComponent<AIBrain>() is AIBrain br ? $" health {br.health:0} dead {br.isDead}" : ""));
                break;
            case "vehicle":
                foreach (var k in UnityEngine.Object.FindObjectsOfType<Kart>())
                    Out($"vehicle {k.name} pos {V(k.transform.position)} yaw {k.transform.eulerAngles.y:0.0} speed {k.Speed:0.00} wheel {k.Wheel.angle:0.0} driver {(k.Driver.rigManager != null)} passenger {(k.Passenger.rigManager != null)}");
                break;
            case "audio":
                foreach (var src in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                    Out($"audio {src.name} clip {src.clip?.File ?? "-"} playing {src.isPlaying} loop {src.loop} 2D {src.spatialBlend == 0f}");
                break;
            case "prefs":
                Out("prefs file " + MelonPreferences.FilePath);
                if (File.Exists(MelonPreferences.FilePath)) foreach (var l in File.ReadAllLines(MelonPreferences.FilePath)) Out("  " + l);
                break;
            case "bonemenu":
                foreach (var l in Page.Root.Tree()) Out("  " + l);
                break;
            default: throw new ArgumentException("show rig|devices|hands|camera|slots|menu|gui|bodies|vehicle|audio|prefs|bonemenu");
        }
    }
}
