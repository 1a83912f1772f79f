/*
 * Lets a player on a flat screen drive a rig built for a headset. A monitor camera is chosen and
 * made to follow the rig's head pose, with an optional view from behind and over the shoulder,
 * while fake headset and controller values are written into the game's device objects after each
 * input update. Setup picks the head and monitor cameras and adds a render hook once. Ensure
 * re-runs Setup when the cameras go stale. Follow runs from Update and again just before the
 * monitor camera renders. Per-avatar state is keyed by native pointer and rebuilt when the avatar
 * changes.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
namespace FlatPlayer
{
public static partial class Cameras
{
    public static Camera Main;      // the monitor camera rendering to the window
    public static Camera Head;      // the rig headset camera (source of the rig's head position)
    /// <summary>
    /// A 1x1 white texture, created lazily by DrawCrosshair and tinted through GUI.color for every
    /// mark it draws.
    /// </summary>
    static Texture2D _dot;

    /// <summary>
    /// Smoothed third-person distance behind the pivot; it starts at the full 2.6 m reach.
    /// </summary>
    static float _dist = 2.6f;
    /// <summary>
    /// One entry per head renderer of the current avatar, holding the enabled flag, layer, shadow
    /// mode and forceRenderingOff as they were found, so Restore can put each one back.
    /// </summary>
    static readonly List<(Renderer r, bool wasOn, int layer, UnityEngine.Rendering.ShadowCastingMode shadow, bool forced)> _head = new();
    static readonly List<Renderer> _ownHead = new();

    /// <summary>
    /// The monitor camera's mask from before third person added the body layers; it is valid only
    /// while _maskSaved is true.
    /// </summary>
    static int _savedMask;
    static int _bodyMask;
    static bool _maskSaved;
    static UnityEngine.Object _headFor;
    /// <summary>
    /// The avatar identities below are native pointers, and each is compared to notice a new
    /// avatar.
    /// </summary>
    static nint _headAvatar;
    static bool _headShown;
    static nint _boundsFor;
    static nint _ownHeadAvatar;
    static float _headLogT;

    public static void Setup(OpenControllerRig ocr)
    {
        Head = null;
        Main = null;
        _ocr = ocr;
        // The camera under the headset is preferred; otherwise the first non-null entry of
        // ocr.cameras becomes the head camera.
        if (ocr.headset != null)
            Head = ocr.headset.GetComponentInChildren<Camera>(true);
        if (Head == null && ocr.cameras != null)
            foreach (Camera c in ocr.cameras)
                if (c != null)
                {
                    Head = c;
                    break;
                }
        // With no screen camera, the head camera doubles as the monitor camera, and Follow then
        // only sets the field of view.
        Main = PickScreenCamera();
        if (Main == null)
            Main = Head;

        if (Main != null)
        {
            // Behaviours on the camera and on its parent are scanned together. Any behaviour whose
            // type name mentions tracked pose, pose driver, spectator or follow is disabled, so it
            // cannot overwrite the pose Follow writes.
            var comps = new List<Behaviour>();
            foreach (Behaviour b in Main.GetComponents<Behaviour>())
                comps.Add(b);
            if (Main.transform.parent != null)
                foreach (Behaviour b in Main.transform.parent.GetComponents<Behaviour>())
                    comps.Add(b);
            foreach (Behaviour b in comps)
            {
                if (b == null)
                    continue;
                string tn = b.GetIl2CppType().FullName;
                Log.Msg($"[FlatPlayer]   on {Main.name}: {tn} enabled {b.enabled}");
                if (tn.Contains("TrackedPose") || tn.Contains("PoseDriver") || tn.Contains("Spectator") || tn.Contains("Follow"))
                {
                    b.enabled = false;
                    Log.Msg("[FlatPlayer]   disabled " + tn);
                }
            }
            Main.enabled = true;
            Main.gameObject.SetActive(true);
            // Forced to render to the whole window as a non-stereo camera.
            Main.stereoTargetEye = StereoTargetEyeMask.None;
            Main.rect = new Rect(0, 0, 1, 1);
            if (Head != null)
            {
                // The monitor camera takes the head camera's near plane and culling mask, so it
                // sees what the headset camera would.
                Main.nearClipPlane = Head.nearClipPlane;
                Main.cullingMask = Head.cullingMask;
            }
        }

        // Other enabled cameras that draw to the screen with a greater depth would render over
        // Main, so they are switched off.
        foreach (Camera c in UnityEngine.Object.FindObjectsOfType<Camera>())
            if (Main != null && c != Main && c != Head && c.targetTexture == null && c.enabled && c.depth > Main.depth)
            {
                c.enabled = false;
                Log.Msg("[FlatPlayer] turned off overlay camera '" + c.name + "'");
            }

        Log.Msg($"[FlatPlayer] monitor camera '{Main?.name}', head camera '{Head?.name}'");

        if (!_hooked)
        {
            // The flag is set before the attempt, so a failed hook is logged once and is not
            // retried on later Setup calls.
            _hooked = true;
            try
            {
                RenderPipelineManager.beginCameraRendering += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<UnityEngine.Rendering.ScriptableRenderContext, Camera>>((Action<UnityEngine.Rendering.ScriptableRenderContext, Camera>)((ctx, cam) =>
                {
                    // Native pointers are compared. Follow re-runs right before Main renders, so
                    // that frame uses the latest head pose.
                    if (Main != null && cam != null && cam.Pointer == Main.Pointer)
                        Follow();
                }));
            }
            catch (Exception e) { Log.Once("render hook", e); }
        }
    }

    // The camera actually on the screen: the deepest camera without a render target, other than the head
    // camera and overlays.
    static Camera PickScreenCamera()
    {
        Camera best = null;
        foreach (Camera c in Camera.allCameras)
        {
            if (c == null || c == Head || c.targetTexture != null || c.name.Contains("Overlay"))
                continue;
            // Ties keep the camera found first: a camera at depth 0 replaces one at -1, but not
            // another one at 0.
            if (best == null || c.depth > best.depth)
                best = c;
        }
        return best;
    }

    static OpenControllerRig _ocr;
    static float _recheck;

    public static void Ensure(OpenControllerRig ocr)
    {
        // A countdown in unscaled seconds, so pausing the game's time scale does not stop the
        // rechecks.
        _recheck -= Time.unscaledDeltaTime;
        bool stale = Main == null || Head == null || !Main.isActiveAndEnabled || ocr != _ocr;
        // When nothing is stale, the full camera search runs at most once per second.
        if (!stale && _recheck > 0)
            return;
        _recheck = 1f;
        var best = PickScreenCamera();
        // Setup re-runs when stale, or when a different screen camera now has a strictly greater
        // depth than Main. When stale, the short-circuit keeps Main.depth from being read.
        if (stale || (best != null && best != Main && best.depth > Main.depth))
        {
            _ocr = ocr;
            Setup(ocr);
        }
    }

    public static void Update(float ads)
    {
        // Stores the aim blend that Fov and DrawCrosshair read.
        _ads = ads;
        Follow();
    }

    static float _ads, _spread;
    static bool _hooked;

    public static void Follow()
    {
        // With no separate monitor camera there is nothing to place, so only the field of view is
        // kept current.
        if (Main == null || Head == null || Main == Head)
        {
            if (Main != null)
                Main.fieldOfView = Fov();
            return;
        }

        // Main is parented to the head camera's parent, so setting localPosition to
        // Devices.HeadPos puts it in the same space the head pose is written in.
        var space = Head.transform.parent != null ? Head.transform.parent : Head.transform;
        if (Main.transform.parent != space)
            Main.transform.SetParent(space, false);
        Main.transform.localPosition = Devices.HeadPos;
        // Steadying applies only in first person; Steady also clears itself when in third person.
        if (!ThirdPerson)
            Main.transform.position = Steady(Main.transform.position);
        // The world rotation is set directly, so the parent's rotation does not tilt the view.
        Main.transform.rotation = Flat.ViewRotation;

        if (ThirdPerson) PlaceBehind(space);
        else FirstPerson();
        // Each step has its own try, so a failure in head or body handling still lets the matrices
        // and field of view update; each error is logged once.
        try { OwnHead(); } catch (Exception e) { Log.Once("own head", e); }
        try { KeepBodyDrawn(); } catch (Exception e) { Log.Once("body bounds", e); }

        // Resetting makes Unity compute these matrices again from the transform and fieldOfView
        // that were just set.
        Main.ResetWorldToCameraMatrix();
        Main.ResetProjectionMatrix();
        Main.ResetCullingMatrix();
        Main.fieldOfView = Fov();
    }

    // Only with a rig and outside loading.
    public static bool ThirdPerson => Prefs.ThirdPerson.Value && Flat.Rig != null && !Flat.Loading;

    static void PlaceBehind(Transform space)
    {
        Vector3 root = space.TransformPoint(Devices.HeadPos);
        Quaternion view = Flat.ViewRotation;
        Vector3 back = view * Vector3.back;
        Vector3 up = Vector3.up;
        Vector3 right = view * Vector3.right;
        // The pivot sits 0.25 m above and 0.45 m to the right of the head, over the right
        // shoulder.
        Vector3 pivot = root + up * 0.25f + right * 0.45f;

        float d = 2.6f;
        // A 0.2 m sphere is swept backward up to 2.6 m. Triggers, the player's own colliders and
        // anything with a rigidbody are ignored. The nearest other hit pulls the distance to 5 cm
        // short of it, with a 0.4 m minimum: a hit at 1.0 gives 0.95, and a hit at 0.3 gives 0.4.
        foreach (RaycastHit h in Physics.SphereCastAll(pivot, 0.2f, back, d, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || Flat.IsPlayer(h.collider) || h.collider.attachedRigidbody != null)
                continue;
            if (h.distance < d)
                d = Mathf.Max(0.4f, h.distance - 0.05f);
        }
        // Pulling in is immediate (t = 1); moving out eases at 4×dt. At 60 fps, going from 0.95
        // toward 2.6 gives about 1.06 after one frame.
        _dist = Mathf.Lerp(_dist, d, d < _dist ? 1f : Time.unscaledDeltaTime * 4f);
        Main.transform.position = pivot + back * _dist;

        // The mask is captured once per stretch of third person; FirstPerson clears the flag, so
        // the next stretch captures it again.
        if (!_maskSaved)
        {
            _savedMask = Main.cullingMask;
            _maskSaved = true;
            var names = new StringBuilder();
            for (int layer = 0; layer < 32; layer++)
                if ((_savedMask & (1 << layer)) == 0 && LayerMask.LayerToName(layer) != "")
                    names.Append($" {layer}:{LayerMask.LayerToName(layer)}");
            if (Prefs.Debug.Value)
                Log.Msg($"[FlatPlayer] third person: camera hides layers{names}");
            // The body mask is the union of the layers of every rig renderer, inactive ones
            // included.
            _bodyMask = 0;
            var rig = Flat.Rig;
            if (rig != null)
                foreach (Renderer r in rig.GetComponentsInChildren<Renderer>(true))
                    if (r != null)
                        _bodyMask |= 1 << r.gameObject.layer;
            if (Prefs.Debug.Value)
                Log.Msg($"[FlatPlayer] third person: your body is on layers 0x{_bodyMask:X}");
        }
        // The captured mask plus the body layers, so the player's own body is drawn from behind.
        Main.cullingMask = _savedMask | _bodyMask;
        ShowHead(true);
        // A small near plane keeps close walls and the body from being clipped when the camera is
        // pulled in.
        Main.nearClipPlane = 0.05f;
    }

    /// <summary>
    /// Once per avatar: records its head renderers (meshes skinned to the head bone or under it) and
    /// builds the stand-in head bone; each render keeps that bone on the head.
    /// </summary>
    static void OwnHead()
    {
        var av = Flat.Rig?.avatar;
        if (av == null)
            return;
        // Avatars are compared by native pointer.
        if (av.Pointer != _headAvatar)
        {
            // A new avatar: the old one's head goes back as it was before this one is recorded.
            Restore();
            _head.Clear();
            _ownHead.Clear();
            _headAvatar = av.Pointer;
            // After Restore the head is as found, which counts as shown; the next ShowHead(false)
            // then applies.
            _headShown = true;
            Animator anim = av.GetComponent<Animator>();
            _headBone = anim != null ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
            // _headAvatar is already set, so an avatar without a head bone is not searched again
            // on each call.
            if (_headBone == null)
                return;
            foreach (Renderer r in av.GetComponentsInChildren<Renderer>(true))
            {
                var smr = r as SkinnedMeshRenderer;
                // A skinned mesh counts if its root bone is at or under the head bone, or if its
                // bone list contains the head bone. Any other renderer counts only if its
                // transform is under the head bone.
                bool skinned = smr != null && (smr.rootBone != null && smr.rootBone.IsChildOf(_headBone)
                    || Array.Exists(smr.bones, b => b != null && b.Pointer == _headBone.Pointer));
                if (!skinned && !r.transform.IsChildOf(_headBone))
                    continue;
                // The original values are recorded before anything changes them.
                _head.Add((r, r.enabled, r.gameObject.layer, r.shadowCastingMode, r.forceRenderingOff));
                if (skinned)
                    _ownHead.Add(r);
            }
            MakeProxy(av);
            Log.Msg($"[FlatPlayer] own head: {_head.Count} head renderers on {av.name}");
        }
        // Runs on every call, not only when the avatar changes.
        UpdateProxy();
    }

    /// <summary>
    /// Hidden, the head leaves the monitor camera's view while its shadow stays; shown, every recorded
    /// renderer is put back. Each switch happens once until it changes.
    /// </summary>
    static void ShowHead(bool show)
    {
        if (show == _headShown)
            return;
        _headShown = show;
        if (show)
        {
            Restore();
            return;
        }
        // Only the shadow mode changes; each renderer keeps casting its shadow but is not drawn by
        // any camera.
        foreach (var (r, _, _, _, _) in _head)
            if (r != null)
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
    }

    static void Restore()
    {
        // Entries keep their original values, so Restore can run any number of times; destroyed
        // renderers compare equal to null and are skipped.
        foreach (var (r, wasOn, layer, shadow, forced) in _head)
        {
            if (r == null)
                continue;
            r.enabled = wasOn;
            r.gameObject.layer = layer;
            r.shadowCastingMode = shadow;
            r.forceRenderingOff = forced;
        }
    }

    // Once per avatar, every skinned mesh of the rig keeps updating while off screen, so the body stays
    // drawn from any view.
    static void KeepBodyDrawn()
    {
        var av = Flat.Rig?.avatar;
        // Runs once per avatar pointer.
        if (av == null || av.Pointer == _boundsFor)
            return;
        _boundsFor = av.Pointer;
        int n = 0;
        // The count covers only meshes that were switched here, not ones already set.
        foreach (SkinnedMeshRenderer smr in Flat.Rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (smr != null && !smr.updateWhenOffscreen)
            {
                smr.updateWhenOffscreen = true;
                n++;
            }
        Log.Msg($"[FlatPlayer] body stays drawn from any view ({n} body meshes)");
    }

    // A stand-in head bone under the real head's parent, held at the head's rest position from the avatar's
    // skeleton description and swapped for the real head in the own-head meshes.
    static Transform _proxy, _realHead;
    static Vector3 _proxyRest;
    static nint _restFor;

    static void MakeProxy(Il2CppSLZ.VRMK.Avatar av)
    {
        // Cleared first, so any early return leaves UpdateProxy doing nothing.
        _proxy = null;
        _realHead = null;
        Animator anim = av.GetComponent<Animator>();
        if (anim == null)
            return;
        _realHead = anim.GetBoneTransform(HumanBodyBones.Head);
        if (_realHead == null || _realHead.parent == null)
            return;
        // The rest position comes from the avatar's own skeleton description.
        bool found = false;
        if (anim.avatar != null)
            foreach (SkeletonBone sb in anim.avatar.humanDescription.skeleton)
                if (sb.name == _realHead.name)
                {
                    _proxyRest = sb.position;
                    found = true;
                    break;
                }
        if (!found)
            return;
        _proxy = new GameObject("FlatPlayer head").transform;
        _proxy.SetParent(_realHead.parent, false);
        _proxy.localPosition = _proxyRest;
        // Rotation and scale come from the real head as it is now; the position comes from the
        // rest pose.
        _proxy.localRotation = _realHead.localRotation;
        _proxy.localScale = _realHead.localScale;
        // Swap it into the own-head skinned meshes, both in the bone list and as root bone.
        foreach (var r in _ownHead)
        {
            var smr = r as SkinnedMeshRenderer;
            if (smr != null)
            {
                var bones = smr.bones;
                bool hit = false;
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] != null && bones[i].Pointer == _realHead.Pointer)
                    {
                        bones[i] = _proxy;
                        hit = true;
                    }
                // The edited array is written back only when at least one entry was swapped.
                if (hit)
                    smr.bones = bones;
                if (smr.rootBone != null && smr.rootBone.Pointer == _realHead.Pointer)
                    smr.rootBone = _proxy;
            }
        }
        if (Prefs.Debug.Value)
            Log.Msg($"[FlatPlayer] own head: stand-in head bone on {_realHead.parent.name} at {_proxyRest}");
    }

    static void UpdateProxy()
    {
        if (_proxy == null || _realHead == null)
            return;
        // The position is pinned to the rest offset from the parent, while the rotation follows
        // the real head on each call.
        _proxy.localPosition = _proxyRest;
        _proxy.localRotation = _realHead.localRotation;
    }

    static Vector3 Steady(Vector3 target)
    {
        float now = Time.unscaledTime;
        // dt is clamped to 0 to 0.1 s, so a long gap between calls cannot produce one large jump.
        float dt = Mathf.Clamp(now - _steadyLast, 0f, 0.1f);
        _steadyLast = now;
        // While moving or in third person there is no steadying, and the offset reads zero.
        if (!Flat.StandingStill || ThirdPerson)
        {
            _steadyOn = false;
            SteadyOffset = Vector3.zero;
            return target;
        }
        // On the first steady frame, or when the head moves more than 0.35 m away, the held point
        // snaps to the head.
        if (!_steadyOn || (target - _steady).magnitude > 0.35f)
        {
            _steadyOn = true;
            _steady = target;
            SteadyOffset = Vector3.zero;
            return target;
        }
        // Only horizontal drift is eased; height always follows the head.
        Vector3 move = target - _steady;
        move.y = 0;
        float speed = move.magnitude;
        // The catch-up rate grows with the square of the drift. A drift of 0.1 m gives 0.8 per
        // second, which is 1.3 mm per 60 fps frame; a drift of 0.3 m gives 3.2 per second, which
        // is 1.6 cm per frame.
        float catchUp = 0.5f + 30f * speed * speed;
        Vector3 step = move * Mathf.Clamp01(catchUp * dt);
        _steady = new Vector3(_steady.x + step.x, target.y, _steady.z + step.z);
        SteadyOffset = _steady - target;
        return _steady;
    }

    static Transform _headBone;
    static Vector3 _headRest;
    static bool _haveRest;
    static Vector3 _steady;
    static bool _steadyOn;
    static float _steadyLast;
    public static Vector3 SteadyOffset; // how far the camera is sitting off the head's true spot

    public static void FirstPerson()
    {
        // The mask is restored once, and the flag is cleared so third person captures it again
        // later.
        if (_maskSaved && Main != null)
        {
            Main.cullingMask = _savedMask;
            _maskSaved = false;
        }
        ShowHead(false);
    }

    /// <summary>
    /// Smoothstep on _ads (3a²−2a³): at 0.25 the weight toward AdsFov is 0.156, and at 0.5 it is
    /// 0.5.
    /// </summary>
    static float Fov() => Mathf.Lerp(Prefs.Fov.Value, Prefs.AdsFov.Value, _ads * _ads * (3f - 2f * _ads));

    public static void DrawCrosshair()
    {
        if (_dot == null)
        {
            _dot = new Texture2D(1, 1);
            _dot.SetPixel(0, 0, Color.white);
            _dot.Apply();
            // Kept through unloads of unused assets, so the texture survives scene changes.
            _dot.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        if (Flat.PadCursor)
        {
            // The menu cursor: a dark halo and a gold core at a fixed size.
            Vector2 m = Flat.MenuCursor;
            // GUI y runs downward, so the cursor's y is flipped against the screen height.
            float py = Screen.height - m.y;
            var old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(new Rect(m.x - 7f, py - 7f, 14f, 14f), _dot);
            GUI.color = new Color(1f, 0.75f, 0.2f, 1f);
            GUI.DrawTexture(new Rect(m.x - 5f, py - 5f, 10f, 10f), _dot);
            GUI.color = old;
            return;
        }
        if (!Prefs.Crosshair.Value || Main == null || Flat.MenuOpen)
            return;
        // The crosshair fades as _ads rises and is skipped entirely from about 0.71 upward.
        float alpha = 1f - Mathf.Clamp01(_ads * 1.4f);
        if (alpha <= 0.01f)
            return;
        float cx = Mathf.Round(Screen.width / 2f), cy = Mathf.Round(Screen.height / 2f);
        // Whole multiples of one physical pixel. A gap that lands between two pixel boundaries draws as a solid edge
        // on one side and two pixels on the other, so the lines are kept on exact pixel columns at any window size.
        float s = Mathf.Max(1f, Screen.height / 1080f);
        // The spread eases toward Flat.Walk at a rate of 10×dt.
        _spread = Mathf.Lerp(_spread, Flat.Walk, Time.unscaledDeltaTime * 10f);
        // At s = 1 with no spread, this gives a gap of 7, arms 10 long and 2 thick; the thickness
        // is never below 2.
        float gap = Mathf.Round((7f + 14f * _spread) * s), len = Mathf.Round(10f * s), t = Mathf.Max(2f, Mathf.Round(2f * s));
        Color old2 = GUI.color;
        for (int pass = 0; pass < 2; pass++)
        {
            float o = pass == 0 ? 1f : 0f; // outline, then the mark
            GUI.color = pass == 0 ? new Color(0f, 0f, 0f, 0.55f * alpha) : new Color(1f, 1f, 1f, 0.9f * alpha);
            // The four arms, top, bottom, left and right. Each is grown by o on every side in the
            // outline pass.
            GUI.DrawTexture(new Rect(cx - t/2 - o, cy - gap - len - o, t + 2*o, len + 2*o), _dot);
            GUI.DrawTexture(new Rect(cx - t/2 - o, cy + gap - o, t + 2*o, len + 2*o), _dot);
            GUI.DrawTexture(new Rect(cx - gap - len - o, cy - t/2 - o, len + 2*o, t + 2*o), _dot);
            GUI.DrawTexture(new Rect(cx + gap - o, cy - t/2 - o, len + 2*o, t + 2*o), _dot);
            // A 2x2 center dot, outlined in the same way.
            GUI.DrawTexture(new Rect(cx - 1 - o, cy - 1 - o, 2 + 2*o, 2 + 2*o), _dot);
        }
        GUI.color = old2;
    }
}
}
namespace FlatPlayer
{
// A fake controller whose values are written into the game's XRController.
public class Pad
{
    public Vector3 Pos;
    public Quaternion Rot = Quaternion.identity;
    public Vector2 Stick;
    public bool StickClick;
    public float Trigger;
    public float Grip;
    public bool A, B, Menu;

    /// <summary>
    /// Last frame's pressed state for each button, used by Btn to find presses and releases.
    /// </summary>
    bool _pStick, _pTrig, _pGrip, _pA, _pB, _pMenu;

    public void Write(XRController c)
    {
        if (c == null)
            return;
        WritePose(c, Pos, Rot);
        // The controller type is reported as Normal on every write.
        c._Type_k__BackingField = XRControllerType.Normal;

        c._Joystick2DAxis_k__BackingField = Stick;
        // Counts as touched when the stick is off center by more than 0.01 (squared 0.0001) or is
        // clicked.
        c._JoystickTouch_k__BackingField = Stick.sqrMagnitude > 0.0001f || StickClick;
        Btn(StickClick, ref _pStick, v => c._JoystickButton_k__BackingField = v, v => c._JoystickButtonDown_k__BackingField = v, v => c._JoystickButtonUp_k__BackingField = v);

        c._Trigger_k__BackingField = Trigger;
        c._TriggerForce_k__BackingField = Trigger;
        c._TriggerTouched_k__BackingField = Trigger > 0.01f;
        // The trigger reads as a button above 0.5 and as touched above 0.01.
        Btn(Trigger > 0.5f, ref _pTrig, v => c._TriggerButton_k__BackingField = v, v => c._TriggerButtonDown_k__BackingField = v, v => c._TriggerButtonUp_k__BackingField = v);

        c._Grip_k__BackingField = Grip;
        c._GripForce_k__BackingField = Grip;
        c._GripVelocity_k__BackingField = 0f;
        Btn(Grip > 0.5f, ref _pGrip, v => c._GripButton_k__BackingField = v, v => c._GripButtonDown_k__BackingField = v, v => c._GripButtonUp_k__BackingField = v);

        Btn(A, ref _pA, v => c._AButton_k__BackingField = v, v => c._AButtonDown_k__BackingField = v, v => c._AButtonUp_k__BackingField = v);
        Btn(B, ref _pB, v => c._BButton_k__BackingField = v, v => c._BButtonDown_k__BackingField = v, v => c._BButtonUp_k__BackingField = v);
        Btn(Menu, ref _pMenu, v => c._MenuButton_k__BackingField = v, v => c._MenuButtonDown_k__BackingField = v, v => c._MenuButtonUp_k__BackingField = v);

        c._ATouch_k__BackingField = A;
        c._BTouch_k__BackingField = B;
        c._IndexFinger_k__BackingField = Trigger;
        c._MiddleFinger_k__BackingField = Grip;
        c._RingFinger_k__BackingField = Grip;
        c._PinkyFinger_k__BackingField = Grip;
        // The thumb counts as curled when the grip is held or either face button is down.
        c._ThumbFinger_k__BackingField = (Grip > 0.5f || A || B) ? 1f : 0f;
    }

    /// <summary>
    /// Held follows now; down is true only on the call where now turns true, and up only on the
    /// call where it turns false. One Write per update therefore gives one-update edges.
    /// </summary>
    static void Btn(bool now, ref bool prev, Action<bool> held, Action<bool> down, Action<bool> up)
    {
        held(now);
        down(now && !prev);
        up(!now && prev);
        prev = now;
    }

    // Rejects values the tracking layer cannot use.
    public static bool Valid(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    /// <summary>
    /// NaN is checked directly. Infinity fails the norm test, which accepts a squared length within
    /// 0.1 of 1.
    /// </summary>
    public static bool Valid(Quaternion q) => !float.IsNaN(q.x) && !float.IsNaN(q.y) && !float.IsNaN(q.z) && !float.IsNaN(q.w) && Mathf.Abs(q.x*q.x + q.y*q.y + q.z*q.z + q.w*q.w - 1f) < 1e-1f;

    public static void WritePose(XRDevice d, Vector3 p, Quaternion r)
    {
        d._IsConnected_k__BackingField = true;
        d._IsTracking_k__BackingField = true;
        // An invalid pose is replaced by identity rotation at 1.6 m up, so NaN or infinite values
        // never reach the device.
        if (!Valid(p) || !Valid(r))
        {
            p = Vector3.up * 1.6f;
            r = Quaternion.identity;
        }
        d._lastPosition = p;
        d._lastRotation = r;
        d._Position_k__BackingField = p;
        d._Rotation_k__BackingField = r;
        // Velocities are zeroed on each write.
        d._Velocity_k__BackingField = Vector3.zero;
        d._AngularVelocity_k__BackingField = Vector3.zero;
        // A value slightly ahead of the game's own clock, so a pose written after the game already read this tick is not discarded.
        d._UpdateTime_k__BackingField = Time.timeAsDouble + 1.0;
        d._lastUpdateTime = Time.timeAsDouble - 1.0;
    }
}

public static class Devices
{
    public static readonly Pad Left = new Pad();
    public static readonly Pad Right = new Pad();
    /// <summary>
    /// The head starts 1.7 m up in tracking space until something writes it.
    /// </summary>
    public static Vector3 HeadPos = new Vector3(0, 1.7f, 0);
    public static Quaternion HeadRot = Quaternion.identity;

    static bool _logged;
    /// <summary>
    /// Set while a write is running; a nested call during that time returns at once.
    /// </summary>
    static bool _in;

    public static void Write(XRApi xr)
    {
        if (xr == null || _in)
            return;
        _in = true;
        try
        {
            WriteInner(xr);
        }
        finally
        {
            // Cleared in finally, so an exception does not leave writing blocked for good.
            _in = false;
        }
    }

    static void WriteInner(XRApi xr)
    {
        // VTable.Apply runs only when a left controller exists, and before any pose is written.
        if (xr.LeftController != null)
            VTable.Apply(xr);
        if (xr.HMD != null)
            Pad.WritePose(xr.HMD, HeadPos, HeadRot);
        Left.Write(xr.LeftController);
        Right.Write(xr.RightController);
        if (!_logged)
        {
            _logged = true;
            Log.Msg("[FlatPlayer] fake headset + controllers are live");
        }
    }
}

// Writes the fake headset and controllers into the game's own device objects after each input update.
[HarmonyPatch(typeof(XRApi), nameof(XRApi.OnPostNewInputUpdate))]
internal static class XRApiPostInputPatch
{
    /// <summary>
    /// Runs after the game's input update; exceptions are logged once under one key and swallowed,
    /// so the game's update goes on.
    /// </summary>
    static void Postfix(XRApi __instance)
    {
        if (!Prefs.On)
            return;
        try
        {
            Devices.Write(__instance);
        }
        catch (Exception e)
        {
            Log.Once("devices", e);
        }
    }
}
}
