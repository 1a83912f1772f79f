// The game's hands: hand targets follow the controllers (× the avatar's hand offset), physics hands
// follow their targets, a closed grip grabs the grip at hand, an open one lets go, snatched and
// pulled items fly to the hand, held items follow it, holstered items sit in their slot (and knock
// the body when drawn), guns fire.
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace Game;

public static class Hands
{
    // Per held item: the grip point and grip rotation in the item's own frame.
    static readonly Dictionary<Hand, (Transform root, Vector3 at, Quaternion rel)> _held = new();
    static readonly Dictionary<InventorySlotReceiver, float> _grabT = new();

    public static Transform Root(GameObject go) =>
        (go.GetComponentInParent<MarrowEntity>() as Component ?? go.GetComponentInParent<Rigidbody>())?.transform ?? go.transform;

    static IEnumerable<Hand> Both => new[] { World.Rig.physicsRig.leftHand, World.Rig.physicsRig.rightHand };

    public static void Attach(Hand h, Grip g)
    {
        var root = Root(g.gameObject);
        foreach (var c in World.Rig.inventory.bodySlots)
            if (c.inventorySlotReceiver._slottedWeapon != null && Root(c.inventorySlotReceiver._slottedWeapon.gameObject) == root)
                c.inventorySlotReceiver._slottedWeapon = null;
        var rb = root.GetComponent<Rigidbody>();
        if (rb != null) { rb.isKinematic = true; rb.velocity = Vector3.zero; }
        h.m_CurrentAttachedGO = g.gameObject; h.AttachedGrip = g;
        // The hand holds the item through a joint, which letting go of the grip removes.
        if (rb != null) h.gameObject.AddComponent<FixedJoint>().connectedBody = rb;
        _held[h] = (root, root.InverseTransformPoint(g.transform.TransformPoint(g.HandOffset)), Quaternion.Inverse(root.rotation) * g.transform.rotation * g.HandRotation);
        Carry(h);
        MelonLogger.Msg($"[game] {h.name} grabbed {root.name} by {g.name}");
    }

    /// <summary>A held item sits in the hand by its grip.</summary>
    static void Carry(Hand h)
    {
        if (!_held.TryGetValue(h, out var e) || e.root == null) return;
        var rot = h.transform.rotation * Quaternion.Inverse(e.rel);
        e.root.rotation = rot;
        e.root.position = h.transform.position - rot * e.at;
    }

    static Joint Joint(Hand h, Transform root) =>
        h.GetComponents<Joint>().FirstOrDefault(j => j.connectedBody != null && j.connectedBody.transform.IsChildOf(root));

    static void Release(Hand h)
    {
        var root = _held.TryGetValue(h, out var e) ? e.root : null;
        if (h.HasAttachedObject() && root != null) Object.DestroyImmediate(Joint(h, root));
        h.DetachObject();
        _held.Remove(h);
        if (root == null) return;
        var rb = root.GetComponent<Rigidbody>();
        if (rb != null && !InSlot(root)) rb.isKinematic = false;
        MelonLogger.Msg($"[game] {h.name} let go of {root.name}");
    }

    static bool InSlot(Transform root) => World.Rig.inventory.bodySlots.Any(c => c.inventorySlotReceiver._slottedWeapon != null && Root(c.inventorySlotReceiver._slottedWeapon.gameObject) == root);

    /// <summary>Grabs and releases from the controllers' grip.</summary>
    public static void Grip(XRController l, XRController r)
    {
        foreach (var (h, c) in new[] { (World.Rig.physicsRig.leftHand, l), (World.Rig.physicsRig.rightHand, r) })
        {
            bool closed = c._Grip_k__BackingField > 0.5f;
            // Detached by a call rather than by the grip, the item stays joined to the hand while a
            // joint is left between them.
            if (!h.HasAttachedObject() && _held.TryGetValue(h, out var e) && (e.root == null || Joint(h, e.root) == null)) Release(h);
            if (h.HasAttachedObject() && !closed) { Release(h); continue; }
            if (h.HasAttachedObject() || !closed) continue;
            var slot = World.Rig.inventory.bodySlots.Select(s => s.inventorySlotReceiver).FirstOrDefault(s => s.GrabbedBy == h);
            if (slot != null)
            {
                slot.GrabbedBy = null;
                var w = slot._slottedWeapon;
                if (w == null) continue;
                var g = w.GetComponentInParent<Gun>()?.triggerGrip ?? Root(w.gameObject).GetComponentInChildren<Grip>();
                if (g == null) continue;
                Attach(h, g);
                // Pulled out of the holster, the item knocks the body sideways.
                World.Pelvis.velocity += World.Rig.transform.right * 8f;
                MelonLogger.Msg("[game] the draw knocked the body");
                continue;
            }
            var near = Object.FindObjectsOfType<Grip>()
                .Where(g => !g.IsInteractionDisabled && !g.transform.IsChildOf(World.Rig.transform) && !InSlot(Root(g.gameObject)) && Joint(h, Root(g.gameObject)) == null)
                .OrderBy(g => (g.transform.position - h.transform.position).sqrMagnitude).FirstOrDefault();
            if (near != null && (near.transform.position - h.transform.position).magnitude < 0.15f) Attach(h, near);
        }
        // A slot grab that no closing grip took lapses.
        foreach (var c in World.Rig.inventory.bodySlots)
        {
            var s = c.inventorySlotReceiver;
            if (s.GrabbedBy == null) { _grabT.Remove(s); continue; }
            _grabT[s] = _grabT.GetValueOrDefault(s) + Time.unscaledDeltaTime;
            if (_grabT[s] > 1f) s.GrabbedBy = null;
        }
    }

    /// <summary>Targets follow the controllers, physics hands their targets, held items their hand; snatches fly in.</summary>
    public static void Follow(float dt)
    {
        var ocr = World.Ocr;
        var remap = World.Rig.remapHeptaRig;
        foreach (var (ctl, target) in new[] { (ocr.leftController.transform, remap.m_handLf), (ocr.rightController.transform, remap.m_handRt) })
        {
            target.position = ctl.TransformPoint(World.HandOffsetPos);
            target.rotation = ctl.rotation * World.HandOffsetRot;
        }
        foreach (var (h, target) in new[] { (World.Rig.physicsRig.leftHand, remap.m_handLf), (World.Rig.physicsRig.rightHand, remap.m_handRt) })
        {
            h.transform.position = Vector3.MoveTowards(h.transform.position, target.position, 12f * dt);
            h.transform.rotation = Quaternion.RotateTowards(h.transform.rotation, target.rotation, 1440f * dt);
            Carry(h);
        }
        foreach (var g in Object.FindObjectsOfType<Grip>().Where(g => g.SnatchedBy != null).ToArray()) Fly(g, g.SnatchedBy, () => g.SnatchedBy = null, dt, 8f);
        foreach (var p in Object.FindObjectsOfType<ForcePullGrip>().Where(p => p.PulledBy != null).ToArray())
        {
            var g = p.GetComponentInChildren<Grip>() ?? Root(p.gameObject).GetComponentInChildren<Grip>();
            if (g == null) { p.PulledBy = null; continue; }
            Fly(g, p.PulledBy, () => p.PulledBy = null, dt, 12f);
        }
    }

    static void Fly(Grip g, Hand h, System.Action done, float dt, float speed)
    {
        var root = Root(g.gameObject);
        var rb = root.GetComponent<Rigidbody>();
        if (h.HasAttachedObject()) { done(); return; }
        if (rb != null) rb.isKinematic = true;
        var off = h.transform.position - g.transform.position;
        root.position += Vector3.ClampMagnitude(off, speed * dt);
        if (off.magnitude > 0.05f) return;
        done();
        bool closed = (h == World.Rig.physicsRig.rightHand ? World.RightRead : World.LeftRead)._Grip_k__BackingField > 0.5f;
        if (closed) Attach(h, g);
        else { if (rb != null) rb.isKinematic = false; MelonLogger.Msg($"[game] {root.name} landed in an open hand and fell"); }
    }

    /// <summary>Holstered items ride in their slot.</summary>
    public static void Slots(float dt)
    {
        foreach (var c in World.Rig.inventory.bodySlots)
        {
            var w = c.inventorySlotReceiver._slottedWeapon;
            if (w == null) continue;
            var root = Root(w.gameObject);
            if (Both.Any(h => _held.TryGetValue(h, out var e) && e.root == root)) continue;
            var rb = root.GetComponent<Rigidbody>();
            if (rb != null) { rb.isKinematic = true; rb.velocity = Vector3.zero; }
            root.position = c.inventorySlotReceiver.transform.position;
            root.rotation = c.inventorySlotReceiver.transform.rotation;
        }
    }

    /// <summary>A trigger press on a held gun fires a loaded round along its barrel.</summary>
    public static void Fire(XRController r)
    {
        var h = World.Rig.physicsRig.rightHand;
        if (!r._TriggerButtonDown_k__BackingField || !h.HasAttachedObject()) return;
        var gun = Root(h.m_CurrentAttachedGO).GetComponentInChildren<Gun>();
        if (gun == null) return;
        if (!gun.chambered) { MelonLogger.Msg($"[game] {gun.name}: click (empty)"); return; }
        gun.chambered = false; gun.Fired++;
        if (gun.rounds > 0) { gun.rounds--; gun.chambered = true; }
        var fp = gun.firePointTransform;
        string hit = "nothing";
        foreach (var rh in Physics.RaycastAll(fp.position, fp.forward, 100f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (rh.collider.transform.IsChildOf(World.Rig.transform) || rh.collider.transform.IsChildOf(gun.transform)) continue;
            hit = rh.collider.name;
            rh.rigidbody?.AddForceAtPosition(fp.forward * 5f, rh.point, ForceMode.Impulse);
            var brain = rh.collider.GetComponentInParent<AIBrain>();
            if (brain != null && !brain.isDead) brain.TakeDamage(25f);
            break;
        }
        MelonLogger.Msg($"[game] {gun.name} fired from {fp.position} along {fp.forward}, hit {hit} ({gun.rounds + (gun.chambered ? 1 : 0)} left)");
    }
}
