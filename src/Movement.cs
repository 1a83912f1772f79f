using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer;

/// <summary>Slide (crouch while sprinting), dash and mantle: the MovementAddon setting.</summary>
public static class Movement
{
    private static float _slideT, _dashCd, _mantleCd;

    /// <summary>True while a slide runs.</summary>
    public static bool Sliding => _slideT > 0f;
    /// <summary>Seconds since the body was last pushed on purpose, by the addon or a dodge.</summary>
    public static float SincePush = 9f;

    /// <summary>
    /// move and forward are in world space; sprint is last frame's, down the crouch press, dash the
    /// dash trigger, jumpHeld the jump key held.
    /// </summary>
    public static void Update(RigManager rig, float dt, Vector3 move, Vector3 forward, bool sprint, bool down, bool dash, bool jumpHeld)
    {
        SincePush += dt;
        _slideT -= dt; _dashCd -= dt; _mantleCd -= dt;
        if (!Prefs.Movement.Value || rig?.physicsRig == null) { _slideT = 0f; return; }
        if (down && sprint && !Sliding)
        {
            Push(rig, forward * 5f);
            _slideT = 0.9f;
            Log.Msg("[FlatPlayer] slide");
        }
        if (dash && _dashCd <= 0f)
        {
            // Along the move, or straight ahead without one.
            Push(rig, (move.sqrMagnitude > 0.01f ? move.normalized : forward) * 9f);
            _dashCd = 1f;
            Log.Msg("[FlatPlayer] dash");
        }
        if (jumpHeld && _mantleCd <= 0f) Mantle(rig, forward);
    }

    /// <summary>The same velocity change on every body of the physics rig.</summary>
    private static void Push(RigManager rig, Vector3 v)
    {
        foreach (var rb in AntiFling.Bodies(rig)) rb.AddForce(v, ForceMode.VelocityChange);
        SincePush = 0f;
    }

    /// <summary>A wall ahead at chest height whose top is within reach above: the body is lifted onto it.</summary>
    private static void Mantle(RigManager rig, Vector3 forward)
    {
        var chest = rig.physicsRig.m_chest;
        var pelvis = rig.physicsRig.m_pelvis;
        if (chest == null || pelvis == null || forward.sqrMagnitude < 0.01f) return;
        forward = forward.normalized;
        if (!Hit(chest.position, forward, 1f, out var wall)) return;
        // Down onto the wall's top from an arm's reach above the chest, just past its face.
        var above = chest.position + Vector3.up * 0.9f + forward * (wall.distance + 0.2f);
        if (!Hit(above, Vector3.down, 0.9f, out var top) || top.distance < 0.05f) return;
        if (!Hit(pelvis.position, Vector3.down, 3f, out var ground)) return;
        float rise = top.point.y - ground.point.y + 0.15f;
        foreach (var rb in AntiFling.Bodies(rig))
            rb.velocity = Vector3.up * Mathf.Sqrt(2f * 9.81f * rise) + forward * 1.5f;
        SincePush = 0f;
        _mantleCd = 0.8f;
        Log.Msg($"[FlatPlayer] mantle onto {wall.collider.name} ({rise:0.00} m)");
    }

    // The nearest hit that is not the player; RaycastAll gives its hits in no set order.
    private static bool Hit(Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
    {
        hit = default;
        bool any = false;
        foreach (var h in Physics.RaycastAll(from, dir, dist, ~0, QueryTriggerInteraction.Ignore))
            if (h.collider != null && !Flat.IsPlayer(h.collider) && (!any || h.distance < hit.distance)) { hit = h; any = true; }
        return any;
    }
}

/// <summary>Keeps the feet planted while there is no movement input.</summary>
public static class Plant
{
    /// <summary>Whether it acted this frame.</summary>
    public static bool On { get; private set; }
    /// <summary>The pushes given since IdleTrace last cleared it.</summary>
    public static Vector3 LastPush;

    public static void Update(RigManager rig, float dt, bool resist)
    {
        var rb = rig?.physicsRig?.m_pelvis?.GetComponent<Rigidbody>();
        On = resist && Prefs.Movement.Value && rb != null;
        if (!On) return;
        // The pelvis' sideways drift is cancelled; falling is left alone.
        var drift = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
        if (drift.sqrMagnitude < 1e-6f) return;
        rb.AddForce(-drift, ForceMode.VelocityChange);
        LastPush += -drift;
    }
}

/// <summary>
/// After holstering, drawing or freeing hands, a rig body whose speed suddenly jumps past what walking
/// and the addon's pushes give is put back to the rig's speed before the jump.
/// </summary>
public static class AntiFling
{
    private static float _guard;
    private static Vector3 _rigV;
    private static bool _known;

    public static void Guard(float seconds) => _guard = Mathf.Max(_guard, seconds);
    public static void Cancel() => _guard = 0f;

    /// <summary>The physics rig's bodies.</summary>
    public static List<Rigidbody> Bodies(RigManager rig)
    {
        var l = new List<Rigidbody>();
        if (rig?.physicsRig == null) return l;
        foreach (var rb in rig.physicsRig.GetComponentsInChildren<Rigidbody>())
            if (rb != null) l.Add(rb);
        return l;
    }

    /// <summary>Once a frame, with the rig.</summary>
    public static void Update(RigManager rig, float dt)
    {
        var pelvis = rig?.physicsRig?.m_pelvis?.GetComponent<Rigidbody>();
        if (pelvis == null) { _known = false; return; }
        if (_guard > 0f) _guard -= dt;
        if (_guard > 0f && _known && Prefs.Movement.Value && Movement.SincePush > 0.5f)
        {
            int n = 0;
            foreach (var rb in Bodies(rig))
            {
                // Faster than a sprint, and 3 m/s faster than the rig was going.
                var v = rb.velocity;
                if (rb.isKinematic || v.magnitude < 6f || v.magnitude - _rigV.magnitude < 3f) continue;
                rb.velocity = _rigV;
                n++;
            }
            if (n > 0) Log.Msg($"[FlatPlayer] fling damped ({n} bodies)");
        }
        _rigV = pelvis.velocity;
        _known = true;
    }
}
