using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer
{
    /// Ultra Instinct dodge: a fast body or projectile heading for the chest makes the player step
    /// sideways, with 0.4 s of immunity after it. Costs stamina; the bar refills after about a second
    /// without dodging, and once it ran dry there is no dodging until it is full again.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.SetBulletObject))]
    internal static class ProjectileSeen
    {
        private static void Postfix(Projectile __instance)
        {
            // Exceptions are swallowed so this postfix can never break the game's own projectile
            // setup.
            try { if (Goku.Active && Goku.Form == Form.UltraInstinct) Dodge.Track(__instance); }
            catch { }
        }
    }

    public static class Dodge
    {
        private static readonly List<Projectile> _live = new List<Projectile>();
        private static readonly HashSet<int> _seen = new HashSet<int>();
        private static float _cd, _immune;
        private static float _scanT;
        /// <summary>
        /// A full bar pays for 8 dodges: 100 − 8 × 12 = 4, which is below the cost, so the eighth
        /// dodge leaves the player Tired.
        /// </summary>
        public const float MaxStamina = 100f, Cost = 12f;
        public static float Stamina = MaxStamina;
        /// <summary>
        /// Starts above 1 s, so regeneration is active from the start.
        /// </summary>
        private static float _sinceDodge = 9f;
        public static bool Tired { get; private set; }        // ran dry: no dodging until the bar is full
        public static bool Immune => _immune > 0f;            // 0.4 s after a dodge

        public static void Track(Projectile p)
        {
            // The list is capped at 200 entries.
            if (p != null && _live.Count < 200) _live.Add(p);
        }

        public static void Update(RigManager rig, float dt)
        {
            _cd -= dt;
            _immune -= dt;
            _sinceDodge += dt;
            // Refills at 10 per second; from 4 to 100 that takes 9.6 s.
            if (_sinceDodge > 1f || Tired) Stamina = Mathf.Min(MaxStamina, Stamina + 10f * dt);
            if (Tired && Stamina >= MaxStamina) { Tired = false; Log.Msg("[FlatPlayer] Ultra Instinct stamina full: dodging again"); }
            // Outside Ultra Instinct nothing is tracked, so projectiles left in the list are
            // dropped.
            if (!Goku.Active || Goku.Form != Form.UltraInstinct) { _live.Clear(); return; }
            Transform chest = rig?.physicsRig?.m_chest;
            if (chest == null) { _live.Clear(); return; }
            Vector3 pos = chest.position;

            // Contact pass: any fast, non-kinematic body inside the sphere that is heading for the
            // chest counts, whatever it is.
            if ((_scanT -= dt) <= 0f)
            {
                // The sphere is scanned 20 times a second rather than every frame.
                _scanT = 0.05f;
                // Whatever the hands hold is not a threat.
                Rigidbody heldL = null, heldR = null;
                try
                {
                    var prr = rig.physicsRig;
                    heldL = prr.leftHand.m_CurrentAttachedGO?.GetComponentInParent<Rigidbody>();
                    heldR = prr.rightHand.m_CurrentAttachedGO?.GetComponentInParent<Rigidbody>();
                }
                catch { }
                // Motion is judged relative to the player's own.
                Vector3 plv = Vector3.zero;
                try { var bp = rig.physicsRig.m_chest.GetComponent<Rigidbody>(); if (bp != null) plv = bp.velocity; }
                catch { }
                _seen.Clear();
                // 3 m radius, all layers, trigger colliders ignored.
                foreach (var c in Physics.OverlapSphere(pos, 3f, -1, QueryTriggerInteraction.Ignore))
                {
                    var b = c.attachedRigidbody;
                    // A body with several colliders is only judged once per scan.
                    if (b == null || b.isKinematic || !_seen.Add(b.GetInstanceID())) continue;
                    if (Flat.IsPlayer(c) || b == heldL || b == heldR) continue;  // the player's own rig
                    if (b.velocity.sqrMagnitude < 4f * 4f) continue;       // not a fast-moving thing
                    Vector3 rv = b.velocity - plv;   // "is it heading for me" wants relative motion
                    float spd = rv.magnitude;
                    if (spd < 4f) continue;
                    Vector3 to = pos - b.worldCenterOfMass;
                    // Distance along the relative motion to the point of closest approach; zero or
                    // less means it is moving away.
                    float along = Vector3.Dot(to, rv / spd);
                    if (along <= 0f) continue;
                    // Perpendicular distance at closest approach.
                    if ((to - rv / spd * along).magnitude >= 0.7f) continue; // misses by more than rig radius
                    // Time to closest approach: at 10 m/s from 3 m, 0.3 s is under 0.35, so the
                    // player dodges. Only one dodge per scan.
                    if (along / spd < 0.35f) { Do(rv); break; }
                }
            }
            // Tracked projectiles in flight.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Projectile p = _live[i];
                try
                {
                    if (p == null || p.isFinished || !p.gameObject.activeInHierarchy) { _live.RemoveAt(i); continue; }
                    Vector3 dir = p._direction;
                    // A minimum of 1 keeps along / sp finite.
                    float sp = Mathf.Max(p.currentSpeed, 1f);
                    if (dir.sqrMagnitude < 0.01f) continue;
                    dir.Normalize();
                    Vector3 bp = p.transform.position;
                    Vector3 to = pos - bp;
                    float along = Vector3.Dot(to, dir);
                    // A projectile already past the chest is kept while within 3 m, and dropped
                    // once it is further away.
                    if (along < 0f) { if (to.magnitude > 3f) _live.RemoveAt(i); continue; }
                    float miss = (to - dir * along).magnitude;
                    // Closer than 2 m is left to the contact pass above.
                    if (along < 2f) continue;
                    // At 50 m/s this fires within 15 m (0.3 s), if the projectile would pass
                    // within 0.8 m.
                    if (miss < 0.8f && along / sp < 0.3f) { Do(dir); _live.RemoveAt(i); }
                }
                catch { _live.RemoveAt(i); }
            }
        }

        /// Returns true if the hit is dodged (or falls in the immunity window); false when too
        /// tired or there is no rig.
        public static bool Do(Vector3 bulletDir)
        {
            // Inside the immunity window a hit is dodged for free.
            if (_immune > 0f) return true;
            if (Tired || Stamina < Cost || Flat.Rig == null) return false;
            Stamina -= Cost;
            _sinceDodge = 0f;
            // Tired is set as soon as what remains cannot pay for another dodge.
            if (Stamina < Cost) { Tired = true; Log.Msg("[FlatPlayer] Ultra Instinct out of stamina: no dodging until the bar is full"); }
            _immune = 0.4f;
            // The cooldown (0.35 s) is shorter than the immunity (0.4 s); a dodge inside it still
            // costs stamina but adds no second push.
            if (_cd > 0f) return true;   // another projectile in the same beat: same dodge, immune already on
            _cd = 0.35f;
            Vector3 b = bulletDir;        // sideways to the bullet's flat direction
            b.y = 0;
            // A bullet coming straight down has no flat direction, so forward is used instead.
            if (b.sqrMagnitude < 1e-4f) b = Vector3.forward;
            b.Normalize();
            // Crossing with up gives a horizontal perpendicular; the side is picked at random.
            Vector3 side = Vector3.Cross(Vector3.up, b) * (UnityEngine.Random.value < 0.5f ? 1 : -1);
            // A wall on that side: go the other way.
            Transform chest = Flat.Rig.physicsRig?.m_chest;
            // Only the first side is probed, 1.2 m out; the flipped side is not checked.
            if (chest != null && Physics.Raycast(chest.position, side, 1.2f, -1, QueryTriggerInteraction.Ignore))
            {
                side = -side;
            }
            AntiFling.Cancel();
            Movement.SincePush = 0f;             // a deliberate dodge is a deliberate push, not a fling
            // Every rig body gets the same sideways velocity change.
            foreach (var rb in AntiFling.Bodies(Flat.Rig))
                if (rb != null) rb.AddForce(side * 7f, ForceMode.VelocityChange);
            try { if (chest != null) PalletFx.Spawn("Burst Silver", chest.position, Quaternion.LookRotation(side), 0.8f); } catch { }
            Log.Msg($"[FlatPlayer] Ultra Instinct dodge (stamina {Stamina:0})");
            return true;
        }
    }
}
