using HarmonyLib;
using Il2CppSLZ.Marrow;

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
    }
}
