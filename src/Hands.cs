using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace FlatPlayer
{
    public static partial class Flat
    {
        static Vector3 _easedL, _easedR;
        static Quaternion _easedRotL = Quaternion.identity, _easedRotR = Quaternion.identity;

        /// <summary>
        /// Writes into the pad the controller pose (in root's space) that brings the physics hand to the
        /// wanted world pose. A free hand is kept out of walls; ease is how many seconds it takes to get
        /// there (0 = at once).
        /// </summary>
        static void SetHand(Pad pad, Hand hand, Transform root, Vector3 pos, Quaternion rot, float dt, bool free, float ease)
        {
            if (hand == null || root == null) return;
            bool left = pad == Devices.Left;
            ref Vector3 want = ref left ? ref _goodL : ref _goodR;
            ref Quaternion wantRot = ref left ? ref _gripLastRotL : ref _gripLastRotR;
            ref bool known = ref left ? ref _mapOkL : ref _mapOkR;
            ref Vector3 corr = ref left ? ref _corrPosL : ref _corrPosR;
            ref Quaternion grip = ref left ? ref _gripL : ref _gripR;
            ref float block = ref left ? ref _blockL : ref _blockR;

            // Learned offset: compare where the hand was sent last frame with where it ended up, and
            // move the correction a little toward the gap (in the wanted pose's own frame).
            if (known && !Prefs.ExactHands.Value && block <= 0f)
            {
                float k = Mathf.Clamp01(dt * 4f);
                corr = Vector3.ClampMagnitude(corr + Quaternion.Inverse(wantRot) * (want - hand.transform.position) * k, MaxCorr);
                var err = Quaternion.Inverse(wantRot) * hand.transform.rotation;
                grip = Norm(Quaternion.Slerp(grip, Quaternion.Inverse(err) * grip, k));
            }

            // A free hand stops short of whatever lies between the eye and its target.
            block = 0f;
            if (free)
            {
                Vector3 to = pos - Eye;
                // RaycastAll gives its hits in no set order, so the nearest that counts is the one the hand stops at.
                float near = float.MaxValue;
                foreach (var h in Physics.RaycastAll(Eye, to.normalized, to.magnitude, ~0, QueryTriggerInteraction.Ignore))
                    if (h.collider != null && !IsPlayer(h.collider) && !HeldNoCollide.Holds(h.collider) && h.distance < near) near = h.distance;
                if (near < float.MaxValue)
                {
                    float d = Mathf.Max(0f, near - 0.08f);
                    block = to.magnitude - d;
                    pos = Eye + to.normalized * d;
                }
            }

            // Eased in root's frame, so that an eased pose moves and turns with the body.
            ref Vector3 eased = ref left ? ref _easedL : ref _easedR;
            ref Quaternion easedRot = ref left ? ref _easedRotL : ref _easedRotR;
            float t = ease > 0f && known ? Mathf.Clamp01(dt / ease) : 1f;
            eased = Vector3.Lerp(eased, root.InverseTransformPoint(pos), t);
            easedRot = Norm(Quaternion.Slerp(easedRot, Quaternion.Inverse(root.rotation) * rot, t));
            want = root.TransformPoint(eased);
            wantRot = Norm(root.rotation * easedRot);
            known = true;

            Vector3 cPos;
            Quaternion cRot;
            var ctrl = left ? _ocr.leftController : _ocr.rightController;
            var target = left ? Rig.remapHeptaRig?.m_handLf : Rig.remapHeptaRig?.m_handRt;
            if (Prefs.ExactHands.Value && ctrl != null && target != null)
            {
                // The rig's own hand target sits at a fixed offset from the controller: undo it.
                var offRot = Quaternion.Inverse(ctrl.transform.rotation) * target.rotation;
                var offPos = ctrl.transform.InverseTransformPoint(target.position);
                cRot = wantRot * Quaternion.Inverse(offRot);
                cPos = want - cRot * Vector3.Scale(ctrl.transform.lossyScale, offPos);
            }
            else
            {
                cRot = wantRot * grip;
                cPos = want + wantRot * corr;
            }
            pad.Pos = root.InverseTransformPoint(cPos);
            pad.Rot = Norm(Quaternion.Inverse(root.rotation) * cRot);
        }

        static void RightHand(Transform root, Vector3 eye, Quaternion lookW, float dt)
        {
            var R = Devices.Right;
            var rh = Rig.physicsRig?.rightHand;
            _gunWantValid = false;
            if (rh == null) return;

            var held = rh.HasAttachedObject() ? rh.m_CurrentAttachedGO : null;
            if (held != null) _lastHeld = held;
            _rightGun = held != null ? GunOf(held) : null;
            Lighten(_rightGun);
            // A snatch in flight is over once it lands.
            if (_snatching != null && held != null) _snatching = null;
            _snatchT += dt;
            // A hold whose item never arrived ends when the wait runs out.
            if (_holdR && held == null && (_grabWait -= dt) <= 0f) { _holdR = false; _snatching = null; }
            if (_dropT > 0f) _dropT -= dt;
            // A snatch dropped in flight is let go as soon as it lands.
            if (_dropPendingT > 0f)
            {
                _dropPendingT -= dt;
                if (held != null) { FreeRightHand(rh, held); _dropPendingT = 0f; }
            }
            // The game holds only what a closed grip holds.
            R.Grip = _holdR && _dropT <= 0f ? 1f : 0f;

            var flatW = root.rotation * Quaternion.Euler(0, _headYaw, 0);
            if (Slots.Drawing != null && Slots.UpdateDraw(rh, dt, ref _holdR, ref _grabWait, out var dPos, out var dRot))
                SetHand(R, rh, root, dPos, dRot, dt, true, 0f);
            else if (_melee != Melee.None)
            {
                MeleePose(eye, lookW, dt, out var mPos, out var mRot);
                SetHand(R, rh, root, mPos, mRot, dt, false, 0f);
            }
            else if (_rightGun != null && _rightGun.firePointTransform != null)
                AimGun(R, rh, root, eye, lookW, dt);
            else if (held != null)
                // Carried in front, low right of the view.
                SetHand(R, rh, root, eye + lookW * new Vector3(0.2f, -0.25f, 0.45f), lookW, dt, false, 0f);
            else
            {
                SidePose(true, eye, flatW, out var sPos, out var sRot);
                SetHand(R, rh, root, sPos, sRot, dt, true, 0.2f);
            }

            // An empty hand, a moment after letting go, is cut free of joints still tying it to things.
            if (held == null)
            {
                if ((_orphanT += dt) >= 0.3f)
                {
                    _orphanT = -0.7f;
                    if (Prefs.CutJoints.Value)
                    {
                        OrphanJoints(rh);
                        if (_dropItem != null) CutHandJoints(rh, _dropItem);
                    }
                    _dropItem = null;
                }
            }
            else _orphanT = 0f;

            Slots.UpdateCollisions(dt);
            Slots.UpdateSlotted(Rig, dt);
            HeldNoCollide.Update(Rig, dt);
            Strong.Update(Rig);
        }

        /// <summary>
        /// The held gun's muzzle points along the view: at the hip low right of the eye, while aiming
        /// straight ahead with the barrel below the eye by the gun's sight height.
        /// </summary>
        static void AimGun(Pad R, Hand rh, Transform root, Vector3 eye, Quaternion lookW, float dt)
        {
            var fp = _rightGun.firePointTransform;
            // The muzzle's place in the hand, measured while it is held.
            _fpLocalPos = rh.transform.InverseTransformPoint(fp.position);
            _fpLocalRot = Quaternion.Inverse(rh.transform.rotation) * fp.rotation;
            var geo = GunGeometry.Of(_rightGun);
            float sight = geo.SightHeight > 0f ? geo.SightHeight : Prefs.SightHeight.Value;
            float reach = 0.25f + geo.Length * 0.6f;
            var hip = new Vector3(0.18f, -0.22f, reach);
            var ads = new Vector3(0f, -sight, reach);
            GunAnim.Offset(_lookDeg, R.Trigger > 0.5f, dt, out var animPos, out var animRot);
            var muzzlePos = eye + lookW * (Vector3.Lerp(hip, ads, Smooth(_adsBlend)) + animPos);
            var muzzleRot = lookW * animRot;
            _gunWantRot = Norm(muzzleRot * Quaternion.Inverse(_fpLocalRot));
            _gunWantPos = muzzlePos - _gunWantRot * _fpLocalPos;
            _gunWantValid = true;
            SetHand(R, rh, root, _gunWantPos, _gunWantRot, dt, false, 0f);
        }
    }

    /// <summary>Sway, recoil kick, reload tilt and idle breathing of the held gun (GunAnimations).</summary>
    public static class GunAnim
    {
        static Vector2 _sway;
        static float _kick, _kickIn, _reloadT, _breath;
        static bool _trig;

        public static void Reload() => _reloadT = 1f;

        /// <summary>What the animations add to the aimed gun's pose this frame, in the view's frame.</summary>
        public static void Offset(Vector2 lookDeg, bool trigger, float dt, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            bool pull = trigger && !_trig;
            _trig = trigger;
            if (!Prefs.GunAnims.Value) { _sway = Vector2.zero; _kick = _kickIn = _reloadT = 0f; return; }
            // The gun lags the look a little and settles back.
            _sway = Vector2.Lerp(_sway + lookDeg * 0.4f, Vector2.zero, Mathf.Clamp01(dt * 8f));
            _sway = Vector2.ClampMagnitude(_sway, 6f);
            // The kick follows the shot, which leaves the barrel a moment after the pull.
            if (pull) _kickIn = 0.05f;
            if (_kickIn > 0f && (_kickIn -= dt) <= 0f) _kick = 1f;
            else _kick = Mathf.MoveTowards(_kick, 0f, dt * 6f);
            _reloadT = Mathf.MoveTowards(_reloadT, 0f, dt);
            _breath += dt;
            // The reload tilt rolls the gun over and back within a second.
            float tilt = Mathf.Sin(_reloadT * Mathf.PI) * 35f;
            pos = new Vector3(0f, Mathf.Sin(_breath * 1.6f) * 0.004f + _kick * 0.01f, -_kick * 0.05f);
            rot = Quaternion.Euler(_sway.y - _kick * 8f, -_sway.x, tilt);
        }
    }

    /// <summary>While a hand holds an item, the item's colliders don't collide with the player's body.</summary>
    public static class HeldNoCollide
    {
        // Keyed by the item's root: its ignored pairs and how long it has been out of both hands.
        private static readonly Dictionary<nint, (GameObject root, List<(Collider, Collider)> pairs, float gone)> _items = new();
        private static readonly HashSet<nint> _held = new();

        public static bool Holds(Collider c) => c != null && _held.Contains(c.Pointer);

        public static void Update(RigManager rig, float dt)
        {
            var pr = rig?.physicsRig;
            if (pr == null) return;
            _held.Clear();
            var now = new HashSet<nint>();
            foreach (var h in new[] { pr.leftHand, pr.rightHand })
            {
                if (h == null || !h.HasAttachedObject() || h.m_CurrentAttachedGO == null) continue;
                var go = h.m_CurrentAttachedGO;
                var root = go.GetComponentInParent<MarrowEntity>()?.gameObject ?? go.GetComponentInParent<Rigidbody>()?.gameObject ?? go;
                now.Add(root.Pointer);
                foreach (var c in root.GetComponentsInChildren<Collider>()) if (c != null) _held.Add(c.Pointer);
                if (_items.TryGetValue(root.Pointer, out var e)) { _items[root.Pointer] = (e.root, e.pairs, 0f); continue; }
                _items[root.Pointer] = (root, Slots.IgnoreBody(root, rig), 0f);
            }
            var gone = new List<nint>();
            foreach (var kv in _items)
            {
                if (now.Contains(kv.Key)) continue;
                var (root, pairs, t) = kv.Value;
                // A moment after it is let go, unless it went into a holster, which keeps its own pairs.
                if ((t += dt) < 0.5f) { _items[kv.Key] = (root, pairs, t); continue; }
                foreach (var (a, b) in pairs)
                    try { if (a != null && b != null && !Slots.IsSlotted(a)) Physics.IgnoreCollision(a, b, false); } catch { }
                gone.Add(kv.Key);
            }
            foreach (var k in gone) _items.Remove(k);
        }
    }
}
