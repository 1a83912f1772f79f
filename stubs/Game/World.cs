// The game's part in each frame: input update, the mod's hooks in the loader's order, and the game's
// own reactions to what the mod writes: tracking, walking, turning, jumping, hands, grabbing, guns,
// holsters, the pop-up menu, seats, spawns, level loads, physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using UnityEngine.Rendering;

namespace Game;

public static class World
{
    public const string LevelBarcode = "flatplayer.test.Level.Test";
    public static Options Opt;
    public static XRApi Xr;
    public static RigManager Rig;
    public static OpenControllerRig Ocr;
    public static Transform Space;
    public static Rigidbody Pelvis;
    static Vector3 _pelvisRest;
    public static bool Crouched;
    public static Seat SeatedIn;
    // What the rig read from the devices on its last input read.
    public static (Vector3 pos, Quaternion rot) HeadRead;
    public static XRController LeftRead = new(), RightRead = new();
    // The avatar's hand offset: hand target = controller × this.
    public static readonly Vector3 HandOffsetPos = new(0f, -0.03f, -0.07f);
    public static readonly Quaternion HandOffsetRot = Quaternion.Euler(20f, 0f, 0f);
    static readonly List<(int frame, Action act)> _later = new();

    public static void Start(Options o)
    {
        Opt = o;
        Xr = new XRApi { LeftController = new OpenXRController(), RightController = new OpenXRController(), HMD = new OpenXRHMD() };
        // As the game starts: the headset runtime, then the pause for a headset that is not on.
        Xr.InitializeXRLoader();
        TimeManager.PAUSE();
        Level.Warehouse(!o.NoPallet);
        LoadLevel("Test Level", LevelBarcode);
    }

    public static void Later(int frames, Action a) => _later.Add((Time.frameCount + frames, a));

    static void LoadLevel(string title, string barcode)
    {
        GameObject.DestroyScene();
        Rig = null; SeatedIn = null;
        SceneStreamer.Session = new StreamSession { Level = new LevelCrate { Title = title, Barcode = new Barcode(barcode) } };
        Level.BuildScene();
        MelonLoader.MelonLogger.Msg($"[game] level loaded: {title}");
        foreach (var m in Program.Mods) m.OnSceneWasInitialized(0, title);
    }

    public static void RigBuilt()
    {
        Ocr = (OpenControllerRig)Rig.ControllerRig;
        Space = Ocr.vrRoot;
        Pelvis = Rig.physicsRig.m_pelvis.GetComponent<Rigidbody>();
        _pelvisRest = Pelvis.transform.localPosition;
        Crouched = false;
    }

    static readonly Dictionary<Type, MethodInfo> _updates = new();

    public static void Frame()
    {
        float dt = 1f / 60f;
        Time.Step(dt);
        Xr.OnPostNewInputUpdate();
        foreach (var m in Program.Mods) m.OnUpdate();
        React(dt);
        // Each enabled behaviour's own Update, as the engine calls it.
        foreach (var b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            var t = b.GetType();
            if (!_updates.TryGetValue(t, out var u))
                _updates[t] = u = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            u?.Invoke(b, null);
        }
        foreach (var m in Program.Mods) m.OnLateUpdate();
        foreach (var c in Camera.allCameras) RenderPipelineManager.BeginCamera(c);
        GUI.Drawn.Clear();
        // Here the mods' OnGUI runs once a frame, after the drawn list is cleared. Unity runs
        // OnGUI once for each GUI event, which can happen several times in a frame.
        foreach (var m in Program.Mods) m.OnGUI();
        UnityEngine.Object.FlushDestroyed();
        Input.mouseScrollDelta = Vector2.zero;
        foreach (var l in _later.Where(l => l.frame <= Time.frameCount).ToArray()) { _later.Remove(l); l.act(); }
    }

    /// <summary>The rig reads input: the runtime refreshes each device first, through its virtual slot.</summary>
    static void ReadDevices()
    {
        Xr.HMD.Refresh();
        Xr.LeftController.Refresh();
        Xr.RightController.Refresh();
        HeadRead = (Xr.HMD.Position, Xr.HMD.Rotation);
        Copy(Xr.LeftController, LeftRead);
        Copy(Xr.RightController, RightRead);
    }

    static void Copy(XRController from, XRController to)
    {
        foreach (var f in typeof(XRController).GetFields(BindingFlags.Instance | BindingFlags.Public)) f.SetValue(to, f.GetValue(from));
    }

    static void React(float dt)
    {
        if (SceneStreamer.Requests.Count > 0)
        {
            var b = SceneStreamer.Requests[0]; SceneStreamer.Requests.Clear();
            if (AssetWarehouse.Instance.HasCrate(b)) LoadLevel(b.ID.Split('.').Last() + " Level", b.ID);
            else MelonLoader.MelonLogger.Msg($"[game] no level {b.ID}");
            return;
        }
        if (Rig == null) return;
        ReadDevices();
        var L = LeftRead; var R = RightRead;
        // Tracking: the headset and controllers take the poses in the tracking space.
        if (Xr.HMD.IsConnected) { Ocr.headset.localPosition = HeadRead.pos; Ocr.headset.localRotation = HeadRead.rot; }
        if (L.IsConnected) Ocr.leftController.transform.localPosition = L.Position;
        if (L.IsConnected) Ocr.leftController.transform.localRotation = L.Rotation;
        if (R.IsConnected) Ocr.rightController.transform.localPosition = R.Position;
        if (R.IsConnected) Ocr.rightController.transform.localRotation = R.Rotation;

        if (L._MenuButtonDown_k__BackingField) ToggleMenu();
        Hands.Grip(L, R);
        SeatCheck();
        if (SeatedIn != null) Seated(R, dt);
        else Locomotion(L, R, dt);
        Hands.Follow(dt);
        Hands.Fire(R);
        Hands.Slots(dt);
        MenuLaser(R);
        Spawns();
        foreach (var k in UnityEngine.Object.FindObjectsOfType<Kart>()) k.Step(Throttle(k), dt);
        Physics.Simulate(dt);
        FollowPelvis();
        // The avatar's head turns with the headset.
        var hb = Rig.avatar.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head);
        hb.rotation = Ocr.headset.rotation;
        Rig.physicsRig.m_head.position = Ocr.headset.position;
        Rig.physicsRig.m_chest.position = Ocr.headset.position - Vector3.up * 0.35f;
    }

    // The driver's throttle is the seated player's right stick.
    static float Throttle(Kart k) => k.Driver.rigManager == Rig ? RightRead._Joystick2DAxis_k__BackingField.y : 0f;

    static float _turnCd;
    public static float MenuScroll;
    static void Locomotion(XRController L, XRController R, float dt)
    {
        var stick = L._Joystick2DAxis_k__BackingField;
        var rs = R._Joystick2DAxis_k__BackingField;
        // While the pop-up menu is open the sticks' y scrolls it, and the rig stays put.
        if (UIRig.Instance.popUpMenu.m_IsActivated) { MenuScroll += Mathf.Clamp(stick.y + rs.y, -1f, 1f) * dt; stick = rs = Vector2.zero; }
        float speed = L._JoystickButton_k__BackingField ? 4.5f : 2f;
        if (Crouched) speed *= 0.5f;
        var want = Space.rotation * new Vector3(stick.x, 0, stick.y) * speed;
        var v = Pelvis.velocity;
        bool grounded = Mathf.Abs(v.y) < 0.05f;
        // With the stick let go the body coasts: only friction slows it.
        var h = new Vector3(v.x, 0, v.z);
        if (stick.sqrMagnitude > 1e-4f) h = Vector3.MoveTowards(h, want, (grounded ? 12f : 2f) * dt);
        Pelvis.velocity = new Vector3(h.x, v.y, h.z);
        if (R._AButtonDown_k__BackingField && grounded) Pelvis.velocity += Vector3.up * 4f;

        // Turning: smooth, or in steps when the rig snap turns.
        float turn = 0f;
        if (Ocr.degreesPerSnap > 0f)
        {
            _turnCd -= dt;
            if (Mathf.Abs(rs.x) > 0.7f && _turnCd <= 0f) { turn = Mathf.Sign(rs.x) * Ocr.degreesPerSnap; _turnCd = 0.25f; }
            if (Mathf.Abs(rs.x) < 0.3f) _turnCd = 0f;
        }
        else turn = rs.x * 120f * dt;
        if (turn != 0f)
        {
            var pivot = Ocr.headset.position;
            var root = Rig.transform;
            var q = Quaternion.AngleAxis(turn, Vector3.up);
            root.position = pivot + q * (root.position - pivot);
            root.rotation = q * root.rotation;
        }
        if (rs.y < -0.5f) Crouched = true;
        else if (rs.y > 0.5f) Crouched = false;
        Space.localPosition = new Vector3(0, Crouched ? -0.6f : 0f, 0);
    }

    /// <summary>The rig follows its pelvis body, which physics moved.</summary>
    static void FollowPelvis()
    {
        var root = Rig.transform;
        root.position += Pelvis.transform.position - root.TransformPoint(_pelvisRest);
        Pelvis.transform.localPosition = _pelvisRest;
        Pelvis.transform.localRotation = Quaternion.identity;
    }

    /// <summary>A seated rig stays in its seat and does not walk.</summary>
    static void Seated(XRController R, float dt)
    {
        if (SeatedIn == null || SeatedIn.rigManager != Rig) { Stand(); return; }
        Pelvis.velocity = Vector3.zero;
        Rig.transform.position = SeatedIn.transform.position - Vector3.up * 0.3f;
        Rig.transform.rotation = Quaternion.Euler(0, SeatedIn.transform.eulerAngles.y, 0);
    }

    /// <summary>Seats take and let go of the rig as their occupant changes.</summary>
    static void SeatCheck()
    {
        if (Rig == null) return;
        var s = UnityEngine.Object.FindObjectsOfType<Seat>().FirstOrDefault(x => x.rigManager == Rig);
        if (s != SeatedIn) { if (s == null) Stand(); else { SeatedIn = s; MelonLoader.MelonLogger.Msg($"[game] seated in {s.name}"); } }
    }

    static void Stand()
    {
        if (SeatedIn == null) return;
        Rig.transform.position = SeatedIn.transform.position + SeatedIn.transform.right * -1.2f + Vector3.down * 0.3f;
        MelonLoader.MelonLogger.Msg($"[game] left {SeatedIn.name}");
        SeatedIn = null;
    }

    static void ToggleMenu()
    {
        var m = UIRig.Instance.popUpMenu;
        if (m.m_IsActivated) { m.Deactivate(); return; }
        m.Activate();
        m.gameObject.SetActive(true);
        MenuScroll = 0f;
        // The menu opens 0.6 m ahead of the head, facing it.
        var head = Ocr.headset;
        var fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
        m.transform.position = head.position + fwd * 0.6f - Vector3.up * 0.15f;
        m.transform.rotation = Quaternion.LookRotation(fwd);
        MelonLoader.MelonLogger.Msg("[game] menu opened");
    }

    public static string LaserOn;
    /// <summary>The laser from the right controller ends on the menu's plane; a trigger click picks the button under its tip.</summary>
    static void MenuLaser(XRController R)
    {
        var m = UIRig.Instance.popUpMenu;
        if (!m.m_IsActivated) { if (m.gameObject.activeSelf) { m.gameObject.SetActive(false); MelonLoader.MelonLogger.Msg("[game] menu closed"); } LaserOn = null; return; }
        var c = Ocr.rightController.transform;
        var n = m.transform.forward;
        float den = Vector3.Dot(c.forward, n);
        LaserOn = null;
        if (Mathf.Abs(den) < 1e-4f) { m.cursorEnd.SetActive(false); return; }
        float t = Vector3.Dot(m.transform.position - c.position, n) / den;
        if (t <= 0f) { m.cursorEnd.SetActive(false); return; }
        var tip = c.position + c.forward * t;
        m.cursorEnd.SetActive(true);
        m.cursorEnd.transform.position = tip;
        foreach (var b in m.GetComponentsInChildren<BoxCollider>())
        {
            var l = b.transform.InverseTransformPoint(tip);
            if (Mathf.Abs(l.x) <= b.size.x / 2 && Mathf.Abs(l.y) <= b.size.y / 2) LaserOn = b.name;
        }
        if (R._TriggerButtonDown_k__BackingField && LaserOn != null)
        {
            MelonLoader.MelonLogger.Msg($"[game] menu: picked {LaserOn}");
            // Picking a button closes the menu, as the game does.
            m.Deactivate();
        }
    }

    static void Spawns()
    {
        foreach (var p in AssetSpawner.Pending.ToArray())
        {
            AssetSpawner.Pending.Remove(p);
            var id = p.s.crateRef.Barcode.ID;
            Later(3, () =>
            {
                if (!AssetWarehouse.Instance.Crates.TryGetValue(id, out var make) || make == null) { MelonLoader.MelonLogger.Msg($"[game] no crate {id}"); return; }
                var go = make();
                go.transform.position = p.pos; go.transform.rotation = p.rot;
                MelonLoader.MelonLogger.Msg($"[game] spawned {go.name} at {p.pos}");
                p.done?.Invoke(go);
            });
        }
        foreach (var c in Rig.inventory.bodySlots)
        {
            var s = c.inventorySlotReceiver;
            foreach (var b in s.SpawnRequests.ToArray())
            {
                s.SpawnRequests.Remove(b);
                Later(3, () =>
                {
                    if (!AssetWarehouse.Instance.Crates.TryGetValue(b.ID, out var make) || make == null || s == null) return;
                    var go = make();
                    go.transform.position = s.transform.position;
                    s.InsertInSlot(go.GetComponent<InteractableHost>());
                    MelonLoader.MelonLogger.Msg($"[game] spawned {go.name} into {s.transform.parent.name}");
                });
            }
        }
    }
}
