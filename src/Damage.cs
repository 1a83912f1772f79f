using System.Collections.Generic;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;

namespace FlatPlayer;

/// <summary>Hits from Goku's moves: a push on the body and damage to an NPC.</summary>
public static class Damage
{
    /// <summary>One hit per body, or per NPC when it has a brain, within one swing's seen set.</summary>
    public static void Hit(Collider c, Vector3 at, Vector3 dir, float damage, float force, HashSet<System.IntPtr> seen)
    {
        if (c == null || Flat.IsPlayer(c)) return;
        var brain = c.GetComponentInParent<AIBrain>();
        var rb = c.attachedRigidbody;
        // A collider with neither body nor brain is the level itself.
        if (brain == null && rb == null) return;
        if (!seen.Add(brain != null ? brain.Pointer : rb.Pointer)) return;
        if (rb != null && !rb.isKinematic) rb.AddForceAtPosition(dir.normalized * force, at, ForceMode.Impulse);
        if (brain != null && !brain.isDead) brain.TakeDamage(damage);
    }
}
