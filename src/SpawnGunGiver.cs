using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;

namespace FlatPlayer;

// Gives the Spawn Gun through a belt holster: spawns it into the first free slot and then draws it
// into the right hand. If it's already holstered, that slot is used instead.
public static class SpawnGunGiver
{
    private const string Barcode = "c1534c5a-5747-42a2-bd08-ab3b47616467";
    /// <summary>
    /// -1 means no spawn is waiting to be drawn.
    /// </summary>
    private static int _pending = -1;
    private static float _wait;

    public static void Give(RigManager rig, ref bool holdR, ref float grabWait)
    {
        // Already in a holster: use that slot.
        var slots = Slots.All(rig);
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i]._slottedWeapon != null &&
                slots[i]._slottedWeapon.GetComponentInParent<global::Il2CppSLZ.Bonelab.SpawnGun>() != null)
            { Flat.ReleaseLeftFromGun(); Slots.Use(i, rig, ref holdR, ref grabWait); return; }
        }
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i]._slottedWeapon != null) continue;
            try { slots[i].SpawnInSlotAsync(new Barcode(Barcode)); }
            catch (System.Exception e) { Log.Once("spawn gun", e); return; }
            _pending = i; _wait = 1.2f;
            Log.Msg($"[FlatPlayer] spawn gun -> holster {i + 1}");
            return;
        }
        Log.Msg("[FlatPlayer] no free holster for the spawn gun - put something away first");
    }

    public static void Update(RigManager rig, ref bool holdR, ref float grabWait)
    {
        if (_pending < 0) return;
        _wait -= Time.unscaledDeltaTime;
        var slots = Slots.All(rig);
        // The index check covers a slot list that shrank since the request.
        bool filled = _pending < slots.Length && slots[_pending]._slottedWeapon != null;
        // Drawn as soon as the slot fills. The wait runs on past zero to -3, so the request is
        // dropped 4.2 s (1.2 + 3) after it was made, in real time since the delta is unscaled.
        if (!filled && _wait > -3f) return;              // spawn still in flight
        int idx = _pending; _pending = -1;
        if (!filled) return;                             // never appeared - give up quietly
        Flat.ReleaseLeftFromGun();
        Slots.Use(idx, rig, ref holdR, ref grabWait);
    }
}
