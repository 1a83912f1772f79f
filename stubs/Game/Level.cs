// The test level the game stand-in builds: floor, player rig, items, wall with a ledge, an NPC, the
// menu, and the warehouse's crates. Plain boxes, sized so the mod's calls reach a result.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Game;

public static class Level
{
    public const string SpawnGun = "c1534c5a-5747-42a2-bd08-ab3b47616467";
    public const string Pallet = "guardpost.FlatPlayerGoku";

    public static GameObject Make(string name, Transform parent = null, Vector3 pos = default, Quaternion? rot = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot ?? Quaternion.identity;
        return go;
    }

    static BoxCollider Box(GameObject go, Vector3 size, Vector3 center = default)
    {
        var c = go.AddComponent<BoxCollider>(); c.size = size; c.center = center;
        return c;
    }

    /// <summary>A visible part: a box mesh with its renderer.</summary>
    static GameObject Part(string name, Transform parent, Vector3 pos, Vector3 size)
    {
        var go = Make(name, parent, pos);
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size);
        go.AddComponent<MeshRenderer>();
        return go;
    }

    static Grip AddGrip(string name, Transform parent, Vector3 pos)
    {
        var go = Make(name, parent, pos);
        Box(go, new Vector3(0.04f, 0.1f, 0.06f));
        return go.AddComponent<Grip>();
    }

    /// <summary>A loose item: entity, host and body at the root, one collider, one visible part.</summary>
    public static GameObject Item(string name, Vector3 pos, float mass, Vector3 size)
    {
        var go = Make(name, null, pos);
        go.AddComponent<MarrowEntity>();
        go.AddComponent<InteractableHost>();
        go.AddComponent<Rigidbody>().mass = mass;
        Box(go, size);
        Part("Mesh", go.transform, Vector3.zero, size);
        return go;
    }

    /// <summary>A gun: barrel along +z to the fire point, trigger grip under it, sights on top, a magazine.</summary>
    public static Gun MakeGun(string name, Vector3 pos, bool rifle, bool spawnGun = false)
    {
        float len = rifle ? 0.85f : 0.2f, muzzle = rifle ? 0.6f : 0.12f;
        var go = Item(name, pos, rifle ? 3.5f : 1.2f, new Vector3(0.05f, 0.1f, len));
        go.AddComponent<WeaponSlot>();
        var gun = spawnGun ? go.AddComponent<SpawnGun>() : go.AddComponent<Gun>();
        gun.firePointTransform = Make("FirePoint", go.transform, new Vector3(0, 0.02f, muzzle)).transform;
        // The body reaches from the muzzle back; the front sight post tops out 2.25 cm over the bore.
        var body = go.transform.Find("Mesh");
        body.localPosition = new Vector3(0, 0.02f, muzzle - len / 2);
        body.GetComponent<MeshFilter>().sharedMesh = Mesh.Box(new Vector3(0.03f, 0.03f, len));
        Part("FrontSight", go.transform, new Vector3(0, 0.0375f, muzzle - 0.01f), new Vector3(0.004f, 0.01f, 0.004f));
        gun.triggerGrip = AddGrip("TriggerGrip", go.transform, new Vector3(0, -0.04f, 0));
        Part("Magazine", go.transform, new Vector3(0, -0.06f, 0.01f), new Vector3(0.025f, 0.08f, 0.03f));
        if (rifle) gun.otherGrips = new[] { AddGrip("HandguardGrip", go.transform, new Vector3(0, 0f, 0.3f)) };
        gun.rounds = gun.magazineSize - 1; gun.chambered = true;
        return gun;
    }

    public static void BuildScene()
    {
        var floor = Make("Floor", null, new Vector3(0, -0.5f, 0));
        Box(floor, new Vector3(100, 1, 100));
        var table = Make("Table", null, new Vector3(0, 0.45f, 1.3f));
        Box(table, new Vector3(2f, 0.9f, 0.6f));
        // On the left: a ledge 1.5 m up whose face is 2 m away, and a tall wall behind it.
        var wall = Make("Ledge", null, new Vector3(-2.25f, 0.75f, 0f));
        Box(wall, new Vector3(0.5f, 1.5f, 6f));
        Box(Make("Wall", null, new Vector3(-3f, 1.5f, 0f)), new Vector3(1f, 3f, 6f));
        // The force-pull item stands 8 m away, behind and a little to the left.
        var pedestal = Make("Pedestal", null, new Vector3(-1f, 0.45f, -8f));
        Box(pedestal, new Vector3(0.5f, 0.9f, 0.5f));

        MakeGun("Pistol", new Vector3(0.4f, 0.96f, 1.25f), false);
        MakeGun("Rifle", new Vector3(-0.4f, 0.96f, 1.2f), true);
        var box = Item("Light Box", new Vector3(1.2f, 0.16f, 0f), 2f, new Vector3(0.3f, 0.3f, 0.3f));
        AddGrip("Handle", box.transform, new Vector3(0, 0.15f, 0));
        var crate = Item("Heavy Crate", new Vector3(-1.2f, 0.41f, -1.5f), 60f, new Vector3(0.8f, 0.8f, 0.8f));
        AddGrip("Handle", crate.transform, new Vector3(0, 0.4f, 0));
        var pull = Item("Pull Target", new Vector3(-1f, 1.01f, -8f), 1f, new Vector3(0.2f, 0.2f, 0.2f));
        AddGrip("Handle", pull.transform, Vector3.zero);
        pull.AddComponent<ForcePullGrip>();
        MakeNpc(new Vector3(-1f, 0.01f, 6f), Quaternion.Euler(0, 180, 0));
        Kart.Build(new Vector3(2.6f, 0f, 0f), Quaternion.identity);
        BuildMenu();
        BuildRig();
    }

    public static GameObject MakeNpc(Vector3 pos, Quaternion rot)
    {
        var go = Make("Null Body", null, pos, rot);
        go.AddComponent<AIBrain>();
        go.AddComponent<MarrowEntity>();
        go.AddComponent<Rigidbody>().mass = 60f;
        var c = go.AddComponent<CapsuleCollider>(); c.center = new Vector3(0, 0.9f, 0); c.height = 1.8f; c.radius = 0.3f;
        return go;
    }

    static void BuildMenu()
    {
        var ui = Make("UIRig");
        var rig = ui.AddComponent<UIRig>();
        UIRig.Instance = rig;
        var menuGo = Make("PopUpMenu", ui.transform);
        var menu = rig.popUpMenu = menuGo.AddComponent<PopUpMenuView>();
        menu._lastCursor = Make("Cursor Right", menuGo.transform).AddComponent<Il2CppSLZ.Bonelab.Cursor>();
        menu.cursorEnd = Make("CursorEnd", menuGo.transform);
        string[] names = { "Spawnables", "Avatars", "Level Select", "Settings" };
        for (int i = 0; i < names.Length; i++)
        {
            var b = Make("Button " + names[i], menuGo.transform, new Vector3(i % 2 == 0 ? -0.09f : 0.09f, i < 2 ? 0.05f : -0.05f, 0));
            Box(b, new Vector3(0.16f, 0.08f, 0.02f)).isTrigger = true;
        }
        menuGo.SetActive(false);
        var laser = Make("LaserCursor");
        laser.AddComponent<LaserCursor>().cursorEnd = Make("LaserEnd", laser.transform);
    }

    static void BuildRig()
    {
        var root = Make("[RigManager (Blank)]");
        var rm = root.AddComponent<RigManager>();
        rm.health = root.AddComponent<Player_Health>();
        World.Rig = rm;

        var cr = Make("Controller Rig", root.transform);
        var ocr = cr.AddComponent<OpenControllerRig>();
        rm.ControllerRig = ocr;
        ocr.degreesPerSnap = World.Opt.Snap ? 30f : 0f;
        var space = Make("TrackingSpace", cr.transform);
        ocr.vrRoot = space.transform;
        var head = Make("Headset", space.transform, new Vector3(0, 1.65f, 0));
        ocr.headset = head.transform;
        // The headset's view leaves out the body's layer, not the head.
        var headCam = head.AddComponent<Camera>();
        headCam.cullingMask = ~(1 << 8);
        ocr.cameras = new[] { headCam };
        ocr.leftController = Make("Left Controller", space.transform).AddComponent<BaseController>();
        ocr.rightController = Make("Right Controller", space.transform).AddComponent<BaseController>();

        var screen = Make("Screen Camera");
        var sc = screen.AddComponent<Camera>(); sc.depth = 1f;
        Make("Smooth Follow", screen.transform).AddComponent<MonoBehaviour>();

        var remapGo = Make("RemapRig", root.transform);
        var remap = rm.remapHeptaRig = remapGo.AddComponent<RemapRig>();
        var virt = rm.virtualHeptaRig = remapGo.AddComponent<VirtualRig>();
        remap.m_handRt = virt.m_handRt = Make("Hand Rt Target", remapGo.transform).transform;
        remap.m_handLf = virt.m_handLf = Make("Hand Lf Target", remapGo.transform).transform;
        remap.m_head = virt.m_head = head.transform;

        var prGo = Make("PhysicsRig", root.transform);
        var pr = rm.physicsRig = prGo.AddComponent<PhysicsRig>();
        var pel = Make("Pelvis", prGo.transform, new Vector3(0, 0.95f, 0));
        var pb = pel.AddComponent<Rigidbody>(); pb.mass = 30f;
        // The body's box reaches from the floor, 0.95 m below the pelvis, to the shoulders.
        Box(pel, new Vector3(0.3f, 1.4f, 0.25f), new Vector3(0, -0.25f, 0));
        pr.m_pelvis = pel.transform;
        var chest = Make("Chest", prGo.transform, new Vector3(0, 1.3f, 0));
        chest.AddComponent<Rigidbody>().isKinematic = true;
        pr.m_chest = chest.transform;
        var phead = Make("Head", prGo.transform, new Vector3(0, 1.6f, 0));
        phead.AddComponent<Rigidbody>().isKinematic = true;
        pr.m_head = phead.transform;
        pr.leftHand = MakeHand("Hand (left)", prGo.transform, -1);
        pr.rightHand = MakeHand("Hand (right)", prGo.transform, 1);
        pr.m_handLf = pr.leftHand.transform; pr.m_handRt = pr.rightHand.transform;

        var av = Make("Avatar", root.transform);
        var avatar = rm.avatar = av.AddComponent<Avatar>();
        avatar._strengthUpper = 1.2f; avatar._strengthLower = 1.5f; avatar._strengthGrip = 1f; avatar._speed = 1f; avatar._agility = 1f;
        var anim = av.AddComponent<Animator>();
        var hips = Make("Hips", av.transform, new Vector3(0, 0.95f, 0));
        var neck = Make("Neck", hips.transform, new Vector3(0, 0.55f, 0));
        var hb = Make("Head", neck.transform, new Vector3(0, 0.1f, 0));
        anim.Bones[HumanBodyBones.Head] = hb.transform;
        anim.Bones[HumanBodyBones.Hips] = hips.transform;
        anim.avatar = new UnityEngine.Avatar { humanDescription = new HumanDescription { skeleton = new[] {
            new SkeletonBone { name = "Hips", position = hips.transform.localPosition },
            new SkeletonBone { name = "Neck", position = neck.transform.localPosition },
            new SkeletonBone { name = "Head", position = new Vector3(0, 0.1f, 0) } } } };
        var face = Make("HeadMesh", av.transform).AddComponent<SkinnedMeshRenderer>();
        face.bones = new[] { neck.transform, hb.transform }; face.rootBone = hb.transform;
        Make("Hair", hb.transform).AddComponent<MeshRenderer>();
        var bodyMesh = Make("BodyMesh", av.transform).AddComponent<SkinnedMeshRenderer>();
        bodyMesh.bones = new[] { hips.transform, neck.transform }; bodyMesh.rootBone = hips.transform;
        bodyMesh.gameObject.layer = 8;

        var inv = rm.inventory = root.AddComponent<Inventory>();
        var slots = new List<SlotContainer>();
        foreach (var (n, p) in new[] {
            ("SideLf", new Vector3(-0.28f, 0.9f, 0f)), ("SideRt", new Vector3(0.28f, 0.9f, 0f)),
            ("BeltLf", new Vector3(-0.15f, 0.85f, 0.15f)), ("BeltRt", new Vector3(0.15f, 0.85f, 0.15f)),
            ("BackLf", new Vector3(-0.15f, 1.4f, -0.2f)), ("BackRt", new Vector3(0.15f, 1.4f, -0.2f)) })
        {
            var sgo = Make(n, root.transform, p);
            var sc2 = sgo.AddComponent<SlotContainer>();
            sc2.inventorySlotReceiver = Make("InventorySlotReceiver", sgo.transform).AddComponent<InventorySlotReceiver>();
            slots.Add(sc2);
        }
        inv.bodySlots = slots.ToArray();
        World.RigBuilt();
    }

    static Hand MakeHand(string name, Transform parent, int side)
    {
        var go = Make(name, parent, new Vector3(0.25f * side, 0.9f, 0.1f));
        go.AddComponent<Rigidbody>().isKinematic = true;
        Box(go, new Vector3(0.08f, 0.1f, 0.15f));
        return go.AddComponent<Hand>();
    }

    /// <summary>Crates of the warehouse: what each barcode builds when spawned.</summary>
    public static void Warehouse(bool pallet)
    {
        var wh = AssetWarehouse.Instance = new AssetWarehouse { initialized = true };
        wh.Crates[SpawnGun] = () => MakeGun("Spawn Gun", Vector3.zero, false, true).gameObject;
        wh.Crates["SampleMaker.twinseatgokart.Spawnable.2seatGoKart"] = () => Kart.Build(Vector3.zero, Quaternion.identity);
        foreach (var n in new[] { "c1534c5a-d82d-4f65-89fd-a4954e756c6c", "c1534c5a-0e54-4d5b-bdb8-31754e756c6c", "c1534c5a-2775-4009-9447-22d94e756c6c" })
            wh.Crates[n] = () => MakeNpc(Vector3.zero, Quaternion.identity);
        string[] longGuns = { "c1534c5a-571f-43dc-8bc6-8e9553686f74", "c1534c5a-d00c-4aa8-adfd-3495534d474d", "c1534c5a-1f5a-4993-bbc1-03be4d656c65" };
        string[] shortGuns = { "c1534c5a-bcb7-4f02-a4f5-da9550333530", "c1534c5a-2a4f-481f-8542-cc9545646572" };
        int k = 0;
        foreach (var n in longGuns) { int i = ++k; wh.Crates[n] = () => MakeGun("Long Gun " + i, Vector3.zero, true).gameObject; }
        foreach (var n in shortGuns) { int i = ++k; wh.Crates[n] = () => MakeGun("Short Gun " + i, Vector3.zero, false).gameObject; }
        wh.Crates[World.LevelBarcode] = null;
        wh.Crates["flatplayer.test.Level.Second"] = null;
        if (!pallet) return;
        foreach (var fx in new[] { "Ki Blast", "Kamehameha", "Burst", "Aura", "Flame Aura" })
            foreach (var c in new[] { "Blue", "Gold", "Silver" })
                foreach (var size in fx == "Kamehameha" ? new[] { " S", " M", " L" } : new[] { "" })
                    foreach (var range in fx == "Kamehameha" ? new[] { " 10", " 20", " 35", " 60", "" } : new[] { "" })
                    {
                        string title = $"{fx} {c}{size}{range}";
                        wh.Crates[Pallet + ".Spawnable." + title.Replace(" ", "")] = () => Effect(title);
                    }
        foreach (var s in new[] { "KameCharge", "KameFire", "PowerUp", "KiBlast", "KiHit", "Punch", "PunchHeavy", "Teleport" })
            wh.Crates[$"{Pallet}.Spawnable.{s}Sound"] = () => Effect(s + " Sound");
        foreach (var a in new[] { "Goku", "GokuSuperSaiyan", "GokuUltraInstinct" })
            wh.Crates[$"{Pallet}.Avatar.{a}"] = null;
    }

    static GameObject Effect(string title)
    {
        var go = Make(title);
        go.AddComponent<Poolee>();
        go.AddComponent<ParticleSystem>().isPlaying = true;
        return go;
    }
}
