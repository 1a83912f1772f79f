using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer
{
    public static partial class Flat
    {
        static void SetHand(Pad pad, Hand hand, Transform root, Vector3 pos, Quaternion rot, float dt, bool free, float ease) { }
        static void RightHand(Transform root, Vector3 eye, Quaternion lookW, float dt) { }
    }

    /// <summary>Sway, recoil kick, reload tilt and idle breathing of the held gun (GunAnimations).</summary>
    public static class GunAnim
    {
        public static void Reload() { }
    }

    /// <summary>A held item does not collide with the player's body.</summary>
    public static class HeldNoCollide
    {
        public static bool Holds(Collider c) => false;
    }
}
