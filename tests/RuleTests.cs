/*
 * Checks the mod's own classes directly, without a played script. The static constructor maps
 * Native onto the mod's assembly and loads prefs once for all tests. Frame advances Time and polls
 * the keyboard and then the pad, so tests set key, focus and pad state through Native and call
 * Frame to see the result. Other tests build bare rigs, guns and spawn requests, call the mod's
 * classes with chosen times, and finish pending loads by hand through AssetSpawner.Pending.
 * Several tests reset input or sounds at the end so that later tests start clean.
 */
using FlatPlayer;
using Game;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.RPC;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Rules the mod's features rest on, run against the mod's own classes in this process.</summary>
public class RuleTests
{
    static RuleTests()
    {
        Native.Map(typeof(K).Assembly);
        Prefs.Init();
    }

    /// <summary>
    /// K.Poll must run before GP.Poll, because the pad reads the focus that the keyboard poll has
    /// just updated.
    /// </summary>
    static void Frame(float dt = 1f / 60f, bool lockMouse = false)
    {
        Time.Step(dt);
        K.Poll(lockMouse);
        GP.Poll(K.Focused);
    }

    [Fact]
    public void K_DownOnlyOnTheFirstFrame_TapsNeedASlowFrame_OverrideWithholds_FocusCounts()
    {
        // Down holds only on the frame the key goes down, Held lasts while the key stays down, and
        // Released marks the frame after it comes up.
        Native.stub_focus(1);
        Frame();
        Native.stub_key('Q', 1);
        Frame();
        Assert.True(K.Down('q') && K.Held('Q'));
        Frame();
        Assert.False(K.Down('Q'));
        Assert.True(K.Held('Q'));
        Native.stub_key('Q', 0);
        Frame();
        Assert.True(K.Released('Q'));

        // Down and up between two frames: a tap only when the frame was slow.
        Frame(); Frame(0.6f);
        // A down and up between frames is missed after a 1/60 s frame but counted as a tap after a
        // 0.05 s frame.
        Native.stub_key('J', 1); Native.stub_key('J', 0);
        Frame();
        Assert.False(K.Down('J'));
        Native.stub_key('J', 1); Native.stub_key('J', 0);
        Frame(0.05f);
        Assert.True(K.Down('J'));

        // Override withholds the keys the game acts on, but not from the raw reads.
        Native.stub_key('E', 1);
        // With Override on, E is withheld from Held but still seen by RawHeld and RawDown.
        K.Override = true;
        Frame();
        Assert.False(K.Held('E'));
        Assert.True(K.RawHeld('E') && K.RawDown('E'));
        K.Override = false;

        // Losing focus releases even the raw reads. The last lines put E back up and focus back on
        // for later tests.
        Native.stub_focus(0);
        Frame();
        Assert.False(K.RawHeld('E'));
        Native.stub_key('E', 0);
        Native.stub_focus(1);
    }

    [Fact]
    public void GP_DeadzoneRescales_PressedIsAnEdge_DriveMaskKeepsDPad_LostFocusOrPadReleases()
    {
        Native.stub_focus(1);
        Native.stub_pad_plug(1);
        // A left x of 0.2 sits at the deadzone edge and reads zero.
        Native.stub_pad_sticks((int)(0.2f * 32767), 0, 0, (int)(0.62f * 32767));
        Native.stub_pad_buttons(GP.A | GP.Right);
        Native.stub_pad_triggers(0, 200);
        // The pad is only expected to be connected after more than two seconds of frames, in line
        // with the 130-frame waits after a plug in the played tests.
        Frame(2.1f);
        Frame();
        Assert.True(GP.Connected);
        Assert.Equal(Vector2.zero, GP.LStick);
        // (0.62 - 0.20) / 0.80 along the stick.
        Assert.Equal(0.525f, GP.RStick.y, 2);
        Frame();
        Assert.True(GP.Held(GP.A));
        // A has been down since the first poll, so this frame holds it with no press edge, and the
        // trigger held at 200 gives no press either.
        Assert.False(GP.Pressed(GP.A));
        Assert.False(GP.RTPressed);

        // DriveMask takes the d-pad out of the button reads, while DPad still reports Right as x =
        // 1.
        GP.DriveMask = true;
        Frame();
        Assert.False(GP.Held(GP.Right));
        Assert.Equal(1f, GP.DPad.x);
        GP.DriveMask = false;

        // A d-pad held while focus or the pad goes reads released.
        Native.stub_pad_buttons(GP.Up | GP.Left);
        Frame();
        Native.stub_focus(0);
        Frame();
        Assert.Equal(Vector2.zero, GP.DPad);
        Native.stub_focus(1);
        Frame();
        Assert.True(GP.RawHeld(GP.Left));
        // Unplugging clears the connection and also the d-pad and raw button reads.
        Native.stub_pad_plug(-1);
        Frame();
        Assert.False(GP.Connected);
        Assert.Equal(Vector2.zero, GP.DPad);
        Assert.False(GP.RawHeld(GP.Left));
        Native.stub_pad_buttons(0); Native.stub_pad_sticks(0, 0, 0, 0); Native.stub_pad_triggers(0, 0);
    }

    [Fact]
    public void Pad_WriteGivesDownAndUpEdgesOnce_BadPosesFallBack()
    {
        // The first write sets A, its down flag and the trigger's down flag from 0.7. The second
        // write clears the down flag, and releasing A sets its up flag.
        var pad = new Pad { A = true, Trigger = 0.7f, Pos = new Vector3(1, 2, 3) };
        var c = new XRController();
        pad.Write(c);
        Assert.True(c._AButton_k__BackingField && c._AButtonDown_k__BackingField && c._TriggerButtonDown_k__BackingField);
        pad.Write(c);
        Assert.False(c._AButtonDown_k__BackingField);
        pad.A = false;
        pad.Write(c);
        Assert.True(c._AButtonUp_k__BackingField);
        Assert.Equal(new Vector3(1, 2, 3), c._Position_k__BackingField);

        // A NaN position falls back to (0, 1.6, 0) and a rotation of length 2 falls back to
        // identity, while the controller still reads connected.
        Pad.WritePose(c, new Vector3(float.NaN, 0, 0), Quaternion.identity);
        Assert.Equal(new Vector3(0, 1.6f, 0), c._Position_k__BackingField);
        Pad.WritePose(c, Vector3.one, new Quaternion(0, 0, 0, 2f));
        Assert.Equal(Quaternion.identity, c._Rotation_k__BackingField);
        Assert.True(c._IsConnected_k__BackingField);
    }

    /// <summary>
    /// Builds a rig, a physics rig and a pelvis body, with m_pelvis set to the pelvis for Movement
    /// and AntiFling to act on, and returns the body for velocity checks.
    /// </summary>
    static Rigidbody Pelvis(out RigManager rig)
    {
        rig = new GameObject("rig").AddComponent<RigManager>();
        rig.physicsRig = new GameObject("physics").AddComponent<PhysicsRig>();
        rig.physicsRig.transform.SetParent(rig.transform);
        var pelvis = new GameObject("pelvis").AddComponent<Rigidbody>();
        pelvis.transform.SetParent(rig.physicsRig.transform);
        rig.physicsRig.m_pelvis = pelvis.transform;
        return pelvis;
    }

    [Fact]
    public void Dash_OncePerCooldown_AlongTheMoveOrAhead()
    {
        var pelvis = Pelvis(out var rig);
        // The first dash sets 9 along the move. At 0.52 s a second call changes nothing, and at
        // 1.12 s, with no move input, the dash goes along the facing and leaves (9, 0, 9).
        Movement.Update(rig, 0.02f, Vector3.right, Vector3.forward, false, false, true, false);
        Assert.Equal(new Vector3(9, 0, 0), pelvis.velocity);
        Movement.Update(rig, 0.5f, Vector3.right, Vector3.forward, false, false, true, false);
        Assert.Equal(new Vector3(9, 0, 0), pelvis.velocity);
        Movement.Update(rig, 0.6f, Vector3.zero, Vector3.forward, false, false, true, false);
        Assert.Equal(new Vector3(9, 0, 9), pelvis.velocity);
    }

    [Fact]
    public void AntiFling_DampsAJumpWhileGuarded_NotAfterTheGuardOrADeliberatePush()
    {
        var pelvis = Pelvis(out var rig);
        // A SincePush of 9 means there was no recent push, so after Guard(0.5) a 10 m/s jump is
        // damped to zero.
        Movement.SincePush = 9f;
        AntiFling.Update(rig, 0.02f);
        AntiFling.Guard(0.5f);
        pelvis.velocity = new Vector3(10, 0, 0);
        AntiFling.Update(rig, 0.02f);
        Assert.Equal(Vector3.zero, pelvis.velocity);
        // A SincePush of 0 counts as a deliberate push, so 10 m/s stays. After 0.6 s the guard has
        // run out, and 20 m/s stays as well.
        Movement.SincePush = 0f;
        pelvis.velocity = new Vector3(10, 0, 0);
        AntiFling.Update(rig, 0.02f);
        Assert.Equal(10f, pelvis.velocity.x);
        Movement.SincePush = 9f;
        AntiFling.Update(rig, 0.6f);
        pelvis.velocity = new Vector3(20, 0, 0);
        AntiFling.Update(rig, 0.02f);
        Assert.Equal(20f, pelvis.velocity.x);
    }

    [Fact]
    public void PalletFx_HandlesCountUp_DespawnMarksStopped_UpdateForgets()
    {
        // The crate ids are registered in an initialized warehouse so the pallet's effects can be
        // found.
        var wh = AssetWarehouse.Instance = new AssetWarehouse { initialized = true };
        wh.Crates["guardpost.FlatPlayerGoku.Spawnable.KiBlastBlue"] = null;
        wh.Crates["guardpost.FlatPlayerGoku.Spawnable.BurstBlue"] = null;
        int h = PalletFx.SpawnHandle("Burst Blue", Vector3.zero, Quaternion.identity, 5f);
        Assert.True(h > 0);
        // A title the pallet lacks fails, and uses up its handle.
        Assert.Equal(0, PalletFx.SpawnHandle("Nothing", Vector3.zero, Quaternion.identity, 5f));
        // The failed spawn used up handle h + 1, so the next spawn gets h + 2.
        Assert.Equal(h + 2, PalletFx.SpawnHandle("Burst Blue", Vector3.zero, Quaternion.identity, 5f));
        var fx = new GameObject("fx").AddComponent<Poolee>();
        // Completing the load with fx ties it to handle h. Despawn marks h stopped, and Update
        // then despawns the poolee and forgets the handle, so Stopped reads false again.
        AssetSpawner.Pending[^2].done(fx.gameObject);
        Assert.False(PalletFx.Stopped(h));
        PalletFx.Despawn(h);
        Assert.True(PalletFx.Stopped(h));
        PalletFx.Update();
        Assert.True(fx.Despawned);
        Assert.False(PalletFx.Stopped(h));
        // Handle 0, the value a failed spawn returns, never reads as stopped.
        Assert.False(PalletFx.Stopped(0));
    }

    [Fact]
    public void FusionSpawner_DespawnsWhenTheLifeEndsOrTheEffectStops()
    {
        var s = new Spawnable { crateRef = new SpawnableCrateReference("x") };
        // The first entity lives 0.5 s with no effect handle, and the second lives 9 s and is tied
        // to handle 77.
        FusionSpawner.Spawn(s, Vector3.zero, Quaternion.identity, 0.5f, 0);
        AssetSpawner.Pending.Last().done(new GameObject("a"));
        FusionSpawner.Spawn(s, Vector3.zero, Quaternion.identity, 9f, 77);
        AssetSpawner.Pending.Last().done(new GameObject("b"));
        Assert.Equal(2, NetworkAssetSpawner.Entities.Count);
        // After 0.3 s both remain. After Despawn(77) and another 0.3 s, the first is past its 0.5
        // s life and the second's effect has stopped, so both go and the stop mark for 77 is
        // cleared.
        Time.Step(0.3f);
        FusionSpawner.Update();
        Assert.Equal(2, NetworkAssetSpawner.Entities.Count);
        PalletFx.Despawn(77);
        Time.Step(0.3f);
        FusionSpawner.Update();
        Assert.Empty(NetworkAssetSpawner.Entities);
        Assert.False(PalletFx.Stopped(77));
    }

    [Fact]
    public void Sounds_AFileArrivingStartsOnlyTheSourceThatWantsIt_TheOtherStillPlaysOnItsOwnArrival()
    {
        // Both sound files exist before either source asks for one.
        System.IO.Directory.CreateDirectory("UserData/FlatPlayer");
        System.IO.File.WriteAllText("UserData/FlatPlayer/Kamehameha.mp3", "");
        System.IO.File.WriteAllText("UserData/FlatPlayer/Music.mp3", "");
        Sounds.KamehamehaStart();
        Time.Step(1f / 60f);
        // The music is asked for while the other file is still on its way.
        Sounds.ToggleMusic();
        Sounds.Update();
        Time.Step(1f / 60f);
        Sounds.Update();
        var playing = Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying).Select(s => s.name);
        Assert.Equal(new[] { "FlatPlayer Kamehameha", "FlatPlayer Music" }, playing.OrderBy(n => n));
        // Stopping both leaves no playing source behind for later tests.
        Sounds.KamehamehaStop();
        Sounds.StopMusic();
    }

    /// <summary>
    /// Every gun gets a barrel box 3 cm square and length long, centred at -length/2, so it runs
    /// from the fire point at the origin back along -z. The extra parts are boxes placed at their
    /// given local positions.
    /// </summary>
    static Gun GunWith(float length, params (Vector3 at, Vector3 size)[] parts)
    {
        var gun = new GameObject("gun " + length).AddComponent<Gun>();
        gun.firePointTransform = new GameObject("fp").transform;
        gun.firePointTransform.SetParent(gun.transform, false);
        foreach (var (at, size) in parts.Append((new Vector3(0, 0, -length / 2), new Vector3(0.03f, 0.03f, length))))
        {
            var p = new GameObject("part");
            p.transform.SetParent(gun.transform, false);
            p.transform.localPosition = at;
            p.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size);
            p.AddComponent<MeshRenderer>();
        }
        return gun;
    }

    [Fact]
    public void GunGeometry_SightHeightFromTheFrontPost_OrFromAnOpticOnALongGun()
    {
        // A front post 3 cm tall at the muzzle of a 30 cm barrel: its top, less 1 mm.
        var pistol = GunGeometry.Of(GunWith(0.3f, (new Vector3(0, 0.02f, -0.01f), new Vector3(0.004f, 0.02f, 0.004f))));
        Assert.Equal(0.3f, pistol.Length, 3);
        Assert.Equal(0.029f, pistol.SightHeight, 3);
        // Unreadable meshes give no post: on an 80 cm gun an optic 8 cm up, well behind the front
        // sight, sets the sight line.
        var rifleGun = GunWith(0.8f, (new Vector3(0, 0.02f, -0.01f), new Vector3(0.004f, 0.02f, 0.004f)),
            (new Vector3(0, 0.06f, -0.5f), new Vector3(0.03f, 0.04f, 0.1f)));
        // With the meshes unreadable, the front post is not used and the optic sets the sight
        // height.
        foreach (var mf in rifleGun.GetComponentsInChildren<MeshFilter>()) mf.sharedMesh.isReadable = false;
        Assert.Equal(0.055f, GunGeometry.Of(rifleGun).SightHeight, 3);
    }
}
