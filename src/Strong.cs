/*
 * Scales the current avatar's upper, lower and grip strength by a combined strength factor and its
 * speed by a Goku speed factor, then recalibrates the physics rig's joints to apply them. Original
 * values are captured per avatar pointer the first time that avatar is seen, so each application
 * multiplies those originals rather than already boosted numbers. Update can run every frame: it
 * returns early unless the avatar or either factor has changed.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace FlatPlayer
{
    /// Boosted strength and speed via SLZ's own Avatar API: strength per body group (upper torso /
    /// lower torso / grip) and speed, then PhysicsRig.CalibrateJoints(avatar) to apply them.
    /// Redone only when the avatar or the factors change; each avatar's own values are kept as the base.
    public static class Strong
    {
        /// <summary>
        /// Pointer of the avatar last processed. Together with the two factors below, it forms the
        /// key checked before any work.
        /// </summary>
        private static nint _done;
        /// <summary>
        /// These start at -1, which strength (at least 0.25) and speed (at least 1) can never
        /// equal, so the first call always proceeds.
        /// </summary>
        private static float _doneStrength = -1f, _doneSpeed = -1f;
        private static readonly Dictionary<nint, Base> _base = new Dictionary<nint, Base>();

        private struct Base
        {
            public float Upper, Lower, Grip, Speed, Agility;
        }

        public static float GokuStrength => Goku.Active ? (Goku.Form == Form.UltraInstinct ? 2f
            : Goku.Form == Form.SuperSaiyan ? 1.6f : 1.25f) : 1f;

        public static float GokuSpeed => Goku.Active ? (Goku.Form == Form.UltraInstinct ? 1.4f
            : Goku.Form == Form.SuperSaiyan ? 1.3f : 1.15f) : 1f;

        public static float GokuToughness => Goku.Active ? (Goku.Form == Form.UltraInstinct ? 8f
            : Goku.Form == Form.SuperSaiyan ? 4f : 2f) : 1f;

        public static void Update(RigManager rig)
        {
            Avatar avatar = rig?.avatar;
            if (avatar == null || rig.physicsRig == null) return;
            // The preference is clamped to 0.25–20, multiplied by the Goku factor and capped at 8.
            // A preference of 10 in Super Saiyan gives 16, capped to 8; a preference of 3 in the
            // base form gives 3.75.
            float strength = Mathf.Min(Mathf.Clamp(Prefs.Strength.Value, 0.25f, 20f) * GokuStrength, 8f);
            float speed = GokuSpeed;
            if (avatar.Pointer == _done && Mathf.Approximately(strength, _doneStrength) && Mathf.Approximately(speed, _doneSpeed))
                return;
            try
            {
                if (!_base.TryGetValue(avatar.Pointer, out Base orig))
                {
                    orig = new Base
                    {
                        Upper = avatar._strengthUpper,
                        Lower = avatar._strengthLower,
                        Grip = avatar._strengthGrip,
                        Speed = avatar._speed,
                        Agility = avatar._agility
                    };
                    _base[avatar.Pointer] = orig;
                }
                avatar._strengthUpper = orig.Upper * strength;
                avatar._strengthLower = orig.Lower * strength;
                avatar._strengthGrip  = orig.Grip * strength;
                avatar._speed         = orig.Speed * speed;
                // Agility is written back from the captured original, unscaled.
                avatar._agility       = orig.Agility;
                rig.physicsRig.CalibrateJoints(avatar);
                _done = avatar.Pointer;
                _doneStrength = strength;
                _doneSpeed = speed;
                Log.Msg($"[FlatPlayer] body: strength x{strength:0.#} (upper {avatar._strengthUpper:0.0} grip {avatar._strengthGrip:0.0}), speed x{speed:0.##} ({avatar._speed:0.00}), mass {avatar._massTotal:0.0} kg (arm {avatar._massArm:0.0}, chest {avatar._massChest:0.0}) avatar {avatar.name}");
            }
            catch (Exception e)
            {
                Log.Once("strength", e);
                // The key is recorded even on failure, so the same avatar and factors are not
                // retried and failing on every call; a new avatar or factor tries again.
                _done = avatar.Pointer;
                _doneStrength = strength;
                _doneSpeed = speed;
            }
        }
    }
}
