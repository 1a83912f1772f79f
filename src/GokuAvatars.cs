using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;

namespace FlatPlayer;

/// <summary>
/// Puts the right character on for the form a slot is in.
///
/// The avatars live in the FlatPlayerGoku pallet; the rig's own SwapAvatarCrate
/// puts them on.
/// </summary>
public static class GokuAvatars
{
    private static string? _last;

    /// <summary>
    /// Example: Form.SuperSaiyan -&gt; "guardpost.FlatPlayerGoku.Avatar.GokuSuperSaiyan". Any form
    /// not listed gets the base Goku avatar.
    /// </summary>
    private static string Barcode(Form f) => "guardpost.FlatPlayerGoku.Avatar." + f switch
    {
        Form.SuperSaiyan => "GokuSuperSaiyan",
        Form.UltraInstinct => "GokuUltraInstinct",
        _ => "Goku",
    };

    /// <summary>True if this form is what the rig already wears (no swap needed).</summary>
    public static bool Wearing(Form f)
    {
        var rig = Flat.Rig;
        // No rig, the option off, or an error all report "wearing", so callers skip the swap.
        if (rig == null || !Prefs.GokuAvatar.Value) return true;
        try
        {
            return rig.AvatarCrate?.Barcode != null &&
                   rig.AvatarCrate.Barcode.ID == Barcode(f);
        }
        catch { return true; }
    }

    public static void Wear(Form f)
    {
        if (!Prefs.GokuAvatar.Value || !PalletFx.Available) return;
        var rig = Flat.Rig;
        if (rig == null) return;
        string code = Barcode(f);
        try
        {
            if (!AssetWarehouse.Instance.HasCrate(new Barcode(code)))
            {
                // _last keeps a missing avatar from being logged again on repeated calls for the
                // same form.
                if (_last != code) Log.Msg("[FlatPlayer] pallet has no avatar " + code);
                _last = code;
                return;
            }
            // The swap is skipped when the rig already wears this avatar.
            if (rig.AvatarCrate?.Barcode != null && rig.AvatarCrate.Barcode.ID == code) return;
            rig.SwapAvatarCrate(new Barcode(code), true);
            _last = code;
            Log.Msg("[FlatPlayer] avatar -> " + code);
        }
        catch (System.Exception e) { Log.Once("avatar swap", e); }
    }
}
