using System.Collections.Generic;
using UnityEngine;

namespace FlatPlayer;

/// <summary>Hits from Goku's moves: a push on the body and damage to an NPC.</summary>
public static class Damage
{
    public static void Hit(Collider c, Vector3 at, Vector3 dir, float damage, float force, HashSet<System.IntPtr> seen) { }
}
