/*
 * Builds a BoneMenu "Presets" page under the root page. The page holds a button that applies the
 * "Default" preset, a third-person toggle and a "Settings" subpage of sliders and toggles tied to
 * Prefs entries. TryCreate is the entry point: it checks that BoneLib is loaded, then runs Create
 * once and logs the result. Each slider and toggle callback stores the new value in its preference
 * and saves preferences immediately.
 */
using System;
using System.Linq;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace FlatPlayer
{
    /// The Presets page of the in-game menu (BoneMenu): field of view, ADS, sensitivity, lock,
    /// animations, movement, strength. Every change is saved at once.
    public static class BoneMenuPage
    {
        /// <summary>
        /// Set after the first attempt that reaches Create, whether it succeeds or throws, so the
        /// page is built at most once.
        /// </summary>
        private static bool _made;

        private static void Save()
        {
            MelonPreferences.Save();
        }

        /// Adds the page once. Quietly does nothing if BoneLib isn't loaded.
        public static void TryCreate()
        {
            if (_made) return;
            // Create uses BoneLib types, so it is only reached when an assembly named BoneLib is
            // loaded. Returning here leaves _made false, so a later call can still add the page.
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "BoneLib")) return;
            try
            {
                Create();
                _made = true;
                Log.Msg("[FlatPlayer] BoneMenu: Presets page added");
            }
            catch (Exception ex)
            {
                Log.Once("bonemenu", ex);
                _made = true; // don't retry
            }
        }

        private static void Create()
        {
            Page folder = Page.Root.CreatePage("Presets", new Color(1f, 0.6f, 0.1f));

            folder.CreateFunction("Default (Better FlatPlayer)", Color.white,
                delegate { Presets.Set("Default"); });

            folder.CreateBool("Third person (P)", Color.white, Prefs.ThirdPerson.Value,
                delegate(bool v) { Prefs.ThirdPerson.Value = v; MelonPreferences.Save(); });

            Page settings = folder.CreatePage("Settings", new Color(0.6f, 0.9f, 1f));

            // The arguments after the current value are step, minimum and maximum: field of view
            // moves in steps of 5 between 50 and 130.
            settings.CreateFloat("Field of view", Color.white, Prefs.Fov.Value, 5f, 50f, 130f,
                delegate(float v) { Prefs.Fov.Value = v; Save(); });
            settings.CreateFloat("Aim (ADS) field of view", Color.white, Prefs.AdsFov.Value, 5f, 20f, 110f,
                delegate(float v) { Prefs.AdsFov.Value = v; Save(); });
            settings.CreateFloat("Mouse sensitivity", Color.white, Prefs.Sensitivity.Value, 0.1f, 0.1f, 5f,
                delegate(float v) { Prefs.Sensitivity.Value = v; Save(); });
            settings.CreateBool("Menu lock", Color.white, Prefs.MenuLock.Value,
                delegate(bool v) { Prefs.MenuLock.Value = v; Save(); });
            settings.CreateBool("Gun animations", Color.white, Prefs.GunAnims.Value,
                delegate(bool v) { Prefs.GunAnims.Value = v; Save(); });
            settings.CreateBool("Movement addon (slide / dash / mantle)", Color.white, Prefs.Movement.Value,
                delegate(bool v) { Prefs.Movement.Value = v; Save(); });
            settings.CreateBool("Two-handed guns", Color.white, Prefs.TwoHanded.Value,
                delegate(bool v) { Prefs.TwoHanded.Value = v; Save(); });
            settings.CreateFloat("Strength", Color.white, Prefs.Strength.Value, 1f, 1f, 10f,
                delegate(float v) { Prefs.Strength.Value = v; Save(); });
        }
    }
}
