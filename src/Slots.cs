using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace FlatPlayer;

// The body's holster slots, sorted around the player, in the order a scroll walks them.
public static class Slots
{
    // Receivers sorted once into that order and cached. The heading at the time of the first
    // call decides the order, so this is rebuilt whenever the rig changes.
    private static InventorySlotReceiver[] _order;
    private static RigManager _for;
    /// <summary>
    /// Starts at -1 so the first Next looks at slot 0 first.
    /// </summary>
    private static int _last = -1;

    public static InventorySlotReceiver[] All(RigManager rig) => Order(rig);

    private static InventorySlotReceiver[] Order(RigManager rig)
    {
        // Rebuilt only when a different rig is passed; the same rig keeps its first order however
        // the head turns later.
        if (_order != null && _for == rig) return _order;
        _for = rig;

        var list = new System.Collections.Generic.List<InventorySlotReceiver>();
        var inv = rig.inventory;
        // Body slots without a receiver are left out, so an index here need not match bodySlots.
        if (inv?.bodySlots != null)
            foreach (var c in inv.bodySlots)
                if (c?.inventorySlotReceiver != null) list.Add(c.inventorySlotReceiver);

        var head = rig.physicsRig?.m_head;
        // Without a head the receivers keep bodySlots order.
        if (head != null)
            list.Sort((a, b) => Side(head, a.transform.position).CompareTo(Side(head, b.transform.position)));

        _order = list.ToArray();
        for (int i = 0; i < _order.Length; i++)
            Log.Msg($"[FlatPlayer] slot {i + 1} = {_order[i].transform.parent?.name}/{_order[i].name}");
        return _order;
    }

    // Sort key for a slot: its signed angle around the head, measured from where the head faces.
    private static float Side(Transform head, Vector3 p)
    {
        // SignedAngle gives -180..180, positive to the right. A low slot at -90 keeps -90; a high
        // one at -90 becomes 270, so every low slot sorts before every high one.
        float a = Vector3.SignedAngle(
            Vector3.ProjectOnPlane(head.forward, Vector3.up),
            Vector3.ProjectOnPlane(p - head.position, Vector3.up), Vector3.up);
        // Slots more than 0.6 m below the head come first, the higher ones after them.
        return a + (p.y < head.position.y - 0.6f ? 0f : 360f);
    }

    // ---- drawing from a slot into the right hand ----
    public static InventorySlotReceiver Drawing;
    private static float _drawT, _drawDelay;

    /// <summary>
    /// Returns true while the draw is still pending, with pos at the slot and rot the hand's
    /// current rotation; false once it is cancelled or done.
    /// </summary>
    public static bool UpdateDraw(Il2CppSLZ.Marrow.Hand hand, float dt,
        ref bool holdR, ref float grabWait, out Vector3 pos, out Quaternion rot)
    {
        pos = default; rot = Quaternion.identity;
        var slot = Drawing;
        // Cancelled when the slot was emptied or the hand already holds something.
        if (slot == null || hand == null || slot._slottedWeapon == null || hand.HasAttachedObject())
        { Drawing = null; return false; }

        // With a 0.4 s delay the grab comes no sooner than 0.4 s and, however far the hand is,
        // just after 1.1 s.
        _drawT += dt;
        pos = slot.transform.position; rot = hand.transform.rotation;
        // Distance from the hand to the slot it is reaching for.
        float d = (hand.transform.position - pos).magnitude;
        // Grab once the delay is over and the hand is close, or give up waiting 0.7 s later.
        if (_drawT >= _drawDelay && (d < 0.22f || _drawT > _drawDelay + 0.7f))
        {
            // Cleared before the grab so an OnHandGrab that throws is not retried every frame.
            Drawing = null;
            // Collisions go off before the grab so the item doesn't strike the body or other
            // holstered items on its way out.
            NoCollide(slot, hand);
            AntiFling.Guard(2f);
            try { slot.OnHandGrab(hand); holdR = true; grabWait = 1f; }
            catch (System.Exception e) { Log.Once("draw", e); }
            if (Prefs.Debug.Value) Log.Msg($"[FlatPlayer] drew at {d:F2} m after {_drawT:F2} s");
            // False after a grab as well: the draw is over either way.
            return false;
        }
        return true;
    }

    // ---- collider pairs ignored for a short while, released by RestoreCollisions ----
    private static readonly System.Collections.Generic.List<(Collider, Collider)> _ignored = new();

    /// <summary>
    /// Ignores every solid collider of the drawn item against the other holstered items, the item
    /// just put away and the physics rig, for 1 s.
    /// </summary>
    private static void NoCollide(InventorySlotReceiver from, Hand hand)
    {
        // Undo whatever the last call allowed through first, once its time is up; an item just
        // let go keeps its pairs for their full time.
        if (_ignoreT <= 0f) RestoreCollisions();
        try
        {
            // Every collider of the item being drawn.
            var old = from._slottedWeapon;
            if (old == null) return;
            // The whole entity is used when there is one, so every part of a multi-piece item is
            // covered.
            var oldCols = (old.GetComponentInParent<MarrowEntity>()?.gameObject ?? old.gameObject)
                .GetComponentsInChildren<Collider>();

            // Everything else that's still holstered.
            var others = new System.Collections.Generic.List<Collider>();
            foreach (var s in Slots.All(Flat.Rig))
            {
                if (s == null || s.Pointer == from.Pointer || s._slottedWeapon == null) continue;
                foreach (var c in (s._slottedWeapon.GetComponentInParent<MarrowEntity>()?.gameObject
                        ?? s._slottedWeapon.gameObject).GetComponentsInChildren<Collider>())
                    if (c != null && !c.isTrigger) others.Add(c);
            }
            // The item that was just put away.
            if (_justHolstered != null)
                foreach (var c in _justHolstered.GetComponentsInChildren<Collider>())
                    if (c != null && !c.isTrigger) others.Add(c);
            // The whole physics rig.
            var pr = Flat.Rig?.physicsRig;
            if (pr != null)
                foreach (var c in pr.GetComponentsInChildren<Collider>())
                    if (c != null && !c.isTrigger) others.Add(c);
            foreach (var a in oldCols)
            {
                if (a == null || a.isTrigger) continue;
                foreach (var b in others)
                {
                    Physics.IgnoreCollision(a, b, true);
                    // Pairs number solid item colliders times others; all are restored together.
                    _ignored.Add((a, b));
                }
            }
            // Raised, not set, so pairs still running keep their time.
            _ignoreT = Mathf.Max(_ignoreT, 1f);
        }
        catch (System.Exception e) { Log.Once("no collide", e); }
    }

    // Seconds left before the ignored pairs are restored.
    private static float _ignoreT;

    // The item last put away from the right hand.
    private static GameObject _justHolstered;

    // Keeps an item that was just put away from colliding with the player's own body for a while.
    private static void IgnoreWithBody(GameObject itemRoot, float seconds)
    {
        try
        {
            var rig = Flat.Rig;
            if (itemRoot == null || rig?.physicsRig == null) return;
            _ignored.AddRange(IgnoreBody(itemRoot, rig));
            // Max, so a shorter call never cuts short a longer wait already running.
            _ignoreT = Mathf.Max(_ignoreT, seconds);
        }
        catch (System.Exception e) { Log.Once("holster no collide", e); }
    }

    // Ignores every solid collider of the item against the player's body; the pairs, to restore later.
    internal static System.Collections.Generic.List<(Collider, Collider)> IgnoreBody(GameObject itemRoot, RigManager rig)
    {
        var pairs = new System.Collections.Generic.List<(Collider, Collider)>();
        var body = BodyCols(rig);
        foreach (var c in itemRoot.GetComponentsInChildren<Collider>())
        {
            if (c == null || c.isTrigger) continue;
            foreach (var b in body)
            {
                // Skips colliders of the item itself when it is parented under the rig.
                if (b.transform.IsChildOf(itemRoot.transform)) continue;
                Physics.IgnoreCollision(c, b, true);
                pairs.Add((c, b));
            }
        }
        return pairs;
    }

    /// <summary>
    /// One timer covers every pair; when it runs out all are restored at once.
    /// </summary>
    public static void UpdateCollisions(float dt)
    {
        if (_ignored.Count == 0) return;
        if ((_ignoreT -= dt) <= 0f) RestoreCollisions();
    }

    private static void RestoreCollisions()
    {
        foreach (var (a, b) in _ignored)
        {
            // Pairs touching a held collider or a holstered item stay ignored.
            try { if (a != null && b != null && !HeldNoCollide.Holds(a) && !HeldNoCollide.Holds(b) && !IsSlotted(a) && !IsSlotted(b)) Physics.IgnoreCollision(a, b, false); }
            catch { }
        }
        // Cleared even for pairs left ignored; they are no longer tracked here.
        _ignored.Clear();
    }

    // Whether the collider belongs to an item sitting in a holster.
    public static bool IsSlotted(Collider c) => c != null && _slottedCols.Contains(c.Pointer);

    // ---- holstered items kept off the player's body ----
    // Keyed by the item's root: the root, its ignored pairs, and how long it has been out of its slot.
    private static readonly System.Collections.Generic.Dictionary<nint, (GameObject, System.Collections.Generic.List<(Collider, Collider)>, float)> _slotted = new();
    /// <summary>
    /// Collider pointers of every tracked holstered item, read by IsSlotted.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<nint> _slottedCols = new();
    private static float _slotScanT;

    /// <summary>
    /// Scans at most every 0.2 s. A newly holstered item gets its pairs ignored once; an item that
    /// left its slot keeps them until released below.
    /// </summary>
    public static void UpdateSlotted(Il2CppSLZ.Marrow.RigManager rig, float dt)
    {
        if ((_slotScanT -= dt) > 0f || rig?.physicsRig == null) return;
        _slotScanT = 0.2f;

        try
        {
            var seen = new System.Collections.Generic.HashSet<nint>();
            var roots = new System.Collections.Generic.List<GameObject>();
            foreach (var s in Slots.All(rig))
            {
                var w = s != null ? s._slottedWeapon : null;
                if (w == null) continue;
                var root = w.GetComponentInParent<MarrowEntity>()?.gameObject ?? w.gameObject;
                // Two slots resolving to the same root are handled once.
                if (seen.Add(root.Pointer)) roots.Add(root);
            }

            System.Collections.Generic.List<Collider> body = null;
            foreach (var root in roots)
            {
                // Already tracked: only its time out of the slot is reset.
                if (_slotted.ContainsKey(root.Pointer)) { var e = _slotted[root.Pointer]; e.Item3 = 0f; _slotted[root.Pointer] = e; continue; }
                // Built only when a new item turned up.
                body ??= BodyCols(rig);

                var pairs = new System.Collections.Generic.List<(Collider, Collider)>();
                foreach (var c in root.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger) continue;
                    _slottedCols.Add(c.Pointer);
                    foreach (var b in body)
                    {
                        // Skips colliders of the item itself when it is parented under the rig.
                        if (b.transform.IsChildOf(root.transform)) continue;
                        Physics.IgnoreCollision(c, b, true);
                        pairs.Add((c, b));
                    }
                }
                _slotted[root.Pointer] = (root, pairs, 0f);
                if (Prefs.Debug.Value) Log.Msg($"[FlatPlayer] {root.name} in a holster: kept off your body ({pairs.Count} pairs)");
            }

            var pelvis = rig.physicsRig.m_pelvis;
            var gone = new System.Collections.Generic.List<nint>();
            foreach (var kv in _slotted)
            {
                if (seen.Contains(kv.Key)) continue;
                var (root, pairs, gap) = kv.Value;
                bool inHand = root != null && (InHand(rig.physicsRig.rightHand, root) || InHand(rig.physicsRig.leftHand, root));
                // A destroyed root or a missing pelvis counts as off the body.
                bool off = root == null || pelvis == null || (root.transform.position - pelvis.position).magnitude > 0.9f;
                // Each scan adds 0.2 s, so the 4 s limit passes after about 20 scans out of both
                // slot and hands.
                gap = inHand ? 0f : gap + 0.2f;

                // An item in either hand keeps its pairs ignored however far away; otherwise it is
                // released beyond 0.9 m from the pelvis or after over 4 s out of a slot.
                if (!inHand && (off || gap > 4f))
                {
                    foreach (var (a, b) in pairs)
                    {
                        // A pair whose item collider is held stays ignored.
                        try { if (a != null && b != null && !HeldNoCollide.Holds(a)) Physics.IgnoreCollision(a, b, false); } catch { }
                        if (a != null) _slottedCols.Remove(a.Pointer);
                    }
                    gone.Add(kv.Key);
                }
                else _slotted[kv.Key] = (root, pairs, gap);
            }
            // Removed after the loop, not while enumerating.
            foreach (var k in gone) _slotted.Remove(k);
        }
        catch (System.Exception e) { Log.Once("slotted no collide", e); }
    }

    // Whether the hand is holding something that belongs to the given root.
    private static bool InHand(Hand h, GameObject root)
    {
        // IsChildOf is also true for the root itself.
        try { return h != null && h.HasAttachedObject() && h.m_CurrentAttachedGO != null && h.m_CurrentAttachedGO.transform.IsChildOf(root.transform); }
        catch { return false; }
    }

    // Every non-trigger collider under the rig, inactive ones included.
    private static System.Collections.Generic.List<Collider> BodyCols(RigManager rig)
    {
        var list = new System.Collections.Generic.List<Collider>();
        foreach (var c in rig.GetComponentsInChildren<Collider>(true))
            if (c != null && !c.isTrigger) list.Add(c);
        return list;
    }

    // Rigidbodies of the items seated in the body slots.
    public static System.Collections.Generic.HashSet<nint> Holstered(Il2CppSLZ.Marrow.RigManager rig)
    {
        var set = new System.Collections.Generic.HashSet<nint>();
        foreach (var s in Order(rig))
        {
            var w = s != null ? s._slottedWeapon : null;
            if (w == null) continue;
            // The nearest Rigidbody at or above the holstered item.
            var rb = w.GetComponentInParent<Rigidbody>();
            if (rb != null) set.Add(rb.Pointer);
        }
        return set;
    }

    // ---- scrolling (cyclic) ----
    public static void Next(RigManager rig, ref bool holdR, ref float grabWait)
    {
        var slots = Order(rig);
        for (int step = 1; step <= slots.Length; step++)
        {
            // Adding the length keeps this non-negative when _last is -1. The walk starts after
            // the last slot used and ends on it, so a single filled slot is picked again; an empty
            // list runs no steps.
            int i = (_last + step + slots.Length) % slots.Length;
            if (slots[i]._slottedWeapon == null) continue;
            Use(i, rig, ref holdR, ref grabWait);
            return;
        }
    }

    public static void Use(int index, RigManager rig, ref bool holdR, ref float grabWait)
    {
        var slots = Order(rig);
        if (index >= slots.Length) return;
        var slot = slots[index];
        // Recorded before the hand is checked, so Next continues from here even if nothing else
        // happens.
        _last = index;
        var hand = rig.physicsRig?.rightHand;
        if (hand == null) return;

        // What the right hand is holding, if anything.
        var holding = hand.HasAttachedObject()
            ? hand.m_CurrentAttachedGO?.GetComponentInParent<InteractableHost>() : null;

        bool slotFull = slot._slottedWeapon != null;

        try
        {
            // With no free slot target is null and the item is still let go, just not inserted.
            if (holding != null)
            {
                // Put the held item away: into this slot if it's free, otherwise into the first free one.
                var target = !slotFull ? slot : System.Array.Find(slots, s => s._slottedWeapon == null);
                if (Prefs.Debug.Value)
                {
                    Log.Msg($"[FlatPlayer] holster {holding.name} -> {(target != null ? target.transform.parent?.name : "none")}");
                    Flat.Watch = 3f;
                }
                // The hand lets go and both hands' joints to the item are cut before inserting, so
                // neither hand drags it.
                holdR = false;
                hand.DetachObject();
                _justHolstered = holding.GetComponentInParent<MarrowEntity>()?.gameObject ?? holding.gameObject;
                Flat.CutHandJoints(hand, _justHolstered);
                Flat.CutHandJoints(rig.physicsRig?.leftHand, _justHolstered);
                // Kept off the body for 1.5 s while it moves into the slot.
                IgnoreWithBody(_justHolstered, 1.5f);

                if (target != null) target.InsertInSlot(holding);
                _slotScanT = 0f; UpdateSlotted(Flat.Rig, 0f); // keep this holster off your body from the first frame
                AntiFling.Guard(2f);
                if (!slotFull) return;               // you only put something away - done
                // the slot was full - now take whatever's here
            }

            if (slotFull)
            {
                if (Prefs.Debug.Value)
                {
                    Flat.Watch = 4f;
                    Log.Msg($"[FlatPlayer] draw from {slot.transform.parent?.name} ({slot._slottedWeapon?.GetComponentInParent<MarrowEntity>()?.name})");
                }
                // The grab itself happens in UpdateDraw once the hand is close enough.
                Drawing = slot; _drawT = 0f;
                // Wait a little longer when something was just put away.
                _drawDelay = holding != null ? 0.4f : 0f;
                // Cleared so the hand is free for the grab in UpdateDraw.
                holdR = false; grabWait = 0f;
            }
        }
        catch (System.Exception e) { Log.Once("slot", e); }
    }
}
