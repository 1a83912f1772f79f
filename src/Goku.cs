using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer;

/// The Goku preset's forms, in the order NextForm walks them.
public enum Form { Base, SuperSaiyan, UltraInstinct }

/// Player attack moves, goku-style.
///   RB   punch (three hits, then a heavier one)
///   RT   kamehameha, hold and charge, let go to fire
///   X    ki blasts
///   Y    instant transmission - appear where you are looking
///   LB   flight
public static class Goku
{
    public static Form Form = Form.Base;
    public static bool Active => Presets.Goku && Prefs.On;
    static float Power => Form == Form.UltraInstinct ? 3f : Form == Form.SuperSaiyan ? 2f : 1f;
    static float FlySpeed => Form == Form.UltraInstinct ? 22f : Form == Form.SuperSaiyan ? 16f : 10f;
    static UnityEngine.Color Aura => Form == Form.UltraInstinct ? new(0.75f, 0.85f, 1f)
                                   : Form == Form.SuperSaiyan  ? new(1f, 0.8f, 0.15f)
                                   :                             new(0.4f, 0.7f, 1f);
    public static void SetForm(Form f)
    {
        Form = f;
        string label = f switch { Form.UltraInstinct => "Ultra Instinct", Form.SuperSaiyan => "Super Saiyan", _ => "Base form" };
        Presets.Show(label);
        Log.Msg("[FlatPlayer] Goku: " + label);
        // _powerUpT drives a light surge in UpdateAura that decays over 1 s. It starts at 5x
        // brightness.
        _powerUpT = f == Form.Base ? 0f : 1f;
        var pelvis = Flat.Rig?.physicsRig?.m_pelvis;
        if (pelvis != null && f != Form.Base)
            PalletFx.Spawn("Aura " + FxName, pelvis.position - UnityEngine.Vector3.up * 0.9f, UnityEngine.Quaternion.identity, 1.8f);
        if (pelvis != null && f != Form.Base) Sfx("PowerUp", pelvis.position, 2f);
        GokuAvatars.Wear(f);
    }
    /// <summary>
    /// % 3 wraps the third form back to value 0.
    /// </summary>
    public static void NextForm() => SetForm((Form)(((int)Form + 1) % 3));
    /// <summary>
    /// The next check runs after 1 s instead of the usual 4 s.
    /// </summary>
    public static void RetryAvatar() { _avatarTries = 0; _avatarWait = 1f; }

    static int _avatarTries;
    static float _avatarWait = 4f;

    public static void Off()
    {
        SetFlying(false);
        _charging = false;
        _beamT = 0f;
        foreach (var b in _blasts) Fx.Kill(ref b.go);
        _blasts.Clear();
        Fx.Kill(ref _chargeBall);
        Fx.Kill(ref _beam);
        Fx.Kill(ref _beamCore);
        Fx.Kill(ref _aura);
    }

    public static void OnScene()
    {
        PalletFx.OnScene();
        Noose.OnScene();
        Vehicles.OnScene();
        _avatarTries = 0; _avatarWait = 4f;
        // Flight is reset directly rather than through SetFlying, so no gravity is written back
        // and no "Landing" message shows.
        _flying = false;
        _restore.Clear();
        // The shapes survive the load, so they are destroyed here rather than left glowing.
        Fx.Kill(ref _aura);
        Fx.Kill(ref _beamCore);
        Fx.Kill(ref _beam);
        Fx.Kill(ref _chargeBall);
        foreach (var b in _blasts) Fx.Kill(ref b.go);
        _blasts.Clear();
    }

    static bool _wasActive;
    static float _blastCd;

    public static void Update(RigManager rig, UnityEngine.Camera cam, bool menu)
    {
        K.Override = Active && !menu;
        GP.ComboEnabled = Active && !menu;
        if (Active != _wasActive)
        {
            _wasActive = Active;
            Log.Msg("[FlatPlayer] Goku preset " + (Active ? "on" : "off"));
        }
        if (Active && _avatarTries < 3 && rig != null && !Flat.Loading)
        {
            _avatarWait -= UnityEngine.Time.unscaledDeltaTime;
            if (_avatarWait <= 0f && PalletFx.Available)
            {
                // _avatarTries = 99 pushes the count past the 3-try limit, which stops further
                // checks once the avatar is on.
                _avatarWait = 4f;
                // A new rig gets a fresh avatar, so this usually means we already hold it
                if (GokuAvatars.Wearing(Form)) _avatarTries = 99;
                else
                {
                    _avatarTries++;
                    GokuAvatars.Wear(Form);
                }
            }
        }

        try { Sounds.Update(); }
        catch (System.Exception e) { Log.Once("sounds", e); }
        try { PalletFx.Update(); }
        catch (System.Exception e) { Log.Once("pallet update", e); }

        if (Build.DebugTools && Prefs.Debug.Value) BeamDebug();

        // Dev-only test button (F10)
        if (Build.DebugTools && K.Down(0x79) && cam != null)
        {
            var t = cam.transform;
            PalletFx.Spawn("Kamehameha Blue L", t.position + t.right * 4f - UnityEngine.Vector3.up * 0.5f,
                UnityEngine.Quaternion.LookRotation(t.forward), 2.1f);
            Log.Msg("[FlatPlayer] test beam spawned to the right");
        }

        if (rig == null || cam == null || !Prefs.On) return;

        // Frame time is capped at 0.05 s, so a hitch can't launch blasts or flight far. At 45 m/s,
        // a blast moves at most 2.25 m in one frame.
        float dt = UnityEngine.Mathf.Min(UnityEngine.Time.deltaTime, 0.05f);
        // A zero Flat.Eye is treated as unset, and the camera position is used instead.
        UnityEngine.Vector3 eye = Flat.Eye != UnityEngine.Vector3.zero ? Flat.Eye : cam.transform.position;
        UnityEngine.Vector3 fwd = cam.transform.forward;
        if (Cameras.ThirdPerson)
        {
            var far = cam.transform.position + fwd * 120f;
            // In third person, aim is taken from the camera crosshair. The ray starts 2.8 m ahead
            // of the camera, and the eye is then re-aimed at the point found, so shots from the
            // body land under the crosshair.
            foreach (var h in UnityEngine.Physics.RaycastAll(cam.transform.position + fwd * 2.8f, fwd, 120f, -1, QueryTriggerInteraction.Ignore))
                if (h.collider != null && !Flat.IsPlayer(h.collider))
                    if ((h.point - cam.transform.position).sqrMagnitude < (far - cam.transform.position).sqrMagnitude) far = h.point;
            fwd = (far - eye).normalized;
        }

        // Flight works with debug tools or while the preset is on
        bool inWorld = Build.DebugTools || Active;

        if (_flying && !inWorld) SetFlying(false);
        if (_flying) Fly(rig, cam, dt);

        if (!menu && K.Focused)
        {
            bool sticks = GP.RawPressed(GamepadButton.LeftThumb) && GP.RawHeld(GamepadButton.RightThumb) ||
                          GP.RawPressed(GamepadButton.RightThumb) && GP.RawHeld(GamepadButton.LeftThumb);
            if (K.Down('P') || sticks)
            {
                Prefs.ThirdPerson.Value = !Prefs.ThirdPerson.Value;
                MelonLoader.MelonPreferences.Save();
                Presets.Show(Prefs.ThirdPerson.Value ? "Third person" : "First person");
            }
            // A with LB held is ignored here, because LB already toggles flight on its own.
            if ((K.Down(' ') || (GP.RawPressed(GamepadButton.A) && !GP.RawHeld(GamepadButton.LeftShoulder))) && inWorld)
            {
                // Two presses within 0.3 s toggle flight. Resetting _lastSpace to -9 stops a third
                // quick press from toggling it again.
                if (UnityEngine.Time.unscaledTime - _lastSpace < 0.3f) { SetFlying(!_flying); _lastSpace = -9f; }
                else _lastSpace = UnityEngine.Time.unscaledTime;
            }
        }

        GokuHealth.Update(rig);
        // Flight and the camera toggle above still work with the preset off.
        if (!Active)
        {
            // Off runs only while something is still live, not on every frame the preset is off.
            if (_charging || _beamT > 0f || _blasts.Count > 0) Off();
            return;
        }

        UpdateAura(rig, dt);
        UpdateBlasts(dt);
        _blastPoseT -= dt;
        UpdateBeam(dt);
        Dodge.Update(rig, dt);

        // The rest only fires while the game is focused
        if (menu || !K.Focused)
        {
            // Losing focus cancels a charge without firing it.
            if (_charging) { _charging = false; KameSoundStop(); }
            return;
        }

        if (K.Down('L') || K.RawDown('Q') || GP.RawPressed(GamepadButton.B)) NextForm();
        if (GP.RawPressed(GamepadButton.LeftShoulder)) SetFlying(!_flying);
        if (K.Down('H') || K.RawDown('E') || GP.RawPressed(GamepadButton.Y))
        {
            // Input a vehicle used this frame, or being seated, blocks the teleport.
            if (Vehicles.Consumed != UnityEngine.Time.frameCount && !Vehicles.Seated)
                Teleport(rig, eye, fwd);
        }
        if (K.RawDown('M') || GP.RawPressed(GamepadButton.DPadRight)) Sounds.ToggleMusic();

        _blastCd -= dt;
        if (K.Held('J') || K.RawHeld('F') || GP.RawHeld(GamepadButton.X))
        {
            // Base form fires once per BlastPose (0.22 s), and the other forms every 0.14 s.
            if (_blastCd <= 0f) { _blastCd = Form == Form.Base ? BlastPose : 0.14f; KiBlast(rig, eye, fwd); }
        }

        UpdatePunch(eye, fwd, dt, K.RawHeld(K.LMB) || GP.RawHeld(GamepadButton.RightShoulder));

        bool wantBeam = K.Held('K') || K.RawHeld(K.RMB) || GP.RawRT > 0.5f;
        // A new charge can't begin until the previous beam's time has run out.
        if (wantBeam && _beamT <= 0f)
        {
            if (!_charging) { _charging = true; _charge = 0f; KameSoundStart(); }
            // Charge rate depends on form. Base fills at 0.85 per second (about 1.2 s to full),
            // and Ultra Instinct at 1.35 per second (about 0.74 s).
            _charge = UnityEngine.Mathf.Min(1f, _charge + dt * (0.6f + 0.25f * Power));
        }
        else if (_charging)
        {
            _charging = false;
            // Releasing at 0.15 charge or below fires nothing and only stops the charge sound.
            if (_charge > 0.15f) FireBeam(eye, fwd);
            else KameSoundStop();
        }
        UpdateChargeBall(eye, fwd, dt);
    }

    /// Override the hand poses: you hold a kamehameha while charging, both hands while firing.
    // Punch
    static float _punchT = -1f, _lastPunch = -9f;
    static int _punchIdx;
    static bool _punchLeft, _punchHit, _heavy;
    static float _beamDbgT = -1f;

    static bool _charging;
    static float _charge;
    const float BlastPose = 0.22f;      // a fist hanging by your side during a blast
    static float _blastPoseT;
    static UnityEngine.GameObject _chargeBall, _beam, _beamCore;
    static float _beamT, _beamLen, _beamRadius, _beamTick, _beamPower;
    static UnityEngine.Vector3 _beamFrom, _beamDir, _handsAt;
    static bool _beamShared;
    static int _soundHandle;

    // Our own kamehameha sound when it is chosen, else the pallet's; a missing pallet
    // sound falls back to our own.
    static bool OwnKame => Prefs.OwnKameSound.Value && Sounds.HasOwnKamehameha;
    static void KameSoundStart()
    {
        if (OwnKame) { Sounds.KamehamehaStart(); return; }
        // A zero handle means the pallet sound didn't spawn, so our own sound plays instead.
        _soundHandle = PalletFx.SpawnHandle("KameCharge Sound", Flat.Eye, UnityEngine.Quaternion.identity, 3f);
        if (_soundHandle == 0) Sounds.KamehamehaStart();
    }
    static void KameSoundFire(UnityEngine.Vector3 at)
    {
        // Our own sound carries on through the beam and stops in KameSoundStop.
        if (OwnKame) return;
        if (_soundHandle != 0) { PalletFx.Despawn(_soundHandle); _soundHandle = 0; }
        PalletFx.Spawn("KameFire Sound", at, UnityEngine.Quaternion.identity, 2.6f);
    }
    static void Sfx(string name, UnityEngine.Vector3 at, float life = 1.2f)
    {
        PalletFx.Spawn(name + " Sound", at, UnityEngine.Quaternion.identity, life);
    }
    static void KameSoundStop()
    {
        if (_soundHandle != 0) { PalletFx.Despawn(_soundHandle); _soundHandle = 0; }
        Sounds.KamehamehaStop();
    }
    static UnityEngine.Color BeamColor => Form == Form.UltraInstinct ? new(0.85f, 0.9f, 1f)
                                        : new(0.35f, 0.75f, 1f);
    static string FxName => Form == Form.UltraInstinct ? "Silver" : Form == Form.SuperSaiyan ? "Gold" : "Blue";
    static string BeamName => Form == Form.UltraInstinct ? "Silver" : "Blue";

    /// Damage multiplier applied to punches and melee while the preset is on
    public static float MeleeMult => Active ? Power : 1f;

    public static bool HandPose(UnityEngine.Vector3 eye, UnityEngine.Quaternion look, bool rightEmpty,
        out UnityEngine.Vector3 pr, out UnityEngine.Quaternion rr, out UnityEngine.Vector3 pl, out UnityEngine.Quaternion rl)
    {
        pr = pl = default; rr = rl = UnityEngine.Quaternion.identity;
        // The checks run in priority order: punch first, then blast and flight poses, then the
        // beam hands. Returning false leaves the hands to the game.
        if (Active && rightEmpty && _punchT >= 0f && !_charging && _beamT <= 0f)
        {
            var pu = look * UnityEngine.Vector3.up; var prt = look * UnityEngine.Vector3.right;
            var pf = look * UnityEngine.Vector3.forward;
            // The value rises from 0 to 1 at mid-swing and falls back to 0, so the fist goes out
            // and returns along the same path.
            float k = UnityEngine.Mathf.Sin(UnityEngine.Mathf.Clamp01(_punchT / _punchDur) * UnityEngine.Mathf.PI);
            float reach = _heavy ? 0.7f : 0.6f;
            UnityEngine.Vector3 Strike(float side) => UnityEngine.Vector3.Lerp(
                Guard(side), eye + prt * 0.04f * side - pu * (_heavy ? 0.05f : 0.12f) + pf * reach, k);
            UnityEngine.Vector3 Guard(float side) => eye + prt * 0.14f * side - pu * 0.2f + pf * 0.28f;
            var pose = UnityEngine.Quaternion.LookRotation(pf, pu);
            pr = _punchLeft ? Guard(1f) : Strike(1f);
            pl = _punchLeft ? Strike(-1f) : Guard(-1f);
            rr = pose * UnityEngine.Quaternion.Euler(0f, 0f, -90f);
            rl = pose * UnityEngine.Quaternion.Euler(0f, 0f, 90f);
            return true;
        }
        // Ki blast and flight poses
        if (rightEmpty && !_charging && _beamT <= 0f)
        {
            var pf = look * UnityEngine.Vector3.forward; var pu = look * UnityEngine.Vector3.up; var prt = look * UnityEngine.Vector3.right;
            var palm = UnityEngine.Quaternion.LookRotation(pu, -pf);
            if (Active && _blastPoseT > 0f)
            {
                // This is cos(progress * pi / 2), which goes from 1 down to 0 over BlastPose. It
                // pulls the hand back from 0.62 to 0.45 forward.
                float k = UnityEngine.Mathf.Sin(UnityEngine.Mathf.Clamp01(1f - _blastPoseT / BlastPose) * UnityEngine.Mathf.PI * 0.5f
                                               + UnityEngine.Mathf.PI * 0.5f);
                float side = _blastLeft ? -1f : 1f;
                var rest = eye + prt * 0.1f * side - pu * 0.15f + pf * UnityEngine.Mathf.Lerp(0.62f, 0.45f, 1f - k);
                var hang = eye - prt * 0.14f * side - pu * 0.22f + pf * 0.3f;
                if (_blastLeft) { pl = rest; rl = palm; pr = hang; rr = UnityEngine.Quaternion.LookRotation(pf, pu) * UnityEngine.Quaternion.Euler(0f, 0f, -90f); }
                else { pr = rest; rr = palm; pl = hang; rl = UnityEngine.Quaternion.LookRotation(pf, pu) * UnityEngine.Quaternion.Euler(0f, 0f, 90f); }
                return true;
            }
            if (_flying)
            {
                var pose = UnityEngine.Quaternion.LookRotation(pf, pu);
                // Pushing forward past 0.3 switches to the one-fist-ahead flying pose.
                if (_flyFwd > 0.3f)
                {
                    pr = eye + prt * 0.08f + pu * 0.02f + pf * 0.62f; rr = pose * UnityEngine.Quaternion.Euler(0f, 0f, -90f);
                    pl = eye - prt * 0.22f - pu * 0.6f - pf * 0.12f; rl = UnityEngine.Quaternion.LookRotation(-pu, pf) * UnityEngine.Quaternion.Euler(0f, 0f, 90f);
                }
                else
                {
                    pr = eye + prt * 0.3f - pu * 0.6f + pf * 0.08f; rr = UnityEngine.Quaternion.LookRotation(-pu, pf) * UnityEngine.Quaternion.Euler(0f, 0f, -90f);
                    pl = eye - prt * 0.3f - pu * 0.6f + pf * 0.08f; rl = UnityEngine.Quaternion.LookRotation(-pu, pf) * UnityEngine.Quaternion.Euler(0f, 0f, 90f);
                }
                return true;
            }
        }
        if (!Active || !rightEmpty || (!_charging && _beamT <= 0f)) return false;

        var fwd = look * UnityEngine.Vector3.forward;
        var up = look * UnityEngine.Vector3.up;
        var right = look * UnityEngine.Vector3.right;

        UnityEngine.Vector3 center = _charging
            ? eye + right * 0.2f - up * 0.45f + fwd * 0.12f
            : eye - up * 0.22f + fwd * 0.5f;
        // UpdateChargeBall reads _handsAt. While it is still zero, the ball sits 0.4 m in front of
        // the eye instead.
        _handsAt = center;
        var axis = _charging ? up * 0.05f : right * 0.05f;
        pr = center + axis; pl = center - axis;
        rr = _charging ? UnityEngine.Quaternion.LookRotation(fwd, -right) : UnityEngine.Quaternion.LookRotation(up, -fwd);
        rl = _charging ? UnityEngine.Quaternion.LookRotation(fwd, right)  : UnityEngine.Quaternion.LookRotation(up, -fwd);
        return true;
    }

    static float _punchDur;
    static void UpdatePunch(UnityEngine.Vector3 eye, UnityEngine.Vector3 fwd, float dt, bool held)
    {
        if (_punchT < 0f)
        {
            if (!held) return;
            // The combo only continues if the button is pressed within 0.5 s of the last landed
            // hit. _lastPunch is set when the hit lands, not when the swing starts.
            _punchIdx = UnityEngine.Time.unscaledTime - _lastPunch < 0.5f ? _punchIdx + 1 : 0;
            // Indices 3, 7, 11 and so on are heavy, so every fourth swing in an unbroken chain is
            // the heavy one.
            _heavy = _punchIdx % 4 == 3;
            // Hands alternate on every swing.
            _punchLeft = !_punchLeft;
            // Faster forms shorten the swing. A heavy in Ultra Instinct takes 0.34 / 1.5 = 0.23 s,
            // and a light in Super Saiyan takes 0.2 / 1.25 = 0.16 s.
            _punchDur = (_heavy ? 0.34f : 0.2f) / (Form == Form.UltraInstinct ? 1.5f : Form == Form.SuperSaiyan ? 1.25f : 1f);
            _punchT = 0f; _punchHit = false;
            if (!_heavy)
                Sfx("Punch", eye + fwd * 0.5f, 0.6f);
        }
        _punchT += dt;
        float k = _punchT / _punchDur;
        // Lands just before the fist is fully out
        if (!_punchHit && k >= 0.45f)
        {
            _punchHit = true;
            _lastPunch = UnityEngine.Time.unscaledTime;
            var at = eye + fwd * 0.8f - UnityEngine.Vector3.up * 0.12f;
            // One set is passed to every Damage.Hit call of this swing.
            var seen = new System.Collections.Generic.HashSet<System.IntPtr>();
            bool landed = false;
            foreach (var c in UnityEngine.Physics.OverlapSphere(at, _heavy ? 0.6f : 0.4f, -1, QueryTriggerInteraction.Ignore))
            {
                if (c == null || Flat.IsPlayer(c)) continue;
                landed = true;
                Damage.Hit(c, c.ClosestPoint(at), (fwd + UnityEngine.Vector3.up * (_heavy ? 0.35f : 0.1f)).normalized,
                    (_heavy ? 45f : 15f) * Power, (_heavy ? 80f : 18f) * Power, seen);
            }
            // The built-in burst is drawn only when the pallet effect can't be spawned.
            if (landed && _heavy && !PalletFx.Spawn("Burst " + FxName, at, UnityEngine.Quaternion.identity, 1f)) Fx.Burst(at, Aura, 0.8f);
            if (_heavy) Sfx("PunchHeavy", at, 0.9f);
        }
        if (k >= 1f) _punchT = -1f;
    }
    /// <summary>
    /// Forward flight counts as punching, as well as a real swing.
    /// </summary>
    public static bool Punching => Active && _punchT >= 0f || _flying && _flyFwd > 0.3f;

    static void UpdateChargeBall(UnityEngine.Vector3 eye, UnityEngine.Vector3 fwd, float dt)
    {
        if (!_charging) { Fx.Kill(ref _chargeBall); return; }
        if (_chargeBall == null) _chargeBall = Fx.Ball(BeamColor, 3f);
        var at = _handsAt != UnityEngine.Vector3.zero ? _handsAt : eye + fwd * 0.4f;
        float r = 0.06f + 0.22f * _charge + UnityEngine.Mathf.Sin(UnityEngine.Time.time * 30f) * 0.01f;
        _chargeBall.transform.position = at;
        _chargeBall.transform.localScale = UnityEngine.Vector3.one * r;
        Fx.Light(_chargeBall, BeamColor, 2f + 6f * _charge, 2f + 4f * _charge);
    }

    static void BeamDebug()
    {
        if (_beamDbgT < 0f) return;
        _beamDbgT -= UnityEngine.Time.deltaTime;
        if (_beamDbgT > 0f) return;
        _beamDbgT = -1f;
        Log.Msg($"[FlatPlayer] fog {UnityEngine.RenderSettings.fog} mode {UnityEngine.RenderSettings.fogMode} density {UnityEngine.RenderSettings.fogDensity} " +
                $"start {UnityEngine.RenderSettings.fogStartDistance} end {UnityEngine.RenderSettings.fogEndDistance} color {UnityEngine.RenderSettings.fogColor}");
        foreach (var ps in UnityEngine.Object.FindObjectsOfType<UnityEngine.ParticleSystem>())
        {
            if (ps == null) continue;
            if (ps.name != "Shell" && ps.name != "Core") continue;
            var r = ps.GetComponent<UnityEngine.ParticleSystemRenderer>();
            Log.Msg($"[FlatPlayer] beam debug {ps.transform.parent?.name}/{ps.name}: alive {ps.particleCount} playing {ps.isPlaying} visible {r != null && r.isVisible} enabled {r != null && r.enabled} " +
                    $"layer {ps.gameObject.layer} active {ps.gameObject.activeInHierarchy} mat {r?.sharedMaterial?.name} lossyScale {ps.transform.lossyScale} " +
                    $"bounds {(r != null ? r.bounds.size.ToString() : "-")} maxDist {(r != null ? r.maxParticleSize.ToString() : "-")} worldPos {ps.transform.position}");
        }
    }

    static void FireBeam(UnityEngine.Vector3 eye, UnityEngine.Vector3 fwd)
    {
        _beamPower = _charge * Power;
        // Radius grows with the square root of Power, so forms widen the beam less than they raise
        // its damage. A full charge gives 0.12 + 0.3 * 1 = 0.42 (M) in base form and 0.12 + 0.3 *
        // 1.73 = 0.64 (L) in Ultra Instinct.
        _beamRadius = 0.12f + 0.3f * _charge * UnityEngine.Mathf.Sqrt(Power);
        // A full charge lasts 0.8 + 1.2 = 2 s, and the last 0.3 s of that fade out.
        _beamT = 0.8f + 1.2f * _charge;
        // Starts just past your hands so it doesn't show up in front of your face
        _beamFrom = eye - UnityEngine.Vector3.up * 0.3f + fwd * 1.0f;
        var to = eye + fwd * 120f;
        foreach (var h in UnityEngine.Physics.RaycastAll(eye + fwd * 0.3f, fwd, 120f, -1, QueryTriggerInteraction.Ignore))
            if (h.collider != null && !Flat.IsPlayer(h.collider))
                if ((h.point - eye).sqrMagnitude < (to - eye).sqrMagnitude) to = h.point;
        _beamDir = (to - _beamFrom).normalized;
        _beamTick = 0f;

        // The shared Kamehameha FX is picked by beam size and by the distance to the first wall,
        // and points along _beamDir.
        string size = _beamRadius < 0.25f ? "S" : _beamRadius < 0.5f ? "M" : "L";
        float pathed = 60f;
        foreach (var h in UnityEngine.Physics.RaycastAll(_beamFrom, _beamDir, 60f, -1, QueryTriggerInteraction.Ignore))
            if (h.collider != null && h.collider.attachedRigidbody == null && !Flat.IsPlayer(h.collider) && h.distance < pathed) pathed = h.distance;
        // The measured distance is rounded up to the next length that has its own effect. A wall
        // at 14 m picks 20, and anything beyond 35.5 m, or no wall at all, picks 60.
        int range = pathed <= 10.5f ? 10 : pathed <= 20.5f ? 20
                  : pathed <= 35.5f ? 35 : 60;
        _beamShared = PalletFx.Spawn($"Kamehameha {BeamName} {size} {range}", _beamFrom,
            UnityEngine.Quaternion.LookRotation(_beamDir), 2.1f);
        if (Prefs.Debug.Value) _beamDbgT = 0.5f;

        KameSoundFire(_beamFrom);
        Log.Msg($"[FlatPlayer] Kamehameha! charge {_charge:0.00} power {_beamPower:0.0}");
    }

    static void UpdateBeam(float dt)
    {
        if (_beamT <= 0f) { Fx.Kill(ref _beam); Fx.Kill(ref _beamCore); return; }
        _beamT -= dt;
        _beamLen = 120f;
        foreach (var h in UnityEngine.Physics.RaycastAll(_beamFrom, _beamDir, 120f, -1, QueryTriggerInteraction.Ignore))
            if (h.collider != null && h.collider.attachedRigidbody == null && !Flat.IsPlayer(h.collider) && h.distance < _beamLen) _beamLen = h.distance;
        // Fades out over the last 0.3 seconds
        float fade = UnityEngine.Mathf.Clamp01(_beamT / 0.3f);

        // Our own shell only when the shared pallet was missing
        if (!_beamShared)
        {
            if (_beam == null) { _beam = Fx.Cylinder(BeamColor * 1.5f); _beamCore = Fx.Cylinder(UnityEngine.Color.white * 2f); }
            Fx.Stretch(_beam, _beamFrom, _beamDir, _beamLen, _beamRadius * fade);
            Fx.Stretch(_beamCore, _beamFrom, _beamDir, _beamLen, _beamRadius * 0.45f * fade);
            Fx.Light(_beam, BeamColor, 8f * fade, 12f);
        }

        _beamTick -= dt;
        if (_beamTick <= 0f)
        {
            _beamTick = 0.1f;
            // Damage runs on a 0.1 s tick rather than every frame. A full-charge base beam lasts 2
            // s, so it deals about 20 ticks of 40 damage.
            var hits = UnityEngine.Physics.SphereCastAll(_beamFrom, _beamRadius, _beamDir, _beamLen, -1, QueryTriggerInteraction.Ignore);
            var seen = new System.Collections.Generic.HashSet<System.IntPtr>();
            foreach (var h in hits)
                Damage.Hit(h.collider, h.point == UnityEngine.Vector3.zero ? h.collider.bounds.center : h.point,
                    _beamDir, 40f * _beamPower, 60f * _beamPower, seen);
        }

        if (_beamT <= 0f)
        {
            Fx.Kill(ref _beam); Fx.Kill(ref _beamCore);
            var hitAt = _beamFrom + _beamDir * _beamLen;
            if (!PalletFx.Spawn("Burst " + FxName, hitAt, Quaternion.identity, 1.2f)) Fx.Burst(hitAt, BeamColor, 1f + _beamPower);
            KameSoundStop();
        }
    }

    // Ki blasts
    class Blast { public UnityEngine.GameObject go; public UnityEngine.Vector3 pos, vel; public float life, power; public bool shared; }
    static readonly System.Collections.Generic.List<Blast> _blasts = new();
    static bool _blastLeft;        // alternates so the effect never spawns on the same spot

    static void KiBlast(RigManager rig, UnityEngine.Vector3 eye, UnityEngine.Vector3 fwd)
    {
        _blastLeft = !_blastLeft;
        _blastPoseT = BlastPose;
        var side = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, fwd).normalized * (_blastLeft ? -1f : 1f);
        var at = eye + side * 0.1f + fwd * 0.75f - UnityEngine.Vector3.up * 0.15f;
        var b = new Blast { pos = at, vel = fwd * 45f, life = 3f, power = Power };
        b.shared = PalletFx.Spawn("Ki Blast " + FxName, at, UnityEngine.Quaternion.LookRotation(fwd), 3.2f);
        Sfx("KiBlast", at, 0.7f);
        if (!b.shared)
        {
            b.go = Fx.Ball(Aura, 2.5f);
            b.go.transform.localScale = UnityEngine.Vector3.one * (0.12f + 0.04f * Power);
            Fx.Light(b.go, Aura, 3f, 3f);
        }
        _blasts.Add(b);
    }

    static void UpdateBlasts(float dt)
    {
        for (int i = _blasts.Count - 1; i >= 0; i--)
        {
            var b = _blasts[i];
            // A fallback blast whose ball was destroyed elsewhere is dropped. A shared blast has
            // no object and lives until it hits or its life runs out.
            if (b.go == null && !b.shared) { _blasts.RemoveAt(i); continue; }
            // Ultra Instinct steers blasts at the nearest living enemy ahead
            if (Form == Form.UltraInstinct && !b.shared)
            {
                var tgt = NearestEnemy(b.pos, b.vel.normalized, 40f);
                // The turn rate is limited to 6 radians per second. A zero magnitude delta keeps
                // the blast's speed unchanged while it bends.
                if (tgt != null) b.vel = UnityEngine.Vector3.RotateTowards(b.vel, ((Vector3)tgt - b.pos).normalized * b.vel.magnitude, dt * 6f, 0f);
            }
            Vector3 next = b.pos + b.vel * dt;
            bool hit = false; Vector3 at = next; float near = float.MaxValue;
            // RaycastAll is unordered, so the nearest hit is kept.
            foreach (var h in UnityEngine.Physics.RaycastAll(b.pos, b.vel.normalized, (b.pos - next).magnitude, -1, QueryTriggerInteraction.Ignore))
                if (h.collider != null && !Flat.IsPlayer(h.collider) && h.distance < near) { hit = true; at = h.point; near = h.distance; }
            b.pos = next;
            b.life -= dt;
            if (b.go != null) b.go.transform.position = b.pos;
            if (hit || b.life <= 0f)
            {
                // Only a real hit explodes; a blast that expires just disappears.
                if (hit) Explode(at, b.vel.normalized, b.power);
                Fx.Kill(ref b.go);
                _blasts.RemoveAt(i);
            }
        }
    }

    static void Explode(Vector3 at, Vector3 dir, float power)
    {
        // The explosion radius grows with form: 1.6 m in base form and 2.4 m in Ultra Instinct.
        float r = 1.2f + 0.4f * power;
        var seen = new System.Collections.Generic.HashSet<System.IntPtr>();
        foreach (var c in UnityEngine.Physics.OverlapSphere(at, r, -1, QueryTriggerInteraction.Ignore))
            Damage.Hit(c, c.ClosestPoint(at), (c.bounds.center - at).normalized + dir * 0.5f, 25f * power, 12f * power, seen);
        if (!PalletFx.Spawn("Burst " + FxName, at, Quaternion.identity, 1.2f)) Fx.Burst(at, Aura, r);
        Sfx("KiHit", at, 1.2f);
    }

    static Vector3? NearestEnemy(Vector3 from, Vector3 dir, float range)
    {
        Vector3? best = null; float bestD = range;
        // The sphere is centred halfway along dir with radius range / 2, so it touches from and
        // reaches range metres ahead.
        foreach (var c in UnityEngine.Physics.OverlapSphere(from + dir * range * 0.5f, range * 0.5f, -1, QueryTriggerInteraction.Ignore))
        {
            var brain = c != null ? c.GetComponentInParent<Il2CppSLZ.Marrow.AI.AIBrain>() : null;
            if (brain == null || brain.isDead) continue;
            float d = Vector3.Distance(from, c.bounds.center);
            // A dot product above 0.3 keeps only targets within about 72 degrees of the flight
            // direction.
            if (d < bestD && Vector3.Dot((c.bounds.center - from).normalized, dir) > 0.3f) { bestD = d; best = c.bounds.center; }
        }
        return best;
    }

    static float _tpCd;
    static void Teleport(RigManager rig, UnityEngine.Vector3 eye, UnityEngine.Vector3 fwd)
    {
        if (UnityEngine.Time.unscaledTime < _tpCd) return;
        // The cooldown is 0.2 s in Ultra Instinct and 1 s otherwise, measured in unscaled time.
        _tpCd = UnityEngine.Time.unscaledTime + (Form == Form.UltraInstinct ? 0.2f : 1f);
        Vector3 dest;
        if (UnityEngine.Physics.Raycast(eye + fwd * 0.4f, fwd, out var hit, 150f, -1, QueryTriggerInteraction.Ignore) && !Flat.IsPlayer(hit.collider))
        {
            var brain = hit.collider != null ? hit.collider.GetComponentInParent<Il2CppSLZ.Marrow.AI.AIBrain>() : null;
            if (brain != null && !brain.isDead)
                dest = hit.point + new Vector3(fwd.x, 0f, fwd.z).normalized * 1.2f;
            else
                dest = hit.point + hit.normal * 0.5f - fwd * 0.3f;
        }
        else dest = eye + fwd * 30f;
        // This snaps to a floor within 2.5 m below the destination. The ray starts 0.5 m above so
        // a point already on the ground still finds it.
        if (UnityEngine.Physics.Raycast(dest + UnityEngine.Vector3.up * 0.5f, UnityEngine.Vector3.down, out var floor, 3f, -1, QueryTriggerInteraction.Ignore) && !Flat.IsPlayer(floor.collider))
            dest = floor.point;
        if (!PalletFx.Available) Fx.Burst(eye + fwd * 0.5f, Aura, 0.6f);
        PalletFx.Spawn("Burst " + FxName, eye + fwd * 0.5f, UnityEngine.Quaternion.identity, 1f);
        try
        {
            rig.Teleport(dest, true);
            Hud.Flash(Aura);
            PalletFx.Spawn("Burst " + FxName, dest + UnityEngine.Vector3.up, UnityEngine.Quaternion.identity, 1f);
            Sfx("Teleport", dest + UnityEngine.Vector3.up, 0.9f);
            Log.Msg($"[FlatPlayer] Instant Transmission -> {dest}");
        }
        catch (System.Exception e) { Log.Once("teleport", e); }
    }

    // Flight - double tap jump, or press LB
    public static bool Flying => _flying;

    static bool _flying;
    static readonly System.Collections.Generic.List<(UnityEngine.Rigidbody rb, bool gravity)> _restore = new();

    static void SetFlying(bool on)
    {
        if (on == _flying) return;
        _flying = on;
        if (on)
        {
            var phys = Flat.Rig?.physicsRig;
            // Without a physics rig, flight stays off and nothing is recorded.
            if (phys == null) { _flying = false; return; }
            _restore.Clear();
            foreach (var rb in phys.GetComponentsInChildren<UnityEngine.Rigidbody>())
                if (rb != null) { _restore.Add((rb, rb.useGravity)); rb.useGravity = false; }
            Presets.Show("Flying");
        }
        else
        {
            foreach (var (rb, g) in _restore)
                try { if (rb != null) rb.useGravity = g; } catch { }
            _restore.Clear();
            Presets.Show("Landing");
        }
        Log.Msg("[FlatPlayer] flight " + (on ? "on" : "off"));
    }

    static float _lastSpace = -9f;      // double tap to toggle

    static void Fly(RigManager rig, UnityEngine.Camera cam, float dt)
    {
        var fwd = cam.transform.forward;
        var right = cam.transform.right;

        var move = GP.LStick;
        if (K.Held('W')) move.y += 1f;
        if (K.Held('S')) move.y -= 1f;
        if (K.Held('D')) move.x += 1f;
        if (K.Held('A')) move.x -= 1f;
        move = UnityEngine.Vector2.ClampMagnitude(move, 1f);

        // Up and down: jump to go up, left Ctrl or d-pad down to go down
        float vert = (K.Held(' ') || (GP.RawHeld(GamepadButton.A) && !GP.RawHeld(GamepadButton.LeftShoulder)) ? 1f : 0f)
                   - (K.Held(K.Ctrl) || GP.RawHeld(GamepadButton.DPadDown) ? 1f : 0f);

        // Vertical speed is 60% of FlySpeed, for example 6 m/s in base form.
        var want = (fwd * move.y + right * move.x) * FlySpeed + UnityEngine.Vector3.up * vert * FlySpeed * 0.6f;

        _flyFwd = move.y;

        // Trail while on the move
        if (move.magnitude > 0.3f && (_trailT -= dt) <= 0f)
        {
            // A trail puff spawns every 0.35 s while moving.
            _trailT = 0.35f;
            var pelvis = rig.physicsRig?.m_pelvis;
            if (pelvis != null)
                PalletFx.Spawn("Aura " + FxName, pelvis.position - UnityEngine.Vector3.up * 0.6f, Quaternion.identity, 1.6f);
        }

        // Exponential smoothing keeps flight feel the same at any frame rate. At dt 0.016, t is
        // about 0.077, and at the 0.05 cap it is about 0.22.
        float t = 1f - UnityEngine.Mathf.Exp(-dt * 5f);
        foreach (var (rb, _) in _restore)
        {
            // Kinematic bodies and bodies with a NaN velocity are left alone.
            if (rb == null || rb.isKinematic) continue;
            var v = rb.velocity;
            if (float.IsNaN(v.x)) continue;
            rb.velocity = UnityEngine.Vector3.Lerp(v, want, t);
        }
    }
    static float _trailT;

    static float _flyFwd;
    static UnityEngine.GameObject _aura;
    static float _powerUpT;               // spike when you change form
    static float _flameT;                 // rolling lick-flames while powered up

    // Aura light around the body while in a form or flying
    static void UpdateAura(RigManager rig, float dt)
    {
        bool on = Form != Form.Base || _flying;
        var pelvis = rig.physicsRig?.m_pelvis;
        if (!on || pelvis == null) { Fx.Kill(ref _aura); return; }
        if (_aura == null)
        {
            _aura = new UnityEngine.GameObject("FlatPlayer aura");
            UnityEngine.Object.DontDestroyOnLoad(_aura);
        }
        _aura.transform.position = pelvis.position + UnityEngine.Vector3.up * 0.3f;
        // Flames rolling up while in a form
        if (Form != Form.Base && (_flameT -= dt) <= 0f)
        {
            // A new flame spawns every 0.3 s while in a form.
            _flameT = 0.3f;
            PalletFx.Spawn("Flame Aura " + FxName, pelvis.position + UnityEngine.Vector3.up * 0.25f, Quaternion.identity, 0.8f);
        }
        _powerUpT = UnityEngine.Mathf.Max(0f, _powerUpT - dt);
        float flicker = 1f + 0.25f * UnityEngine.Mathf.Sin(UnityEngine.Time.time * 25f) + 0.15f * UnityEngine.Mathf.Sin(UnityEngine.Time.time * 41f);
        // The spike from _powerUpT multiplies the flicker, so brightness starts at 5x right after
        // a form change.
        float surge = 1f + 4f * _powerUpT;
        Fx.Light(_aura, Aura, (Form == Form.Base ? 0.8f : 2.2f) * flicker * surge, 3.5f);
    }

    public static void DrawHud()
    {
        if (!Active) return;
        // Form name above the controls help
        string lvl = Form == Form.SuperSaiyan ? "SUPER SAIYAN" : Form == Form.UltraInstinct ? "ULTRA INSTINCT" : "BASE";
        Hud.Label(new UnityEngine.Rect(16f, UnityEngine.Screen.height - 150, 600f, 30f),
            "GOKU  -  " + lvl + (_flying ? "  -  FLYING" : ""), 20, Aura, UnityEngine.TextAnchor.UpperLeft);

        // Ultra Instinct dodge gauge
        if (Form == Form.UltraInstinct)
        {
            float w = 260, x = 16f, y = UnityEngine.Screen.height - 176;
            // Stamina is read on a 0 to 100 scale for the bar width.
            float f = Dodge.Stamina / Dodge.MaxStamina;
            bool tired = Dodge.Tired;
            // Blinks at 2 Hz, showing for 0.25 s and then hiding for 0.25 s.
            bool blink = tired && UnityEngine.Time.unscaledTime * 4f % 2f < 1f;
            Hud.Box(new UnityEngine.Rect(x - 2, y - 2, w + 4, 14), new UnityEngine.Color(0, 0, 0, 0.6f));
            Hud.Box(new UnityEngine.Rect(x, y, w * f, 10),
                tired ? new UnityEngine.Color(1f, 0.3f, 0.25f, blink ? 1f : 0.5f) : new UnityEngine.Color(0.8f, 0.88f, 1f, 0.95f));
            Hud.Label(new UnityEngine.Rect(x + w + 10, y - 7, 300, 24), tired ? "DODGE - EMPTY, REFILLING" : "DODGE",
                15, tired ? new UnityEngine.Color(1f, 0.4f, 0.35f) : new UnityEngine.Color(0.8f, 0.88f, 1f), UnityEngine.TextAnchor.UpperLeft);
        }
        Hud.Label(new UnityEngine.Rect(16f, UnityEngine.Screen.height - 122, 900f, 100f),
            GP.Active ? "RB punch   RT Kamehameha   X ki blast   Y Instant Transmission   B form   LB fly   D-pad right music   both sticks 3rd person"
                      : "left mouse punch   right mouse Kamehameha   F ki blast   E Instant Transmission   Q form   Space x2 fly   M music   P 3rd person",
            15, new UnityEngine.Color(1, 1, 1, 0.85f), UnityEngine.TextAnchor.UpperLeft);

        if (_charging)
        {
            float w = 300, x = (UnityEngine.Screen.width - w) / 2f, y = UnityEngine.Screen.height * 0.62f;
            Hud.Box(new UnityEngine.Rect(x - 2, y - 2, w + 4, 16), new UnityEngine.Color(0, 0, 0, 0.6f));
            Hud.Box(new UnityEngine.Rect(x, y, w * _charge, 12), BeamColor);
            Hud.Label(new UnityEngine.Rect(0, y - 34, UnityEngine.Screen.width, 30),
                _charge >= 1f ? "KAMEHAMEHA - let go!" : "Ka... me... ha... me...", 20, BeamColor, UnityEngine.TextAnchor.LowerCenter);
        }
        Hud.DrawFlash();
    }
}
