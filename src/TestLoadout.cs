/*
 * Fills empty body slots in inventory order, not in Slots' sorted order. Slots whose parent name
 * starts with "Back" take the next Long entry and the others the next Short entry. Once a list
 * runs out, its remaining slots stay empty, so at most five items are spawned.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FlatPlayer;

// Test helper: fills every empty holster, back slots from the long list and the rest from the short one.
public static class TestLoadout
{
    private static readonly string[] Long =
    {
        "c1534c5a-571f-43dc-8bc6-8e9553686f74",
        "c1534c5a-d00c-4aa8-adfd-3495534d474d",
        "c1534c5a-1f5a-4993-bbc1-03be4d656c65",
    };
    private static readonly string[] Short =
    {
        "c1534c5a-bcb7-4f02-a4f5-da9550333530",
        "c1534c5a-2a4f-481f-8542-cc9545646572",
    };

    public static void Give(RigManager rig)
    {
        var inv = rig?.inventory;
        if (inv?.bodySlots == null) return;
        int li = 0, si = 0, n = 0;
        foreach (var c in inv.bodySlots)
        {
            var slot = c?.inventorySlotReceiver;
            if (slot == null || slot._slottedWeapon != null) continue;
            // A slot with no parent counts as a non-back slot.
            bool back = (slot.transform.parent?.name ?? "").StartsWith("Back");
            string code = back ? (li < Long.Length ? Long[li++] : null)
                               : (si < Short.Length ? Short[si++] : null);
            if (code == null) continue;
            try { slot.SpawnInSlotAsync(new Il2CppSLZ.Marrow.Warehouse.Barcode(code)); n++; }
            catch (System.Exception e) { Log.Once("loadout", e); }
        }
        // Counts requests issued; each spawn finishes asynchronously.
        Log.Msg($"[FlatPlayer] test loadout: {n} guns put in holsters");
    }
}
