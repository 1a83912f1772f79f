/*
 * Turns keyboard, mouse and gamepad input into the headset and two controller poses and buttons
 * that a VR player rig reads, once per frame. Update calls Tick first, which polls input, finds
 * and caches the rig, tracks whether a menu is up, integrates look angles, writes the head pose,
 * fills in sticks, buttons and triggers, drives the movement helpers and then places the hands for
 * the menu, a special pose or normal play. Update then handles one-shot actions: menu toggles, B
 * and Esc, vehicles, pick-up, force grab, drop, reload, melee and slots. All state lives in static
 * fields, so OnScene clears the rig references and FindRig rebuilds them on the next frame.
 * LateUpdate lets the cameras follow after the rig has moved.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SysMath = System.Math;

namespace FlatPlayer
{
    public static partial class Flat
    {
        /// <summary>
        /// _yaw and _pitch are the view angles in world degrees. _headYaw is _yaw measured from the
        /// tracking space's yaw, in -180..180 once a rig is found, and is recomputed every Tick.
        /// </summary>
        static float _yaw, _pitch, _headYaw;
        /// <summary>
        /// _menu is true while the game's pop-up menu or pointer mode is up, and most input
        /// branches on it. _pointer is the pointer mode that Esc toggles. _padSprint is a sprint
        /// latched by clicking the left stick.
        /// </summary>
        static bool _crouch, _ads, _menu, _pointer, _padSprint;
        /// <summary>
        /// _adsBlend eases toward 0 or 1 at 7 per second, so full aim takes about 0.14 s.
        /// _crouchPush counts down from 0.8 s after a crouch change while the right stick is held
        /// up or down.
        /// </summary>
        static float _adsBlend, _crouchPush;
        /// <summary>
        /// _wasCrouch is the crouch state last seen, so a change can start the push. _holdR tells
        /// the right hand to keep gripping; pick-ups set it and drops clear it.
        /// </summary>
        static bool _wasCrouch, _holdR;
        /// <summary>
        /// 0..1 blend between the left hand's side pose (0) and its reach pose (1).
        /// </summary>
        static float _lReach;
        /// <summary>
        /// World point the left hand reaches toward, chosen when the reach starts.
        /// </summary>
        static Vector3 _lReachPoint;
        /// <summary>
        /// The running attack, or None. Only StartMelee sets a non-None kind, and only while None.
        /// </summary>
        static Melee _melee = Melee.None;
        /// <summary>
        /// Normalised attack time; the attack ends once it reaches 1.
        /// </summary>
        static float _meleeT;
        /// <summary>
        /// Set after the first impulse of an attack, so MeleeHit pushes bodies once per attack.
        /// </summary>
        static bool _meleeHitDone;
        /// <summary>
        /// Seconds left to hold the left controller's menu button, set to 0.12 by ToggleMenu.
        /// </summary>
        static float _menuPulse;
        static float _bMin;       // min time a B tap counts as held (s)
        static bool _bBlock;      // close request handled, wait for B release
        static bool _bLatch;      // B pressed inside a menu; keep sending it until the menu closes
        static float _spawnListIn; // open the spawn list shortly after the menu opens

        /// <summary>
        /// The rig's open controller rig, cached by FindRig. Null means no usable rig, and Space
        /// and SpaceYaw fall back to null and 0.
        /// </summary>
        static Il2CppSLZ.Marrow.OpenControllerRig _ocr;
        /// <summary>
        /// The main camera from Cameras, refreshed in FindRig and in every Update.
        /// </summary>
        static Camera _cam;
        static float _focusT;     // seconds the game window has been focused
        static float _altT;       // how long left alt has been held
        static bool _altArmed;    // alt pressed on its own, no tab
        static Vector3 _fwLast;
        static float _fwT;        // fast-movement log throttle
        static float _itT;        // idle-event trace throttle

        /// <summary>
        /// FlyWatch counts this down by dt and logs the pelvis every 0.1 s while it stays above
        /// zero.
        /// </summary>
        public static float Watch;      // seconds of pelvis/velocity tracing to log
        static float _wT;
        static float _diagT;
        static Vector3 _dPosErr;
        static float _dAng;
        static bool _dBlocked;
        public static bool StandingStill;

        /// <summary>
        /// Horizontal head offset in the space's x and z. It drifts toward the pelvis while
        /// StandingStill and back to zero otherwise.
        /// </summary>
        static Vector2 _headShift;
        static bool _sprintInput;    // sprint sent to the rig this frame
        /// <summary>
        /// Set for the life of the rig once three matching yaw jumps are seen; FindRig clears it.
        /// </summary>
        static bool _snapTurn;       // this rig snap turns: body turns in steps
        static bool _turning;        // hysteresis for pushing the turn stick
        /// <summary>
        /// Whether the turn stick was pushed; Tick reads the previous frame's value before
        /// assigning the new one.
        /// </summary>
        static bool _pushedTurn;
        /// <summary>
        /// Count of matching snap-sized yaw jumps seen in a row; three switch _snapTurn on.
        /// </summary>
        static int _snapSeen;
        /// <summary>
        /// Size in degrees of the last counted yaw jump, used to check that the next one matches
        /// within 5 degrees.
        /// </summary>
        static float _snapStep;
        static float _lastSpaceYaw;
        /// <summary>
        /// This frame's look change in degrees: x is yaw and y is pitch with invert applied. It
        /// stays zero when look input is ignored.
        /// </summary>
        static Vector2 _lookDeg;
        /// <summary>
        /// Seconds the drop key has been held; set to -1 once ForceFreeHands fires, so it fires
        /// only once per hold.
        /// </summary>
        static float _dropHoldT;
        static bool _gunBlockedNow;

        /// <summary>
        /// Horizontal eye speed in m/s, low-pass filtered by Gait.
        /// </summary>
        static float _speed;
        /// <summary>
        /// Walk-cycle angle in radians, wrapped to 0..2π.
        /// </summary>
        static float _walkPhase;
        /// <summary>
        /// 0..1 blend toward the sprinting arm pose.
        /// </summary>
        static float _sprintBlend;
        static Vector3 _lastEye;
        /// <summary>
        /// False until Gait has stored a first eye position, so no speed is taken from a stale
        /// point.
        /// </summary>
        static bool _hasLastEye;
        static Vector3 _corrPosL;
        static Vector3 _corrPosR;
        static Vector3 _goodL;
        static Vector3 _goodR;
        static float _blockL;
        static float _blockR;
        static Vector3 _mapL;
        static Vector3 _mapR;
        static bool _mapOkL;
        static bool _mapOkR;
        static float _mapBadL;
        static float _mapBadR;
        static float _gripTL;
        static float _gripTR;
        static Vector3 _gripLastL;
        static Vector3 _gripLastR;
        static int _gripTriesL;
        static int _gripTriesR;
        static float _adsSettled;
        const float MaxCorr = 3f;
        static float _bestL = 9f;
        static float _bestR = 9f;

        /// <summary>
        /// Menu cursor in screen pixels: the mouse position, or a stick-driven position while the
        /// gamepad is active.
        /// </summary>
        static Vector2 _menuCursor;
        static float _mdT;
        static Vector2 _lastMouse;
        /// <summary>
        /// _menuYaw and _menuPitch are degrees, clamped to ±60, that bend the pointing ray so the
        /// game's laser tip lands under the cursor. They reset when the pointing hand changes.
        /// </summary>
        static float _menuYaw;
        static float _menuPitch;
        /// <summary>
        /// Which hand pointed last frame; a change resets the ray bend.
        /// </summary>
        static bool _menuLeft;
        /// <summary>
        /// Laser cursor found once by search and then reused.
        /// </summary>
        static Il2CppSLZ.Bonelab.LaserCursor _laser;

        /// <summary>
        /// The local player's rig, or null until FindRig finds one that has an open controller rig.
        /// </summary>
        public static Il2CppSLZ.Marrow.RigManager Rig { get; private set; }
        /// <summary>
        /// Called on a scene change. It clears every cached rig reference so the next FindRig
        /// searches again, and stamps _sceneT so Loading stays true for three seconds.
        /// </summary>
        public static void OnScene(string name)
        {
            _sceneT = Time.unscaledTime;
            LevelTitle = "";
            Rig = null; _ocr = null; _cam = null; _holdR = false; _melee = Melee.None; _menu = false; _pointer = false;
        }

        /// <summary>
        /// The transform the device poses are local to: the headset's parent, else the rig's
        /// vrRoot, else the controller rig itself. Head and hand positions are turned into world
        /// space through it.
        /// </summary>
        static Transform Space => _ocr != null
            ? (_ocr.headset != null && _ocr.headset.parent != null ? _ocr.headset.parent : _ocr.vrRoot != null ? _ocr.vrRoot : _ocr.transform)
            : null;

        /// <summary>
        /// Yaw of the tracking space in degrees, or 0 without a rig.
        /// </summary>
        static float SpaceYaw => Space != null ? Space.eulerAngles.y : 0;

        /// <summary>
        /// Returns at once while a rig is cached. Otherwise it searches the scene, which happens on
        /// every Tick and Update until a rig appears. On success it resets look, snap-turn
        /// detection, held input and hand correction, and sets up the cameras.
        /// </summary>
        static bool FindRig()
        {
            if (Rig != null && _ocr != null) return true;
            Rig = UnityEngine.Object.FindObjectOfType<RigManager>();
            if (Rig == null) { return false; }
            _ocr = Rig.ControllerRig?.TryCast<OpenControllerRig>();
            // A rig whose controller rig is not an open controller rig is dropped, so the next
            // call searches again.
            if (_ocr == null) { Rig = null; return false; }
            // Start looking where the space faces, so _headYaw begins at 0 and the view does not
            // jump.
            _yaw = SpaceYaw;
            _lastSpaceYaw = _yaw;
            _snapTurn = false; _snapSeen = 0; _turning = false;
            _pitch = 0;
            // Drop any held input from the old rig.
            _pointer = false; _menu = false; _holdR = false;
            // Old per-hand corrections belong to the previous rig's bodies and are cleared.
            _corrPosL = _corrPosR = Vector3.zero; _mapOkL = _mapOkR = false;
            Cameras.Setup(_ocr);
            _cam = Cameras.Main;
            Log.Msg($"[FlatPlayer] found player rig, camera {(_cam != null ? _cam.name : "none")}");
            // The session or level lookup can throw during streaming; only the title and log
            // depend on it, so failure is ignored.
            try
            {
                var lvl = SceneStreamer.Session?.Level;
                if (lvl != null) { LevelTitle = lvl.Title; Log.Msg($"[FlatPlayer] level {lvl.Title} = {lvl.Barcode.ID}"); }
            }
            catch { }
            return true;
        }

        public static void Tick()
        {
            // Unscaled time, so slow motion or pause does not slow input. Capped at 0.05 s, so a
            // 0.5 s hitch moves every blend and timer as if only 50 ms had passed.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            K.Poll(!_menu);
            bool focused = K.Focused;
            GP.DriveMask = Vehicles.Seated;
            GP.Poll(focused);

            // Any real mouse use takes the cursor back from the gamepad.
            {
                // Mouse use means a raw delta over 2 px (squared over 4) or a pointer move over 4
                // px since last frame (squared over 16); tiny jitter does not take the cursor from
                // the pad.
                bool moving = K.Delta.sqrMagnitude > 4f || (K.Pos - _lastMouse).sqrMagnitude > 16f;
                bool aiming = K.LmbDown;
                if (moving || aiming) GP.Active = false;
            }
            // Stored after the check, so the next frame compares against this frame's position.
            _lastMouse = K.Pos;

            // FindRig runs before MenuState and before any pose work; found decides whether poses
            // are computed in the rig's space.
            bool found = FindRig();
            MenuState();

            // mouse look
            _lookDeg = Vector2.zero;
            // Look only moves while the window is focused, no menu is up and the wheel is closed;
            // otherwise _lookDeg stays zero.
            if (focused && !_menu && !Wheel.Open)
            {
                // Aiming scales turn speed by the field-of-view ratio. With AdsFov 40 and Fov 80
                // the mouse turns half as fast while aiming.
                float fovScale = _ads ? Prefs.AdsFov.Value / Prefs.Fov.Value : 1f;
                // Mouse counts turn into degrees at 0.08 per count times Sensitivity. This part is
                // per frame, not per second.
                Vector2 m = K.Delta * 0.08f * Prefs.Sensitivity.Value * fovScale;
                // Right stick, squared, so a small tilt gives a small turn.
                Vector2 st = GP.RStick;
                // Stick look is in degrees per second, scaled by dt. A half tilt gives 0.5 × 0.5 =
                // 0.25 of StickLook.
                m += new Vector2(st.x * Mathf.Abs(st.x), st.y * Mathf.Abs(st.y)) * Prefs.StickLook.Value * dt * fovScale;
                _yaw += m.x;
                _lookDeg = new Vector2(m.x, Prefs.InvertY.Value ? -m.y : m.y);
                // In Unity's Euler angles a positive pitch looks down, so moving the mouse up
                // lowers _pitch unless InvertY is on.
                _pitch += Prefs.InvertY.Value ? m.y : -m.y;
                // Clamped to ±85 degrees so the view never passes straight up or down, where yaw
                // would flip.
                _pitch = Mathf.Clamp(_pitch, -85f, 85f);
                _yaw = Mathf.Repeat(_yaw, 360f);
            }

            // In toggle mode each press of C or pad down flips crouch; in hold mode crouch follows
            // the key.
            if (Prefs.ToggleCrouch.Value)
            {
                if (K.Down('C') || GP.Pressed(GP.Down)) _crouch = !_crouch;
            }
            else
                _crouch = K.Held('C') || GP.Held(GP.Down);
            // Ctrl crouches while held in either mode, without changing the toggle.
            bool crouching = _crouch || K.Held(K.Ctrl);
            // Jumping always clears a toggled crouch.
            if (K.Down(K.Space) || GP.Pressed(GP.A)) _crouch = false;
            if (GP.Pressed(GP.LS)) _padSprint = !_padSprint;
            // The pad sprint latch ends once the left stick drops under 0.3 and W is not held.
            if (GP.LStick.magnitude < 0.3f && !K.Held('W')) _padSprint = false;
            if (Prefs.ToggleAds.Value)
            {
                if (K.RmbDown || GP.LTPressed) _ads = !_ads;
            }
            else
                _ads = (K.Rmb || GP.LT > 0.4f) && !_menu;
            // A menu forces aiming off even in toggle mode.
            if (_menu) _ads = false;

            // The ADS blend as it stood last frame.
            _adsSettled = _adsBlend;
            _adsBlend = Mathf.MoveTowards(_adsBlend, _ads ? 1f : 0f, dt * 7f);

            // Example: space yaw 350 and _yaw 20 give DeltaAngle 30, so the head turns 30 degrees
            // inside the space. Without a rig the raw _yaw is used.
            _headYaw = found ? Mathf.DeltaAngle(SpaceYaw, _yaw) : _yaw;
            // Head rotation local to the space: pitch and the yaw relative to the space, no roll.
            Quaternion look = Quaternion.Euler(_pitch, _headYaw, 0f);
            float height = Prefs.Height.Value;
            // While standing still the head drifts toward the pelvis, at most 20 cm off centre.
            if (found && Space != null && Rig.physicsRig?.m_pelvis != null)
            {
                // Pelvis position in the space's local frame, so x and z compare directly with the
                // head offset.
                Vector3 sl = Space.InverseTransformPoint(Rig.physicsRig.m_pelvis.position);
                // Example: pelvis at local (0.3, _, 0.4) is 0.5 m off, so the target is clamped to
                // (0.12, 0.16). While moving the target is the centre.
                Vector2 target = StandingStill
                    ? Vector2.ClampMagnitude(new Vector2(sl.x, sl.z), 0.2f)
                    : Vector2.zero;
                // Drifts toward the pelvis at 0.04 m/s while standing still and returns to centre
                // at 0.3 m/s.
                _headShift = Vector2.MoveTowards(_headShift, target,
                    dt * (StandingStill ? 0.04f : 0.3f));
            }
            else
            {
                _headShift = Vector2.zero;
            }
            // Head height comes straight from the Height preference; only x and z move.
            Devices.HeadPos = new Vector3(_headShift.x, height, _headShift.y);
            Devices.HeadRot = look;

            var L = Devices.Left;
            var R = Devices.Right;
            // Every controller input is cleared at the start of each Tick, so nothing persists
            // from a branch that stops setting it.
            L.Stick = Vector2.zero; R.Stick = Vector2.zero;
            L.A = L.B = L.Menu = R.A = R.B = R.Menu = false;
            L.StickClick = R.StickClick = false;
            L.Trigger = R.Trigger = 0f;

            if (!_menu)
            {
                // WASD gives each axis -1, 0 or 1; opposite keys cancel.
                Vector2 move = new Vector2((K.Held('D') ? 1 : 0) - (K.Held('A') ? 1 : 0),
                                           (K.Held('W') ? 1 : 0) - (K.Held('S') ? 1 : 0));
                move += GP.LStick;
                // Normalised only above length 1, so diagonal keys (length √2) become 1 while a
                // partial stick tilt keeps its size.
                if (move.sqrMagnitude > 1f)
                    move.Normalize();
                // The previous frame's sprint, taken before this frame's decision; Movement and
                // the pad dash use it.
                bool wasSprint = _sprintInput;
                // The input is turned by the head's yaw inside the space, so the stick sent to the
                // rig is in the space's axes.
                Vector3 world = Quaternion.Euler(0, _headYaw, 0) * new Vector3(move.x, 0, move.y);
                L.Stick = new Vector2(world.x, world.z);
                // ADS and firing cancel sprint.
                bool trig = K.Lmb || GP.RT > 0.5f;
                // Sprint needs Shift or the pad latch, forward input over 0.1, and no crouch, aim
                // or trigger.
                L.StickClick = (K.Held(K.Shift) || _padSprint) &&
                               move.y > 0.1f && !crouching && !_ads && !trig;
                if (_ads || trig) _padSprint = false;
                _sprintInput = L.StickClick;
                R.A = K.Held(K.Space) || GP.Held(GP.A);
                // Any change in crouch state restarts the 0.8 s push.
                if (crouching != _wasCrouch) { _crouchPush = 0.8f; _wasCrouch = crouching; }
                if (_crouchPush > 0f)
                {
                    _crouchPush -= dt;
                    // While the push runs, the right stick is held down when crouching and up when
                    // standing.
                    R.Stick = new Vector2(0f, crouching ? -1f : 1f);
                }
                if (found)
                {
                    // Snap turning shows as single-frame jumps in the space's yaw. After three
                    // equal steps the body is turned in steps instead of smoothly.
                    float sy = SpaceYaw;
                    // Size of this frame's jump in the space's yaw.
                    float dyaw = Mathf.Abs(Mathf.DeltaAngle(_lastSpaceYaw, sy));
                    // Only counted while the turn stick was pushed last frame and the jump is
                    // between 12 and 100 degrees; detection stops once snap turning is known.
                    if (_pushedTurn && dyaw > 12f && dyaw < 100f && !_snapTurn)
                    {
                        // A step that differs from the last one starts the count over.
                        if (_snapSeen > 0 && Mathf.Abs(dyaw - _snapStep) > 5f) _snapSeen = 0;
                        _snapStep = dyaw;
                        _snapSeen++;
                        if (_snapSeen >= 3)
                        {
                            _snapTurn = true;
                            Log.Msg($"[FlatPlayer] snap turning detected ({dyaw:0} deg steps): body turns in steps");
                        }
                    }
                    _lastSpaceYaw = sy;
                    // Snap angle is read off the rig, 30 if it cannot be read.
                    float snap = 30f;
                    // Reading the rig's snap angle can throw. Values of 5 degrees or less are
                    // ignored and 30 is kept.
                    try { if (_ocr.degreesPerSnap > 5f) snap = _ocr.degreesPerSnap; } catch { }
                    // Hysteresis: smooth turning starts above 4 degrees of head yaw and stops
                    // under 1.5. With a 30 degree snap it starts above 22.5 and stops under 15.
                    float enter = _snapTurn ? snap * 0.75f : 4f;
                    float exit = _snapTurn ? snap * 0.5f : 1.5f;
                    float a = Mathf.Abs(_headYaw);
                    if (a > enter) _turning = true;
                    else if (a < exit) _turning = false;
                    // No turning while the crouch push runs, so the two uses of the right stick do
                    // not overlap.
                    _pushedTurn = _turning && _crouchPush <= 0f;
                    if (_pushedTurn)
                        R.Stick = new Vector2(_snapTurn ? Mathf.Sign(_headYaw) : Mathf.Clamp(_headYaw / 25f, -1f, 1f), R.Stick.y);
                }
                // Seated players skip walking, planting and standing checks.
                if (!Vehicles.Seated)
                {
                    try
                    {
                        // down needs the press as an event.
                        bool down = K.Down('C') || K.Down(K.Ctrl) || GP.Pressed(GP.Down);
                        // && binds tighter than ||, so this is AltDash or (pad B while sprinting
                        // last frame). AltDash is evaluated first on every frame, which keeps its
                        // timers running.
                        bool dash = AltDash(dt) || GP.Pressed(GP.B) && wasSprint;
                        // Movement gets world-yaw directions rather than head yaw, because it
                        // works in world space.
                        Movement.Update(Rig, dt,
                            Quaternion.Euler(0, _yaw, 0) * new Vector3(move.x, 0, move.y),
                            Quaternion.Euler(0, _yaw, 0) * Vector3.forward,
                            wasSprint, down,
                            dash, K.Held(K.Space) || GP.Held(GP.A));
                        // A throw inside this block is logged once under the key "movement", and
                        // the frame goes on.
                        AntiFling.Update(Rig, dt);
                        // Plant the feet while there is no movement input.
                        bool resist = move.sqrMagnitude < 0.01f && !K.Held(K.Space) &&
                            !GP.Held(GP.A) && !Goku.Flying && !Movement.Sliding && Movement.SincePush > 1f;
                        Plant.Update(Rig, dt, resist);
                        var rb = Rig.physicsRig?.m_pelvis?.GetComponent<Rigidbody>();
                        // StandingStill also needs a pelvis under 2 m/s horizontally and under 1.5
                        // m/s vertically; the head drift above reads it on the next frame.
                        StandingStill = resist && rb != null &&
                            new Vector2(rb.velocity.x, rb.velocity.z).magnitude < 2f &&
                            Mathf.Abs(rb.velocity.y) < 1.5f;
                    }
                    catch (System.Exception ex) { Log.Once("movement", ex); }
                }
                // The open wheel blocks the trigger; otherwise the stronger of left mouse and
                // right trigger is used.
                R.Trigger = Wheel.Open ? 0f : Mathf.Max(K.Lmb ? 1f : 0f, GP.RT);
                if (Vehicles.Seated)
                {
                    // Example: W (1) plus RT 0.5 gives 1.5, clamped to 1. LT and d-pad down
                    // subtract.
                    float throttle = Mathf.Clamp(move.y + GP.RT - GP.LT + GP.DPad.y, -1f, 1f);
                    float steer = Mathf.Clamp((K.Held('D') ? 1 : 0) - (K.Held('A') ? 1 : 0) + GP.LStick.x + GP.DPad.x, -1f, 1f);
                    L.Stick = Vector2.zero; // don't walk the rig around in the seat
                    L.StickClick = false; R.A = false; R.Trigger = 0f;
                    // The rig receives throttle on the right stick only while Vehicles reports
                    // driving.
                    R.Stick = new Vector2(0f, Vehicles.Driving ? throttle : 0f);
                    // Crouch push, turning and sprint latch are cleared, so none of them resume on
                    // leaving the seat.
                    _crouchPush = 0f; _pushedTurn = false; _padSprint = false;
                    Vehicles.Drive(steer, dt);
                }

            }
            else
            {
                // In a menu both triggers act as click: full on left mouse, pad A or RT over 0.5.
                R.Trigger = L.Trigger = K.Lmb || GP.Held(GP.A) || GP.RT > 0.5f ? 1f : 0f;
                // Scroll wheel plus d-pad up and down, sent on both sticks' y and clamped to
                // -1..1.
                float scr = K.Scroll + (GP.Held(GP.Up) ? 1f : 0f) - (GP.Held(GP.Down) ? 1f : 0f);
                if (Mathf.Abs(scr) > 0.01f) L.Stick = R.Stick = new Vector2(0f, Mathf.Clamp(scr, -1f, 1f));
                // The sticks move the menu cursor.
                Vector2 pad = GP.LStick + GP.RStick;
                if (pad != Vector2.zero)
                {
                    // Full tilt moves the cursor 0.9 screen heights per second; at 1080 px that is
                    // 972 px/s. It stays inside the screen.
                    _menuCursor += pad * (Screen.height * 0.9f) * dt;
                    _menuCursor = new Vector2(
                        Mathf.Clamp(_menuCursor.x, 0f, Screen.width),
                        Mathf.Clamp(_menuCursor.y, 0f, Screen.height));
                }
            }
            // Holds the menu button for the whole pulse, so the press lasts more than one frame.
            if (_menuPulse > 0f)
            {
                _menuPulse -= dt;
                L.Menu = true;
            }

            // B on the right controller. A tap is held for at least half a second so the game sees it.
            if (K.RawDown('B') || GP.RawPressed(GP.Left)) _bMin = 0.5f;
            if (_bMin > 0) _bMin -= dt;
            bool bp = K.RawHeld('B') || GP.RawHeld(GP.Left) || _bMin > 0f;
            // The block set when Update closes the menu lasts until B is fully up, minimum time
            // included.
            if (!bp) _bBlock = false;
            // B pressed in a menu latches, and the latch holds until the menu closes.
            if (bp && !_bBlock && _menu) _bLatch = true;
            if (!_menu) _bLatch = false;
            // B is sent while pressed and not blocked, or while latched.
            if ((bp && !_bBlock) || _bLatch) R.B = true;

            // Without a rig or camera the hands go to fixed offsets from the head and the rest of
            // Tick is skipped.
            if (!found || _cam == null)
            { DefaultHands(look); return; }

            Transform root = Space;
            // World eye position from the space-local head position plus the camera steadying
            // offset; also published as Eye.
            Vector3 eye = Eye = root.TransformPoint(Devices.HeadPos) + Cameras.SteadyOffset;
            // World look rotation from _pitch and _yaw.
            Quaternion lookW = ViewRotation;
            // Gait runs before any hand pose, because SidePose reads the walk phase and sprint
            // blend.
            Gait(eye, dt);

            if (_menu)
            { MenuHands(root, eye, lookW); return; }

            // Goku's pose takes over both hands when it has one.
            var physR = Rig.physicsRig?.rightHand;
            // When Goku.HandPose returns true, both hands take its poses and the normal hand code
            // below is skipped for this frame. It is told whether the right hand is empty.
            if (Goku.HandPose(eye, lookW, physR != null && !physR.HasAttachedObject(),
                out var rPos, out var rRot, out var lPos, out var lRot))
            {
                SetHand(Devices.Right, physR, root, rPos, rRot, dt, false, 0);
                SetHand(Devices.Left, Rig.physicsRig?.leftHand, root, lPos, lRot, dt, false, 0);
                // Both hands close partly (0.4) only while Goku.Punching.
                Devices.Right.Grip = Devices.Left.Grip = Goku.Punching ? 0.4f : 0f;
                return;
            }

            RightHand(root, eye, lookW, dt);
            LeftHand(root, eye, lookW, dt);

            // The diagnostics below only log and run only with the Debug preference; some also
            // need the build's debug tools.
            if (Prefs.Debug.Value) Diag(dt);
            if (Build.DebugTools && Prefs.Debug.Value) FlyWatch(dt);
            Vehicles.Trace(dt);
            if (Build.DebugTools && Prefs.Debug.Value && K.Held(122)) IdleTrace(dt);
        }

        /// <summary>
        /// Dash on a tap of left alt alone, fired on release. Holding it too long
        /// or pressing Tab while it is down (alt-tab) cancels it.
        /// </summary>
        static bool AltDash(float dt)
        {
            // Counts how long the window has been focused; losing focus resets it to 0.
            _focusT = K.Focused ? _focusT + dt : 0f;
            bool held = K.Held(164);
            // Runs once per hold, on its first frame: _altT set to a tiny non-zero value marks the
            // hold as seen.
            if (held && !_altArmed && _altT == 0f)
            {
                // Armed only if the window was focused for over 0.3 s and the press arrived as an
                // event this frame, so a key already down when focus returned does not arm.
                _altArmed = _focusT > 0.3f && K.Down(164);
                _altT = 0.0001f;
            }
            // No dash while held; Tab or a hold over 0.35 s disarms. A 0.5 s hold therefore
            // returns false on release.
            if (held) { _altT += dt; if (K.RawHeld(K.Tab) || _altT > 0.35f) _altArmed = false; return false; }
            // Fires only on the release frame of an armed tap; a 0.2 s tap returns true once, and
            // the state resets.
            bool fire = _altArmed && _altT > 0f;
            _altArmed = false; _altT = 0f;
            return fire;
        }

        /// <summary>When the rig stands still for no visible reason, find out why.</summary>
        static void IdleTrace(float dt)
        {
            // Decrements and tests in one step, logging at most every 0.1 s.
            if ((_itT -= dt) > 0f) return;
            _itT = 0.1f;
            var pel = Rig?.physicsRig?.m_pelvis;
            if (pel == null || _cam == null) return;
            var rb = pel.GetComponent<Rigidbody>();
            var cp = _cam.transform.position;
            Vector3 sp = Space != null ? Space.position : Vector3.zero;
            Log.Msg($"[FlatPlayer] idle pel ({pel.position.x:0.000},{pel.position.z:0.000}) "
                  + $"v {(rb != null ? new Vector2(rb.velocity.x, rb.velocity.z).magnitude : 0):0.00} "
                  + $"cam ({cp.x:0.000},{cp.z:0.000}) space ({sp.x:0.000},{sp.z:0.000}) "
                  + $"yaw {_yaw:0.0} spaceYaw {SpaceYaw:0.0} headYaw {_headYaw:0.0} "
                  + $"turning {_turning} Rstick {Devices.Right.Stick} Lstick {Devices.Left.Stick} "
                  + $"plant {Plant.On} push {Plant.LastPush.magnitude:0.000} crouchPush {_crouchPush:0.0}");
            // Cleared after logging, so the next line shows only pushes since this one.
            Plant.LastPush = Vector3.zero;
        }

        /// <summary>Logs the pelvis while it moves faster than 6 m/s, and traces it while Watch runs.</summary>
        static void FlyWatch(float dt)
        {
            var pel = Rig?.physicsRig?.m_pelvis;
            if (pel == null || dt <= 0) return;
            var rb = pel.GetComponent<Rigidbody>();
            if (rb == null) return;
            var v = rb.velocity;
            // While Watch runs, the pelvis and head are logged every 0.1 s.
            if (Watch > 0f)
            {
                Watch -= dt;
                _wT -= dt;
                if (_wT <= 0) { _wT = 0.1f;
                    Log.Msg($"[FlatPlayer] watch pelvis {pel.position} v {v.magnitude:0.0} " +
                        $"head {Rig.physicsRig.m_head.position}"); }
            }
            _fwT -= dt;
            // Speeds between 6 and 200 m/s are logged, at most every 0.25 s, with what each hand
            // holds.
            if (v.magnitude > 6f && v.magnitude < 200f && _fwT <= 0)
            {
                _fwT = 0.25f;
                var d = Rig.physicsRig.rightHand;
                Log.Msg($"[FlatPlayer] FLY v {v} ({v.magnitude:0.0} m/s) holdR {_holdR} " +
                    $"rHeld {(d != null && d.HasAttachedObject() ? d.m_CurrentAttachedGO.name : "-")} " +
                    $"lHeld {(Rig.physicsRig.leftHand.HasAttachedObject() ? Rig.physicsRig.leftHand.m_CurrentAttachedGO.name : "-")}");
            }
        }

        /// <summary>
        /// Logs the pitch, aim blend, pelvis height above ground, hand corrections, gun and sight
        /// state, then the right hand's positions in view space through each rig layer.
        /// </summary>
        static void Diag(float dt)
        {
            _diagT -= dt;
            if (_diagT > 0) return;
            // Sample faster while looking down.
            _diagT = _pitch > 40f ? 0.25f : 1f;
            var pel = Rig.physicsRig?.m_pelvis;
            float gap = -1f;
            // gap stays -1 when nothing solid lies within 5 m under the pelvis.
            if (pel != null && Physics.Raycast(pel.position, Vector3.down, out var gh, 5f, ~0, QueryTriggerInteraction.Ignore))
                gap = gh.distance;
            var lhD = Rig.physicsRig?.leftHand;
            // True when the left hand holds the same gun as the right.
            bool held = lhD != null && lhD.HasAttachedObject() && _rightGun != null && GunOf(lhD.m_CurrentAttachedGO) == _rightGun;
            Log.Msg($"[FlatPlayer] diag pitch {_pitch:0} ads {_adsBlend:0.0} pos {(pel != null ? pel.position.ToString() : "-")} pelvis+{gap:0.00}m " +
                      $"corrR {_corrPosR.magnitude:0.00} (blk {_blockR:0.0}) corrL {_corrPosL.magnitude:0.00} (blk {_blockL:0.0}) " +
                      $"gun {(_rightGun != null ? _rightGun.name : "-")} fb {_fbPos.magnitude:0.00}/{Quaternion.Angle(Quaternion.identity, _fbRot):0}deg " +
                      $"sightFix {_sightFix.x * 100:0.0},{_sightFix.y * 100:0.0}cm twoHand {held} gripR {Quaternion.Angle(Quaternion.identity, _gripR):0} gripL {Quaternion.Angle(Quaternion.identity, _gripL):0} " +
                      $"| {GP.Raw}");
            var sp = Space;
            var camT = _cam != null ? _cam.transform : null;
            // Local helper: a transform's position in the camera's frame, or zero when either is
            // missing.
            Vector3 V(Transform t) => (t == null || camT == null) ? Vector3.zero : camT.InverseTransformPoint(t.position);
            // The commanded right controller position is space-local, so it goes to world through
            // the space and then into the camera's frame.
            Vector3 cmdv = (sp != null && camT != null) ? camT.InverseTransformPoint(sp.TransformPoint(Devices.Right.Pos)) : Vector3.zero;
            Log.Msg($"[FlatPlayer] diag   R(view) cmd {cmdv} ctrlT {V(_ocr.rightController?.transform)} remap {V(Rig.remapHeptaRig?.m_handRt)} virt {V(Rig.virtualHeptaRig?.m_handRt)} phys {V(Rig.physicsRig?.rightHand?.transform)} physRigHand {V(Rig.physicsRig?.m_handRt)} " +
                      $"| rot cmd/remap {Quaternion.Angle(sp != null ? sp.rotation * Devices.Right.Rot : Quaternion.identity, Rig.remapHeptaRig?.m_handRt != null ? Rig.remapHeptaRig.m_handRt.rotation : Quaternion.identity):0} remap/phys {(Rig.remapHeptaRig?.m_handRt != null && Rig.physicsRig?.rightHand != null ? (Quaternion.Inverse(Rig.remapHeptaRig.m_handRt.rotation) * Rig.physicsRig.rightHand.transform.rotation).eulerAngles.ToString() : "-")} " +
                      $"virt/phys {((Rig.virtualHeptaRig?.m_handRt != null && Rig.physicsRig?.rightHand != null) ? Quaternion.Angle(Rig.virtualHeptaRig.m_handRt.rotation, Rig.physicsRig.rightHand.transform.rotation).ToString("0") : "-")}");
            // Only with a right-hand gun: muzzle, hand, wanted pose and foregrip positions in view
            // space.
            if (_rightGun != null && _cam != null)
            {
                var muz = _rightGun.firePointTransform;
                var rh = Rig.physicsRig.rightHand.transform;
                Log.Msg($"[FlatPlayer] diag   muzzle(view) {camT.InverseTransformPoint(muz.position)}  rhand(view) {camT.InverseTransformPoint(rh.position)}  want(view) {(_gunWantValid ? camT.InverseTransformPoint(_gunWantPos).ToString() : "-")}  posErr {_dPosErr} ({_dPosErr.magnitude:0.00}) ang {_dAng:0} blocked {_dBlocked}  lhand(view) {(lhD != null ? camT.InverseTransformPoint(lhD.transform.position).ToString() : "-")} foregrip(view) {(Foregrip(_rightGun) != null ? camT.InverseTransformPoint(Foregrip(_rightGun).transform.position).ToString() : "-")}");
            }
        }

        public static Vector3 Eye;

        /// <summary>The gun in the right hand.</summary>
        public static Il2CppSLZ.Marrow.Gun HeldGun => _rightGun;

        static bool RightHolding
        {
            get
            {
                var d = Rig?.physicsRig?.rightHand;
                return d != null && d.HasAttachedObject();
            }
        }

        static bool HoldingSpawnGun
        {
            get
            {
                var d = Rig?.physicsRig?.rightHand;
                return d != null && d.HasAttachedObject() && GunOf(d.m_CurrentAttachedGO)?.TryCast<Il2CppSLZ.Bonelab.SpawnGun>() != null;
            }
        }

        // Walk cycle, driven by the eye's horizontal speed: one cycle per 1.7 m walked.
        static void Gait(Vector3 eye, float dt)
        {
            // Zero or negative dt would divide by zero below, so the frame is skipped.
            if (dt <= 0) return;
            // NaN guards
            if (float.IsNaN(eye.x) || float.IsInfinity(eye.x)) return;
            // Any NaN in the gait state resets it all, and the next call starts again from a fresh
            // eye sample.
            if (float.IsNaN(_speed) || float.IsNaN(_walkPhase) || float.IsNaN(_sprintBlend)
                || float.IsNaN(_lastEye.x)) { _speed = 0f; _walkPhase = 0f; _sprintBlend = 0f; _hasLastEye = false; }
            if (_hasLastEye)
            {
                var v = eye - _lastEye;
                v.y = 0;
                // Horizontal speed only; height changes from crouching do not count as walking.
                float s = v.magnitude / dt;
                // Over 15 m/s is treated as a jump in position: the sample counts as 0, and gun
                // feedback and hand mapping are reset.
                if (s > 15f) { s = 0f; _fbRot = Quaternion.identity; _fbPos = Vector3.zero; _mapOkL = _mapOkR = false; }
                // Low-pass at 8 per second; at dt 0.016 each sample moves the speed about 13% of
                // the way.
                _speed = Mathf.Lerp(_speed, s, Mathf.Clamp01(dt * 8f));
            }
            _lastEye = eye; _hasLastEye = true;
            // The phase grows 2π per 1.7 m, so walking at 1.7 m/s gives one arm cycle per second.
            _walkPhase = Mathf.Repeat(_walkPhase + _speed * dt * (2 * Mathf.PI / 1.7f), 2 * Mathf.PI);
            // Sprint pose blends in at 5 per second, but only while sprint is sent and speed is
            // over 2 m/s.
            _sprintBlend = Mathf.MoveTowards(_sprintBlend, _sprintInput && _speed > 2f ? 1f : 0f, dt * 5f);
        }

        /// <summary>
        /// Walk strength 0..1, full at 2.2 m/s; 1.1 m/s gives 0.5.
        /// </summary>
        internal static float Walk => Mathf.Clamp01(_speed / 2.2f);

        /// Resting arm pose at the side, in the look frame, swinging with the walk cycle.
        static void SidePose(bool rightSide, Vector3 eye, Quaternion flatW, out Vector3 pos, out Quaternion rot)
        {
            float side = rightSide ? 1f : -1f;
            // The left arm runs half a cycle (π) behind the right, so the arms swing in
            // opposition.
            float phase = Mathf.Sin(_walkPhase + (rightSide ? 0 : Mathf.PI));
            // Swing size grows with walk speed and reaches full size only while sprinting.
            float amp = Walk * Mathf.Lerp(0.6f, 1f, _sprintBlend);
            float swing = phase * amp;
            // The local offset is side, down and forward from the eye in the flat look frame.
            // Sprinting raises the hand and pushes it forward, and the swing lifts it at both ends
            // and moves it back and forth.
            var local = new Vector3(side * Mathf.Lerp(0.23f, 0.2f, _sprintBlend), // hips, not ears
                Mathf.Lerp(-0.82f, -0.62f, _sprintBlend) + Mathf.Abs(swing) * Mathf.Lerp(0.04f, 0.1f, _sprintBlend) + Mathf.Max(0f, swing) * 0.05f,
                Mathf.Lerp(0.03f, 0.08f, _sprintBlend) + swing * Mathf.Lerp(0.2f, 0.3f, _sprintBlend));
            pos = eye + flatW * local;
            // tilt with the swing; sprint pitches the hand further
            var wav = Quaternion.Euler(-swing * Mathf.Lerp(40f, 70f, _sprintBlend) - _sprintBlend * 45f, 0, 0);
            // The hand points down, with its up axis forward, and is tilted by the swing about its
            // x axis.
            rot = flatW * Quaternion.LookRotation(wav * Vector3.down, wav * Vector3.forward);
        }

        static void DefaultHands(Quaternion look)
        {
            // Positions are local to the space: the right hand sits ahead of the head along the
            // full look, and the left hangs at the side turned by yaw only.
            Devices.Right.Pos = Devices.HeadPos + look * new Vector3(0.18f, -0.25f, 0.35f);
            Devices.Right.Rot = look;
            Devices.Left.Pos = Devices.HeadPos + Quaternion.Euler(0, _headYaw, 0) * new Vector3(-0.22f, -0.55f, 0.1f);
            Devices.Left.Rot = Quaternion.Euler(0, _headYaw, 0);
        }

        /// <summary>
        /// Normalises by hand; a near-zero or NaN length gives identity instead of a division by
        /// zero.
        /// </summary>
        static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-6f || float.IsNaN(m)
                ? Quaternion.identity
                : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        /// <summary>
        /// E or pad B; InteractDown is the press event and InteractHeld the hold.
        /// </summary>
        static bool InteractDown => K.Down('E') || GP.Pressed(GP.B);
        static bool InteractHeld => K.Held('E') || GP.Held(GP.B);

        /// <summary>
        /// How far the held body has turned relative to the hand since the reference
        /// settled. The reference follows the body for its first 0.8 seconds.
        /// </summary>
        static float SlipAngle(Transform hand, float dt)
        {
            // Without a held body there is nothing to slip, so 0 is returned.
            if (_frameBody == null) return 0f;
            var q = Quaternion.Inverse(hand.rotation) * _frameBody.transform.rotation;
            // _slipRefT accumulates across calls; for its first 0.8 s the reference is retaken
            // every call, so it settles on the pose at the end of that window.
            if (_slipRefT < 0.8f)
            {
                _slipRefT += dt;
                _slipRef = q;
                return 0f;
            }
            return Quaternion.Angle(_slipRef, q);
        }

        /// <summary>
        /// Makes the held gun a quarter of its mass (at least 0.15 kg per body) and eases
        /// the bodies of any previous gun back to their full mass.
        /// </summary>
        static nint _lightGun;

        /// <summary>
        /// _lightMasses holds the bodies of the current light gun with their full masses.
        /// _restoring holds bodies still easing back to their full mass.
        /// </summary>
        static readonly List<(Rigidbody, float)> _lightMasses = new();
        static readonly List<(Rigidbody, float)> _restoring = new();

        /// <summary>
        /// Called with the held gun, or null. Each call first moves restoring bodies toward full
        /// mass, then acts only when the gun changes.
        /// </summary>
        static void Lighten(Il2CppSLZ.Marrow.Gun gun)
        {
            // Walks backward so RemoveAt does not skip the next entry.
            for (int i = _restoring.Count - 1; i >= 0; i--)
            {
                var (keep, full) = _restoring[i];
                try
                {
                    if (keep == null) { _restoring.RemoveAt(i); continue; }
                    // Returns full mass per second of scaled time; a 2 kg body at 0.5 kg is back
                    // in 0.75 s.
                    keep.mass = Mathf.MoveTowards(keep.mass, full, full * Time.deltaTime);
                    if (Mathf.Approximately(keep.mass, full)) _restoring.RemoveAt(i);
                }
                catch { _restoring.RemoveAt(i); }
            }

            // Compared by native pointer, so the same gun is not lightened again each frame.
            var p = gun != null ? gun.Pointer : System.IntPtr.Zero;
            if (p == _lightGun) return;
            // Restore every previous gun, not only the last one.
            _restoring.AddRange(_lightMasses);
            _lightMasses.Clear();
            _lightGun = p;
            if (gun == null) return;
            try
            {
                // The gun's whole entity, not only the root's own rigidbody.
                var ent = gun.GetComponentInParent<MarrowEntity>();
                var root = ent != null ? ent.gameObject : gun.gameObject;
                foreach (var rb in root.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb == null) continue;
                    float full = rb.mass;
                    // A body still easing back keeps its recorded full mass, so switching guns
                    // back and forth never shrinks it further.
                    var prior = _restoring.FindIndex(x => x.Item1 != null && x.Item1.Pointer == rb.Pointer);
                    if (prior >= 0) { full = _restoring[prior].Item2; _restoring.RemoveAt(prior); }
                    _lightMasses.Add((rb, full));
                    // A quarter of full mass with a floor of 0.15 kg: 2 kg becomes 0.5 kg, and 0.4
                    // kg becomes 0.15 kg rather than 0.1.
                    rb.mass = Mathf.Max(0.15f, full * 0.25f);
                }
            }
            catch (System.Exception ex) { Log.Once("lighten", ex); }
        }

        /// <summary>
        /// The support grip in front of the trigger grip, found by name and position
        /// rather than named by the gun. Guns whose barrel reaches less than 30 cm past
        /// the trigger are one handed. The result is cached per gun.
        /// </summary>
        static Il2CppSLZ.Marrow.Grip Foregrip(Il2CppSLZ.Marrow.Gun gun)
        {
            // One cached result for the last gun asked about; asking for a different gun
            // recomputes and replaces it.
            if (gun == _foreFor) return _foreGrip;
            _foreFor = gun;
            _foreGrip = null;
            var trigger = gun.triggerGrip;
            var fp = gun.firePointTransform;
            if (trigger == null || fp == null) return null;
            // Barrel length along the muzzle's forward axis, measured from the trigger grip.
            float barrel = Vector3.Dot(fp.position - trigger.transform.position, fp.forward);
            if (barrel < 0.3f) return null;
            // Candidates are the gun's declared other grips, then every grip in its entity,
            // inactive ones included, deduplicated by native pointer and leaving out the trigger
            // grip.
            var candidates = new List<Grip>();
            if (gun.otherGrips != null)
                foreach (var g in gun.otherGrips)
                    if (g != null) candidates.Add(g);
            var ent = gun.GetComponentInParent<MarrowEntity>();
            foreach (var g in (ent != null ? ent.gameObject : gun.gameObject).GetComponentsInChildren<Grip>(true))
                if (g != null && g != trigger && !candidates.Exists(x => x.Pointer == g.Pointer))
                    candidates.Add(g);
            float bestScore = float.MinValue;
            foreach (var g in candidates)
            {
                if (g == null || g.IsInteractionDisabled) continue;
                string n = g.name.ToLowerInvariant();
                // Grips named for action parts, magazines or stocks are skipped.
                if (n.Contains("slide") || n.Contains("charg") || n.Contains("bolt") || n.Contains("mag")
                    || n.Contains("cock") || n.Contains("lever") || n.Contains("hammer") || n.Contains("stock"))
                    continue;
                // "handle" is skipped unless the name is "handguard", which also contains "guard".
                if (n.Contains("handle") && !n.Contains("handguard")) continue;
                // Grip position in the muzzle's frame, so y is height above the barrel line.
                var local = fp.InverseTransformPoint(g.transform.position);
                float along = Vector3.Dot(g.transform.position - trigger.transform.position, fp.forward);
                if (along < 0.08f || along > barrel) continue;
                bool fore = n.Contains("fore") || n.Contains("guard") || n.Contains("pump");
                bool front = fore || n.Contains("barrel") || n.Contains("front");
                // unnamed grips above the barrel line are not supports
                if (!front && local.y > 0.03f) continue;
                if (along > 0.55f) continue;
                // Named fore grips get 2, other front names 1, plus half the distance. A "fore"
                // grip 0.3 m out scores 2.15 and beats an unnamed one at 0.5 m (0.25).
                float score = along * 0.5f + (fore ? 2f : front ? 1f : 0f);
                if (score > bestScore) { bestScore = score; _foreGrip = g; }
            }
            // Logged once per gun, because the result is cached.
            Log.Msg($"[FlatPlayer] {gun.name}: {(_foreGrip != null ? "two-handed on " + _foreGrip.name : "one-handed")}");
            return _foreGrip;
        }

        /// <summary>
        /// Puts the left hand on the held gun's foregrip, placed relative to where the
        /// right hand is meant to hold the gun, and blended in over about a quarter second.
        /// </summary>
        static bool TwoHand(Pad L, Transform root, float dt)
        {
            // Two-handing needs the preference, a right-hand gun, no attack running and a valid
            // wanted right-hand pose.
            if (!Prefs.TwoHanded.Value || _rightGun == null || _melee != Melee.None || !_gunWantValid)
                return false;
            var lh = Rig.physicsRig?.leftHand;
            var rh = Rig.physicsRig?.rightHand;
            if (lh == null || rh == null)
                return false;
            if (_rightGun.firePointTransform == null) return false;
            var fg = Foregrip(_rightGun);
            if (fg == null) return false; // one handed weapon, left hand free as before
            // A left hand holding this same gun is let go, so the pose below drives it; any other
            // held item keeps it out of two-handing.
            if (lh.HasAttachedObject())
            {
                // Anything else in the left hand is left alone.
                if (GunOf(lh.m_CurrentAttachedGO) != _rightGun) return false;
                lh.DetachObject();
            }
            var fgPos = fg.transform.position;
            var fgRot = lh.transform.rotation;
            try
            {
                // The grip's own hand target is used only when it is within 30 cm of the grip and
                // not NaN.
                var t = fg.GetTargetInWorld(lh);
                if ((t.position - fgPos).magnitude < 0.3f && !float.IsNaN(t.position.x))
                { fgPos = t.position; fgRot = t.rotation; }
            }
            catch { }

            var fpT = _rightGun.firePointTransform;
            var fwd = fpT.forward;
            var up = fpT.up;
            var rgt = fpT.right;
            // Centre the grip on the barrel then roll the hand under it.
            var onBarrel = fg.transform.position
                + fwd * Vector3.Dot(fgPos - fg.transform.position, fwd);
            // Sideways offset of the target from that line, with no component along the barrel.
            var gripDelta = Vector3.ProjectOnPlane(fgPos - onBarrel, fwd);
            // Below the barrel, leaning 0.35 to the side opposite the muzzle's right axis.
            var lift = (-up - rgt * 0.35f).normalized;
            if (gripDelta.magnitude > 0.005f)
            {
                // Turns the offset, keeping its length, to point along lift, and turns the hand
                // with it.
                var turn = Quaternion.FromToRotation(gripDelta.normalized, lift);
                fgPos = onBarrel + turn * gripDelta;
                fgRot = turn * fgRot;
            }
            else fgPos = onBarrel + lift * 0.03f;

            // Carry the grip point from where the right hand is to where it is wanted.
            var inv = Quaternion.Inverse(Rig.physicsRig.rightHand.transform.rotation);
            // The grip point is put in the right hand's current frame and rebuilt around the
            // wanted right-hand pose, so the left hand lands where the foregrip will be once the
            // right hand arrives.
            var fullPos = _gunWantPos + _gunWantRot * (inv * (fgPos - Rig.physicsRig.rightHand.transform.position));
            var fullRot = _gunWantRot * (inv * fgRot);
            // Push the hand 2 cm further under the barrel.
            var roll = _gunWantRot * (inv * lift);
            fullPos += roll * 0.02f;
            // 4 per second, so the blend takes 0.25 s, eased by Smooth.
            _foreBlend = Mathf.MoveTowards(_foreBlend, 1f, dt * 4f);
            var b = Smooth(_foreBlend);
            // Blended from wherever the hand is.
            var pos = Vector3.Lerp(lh.transform.position, fullPos, b);
            var rot = Quaternion.Slerp(lh.transform.rotation, fullRot, b);
            SetHand(L, lh, root, pos, rot, dt, false, 0f);
            // A light 0.3 grip on the foregrip.
            L.Grip = 0.3f;
            return true;
        }

        /// <summary>
        /// Lets go of the right-hand gun with the left hand, if held, and restarts the foregrip
        /// blend from 0.
        /// </summary>
        public static void ReleaseLeftFromGun()
        {
            var lh = Rig?.physicsRig?.leftHand;
            if (lh != null && lh.HasAttachedObject() && _rightGun != null && GunOf(lh.m_CurrentAttachedGO) == _rightGun)
                lh.DetachObject();
            _foreBlend = 0f;
        }

        static void LeftHand(Transform root, Vector3 eye, Quaternion lookW, float dt)
        {
            var L = Devices.Left;
            Vector3 fwd = lookW * Vector3.forward;
            Vector3 up = lookW * Vector3.up;
            var flatW = root.rotation * Quaternion.Euler(0, _headYaw, 0);
            // LB reaches out unless Goku.Active.
            bool padReach = GP.Pressed(GP.LB) && !Goku.Active;
            // E first tries a vehicle seat; a seat taken ends any reach.
            if (InteractDown && !padReach && Vehicles.TryInteract(Rig, eye, fwd))
                _reaching = false;
            else if (InteractDown || padReach)
            {
                // Interact picks up first, then force grabs, and only reaches out when both miss.
                _reaching = padReach || !PickUp(true);
                if (_reaching && !padReach && ForceGrab(true)) _reaching = false;
                if (_reaching)
                {
                    // Default point 0.6 m ahead, replaced by the first non-player hit within
                    // Reach.
                    _lReachPoint = eye + fwd * 0.6f;
                    if (Physics.Raycast(eye, fwd, out var hit, Prefs.Reach.Value, ~0, QueryTriggerInteraction.Ignore)
                        && !IsPlayer(hit.collider))
                        _lReachPoint = hit.point;
                }
            }
            // Letting go of both interact and LB ends the reach.
            if (!InteractHeld && !GP.Held(GP.LB)) _reaching = false;
            // Reach blends at 6 per second, about 0.17 s each way.
            _lReach = Mathf.MoveTowards(_lReach, _reaching ? 1f : 0f, dt * 6f);
            SidePose(false, eye, flatW, out var sidePos, out var sideRot);
            var reachPos = _lReachPoint - fwd * 0.08f;
            var reachRot = Quaternion.LookRotation(fwd, up) * Quaternion.Euler(0, 0, 90f);
            var pos = Vector3.Lerp(sidePos, reachPos, Smooth(_lReach));
            var rot = Quaternion.Slerp(sideRot, reachRot, Smooth(_lReach));
            // Two-handing only while not reaching and the reach has nearly retracted; when it
            // takes the hand, LeftHand returns here.
            if (!_reaching && _lReach < 0.05f && TwoHand(L, root, dt)) return;
            // Any other path restarts the foregrip blend.
            _foreBlend = 0f;
            SetHand(L, Rig.physicsRig?.leftHand, root, pos, rot, dt, true, _lReach < 0.5f ? 0.2f : 0f);
            var lh = Rig.physicsRig?.leftHand;
            bool near = lh != null && (lh.transform.position - _lReachPoint).magnitude < 0.3f;
            if (lh != null && lh.HasAttachedObject()) near = true;
            // Closes fully only near the end of a reach (over 0.85) and within 30 cm of the point,
            // or while already holding.
            L.Grip = _reaching && _lReach > 0.85f && near ? 1f : 0f;
            // Never keep hold of another player's item once the reach ends.
            if (!_reaching && lh != null && lh.HasAttachedObject() && OtherPlayer(lh.m_CurrentAttachedGO))
            {
                try
                {
                    var held = lh.m_CurrentAttachedGO;
                    lh.DetachObject();
                    foreach (var g in GripsOf(held))
                        try { g.ForceDetach(lh); } catch { }
                }
                catch (System.Exception e) { Log.Once("free left", e); }
                // After letting go, any joints still tying this hand to the other player are cut.
                CutJointsToOthers(lh);
            }
        }

        static void StartMelee()
        {
            // One attack at a time; presses during an attack are ignored.
            if (_melee != Melee.None) return;
            var rh = Rig?.physicsRig?.rightHand;
            var held = rh != null && rh.HasAttachedObject() ? rh.m_CurrentAttachedGO : null;
            // Empty hand punches, a gun bashes, anything else swings.
            if (held == null) _melee = Melee.Punch;
            else if (GunOf(held) != null) _melee = Melee.Bash;
            else _melee = Melee.Swing;
            _meleeT = 0f;
            _meleeHitDone = false;
            Log.Msg($"[FlatPlayer] melee: {_melee}");
        }

        /// <summary>
        /// Seconds per attack: 0.42 for a swing, 0.3 for a punch or bash.
        /// </summary>
        static float MeleeLength => _melee == Melee.Swing ? 0.42f : 0.3f;

        static void MeleePose(Vector3 eye, Quaternion lookW, float dt, out Vector3 pos, out Quaternion rot)
        {
            // Normalised time advances by dt over the attack length; the pose uses it clamped to
            // 0..1.
            _meleeT += dt / MeleeLength;
            float t = Mathf.Clamp01(_meleeT);
            Vector3 fwd = lookW * Vector3.forward;
            Vector3 up = lookW * Vector3.up;
            Vector3 right = lookW * Vector3.right;
            if (_melee == Melee.Swing)
            {
                // Wind up over the shoulder, cut down across the body, return to rest.
                var rest = eye + right * 0.2f - up * 0.24f + fwd * 0.38f;
                var start = eye + right * 0.32f + up * 0.18f + fwd * 0.05f;
                var end = eye - right * 0.28f - up * 0.35f + fwd * 0.55f;
                // Swing timeline: 0 to 0.3 winds up from rest, 0.3 to 0.7 cuts (s from 0 to 1),
                // 0.7 to 1 returns to rest.
                float s = t < 0.3f ? 0f : Smooth((t - 0.3f) / 0.4f);
                if (t < 0.3f) start = Vector3.Lerp(rest, start, Smooth(t / 0.3f));
                pos = t < 0.7f ? Vector3.Lerp(start, end, s) : Vector3.Lerp(end, rest, Smooth((t - 0.7f) / 0.3f));
                rot = lookW * Quaternion.Euler(Mathf.Lerp(-75f, 55f, s), -20f, Mathf.Lerp(-30f, 40f, s));
                // The hit lands once the cut is past 45%.
                if (s > 0.45f) MeleeHit(eye, fwd, 1f);
            }
            else
            {
                // Punch or gun bash: out and back.
                float k = t < 0.35f ? Smooth(t / 0.35f) : 1f - Smooth((t - 0.35f) / 0.65f);
                bool bash = _melee == Melee.Bash;
                var from = eye + right * 0.18f - up * (bash ? 0.26f : 0.24f) + fwd * 0.3f;
                var to = eye + right * (bash ? 0.12f : 0.05f) - up * (bash ? 0.2f : 0.12f) + fwd * 0.7f;
                pos = Vector3.Lerp(from, to, k);
                rot = lookW * Quaternion.Euler(bash ? 60f * k : 0f, bash ? -25f * k : 0f, 0f);
                // Hit after 30% of the attack, at 0.85 strength for a bash and 0.6 for a punch.
                if (t > 0.3f) MeleeHit(eye, fwd, bash ? 0.85f : 0.6f);
            }
            // Ends the attack; the next StartMelee can begin.
            if (_meleeT >= 1f) _melee = Melee.None;
        }

        /// <summary>One impulse per attack to every loose body in front of the eye.</summary>
        static void MeleeHit(Vector3 eye, Vector3 fwd, float strength)
        {
            if (_meleeHitDone) return;
            _meleeHitDone = true;
            // A body with several colliders is hit once.
            var seen = new HashSet<nint>();
            // A 0.25 m sphere swept 1.6 m from the eye; the player's own colliders, kinematic
            // bodies and repeated bodies are skipped.
            foreach (var hit in Physics.SphereCastAll(eye, 0.25f, fwd, 1.6f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || IsPlayer(hit.collider)) continue;
                var rb = hit.rigidbody;
                if (rb == null || rb.isKinematic || !seen.Add(rb.Pointer)) continue;
                // Impulse along the look, scaled by MeleeForce, strength and Goku.MeleeMult, at
                // the hit point.
                rb.AddForceAtPosition(fwd * Prefs.MeleeForce.Value * strength * Goku.MeleeMult, hit.point, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// Seconds set by pick-ups and slots (1.2, 1.5), zeroed by Drop.
        /// </summary>
        static float _grabWait;
        static float _orphanT;
        static float _dropPendingT, _dropT;
        static Il2CppSLZ.Marrow.Grip _snatching;
        /// <summary>
        /// Starts at 9, above Drop's 1.2 s check, so no snatch counts as in flight until one is
        /// started.
        /// </summary>
        static float _snatchT = 9f;
        static GameObject _lastHeld;
        static GameObject _dropItem;
        static bool _fromPickup;
        /// <summary>
        /// Native pointers of joints already logged by OrphanJoints, so each is reported once.
        /// </summary>
        static readonly HashSet<nint> _orphanSeen = new();

        static Il2CppSLZ.Bonelab.PopUpMenuView Menu
        {
            get
            {
                // The local player's own UI rig, so another player's menu never answers.
                return Il2CppSLZ.Bonelab.UIRig.Instance == null ? null
                    : Il2CppSLZ.Bonelab.UIRig.Instance.popUpMenu;
            }
        }

        static void MenuState()
        {
            var m = Menu;
            // A menu counts as open when the game's pop-up is activated or pointer mode is on.
            bool open = (m != null && m.m_IsActivated) || _pointer;
            if (open != _menu)
            {
                _menu = open;
                // Opening centres the cursor on the screen.
                if (open) _menuCursor = new Vector2(Screen.width / 2f, Screen.height / 2f);
                Log.Msg($"[FlatPlayer] menu {(open ? "open" : "closed")} (lock blocked {MenuLock.Blocked} closes so far)");
            }
        }

        public static Vector2 MenuCursor => _menuCursor;
        /// <summary>
        /// The gamepad cursor is shown only in a menu with the pad active.
        /// </summary>
        public static bool PadCursor => _menu && GP.Active;

        static void MenuHands(Transform root, Vector3 eye, Quaternion lookW)
        {
            // With the gamepad in use the pad keeps its cursor.
            if (!GP.Active) _menuCursor = K.Pos;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            var m = Menu;
            // The game's own pop-up menu, versus pointer mode, which uses the laser cursor.
            bool vr = m != null && m.m_IsActivated;
            if (_laser == null) _laser = UnityEngine.Object.FindObjectOfType<Il2CppSLZ.Bonelab.LaserCursor>();
            bool left; Transform tip = null;
            if (vr)
            {
                left = m._lastCursor != null && m._lastCursor.isLeft;
                if (m.cursorEnd != null) tip = m.cursorEnd.transform;
            }
            else
            {
                var c = _laser != null ? _laser.activeController : null;
                // The left hand points when the laser's active controller is the left controller,
                // compared by native pointer.
                left = c != null && _ocr.leftController != null && c.Pointer == _ocr.leftController.Pointer;
                if (_laser != null && _laser.m_isActive && !_laser.cursorHidden && _laser.cursorEnd != null)
                    tip = _laser.cursorEnd.transform;
            }
            if (left != _menuLeft) { _menuLeft = left; _menuYaw = _menuPitch = 0; }

            // Bend the pointing ray until the laser's tip sits under the cursor.
            var cam = _cam.transform;
            if (tip != null && tip.gameObject.activeInHierarchy && tip.position.sqrMagnitude > 0.01f)
            {
                // The laser tip in screen pixels; only tips in front of the camera (z over 0.05)
                // are used.
                Vector3 s = _cam.WorldToScreenPoint(tip.position);
                if (s.z > 0.05f)
                {
                    Vector2 d = MenuCursor - new Vector2(s.x, s.y);
                    // k is degrees per pixel from the vertical field of view: 60 degrees over 1080
                    // px is about 0.056. A 100 px miss is about 5.6 degrees, and a = dt × 7
                    // applies a fraction each frame.
                    float k = _cam.fieldOfView / Screen.height;
                    float a = Mathf.Clamp01(dt * 7f);
                    _menuYaw = Mathf.Clamp(_menuYaw + d.x * k * a, -60f, 60f);
                    // Screen y grows upward while positive pitch looks down, so y error is
                    // subtracted.
                    _menuPitch = Mathf.Clamp(_menuPitch - d.y * k * a, -60f, 60f);
                }
            }
            var ray = _cam.ScreenPointToRay(MenuCursor);
            // The camera ray through the cursor, bent by the pitch and yaw corrections.
            Vector3 dir = Quaternion.AngleAxis(_menuYaw, cam.up) * (Quaternion.AngleAxis(_menuPitch, cam.right) * ray.direction);

            Vector3 up = lookW * Vector3.up, lft = lookW * Vector3.right, fwd = lookW * Vector3.forward;
            // The pointing hand sits 15 cm to its own side, 22 cm down and 38 cm forward of the
            // eye.
            Vector3 wPos = eye + lft * (left ? -0.15f : 0.15f) - up * 0.22f + fwd * 0.38f;
            // The pointing hand follows the cursor; the other rests at the side.
            var wH = left ? Devices.Left : Devices.Right;
            var oH = left ? Devices.Right : Devices.Left;
            SetHand(wH, left ? Rig.physicsRig?.leftHand : Rig.physicsRig?.rightHand,
                    root, wPos, Quaternion.LookRotation(dir, up), dt, true, 0f);
            // Yaw-only frame for the resting side pose.
            var flatW = Quaternion.Euler(0, lookW.eulerAngles.y, 0);
            SidePose(!left, eye, flatW, out var oPos, out var oRot);
            SetHand(oH, left ? Rig.physicsRig?.rightHand : Rig.physicsRig?.leftHand,
                root, oPos, oRot, dt, true, 0.2f);
            oH.Trigger = 0f;
            oH.Stick = Vector2.zero;
            // Keep holding what the right hand has while the menu is up.
            Devices.Right.Grip = _holdR ? 1f : 0f;
            Devices.Left.Grip = 0f;
        }

        public static void Update()
        {
            // Tick runs first, so input, the menu flag and hand poses are current for the actions
            // below.
            Tick();
            Unpause.Check();

            // Everything below needs a rig.
            if (!FindRig()) return;

            // Cameras are checked and the camera reference refreshed every frame, then updated
            // with the aim blend.
            Cameras.Ensure(_ocr);
            _cam = Cameras.Main;
            Cameras.Update(_adsBlend);

            if (Build.DebugTools && K.Down(118))
            {
                try { Rig.health.TAKEDAMAGE(10000f); Log.Msg("[FlatPlayer] test: killed player"); }
                catch (System.Exception e) { Log.Msg("[FlatPlayer] kill failed " + e.Message); }
            }
            if (K.Down(K.Tab) || GP.Pressed(GP.Start)) ToggleMenu();
            // The raw B press closes an open game menu. Each Deactivate in this file is preceded
            // by MenuLock.Allow.
            if (GP.RawPressed(GP.Left) || K.RawDown('B'))
            {
                if (_menu && Menu != null && Menu.m_IsActivated)
                {
                    MenuLock.Allow(0.4f);
                    // Close now and ignore B until it is released.
                    _bLatch = false;
                    Menu.Deactivate();
                    _bBlock = true;
                }
                else Log.Msg("[FlatPlayer] B held (right controller)");
            }
            // Counts down the delay set by ToggleMenu; when it passes zero with the menu still up,
            // the spawn list opens once.
            if (_spawnListIn > 0f)
            {
                _spawnListIn -= Time.unscaledDeltaTime;
                var m = Menu;
                if (_spawnListIn <= 0f && m != null && m.m_IsActivated)
                {
                    try { MenuLock.Allow(0.4f); m._AddSpawnMenu_b__65_0(); }
                    catch (System.Exception e) { Log.Once("spawn list", e); }
                }
            }
            // Pad B in a menu acts like Esc.
            bool padEsc = _menu && GP.Pressed(GP.B);
            // Menu clicks call MenuLock.Allow with 0.6 s.
            if (_menu) { if (K.LmbDown || GP.Pressed(GP.A) || GP.RTPressed) MenuLock.Allow(0.6f); }
            if (K.Down(K.Esc) || GP.Pressed(GP.Back) || padEsc)
            {
                // Close the real menu if it is the one up, otherwise toggle pointer mode.
                var m = Menu;
                if (m != null && m.m_IsActivated) { MenuLock.Allow(0.4f); m.Deactivate(); _pointer = false; }
                else _pointer = !_pointer && !padEsc;
                Log.Msg("[FlatPlayer] pointer mode " + (_pointer ? "on" : "off"));
            }

            // Vehicle seats in view.
            if (!_menu && _cam != null && (K.RawDown('E') || (Goku.Active ? GP.RawPressed(GP.Y) : GP.Pressed(GP.B))))
            {
                if (Vehicles.TryInteract(Rig, _cam.transform.position, _cam.transform.forward))
                    Vehicles.Consumed = Time.frameCount;
            }

            try { Goku.Update(Rig, _cam, _menu); } catch (System.Exception e) { Log.Once("goku", e); }

            // No item actions while a menu is up.
            if (_menu) return; // no items while a menu is up
            // When Wheel.Update returns true, the rest of this frame's item input is skipped.
            if (Wheel.Update(Rig, ref _holdR, ref _grabWait)) return;

            SpawnGunGiver.Update(Rig, ref _holdR, ref _grabWait);
            if (K.Down('T') || GP.Pressed(GP.Up)) SpawnGunGiver.Give(Rig, ref _holdR, ref _grabWait);

            if (GP.Pressed(GP.X)) Reload();
            if (GP.Pressed(GP.Y)) { ReleaseLeftFromGun(); Slots.Next(Rig, ref _holdR, ref _grabWait); }
            if (GP.Pressed(GP.Right)) Drop();
            // Holding drop frees both hands.
            if (K.Held('G') || GP.Held(GP.Right))
            { if (_dropHoldT >= 0f && (_dropHoldT += Time.unscaledDeltaTime) > 0.6f) { _dropHoldT = -1; ForceFreeHands(); } }
            else _dropHoldT = 0f;
            if (GP.Pressed(GP.RS)) StartMelee();
            if (Build.DebugTools && K.Down(117)) TestLoadout.Give(Rig);
            if (Build.DebugTools && K.RawDown(119)) TestEnemies.Spawn(Rig, _yaw);
            if (Build.DebugTools && K.RawDown(115)) TestEnemies.SpawnCar(Rig, _yaw);
            if (Build.DebugTools && K.RawDown(120)) DumpNearby();
            if (Build.DebugTools && K.Down(116) && Prefs.TestLevel.Value.Length > 0)
                SceneStreamer.Load(new Il2CppSLZ.Marrow.Warehouse.Barcode(Prefs.TestLevel.Value), null);

            // F tries a pick-up and falls back to a force grab, which logs a miss.
            if (K.Down('F')) { if (!PickUp(true)) ForceGrab(); }
            if (K.Down('G')) Drop();
            if (K.Down('R')) Reload();
            if (K.Down('V') || K.MmbDown) StartMelee();
            // Keys '1' to '6' pick slots 0 to 5, letting the left hand off the gun first.
            for (int i = 0; i < 6; i++)
                if (K.Down('1' + i)) { ReleaseLeftFromGun(); Slots.Use(i, Rig, ref _holdR, ref _grabWait); }
        }

        static void ToggleMenu()
        {
            var m = Menu;
            // An open menu is closed; otherwise the menu button is pulsed for 0.12 s.
            if (m != null && m.m_IsActivated) { MenuLock.Allow(0.4f); m.Deactivate(); return; }
            _menuPulse = 0.12f;
            var rh = Rig?.physicsRig?.rightHand;
            // Holding a spawn gun also opens the spawn list 0.35 s later, once the menu is up.
            if (rh != null && rh.HasAttachedObject() && GunOf(rh.m_CurrentAttachedGO)?.TryCast<Il2CppSLZ.Bonelab.SpawnGun>() != null)
                _spawnListIn = 0.35f;
        }

        /// <summary>
        /// Aim assist. Loose bodies are gathered along the aim line and in front of the feet,
        /// and the grip with the smallest angle off the aim plus distance wins. Grips low near
        /// the feet get a wider cone and a bonus, larger when looking down.
        /// </summary>
        static bool PickUp(bool quiet = false)
        {
            var rh = Rig.physicsRig?.rightHand;
            if (rh == null || _cam == null) return false;
            var cam = _cam.transform;
            Vector3 eye = cam.position;
            Vector3 fwd = cam.forward;
            float reach = Prefs.Reach.Value;
            Grip best = null;
            float bestScore = float.MaxValue;
            // Bodies already scored, by native pointer; a body with many colliders is scored once.
            var seen = new HashSet<nint>();
            // Holstered guns are not picked up from the world.
            var holstered = Slots.Holstered(Rig);
            var already = rh.HasAttachedObject() ? rh.m_CurrentAttachedGO : null;
            var leftHeld = Rig.physicsRig?.leftHand != null && Rig.physicsRig.leftHand.HasAttachedObject()
                ? Rig.physicsRig.leftHand.m_CurrentAttachedGO?.GetComponentInParent<Rigidbody>() : null;
            var samples = new List<(Vector3, float)>();
            // Spheres along the aim line, growing with distance.
            for (float d = 0.4f; d <= reach + 0.01f; d += 0.4f)
                samples.Add((eye + fwd * d, 0.30f + d * 0.3f));
            Vector3 planar = Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
            // Approximate foot height: eye minus Height plus 15 cm.
            Vector3 feet = eye - Vector3.up * (Prefs.Height.Value - 0.15f);
            // Two wide probes in front of the feet, 0.5 and 1.3 m ahead along the flat look.
            samples.Add((feet + planar * 0.5f, 0.9f));
            samples.Add((feet + planar * 1.3f, 0.9f));
            // How far the view looks down: 0 at or above the horizon, 1 at 60 degrees down or
            // more; 30 degrees down gives 0.5.
            float down = Mathf.Clamp01(Vector3.Angle(fwd, Vector3.down) < 90f ? (90f - Vector3.Angle(fwd, Vector3.down)) / 60f : 0f);
            foreach (var (probe, volume) in samples)
            {
                var hits = Physics.OverlapSphere(probe, volume, ~0, QueryTriggerInteraction.Ignore);
                for (int hi = 0; hi < hits.Length; hi++)
                {
                    var col = hits[hi];
                    if (col == null || IsPlayer(col)) continue;
                    var rb = col.attachedRigidbody;
                    if (rb == null || rb.isKinematic || !seen.Add(rb.Pointer)) continue;
                    if (rb.mass > 40f) continue; // walls and vehicles stay off the list
                    if (AnchoredToWorld(rb)) continue; // mounted guns and light fixtures: raycastable, ungrabbable
                    if (holstered.Contains(rb.Pointer)) continue; // a stored gun only pops out when assigned
                    if (leftHeld != null && leftHeld.Pointer == rb.Pointer) continue;
                    // The item already in the right hand is skipped.
                    if (already != null && SameItem(rb.gameObject, already)) continue;
                    var g = BestGrip(rb, eye, fwd);
                    if (g == null) continue;
                    var diff = g.transform.position - eye;
                    float offAim = Vector3.Angle(fwd, diff);
                    // Low means within 0.6 m above the feet; low grips get a 70 degree cone
                    // instead of 50.
                    bool low = g.transform.position.y < feet.y + 0.6f;
                    float cone = low ? 70f : 50f;
                    if (offAim > cone) continue;
                    if (diff.magnitude > reach + 0.6f) continue;
                    // 5 degrees per metre along the aim line.
                    float score = offAim + diff.magnitude * 5f - (low ? 10f + 15f * down : 0f);
                    if (score < bestScore) { bestScore = score; best = g; }
                }
            }
            if (best == null) { if (!quiet) Log.Msg("[FlatPlayer] nothing to pick up there"); return false; }
            // Let go of the old item first, then snatch the new one.
            if (rh.HasAttachedObject())
            {
                _holdR = false;
                rh.DetachObject();
            }
            // The old item is let go first; the snatch then starts, and its timers and _holdR are
            // set so the grip is kept.
            best.Snatch(rh, false);
            _snatching = best; _snatchT = 0f; _dropT = 0f; _fromPickup = true;
            _holdR = true; _grabWait = 1.2f;
            Log.Msg($"[FlatPlayer] picked up {best.gameObject.name}");
            return true;
        }

        /// <summary>True when anything but the player is on the aim line within reach.</summary>
        static bool SomethingInReach(Vector3 eye, Vector3 fwd)
        {
            var hits = Physics.RaycastAll(eye, fwd, Prefs.Reach.Value, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var c = hits[i].collider;
                if (c != null && !IsPlayer(c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Pull the nearest grippable body in the aim cone, up to 12 m away, into the right
        /// hand: through its force-pull grip if it has one, otherwise by snatching a grip.
        /// </summary>
        static bool ForceGrab(bool quiet = false)
        {
            var rh = Rig.physicsRig?.rightHand;
            if (rh == null || _cam == null) return false;
            var cam = _cam.transform;
            Vector3 eye = cam.position;
            Vector3 fwd = cam.forward;
            var holstered = Slots.Holstered(Rig);
            Rigidbody best = null;
            float bestScore = float.MaxValue;
            // A 0.25 m sphere swept up to 12 m; bodies over 40 kg, kinematic, holstered or already
            // in hand are skipped.
            foreach (var hit in Physics.SphereCastAll(eye, 0.25f, fwd, 12f, ~0, QueryTriggerInteraction.Ignore))
            {
                var col = hit.collider;
                if (col == null || IsPlayer(col)) continue;
                var rb = col.attachedRigidbody;
                if (rb == null || rb.isKinematic || rb.mass > 40f) continue;
                if (holstered.Contains(rb.Pointer)) continue;
                // Declared bodies have a force-pull grip or belong to a Noose; they skip the
                // anchor and line-of-sight checks.
                bool declared = rb.GetComponentInChildren<ForcePullGrip>(true) != null || Noose.IsPart(rb.gameObject);
                // Anchored bodies only count when they declare themselves pullable.
                if (!declared && AnchoredToWorld(rb)) continue;
                if (rh.HasAttachedObject() && SameItem(rb.gameObject, rh.m_CurrentAttachedGO)) continue;
                if (rb.GetComponentInChildren<Grip>() == null) continue;
                // Skip bodies hidden behind something else.
                if (!declared)
                {
                    // Blocked when a ray toward the centre of mass meets another non-player
                    // collider more than 0.2 m nearer than the body.
                    if (Physics.Raycast(eye, (rb.worldCenterOfMass - eye).normalized, out var blocker, hit.distance,
                            ~0, QueryTriggerInteraction.Ignore)
                        && blocker.collider.attachedRigidbody != rb && !IsPlayer(blocker.collider)
                        && blocker.distance < hit.distance - 0.2f)
                        continue;
                }
                // Angle off the aim weighs a fifth of a point per degree against metres.
                float sc = Vector3.Angle(fwd, rb.worldCenterOfMass - eye) * 0.2f + hit.distance;
                if (sc < bestScore) { bestScore = sc; best = rb; }
            }
            if (best == null)
            {
                // Describe the miss.
                var all = new System.Text.StringBuilder();
                // On a miss, a second cast that includes triggers lists what was there, for the
                // log.
                foreach (var hit in Physics.SphereCastAll(eye, 0.25f, fwd, 12f, ~0, QueryTriggerInteraction.Collide))
                {
                    var col = hit.collider;
                    if (col == null || IsPlayer(col)) continue;
                    var rb = col.attachedRigidbody;
                    all.Append($" | {col.name} {hit.distance:0.0}m trig {col.isTrigger} rb {(rb == null ? "-" : $"{rb.name}{(rb.isKinematic ? " KIN" : "")} {rb.mass:0.#}kg")} grip {(rb != null && rb.GetComponentInChildren<Grip>() != null) || col.GetComponentInParent<Grip>() != null} fpg {col.GetComponentInParent<ForcePullGrip>() != null}");
                }
                if (!quiet) Log.Msg("[FlatPlayer] nothing to force grab there" + all);
                return false;
            }
            // Empty the hand first.
            if (rh.HasAttachedObject())
            {
                _holdR = false;
                rh.DetachObject();
            }
            var pull = best.GetComponentInChildren<ForcePullGrip>(true);
            try
            {
                // A force-pull grip pulls the body itself; otherwise the grip nearest the aim is
                // snatched.
                if (pull != null) { pull.Pull(rh); Log.Msg($"[FlatPlayer] force grab {best.name} (pull)"); }
                else
                {
                    var g = BestGrip(best, eye, fwd);
                    if (g == null) return false;
                    g.Snatch(rh, false);
                    _snatching = g; _snatchT = 0f;
                    _fromPickup = true;
                    Log.Msg($"[FlatPlayer] force grab {best.name} (snatch)");
                }
                // _grabWait is 1.5 s here, longer than the 1.2 s for a pick-up.
                _dropT = 0f; _holdR = true; _grabWait = 1.5f;
                return true;
            }
            catch (System.Exception e) { Log.Once("force grab", e); return false; }
        }

        /// <summary>
        /// True when a joint on the body connects to the world (no body) or to a
        /// kinematic body.
        /// </summary>
        static bool AnchoredToWorld(Rigidbody rb)
        {
            // One joint to the world or to a kinematic body is enough.
            foreach (var j in rb.GetComponents<Joint>())
                if (j != null && (j.connectedBody == null || j.connectedBody.isKinematic)) return true;
            return false;
        }

        static Grip BestGrip(Rigidbody rb, Vector3 eye, Vector3 fwd)
        {
            var g0 = GunOf(rb.gameObject);
            // A gun's trigger grip wins when it is enabled; otherwise the enabled grip at the
            // smallest angle off the aim.
            if (g0 != null && g0.triggerGrip != null && !g0.triggerGrip.IsInteractionDisabled) return g0.triggerGrip;
            Grip best = null; float bestScore = float.MaxValue;
            foreach (var g in rb.GetComponentsInChildren<Grip>())
            {
                if (g == null || g.IsInteractionDisabled) continue;
                float sc = Vector3.Angle(fwd, g.transform.position - eye);
                if (sc < bestScore) { bestScore = sc; best = g; }
            }
            return best;
        }

        /// <summary>
        /// Destroys leftover joints that still tie an empty hand to bodies around it.
        /// </summary>
        static void OrphanJoints(Il2CppSLZ.Marrow.Hand hand)
        {
            try
            {
                // The hand's body is its own rigidbody or the nearest parent one.
                var rb = hand.GetComponent<Rigidbody>() ?? hand.GetComponentInParent<Rigidbody>();
                if (rb == null) return;
                foreach (var c in Physics.OverlapSphere(hand.transform.position, 0.6f, ~0, QueryTriggerInteraction.Ignore))
                {
                    var orb = c != null ? c.attachedRigidbody : null;
                    if (orb == null || orb.Pointer == rb.Pointer) continue;
                    // Leave the player's own rig alone.
                    if (Rig?.physicsRig != null && c.transform.IsChildOf(Rig.physicsRig.transform)) continue;
                    // Joints on nearby bodies that connect to the hand's body are destroyed; the
                    // player's own rig is left alone.
                    foreach (var j in orb.GetComponents<Joint>())
                        if (j != null && j.connectedBody != null && j.connectedBody.Pointer == rb.Pointer)
                        { Log.Msg($"[FlatPlayer] cut a leftover joint {j.GetIl2CppType().Name} on {orb.name} holding it to the empty hand"); UnityEngine.Object.Destroy(j); }
                }
                // Joints on the hand to anything outside the player are destroyed too.
                foreach (var j in hand.GetComponentsInChildren<Joint>())
                    if (j != null && j.connectedBody != null && !IsPlayer(j.connectedBody.GetComponentInChildren<Collider>()))
                    {
                        if (Rig?.physicsRig != null && j.connectedBody.transform.IsChildOf(Rig.physicsRig.transform)) continue;
                        if (_orphanSeen.Add(j.Pointer))
                            Log.Msg($"[FlatPlayer] empty hand still has {j.GetIl2CppType().Name} on {j.name} to {j.connectedBody.name}");
                        UnityEngine.Object.Destroy(j);
                    }
            }
            catch (System.Exception e) { Log.Once("orphan joints", e); }
        }

        /// <summary>
        /// Break every joint between a hand and the item under itemRoot, in either direction.
        /// </summary>
        public static void CutHandJoints(Il2CppSLZ.Marrow.Hand hand, GameObject itemRoot)
        {
            if (hand == null || itemRoot == null) return;
            try
            {
                var handRb = hand.GetComponent<Rigidbody>() ?? hand.GetComponentInParent<Rigidbody>();
                int n = 0;
                // DestroyImmediate removes the joints at once, so code later in the same frame no
                // longer sees them; both directions are counted.
                foreach (var j in hand.GetComponentsInChildren<Joint>())
                    if (j != null && j.connectedBody != null && j.connectedBody.transform.IsChildOf(itemRoot.transform))
                    { UnityEngine.Object.DestroyImmediate(j); n++; }
                if (handRb != null)
                    foreach (var j in itemRoot.GetComponentsInChildren<Joint>())
                        if (j != null && j.connectedBody != null && j.connectedBody.Pointer == handRb.Pointer)
                        { UnityEngine.Object.DestroyImmediate(j); n++; }
                if (n > 0) Log.Msg($"[FlatPlayer] cut {n} joint(s) still holding {itemRoot.name} to {hand.name}");
            }
            catch (System.Exception e) { Log.Once("cut hand joints", e); }
        }

        /// <summary>
        /// Break any joint between our hand and something that belongs to another player.
        /// </summary>
        static void CutJointsToOthers(Il2CppSLZ.Marrow.Hand hand)
        {
            if (hand == null) return;
            try
            {
                var handRb = hand.GetComponent<Rigidbody>() ?? hand.GetComponentInParent<Rigidbody>();
                int n = 0;
                foreach (var j in hand.GetComponentsInChildren<Joint>())
                    if (j != null && j.connectedBody != null && OtherPlayer(j.connectedBody.gameObject))
                        { UnityEngine.Object.Destroy(j); n++; }
                if (handRb != null)
                    foreach (var c in Physics.OverlapSphere(hand.transform.position, 0.8f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        var crb = c != null ? c.attachedRigidbody : null;
                        if (crb == null || !OtherPlayer(crb.gameObject)) continue;
                        foreach (var j in crb.GetComponents<Joint>())
                            if (j != null && j.connectedBody != null && j.connectedBody.Pointer == handRb.Pointer)
                                { UnityEngine.Object.Destroy(j); n++; }
                    }
                if (n > 0) Log.Msg($"[FlatPlayer] cut {n} joint(s) holding your hand to another player");
            }
            catch (System.Exception e) { Log.Once("cut player joints", e); }
        }

        static void ForceFreeHands()
        {
            var pr = Rig?.physicsRig;
            if (pr == null) return;
            // Each hand is let go, every grip of its item is force-detached, and leftover joints
            // are cut, each hand in its own try.
            foreach (var h in new[] { pr.rightHand, pr.leftHand })
            {
                if (h == null) continue;
                try
                {
                    if (h.HasAttachedObject())
                    {
                        var held = h.m_CurrentAttachedGO;
                        h.DetachObject();
                        foreach (var g in GripsOf(held))
                            try { g.ForceDetach(h); } catch { }
                    }
                }
                catch { }
                CutJointsToOthers(h);
                OrphanJoints(h);
            }
            _holdR = false;
            _reaching = false; _lReach = 0;
            // _dropT is 1 s, and AntiFling.Guard is called with 1.
            _dropT = 1.0f; AntiFling.Guard(1f);
            Presets.Show("Hands freed");
            Log.Msg("[FlatPlayer] freed both hands (held drop)");
        }

        /// <summary>All the grips under the item's entity, or under its body when it has no entity.</summary>
        static List<Il2CppSLZ.Marrow.Grip> GripsOf(GameObject go)
        {
            var l = new List<Il2CppSLZ.Marrow.Grip>();
            if (go == null) return l;
            var ent = go.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
            // The root is the entity, else the nearest parent body, else the object itself;
            // inactive grips are included.
            var root = ent != null ? ent.gameObject : (go.GetComponentInParent<Rigidbody>()?.gameObject ?? go);
            foreach (var g in root.GetComponentsInChildren<Grip>(true))
                if (g != null) l.Add(g);
            return l;
        }

        /// <summary>
        /// Let go with the right hand and cancel or detach every grip of the item from it.
        /// </summary>
        static void FreeRightHand(Il2CppSLZ.Marrow.Hand dh, GameObject item)
        {
            // With no item given, the attached object is used.
            try { if (dh.HasAttachedObject()) { item ??= dh.m_CurrentAttachedGO; dh.DetachObject(); } }
            catch (System.Exception e) { Log.Once("drop", e); }
            foreach (var g in GripsOf(item))
            { try { g.CancelSnatch(dh); } catch { } try { g.ForceDetach(dh); } catch { } }
        }

        static void Drop()
        {
            ReleaseLeftFromGun();
            var rh = Rig?.physicsRig?.rightHand;
            _holdR = false; _dropT = 0.6f; _grabWait = 0f;
            Slots.Drawing = null;
            if (rh == null) return;
            // With nothing attached, the last held item is dropped.
            var item = rh.HasAttachedObject() ? rh.m_CurrentAttachedGO : _lastHeld;
            var g0 = GunOf(item);
            // A dropped gun's native pointer is recorded in _snapped.
            if (g0 != null) _snapped = g0.Pointer;
            // A snatch still on its way to the hand is left to land, then dropped later.
            if (_snatching != null && _snatchT < 1.2f && !rh.HasAttachedObject())
            { _dropPendingT = 2f; _dropT = 2f; }
            else
                FreeRightHand(rh, item);
            _snatching = null;
            _dropItem = item; _fromPickup = false;
            if (Prefs.Debug.Value) Log.Msg("[FlatPlayer] drop " + (item?.name));
        }

        /// <summary>
        /// Two objects are the same item when they share an entity, or failing that a body.
        /// </summary>
        static bool SameItem(GameObject a, GameObject b)
        {
            if (a == null || b == null) return false;
            var ea = a.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
            var eb = b.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
            if (ea != null && eb != null) return ea.Pointer == eb.Pointer;
            var ra = a.GetComponentInParent<Rigidbody>();
            var rb = b.GetComponentInParent<Rigidbody>();
            return ra != null && rb != null && ra.Pointer == rb.Pointer;
        }

        static void Reload()
        {
            var rh = Rig.physicsRig?.rightHand;
            if (rh == null || !rh.HasAttachedObject()) return;
            var g = GunOf(rh.m_CurrentAttachedGO);
            if (g == null) return;
            // GunAnim.Reload runs, then the gun loads and charges; any throw is logged once.
            try { GunAnim.Reload(); g.InstantLoadAsync(); g.Charge(); Log.Msg($"[FlatPlayer] reloaded {g.name}"); } catch (System.Exception e) { Log.Once("reload", e); }
        }

        /// <summary>
        /// The gun an object belongs to: a parent gun, else a gun anywhere in its entity,
        /// else a gun under its interactable host.
        /// </summary>
        public static Il2CppSLZ.Marrow.Gun GunOf(GameObject go)
        {
            if (go == null) return null;
            // The gun above the object, else any gun in its entity, else a gun under its
            // interactable host, else null.
            var g = go.GetComponentInParent<Il2CppSLZ.Marrow.Gun>();
            if (g != null) return g;
            if (go.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>() is var e && e != null)
            {
                var g2 = e.GetComponentInChildren<Il2CppSLZ.Marrow.Gun>();
                if (g2 != null) return g2;
            }
            var host = go.GetComponentInParent<Il2CppSLZ.Marrow.InteractableHost>();
            return host != null ? host.GetComponentInChildren<Il2CppSLZ.Marrow.Gun>() : null;
        }

        /// <summary>
        /// Anything under our own rig counts as the player; false for null or without a rig.
        /// </summary>
        public static bool IsPlayer(Collider c) =>
            c != null && Rig != null && c.transform.IsChildOf(Rig.transform);

        /// <summary>True for anything under a player rig that is not ours (another player in a lobby).</summary>
        public static bool OtherPlayer(GameObject go)
        {
            var rig = go != null ? go.GetComponentInParent<RigManager>() : null;
            // False for our own rig and for objects under no rig.
            return rig != null && rig != Rig;
        }

        /// <summary>Logs what lies within 3 m of the player: collider, body, mass, grips and joints.</summary>
        static void DumpNearby()
        {
            var pel = Rig?.physicsRig?.m_pelvis;
            if (pel == null) return;
            var cols = Physics.OverlapSphere(pel.position, 3f, ~0, QueryTriggerInteraction.Collide);
            Log.Msg($"[FlatPlayer] nearby: {cols.Length} colliders within 3 m");
            foreach (var c in cols)
            {
                if (c == null || IsPlayer(c)) continue;
                var rb = c.attachedRigidbody;
                int grips = rb != null ? rb.GetComponentsInChildren<Grip>(true).Length : 0;
                int joints = rb != null ? rb.GetComponents<Joint>().Length : 0;
                Log.Msg($"[FlatPlayer]   {c.name} {(c.transform.position - pel.position).magnitude:0.0}m trig {c.isTrigger} rb {(rb == null ? "-" : $"{rb.name} {rb.mass:0.#}kg{(rb.isKinematic ? " KIN" : "")}")} grips {grips} joints {joints}");
            }
        }

        /// <summary>
        /// Smoothstep after clamping: 0.25 gives 0.15625, 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }

        static Quaternion _gripL = Quaternion.identity, _gripR = Quaternion.identity;
        static Quaternion _gripLastRotL = Quaternion.identity, _gripLastRotR = Quaternion.identity;
        static Quaternion _fbRot = Quaternion.identity;
        static Quaternion _fpLocalRot = Quaternion.identity;
        static float _sinceFire = 9f;
        static float _lastRegrip = -99f;
        static Quaternion _slipRef = Quaternion.identity;

        /// <summary>
        /// The world look rotation, with no roll.
        /// </summary>
        public static Quaternion ViewRotation => Quaternion.Euler(_pitch, _yaw, 0);
        public static bool MenuOpen => _menu;

        public static string LevelTitle = "";
        static float _sceneT = -999f;
        static bool _reaching;

        /// <summary>
        /// True on the game's loading level and for three seconds after a scene change.
        /// </summary>
        public static bool Loading => LevelTitle.Contains("Void G114") || Time.unscaledTime - _sceneT < 3f;

        /// <summary>
        /// Runs after the frame's updates, so the cameras follow the rig where it ended up.
        /// </summary>
        public static void LateUpdate()
        {
            if (Rig != null) Cameras.Follow();
        }

        static Rigidbody _frameBody;

        static Il2CppSLZ.Marrow.Gun _rightGun;
        static nint _fbGun;
        static nint _sightGun;
        static Vector3 _sightFix;
        static Vector3 _fbPos;
        static float _fbHold;
        static float _slipT;
        static nint _frameGun;

        static Vector3 _fpLocalPos;
        static nint _snapped;
        static float _snapT;
        static float _openHeldT;

        static float _slipRefT;

        static float _regripWait;

        static float _foreBlend;
        static float _squeezeT;

        static Vector3 _gunWantPos;
        static Quaternion _gunWantRot;
        static Transform _gunHand;
        static bool _gunWantValid;
        static Il2CppSLZ.Marrow.Gun _foreFor;
        static Il2CppSLZ.Marrow.Grip _foreGrip;

        /// <summary>
        /// None means no attack is running; StartMelee chooses among the other three.
        /// </summary>
        enum Melee
        {
            None = 0,
            Swing = 1,
            Bash = 2,
            Punch = 3,
        }
    }
}
