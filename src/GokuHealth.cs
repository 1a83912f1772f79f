using HarmonyLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer
{
    /// Health multiplier under Goku's forms: 10x, Super Saiyan 20x, Ultra Instinct 40x; 1x when off.
    public static class GokuHealth
    {
        public const float GokuBase = 25f;
        private static nint _for;
        private static float _gameMax = -1, _set = -1;  // last seen max / last value pushed
        /// <summary>
        /// While active, any form other than Super Saiyan or Ultra Instinct gets the 10x base.
        /// </summary>
        public static float Mult => Goku.Active ? (Goku.Form == Form.SuperSaiyan ? 20f
            : Goku.Form == Form.UltraInstinct ? 40f : 10f): 1f;

        /// <summary>
        /// Pushes the game's own maximum × Mult once per change; 1× puts the game's value back.
        /// </summary>
        public static void Update(RigManager rig)
        {
            var h = rig?.health;
            if (h == null) return;
            if (rig.Pointer != _for) { _for = rig.Pointer; _gameMax = -1; _set = -1; }
            if (_gameMax < 0)
            {
                try { _gameMax = h.max_Health; } catch { _gameMax = 0; }
                if (_gameMax <= 0) _gameMax = GokuBase;
            }
            float want = _gameMax * Mult;
            if (Mathf.Approximately(want, _set)) return;
            _set = want;
            h.max_Health = want;
            h.curr_Health = Mathf.Min(h.curr_Health, want);
            if (Mult != 1f) Log.Msg($"[FlatPlayer] health x{Mult:0} ({want:0})");
        }
    }

    /// Ultra Instinct dodges a hit on the player instead of taking it.
    [HarmonyPatch(typeof(Player_Health), nameof(Player_Health.ReceiveHit))]
    internal static class DodgeHitPatch
    {
        private static bool Prefix(Vector3 direction)
        {
            try { return !(Goku.Active && Goku.Form == Form.UltraInstinct && Dodge.Do(direction)); }
            catch (System.Exception e) { Log.Once("dodge hit", e); return true; }
        }
    }
}
